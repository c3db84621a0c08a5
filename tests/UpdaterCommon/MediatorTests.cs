/*
 * Checks that the generic mediator delivers a sent message to each registered client, lets a
 * handler unregister itself during delivery, and stops delivery to a client once it unregisters.
 */
using ObsaRio;
using Updater.Common.Mediator;
using Updater.Common.Mediator.Messages;
using Xunit;

namespace Tests
{
    public class MediatorTests
    {
        [Fact]
        public void ASentMessageReachesEachRegisteredClientUntilItUnregisters()
        {
            var received = 0;
            var client = new object();
            Mediator<SdkDeviceEventMessage>.Instance.Register(client, msg => received += msg.Type == SdkDeviceEventMessage.SdkDeviceEventType.Attached ? 1 : 0);
            // A client may unregister itself while a message is sent.
            var oneShot = new object();
            Mediator<SdkDeviceEventMessage>.Instance.Register(oneShot, msg => Mediator<SdkDeviceEventMessage>.Instance.Unregister(oneShot));

            Mediator<SdkDeviceEventMessage>.Instance.Send(this, new SdkDeviceEventMessage(new Device(), SdkDeviceEventMessage.SdkDeviceEventType.Attached));
            Mediator<SdkDeviceEventMessage>.Instance.Unregister(client);
            Mediator<SdkDeviceEventMessage>.Instance.Send(this, new SdkDeviceEventMessage(new Device(), SdkDeviceEventMessage.SdkDeviceEventType.Attached));

            // Only the first send reaches the counting client, so the count is one: the second
            // send comes after it unregisters, and the one-shot client had already removed itself.
            Assert.Equal(1, received);
        }
    }
}

/*
 * Exercises NamedPipe in client mode in both directions against plain NamedPipeServerStream peers.
 * One client writes a command that its peer reads as raw bytes. Another client receives raw bytes
 * from its peer and raises OnPipeCommandReceived.
 */
using System;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;
using NamedPipes;
using Xunit;

namespace Tests
{
    /// <summary>
    /// NamedPipe's server end sets a pipe ACL, which Mono does not support; the other end here is a
    /// plain pipe server, as the peer program would be.
    /// </summary>
    public class NamedPipeTests
    {
        [Fact]
        public void AClientSendsAndReceivesCommandsThroughThePipe()
        {
            var name = "ellevio-test-" + Guid.NewGuid().ToString("N");
            // Both server instances share one name, and the limit of two instances lets both
            // exist. The first client connects to peer; the second arrives while peer is taken, so
            // it connects to peerForReader.
            using (var peer = new NamedPipeServerStream(name, PipeDirection.InOut, 2))
            using (var peerForReader = new NamedPipeServerStream(name, PipeDirection.InOut, 2))
            {
                var sender = new NamedPipe(name, PipeDirection.Out, PipeMode.Client);
                var connected = peer.WaitForConnectionAsync();
                sender.Connect();
                connected.Wait(5000);
                sender.SendMessage((int)PipeEvent.OpenUpdater, 7);
                var bytes = new byte[8];
                // SendMessage wrote eight bytes: the command id as one Int32, followed by its
                // argument 7 as a second Int32.
                peer.Read(bytes, 0, 8);
                Assert.Equal((int)PipeEvent.OpenUpdater, BitConverter.ToInt32(bytes, 0));
                Assert.Equal(7, BitConverter.ToInt32(bytes, 4));

                var reader = new NamedPipe(name, PipeDirection.In, PipeMode.Client);
                var received = new TaskCompletionSource<int>();
                // TrySetResult is used because only the first command matters, and SetResult would
                // throw on a second one.
                reader.OnPipeCommandReceived += (s, e) => received.TrySetResult(e.CommandId);
                connected = peerForReader.WaitForConnectionAsync();
                reader.Connect();
                connected.Wait(5000);
                peerForReader.Write(BitConverter.GetBytes((int)PipeEvent.DisconnectPipe), 0, 4);
                peerForReader.Write(BitConverter.GetBytes(8), 0, 4);
                peerForReader.Flush();
                Assert.True(received.Task.Wait(5000));
                Assert.Equal((int)PipeEvent.DisconnectPipe, received.Task.Result);
                sender.Stop();
                reader.Stop();
            }
        }
    }
}

using Messages;
using Updater.Common.Enums.Sdk;
using Xunit;

namespace Tests
{
    public class LanguageTests
    {
        [Fact]
        public void MessagesComeFromTheResources()
        {
            Assert.Equal("DFU started", Language.Instance.GetMessage(MessageType.DFUStarted));
            Assert.Equal("en", Language.Instance.GetCulture());
            Assert.Equal("About client id copied to clipboard", Messages.Properties.Resources.AboutClientIdCopiedToClipboard);
        }

        [Fact]
        public void SdkErrorCodesGiveTheirText()
        {
            Assert.Equal("Device not found", Language.Instance.GetSdkErrorMessage((int)SdkErrorCodes.DeviceNotFound));
            Assert.Equal("Unknown error", Language.Instance.GetSdkErrorMessage(SdkErrorCodes.UnknownError));
            Assert.Equal(string.Empty, Language.Instance.GetSdkErrorMessage(-11));
        }
    }
}

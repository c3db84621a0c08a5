/*
 * Checks that messages and SDK error texts come from the string resources, and that the language
 * code stored in the current user's registry sets the culture of a new Language.
 */
using Messages;
using Microsoft.Win32;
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

            // The language stored by the updater sets the culture of a new instance.
            using (var key = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\ElbeTec\ElbeTec Updater"))
            {
                key.SetValue("LanguageCode", "zh-CN");
                var culture = new Language().GetCulture();
                // The value is deleted before asserting, so a failing assertion does not leave it
                // for Language.Instance or for later runs. The stored zh-CN gives the two-letter
                // culture zh.
                key.DeleteValue("LanguageCode");
                Assert.Equal("zh", culture);
            }
        }

        [Fact]
        public void SdkErrorCodesGiveTheirText()
        {
            Assert.Equal("Device not found", Language.Instance.GetSdkErrorMessage((int)SdkErrorCodes.DeviceNotFound));
            Assert.Equal("Unknown error", Language.Instance.GetSdkErrorMessage(SdkErrorCodes.UnknownError));
            // A code with no text gives an empty string, not an exception.
            Assert.Equal(string.Empty, Language.Instance.GetSdkErrorMessage(-11));
        }
    }
}

using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ELLEVIOUtils
{
    /// <summary>Device pictures for the views; frozen so they may be built off the UI thread.</summary>
    public static class BitmapHelper
    {
        /// <summary>The picture of a device that has none: a blank placeholder.</summary>
        public static BitmapSource DefaultDevice()
        {
            var image = BitmapSource.Create(1, 1, 96, 96, PixelFormats.Bgra32, null, new byte[4], 4);
            image.Freeze();
            return image;
        }

        public static BitmapSource ToBitmapSource(byte[] imageBytes)
        {
            var image = new BitmapImage();
            using (var stream = new MemoryStream(imageBytes))
            {
                image.BeginInit();
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = stream;
                image.EndInit();
            }
            image.Freeze();
            return image;
        }
    }
}

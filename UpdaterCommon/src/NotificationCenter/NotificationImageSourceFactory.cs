using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Media;
using System.Xml;
using Updater.Common.Enums;
using RenriVel;
using SharpVectors.Converters;
using SharpVectors.Renderers.Wpf;
using ELLEVIOUtils;
using System.Text.RegularExpressions;

namespace Updater.Common.NotificationCenter {
    /// <summary>
    ///     Factory class for creating appropriate <see cref="ImageSource"/> instances from image buffers.
    ///     Handles XAML, SVG and bitmap-backed formats, including dynamic theming for vector images.
    /// </summary>
    internal static class NotificationImageSourceFactory {
        private enum ImageFormat {
            Xaml,
            Svg,
            Bitmap
        }

        private const string DefaultDynamicBrushKey = "DynamicIconStandardBrush";
        private const string CriticalDynamicBrushKey = "NotificationCenterCriticalItemForegroundBrush";

        private static readonly Regex XKeyAttributeRegex = new Regex(
            "\\s+x:Key\\s*=\\s*\"[^\"]*\"",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex BrushAttributeRegex = new Regex(
            "(\\sBrush\\s*=\\s*)\"[^\"]*\"",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex ForegroundBrushAttributeRegex = new Regex(
            "(\\sForegroundBrush\\s*=\\s*)\"[^\"]*\"",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex PresentationNamespaceRegex = new Regex(
            "\\sxmlns\\s*=\\s*\"http://schemas\\.microsoft\\.com/winfx/2006/xaml/presentation\"",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex RootTagRegex = new Regex(
            "<([A-Za-z_][\\w\\.:-]*)([^>]*)>",
            RegexOptions.Compiled | RegexOptions.Singleline);
        private static readonly Regex XmlnsXAttributeRegex = new Regex(
            "\\sxmlns:x\\s*=",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        ///     Creates an <see cref="ImageSource"/> from raw bytes.
        ///     Supports bitmap formats as well as XAML drawings and SVG documents and applies dynamic theming when possible.
        /// </summary>
        /// <param name="imageBytes">The raw bytes of the image buffer.</param>
        /// <param name="imageUrl">The source URL of the image, used to detect file extensions like .xaml or .svg.</param>
        /// <param name="priority">The notification priority used to pick the brush for dynamic theming of vector images.</param>
        /// <returns>An <see cref="ImageSource"/> instance, preferring dynamically themed vector rendering when available.</returns>
        public static async Task<ImageSource> Create(byte[] imageBytes, string imageUrl, NotificationPriority priority) {
            if (imageBytes == null || imageBytes.Length == 0) {
                return null;
            }

            string dynamicBrushKey = ResolveDynamicBrushKey(priority);

            ImageFormat format = DetectFormat(imageBytes, imageUrl);
            if (format == ImageFormat.Xaml) {
                ImageSource imageSource = await CreateXamlImageSourceAsync(imageBytes, dynamicBrushKey);
                if (imageSource != null) {
                    return imageSource;
                }
            }

            if (format == ImageFormat.Svg) {
                ImageSource imageSource = await Task.Run(() => TryCreateSvgImageSource(imageBytes, ResolveDynamicBrush(dynamicBrushKey)));
                if (imageSource != null) {
                    return imageSource;
                }
            }

            return await Task.Run(() => BitmapHelper.ToBitmapSource(imageBytes));
        }

        private static Task<ImageSource> CreateXamlImageSourceAsync(byte[] imageBytes, string dynamicBrushKey) {
            if (Application.Current?.Dispatcher == null) {
                return Task.FromResult(TryCreateXamlImageSource(imageBytes, dynamicBrushKey));
            }

            return Application.Current.Dispatcher.InvokeAsync(() => TryCreateXamlImageSource(imageBytes, dynamicBrushKey)).Task;
        }

        /// <summary>
        ///     Detects the image format based on the buffer content and optional source URL.
        /// </summary>
        /// <param name="imageBytes">The raw bytes of the image buffer.</param>
        /// <param name="imageUrl">The source URL of the image.</param>
        /// <returns>The detected image format.</returns>
        private static ImageFormat DetectFormat(byte[] imageBytes, string imageUrl) {
            if (!string.IsNullOrWhiteSpace(imageUrl)) {
                if (HasFileExtension(imageUrl, ".xaml")) {
                    return ImageFormat.Xaml;
                }

                if (HasFileExtension(imageUrl, ".svg")) {
                    return ImageFormat.Svg;
                }
            }

            int prefixLength = Math.Min(imageBytes.Length, 512);
            string prefix = Encoding.UTF8.GetString(imageBytes, 0, prefixLength).TrimStart('\uFEFF', ' ', '\t', '\r', '\n');

            if (LooksLikeXamlDrawing(prefix)) {
                return ImageFormat.Xaml;
            }

            if (LooksLikeSvgDocument(prefix)) {
                return ImageFormat.Svg;
            }

            return ImageFormat.Bitmap;
        }

        /// <summary>
        ///     Determines whether the supplied image definition should be treated as an SVG document.
        /// </summary>
        /// <param name="imageBytes">The raw bytes of the image buffer.</param>
        /// <param name="imageUrl">The source URL of the image, used when detecting by file extension.</param>
        /// <returns><c>true</c> when the image is an SVG document; otherwise, <c>false</c>.</returns>
        public static bool IsSvgImage(byte[] imageBytes, string imageUrl) {
            if (!string.IsNullOrWhiteSpace(imageUrl) && HasFileExtension(imageUrl, ".svg")) {
                return true;
            }

            if (imageBytes == null || imageBytes.Length == 0) {
                return false;
            }

            int prefixLength = Math.Min(imageBytes.Length, 256);
            string prefix = Encoding.UTF8.GetString(imageBytes, 0, prefixLength).TrimStart('\uFEFF', ' ', '\t', '\r', '\n');

            return LooksLikeSvgDocument(prefix);
        }

        /// <summary>
        ///     Determines whether the supplied image definition should be treated as a XAML vector drawing.
        /// </summary>
        /// <param name="imageBytes">The raw bytes of the image buffer.</param>
        /// <param name="imageUrl">The source URL of the image, used when detecting by file extension.</param>
        /// <returns><c>true</c> when the image is a XAML vector drawing; otherwise, <c>false</c>.</returns>
        public static bool IsXamlImage(byte[] imageBytes, string imageUrl) {
            if (!string.IsNullOrWhiteSpace(imageUrl) && HasFileExtension(imageUrl, ".xaml")) {
                return true;
            }

            if (imageBytes == null || imageBytes.Length == 0) {
                return false;
            }

            int prefixLength = Math.Min(imageBytes.Length, 512);
            string prefix = Encoding.UTF8.GetString(imageBytes, 0, prefixLength).TrimStart('\uFEFF', ' ', '\t', '\r', '\n');

            return LooksLikeXamlDrawing(prefix);
        }

        /// <summary>
        ///     Determines whether an image URL references a specific file extension.
        /// </summary>
        /// <param name="imageUrl">The image URL.</param>
        /// <param name="extension">The extension to check (e.g. ".svg").</param>
        /// <returns><c>true</c> when the URL ends with the supplied extension; otherwise, <c>false</c>.</returns>
        private static bool HasFileExtension(string imageUrl, string extension) {
            try {
                if (Uri.TryCreate(imageUrl, UriKind.Absolute, out Uri uri)) {
                    return string.Equals(Path.GetExtension(uri.AbsolutePath), extension, StringComparison.OrdinalIgnoreCase);
                }

                return string.Equals(Path.GetExtension(imageUrl), extension, StringComparison.OrdinalIgnoreCase);
            } catch {
                return false;
            }
        }

        private static bool LooksLikeSvgDocument(string prefix) {
            return prefix.StartsWith("<svg", StringComparison.OrdinalIgnoreCase) || (prefix.StartsWith("<?xml", StringComparison.OrdinalIgnoreCase) && prefix.IndexOf("<svg", StringComparison.OrdinalIgnoreCase) >= 0);
        }

        private static bool LooksLikeXamlDrawing(string prefix) {
            return prefix.StartsWith("<DrawingImage", StringComparison.OrdinalIgnoreCase) ||
                   prefix.StartsWith("<DrawingGroup", StringComparison.OrdinalIgnoreCase) ||
                   prefix.StartsWith("<GeometryDrawing", StringComparison.OrdinalIgnoreCase) ||
                   (prefix.StartsWith("<?xml", StringComparison.OrdinalIgnoreCase) &&
                    (prefix.IndexOf("<DrawingImage", StringComparison.OrdinalIgnoreCase) >= 0 ||
                     prefix.IndexOf("<DrawingGroup", StringComparison.OrdinalIgnoreCase) >= 0 ||
                     prefix.IndexOf("<GeometryDrawing", StringComparison.OrdinalIgnoreCase) >= 0));
        }

        private static string ResolveDynamicBrushKey(NotificationPriority priority) {
            switch (priority) {
                case NotificationPriority.Critical:
                    return CriticalDynamicBrushKey;
                default:
                    return DefaultDynamicBrushKey;
            }
        }

        private static Brush ResolveDynamicBrush(string key) {
            if (Application.Current?.Dispatcher == null) {
                return null;
            }

            return Application.Current.Dispatcher.Invoke(() => {
                Brush brush = (Application.Current?.MainWindow?.TryFindResource(key) as Brush)?.CloneCurrentValue();
                if (brush != null && brush.CanFreeze) {
                    brush.Freeze();
                }
                return brush;
            });
        }

        /// <summary>
        ///     Attempts to parse the provided SVG image bytes and apply theming using the supplied brush.
        /// </summary>
        /// <param name="imageBytes">The raw bytes of the image buffer to parse.</param>
        /// <param name="dynamicBrush">The brush to apply for dynamic theming.</param>
        /// <returns>An <see cref="ImageSource"/> built from the SVG content, or <c>null</c> if parsing failed.</returns>
        private static ImageSource TryCreateSvgImageSource(byte[] imageBytes, Brush dynamicBrush) {
            try {
                FileSvgReader reader = new FileSvgReader(new WpfDrawingSettings {
                    CultureInfo = CultureInfo.InvariantCulture,
                    IncludeRuntime = false,
                    TextAsGeometry = true
                }, false);

                DrawingGroup rootDrawing;
                using (MemoryStream ms = new MemoryStream(imageBytes, writable: false)) {
                    rootDrawing = reader.Read(ms);
                }

                if (rootDrawing == null) {
                    return null;
                }

                DrawingGroup rootDrawingClone = rootDrawing.CloneCurrentValue();
                if (rootDrawingClone.Children.Any()) {
                    Geometry svgBounds = (rootDrawingClone.Children.First() as DrawingGroup)?.ClipGeometry;
                    if (svgBounds != null) {
                        rootDrawingClone.Children.Add(new GeometryDrawing(Brushes.Transparent, null, new RectangleGeometry(svgBounds.Bounds)));
                    }
                }

                if (dynamicBrush != null) {
                    ApplyDynamicBrush(rootDrawingClone, dynamicBrush);
                }

                if (rootDrawingClone.CanFreeze) {
                    rootDrawingClone.Freeze();
                }

                DrawingImage imageSource = new DrawingImage(rootDrawingClone);

                if (imageSource.CanFreeze) {
                    imageSource.Freeze();
                }

                return imageSource;
            } catch {
                // swallow and fall back to bitmap rendering
                return null;
            }
        }

        private static ImageSource TryCreateXamlImageSource(byte[] imageBytes, string dynamicBrushKey) {
            try {
                string xamlContent = Encoding.UTF8.GetString(imageBytes);

                xamlContent = XKeyAttributeRegex.Replace(xamlContent, string.Empty);
                xamlContent = ReplaceBrushReferencesWithDynamicResource(xamlContent, dynamicBrushKey);
                xamlContent = EnsureWpfXamlNamespaces(xamlContent);

                if (!IsPlainMediaXaml(xamlContent, dynamicBrushKey)) {
                    return null;
                }

                object parsed;
                using (MemoryStream ms = new MemoryStream(Encoding.UTF8.GetBytes(xamlContent), writable: false)) {
                    parsed = XamlReader.Load(ms);
                }

                return ConvertToImageSource(parsed);
            } catch {
                return null;
            }
        }

        private static bool IsPlainMediaXaml(string xamlContent, string dynamicBrushKey) {
            const string presentationNamespace = "http://schemas.microsoft.com/winfx/2006/xaml/presentation";
            const string xmlnsNamespace = "http://www.w3.org/2000/xmlns/";
            string dynamicResourceExpression = "{DynamicResource " + dynamicBrushKey + "}";
            Assembly mediaAssembly = typeof(Drawing).Assembly;

            XmlReaderSettings settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
            using (XmlReader reader = XmlReader.Create(new StringReader(xamlContent), settings)) {
                while (reader.Read()) {
                    if (reader.NodeType != XmlNodeType.Element) {
                        continue;
                    }

                    if (!string.Equals(reader.NamespaceURI, presentationNamespace, StringComparison.Ordinal)) {
                        return false;
                    }

                    Type type = mediaAssembly.GetType("System.Windows.Media." + reader.LocalName.Split('.')[0], false);
                    if (type == null || !typeof(Freezable).IsAssignableFrom(type)) {
                        return false;
                    }

                    while (reader.MoveToNextAttribute()) {
                        if (string.Equals(reader.NamespaceURI, xmlnsNamespace, StringComparison.Ordinal)) {
                            continue;
                        }

                        if (!string.IsNullOrEmpty(reader.NamespaceURI)) {
                            return false;
                        }

                        if (reader.Value.TrimStart().StartsWith("{", StringComparison.Ordinal) && !string.Equals(reader.Value, dynamicResourceExpression, StringComparison.Ordinal)) {
                            return false;
                        }
                    }

                    reader.MoveToElement();
                }
            }

            return true;
        }

        private static string ReplaceBrushReferencesWithDynamicResource(string xamlContent, string dynamicBrushKey) {
            if (string.IsNullOrWhiteSpace(xamlContent) || string.IsNullOrWhiteSpace(dynamicBrushKey)) {
                return xamlContent;
            }

            string dynamicResourceExpression = "{DynamicResource " + dynamicBrushKey + "}";

            xamlContent = BrushAttributeRegex.Replace(xamlContent, "$1\"" + dynamicResourceExpression + "\"");
            xamlContent = ForegroundBrushAttributeRegex.Replace(xamlContent, "$1\"" + dynamicResourceExpression + "\"");
            return xamlContent;
        }

        private static void ApplyDynamicBrush(Drawing drawing, Brush sourceBrush) {
            if (drawing == null || sourceBrush == null) {
                return;
            }

            // Recursively traverse drawing groups
            if (drawing is DrawingGroup dg) {
                foreach (Drawing child in dg.Children) {
                    ApplyDynamicBrush(child, sourceBrush);
                }
                return;
            }

            // GeometryDrawing: replace Brush and Pen.Brush where they can be overridden
            if (drawing is GeometryDrawing gd) {
                if (CanOverrideBrush(gd.Brush)) {
                    gd.Brush = sourceBrush.CloneCurrentValue();
                }

                if (gd.Pen != null && CanOverrideBrush(gd.Pen.Brush)) {
                    Pen newPen = gd.Pen.CloneCurrentValue();
                    newPen.Brush = sourceBrush.CloneCurrentValue();
                    gd.Pen = newPen;
                }

                return;
            }

            // GlyphRunDrawing: replace ForegroundBrush where applicable
            if (drawing is GlyphRunDrawing grd) {
                if (CanOverrideBrush(grd.ForegroundBrush)) {
                    grd.ForegroundBrush = sourceBrush.CloneCurrentValue();
                }

                return;
            }
        }

        /// <summary>
        ///     Determines whether a drawing brush should be overridden by the dynamic icon brush.
        /// </summary>
        /// <param name="brush">The original brush.</param>
        /// <returns>true if the original brush is a solid color that is not fully transparent, or any other brush type; otherwise false.</returns>
        private static bool CanOverrideBrush(Brush brush) {
            if (brush == null) {
                return false;
            }

            // Solid color brushes are overridden unless fully transparent
            if (brush is SolidColorBrush solid) {
                return solid.Color.A > 0;
            }

            // Override other brush types (gradients, etc.) as well
            return true;
        }

        private static string EnsureWpfXamlNamespaces(string xamlContent) {
            if (string.IsNullOrWhiteSpace(xamlContent)) {
                return xamlContent;
            }

            if (PresentationNamespaceRegex.IsMatch(xamlContent)) {
                return xamlContent;
            }

            return RootTagRegex.Replace(
                xamlContent,
                match => {
                    string fullTag = match.Value;
                    string namespaceDeclarations = " xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\"";

                    if (!XmlnsXAttributeRegex.IsMatch(fullTag)) {
                        namespaceDeclarations += " xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\"";
                    }

                    int insertIndex = fullTag.EndsWith("/>", StringComparison.Ordinal) ? fullTag.Length - 2 : fullTag.Length - 1;
                    if (insertIndex <= 0) {
                        return fullTag;
                    }

                    return fullTag.Insert(insertIndex, namespaceDeclarations);
                },
                count: 1);
        }

        private static ImageSource ConvertToImageSource(object parsed) {
            if (parsed == null) {
                return null;
            }

            if (parsed is ImageSource imageSource) {
                return imageSource;
            }

            if (parsed is Drawing drawing) {
                return new DrawingImage(drawing);
            }

            return null;
        }
    }
}

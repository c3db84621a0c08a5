using System.Windows.Media;

namespace UpdaterUI.Resources.CustomControls;

/// <summary>
/// One image of an ImageSourceContainerCollection, as written in XAML.
/// </summary>
public class ImageSourceContainer
{
    public ImageSource Source { get; set; }
}

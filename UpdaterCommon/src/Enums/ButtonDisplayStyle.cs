/*
 * Four button styles: Primary and Secondary, each plain or as an outline.
 */
namespace Updater.Common.Enums
{
    public enum ButtonDisplayStyle
    {
        Primary,
        PrimaryOutline,
        Secondary,
        SecondaryOutline
    }
}

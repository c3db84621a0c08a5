/*
 * Contract for any object that can report a Theme value.
 */
namespace Updater.Common
{
    public interface IThemed
    {
        Enums.Theme GetTheme();
    }
}

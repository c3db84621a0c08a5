/*
 * Contract for types that report their current Theme through GetTheme.
 */
using Updater.Common.Enums;

namespace Updater.Common
{
    public interface IThemed
    {
        Theme GetTheme();
    }
}

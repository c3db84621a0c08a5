/*
 * Marker for the messages that a Mediator<T> carries.
 */
namespace Updater.Common.Mediator.Base
{
    public interface IMediatorMessage
    {
    }
}

/*
 * Immutable mediator message for a main window tab switch: Value holds the tab now selected and
 * Previous the tab left, passed to the constructor in that order.
 */
using Updater.Common.Enums;
using Updater.Common.Mediator.Base;

namespace Updater.Common.Mediator.Messages
{
    public class MainWindowTabMessage: IMediatorMessage
    {
        public MainWindowTab Value { get; private set; }
        public MainWindowTab Previous { get; private set; }

        public MainWindowTabMessage(MainWindowTab value, MainWindowTab previous)
        {
            Value = value;
            Previous = previous;
        }
    }
}

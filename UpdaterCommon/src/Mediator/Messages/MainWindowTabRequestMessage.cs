/*
 * Wraps one MainWindowTab value for the mediator; the value is fixed at construction because the
 * setter is private.
 */
using Updater.Common.Enums;
using Updater.Common.Mediator.Base;

namespace Updater.Common.Mediator.Messages
{
    public class MainWindowTabRequestMessage : IMediatorMessage
    {
        public MainWindowTab Value { get; private set; }
        
        public MainWindowTabRequestMessage(MainWindowTab value)
        {
            Value = value;
        }
    }
}

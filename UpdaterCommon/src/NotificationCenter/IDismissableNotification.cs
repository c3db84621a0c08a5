namespace Updater.Common.NotificationCenter
{
    /// <summary>
    /// Defines an interface for interactions with a dismissable UI component.
    /// </summary>
    public interface IDismissableNotification
    {
        /*********************** PROPERTIES ***********************/

        /// <summary>
        /// Indicates whether or not the user has dismissed the UI component.
        /// </summary>
        bool Dismissed { get; }

        /*********************** PUBLIC METHODS ***********************/

        /// <summary>
        /// Dismisses the UI component.
        /// </summary>
        void Dismiss();
    }
}

/*
 * Passes tray balloon requests from a lazily created shared instance to whatever handler
 * subscribes to ShowToolTipMessageEvent. When no handler is attached, a request is logged and then
 * dropped.
 */
using Hardcodet.Wpf.TaskbarNotification;
using RenriVel;
using System;
using Updater.Common.Enums;

namespace Updater.Common
{
    public class ToolTipManager
    {
        public event Action<string, BalloonIcon, int, AvailableUpdateType> ShowToolTipMessageEvent;

        private static ToolTipManager _Instance;
        public static ToolTipManager Instance
        {
            get
            {
                if (_Instance == null)
                {
                    _Instance = new ToolTipManager();
                }
                return _Instance;
            }
        }

        /// <summary>
        /// Timeout defaults to 0 and type to Unknown. The handler receives all four values
        /// unchanged; this method never checks them.
        /// </summary>
        public void ShowToolTipMessage(string text, BalloonIcon icon, int timeout = 0, AvailableUpdateType type = AvailableUpdateType.Unknown)
        {
            LogWriter.Trace("Entering..");

            LogWriter.Debug("Show tooltip " + text + ", icon = " + icon +  ", timeout = " +  timeout + ", type = " +  type);

            ShowToolTipMessageEvent?.Invoke(text, icon, timeout, type);

            LogWriter.Trace("Exiting.");
        }
    }
}

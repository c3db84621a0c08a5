/*
 * Holds shared updater settings on one lazily created instance, and passes setting saves and
 * notify-menu refreshes on to handlers attached to its two events. Handlers must be attached
 * before SaveOption or RefreshNotifyMenu is called; otherwise each call only logs a warning. The
 * settings are plain public members that any caller can read or overwrite.
 */
using RenriVel;
using System;

namespace Updater.Common
{
    public class GlobalInfo
    {
        public event Action<Enums.DefaultSettings, object> SaveDefaultSettingEvent;

        public event Action RefreshNotifyMenuEvent;

        #region private variables
        private static GlobalInfo _Instance;
        #endregion

        #region public variables
        /// <summary>
        /// Created on the first read, then the same object is returned on every later read.
        /// </summary>
        public static GlobalInfo Instance
        {
            get
            {
                if (_Instance == null)
                {
                    _Instance = new GlobalInfo();
                }
                return _Instance;
            }
        }

        public VelreRia.ProductVersionTypes ProductVersionType = VelreRia.ProductVersionTypes.Production;

        public ELLEVIOUtils.Version ProductVersion;

        public string ProductName = string.Empty;

        public bool IsUpdaterFormOpened = false;

        public bool RunOnStartupOption = true;

        public long SoftwareUpdateCheckOption { get; set; }

        public bool BackupOption = false;
        #endregion

        #region public methods
        #region options
        /// <summary>
        /// Saves nothing itself: it hands the key and value to the SaveDefaultSettingEvent handler.
        /// Any exception is logged and swallowed, so the caller never sees a failure. That includes
        /// one thrown by the handler, and one thrown by value.ToString() when value is a null
        /// reference.
        /// </summary>
        public void SaveOption<T>(Enums.DefaultSettings setting, T value)
        {
            LogWriter.Trace("Entering..");

            try
            {
                if (SaveDefaultSettingEvent != null)
                {
                    LogWriter.Debug("Change setting " + setting.ToString() + " - " + value.ToString());
                    SaveDefaultSettingEvent(setting, value);
                }
                else
                {
                    LogWriter.Warn("SaveDefaultSettingEvent is null");
                }
            }
            catch (Exception ex)
            {
                LogWriter.Error(LogWriter.GetExceptionString(ex));
            }

            LogWriter.Trace("Exiting.");
        }

        /// <summary>
        /// Unlike SaveOption, no catch surrounds the handler call, so an exception from a
        /// subscriber reaches the caller.
        /// </summary>
        public void RefreshNotifyMenu()
        {
            LogWriter.Trace("Entering..");

            if (RefreshNotifyMenuEvent != null)
            {
                RefreshNotifyMenuEvent.Invoke();
            }
            else
            {
                LogWriter.Warn("RefreshNotifyMenuEvent is null");
            }

            LogWriter.Trace("Exiting.");
        }
        #endregion
        #endregion
    }
}

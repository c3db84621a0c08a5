/*
 * Pairs a Device with a one-minute System.Timers.Timer. When the timer fires, it sets the device
 * to Idle and queues a ForceDisconnect event on the EventClass singleton. The timer is never
 * started here, so whoever holds the public field must call Start.
 */
using System;
using System.Timers;
using ObsaRio.ELLEVIOInterfaces;

namespace ObsaRio
{
    internal class DiscoverableDevice
    {
        public Device device;
        public Timer deviceDisconnectTimer;

        internal DiscoverableDevice(Device dv)
        {
            RenriVel.LogWriter.Trace("DiscoverableDevice Constructor Entering...");
            this.device = dv;
            this.deviceDisconnectTimer = new Timer();
            // 60000 ms is one minute, counted from each Start.
            this.deviceDisconnectTimer.Interval = 60000;
            this.deviceDisconnectTimer.Elapsed += new ElapsedEventHandler(this.DeviceDisconnectTimer_Elapsed);
            RenriVel.LogWriter.Trace("DiscoverableDevice Constructor Exiting...");
        }

        internal void DeviceDisconnectTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            RenriVel.LogWriter.Trace("DeviceDisconnectTimer_Elapsed Entering...");
            try
            {
                RenriVel.LogWriter.Debug("TIMERS - Stop deviceDisconnectTimer");
                // AutoReset defaults to true, so stopping here makes the handler run once per
                // Start instead of every minute.
                deviceDisconnectTimer.Stop();

                RenriVel.LogWriter.Debug("Delete device " + this.device.Name + " - " + this.device.DeviceProperties.DeviceLocation + " manually");              
                this.device.CurrentState = GlobalState.Idle;

                // The event is only queued here; EventClass handles it later on its own timer
                // thread.
                EventClass.Instance.AddEvent(new WindowsEvent(RaiseEvent.ForceDisconnect, this.device.DeviceProperties));
            }
            catch (Exception exc)
            {
                // Failures are only logged, and the Idle state may already have been set.
                RenriVel.LogWriter.Error(RenriVel.LogWriter.GetExceptionString(exc));
            }
            RenriVel.LogWriter.Trace("DeviceDisconnectTimer_Elapsed Exiting...");
        }
    }
}

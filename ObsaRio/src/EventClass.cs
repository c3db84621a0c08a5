/*
 * Provides a lazily created singleton that queues WindowsEvent items and hands each one to
 * DeviceService.OnDeviceChanged. AddEvent appends to eventList under one lock. A one-shot
 * one-second timer drains the list from the head while holding the singleton lock, sending each
 * event through a thread with a timeout, pausing, and then removing it by id. The timer is
 * restarted only after a drain finishes, so only one drain runs at a time.
 */
using System;
using ObsaRio.DeferredErrors;
using ObsaRio.ELLEVIOEnums;
using ObsaRio.ELLEVIOInterfaces;
using System.Collections.Generic;
using System.Threading;
using System.Timers;

namespace ObsaRio
{
    internal class EventClass
    {
        /// <summary>
        /// Created once by Instance; construction also starts the processing timer.
        /// </summary>
        private static EventClass _Instance;

        public List<WindowsEvent> preEventList;
        /// <summary>
        /// Pending events in arrival order: AddEvent appends at the end and the drain loop always
        /// works on index 0.
        /// </summary>
        public List<WindowsEvent> eventList;

        /// <summary>
        /// Guards lazy creation in Instance, and is also held for the whole drain in
        /// ProcessEventTimer_Elapsed.
        /// </summary>
        private static object _SyncLockEventClass = new object();
        /// <summary>
        /// Serialises the changes AddEvent and RemoveEvent make to eventList.
        /// </summary>
        private static object _EventClassAddRemove = new object();
        private System.Timers.Timer ProcessEventTimer;

        /// <summary>
        /// The outer null check skips the lock once the instance exists. The inner check stops two
        /// threads that both saw null from each building an instance.
        /// </summary>
        public static EventClass Instance
        {
            get
            {
                if (_Instance == null)
                {
                    lock (_SyncLockEventClass)
                    {
                        if (_Instance == null)
                        {
                            _Instance = new EventClass();
                        }
                    }
                }

                return _Instance;
            }
        }

        internal EventClass()
        {
            RenriVel.LogWriter.Trace("EventClass Constructor Entering...");
            eventList = new List<WindowsEvent>();
            preEventList = new List<WindowsEvent>();

            // AutoReset false makes each tick one-shot, so the next drain starts about one second
            // after the previous one ends.
            ProcessEventTimer = new System.Timers.Timer { Interval = 1000 };
            ProcessEventTimer.AutoReset = false;
            ProcessEventTimer.Elapsed += ProcessEventTimer_Elapsed;
            ProcessEventTimer.Start();
            RenriVel.LogWriter.Trace("EventClass Constructor Exiting...");
        }

        private void ProcessEventTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            lock (_SyncLockEventClass)
            {
                try
                {
                    // Loops until the list is empty, so events added during a drain are handled in
                    // the same pass.
                    while (eventList.Count > 0)
                    {

                        var id = eventList[0].id;

                        RenriVel.LogWriter.Debug("*****************************************************");
                        RenriVel.LogWriter.Debug($"Process event: id = {id}, eventType = {eventList[0].eventType}");
                        RenriVel.LogWriter.Debug("*****************************************************");

                        // GetTimeOut(100) allows 101 default timeouts. A result other than 1 means
                        // the call did not finish in time, because TryExecute then leaves
                        // default(int), which is 0.
                        var result = Execute(TryProcessOnDeviceChanged, GetTimeOut(100));
                        if (result != 1)
                        {
                            RenriVel.LogWriter.Debug("TryProcessOnDeviceChanged failed!");
                        }

                        // Fixed half-second pause per event, taken while the lock is still held.
                        Thread.Sleep(500);

                        // Removal is by id, so every queued entry with this id goes, even when
                        // processing timed out.
                        RemoveEvent(id);
                    }
                    ProcessEventTimer.Start();
                }
                catch (Exception exc)
                {
                    // If anything in the loop throws, the drain stops before RemoveEvent, so the
                    // head event stays queued and is retried after the restart.
                    RenriVel.LogWriter.Error(RenriVel.LogWriter.GetExceptionString(exc));
                    DeferredErrorNotifier.PublishErrorMessage(GeneralOperationResult.UnknownError.ToSdkOperationResult());
                    ProcessEventTimer.Start();
                }
            }
        }


        /// <summary>
        /// Computes (deviceCount + 1) × OpenTestEngineDefaultTimeout; for example, deviceCount 2
        /// with a 5000 ms default gives 15000 ms.
        /// </summary>
        private int GetTimeOut(int deviceCount)
        {
            RenriVel.LogWriter.Trace("GetTimeOut Entering...");
            RenriVel.LogWriter.Debug("deviceCount = " + deviceCount.ToString());
            var timeout = (deviceCount + 1) * DeviceService.Instance.OpenTestEngineDefaultTimeout;
            RenriVel.LogWriter.Debug("return timeout = " + timeout.ToString());
            RenriVel.LogWriter.Trace("GetTimeOut Exiting...");
            return timeout;
        }


        /// <summary>
        /// Errors are logged and published as UnknownError instead of being thrown back to the
        /// caller.
        /// </summary>
        internal void AddEvent(WindowsEvent evt)
        {
            RenriVel.LogWriter.Trace("AddEvent Entering...");
            try
            {
                lock (_EventClassAddRemove)
                {
                    RenriVel.LogWriter.Debug("add event with id = " + evt.id + ", eventType = " + evt.eventType.ToString());
                    eventList.Add(evt);

                    RenriVel.LogWriter.Debug("CURRENT LIST:");
                    for (int j = 0; j < eventList.Count; j++)
                    {
                        if (j < eventList.Count)
                            RenriVel.LogWriter.Debug("item " + j.ToString() + " = " + eventList[j].id + ", eventType = " + eventList[j].eventType.ToString());
                    }
                }
            }
            catch (Exception exc)
            {
                RenriVel.LogWriter.Error(RenriVel.LogWriter.GetExceptionString(exc));
                DeferredErrorNotifier.PublishErrorMessage(GeneralOperationResult.UnknownError.ToSdkOperationResult());
            }
            finally
            {
                RenriVel.LogWriter.Trace("AddEvent Exiting...");
            }
        }

        private void RemoveEvent(string id)
        {
            RenriVel.LogWriter.Trace("RemoveEvent Entering...");
            try
            {
                lock (_EventClassAddRemove)
                {
                    // After each removal i is stepped back, so the element that shifts into slot i
                    // is checked too.
                    for (int i = 0; i < eventList.Count; i++)
                    {
                        if (i < eventList.Count && eventList[i].id.Equals(id))
                        {
                            RenriVel.LogWriter.Debug("remove event with id = " + id + ", eventType = " + eventList[i].eventType.ToString());
                            eventList.Remove(eventList[i]);
                            i--;
                        }
                    }
                    RenriVel.LogWriter.Debug("CURRENT LIST:");
                    for (int j = 0; j < eventList.Count; j++)
                    {
                        if (j < eventList.Count)
                            RenriVel.LogWriter.Debug("item " + j.ToString() + " = " + eventList[j].id + ", eventType = " + eventList[j].eventType.ToString());
                    }
                }
            }
            catch (Exception exc)
            {
                RenriVel.LogWriter.Error(RenriVel.LogWriter.GetExceptionString(exc));
                DeferredErrorNotifier.PublishErrorMessage(GeneralOperationResult.UnknownError.ToSdkOperationResult());
            }
            finally
            {
                RenriVel.LogWriter.Trace("RemoveEvent Exiting...");
            }
        }

        /// <summary>
        /// Always returns 1. Reading index 0 works because the drain loop calls this only while the
        /// list is non-empty, and removes the head only afterwards.
        /// </summary>
        private int TryProcessOnDeviceChanged()
        {
            DeviceService.Instance.OnDeviceChanged(eventList[0].eventType, eventList[0].deviceProperty);
            return 1;
        }

        /// <summary>
        /// Drops the completion flag, so callers tell a timeout apart only by result being
        /// default(T).
        /// </summary>
        private static T Execute<T>(Func<T> func, int timeout)
        {
            T result;
            TryExecute(func, timeout, out result);
            return result;
        }

        /// <summary>
        /// Runs func on a new thread and waits up to timeout ms. If func has not finished, the
        /// thread is aborted and false is returned, with result left at default(T) unless func had
        /// already assigned it.
        /// </summary>
        private static bool TryExecute<T>(Func<T> func, int timeout, out T result)
        {
            var returnValue = default(T);
            var thread = new Thread(() => returnValue = func());
            thread.Start();

            var completed = thread.Join(timeout);
            if (!completed)
            {
                thread.Abort();
            }

            result = returnValue;
            return completed;
        }
    }
}

/*
 * Wraps a native DFU engine in a managed class and reports update stages to managed code through
 * ManagedCallbackEvent. The simple operations copy their string arguments into unmanaged UTF-16
 * buffers, call into Module1 with the engine pointer, then free the buffers. The Start… stage
 * methods run synchronously on the caller's thread, sleeping between steps and raising Status
 * objects. In those objects, State names the stage, Event is 0 for the first report, 1 for
 * progress, 2 on success and 3 on failure, and Percent gives progress. The static isAbortUpdate
 * flag is polled between steps, and each check that finds it set clears it and returns. Dispose or
 * the finalizer releases the engine pointer once.
 */
namespace DFU_CLI
{
    /// <summary>
    /// Plain record handed to ManagedCallback handlers; SendEvent sets State, Event and Percent,
    /// zeroes the byte counts, Code and CurrentOperation, and leaves Detail empty.
    /// </summary>
    public class Status
    {
        public int State;
        public int Percent;
        public int CurrentOperation;
        public int BytesDone;
        public int BytesTotal;
        public string Detail;
        public int Code;
        public int Event;

        public Status()
        {
        }
    }

    public partial class DFUEngineWrapper : System.IDisposable
    {
        /// <summary>
        /// Static, so one abort request is shared by every wrapper. The check that sees it true
        /// resets it to false, so a single request stops one stage only, and the next stage started
        /// runs normally.
        /// </summary>
        public static bool isAbortUpdate = false;

        /// <summary>
        /// Backing delegates for the four events. Each is null while no handler is attached, which
        /// the raise_ methods test before invoking.
        /// </summary>
        protected Started OnStartedEvent;
        protected Progress OnProgressEvent;
        protected Completed OnCompletedEvent;
        protected ManagedCallback OnManagedCallbackEvent;

        public unsafe void* handle;
        /// <summary>
        /// Owned by this wrapper and set to null when DestroyEngine or FinalizeEngine releases it.
        /// Methods called afterwards pass that null pointer straight on to Module1.
        /// </summary>
        private unsafe DFUEngine* _Engine;
        /// <summary>
        /// Cast to DFUEngine.Callback* and handed to the engine in InitCallbacks.
        /// </summary>
        private unsafe void* engineListener;

        public unsafe delegate void Started(DFUEngine* engine, DFUEngine.Status* status);
        public unsafe delegate void Completed(DFUEngine* engine, DFUEngine.Status* status);
        public unsafe delegate void Progress(DFUEngine* engine, DFUEngine.Status* status);
        public delegate void ManagedCallback(Status s);

        public event Started StartedEvent
        {
            add
            {
                // Combining with a null field yields value itself, and removing the last handler
                // leaves null, which raise_StartedEvent treats as no handlers.
                this.OnStartedEvent = (Started)System.Delegate.Combine((System.Delegate)this.OnStartedEvent, (System.Delegate)value);
                // KeepAlive here and after every native call keeps the wrapper reachable until the
                // call has returned, so the finalizer cannot free _Engine while it is still in
                // use.
                System.GC.KeepAlive((object)this);
            }
            remove
            {
                this.OnStartedEvent = (Started)System.Delegate.Remove((System.Delegate)this.OnStartedEvent, (System.Delegate)value);
                System.GC.KeepAlive((object)this);
            }
        }

        [System.Runtime.CompilerServices.SpecialName]
        public unsafe void raise_StartedEvent(DFUEngine* engine, DFUEngine.Status* status)
        {
            // Copying the field to a local first means a handler removed on another thread between
            // the null test and the call cannot make the call dereference null.
            Started handler = this.OnStartedEvent;
            if (handler != null)
            {
                handler(engine, status);
            }
            System.GC.KeepAlive((object)this);
        }

        public event Completed CompletedEvent
        {
            add
            {
                this.OnCompletedEvent = (Completed)System.Delegate.Combine((System.Delegate)this.OnCompletedEvent, (System.Delegate)value);
                System.GC.KeepAlive((object)this);
            }
            remove
            {
                this.OnCompletedEvent = (Completed)System.Delegate.Remove((System.Delegate)this.OnCompletedEvent, (System.Delegate)value);
                System.GC.KeepAlive((object)this);
            }
        }

        [System.Runtime.CompilerServices.SpecialName]
        public unsafe void raise_CompletedEvent(DFUEngine* engine, DFUEngine.Status* status)
        {
            Completed handler = this.OnCompletedEvent;
            if (handler != null)
            {
                handler(engine, status);
            }
            System.GC.KeepAlive((object)this);
        }

        public event Progress ProgressEvent
        {
            add
            {
                this.OnProgressEvent = (Progress)System.Delegate.Combine((System.Delegate)this.OnProgressEvent, (System.Delegate)value);
                System.GC.KeepAlive((object)this);
            }
            remove
            {
                this.OnProgressEvent = (Progress)System.Delegate.Remove((System.Delegate)this.OnProgressEvent, (System.Delegate)value);
                System.GC.KeepAlive((object)this);
            }
        }

        [System.Runtime.CompilerServices.SpecialName]
        public unsafe void raise_ProgressEvent(DFUEngine* engine, DFUEngine.Status* status)
        {
            Progress handler = this.OnProgressEvent;
            if (handler != null)
            {
                handler(engine, status);
            }
            System.GC.KeepAlive((object)this);
        }

        /// <summary>
        /// This is the event SendEvent raises; every stage report in this class reaches callers
        /// through it.
        /// </summary>
        public event ManagedCallback ManagedCallbackEvent
        {
            add
            {
                this.OnManagedCallbackEvent = (ManagedCallback)System.Delegate.Combine((System.Delegate)this.OnManagedCallbackEvent, (System.Delegate)value);
                System.GC.KeepAlive((object)this);
            }
            remove
            {
                this.OnManagedCallbackEvent = (ManagedCallback)System.Delegate.Remove((System.Delegate)this.OnManagedCallbackEvent, (System.Delegate)value);
                System.GC.KeepAlive((object)this);
            }
        }

        [System.Runtime.CompilerServices.SpecialName]
        public void raise_ManagedCallbackEvent(Status s)
        {
            ManagedCallback handler = this.OnManagedCallbackEvent;
            if (handler != null)
            {
                handler(s);
            }
            System.GC.KeepAlive((object)this);
        }

        public unsafe void InitCallbacks()
        {
            // Neither the engine pointer nor engineListener is checked for null before being
            // passed on.
            Module1.aqw(this._Engine, (DFUEngine.Callback*)this.engineListener);
            System.GC.KeepAlive((object)this);
        }

        public void InitDLL()
        {
            Module1.aqg();
            System.GC.KeepAlive((object)this);
        }

        public unsafe void Destroy()
        {
            // Leaves _Engine set, so DestroyEngine or the finalizer still go on to release the
            // pointer afterwards.
            Module1.aqf(this._Engine);
            System.GC.KeepAlive((object)this);
        }

        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
        public unsafe bool IsDfuFileValid(string name)
        {
            // StringToHGlobalUni copies the name as a null-terminated UTF-16 string into unmanaged
            // memory that must be released with FreeHGlobal, done below once the native call has
            // returned.
            System.IntPtr nameBuffer = System.Runtime.InteropServices.Marshal.StringToHGlobalUni(name);
            bool result = Module1.aqu((char*)nameBuffer.ToPointer());
            System.Runtime.InteropServices.Marshal.FreeHGlobal(nameBuffer);
            System.GC.KeepAlive((object)this);
            return result;
        }

        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
        public unsafe bool SetDFUFileComment(string name, string comment)
        {
            System.IntPtr nameBuffer = System.Runtime.InteropServices.Marshal.StringToHGlobalUni(name);
            char* namePtr = (char*)nameBuffer.ToPointer();
            System.IntPtr commentBuffer = System.Runtime.InteropServices.Marshal.StringToHGlobalUni(comment);
            char* commentPtr = (char*)commentBuffer.ToPointer();
            bool result = Module1.aql(namePtr, commentPtr);
            System.Runtime.InteropServices.Marshal.FreeHGlobal(nameBuffer);
            System.Runtime.InteropServices.Marshal.FreeHGlobal(commentBuffer);
            System.GC.KeepAlive((object)this);
            return result;
        }

        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
        public unsafe bool CreateUSB(string name)
        {
            System.IntPtr nameBuffer = System.Runtime.InteropServices.Marshal.StringToHGlobalUni(name);
            char* namePtr = (char*)nameBuffer.ToPointer();
            bool result = Module1.aqr(this._Engine, namePtr);
            System.Runtime.InteropServices.Marshal.FreeHGlobal(nameBuffer);
            System.GC.KeepAlive((object)this);
            return result;
        }

        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
        public unsafe bool StartReconfigure([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool checkUpload, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool checkDownload, string name)
        {
            System.IntPtr nameBuffer = System.Runtime.InteropServices.Marshal.StringToHGlobalUni(name);
            char* namePtr = (char*)nameBuffer.ToPointer();
            // Both flags cross as one-byte booleans, as the MarshalAs U1 attributes on the
            // parameters specify.
            bool result = Module1.aqj(this._Engine, checkUpload, checkDownload, namePtr);
            System.Runtime.InteropServices.Marshal.FreeHGlobal(nameBuffer);
            System.GC.KeepAlive((object)this);
            return result;
        }

        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
        public unsafe bool StartUpload(string name)
        {
            System.IntPtr nameBuffer = System.Runtime.InteropServices.Marshal.StringToHGlobalUni(name);
            char* namePtr = (char*)nameBuffer.ToPointer();
            bool result = Module1.aqk(this._Engine, namePtr);
            System.Runtime.InteropServices.Marshal.FreeHGlobal(nameBuffer);
            System.GC.KeepAlive((object)this);
            return result;
        }

        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
        public unsafe bool StartDownload(string name)
        {
            System.IntPtr nameBuffer = System.Runtime.InteropServices.Marshal.StringToHGlobalUni(name);
            char* namePtr = (char*)nameBuffer.ToPointer();
            bool result = Module1.aqi(this._Engine, namePtr);
            System.Runtime.InteropServices.Marshal.FreeHGlobal(nameBuffer);
            System.GC.KeepAlive((object)this);
            return result;
        }

        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
        public unsafe bool StartManifest()
        {
            bool result = Module1.aqh(this._Engine);
            System.GC.KeepAlive((object)this);
            return result;
        }

        /// <summary>
        /// Reports stage 2 while switching the device at entryPath into DFU mode. The percentages
        /// come from a 50 ms timer loop, not from the device, so they measure elapsed steps only.
        /// </summary>
        public unsafe void StartReconfiguring(string entryPath, byte* dfuFile, long dfuFileLen, byte* eraseFile, long eraseFileLen, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool is2StepProcess)
        {
            // An abort requested before the stage starts is consumed here, so this stage raises no
            // event at all.
            if (DFUEngineWrapper.isAbortUpdate)
            {
                DFUEngineWrapper.isAbortUpdate = false;
                return;
            }

            // For example, is2StepProcess true gives progress 30 through 59 and a success event
            // with Percent 60; false gives 30 through 98 and a success event with 99.
            int endPercent = 99;
            if (is2StepProcess)
            {
                endPercent = 60;
            }

            this.SendEvent(2, 0, 0);
            // Percent 1 to 29 at 50 ms each, about 1.45 s before any device work, with the abort
            // flag checked after every report.
            for (int percent = 1; percent < 30; percent++)
            {
                Module1.Sleep(50u);
                this.SendEvent(2, 1, percent);
                if (DFUEngineWrapper.isAbortUpdate)
                {
                    DFUEngineWrapper.isAbortUpdate = false;
                    return;
                }
            }

            // The result is acted on only after the fixed 5 s wait and abort check, so a failed
            // switch is reported after 6 s of waiting (5 s here plus 1 s below).
            ResultCode result = this.SwitchDeviceToDFU(entryPath);
            Module1.Sleep(5000u);
            if (DFUEngineWrapper.isAbortUpdate)
            {
                DFUEngineWrapper.isAbortUpdate = false;
                System.GC.KeepAlive((object)this);
                return;
            }

            if (result == ResultCode.Success)
            {
                for (int percent = 30; percent < endPercent; percent++)
                {
                    Module1.Sleep(50u);
                    this.SendEvent(2, 1, percent);
                    if (DFUEngineWrapper.isAbortUpdate)
                    {
                        DFUEngineWrapper.isAbortUpdate = false;
                        return;
                    }
                }

                Module1.Sleep(5000u);
                if (DFUEngineWrapper.isAbortUpdate)
                {
                    DFUEngineWrapper.isAbortUpdate = false;
                    System.GC.KeepAlive((object)this);
                    return;
                }
                // Event 2 marks success. The abort branches above return without any final event,
                // so handlers must not wait for Event 2 or 3 after an abort.
                this.SendEvent(2, 2, endPercent);
                return;
            }

            Module1.Sleep(1000u);
            if (DFUEngineWrapper.isAbortUpdate)
            {
                DFUEngineWrapper.isAbortUpdate = false;
                System.GC.KeepAlive((object)this);
                return;
            }
            // Event 3 with Percent 0 reports that SwitchDeviceToDFU did not return Success.
            this.SendEvent(2, 3, 0);
        }

        /// <summary>
        /// Calls DownloadDFU synchronously, the erase image first (last argument true) when
        /// is2StepProcess is set, then the main file with false. The second call runs whatever the
        /// first returned, and the abort flag is not polled here.
        /// </summary>
        public unsafe void StartDownloading(string entryPath, byte* dfuFile, long dfuFileLen, byte* eraseFile, long eraseFileLen, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool is2StepProcess)
        {
            if (is2StepProcess)
            {
                this.DownloadDFU(entryPath, eraseFile, eraseFileLen, true);
            }
            this.DownloadDFU(entryPath, dfuFile, dfuFileLen, false);
        }

        /// <summary>
        /// Reports stage 5 while resetting the device at entryPath. Unlike the reconfigure stages,
        /// an abort already pending is first seen only after the first progress report.
        /// </summary>
        public void StartVerifying(string entryPath)
        {
            this.SendEvent(5, 0, 0);
            for (int percent = 1; percent < 30; percent++)
            {
                Module1.Sleep(50u);
                this.SendEvent(5, 1, percent);
                if (DFUEngineWrapper.isAbortUpdate)
                {
                    DFUEngineWrapper.isAbortUpdate = false;
                    return;
                }
            }

            // Up to three Reset attempts back to back with no pause. The first Success moves on,
            // and only after three failures does control fall through to the failure report.
            for (int attempt = 0; attempt < 3; attempt++)
            {
                if (this.Reset(entryPath) == ResultCode.Success)
                {
                    for (int percent = 30; percent < 99; percent++)
                    {
                        Module1.Sleep(50u);
                        this.SendEvent(5, 1, percent);
                        if (DFUEngineWrapper.isAbortUpdate)
                        {
                            DFUEngineWrapper.isAbortUpdate = false;
                            return;
                        }
                    }

                    // A further 10 s wait precedes the success event, so a successful run takes
                    // about 1.45 + 3.45 + 10 s plus the time Reset needs.
                    Module1.Sleep(10000u);
                    if (DFUEngineWrapper.isAbortUpdate)
                    {
                        DFUEngineWrapper.isAbortUpdate = false;
                        System.GC.KeepAlive((object)this);
                        return;
                    }
                    this.SendEvent(5, 2, 99);
                    return;
                }
            }

            Module1.Sleep(1000u);
            if (DFUEngineWrapper.isAbortUpdate)
            {
                DFUEngineWrapper.isAbortUpdate = false;
                System.GC.KeepAlive((object)this);
                return;
            }
            this.SendEvent(5, 3, 0);
        }

        /// <summary>
        /// Same flow as StartReconfiguring under stage 6, but it switches with
        /// SwitchDeviceToBootMode and always finishes at Percent 99.
        /// </summary>
        public unsafe void StartReconfiguringExternalFlash(string entryPath, byte* externalFlashFile, long dfuFileLen)
        {
            if (DFUEngineWrapper.isAbortUpdate)
            {
                DFUEngineWrapper.isAbortUpdate = false;
                return;
            }

            this.SendEvent(6, 0, 0);
            for (int percent = 1; percent < 30; percent++)
            {
                Module1.Sleep(50u);
                this.SendEvent(6, 1, percent);
                if (DFUEngineWrapper.isAbortUpdate)
                {
                    DFUEngineWrapper.isAbortUpdate = false;
                    return;
                }
            }

            ResultCode result = this.SwitchDeviceToBootMode(entryPath);
            Module1.Sleep(5000u);
            if (DFUEngineWrapper.isAbortUpdate)
            {
                DFUEngineWrapper.isAbortUpdate = false;
                System.GC.KeepAlive((object)this);
                return;
            }

            if (result == ResultCode.Success)
            {
                for (int percent = 30; percent < 99; percent++)
                {
                    Module1.Sleep(50u);
                    this.SendEvent(6, 1, percent);
                    if (DFUEngineWrapper.isAbortUpdate)
                    {
                        DFUEngineWrapper.isAbortUpdate = false;
                        return;
                    }
                }

                Module1.Sleep(5000u);
                if (DFUEngineWrapper.isAbortUpdate)
                {
                    DFUEngineWrapper.isAbortUpdate = false;
                    System.GC.KeepAlive((object)this);
                    return;
                }
                this.SendEvent(6, 2, 99);
                return;
            }

            Module1.Sleep(1000u);
            if (DFUEngineWrapper.isAbortUpdate)
            {
                DFUEngineWrapper.isAbortUpdate = false;
                System.GC.KeepAlive((object)this);
                return;
            }
            this.SendEvent(6, 3, 0);
        }

        public unsafe void StartDownloadingExternalFlash(string entryPath, byte* externalFlashFile, long dfuFileLen)
        {
            // Only a failure is reported here, as stage 7 with Event 3; on Success this method
            // raises nothing itself.
            if (this.DownloadExternalFlash(entryPath, externalFlashFile, dfuFileLen) != ResultCode.Success)
            {
                this.SendEvent(7, 3, 0);
            }
        }

        public void StartVerifyingExternalFlash(string entryPathEF)
        {
            // A non-Success result raises stage 8 with Event 3; on Success this method raises
            // nothing itself.
            if (this.VerifyExternalFlash(entryPathEF) != ResultCode.Success)
            {
                this.SendEvent(8, 3, 0);
            }
        }

        private void SendEvent(int State, int Event, int Percent)
        {
            // Each report gets a fresh Status, so this code never reuses an object a handler may
            // still hold.
            Status status = new Status();
            status.State = State;
            status.Event = Event;
            status.Percent = Percent;
            status.BytesDone = 0;
            status.BytesTotal = 0;
            status.Code = 0;
            status.CurrentOperation = 0;
            status.Detail = "";
            this.raise_ManagedCallbackEvent(status);
        }

        /// <summary>
        /// Polls the device status into the caller's buffer and maps it to Success or Failure. The
        /// byte at offset 4 is the state and the low byte of the first 32-bit word is tested as a
        /// code.
        /// </summary>
        private unsafe ResultCode DoDownloadStatus(string entryPath, DFUStatus* status)
        {
            ResultCode result = this.GetStatus(entryPath, status);
            // A failing GetStatus is passed up unchanged, and the buffer contents are not
            // examined.
            if (result != ResultCode.Success)
            {
                return result;
            }

            byte state = *((byte*)status + 4);
            // States 4 and 7 get one wait and one re-poll; every other state goes straight to the
            // checks below.
            if (state == 4 || state == 7)
            {
                // The upper three bytes of the first 32-bit word give the wait in milliseconds;
                // for a word of 0x0001F400 the shift gives 0x1F4, a 500 ms sleep. A failed second
                // poll is passed up; a successful one gives Success unless it reports state 10.
                Module1.Sleep(*(uint*)status >> 8);
                result = this.GetStatus(entryPath, status);
                if (result != ResultCode.Success || *((byte*)status + 4) != 10)
                {
                    return result;
                }
            }

            // Re-read because the re-poll may have overwritten the buffer. State 10 never yields
            // Success: with a nonzero low byte it returns Failure here, and with a zero one it
            // falls to the default case below.
            state = *((byte*)status + 4);
            if (state == 10 && (*(int*)status & 255) != 0)
            {
                return ResultCode.Failure;
            }

            // On this path only states 2 and 5 count as Success; for example, a first poll in
            // state 5 returns Success at once, while state 3 returns Failure.
            switch (state)
            {
                case 2:
                case 5:
                    return ResultCode.Success;
                default:
                    return ResultCode.Failure;
            }
        }

        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
        private bool UseOverlappedIO()
        {
            // Fixed at true, independent of any device or input.
            return true;
        }

        /// <summary>
        /// A device that drops off counts as reset. If the control call fails, the method waits 4 s
        /// and returns Success only when the device is no longer connected at entryPath.
        /// </summary>
        private unsafe ResultCode Reset(string entryPath)
        {
            // A device absent before the call gives Failure, so a missing device is not mistaken
            // for one that vanished after the reset.
            if (!this.IsDeviceConnected(entryPath))
            {
                return ResultCode.Failure;
            }
            // Sends control code 2228248 with no input or output buffers; a Success result ends
            // the reset at once.
            if (this.IOControl(entryPath, 2228248u, null, 0u, null, 0u, null, uint.MaxValue) == ResultCode.Success)
            {
                return ResultCode.Success;
            }
            Module1.Sleep(4000u);
            if (this.IsDeviceConnected(entryPath))
            {
                return ResultCode.Failure;
            }
            return ResultCode.Success;
        }

        /// <summary>
        /// Returns null both for a null path and when CreateFileW fails. It turns the -1
        /// invalid-handle value into null, so callers need test only for null.
        /// </summary>
        private unsafe void* OpenDevice(char* device_path)
        {
            if (device_path != null)
            {
                void* deviceHandle = Module1.CreateFileW(device_path, 3221225472u, 3u, null, 3u, 128u, null);
                if ((nint)deviceHandle != -1)
                {
                    System.GC.KeepAlive((object)this);
                    return deviceHandle;
                }
            }
            return null;
        }

        private unsafe void DestroyEngine()
        {
            // Clearing _Engine after release makes repeated calls do nothing, since the null check
            // skips the second release.
            DFUEngine* engine = this._Engine;
            if (engine != null)
            {
                Module1.aqx(engine);
                Module1.delete((void*)engine, 8u);
                this._Engine = null;
            }
        }

        private unsafe void FinalizeEngine()
        {
            DFUEngine* engine = this._Engine;
            if (engine != null)
            {
                Module1.aqx(engine);
                Module1.delete((void*)engine, 8u);
                this._Engine = null;
            }
        }

        [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool disposing)
        {
            // disposing is true from Dispose() and false from the finalizer. Both paths free the
            // engine, because it is native memory the garbage collector does not track.
            if (disposing)
            {
                this.DestroyEngine();
            }
            else
            {
                this.FinalizeEngine();
            }
        }

        ~DFUEngineWrapper()
        {
            // Runs only when Dispose() was never called, because Dispose() suppresses
            // finalization.
            this.Dispose(false);
        }

        public void Dispose()
        {
            this.Dispose(true);
            // Suppressing finalization after the engine is released stops the finalizer from
            // running later for this object.
            System.GC.SuppressFinalize((object)this);
            System.GC.KeepAlive((object)this);
        }
    }
}

namespace DFU_CLI
{
    public enum ResultCode
    {
        Success,
        Failure
    }

    /// <summary>
    /// DFU status block as the device returns it: status code, three bytes of poll timeout in
    /// milliseconds, device state and string index (six bytes).
    /// </summary>
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 1)]
    public struct DFUStatus
    {
        public byte bStatus;
        public byte bwPollTimeout0;
        public byte bwPollTimeout1;
        public byte bwPollTimeout2;
        public byte bState;
        public byte iString;
    }

    /// <summary>
    /// The parts of the wrapper that the stages of DFU_CLI.cs call: engine creation and the device
    /// requests (control codes CTL_CODE(0x22, function, METHOD_BUFFERED, FILE_ANY_ACCESS); reset is
    /// function 6, 2228248).
    /// </summary>
    public partial class DFUEngineWrapper
    {
        private const uint IoctlDetach = 2228224u;
        private const uint IoctlDownload = 2228228u;
        private const uint IoctlStatus = 2228236u;
        private const uint IoctlBootMode = 2228252u;
        private const uint BlockSize = 1024u;

        // Kept here so the engine's function pointers stay valid as long as the wrapper lives.
        private readonly DFUEngine.Handler[] engineHandlers;

        public unsafe DFUEngineWrapper()
        {
            this.engineHandlers = new DFUEngine.Handler[] { this.raise_StartedEvent, this.raise_ProgressEvent, this.raise_CompletedEvent };
            this._Engine = DFUEngine.Create();
            this.engineListener = DFUEngine.Callback.Create(this.engineHandlers[0], this.engineHandlers[1], this.engineHandlers[2]);
        }

        private unsafe bool IsDeviceConnected(string entryPath)
        {
            fixed (char* path = entryPath)
            {
                void* device = this.OpenDevice(path);
                if (device == null)
                {
                    return false;
                }
                Module1.CloseHandle(device);
                return true;
            }
        }

        /// <summary>
        /// Opens the device, sends one request and closes it again. The device layer completes each
        /// request before it returns, so the timeout is not waited on.
        /// </summary>
        private unsafe ResultCode IOControl(string entryPath, uint code, void* input, uint inputLength, void* output, uint outputLength, uint* returned, uint timeout)
        {
            fixed (char* path = entryPath)
            {
                void* device = this.OpenDevice(path);
                if (device == null)
                {
                    return ResultCode.Failure;
                }
                uint bytes = 0;
                int ok = Module1.DeviceIoControl(device, code, input, inputLength, output, outputLength, returned != null ? returned : &bytes, null);
                Module1.CloseHandle(device);
                return ok != 0 ? ResultCode.Success : ResultCode.Failure;
            }
        }

        private unsafe ResultCode GetStatus(string entryPath, DFUStatus* status)
        {
            return this.IOControl(entryPath, IoctlStatus, null, 0u, status, (uint)sizeof(DFUStatus), null, uint.MaxValue);
        }

        private unsafe ResultCode SwitchDeviceToDFU(string entryPath)
        {
            return this.IOControl(entryPath, IoctlDetach, null, 0u, null, 0u, null, uint.MaxValue);
        }

        private unsafe ResultCode SwitchDeviceToBootMode(string entryPath)
        {
            return this.IOControl(entryPath, IoctlBootMode, null, 0u, null, 0u, null, uint.MaxValue);
        }

        /// <summary>
        /// Sends the image in blocks, each followed by a status poll, then a zero-length block that
        /// ends it. Reports state 4 (start, progress 1..98, success at 99) unless it is the erase
        /// image; a failure is always reported as state 4 event 3.
        /// </summary>
        private unsafe ResultCode DownloadDFU(string entryPath, byte* dfuFile, long dfuFileLen, bool isErase)
        {
            ResultCode result = this.SendImage(entryPath, dfuFile, dfuFileLen, 4, !isErase);
            if (result != ResultCode.Success)
            {
                this.SendEvent(4, 3, 0);
            }
            return result;
        }

        /// <summary>State 7: start, progress and success; the caller reports the failure.</summary>
        private unsafe ResultCode DownloadExternalFlash(string entryPath, byte* externalFlashFile, long dfuFileLen)
        {
            return this.SendImage(entryPath, externalFlashFile, dfuFileLen, 7, true);
        }

        /// <summary>State 8: start and success when the device reports a good status; the caller reports the failure.</summary>
        private unsafe ResultCode VerifyExternalFlash(string entryPathEF)
        {
            this.SendEvent(8, 0, 0);
            DFUStatus status;
            ResultCode result = this.DoDownloadStatus(entryPathEF, &status);
            if (result == ResultCode.Success)
            {
                this.SendEvent(8, 2, 99);
            }
            return result;
        }

        private unsafe ResultCode SendImage(string entryPath, byte* image, long imageLen, int state, bool report)
        {
            if (report)
            {
                this.SendEvent(state, 0, 0);
            }
            DFUStatus status;
            for (long offset = 0; offset < imageLen; )
            {
                uint block = (uint)System.Math.Min(BlockSize, imageLen - offset);
                if (this.IOControl(entryPath, IoctlDownload, image + offset, block, null, 0u, null, uint.MaxValue) != ResultCode.Success
                    || this.DoDownloadStatus(entryPath, &status) != ResultCode.Success)
                {
                    return ResultCode.Failure;
                }
                offset += block;
                if (report)
                {
                    this.SendEvent(state, 1, (int)(1 + offset * 97 / imageLen));
                }
            }
            if (this.IOControl(entryPath, IoctlDownload, null, 0u, null, 0u, null, uint.MaxValue) != ResultCode.Success
                || this.DoDownloadStatus(entryPath, &status) != ResultCode.Success)
            {
                return ResultCode.Failure;
            }
            if (report)
            {
                this.SendEvent(state, 2, 99);
            }
            return ResultCode.Success;
        }
    }
}

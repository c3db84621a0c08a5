/*
 * STAND-IN for the native DFU engine and the Windows device calls that DFUCLI (DFU_CLI.cs)
 * makes through unsafe pointers (`DFUEngine`, `Module1.*`, global namespace as native types are).
 * It works on the simulated headsets of SimulatedUsb; nothing here is the real engine.
 *
 * Engine (file based; runs synchronously and reports through the registered DFUEngine.Callback):
 *   DFUEngine.Create() / Module1.aqx + delete   make / free an engine
 *   aqg InitDLL (nothing to load), aqw register callback, aqr CreateUSB(path) connects the headset
 *   found by SimulatedUsb.Find, aqf Destroy disconnects it, aqu IsDfuFileValid (file readable and
 *   not empty), aql SetDFUFileComment (not supported: false), aqj StartReconfigure (headset to Mode
 *   "DFU"; with checkDownload the file must be valid), aqk StartUpload (DFU mode: writes the
 *   headset's FirmwareImage, or "VERSION=<FirmwareVersion>" when none was written, to the file),
 *   aqi StartDownload (DFU mode: SimulatedHeadset.WriteFirmware(file)), aqh StartManifest (Mode
 *   "HID"). A Start call returns false when it cannot start; once started it reports Started,
 *   Progress and Completed (Status.Code 0 = success, 1 = failure).
 *
 * Device calls: CreateFileW opens a headset by path (-1 when none), CloseHandle, DeviceIoControl
 * with these control codes (CTL_CODE(0x22, function, METHOD_BUFFERED, FILE_ANY_ACCESS)):
 *   IoctlDetach   0x220000  HID -> DFU mode
 *   IoctlDownload 0x220004  one block of the image (in buffer); a zero-length block ends the image,
 *                           which is then written (Mode "DFU": firmware; Mode "BOOT": external flash,
 *                           stored with SimulatedUsb.Save)
 *   IoctlStatus   0x22000C  DFU status block (out buffer, 6 bytes: status, poll timeout x3, state,
 *                           string index); state 2 idle, 5 download idle, 10 error (status 2)
 *   IoctlReset    0x220018  reset: Mode "HID" (no Detached/Attached events are raised)
 *   IoctlBootMode 0x22001C  -> Mode "BOOT" (external flash loader)
 * Download and status fail in Mode "HID". Sleep(ms) sleeps ms * SleepScale (environment variable
 * DEVICESIM_SLEEP_SCALE, default 1; tests set it to 0).
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using DeviceSim;

public struct DFUEngine
{
    public int Id;
    private int reserved;

    public struct Status
    {
        public int Operation;   // 1 reconfigure, 2 upload, 3 download, 4 manifest
        public int Event;       // 0 started, 1 progress, 2 completed
        public int Percent;
        public int BytesDone;
        public int BytesTotal;
        public int Code;        // 0 success, 1 failure
    }

    public unsafe delegate void Handler(DFUEngine* engine, Status* status);

    /// <summary>Listener of an engine: three function pointers (started, progress, completed).</summary>
    public struct Callback
    {
        public IntPtr Started;
        public IntPtr Progress;
        public IntPtr Completed;

        /// <summary>The caller keeps the three delegates alive while the engine may call them.</summary>
        public static unsafe Callback* Create(Handler started, Handler progress, Handler completed)
        {
            Callback* callback = (Callback*)Marshal.AllocHGlobal(sizeof(Callback)).ToPointer();
            callback->Started = Marshal.GetFunctionPointerForDelegate(started);
            callback->Progress = Marshal.GetFunctionPointerForDelegate(progress);
            callback->Completed = Marshal.GetFunctionPointerForDelegate(completed);
            return callback;
        }
    }

    public static unsafe DFUEngine* Create()
    {
        DFUEngine* engine = (DFUEngine*)Marshal.AllocHGlobal(sizeof(DFUEngine)).ToPointer();
        lock (Module1.Engines)
        {
            engine->Id = System.Threading.Interlocked.Increment(ref Module1.LastId);
            Module1.Engines[engine->Id] = new Module1.EngineState();
        }
        return engine;
    }
}

public static unsafe class Module1
{
    public const uint IoctlDetach = 0x220000, IoctlDownload = 0x220004, IoctlStatus = 0x22000C, IoctlReset = 0x220018, IoctlBootMode = 0x22001C;

    public static double SleepScale = double.TryParse(Environment.GetEnvironmentVariable("DEVICESIM_SLEEP_SCALE"), out double scale) ? scale : 1;

    internal class EngineState
    {
        public SimulatedHeadset Headset;
        public IntPtr Callback;
    }

    internal static readonly Dictionary<int, EngineState> Engines = new Dictionary<int, EngineState>();
    private static readonly Dictionary<long, SimulatedHeadset> Handles = new Dictionary<long, SimulatedHeadset>();
    private static readonly Dictionary<SimulatedHeadset, MemoryStream> Pending = new Dictionary<SimulatedHeadset, MemoryStream>();
    private static readonly Dictionary<SimulatedHeadset, byte> LastState = new Dictionary<SimulatedHeadset, byte>();
    internal static int LastId;

    public static void Sleep(uint milliseconds)
    {
        System.Threading.Thread.Sleep((int)Math.Min(int.MaxValue, milliseconds * SleepScale));
    }

    public static void delete(void* block, uint size)
    {
        Marshal.FreeHGlobal((IntPtr)block);
    }

    private static EngineState State(DFUEngine* engine)
    {
        lock (Engines)
        {
            EngineState state;
            return engine != null && Engines.TryGetValue(engine->Id, out state) ? state : null;
        }
    }

    // InitDLL: the simulated engine has nothing to load.
    public static void aqg()
    {
    }

    // Registers the listener of the engine.
    public static void aqw(DFUEngine* engine, DFUEngine.Callback* callback)
    {
        EngineState state = State(engine);
        if (state != null) state.Callback = (IntPtr)callback;
    }

    // Destroy: disconnects the headset.
    public static void aqf(DFUEngine* engine)
    {
        EngineState state = State(engine);
        if (state != null) state.Headset = null;
    }

    // Engine destructor (before delete).
    public static void aqx(DFUEngine* engine)
    {
        lock (Engines) { Engines.Remove(engine->Id); }
    }

    // IsDfuFileValid
    public static bool aqu(char* name)
    {
        string path = new string(name);
        return File.Exists(path) && new FileInfo(path).Length > 0;
    }

    // SetDFUFileComment: not supported by the simulated engine.
    public static bool aql(char* name, char* comment)
    {
        return false;
    }

    // CreateUSB: connects the engine to the headset at the path.
    public static bool aqr(DFUEngine* engine, char* name)
    {
        EngineState state = State(engine);
        if (state == null) return false;
        state.Headset = SimulatedUsb.Find(new string(name));
        return state.Headset != null;
    }

    // StartReconfigure: the connected headset enters DFU mode.
    public static bool aqj(DFUEngine* engine, bool checkUpload, bool checkDownload, char* name)
    {
        EngineState state = State(engine);
        if (state?.Headset == null || (checkDownload && !aqu(name))) return false;
        Report(engine, state, 1, 0, 0, 0);
        state.Headset.Mode = "DFU";
        Report(engine, state, 1, 2, 100, 0);
        return true;
    }

    // StartUpload: reads the firmware of the headset into the file.
    public static bool aqk(DFUEngine* engine, char* name)
    {
        EngineState state = State(engine);
        if (state?.Headset == null || state.Headset.Mode != "DFU") return false;
        Report(engine, state, 2, 0, 0, 0);
        byte[] image = state.Headset.FirmwareImage ?? Encoding.ASCII.GetBytes(SimulatedHeadset.VersionMarker + state.Headset.FirmwareVersion);
        int code = 0;
        try
        {
            File.WriteAllBytes(new string(name), image);
            Report(engine, state, 2, 1, 100, 0, image.Length, image.Length);
        }
        catch (Exception)
        {
            code = 1;
        }
        Report(engine, state, 2, 2, code == 0 ? 100 : 0, code);
        return true;
    }

    // StartDownload: writes the file to the headset.
    public static bool aqi(DFUEngine* engine, char* name)
    {
        EngineState state = State(engine);
        if (state?.Headset == null || state.Headset.Mode != "DFU") return false;
        Report(engine, state, 3, 0, 0, 0);
        bool ok = state.Headset.WriteFirmware(new string(name), percent => Report(engine, state, 3, 1, percent, 0));
        // WriteFirmware leaves the headset in HID mode; the engine leaves that to the manifest.
        state.Headset.Mode = "DFU";
        Report(engine, state, 3, 2, ok ? 100 : 0, ok ? 0 : 1);
        return true;
    }

    // StartManifest: the headset leaves DFU mode and runs its firmware.
    public static bool aqh(DFUEngine* engine)
    {
        EngineState state = State(engine);
        if (state?.Headset == null) return false;
        Report(engine, state, 4, 0, 0, 0);
        state.Headset.Mode = "HID";
        Report(engine, state, 4, 2, 100, 0);
        return true;
    }

    private static void Report(DFUEngine* engine, EngineState state, int operation, int evt, int percent, int code, int done = 0, int total = 0)
    {
        if (state.Callback == IntPtr.Zero) return;
        DFUEngine.Callback* callback = (DFUEngine.Callback*)state.Callback;
        IntPtr target = evt == 0 ? callback->Started : evt == 1 ? callback->Progress : callback->Completed;
        DFUEngine.Status status = new DFUEngine.Status { Operation = operation, Event = evt, Percent = percent, Code = code, BytesDone = done, BytesTotal = total };
        ((DFUEngine.Handler)Marshal.GetDelegateForFunctionPointer(target, typeof(DFUEngine.Handler)))(engine, &status);
    }

    public static void* CreateFileW(char* path, uint access, uint share, void* security, uint disposition, uint flags, void* template)
    {
        SimulatedHeadset headset = SimulatedUsb.Find(new string(path));
        if (headset == null) return (void*)-1;
        lock (Handles)
        {
            long handle = System.Threading.Interlocked.Increment(ref LastId);
            Handles[handle] = headset;
            return (void*)handle;
        }
    }

    public static int CloseHandle(void* handle)
    {
        lock (Handles) { return Handles.Remove((long)handle) ? 1 : 0; }
    }

    public static int DeviceIoControl(void* handle, uint code, void* input, uint inputLength, void* output, uint outputLength, uint* returned, void* overlapped)
    {
        SimulatedHeadset headset;
        lock (Handles)
        {
            if (!Handles.TryGetValue((long)handle, out headset)) return 0;
        }
        if (returned != null) *returned = 0;
        lock (Pending)
        {
            switch (code)
            {
                case IoctlDetach:
                    headset.Mode = "DFU";
                    LastState[headset] = 2;
                    return 1;
                case IoctlBootMode:
                    headset.Mode = "BOOT";
                    LastState[headset] = 2;
                    return 1;
                case IoctlReset:
                    Pending.Remove(headset);
                    headset.Mode = "HID";
                    return 1;
                case IoctlDownload:
                    if (headset.Mode == "HID") return 0;
                    if (!Pending.ContainsKey(headset)) Pending[headset] = new MemoryStream();
                    if (inputLength > 0)
                    {
                        byte[] block = new byte[inputLength];
                        Marshal.Copy((IntPtr)input, block, 0, (int)inputLength);
                        Pending[headset].Write(block, 0, block.Length);
                        LastState[headset] = 5;
                        return 1;
                    }
                    byte[] image = Pending[headset].ToArray();
                    Pending.Remove(headset);
                    bool ok = image.Length > 0;
                    if (ok && headset.Mode == "BOOT")
                    {
                        headset.ExternalFlash = image;
                        SimulatedUsb.Save(headset);
                    }
                    else if (ok)
                    {
                        ok = headset.WriteFirmware(image, null);
                        headset.Mode = "DFU"; // stays in DFU mode until reset
                    }
                    LastState[headset] = (byte)(ok ? 2 : 10);
                    return 1;
                case IoctlStatus:
                    if (headset.Mode == "HID" || output == null || outputLength < 6) return 0;
                    byte state;
                    if (!LastState.TryGetValue(headset, out state)) state = 2;
                    byte* status = (byte*)output;
                    status[0] = (byte)(state == 10 ? 2 : 0);
                    status[1] = status[2] = status[3] = 0;
                    status[4] = state;
                    status[5] = 0;
                    if (returned != null) *returned = 6;
                    return 1;
            }
        }
        return 0;
    }
}

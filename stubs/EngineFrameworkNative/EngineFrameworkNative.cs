/*
 * STAND-IN for the native (C++) half of TELDEDOR.HostTools.Common.EngineFrameworkClr: the native message
 * handler and engine observer objects and the native module functions its managed code calls.
 * There is no native engine here, so the native objects are plain 8-byte blocks (as
 * MessageHandler.DestroyUnmanaged frees them) with the member at offset 4 that it destroys.
 * NativeModule.DebugEnabled (default false) is the native debug switch that IsDebugEnabled reads.
 */
using System;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Size = 8)]
public struct CUnmanagedEngineObserver
{
}

[StructLayout(LayoutKind.Sequential, Size = 8)]
public struct CUnmanagedMessageHandler
{
    public static unsafe CUnmanagedMessageHandler* Create()
    {
        byte* block = (byte*)Marshal.AllocHGlobal(8).ToPointer();
        *(long*)block = 0;
        return (CUnmanagedMessageHandler*)block;
    }
}

[StructLayout(LayoutKind.Sequential, Size = 4)]
public struct UnmanagedMember
{
    public int Value;
}

public static unsafe class NativeModule
{
    public static bool DebugEnabled;

    public static bool IsDebugEnabled()
    {
        return DebugEnabled;
    }

    public static void DestroyMember(UnmanagedMember* member)
    {
        member->Value = 0;
    }

    public static void Delete(void* block, uint size)
    {
        Marshal.FreeHGlobal((IntPtr)block);
    }

    public static void __ExceptionPtrCopy(void* target, void* source)
    {
        *(long*)target = *(long*)source;
    }

    public static void __ExceptionPtrDestroy(void* target)
    {
        *(long*)target = 0;
    }
}

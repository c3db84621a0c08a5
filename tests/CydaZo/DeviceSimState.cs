using System;
using System.IO;

namespace System.Runtime.CompilerServices
{
    // net48 lacks the attribute; the compiler honours one declared here.
    [AttributeUsage(AttributeTargets.Method)]
    internal sealed class ModuleInitializerAttribute : Attribute
    {
    }
}

namespace Tests
{
    internal static class DeviceSimState
    {
        /// <summary>
        /// Before any test touches the simulated headsets, their state file (DEVICESIM_STATE) is a new
        /// one in a fresh temp folder, so every run starts from the default state; CydaZo processes
        /// the SDK starts inherit it.
        /// </summary>
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void UseAFreshStateFile()
        {
            var folder = Path.Combine(Path.GetTempPath(), "devicesim-tests", Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("DEVICESIM_STATE", Path.Combine(folder, "headsets.json"));
        }
    }
}

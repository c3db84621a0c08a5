/*
 * Reports processor, OS and runtime descriptions. It prefers the machine-level
 * PROCESSOR_ARCHITECTURE variable and falls back to the runtime's process architecture.
 */
using System;
using System.Runtime.InteropServices;

namespace CydaZo.Helpers
{
    public class EnvironmentInfo : IEnvironmentInfo
    {
        /// <summary>
        /// The prefix match ignores case, so "ARM64" counts as ARM.
        /// </summary>
        public bool IsArmProcessor => !string.IsNullOrEmpty(ProcessorArchitecture) && ProcessorArchitecture.ToLower().StartsWith("arm");
        public string ProcessorArchitecture => Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE", EnvironmentVariableTarget.Machine) ?? RuntimeInformation.ProcessArchitecture.ToString();
        public string OsDescription => RuntimeInformation.OSDescription;
        public string FrameworkDescription => RuntimeInformation.FrameworkDescription;
    }
}

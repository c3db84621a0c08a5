/*
 * Runs the command-line program's Main in this process against the simulated headsets and checks
 * its exit codes, console output, log file and the firmware version the headset ends with. Run
 * swaps Console.Out for a StringWriter around each call, so a test reads what Main printed. The
 * update tests then write the original version back, so later tests find the headset as it began.
 * The Logging collection keeps these tests from running in parallel with other classes of that
 * collection, since the console is shared by the whole process.
 */
using System;
using System.IO;
using CydaZo;
using Xunit;

namespace Tests
{
    [Collection("Logging")]
    public class CydaZoProgramTests
    {
        private static (int ExitCode, string Output) Run(params string[] args)
        {
            var output = new StringWriter();
            var original = Console.Out;
            Console.SetOut(output);
            try
            {
                // Main's return value is the exit code. The finally puts the real console back
                // even when Main throws, so a failing test does not swallow later output.
                return (Program.Main(args), output.ToString());
            }
            finally
            {
                Console.SetOut(original);
            }
        }

        private static string FirmwareFile(string version)
        {
            var path = Path.GetTempFileName();
            // A file made by FirmwareFile("2.5.0") updates the headset to 2.5.0, as the first test
            // asserts.
            File.WriteAllText(path, "IMAGE VERSION=" + version + "\n");
            return path;
        }

        [Fact]
        public void UpdatesTheMatchingHeadsetAsTheSdkRunsIt()
        {
            var headset = DeviceSim.SimulatedUsb.Devices[0];
            var logDir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            var original = headset.FirmwareVersion;
            try
            {
                var (exitCode, output) = Run("-instanceid", headset.InstanceId, "-f", FirmwareFile("2.5.0"), "-alltargets", "-l", "-logname", "update.log", "-loglocation", logDir);

                Assert.Equal(0, exitCode);
                Assert.Contains("50%", output);
                Assert.Contains("100%  complete", output);
                Assert.Equal("2.5.0", headset.FirmwareVersion);
                Assert.Contains("Invoking command UpdateCommand", File.ReadAllText(Path.Combine(logDir, "update.log")));
            }
            finally
            {
                // Writes the starting version straight to the simulated headset, without running
                // the program, so the next test finds it unchanged.
                headset.WriteFirmware(FirmwareFile(original), null);
            }
        }

        [Fact]
        public void AnUpdateIsWhatTheNextProcessReadsFromTheHeadset()
        {
            var headset = DeviceSim.SimulatedUsb.Devices[0];
            var (instanceId, original) = (headset.InstanceId, headset.FirmwareVersion);
            try
            {
                Assert.Equal(0, Run("-instanceid", instanceId, "-f", FirmwareFile("4.2.0")).ExitCode);

                // A new process starts from the default headsets and the state file.
                DeviceSim.SimulatedUsb.Reset();
                Assert.Contains("4.2.0", Run("list", "-instanceid", instanceId).Output);
            }
            finally
            {
                // The headset is looked up by instance id again because Reset came between, and
                // the earlier reference dates from before it.
                DeviceSim.SimulatedUsb.Find(instanceId).WriteFirmware(FirmwareFile(original), null);
            }
        }

        [Fact]
        public void UpdatingToTheHeadsetsOwnVersionEndsAsAlreadyUpToDate()
        {
            var headset = DeviceSim.SimulatedUsb.Devices[0];

            // A file carrying the version the headset already has makes Main end with the
            // FirmwareAlreadyUpToDate code instead of 0.
            Assert.Equal((int)ExitCode.FirmwareAlreadyUpToDate, Run("-instanceid", headset.InstanceId, "-f", FirmwareFile(headset.FirmwareVersion)).ExitCode);
        }

        [Fact]
        public void ListPrintsTheAttachedHeadsetsAsATable()
        {
            var (exitCode, output) = Run("list");

            Assert.Equal(0, exitCode);
            Assert.StartsWith("Name", output);
            // Columns are padded to fixed widths, so the runs of spaces after the name and after
            // the second column are part of the expected text.
            Assert.Contains("Simulated Headset   001122334400    ", output);
        }

        [Theory]
        [InlineData(ExitCode.UnknownError, "-alltargets")]
        [InlineData(ExitCode.CannotOpenFirmwareFile, "-f", "/nonexistent/firmware.bin")]
        [InlineData(ExitCode.NoMatchingDeviceAttached, "-f", "FIRMWARE", "-instanceid", "USB\\NO&SUCH\\DEVICE")]
        public void FailuresEndWithTheirMappedExitCode(ExitCode expected, params string[] args)
        {
            // InlineData takes only constants, so the FIRMWARE marker is swapped for a real
            // temporary image here. In the first case, -alltargets alone names no file and ends as
            // UnknownError.
            args = Array.ConvertAll(args, a => a == "FIRMWARE" ? FirmwareFile("3.0.0") : a);

            Assert.Equal((int)expected, Run(args).ExitCode);
        }
    }
}

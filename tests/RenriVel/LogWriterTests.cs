/*
 * Checks that a log file set up at Info level gets an Info line with its level marker and does not
 * get a Debug line.
 */
using System;
using System.IO;
using RenriVel;
using Xunit;

namespace Tests
{
    [Collection("Logging")]
    public class LogWriterTests
    {
        [Fact]
        public void InfoLineIsWrittenToTheConfiguredFile()
        {
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".log");
            LogWriter.SetLoggerConfiguration(LogWriter.LoggerConfiguration(file, LogLevels.Info));
            LogWriter.Info("hello from the test");
            LogWriter.Debug("below the level");
            // Flushes NLog before reading so that buffered lines reach the file before the test
            // reads it.
            NLog.LogManager.Flush();

            string text = File.ReadAllText(file);
            Assert.Contains("| INFO |", text);
            Assert.Contains("hello from the test", text);
            Assert.DoesNotContain("below the level", text);
        }
    }
}

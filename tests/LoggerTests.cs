/*
 * Checks that the logger writes into a logs folder beside the assembly that holds ZenvibexLogger.
 * A line tagged with a GUID, logged under the name "Log", must turn up in a file matching
 * *.Log_*.txt there, and after switching to another name the folder must still exist.
 */
using System;
using System.IO;
using Xunit;
using Zenvibex.ObraNia.ChargingStation.Common.Dal;

namespace Zenvibex.ObraNia.Tests
{
    public class LoggerTests
    {
        [Fact]
        public void LogsGoToTheLogsFolderBesideTheProgram()
        {
            string dir = Path.Combine(Path.GetDirectoryName(typeof(ZenvibexLogger).Assembly.Location), "logs");
            // the logger's default name opens a file too
            string line = "first line " + Guid.NewGuid();
            ZenvibexLogger.SetLoggerName("Log", ZenvibexLogger.LevelEnum.Debug);
            ZenvibexLogger.GetLogger().Info(line);
            Assert.Contains(Directory.GetFiles(dir, "*.Log_*.txt"), file =>
            {
                // FileShare.ReadWrite lets the file be read while the logger still has it open for
                // writing.
                using (var reader = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                    return reader.ReadToEnd().Contains(line);
            });

            ZenvibexLogger.SetLoggerName("LoggerTests", ZenvibexLogger.LevelEnum.Debug);
            ZenvibexLogger.GetLogger().Info("hello");
            Assert.True(Directory.Exists(dir), dir);
        }
    }
}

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
            ZenvibexLogger.SetLoggerName("LoggerTests", ZenvibexLogger.LevelEnum.Debug);
            ZenvibexLogger.GetLogger().Info("hello");
            // The folder is looked for beside the logger's assembly rather than in the current
            // directory, which other tests change.
            string dir = Path.Combine(Path.GetDirectoryName(typeof(ZenvibexLogger).Assembly.Location), "logs");
            Assert.True(Directory.Exists(dir), dir);
        }
    }
}

using System;
using Zenvibex.WinCE.GPIO;

namespace Zenvibex.ObraNia.HomeChargingStation.Common
{
    /// <summary>
    /// All constants are defined here
    /// </summary>
    public static class Const
    {
        #region File paths

        /// <summary>
        /// Every path below is built by appending to this prefix, so it must keep its trailing
        /// slash.
        /// </summary>
        private const string ProgramFiles = @"NANDFlash/Zenvibex/";

        /// <summary>
        /// Path to services start list file relative to program root folder
        /// </summary>
        public const string ServiceStartListPath = ProgramFiles + @"ChargingStationServices.xml";

        /// <summary>
        /// A new StationSettings file is put in place by ServiceStarter but does not take effect until a reboot
        /// </summary>
        public const string StationSettingsPath = ProgramFiles + @"ChargingStationSettings.xml";

        public const string OriginalStationSettingsPath = ProgramFiles + @"ChargingStationSettings.original.xml";
        public const string OldStationSettingsPath = ProgramFiles + @"ChargingStationSettings.old.xml";
        public const string OtherSettingsPath = ProgramFiles + @"OtherSettings.xml";
        public const string StationStatePath = ProgramFiles + @"CurrentState.xml";
        public const string UnsentWebServiceParametersPath = ProgramFiles + @"UnsentWebServiceParameters.xml";
        public const string StationEventListPath = ProgramFiles + @"EventList.xml";
        public const string UserBlackListPath = ProgramFiles + @"UserBlackList.xml";
        public const string TimeZoneRulesPath = ProgramFiles + @"TimeZoneRules.xml";

        /// <summary>
        /// Path to folder containing language resource files
        /// </summary>
        public const string LanguageResourcesPath = ProgramFiles + @"LanguageRes\";

        /// <summary>
        /// Path to folder where Zip file containing new firmware will be downloaded
        /// </summary>
        public const string ZipDownloadFolder = ProgramFiles + @"NovaInstalacija\";

        /// <summary>
        /// File name of Zip file containing new firmware
        /// </summary>
        public const string ZipFileName = "instalacija.zip";

        /// <summary>
        /// Path to folder where Landis w/o Wan will copy license files from the web server
        /// </summary>
        public const string LocalLicenceFolder = ProgramFiles + @"Landis\";

        /// <summary>
        /// Path to folder (relative to Landis w/o Wan website) containing Landis license files
        /// </summary>
        public const string HttpLicenceFolder = "Licence";

        /// <summary>
        /// This file is not overwritten when software is installed, so there is always a copy of the factory database file
        /// </summary>
        public const string OriginalDatabaseFile = ProgramFiles + "ChStat.original.udb";

        /// <summary>
        /// Database file will be once the original one gets corrupted
        /// </summary>
        public const string CorruptedDatabaseFile = ProgramFiles + "ChStat.corrupted.udb";

        /// <summary>
        /// Database file is extracted from Zip
        /// </summary>
        public const string DatabaseFile = ProgramFiles + "ChStat.udb";

        /// <summary>
        /// Path to shutdown program
        /// </summary>
        public const string ShutdownPath = ProgramFiles + @"Shutdown\Shutdown.exe";

        /// <summary>
        /// This folder sits inside ZipDownloadFolder, so clearing the download folder also removes
        /// these logs.
        /// </summary>
        public const string NewInstallationLogs = ProgramFiles + @"NovaInstalacija\logs";

        public const string OperationsLogs = ProgramFiles + @"operations\logs";

        public const string ServiceStarterLogs = ProgramFiles + @"servicestarter\logs";

        public const string ServiceStarterExePath = ProgramFiles + @"servicestarter\servicestarter.exe";

        /// <summary>
        /// This folder sits inside LocalLicenceFolder, so clearing licence files there also affects
        /// these logs.
        /// </summary>
        public const string LandisLogs = ProgramFiles + @"Landis\logs";

        public const string ZenvibexWebServerRoot = ProgramFiles + @"\operations\wwwroot\";

        public const string DsmSchedulePath = ProgramFiles + @"DsmSchedule";

        #endregion

        /// <summary>
        ///  Connection string for local ultralite DB server running on CE device
        /// </summary>
        public const string ConnectionString = @"START=\Windows\uleng12.exe;dbf=NANDFlash\Zenvibex\ChStat.udb;cache_size=512K;UID=DBA;PWD=sql";

        // Character that should be written around column names in DB scripts
        public const string DbColumnNameCharStart = @"""";
        /// <summary>
        /// Same character as the start. In a verbatim string "" is one double quote, so a column is
        /// written as "Name".
        /// </summary>
        public const string DbColumnNameCharEnd = @"""";

        /// <summary>
        /// A TimeSpan cannot be a C# const, so the tariff times are properties that return a new
        /// value on each read.
        /// </summary>
        public static TimeSpan HighTariffStart
        {
            get { return new TimeSpan(06, 00, 00); }
        }

        /// <summary>
        /// Starting at 06:00 and lasting 16 hours, the high tariff runs until 22:00, which leaves 8
        /// hours outside it.
        /// </summary>
        public static TimeSpan HighTariffLength
        {
            get { return new TimeSpan(16, 00, 00); }
        }

        public const int UM_QUIT_SERVICE = 0x178C;

        /// <summary>
        /// The display holds 4 × 20 = 80 characters in total.
        /// </summary>
        public const int LcdLines = 4;
        public const int LcdColumns = 20;

        public const string SoftwareVersion = "2.2.3.0 Home";

        #region Default variables

        public const string DefaultMacAddress = "32.4.9.24.0.5";

        public const string DefaultNetworkName = "ZenvibexCharger01";

        #endregion

        public const string WifiAdapterName = "VNUWLC61";
        public const string EthernetAdapterName = "DM9CE1";
        public const int WebServicePort = 8001;
        public const int WebServerPort = 8002;

        public const int LowTariffId = 2;
        public const int HighTariffId = 3;

        public const string MultipleTariffsId = "MT"; // Multiple tariffs
        public const string SingleTariffId = "ST"; // Single tariff

        // Grid voltage in Volts
        public const int GridVoltage = 230;
        
        /// <summary>
        /// Multiplied by GridVoltage this gives 64 × 230 = 14720.
        /// </summary>
        public const int HardcodedMaxCurrent = 64;

        /// <summary>
        /// This is an object instance and not a compile-time value, so it is static readonly rather
        /// than const.
        /// </summary>
        public static readonly PinName PowerSensePin = new PinName("G10");

        /// <summary>
        /// Power loss is signalled by High and power present by Low, so these two values must stay
        /// opposite.
        /// </summary>
        public static readonly PinValue PowerSense_PowerLoss = PinValue.High; // A1 pin should be PowerLoss, when signal goes Low
        public static readonly PinValue PowerSense_PowerOn = PinValue.Low; // A1 pin should be Present, when signal goes High

        /// <summary>
        /// 2000 ms is 2 seconds.
        /// </summary>
        public const int PowerSenseTimeTreshold = 2000; // in miliseconds. Is the time after PowerOn/PowerLoss signal sent to Plugin/MainBoard service, because of sensitivity and fuel

        /// <summary>
        /// Unlike a const, a readonly value is read at run time, so assemblies using it pick up a
        /// change without being recompiled.
        /// </summary>
        public static readonly int DefaultLockingWait = 1000; // In miliseconds. This is the time we will wait for the lock when PowerSense handler function is called. If timeout expires, DB operation will not be performed.
        /// <summary>
        /// 5000 ms, five times DefaultLockingWait.
        /// </summary>
        public static readonly int LongLockingWait = 5000;
    }
}

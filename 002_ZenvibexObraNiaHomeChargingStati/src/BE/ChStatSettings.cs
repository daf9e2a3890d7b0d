/*
 * Holds the station's settings as one object that XmlSerializer reads from and writes to the
 * settings file. Current reads the file on first use and caches the result. ReloadCurrent replaces
 * the cached object with a fresh read, and WriteToFile writes an instance back over the same file.
 * GetOriginal reads the factory file without caching it. Current, ReloadCurrent and WriteToFile
 * share _lockCurrent, so a reload and a write of the settings file never run at the same time.
 * With no serializer attributes on the properties, every public read-write property here becomes
 * an element of the file, and nested classes become child elements.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Xml.Serialization;
using Zenvibex.ObraNia.ChargingStation.Common.Dal;
using Zenvibex.ObraNia.HomeChargingStation.Common.Network;

namespace Zenvibex.ObraNia.HomeChargingStation.Common.BE
{
    /// <summary>
    /// Station settings, found in the file ChargingStationSettings.xml; the factory copy of the
    /// network part is kept in ChargingStationSettings.original.xml.
    /// </summary>
    public class ChStatSettings
    {
        /// <summary>
        /// Shared logger; ReadFromFile reports its read failures through it.
        /// </summary>
        private static ZenvibexLogger _log = ZenvibexLogger.GetLogger();

        /// <summary>
        /// Guards creating and replacing _current, and also serializes WriteToFile, so writing and
        /// reloading the same file never overlap.
        /// </summary>
        private static object _lockCurrent = new object();
        /// <summary>
        /// Null until a read succeeds, and null again after a failed ReloadCurrent.
        /// </summary>
        private static ChStatSettings _current = null;

        public static ChStatSettings Current
        {
            get
            {
                // Checked twice. The check outside the lock lets reads after the first load skip
                // the lock. The check inside the lock makes two threads that both saw null read
                // the file only once.
                if (_current == null)
                {
                    lock (_lockCurrent)
                        if (_current == null)
                            _current = ReadFromFile(Const.StationSettingsPath);
                }
                // If the read failed, this is null and the next access tries the file again, so
                // callers get null until the file can be read.
                return _current;
            }
        }

        /// <summary>
        /// Reads the settings file again, so Current shows what is on disk now.
        /// </summary>
        public static void ReloadCurrent()
        {
            // The cached object is replaced even when the read fails. Current is then null and
            // re-reads the file on its next access.
            lock (_lockCurrent)
                _current = ReadFromFile(Const.StationSettingsPath);
        }

        /// <summary>
        /// Returns a new object on each call, or null when the factory file cannot be read; Current
        /// is left as it is.
        /// </summary>
        public static ChStatSettings GetOriginal()
        {
            return ReadFromFile(Const.OriginalStationSettingsPath);
        }

        private static ChStatSettings ReadFromFile(string path)
        {
            FileStream stream = null;
            try
            {
                XmlSerializer xmlSerializer = new XmlSerializer(typeof(ChStatSettings));
                // File.OpenRead throws when the file is missing. The catch turns that, and any XML
                // that does not deserialize, into a logged error and a null result.
                stream = File.OpenRead(path);
                return xmlSerializer.Deserialize(stream) as ChStatSettings;
            }
            catch (Exception ex)
            {
                _log.ErrorException("Can't read station settings from " + path, ex);
                return null;
            }
            finally
            {
                // Closed in finally, so the file handle is released on both the success and the
                // failure path.
                if (stream != null)
                    stream.Close();
            }
        }

        /// <summary>
        /// Writes this instance, which need not be Current, over the settings file. Exceptions are
        /// not caught here; they reach the caller after the stream is closed.
        /// </summary>
        public void WriteToFile()
        {
            lock (_lockCurrent)
            {
                StreamWriter stream = null;
                try
                {
                    XmlSerializer xmlSerializer = new XmlSerializer(typeof(ChStatSettings));
                    // File.CreateText creates the file, or truncates an existing one, before
                    // anything is serialized.
                    stream = File.CreateText(Const.StationSettingsPath);
                    xmlSerializer.Serialize(stream, this);
                    // Pushes the buffered XML out before Close runs in finally.
                    stream.Flush();
                }
                finally
                {
                    if (stream != null)
                        stream.Close();
                }
            }
        }

        /// <summary>
        /// MonitoringHelper sends this as the station's id in its back-office calls and events.
        /// </summary>
        public string StationCode { get; set; }
        /// <summary>
        /// Base address of the back office. OneWay calls append "/" and a call name; SOAP and OCPP
        /// clients use it as it stands.
        /// </summary>
        public string MonitoringWSAddress { get; set; }
        /// <summary>
        /// MonitoringHelper trims it, upper-cases it and drops a leading V, so "v3" and "3" select
        /// the same authentication call.
        /// </summary>
        public string AuthenticationMethodVersion { get; set; }
        public string CardNumberForFreeCharging { get; set; }
        public string DefaultCulture { get; set; }
        public string WelcomeScreen { get; set; }
        public string NetworkName { get; set; }
        public string HardwareVersion { get; set; }
        public string ProductModel { get; set; }
        public string ModbusPort { get; set; }

        /// <summary>
        /// When false, MonitoringHelper.FlushEvents returns at once and the events stay queued.
        /// </summary>
        public bool CommunicateWithMonitoringCenter { get; set; }
        public bool InitialAuthorizationRequiredOnWebApp { get; set; }
        public bool RequiresAuthentication { get; set; }
        public bool HasRfidReader { get; set; }
        public bool HasProtectionPins { get; set; }
        public bool HasWifiModule { get; set; }
        public bool VerbosePinLogs { get; set; }
        public bool ModbusVerboseLogs { get; set; }
        public bool IsChargingPowerThreePhase { get; set; }
        public bool UseMultipleTariffs { get; set; }

        /// <summary>seconds</summary>
        public int DataSendingIntervalWhileCharging { get; set; }
        /// <summary>seconds</summary>
        public int DataSendingIntervalWhileWaiting { get; set; }
        /// <summary>seconds</summary>
        public int AuthenticationExpiredTime { get; set; }
        /// <summary>seconds</summary>
        public int InitializeChargingSeconds { get; set; }
        /// <summary>seconds</summary>
        public int ChargingModeUnlockedTime { get; set; }
        /// <summary>minutes</summary>
        public int BlockingTimeBeforeReservation { get; set; }
        /// <summary>minutes</summary>
        public int WarningTimeBeforeReservation { get; set; }
        /// <summary>minutes</summary>
        public int WaitingTimeAfterReservationStarted { get; set; }
        public int MaxUnsentWebServiceMessages { get; set; }
        public int ModbusBaudrate { get; set; }
        public int ModbusDatabits { get; set; }
        public int MinChargingCurrentOnePhase { get; set; }
        public int MinChargingCurrentThreePhase { get; set; }
        public int OwnUsagePhase { get; set; }

        /// <summary>
        /// Modbus unit addresses fit in one byte, as the protocol defines them.
        /// </summary>
        public byte IEC61851SlaveNumber { get; set; }
        public byte IOControllerSlaveNumber { get; set; }
        public byte LightUISlaveAddress { get; set; }
        public byte LightDriverSlaveAddress { get; set; }
        public byte CustomMaxCurrentForSocket { get; set; }
        public byte FactoryMaxCurrentForSocket { get; set; }
        public byte DefaultLightIntensity { get; set; }

        /// <summary>
        /// Modbus register addresses are 16-bit, hence ushort.
        /// </summary>
        public ushort ChSpotInputRegister { get; set; }
        public ushort IECAdditionalStatusRegister { get; set; }
        public ushort LightUIStateRegister { get; set; }
        public ushort LightUIInitRegister { get; set; }
        public ushort LightUISetStateRegister { get; set; }
        public ushort LightUISetModeRegister { get; set; }
        public ushort LightSettingsRegister { get; set; }

        public float OwnUsageA { get; set; }
        public float GridConnectionPower { get; set; }

        /// <summary>
        /// Selects the transport MonitoringHelper uses for charging calls, and how it batches and
        /// sends events.
        /// </summary>
        public CentralSystemCommProtocolEnum MonitoringCommunicationProtocol { get; set; }
        public CertificateCheckEnum MonitoringWSCertificateCheck { get; set; }
        public UserInterfaceTypeEnum UserInterfaceType { get; set; }
        public RfidCardType SupportedRfidCardType { get; set; }
        public RfidTagEncoding RfidTagEncoding { get; set; }
        public TimeZoneRegionEnum TimeZoneRegion { get; set; }
        public ZenvibexLogger.LevelEnum LoggingLevel { get; set; }
        /// <summary>
        /// Serial-line parity and stop bits, using the System.IO.Ports enums; they are written to
        /// the file by name.
        /// </summary>
        public Parity ModbusParity { get; set; }
        public StopBits ModbusStopBits { get; set; }

        /// <summary>
        /// Nested settings objects are written as child elements; a null one is left out of the
        /// written file.
        /// </summary>
        public NetworkAdapterSettings EthernetAdapter { get; set; }
        public NetworkAdapterSettings WifiAdapter { get; set; }
        public PowerSavingSettings PowerSaving { get; set; }
        public VehicleData Vehicle { get; set; }
        public TariffDetails LowTariff { get; set; }
        public TariffDetails HighTariff { get; set; }
        public Geolocation Geolocation { get; set; }
        public StationRegionalSettings RegionalSettings { get; set; }
        public PowerManagementSettings PowerManagement { get; set; }

        /// <summary>
        /// One entry per charging spot; at least one.
        /// </summary>
        public ChSpotSettings[] ChargingSpots { get; set; }

        /// <summary>
        /// Its constructor creates both parts. XmlSerializer runs that constructor before filling
        /// in elements, so a file without these elements still yields non-null LoadGuard and
        /// ServiceProvider.
        /// </summary>
        public class PowerManagementSettings
        {
            public LoadGuardSettings LoadGuard { get; set; }
            public ServiceProviderPlanSettings ServiceProvider { get; set; }

            public PowerManagementSettings()
            {
                LoadGuard = new LoadGuardSettings();
                ServiceProvider = new ServiceProviderPlanSettings();
            }
        }

        /// <summary>
        /// Settings of one charging spot: its socket, meter and Modbus registers.
        /// </summary>
        public class ChSpotSettings
        {
            /// <summary>
            /// MonitoringHelper uses a numeric socket code as the OCPP connector id, and connector
            /// 1 for any other code.
            /// </summary>
            public string SocketCode { get; set; }
            public SocketType SocketTypeEnum { get; set; }
            public MeterCommunicationType MeterCommunicationTypeEnum { get; set; }
            public byte MeterSlaveNumber { get; set; }
            public bool TurnOnMeterLogging { get; set; }
            public bool EnableMaxCurrentChecking { get; set; }
            public int PhaseForOnePhaseSocket { get; set; }
            public int Drt301MeterValueCorrection { get; set; }
            public ushort MaxCurrentRegister { get; set; }
            public ushort MaxCableCurrentRegister { get; set; }
            public ushort ContactorOutputRegister { get; set; }
            public string Current1Attribute { get; set; }
            /// <summary>Empty for a one-phase meter.</summary>
            public string Current2Attribute { get; set; }
            /// <summary>Empty for a one-phase meter.</summary>
            public string Current3Attribute { get; set; }
            public string CurrentPowerAttribute { get; set; }
            public string EnergyActiveAttribute { get; set; }
            public string MeterValueAttribute { get; set; }
        }
    }
}

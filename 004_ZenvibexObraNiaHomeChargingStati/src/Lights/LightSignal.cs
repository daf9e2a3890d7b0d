/*
 * Drives a charging station's status light over Modbus: it keeps one status per charging spot,
 * reduces them to a single circle pattern, and writes that pattern plus a brightness level into
 * one register of the light driver. Callers get the single instance through Create, then call
 * SetUpChargingSpots once to register the spots. That call sends the first command and starts a
 * 60-second timer that resends the current state. UpdateStatus changes one spot and resends
 * immediately; the status dictionary and UpdateLights share one lock, so timer ticks and status
 * updates don't interleave.
 */
using System;
using System.Collections.Generic;
using Zenvibex.ObraNia.HomeChargingStation.Peripherals.ModbusCom;
using Zenvibex.ObraNia.ChargingStation.Common.Dal;
using Zenvibex.ObraNia.HomeChargingStation.Common.BE;
using Zenvibex.ObraNia.HomeChargingStation.Common.Dal;
using System.Threading;

namespace Zenvibex.ObraNia.HomeChargingStation.Peripherals.Lights
{
    public class LightSignal : IDisposable
    {
        private static ZenvibexLogger _log = ZenvibexLogger.GetLogger();
        
        /// <summary>
        /// Set once by Create; Instance returns null until then.
        /// </summary>
        private static LightSignal _instance = null;

        // settings below are provided by constructor
        private byte _lightDriverSlaveAddress;

        private ushort _lightSettingsRegister;

        private static object _lockInstance = new object();

        /// <summary>
        /// Keyed by spot code and filled only by SetUpChargingSpots, so UpdateStatus ignores codes
        /// not registered there.
        /// </summary>
        private Dictionary<string, ChargingStatusEnum> _chargingSpots = new Dictionary<string, ChargingStatusEnum>();

        private string _leftSocketCode = null;

        private string _rightSocketCode = null;

        /// <summary>
        /// Sent as the high byte of the register value; starts from settings.DefaultLightIntensity,
        /// truncated to a byte.
        /// </summary>
        private byte _intensity = 0;

        /// <summary>
        /// The two circle bits select the pattern: bit0 alone is flashing green, bit1 alone is
        /// circling green, both are red and neither is off. SendLightsCommand maps them to register
        /// bits 4 and 5.
        /// </summary>
        private bool _circleBit0 = false;

        private bool _circleBit1 = false;

        private object _lockUpdateLights = new object();

        private IModbus _modbus;

        private Timer _updateTimer;

        private bool _disposed = false;

        public static LightSignal Instance
        {
            get
            {
                return _instance;
            }
        }

       /// <summary>
       /// Double-checked locking creates the instance only on the first call; later calls return it
       /// and don't use their modbus argument.
       /// </summary>
       public static LightSignal Create(IModbus modbus)
        {
            if (_instance == null)
            {
                lock (_lockInstance)
                {
                    if (_instance == null) _instance = new LightSignal(modbus);
                }
            }
            return _instance;
        }

        private LightSignal(IModbus modbus)
        {
            _modbus = modbus;
            ChStatSettings settings = ChStatSettings.Current;
            
            _intensity = (byte)settings.DefaultLightIntensity;
            _lightDriverSlaveAddress = settings.LightDriverSlaveAddress;
            _lightSettingsRegister = settings.LightSettingsRegister;

            // Created stopped, with both times infinite; SetUpChargingSpots arms it.
            _updateTimer = new Timer(new TimerCallback(UpdateTimer_Tick), null, Timeout.Infinite, Timeout.Infinite);
        }

        private void UpdateTimer_Tick(object stateInfo)
        {
            _log.Debug("UpdateTimer_Tick");
            UpdateLights();
        }

        /// <summary>
        /// Must be called with distinct codes, since Dictionary.Add throws on a code already
        /// present. The first code becomes the left socket and the second the right one, and every
        /// spot starts as Available.
        /// </summary>
        public void SetUpChargingSpots(string[] chargingSpotCodes)
        {
            if (chargingSpotCodes.Length >= 1) _leftSocketCode = chargingSpotCodes[0];
            if (chargingSpotCodes.Length >= 2) _rightSocketCode = chargingSpotCodes[1];
            foreach (string socketCode in chargingSpotCodes) _chargingSpots.Add(socketCode, ChargingStatusEnum.Available);

            UpdateLights();

            // From here on the timer resends the state every 60 s, with the first tick 60 s after
            // this call.
            _updateTimer.Change(60000, 60000);
        }

        public void UpdateStatus(string socketCode, ChargingStatusEnum newStatus)
        {
            if (_chargingSpots.ContainsKey(socketCode))
            {
                // Only the write is under the lock; UpdateLights takes the same lock again
                // afterwards.
                lock (_lockUpdateLights) _chargingSpots[socketCode] = newStatus;
                UpdateLights();
            }
        }

        /// <summary>
        /// These four setters only change the bits; nothing reaches the driver until
        /// SendLightsCommand runs.
        /// </summary>
        public void RedCircle()
        {
            _circleBit0 = true;
            _circleBit1 = true;
        }

        public void GreenFlashingCircle()
        {
            _circleBit1 = false;
            _circleBit0 = true;
        }

        public void GreenCircling()
        {
            _circleBit0 = false;
            _circleBit1 = true;
        }

        public void TurnCircleOff()
        {
            _circleBit0 = false;
            _circleBit1 = false;
        }

        private void UpdateLights()
        {
            lock (_lockUpdateLights)
            {

                // Any Charging or Starting spot wins at once, so the loop stops there. allScrewed
                // stays true only if every spot is Faulted, NotConfigured or Stopping, which also
                // holds when there are no spots, giving a red circle.
                bool somethingCharging = false;
                bool allScrewed = true;

                foreach (string socket in _chargingSpots.Keys)
                {
                    ChargingStatusEnum socketStatus = _chargingSpots[socket];
                    if (socketStatus == ChargingStatusEnum.Charging || socketStatus == ChargingStatusEnum.Starting)
                    {
                        somethingCharging = true;
                        break;
                    }
                    if (socketStatus != ChargingStatusEnum.Faulted && socketStatus != ChargingStatusEnum.NotConfigured && socketStatus != ChargingStatusEnum.Stopping)
                    {
                        allScrewed = false;
                    }
                }

                if (somethingCharging) GreenCircling();
                else if (allScrewed) RedCircle();
                else GreenFlashingCircle();

                // Retries once; if both writes fail, a ModbusError event is stored, and the next
                // timer tick or status update tries again.
                if (!SendLightsCommand())
                {
                    if (!SendLightsCommand())
                    {
                        MonitoringHelper.StoreEvent(EventType.ModbusError, "", "", null);
                    }
                }
            }
            
        }

        public bool SendLightsCommand()
        {
            // Example: intensity 100 with green circling gives 100 << 8 = 25600, plus 32 = 25632;
            // a red circle would add 48 instead.
            int intensityBitsShift = _intensity << 8;

            if (_circleBit0) intensityBitsShift |= 16;
            if (_circleBit1) intensityBitsShift |= 32;

            bool res = _modbus.PresetSingleRegister(_lightDriverSlaveAddress, _lightSettingsRegister,
                (ushort)intensityBitsShift);

            return res;
        }

        public void Dispose()
        {
            // Dispose of unmanaged resources.
            Dispose(true);
        }

        ~LightSignal()
        {
            // Dispose of unmanaged resources.
            Dispose(false);
        }

        /// <summary>
        /// The finalizer passes false, so SuppressFinalize runs only on an explicit Dispose call.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                _disposed = true;
            }

            if (disposing)
            {
                GC.SuppressFinalize(this);
            }
        }
    }

}

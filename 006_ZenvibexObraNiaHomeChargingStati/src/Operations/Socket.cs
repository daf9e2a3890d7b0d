using System;
using Zenvibex.ObraNia.HomeChargingStation.Common.BE;
using Zenvibex.ObraNia.HomeChargingStation.Common.Dal;
using Zenvibex.ObraNia.ChargingStation.Common.Dal;
using Zenvibex.ObraNia.HomeChargingStation.Peripherals.ModbusCom;

namespace Zenvibex.ObraNia.HomeChargingStation.Operations
{
    /// <summary>
    /// Socket model. Used for handling events from socket, also to have socket specific settings
    /// </summary>
    internal class Socket : ChStatSettings.ChSpotSettings
    {
        private static ZenvibexLogger _log = ZenvibexLogger.GetLogger();

        public event EventHandler<SocketEventArgs> CablePluggedInCar;
        public event EventHandler<SocketEventArgs> CablePluggedOutOfCar;
        private object _lockChanges = new object();
        /// <summary>
        /// The flag is set before the handlers run, so they see IsCablePluggedInCar as true. The
        /// monitoring event is stored after they return.
        /// </summary>
        private void OnCablePluggedInCar()
        {
            _isCablePluggedInCar = true;
            if (CablePluggedInCar != null)
                CablePluggedInCar(this, new SocketEventArgs() { IsReplay = false });
            MonitoringHelper.StoreEvent(EventType.SocketCablePluggedInCar, SocketCode, "", ChargingSpot.ChargingStatus);
        }
        private void OnCablePluggedOutOfCar()
        {
            _isCablePluggedInCar = false;
            if (CablePluggedOutOfCar != null)
                CablePluggedOutOfCar(this, new SocketEventArgs() { IsReplay = false });
            MonitoringHelper.StoreEvent(EventType.SocketCablePluggedOutOfCar, SocketCode, "", ChargingSpot.ChargingStatus);
        }
        /// <summary>
        /// Raised when cable has been plugged into station (rise on rising edge on input with SocketIsCablePluggedInStationSignal assigned)
        /// </summary>
        public event EventHandler<SocketEventArgs> CablePluggedInStation;
        /// <summary>
        /// Raised when cable has been unplugged from station (fall on falling edge on input with SocketIsCablePluggedInStationSignal assigned)
        /// </summary>
        public event EventHandler<SocketEventArgs> CablePluggedOutOfStation;

        private void OnCablePluggedInStation()
        {
            _log.Info("CABLE PLUGGED IN STATION");
            if (CablePluggedInStation != null)
                CablePluggedInStation(this, new SocketEventArgs() { IsReplay = false });
        }
        private void OnCablePluggedOutOfStation()
        {
            _log.Info("CABLE PLUGGED OUT OF STATION");
            if (CablePluggedOutOfStation != null)
                CablePluggedOutOfStation(this, new SocketEventArgs() { IsReplay = false });
        }

        private bool _isCablePluggedInCar = false;


        /// <summary>
        /// Only Type2 sockets register Modbus IEC flag callbacks; other types get car events only
        /// through the Simulate methods. If registration throws, the socket is marked not in
        /// working order and the exception propagates.
        /// </summary>
        public Socket(ChStatSettings.ChSpotSettings settings, int chSpotIndex, ChargingSpot chargingSpot, ModbusListener modbusListener)
        {
            IsInWorkingOrder = true;

            SocketCode = settings.SocketCode;
            ChargingSpot = chargingSpot;

            #region Set events from Modbus IEC flags
            try
            {
                if (settings.SocketTypeEnum == SocketType.Type2)
                {
                    modbusListener.AddIECFlag(chSpotIndex, ModbusListener.IECFlagType.IsCablePluggedInStationFlag, SetPluggedInStationChanged);
                    modbusListener.AddIECFlag(chSpotIndex, ModbusListener.IECFlagType.IsCablePluggedInCarFlag, SetPluggedInCarChanged);
                    modbusListener.AddIECFlag(chSpotIndex, ModbusListener.IECFlagType.AdcErrorFlag, AdcErrorFlagChanged);
                }
            }
            catch
            {
                IsInWorkingOrder = false;
                throw;
            }
            #endregion
        }

        /// <summary>
        /// Raises SocketCablePluggedInCar or SocketCablePluggedOutOfCar event
        /// </summary>
        /// <param name="objNewValue">Value true (socket cable plugged in) or false (socket cable plugged out)</param>
        public void SetPluggedInCarChanged(object objNewValue)
        {
            // Non-bool values are ignored and a null value throws. Events fire only when the value
            // changes, so a repeated identical flag raises nothing.
            if (objNewValue.GetType() == typeof(bool))
            {
                bool newValue = (bool)objNewValue;
                if (this._isCablePluggedInCar != newValue)
                {
                    this._isCablePluggedInCar = newValue;

                    if (newValue)
                        OnCablePluggedInCar();
                    else
                        OnCablePluggedOutOfCar();
                }
            }
        }
        /// <summary>
        /// Tracks state of PilotPlugged1 input, raises SocketCablePluggedInStation or SocketCablePluggedOutOfStation event
        /// </summary>
        /// <param name="objNewValue">Value true (cable plugged in station) or false (cable plugged out of station)</param>
        public void SetPluggedInStationChanged(object objNewValue)
        {
            // This has no change check, so each value received raises an event. Plug-in at the
            // station is reported only while no car is connected.
            if (objNewValue.GetType() == typeof(bool))
            {
                bool newValue = (bool)objNewValue;
                if (newValue == true)
                {
                    if (!_isCablePluggedInCar)
                        OnCablePluggedInStation();
                }
                else
                {
                    // Raises the car-unplug first, so handlers see the cable leave the car before
                    // it leaves the station.
                    if (_isCablePluggedInCar)
                        SetPluggedInCarChanged(false);
                    OnCablePluggedOutOfStation();
                }
            }
        }

        /// <param name="objNewValue"></param>
        public void AdcErrorFlagChanged(object objNewValue)
        {
            // Only logs; IsInWorkingOrder is not affected.
            if (objNewValue.GetType() == typeof(bool))
            {
                bool newValue = (bool)objNewValue;
                if (newValue)
                    _log.Error("IEC set flag: ADC ERROR");
                else
                    _log.Info("IEC cleared flag ADC ERROR");
            }

        }

        /// <summary>
        /// ChargingSpot entity of socket
        /// </summary>
        public ChargingSpot ChargingSpot { get; set; }

        public bool IsCablePluggedInCar
        {
            get { return _isCablePluggedInCar; }
        }

        /// <summary>
        /// simulates event - user physically plugged the cable
        /// used in SAT
        /// </summary>
        public void SimulateCablePluggedIn()
        {
            // Takes the same path as the Modbus flag, so handlers and monitoring records behave as
            // for a physical plug-in.
            SetPluggedInCarChanged(true);
        }
        /// <summary>
        /// simulates event - user physically unplugged the cable
        /// used in SAT
        /// </summary>
        public void SimulateCablePluggedOut()
        {
            SetPluggedInCarChanged(false);
        }

        /// <summary>
        /// false if defined I/O fail, if false user is not able to start charging
        /// </summary>
        public bool IsInWorkingOrder { get; set; }

        public class SocketEventArgs : EventArgs
        {
            /// <summary>
            /// oznacava da ne treba prikazivati event na status
            /// </summary>
            public bool IsReplay { get; set; }
        }
    }

}

/*
 * Holds two integer interval settings, heartbeat and meter value sampling, and sets both to 60 on
 * construction.
 */
namespace Zenvibex.ObraNia.HomeChargingStation.Common.BE
{
    public class Ocpp15Settings
    {
        public Ocpp15Settings()
        {
            HeartBeatInterval = 60;
            MeterValueSampleInterval = 60;
        }
        private int _heartBeatInterval;
        /// <summary>
        /// Backs MeterValueSampleInterval, despite the shorter name.
        /// </summary>
        private int _meterValueInterval;

        public int HeartBeatInterval
        {
            get { return _heartBeatInterval; }
            set { _heartBeatInterval = value; }
        }

        public int MeterValueSampleInterval
        {
            get { return _meterValueInterval; }
            set { _meterValueInterval = value; }
        }
    }
}

/*
 * Plain data holder for one socket's status report: availability, charging, protection and
 * operation states, contactor, cable and working-order flags, the latest meter and power readings,
 * and user and reservation details.
 */
using System;

using Zenvibex.ObraNia.ChargingStation.Common.BE;

namespace Zenvibex.ObraNia.HomeChargingStation.Common.BE
{
    public class DetailedChSpotReport
    {
        public string SocketCode;
        public ChSpotAvailabilityEnum ChSpotAvailability;
        public ChargingStatusEnum ChargingStatus;
        public ProtectionStatusEnum ProtectionStatus;
        public ChSpotOperationStatusEnum OperationStatus;
        public Boolean IsContactorOn;
        public Boolean IsSocketInWorkingOrder;
        public Boolean IsCablePluggedIn;

        /// <summary>
        /// Null means no meter reading is held; the matching timestamp starts at 1 January of year
        /// 1, the same as DateTime.MinValue.
        /// </summary>
        public Nullable<float> LastMeterValue = null;
        public DateTime LastMeterValueTimestamp = new DateTime(1, 1, 1);

        public Nullable<float> LastCurrentPowerValue = null;
        public DateTime LastCurrentPowerValueTimestamp = new DateTime(1, 1, 1);

        public Nullable<Int32> UserId = null;
        public Boolean UserHasReservation = false;

        public float ChargedAmount = 0.0f;

        public Int16 ReservationStatusId = 0;
    }
}

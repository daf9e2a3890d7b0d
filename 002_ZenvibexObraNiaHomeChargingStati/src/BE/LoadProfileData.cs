using System;

namespace Zenvibex.ObraNia.HomeChargingStation.Common.BE
{
    /// <summary>
    /// Holds what is needed to build a load-profile entry for one socket; every field is nullable
    /// so an unset value is distinguishable from a zero reading.
    /// </summary>
    public class LoadProfileData
    {
        /// <summary>
        /// Load Profile data fields.
        /// </summary>
        private string _socketCode;
        private int? _lastChargingId;
        private float? _meterValueForLoadProfile;
        private DateTime? _meterValueTimestampUtc;

        /// <summary>
        /// XmlSerializer needs a public parameterless constructor, since this object is saved
        /// inside StationState.
        /// </summary>
        public LoadProfileData()
        {
        }

        /// <summary>
        /// Socket code of the socket used for charging.
        /// </summary>
        public string SocketCode { get { return _socketCode; } set { _socketCode = value; } }

        /// <summary>
        /// Last charging id in case charging during waiting period for meter values.
        /// </summary>
        public int? LastChargingId { get { return _lastChargingId; } set { _lastChargingId = value; } }

        /// <summary>
        /// Meter value used for the load profile.
        /// </summary>
        public float? MeterValueForLoadProfile { get { return _meterValueForLoadProfile; } set { _meterValueForLoadProfile = value; } }
        
        /// <summary>
        /// Time stamp (UTC) corresponding to MeterValueForLoadProfile.
        /// </summary>
        public DateTime? MeterValueTimestampUTC { get { return _meterValueTimestampUtc; } set { _meterValueTimestampUtc = value; } }
    }
}

using System;

namespace Zenvibex.ObraNia.HomeChargingStation.Common.BE
{
	/// <summary>
	/// This is the Info about the current/active charging. When loading = go over these and create ChargingModobEl
	/// </summary>
	public class CurrentChargingData
	{
		/// <summary>
		/// The fields describe the charging session in progress.
		/// </summary>
		public string SocketCode;
		public int UserId;
		public bool IsTemporaryUserId = false;
		/// <summary>
		/// Charging Id of the last charging - which is in progress OR has finished last time before (power loss or offline)
		/// This is needed to register MeterValues even if the charging has ended because by then it is too late to register in the ongoing charging ID
		/// </summary>
		public int ChargingId;
		public bool IsTemporaryChargingId = false;
		public int UserIdentificationId;
		public float StartMeterValue;        
		public string CultureId;

        public string CardSerial;

		public DateTime LastChargingTimeLocal;
	}
}

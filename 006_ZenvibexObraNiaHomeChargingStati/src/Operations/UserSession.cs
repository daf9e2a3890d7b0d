/*
 * Holds per-user session state for a charging session: identity, plugged-in socket, language,
 * charging ids, meter and current values, timing, mode and socket locking. It counts as
 * authenticated only once a user id is set.
 */
using System;
using Zenvibex.ObraNia.HomeChargingStation.Common.Resources;
using Zenvibex.ObraNia.HomeChargingStation.Common.BE;

namespace Zenvibex.ObraNia.HomeChargingStation.Operations
	{
	/// <summary>
	/// Contains data for user session
	/// </summary>
	class UserSession
		{
		public string CardSerial { get; set; }

		/// <summary>
		/// True exactly when UserId has a value.
		/// </summary>
		public bool IsAuthenticated
			{
			get
				{
				if (UserId == null) return false;
				return true;
				}
			}
		public string FirstName { get; set; }

		public int? UserIdentificationId { get; set; }
		public int? UserId { get; set; }
		public bool IsTemporaryUserId { get; set; }

		public Socket PluggedInSocket { get; set; }
		public LanguageRes Language { get; set; }

		public int ChargingId { get; set; }
		public bool IsTemporaryChargingId { get; set; }

		public float StartMeterValue { get; set; }
		public short? MaxCableCurrent { get; set; }
		public ushort LastSetCurrent { get; set; }
		public float LastAmount { get; set; }
		public DateTime? ChargingEndedUtc { get; set; }

		public DateTime? ChargingStartedLocalTime { get; set; }

		public bool ContinueExistingCharging { get; set; }

		public bool IsResumedAfterRestart { get; set; }

		public ChargingModeEnum ChargingMode { get; set; }

		public bool LockTheSocket { get; set; }

		/// <summary>
		/// When no authentication is required, user and identification ids are both set to 1, so
		/// the session is authenticated at once; otherwise UserId stays null until something
		/// assigns it.
		/// </summary>
		public UserSession (LanguageRes language, bool requiresAuthentication)
			{
			FirstName = "unknown";
			if (requiresAuthentication)
				{
				UserId = null;
				}
			else
				{
				UserId = 1;
				UserIdentificationId = 1;
				}

			StartMeterValue = 0;
			LastAmount = 0;
			Language = language;

			ContinueExistingCharging = false;
			IsResumedAfterRestart = false;
			LockTheSocket = false;
			}
		}
	}

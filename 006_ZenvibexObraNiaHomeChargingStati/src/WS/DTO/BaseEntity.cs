/*
 * Base for web data objects, with a helper that formats an optional date as day, month, year,
 * hours and minutes, or "N/A" when absent.
 */
using System;

namespace Zenvibex.ObraNia.HomeChargingStation.WS.DTO
	{
	public class BaseEntity
		{
		public static string DateToString (DateTime? date)
			{
			if (!date.HasValue) return "N/A";
			string localTimeStr = string.Format ("{0:dd.MM.yyyy HH:mm}", date.Value);
			return localTimeStr;
			}
		}
	}

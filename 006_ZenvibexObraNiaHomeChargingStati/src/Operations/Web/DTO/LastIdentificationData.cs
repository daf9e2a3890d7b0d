/*
 * Pairs authentication settings copied from ChStatSettings with the most recent identification, as
 * one web data object.
 */
using Zenvibex.ObraNia.HomeChargingStation.WS.DTO;
using Zenvibex.ObraNia.HomeChargingStation.Common.BE;

namespace Zenvibex.ObraNia.HomeChargingStation.Operations.Web.DTO
	{
	public class LastIdentificationData
		{
		public AuthenticationSettingsData Authentication = new AuthenticationSettingsData();
		public IdentificationData LastIdentification;

		public LastIdentificationData (ChStatSettings settings, IdentificationData idData)
			{
			this.Authentication.FillFrom (settings);
			// A null identification becomes an empty one, so LastIdentification is never null.
			if (idData == null) this.LastIdentification = new IdentificationData();
			else this.LastIdentification = idData;
			}
		}
	}

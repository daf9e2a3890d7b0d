/*
 * Plain data holder for a user: numeric id, name, identification type and code, status and
 * creation time.
 */
using System;

namespace Zenvibex.ObraNia.HomeChargingStation.Common.BE
{
	public class User
	{
		public int UserId;
		public string Name;
		public IdentificationTypeEnum IdentificationType;
		public string IdentificationCode;
		public UserStatusEnum Status;
		public DateTime CreatedOn;
	}
}

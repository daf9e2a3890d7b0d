/*
 * Results of a user authentication: 0 and the offline -9999 both mean success, and 1 to 8 are
 * login failures, with ContractEnded appearing three times as 3, 4 and 7. Values -9998 to -9995
 * flag null, unknown or missing responses.
 */
namespace Zenvibex.ObraNia.HomeChargingStation.Common.BE
{
    public enum UserAuthOnResponseErrorEnum
    {
        OK_0 = 0,
        LoginFailedUnknownUser_1 = 1,
        LoginFailedDisabledUser_2 = 2,
        LoginFailedContractEnded_3 = 3,
        LoginFailedContractEnded_4 = 4,
        LoginFailedContractEnded_7 = 7,
        LoginFailedDisabledId_5 = 5,
        LoginFailedIdHasNoContract_6 = 6,
        LoginFailedTryAgain_8 = 8,
        OK_StationIsOffline = -9999,
        AuthResponseIsNull = -9998,
        ErrorIsNull = -9997,
        UnknownErrorCode = -9996,

        NoError = OK_0,
        /// <summary>Authorised while the station is offline: the user id is a temporary one.</summary>
        NoErrorButUserIdIsTemporary = OK_StationIsOffline,
        NoConnectionToMonitoringCenter = -9995
    }
}

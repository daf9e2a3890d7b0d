/*
 * Protocols for talking to the central system: four distinct values, 1 to 4, plus aliases equal to
 * them. A switch over this enum cannot list an alias and its base together.
 */
namespace Zenvibex.ObraNia.HomeChargingStation.Common.BE
{
    public enum CentralSystemCommProtocolEnum
    {
        Zenvibex1_0 = 1,
        OCPP1_2 = 2,
        OCPP1_5 = 3,
        ZenvibexOneWay1_0 = 4,

        // Other names for the protocols above.
        SPOCPv1_1 = Zenvibex1_0,
        Proprietary = Zenvibex1_0,
        WebServicesV01 = Zenvibex1_0,
        SSapWS = Zenvibex1_0,
        Ocpp1_5 = OCPP1_5,
        Ocpp_1_5 = OCPP1_5,
        RemoteManagement = OCPP1_5,
        OneWay1_0 = ZenvibexOneWay1_0,
        NetworkDrive = ZenvibexOneWay1_0,
    }
}

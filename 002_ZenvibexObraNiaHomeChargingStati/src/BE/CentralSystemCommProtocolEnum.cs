namespace Zenvibex.ObraNia.HomeChargingStation.Common.BE
{
    public enum CentralSystemCommProtocolEnum
    {
        /// <summary>
        /// Values start at 1, so a default of 0 matches no protocol.
        /// </summary>
        Zenvibex1_0 = 1,
        OCPP1_2 = 2,
        OCPP1_5 = 3,
        ZenvibexOneWay1_0 = 4,
    }
}

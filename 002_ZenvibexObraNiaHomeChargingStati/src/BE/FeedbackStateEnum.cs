namespace Zenvibex.ObraNia.HomeChargingStation.Common.BE
{
    public enum FeedbackStateEnum
    {
        /// <summary>
        /// No explicit values, so AllOn is 0 and the default.
        /// </summary>
        AllOn,
        AllOff,
        SomeOn
    }
}

namespace Zenvibex.ObraNia.HomeChargingStation.Common.BE
{
    public enum FeedbackStateEnum
    {
        /// <summary>
        /// No explicit values, so AllOn is 0 and the default.
        /// </summary>
        AllOn,
        AllOff,
        SomeOn,

        // Names the contactor, charging spot and workflows use for the states above.
        B1 = AllOn,
        AllPhases = AllOn,
        FeedbackAllOn = AllOn,
        Ok = AllOn,
        B2 = AllOff,
        NoFeedback = AllOff,
        FeedbackAllOff = AllOff,
        NotOkAllOff = AllOff,
        D = SomeOn,
        /// <summary>The socket's phase is not in use.</summary>
        A = 3
    }
}

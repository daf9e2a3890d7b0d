namespace Zenvibex.ObraNia.HomeChargingStation.Common
{
    /// <summary>
    /// Files the event queue keeps its events in.
    /// </summary>
    public static class Locations
    {
        public const string EventListXmlFile = Const.StationEventListPath;
    }
}

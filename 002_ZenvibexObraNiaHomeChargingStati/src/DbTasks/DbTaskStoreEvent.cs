/*
 * A DbTaskBase carrying an integer event type, a socket code and an event value. These are the
 * same three values, in the same order, that EventDalDb.StoreEvent takes after its DbAccess.
 */
namespace Zenvibex.ObraNia.HomeChargingStation.Common.DbTasks
{
    public class DbTaskStoreEvent : DbTaskBase
    {
        public int EventType;
        public string SocketCode;
        public string EventValue;

        public DbTaskStoreEvent(int eventType, string socketCode, string eventValue)
        {
            EventType = eventType;
            SocketCode = socketCode;
            EventValue = eventValue;
        }
    }
}

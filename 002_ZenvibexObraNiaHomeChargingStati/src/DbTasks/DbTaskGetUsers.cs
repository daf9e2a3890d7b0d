/*
 * A DbTaskBase with no inputs whose Result list of UserData starts as null.
 */
using Zenvibex.ObraNia.HomeChargingStation.Common.BE;
using System.Collections.Generic;

namespace Zenvibex.ObraNia.HomeChargingStation.Common.DbTasks
{
    public class DbTaskGetUsers : DbTaskBase
    {
        public List<UserData> Result = null;
    }
}

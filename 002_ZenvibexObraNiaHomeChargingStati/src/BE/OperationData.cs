/*
 * Holds a restart counter that saves itself. Setting NumberOfRestarts to a different value stores
 * the new value and then writes the whole object through OperationsDal.Set. The constructor
 * assigns the field directly, so creating the object never triggers a write.
 */
using Zenvibex.ObraNia.ChargingStation.Common.Dal;
using Zenvibex.ObraNia.HomeChargingStation.Common.Dal;

namespace Zenvibex.ObraNia.HomeChargingStation.Common.BE
{
    public class OperationData
    {
        public byte NumberOfRestarts
        {
            get
            {
                return _numberOfRestarts;
            }
            set
            {
                // Assigning the value it already holds skips the database write.
                if (value != _numberOfRestarts)
                {
                    _numberOfRestarts = value;

                    OperationsDal.Set(this);
                }
            }

        }
        byte _numberOfRestarts = 0;

        public OperationData(byte numberOfRestarts)
        {
            _numberOfRestarts = numberOfRestarts;
        }
    }
}

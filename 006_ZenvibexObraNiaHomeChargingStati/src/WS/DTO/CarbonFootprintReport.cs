/*
 * Report that wraps lifetime consumed-energy data and adds a vehicle section with battery type,
 * capacity and range, all zero until set.
 */
using System;

using Zenvibex.ObraNia.HomeChargingStation.Common.BE;

namespace Zenvibex.ObraNia.HomeChargingStation.WS.DTO
{
    public class CarbonFootprintReport
    {
        public LifetimeConsumedEnergyData ConsumedEnergy = null;

        public CarbonFootprintReport(LifetimeConsumedEnergyData consumedEnergyData)
        {
            ConsumedEnergy = consumedEnergyData;
            // Fills the ConsumedSince text from the date by modifying the object passed in; a null
            // argument throws here.
            ConsumedEnergy.ConsumedSince = BaseEntity.DateToString(ConsumedEnergy.ConsumedSinceDate);
        }

        public class VehicleSection
        {
            public int BatteryType = 0;
            public float BatteryCapacity = 0;
            public float Range = 0;
        }

        public VehicleSection Vehicle = new VehicleSection();
    }
}

/*
 * Derives the maximum current the station may target from the grid connection setting. The
 * constructor maps GridConnectionPower onto a nominal current through fixed upper bounds,
 * subtracts the configured load-guard safety margin, and clamps the result at zero. The bounds
 * form two bands, one ending at 8 and one running from 9 to 43, and each band has its own current
 * steps.
 */
using Zenvibex.ObraNia.HomeChargingStation.Common.BE;

namespace Zenvibex.ObraNia.HomeChargingStation.Peripherals.ModbusCom
{
    public class LoadGuard
    {
        public int MaxTargetCurrent { get; set; }

        public float CurrentConsumptionAmps { get; set; }

        /// <summary>
        /// Initializes a new instance of a LoadGuard object
        /// </summary>
        /// <param name="settings">the charging station settings</param>
        public LoadGuard(ChStatSettings settings)
        {
            int targetCurrentFromGridCp;
            // The branches are tested in ascending order, so the first bound that is not exceeded
            // wins. For example, 12 fails every test up to 11 and matches 14, which gives 20.
            if (settings.GridConnectionPower <= 3) //ZERO CROSSING
                targetCurrentFromGridCp = 16;
            else if (settings.GridConnectionPower <= 5)
                targetCurrentFromGridCp = 20;
            else if (settings.GridConnectionPower <= 6) //3 Phase
                targetCurrentFromGridCp = 25;
            else if (settings.GridConnectionPower <= 7)
                targetCurrentFromGridCp = 32;
            else if (settings.GridConnectionPower <= 8)
                targetCurrentFromGridCp = 35;

            // 1N ~ 1phase from the tree, 3 x 2 ~ 3phases from the tree
            else if (settings.GridConnectionPower <= 11)  //1N - 16
                targetCurrentFromGridCp = 16;
            else if (settings.GridConnectionPower <= 14) //1N - 20 | 3x2
                targetCurrentFromGridCp = 20;
            else if (settings.GridConnectionPower <= 17)   //1N - 25
                targetCurrentFromGridCp = 25;
            else if (settings.GridConnectionPower <= 22)   //1N - 32 | 3x2
                targetCurrentFromGridCp = 32;
            else if (settings.GridConnectionPower <= 24) //1N - 35
                targetCurrentFromGridCp = 35;
            else if (settings.GridConnectionPower <= 28) //1N - 40 | 3x2
                targetCurrentFromGridCp = 40;
            else if (settings.GridConnectionPower <= 35) //1N - 50 | 3x2
                targetCurrentFromGridCp = 50;
            else if (settings.GridConnectionPower <= 43) //1N - 3x2*25 | 3x2
                targetCurrentFromGridCp = 63;
            else
                targetCurrentFromGridCp = 0;

            // Example: a setting of 10 gives 16, and a safety zone of 3 leaves 13. Any setting
            // above 43 gives 0 before the margin is subtracted.
            MaxTargetCurrent = targetCurrentFromGridCp - settings.PowerManagement.LoadGuard.SafetyZoneInAmps;
            // A margin larger than the nominal current would make the value negative, so it is
            // floored at zero.
            if (MaxTargetCurrent < 0)
            {
                MaxTargetCurrent = 0;
            }

        }
    }

}

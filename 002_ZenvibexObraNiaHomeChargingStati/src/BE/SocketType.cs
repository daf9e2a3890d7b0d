/*
 * Socket kinds 1 to 3, with aliases such as Shuko equal to Schuko.
 */
namespace Zenvibex.ObraNia.HomeChargingStation.Common.BE
{
    public enum SocketType
    {
        Schuko = 1,
        Mennekes = 2,
        SAE_J1772 = 3,

        Shuko = Schuko,
        Type2 = Mennekes,
        AC_Type2_3Phase = Mennekes,
        AC_Type1_SinglePhase = SAE_J1772
    }
}

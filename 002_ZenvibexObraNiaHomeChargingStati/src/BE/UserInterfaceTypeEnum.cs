/*
 * Interface kinds; TouchUI, TouchUi and SingleTouch all equal LightUI (2).
 */
namespace Zenvibex.ObraNia.HomeChargingStation.Common.BE
{
    public enum UserInterfaceTypeEnum
    {
        LCD = 1,
        LightUI = 2,

        TouchUI = LightUI,
        TouchUi = LightUI,
        SingleTouch = LightUI,
        TwoLightsLongRange = 3
    }
}

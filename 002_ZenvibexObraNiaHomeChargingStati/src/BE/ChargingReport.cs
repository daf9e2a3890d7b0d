/*
 * Carries a snapshot of one charging session as a P2PMessage: power management type, start time,
 * consumed energy, current, power, UI state and charging status.
 */
using Zenvibex.ObraNia.ChargingStation.Common.Dal;
using Zenvibex.ObraNia.HomeChargingStation.Common.Serialization;
using System;

namespace Zenvibex.ObraNia.HomeChargingStation.Common.BE
{
  public class ChargingReport : P2PMessage
  {
    private static ZenvibexLogger _log = ZenvibexLogger.GetLogger();
    public PowerManagementTypeEnum PowerManagementType;
    public DateTime ChargingStarted;
    public float ConsumedEnergy;
    public float Current;
    public float Power;
    /// <summary>
    /// Starts as Available and NotCharging; the other fields keep their type defaults until set.
    /// </summary>
    public LightUIStateEnum TouchUiStatus = LightUIStateEnum.Available;
    public ChargingStatusEnum ChargingStatus = ChargingStatusEnum.NotCharging;

    public ChargingReport()
    {
    }
  }
}

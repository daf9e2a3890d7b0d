/*
 * Holds load guard configuration as plain get/set properties with no validation. It covers an
 * enable flag, limits for response time and increase in other consumption, the fuse rating, fuse
 * curve and safety zone, and a list of FuseTolerance entries.
 */
using System.Collections.Generic;

namespace Zenvibex.ObraNia.HomeChargingStation.Common.BE
{
public class LoadGuardSettings
  {
    private bool _enabled;
    private int _maxSystemResponseTime;
    private int _maxOtherConsumptionIncrease;
    private int _fuseRatingInAmps;
    private FuseCurveType _fuseCurveType;
    private int _safetyZoneInAmps;
    private List<FuseTolerance> _fuseTolerances;

    public bool Enabled
    {
      get { return _enabled; }
      set { _enabled = value; }
    }

    public int MaxSystemResponseTime
    {
      get { return _maxSystemResponseTime; }
      set { _maxSystemResponseTime = value; }
    }

    public int MaxOtherConsumptionIncrease
    {
      get { return _maxOtherConsumptionIncrease; }
      set { _maxOtherConsumptionIncrease = value; }
    }

    public int FuseRatingInAmps
    {
      get { return _fuseRatingInAmps; }
      set { _fuseRatingInAmps = value; }
    }

    public FuseCurveType FuseCurveType
    {
      get { return _fuseCurveType; }
      set { _fuseCurveType = value; }
    }

    public int SafetyZoneInAmps
    {
      get { return _safetyZoneInAmps; }
      set { _safetyZoneInAmps = value; }
    }

    public List<FuseTolerance> FuseTolerances
    {
      get { return _fuseTolerances; }
      set { _fuseTolerances = value; }
    }

    /// <summary>
    /// The defaults are disabled, 12 for response time, 22 for consumption increase, a 35 A fuse, a
    /// 2 A safety zone and curve C. The tolerance list starts empty, so FuseTolerances is non-null
    /// unless a caller later sets it to null.
    /// </summary>
    public LoadGuardSettings()
    {
      this.Enabled = false;
      this.MaxSystemResponseTime = 12;
      this.MaxOtherConsumptionIncrease = 22;
      this.FuseRatingInAmps = 35;
      this.SafetyZoneInAmps = 2;
      this.FuseCurveType = BE.FuseCurveType.C;
      this.FuseTolerances = new List<FuseTolerance>();
    }
  }
}

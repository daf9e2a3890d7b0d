/*
 * Pairs a fuse curve type with an integer tolerance; LoadGuardSettings keeps a list of these in
 * FuseTolerances.
 */
namespace Zenvibex.ObraNia.HomeChargingStation.Common.BE
{
public class FuseTolerance
  {
    FuseCurveType _curveType;
    int _tolerance;

    public FuseCurveType CurveType
    {
      get { return _curveType; }
      set { _curveType = value; }
    }

    public int Tolerance
    {
      get { return _tolerance; }
      set { _tolerance = value; }
    }

    public FuseTolerance()
    {
    }
  }
}

/*
 * Reads and stores the station's recent-restart count through StationState.Current. Get starts
 * from an OperationData with a zero count, so if reading the state throws, the error is logged and
 * zero is logged and returned. Set copies the count into the state and saves it to file, logging
 * any failure instead of throwing.
 */
using System;

using Zenvibex.ObraNia.ChargingStation.Common.Dal;
using Utils = Zenvibex.ObraNia.ChargingStation.Common.Dal.Utils;
using Zenvibex.ObraNia.HomeChargingStation.Common.BE;

namespace Zenvibex.ObraNia.HomeChargingStation.Common.Dal
{
  /// <summary>
  /// Operation data access
  /// Project Zenvibex.ObraNia.HomeChargingStation
  /// </summary>
  public static class OperationsDal
  {
    private static ZenvibexLogger _log = ZenvibexLogger.GetLogger();

    public static Common.BE.OperationData Get() {
      var opData = new OperationData(0);
      try
      {
        opData = new OperationData(StationState.Current.NumberOfRecentRestarts);
      }
      catch (Exception ex)
      {
        _log.ErrorException("", ex);
      }

      Utils.Info(_log, "NumberOfRestarts=" + opData.NumberOfRestarts);

      return opData;
    }

    public static void Set(OperationData data)
    {
      try
      {
        StationState.Current.NumberOfRecentRestarts = data.NumberOfRestarts;
        StationState.Current.WriteToFile(_log);
      }
      catch (Exception ex)
      {
        _log.ErrorException("", ex);
      }
    }
  }
}

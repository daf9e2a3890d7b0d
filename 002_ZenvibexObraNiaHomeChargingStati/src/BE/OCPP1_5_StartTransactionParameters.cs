/*
 * Carries one OCPP 1.5 StartTransaction call. The inputs are the connector, the IdTag, a meter
 * reading, a reservation id and the start time, and the two Result_ fields hold a transaction id
 * and an IdTagInfo. ReservationId is a plain int, so it is 0 unless it is set. The constructor
 * sets the protocol to OCPP 1.5 and the debug action name.
 */
using Zenvibex.ObraNia.ChargingStation.Common.Dal;
using Utils = Zenvibex.ObraNia.ChargingStation.Common.Dal.Utils;
using Zenvibex.ObraNia.HomeChargingStation.Ocpp.CentralSystemService1_5Client;
using Zenvibex.ObraNia.HomeChargingStation.Common.Dal;
using System;
using System.Xml.Serialization;

namespace Zenvibex.ObraNia.HomeChargingStation.Common.BE
{
  /// <summary>
  /// Settings for one web service call
  /// </summary>
  public class OCPP1_5_StartTransactionParameters : WebServiceParameters
  {
    public int ConnectorId;
    public string IdTag;
    public int MeterValue;
    public int ReservationId;
    public DateTime ChargingStarted;

    public int Result_TransactionId;
    public IdTagInfo Result_IdTagInfo;

    /// <summary>
    /// Constructor
    /// </summary>
    public OCPP1_5_StartTransactionParameters()
    {
      ActionNameForDebug = "OCPP1_5_StartTransaction web request";
      CommunicationProtocol = CentralSystemCommProtocolEnum.OCPP1_5;
    }
  }
}

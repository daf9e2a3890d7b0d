/*
 * Carries one OCPP 1.5 MeterValues call: a connector number, an optional transaction id that stays
 * null unless it is set, and an array of MeterValue samples. The constructor sets the protocol to
 * OCPP 1.5 and the debug action name.
 */
using Zenvibex.ObraNia.ChargingStation.Common.Dal;
using Utils = Zenvibex.ObraNia.ChargingStation.Common.Dal.Utils;
using Zenvibex.ObraNia.HomeChargingStation.Ocpp.CentralSystemService1_5Client;
using Zenvibex.ObraNia.HomeChargingStation.Common.Dal;
using System.Xml.Serialization;

namespace Zenvibex.ObraNia.HomeChargingStation.Common.BE
{
  /// <summary>
  /// Settings for one web service call
  /// </summary>
  public class OCPP1_5_MeterValues : WebServiceParameters
  {
    public int ConnectorId;
    public int? TransactionId;
    public MeterValue[] Values;

    /// <summary>
    /// Constructor
    /// </summary>
    public OCPP1_5_MeterValues()
    {
      ActionNameForDebug = "OCPP1_5_MeterValues web request";
      CommunicationProtocol = CentralSystemCommProtocolEnum.OCPP1_5;
    }
  }
}

/*
 * Carries one OCPP 1.5 Heartbeat call, which has no input fields here; Result is a DateTime that
 * holds the call's outcome. The constructor sets the protocol to OCPP 1.5 and the debug action
 * name on the base parameters.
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
  public class OCPP1_5_HeartbeatParameters : WebServiceParameters
  {
    public DateTime Result;

    /// <summary>
    /// Constructor
    /// </summary>
    public OCPP1_5_HeartbeatParameters()
    {
      ActionNameForDebug = "OCPP1_5_Heartbeat web request";
      CommunicationProtocol = CentralSystemCommProtocolEnum.OCPP1_5;
    }
  }
}

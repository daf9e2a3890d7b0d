/*
 * Carries one OCPP 1.5 Authorize call: the caller sets IdentificationType and IdTag, and Result is
 * an IdTagInfo from the OCPP 1.5 client types that holds the outcome. The constructor sets the
 * protocol to OCPP 1.5 and the debug action name on the base parameters.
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
  public class OCPP1_5_AuthorizeParameters : WebServiceParameters
  {
    public IdentificationType IdentificationType;
    public string IdTag;

    public IdTagInfo Result;

    /// <summary>
    /// Constructor
    /// </summary>
    public OCPP1_5_AuthorizeParameters()
    {
      ActionNameForDebug = "OCPP1_5_Authorize web request";
      CommunicationProtocol = CentralSystemCommProtocolEnum.OCPP1_5;
    }
  }
}

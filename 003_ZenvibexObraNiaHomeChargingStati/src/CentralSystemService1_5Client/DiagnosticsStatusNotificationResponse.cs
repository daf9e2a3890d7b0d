namespace Zenvibex.ObraNia.HomeChargingStation.Ocpp.CentralSystemService1_5Client
{
    using System.Xml.Serialization;

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "3.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.Xml.Serialization.XmlRootAttribute(ElementName="diagnosticsStatusNotificationResponse", Namespace="urn://Ocpp/Cs/2012/06/")]
    public class DiagnosticsStatusNotificationResponse {

        public DiagnosticsStatusNotificationResponse() {
        }
    }
}

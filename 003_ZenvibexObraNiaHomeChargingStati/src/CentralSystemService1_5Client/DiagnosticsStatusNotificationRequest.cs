namespace Zenvibex.ObraNia.HomeChargingStation.Ocpp.CentralSystemService1_5Client
{
    using System.Xml.Serialization;

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "3.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.Xml.Serialization.XmlRootAttribute(ElementName="diagnosticsStatusNotificationRequest", Namespace="urn://Ocpp/Cs/2012/06/")]
    public class DiagnosticsStatusNotificationRequest {

        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public string chargeBoxIdentity;

        [System.Xml.Serialization.XmlElementAttribute(Namespace="urn://Ocpp/Cs/2012/06/", Order=0)]
        public DiagnosticsStatus status;

        public DiagnosticsStatusNotificationRequest() {
        }

        public DiagnosticsStatusNotificationRequest(string chargeBoxIdentity, DiagnosticsStatus status) {
            this.chargeBoxIdentity = chargeBoxIdentity;
            this.status = status;
        }
    }
}

namespace Zenvibex.ObraNia.HomeChargingStation.Ocpp.CentralSystemService1_5Client
{
    using System.Xml.Serialization;
    

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "3.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.Xml.Serialization.XmlRootAttribute(ElementName="firmwareStatusNotificationRequest", Namespace="urn://Ocpp/Cs/2012/06/")]
    public class FirmwareStatusNotificationRequest {

        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public string chargeBoxIdentity;

        [System.Xml.Serialization.XmlElementAttribute(Namespace="urn://Ocpp/Cs/2012/06/", Order=0)]
        public FirmwareStatus status;

        public FirmwareStatusNotificationRequest() {
        }

        public FirmwareStatusNotificationRequest(string chargeBoxIdentity, FirmwareStatus status) {
            this.chargeBoxIdentity = chargeBoxIdentity;
            this.status = status;
        }
    }
}

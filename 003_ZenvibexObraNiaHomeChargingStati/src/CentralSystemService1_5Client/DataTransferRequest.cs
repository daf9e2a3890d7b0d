namespace Zenvibex.ObraNia.HomeChargingStation.Ocpp.CentralSystemService1_5Client
{
    using System.Xml.Serialization;

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "3.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.Xml.Serialization.XmlRootAttribute(ElementName="dataTransferRequest", Namespace="urn://Ocpp/Cs/2012/06/")]
    public class DataTransferRequest {

        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public string chargeBoxIdentity;

        [System.Xml.Serialization.XmlElementAttribute(Namespace="urn://Ocpp/Cs/2012/06/", Order=0)]
        public string vendorId;

        [System.Xml.Serialization.XmlElementAttribute(Namespace="urn://Ocpp/Cs/2012/06/", Order=1)]
        public string messageId;

        [System.Xml.Serialization.XmlElementAttribute(Namespace="urn://Ocpp/Cs/2012/06/", Order=2)]
        public string data;

        public DataTransferRequest() {
        }

        public DataTransferRequest(string chargeBoxIdentity, string vendorId, string messageId, string data) {
            this.chargeBoxIdentity = chargeBoxIdentity;
            this.vendorId = vendorId;
            this.messageId = messageId;
            this.data = data;
        }
    }
}

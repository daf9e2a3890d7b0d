namespace Zenvibex.ObraNia.HomeChargingStation.Ocpp.CentralSystemService1_5Client
{
    using System.Xml.Serialization;

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "3.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.Xml.Serialization.XmlRootAttribute(ElementName="statusNotificationRequest", Namespace="urn://Ocpp/Cs/2012/06/")]
    public class StatusNotificationRequest {

        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public string chargeBoxIdentity;

        [System.Xml.Serialization.XmlElementAttribute(Namespace="urn://Ocpp/Cs/2012/06/", Order=0)]
        public int connectorId;
        
        [System.Xml.Serialization.XmlElementAttribute(Namespace="urn://Ocpp/Cs/2012/06/", Order=1)]
        public ChargePointStatus status;

        [System.Xml.Serialization.XmlElementAttribute(Namespace="urn://Ocpp/Cs/2012/06/", Order=2)]
        public ChargePointErrorCode errorCode;

        [System.Xml.Serialization.XmlElementAttribute(Namespace="urn://Ocpp/Cs/2012/06/", Order=3)]
        public string info;

        [System.Xml.Serialization.XmlElementAttribute(Namespace="urn://Ocpp/Cs/2012/06/", Order=4)]
        public System.DateTime timestamp;

        [System.Xml.Serialization.XmlElementAttribute(Namespace="urn://Ocpp/Cs/2012/06/", Order=5)]
        public string vendorId;

        [System.Xml.Serialization.XmlElementAttribute(Namespace="urn://Ocpp/Cs/2012/06/", Order=6)]
        public string vendorErrorCode;

        public StatusNotificationRequest() {
        }

        public StatusNotificationRequest(string chargeBoxIdentity, int connectorId, ChargePointStatus status, ChargePointErrorCode errorCode, string info, System.DateTime timestamp, string vendorId, string vendorErrorCode) {
            this.chargeBoxIdentity = chargeBoxIdentity;
            this.connectorId = connectorId;
            this.status = status;
            this.errorCode = errorCode;
            this.info = info;
            this.timestamp = timestamp;
            this.vendorId = vendorId;
            this.vendorErrorCode = vendorErrorCode;
        }
    }
}

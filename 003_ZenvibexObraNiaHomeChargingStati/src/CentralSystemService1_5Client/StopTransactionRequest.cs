namespace Zenvibex.ObraNia.HomeChargingStation.Ocpp.CentralSystemService1_5Client
{
    using System.Xml.Serialization;


    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "3.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.Xml.Serialization.XmlRootAttribute(ElementName="stopTransactionRequest", Namespace="urn://Ocpp/Cs/2012/06/")]
    public class StopTransactionRequest {

        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public string chargeBoxIdentity;

        [System.Xml.Serialization.XmlElementAttribute(Namespace="urn://Ocpp/Cs/2012/06/", Order=0)]
        public int transactionId;

        [System.Xml.Serialization.XmlElementAttribute(Namespace="urn://Ocpp/Cs/2012/06/", Order=1)]
        public string idTag;

        [System.Xml.Serialization.XmlElementAttribute(Namespace="urn://Ocpp/Cs/2012/06/", Order=2)]
        public System.DateTime timestamp;

        [System.Xml.Serialization.XmlElementAttribute(Namespace="urn://Ocpp/Cs/2012/06/", Order=3)]
        public int meterStop;

        [System.Xml.Serialization.XmlElementAttribute("transactionData", Namespace="urn://Ocpp/Cs/2012/06/", Order=4)]
        public TransactionData[] transactionData;

        public StopTransactionRequest() {
        }

        public StopTransactionRequest(string chargeBoxIdentity, int transactionId, string idTag, System.DateTime timestamp, int meterStop, TransactionData[] transactionData) {
            this.chargeBoxIdentity = chargeBoxIdentity;
            this.transactionId = transactionId;
            this.idTag = idTag;
            this.timestamp = timestamp;
            this.meterStop = meterStop;
            this.transactionData = transactionData;
        }
    }
}

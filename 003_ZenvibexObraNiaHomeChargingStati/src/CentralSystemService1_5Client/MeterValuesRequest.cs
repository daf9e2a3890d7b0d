namespace Zenvibex.ObraNia.HomeChargingStation.Ocpp.CentralSystemService1_5Client
{
    using System.Xml.Serialization;
    

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "3.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.Xml.Serialization.XmlRootAttribute(ElementName="meterValuesRequest", Namespace="urn://Ocpp/Cs/2012/06/")]
    public class MeterValuesRequest {

        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public string chargeBoxIdentity;

        [System.Xml.Serialization.XmlElementAttribute(Namespace="urn://Ocpp/Cs/2012/06/", Order=0)]
        public int connectorId;

        [System.Xml.Serialization.XmlElementAttribute(Namespace="urn://Ocpp/Cs/2012/06/", IsNullable=true, Order=1)]
        public int?transactionId;

        [System.Xml.Serialization.XmlElementAttribute("values", Namespace="urn://Ocpp/Cs/2012/06/", Order=2)]
        public MeterValue[] values;

        public MeterValuesRequest() {
        }

        public MeterValuesRequest(string chargeBoxIdentity, int connectorId, [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)] int?transactionId, MeterValue[] values) {
            this.chargeBoxIdentity = chargeBoxIdentity;
            this.connectorId = connectorId;
            this.transactionId = transactionId;
            this.values = values;
        }
    }
}

namespace Zenvibex.ObraNia.HomeChargingStation.Ocpp.CentralSystemService1_5Client
{
    using System.Xml.Serialization;

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "3.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.Xml.Serialization.XmlRootAttribute(ElementName="startTransactionResponse", Namespace="urn://Ocpp/Cs/2012/06/")]
    public class StartTransactionResponse {

        [System.Xml.Serialization.XmlElementAttribute(Namespace="urn://Ocpp/Cs/2012/06/", Order=0)]
        public int transactionId;

        [System.Xml.Serialization.XmlElementAttribute(Namespace="urn://Ocpp/Cs/2012/06/", Order=1)]
        public IdTagInfo idTagInfo;

        public StartTransactionResponse() {
        }

        public StartTransactionResponse(int transactionId, IdTagInfo idTagInfo) {
            this.transactionId = transactionId;
            this.idTagInfo = idTagInfo;
        }
    }
}

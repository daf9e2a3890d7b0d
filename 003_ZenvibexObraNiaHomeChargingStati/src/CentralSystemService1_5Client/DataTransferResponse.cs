namespace Zenvibex.ObraNia.HomeChargingStation.Ocpp.CentralSystemService1_5Client
{
    using System.Xml.Serialization;
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "3.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.Xml.Serialization.XmlRootAttribute(ElementName="dataTransferResponse", Namespace="urn://Ocpp/Cs/2012/06/")]
    public class DataTransferResponse {

        [System.Xml.Serialization.XmlElementAttribute(Namespace="urn://Ocpp/Cs/2012/06/", Order=0)]
        public DataTransferStatus status;

        [System.Xml.Serialization.XmlElementAttribute(Namespace="urn://Ocpp/Cs/2012/06/", Order=1)]
        public string data;

        public DataTransferResponse() {
        }

        public DataTransferResponse(DataTransferStatus status, string data) {
            this.status = status;
            this.data = data;
        }
    }
}

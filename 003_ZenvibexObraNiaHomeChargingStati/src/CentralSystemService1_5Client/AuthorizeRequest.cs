namespace Zenvibex.ObraNia.HomeChargingStation.Ocpp.CentralSystemService1_5Client
{
    using System.Xml.Serialization;

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "3.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.Xml.Serialization.XmlRootAttribute(ElementName="authorizeRequest", Namespace="urn://Ocpp/Cs/2012/06/")]
    public class AuthorizeRequest {

        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public string chargeBoxIdentity;

        [System.Xml.Serialization.XmlElementAttribute(Namespace="urn://Ocpp/Cs/2012/06/", Order=0)]
        public string idTag;

        public AuthorizeRequest() {
        }

        public AuthorizeRequest(string chargeBoxIdentity, string idTag) {
            this.chargeBoxIdentity = chargeBoxIdentity;
            this.idTag = idTag;
        }
    }
}

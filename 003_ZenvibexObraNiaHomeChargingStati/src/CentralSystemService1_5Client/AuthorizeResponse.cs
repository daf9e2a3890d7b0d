namespace Zenvibex.ObraNia.HomeChargingStation.Ocpp.CentralSystemService1_5Client
{
    using System.Xml.Serialization;

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "3.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.Xml.Serialization.XmlRootAttribute(ElementName="authorizeResponse", Namespace="urn://Ocpp/Cs/2012/06/")]
    public class AuthorizeResponse {

        [System.Xml.Serialization.XmlElementAttribute(Namespace="urn://Ocpp/Cs/2012/06/", Order=0)]
        public IdTagInfo idTagInfo;

        public AuthorizeResponse() {
        }

        public AuthorizeResponse(IdTagInfo idTagInfo) {
            this.idTagInfo = idTagInfo;
        }
    }
}

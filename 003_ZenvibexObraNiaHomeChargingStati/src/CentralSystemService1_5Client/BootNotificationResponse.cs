namespace Zenvibex.ObraNia.HomeChargingStation.Ocpp.CentralSystemService1_5Client
{
    using System.Xml.Serialization;

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "3.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.Xml.Serialization.XmlRootAttribute(ElementName="bootNotificationResponse", Namespace="urn://Ocpp/Cs/2012/06/")]
    public class BootNotificationResponse {

        [System.Xml.Serialization.XmlElementAttribute(Namespace="urn://Ocpp/Cs/2012/06/", Order=0)]
        public RegistrationStatus status;

        [System.Xml.Serialization.XmlElementAttribute(Namespace="urn://Ocpp/Cs/2012/06/", Order=1)]
        public System.DateTime currentTime;

        [System.Xml.Serialization.XmlElementAttribute(Namespace="urn://Ocpp/Cs/2012/06/", Order=2)]
        public int heartbeatInterval;

        public BootNotificationResponse() {
        }

        public BootNotificationResponse(RegistrationStatus status, System.DateTime currentTime, int heartbeatInterval) {
            this.status = status;
            this.currentTime = currentTime;
            this.heartbeatInterval = heartbeatInterval;
        }
    }
}

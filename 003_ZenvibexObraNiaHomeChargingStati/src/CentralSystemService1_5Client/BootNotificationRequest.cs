namespace Zenvibex.ObraNia.HomeChargingStation.Ocpp.CentralSystemService1_5Client
{
    using System.Xml.Serialization;

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "3.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.Xml.Serialization.XmlRootAttribute(ElementName="bootNotificationRequest", Namespace="urn://Ocpp/Cs/2012/06/")]
    public class BootNotificationRequest {

        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public string chargeBoxIdentity;

        [System.Xml.Serialization.XmlElementAttribute(Namespace="urn://Ocpp/Cs/2012/06/", Order=0)]
        public string chargePointVendor;

        [System.Xml.Serialization.XmlElementAttribute(Namespace="urn://Ocpp/Cs/2012/06/", Order=1)]
        public string chargePointModel;

        [System.Xml.Serialization.XmlElementAttribute(Namespace="urn://Ocpp/Cs/2012/06/", Order=2)]
        public string chargePointSerialNumber;

        [System.Xml.Serialization.XmlElementAttribute(Namespace="urn://Ocpp/Cs/2012/06/", Order=3)]
        public string chargeBoxSerialNumber;

        [System.Xml.Serialization.XmlElementAttribute(Namespace="urn://Ocpp/Cs/2012/06/", Order=4)]
        public string firmwareVersion;

        [System.Xml.Serialization.XmlElementAttribute(Namespace="urn://Ocpp/Cs/2012/06/", Order=5)]
        public string iccid;

        [System.Xml.Serialization.XmlElementAttribute(Namespace="urn://Ocpp/Cs/2012/06/", Order=6)]
        public string imsi;

        [System.Xml.Serialization.XmlElementAttribute(Namespace="urn://Ocpp/Cs/2012/06/", Order=7)]
        public string meterType;

        [System.Xml.Serialization.XmlElementAttribute(Namespace="urn://Ocpp/Cs/2012/06/", Order=8)]
        public string meterSerialNumber;

        public BootNotificationRequest() {
        }

        public BootNotificationRequest(string chargeBoxIdentity, string chargePointVendor, string chargePointModel, string chargePointSerialNumber, string chargeBoxSerialNumber, string firmwareVersion, string iccid, string imsi, string meterType, string meterSerialNumber) {
            this.chargeBoxIdentity = chargeBoxIdentity;
            this.chargePointVendor = chargePointVendor;
            this.chargePointModel = chargePointModel;
            this.chargePointSerialNumber = chargePointSerialNumber;
            this.chargeBoxSerialNumber = chargeBoxSerialNumber;
            this.firmwareVersion = firmwareVersion;
            this.iccid = iccid;
            this.imsi = imsi;
            this.meterType = meterType;
            this.meterSerialNumber = meterSerialNumber;
        }
    }
}

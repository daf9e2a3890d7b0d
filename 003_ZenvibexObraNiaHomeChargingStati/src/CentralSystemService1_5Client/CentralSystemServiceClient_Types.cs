namespace Zenvibex.ObraNia.HomeChargingStation.Ocpp.CentralSystemService1_5Client {
    using System.Xml.Serialization;
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("NetCFSvcUtil", "3.5.0.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="urn://Ocpp/Cs/2012/06/")]
    public partial class IdTagInfo {
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Namespace="urn://Ocpp/Cs/2012/06/", Order=0)]
        public AuthorizationStatus status;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Namespace="urn://Ocpp/Cs/2012/06/", Order=1)]
        public System.DateTime expiryDate;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool expiryDateSpecified;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Namespace="urn://Ocpp/Cs/2012/06/", Order=2)]
        public string parentIdTag;
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("NetCFSvcUtil", "3.5.0.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="urn://Ocpp/Cs/2012/06/")]
    public partial class TransactionData {
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("values", Namespace="urn://Ocpp/Cs/2012/06/", Order=0)]
        public MeterValue[] values;
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("NetCFSvcUtil", "3.5.0.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="urn://Ocpp/Cs/2012/06/")]
    public partial class MeterValue {
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Namespace="urn://Ocpp/Cs/2012/06/", Order=0)]
        public System.DateTime timestamp;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("value", Namespace="urn://Ocpp/Cs/2012/06/", Order=1)]
        public MeterValueValue[] value;
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("NetCFSvcUtil", "3.5.0.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="urn://Ocpp/Cs/2012/06/")]
    public partial class MeterValueValue {
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public ReadingContext context;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool contextSpecified;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public ValueFormat format;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool formatSpecified;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public Measurand measurand;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool measurandSpecified;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public Location location;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool locationSpecified;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public UnitOfMeasure unit;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool unitSpecified;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlTextAttribute()]
        public string Value;
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("NetCFSvcUtil", "3.5.0.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="urn://Ocpp/Cs/2012/06/")]
    public enum RegistrationStatus {
        
        /// <remarks/>
        Accepted,
        
        /// <remarks/>
        Rejected,
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("NetCFSvcUtil", "3.5.0.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="urn://Ocpp/Cs/2012/06/")]
    public enum ReadingContext {
        
        /// <remarks/>
        [System.Xml.Serialization.XmlEnumAttribute("Interruption.Begin")]
        InterruptionBegin,
        
        /// <remarks/>
        [System.Xml.Serialization.XmlEnumAttribute("Interruption.End")]
        InterruptionEnd,
        
        /// <remarks/>
        [System.Xml.Serialization.XmlEnumAttribute("Sample.Clock")]
        SampleClock,
        
        /// <remarks/>
        [System.Xml.Serialization.XmlEnumAttribute("Sample.Periodic")]
        SamplePeriodic,
        
        /// <remarks/>
        [System.Xml.Serialization.XmlEnumAttribute("Transaction.Begin")]
        TransactionBegin,
        
        /// <remarks/>
        [System.Xml.Serialization.XmlEnumAttribute("Transaction.End")]
        TransactionEnd,
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("NetCFSvcUtil", "3.5.0.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="urn://Ocpp/Cs/2012/06/")]
    public enum ValueFormat {
        
        /// <remarks/>
        Raw,
        
        /// <remarks/>
        SignedData,
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("NetCFSvcUtil", "3.5.0.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="urn://Ocpp/Cs/2012/06/")]
    public enum UnitOfMeasure {
        
        /// <remarks/>
        Wh,
        
        /// <remarks/>
        kWh,
        
        /// <remarks/>
        varh,
        
        /// <remarks/>
        kvarh,
        
        /// <remarks/>
        W,
        
        /// <remarks/>
        kW,
        
        /// <remarks/>
        var,
        
        /// <remarks/>
        kvar,
        
        /// <remarks/>
        Amp,
        
        /// <remarks/>
        Volt,
        
        /// <remarks/>
        Celsius,
    }
}

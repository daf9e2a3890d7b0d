/*
 * Defines the data types exchanged with the monitoring web service, shaped for XmlSerializer in
 * the service's XML namespace. ChStatStatus carries a station Code, Temp, Moist and Door values, a
 * Sockets array and a timestamp. Each Socket carries a Number, a set of nullable status IDs,
 * current values and one LoadProfile. The classes hold no logic; every property just reads or
 * writes its backing field. Properties marked IsNullable=true serialize a null value as an empty
 * element flagged xsi:nil, so receivers can tell null apart from an element that was left out.
 */
namespace Zenvibex.ObraNia.HomeChargingStation.Common.MonitoringWS {
    /// <summary>
    /// DebuggerStepThrough makes the debugger step over these simple accessors. DesignerCategory
    /// "code" keeps designers from opening the class as a component.
    /// </summary>
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://zenvibex.obrania.monitoring/ws")]
    public class LoadProfile {
        
        /// <summary>
        /// Holds three nullable values, a timestamp and two energy figures, each of which is
        /// written even when it has no value.
        /// </summary>
        private System.Nullable<System.DateTime> tstampField;
        
        private System.Nullable<double> energyActiveField;
        
        private System.Nullable<double> energyReactiveField;
        
        /// <summary>
        /// With IsNullable=true, a null Tstamp is written as a nil-flagged Tstamp element instead
        /// of being omitted.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)]
        public System.Nullable<System.DateTime> Tstamp {
            get {
                return this.tstampField;
            }
            set {
                this.tstampField = value;
            }
        }
        
        /// <summary>
        /// EnergyActive and EnergyReactive follow the same nil handling as Tstamp.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)]
        public System.Nullable<double> EnergyActive {
            get {
                return this.energyActiveField;
            }
            set {
                this.energyActiveField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)]
        public System.Nullable<double> EnergyReactive {
            get {
                return this.energyReactiveField;
            }
            set {
                this.energyReactiveField = value;
            }
        }
    }
    
    /// <summary>
    /// Uses the same serializer attributes and namespace as LoadProfile, so both appear under the
    /// same XML namespace.
    /// </summary>
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://zenvibex.obrania.monitoring/ws")]
    public class Socket {
        
        /// <summary>
        /// Number is a plain string without IsNullable, so a null Number is left out of the XML
        /// rather than written as nil.
        /// </summary>
        private string numberField;
        
        private System.Nullable<int> chargIdField;
        
        private System.Nullable<long> reservIdField;
        
        /// <summary>
        /// ReservStatId through ParkStatId are six nullable shorts. ChargId is an int and ReservId
        /// is a long, so values outside the short range fit only in those two.
        /// </summary>
        private System.Nullable<short> reservStatIdField;
        
        private System.Nullable<short> protStatIdField;
        
        private System.Nullable<short> operStatIdField;
        
        private System.Nullable<short> commStatIdField;
        
        private System.Nullable<short> chargStatIdField;
        
        private System.Nullable<short> parkStatIdField;
        
        private System.Nullable<double> curUserEnergyField;
        
        private System.Nullable<double> curPowerField;
        
        /// <summary>
        /// LoadProfileVal has no XmlElement attribute, so a null profile is omitted entirely, while
        /// a set one is nested as a complete LoadProfile element.
        /// </summary>
        private LoadProfile loadProfileValField;
        
        private System.Nullable<System.DateTime> tstampField;
        
        public string Number {
            get {
                return this.numberField;
            }
            set {
                this.numberField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)]
        public System.Nullable<int> ChargId {
            get {
                return this.chargIdField;
            }
            set {
                this.chargIdField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)]
        public System.Nullable<long> ReservId {
            get {
                return this.reservIdField;
            }
            set {
                this.reservIdField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)]
        public System.Nullable<short> ReservStatId {
            get {
                return this.reservStatIdField;
            }
            set {
                this.reservStatIdField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)]
        public System.Nullable<short> ProtStatId {
            get {
                return this.protStatIdField;
            }
            set {
                this.protStatIdField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)]
        public System.Nullable<short> OperStatId {
            get {
                return this.operStatIdField;
            }
            set {
                this.operStatIdField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)]
        public System.Nullable<short> CommStatId {
            get {
                return this.commStatIdField;
            }
            set {
                this.commStatIdField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)]
        public System.Nullable<short> ChargStatId {
            get {
                return this.chargStatIdField;
            }
            set {
                this.chargStatIdField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)]
        public System.Nullable<short> ParkStatId {
            get {
                return this.parkStatIdField;
            }
            set {
                this.parkStatIdField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)]
        public System.Nullable<double> CurUserEnergy {
            get {
                return this.curUserEnergyField;
            }
            set {
                this.curUserEnergyField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)]
        public System.Nullable<double> CurPower {
            get {
                return this.curPowerField;
            }
            set {
                this.curPowerField = value;
            }
        }
        
        public LoadProfile LoadProfileVal {
            get {
                return this.loadProfileValField;
            }
            set {
                this.loadProfileValField = value;
            }
        }
        
        /// <summary>
        /// Socket has a Tstamp of its own, separate from the one inside its LoadProfile and the one
        /// on ChStatStatus.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)]
        public System.Nullable<System.DateTime> Tstamp {
            get {
                return this.tstampField;
            }
            set {
                this.tstampField = value;
            }
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://zenvibex.obrania.monitoring/ws")]
    public class ChStatStatus {
        
        private string codeField;
        
        private System.Nullable<double> tempField;
        
        private System.Nullable<double> moistField;
        
        private System.Nullable<int> doorField;
        
        private Socket[] socketsField;
        
        private System.Nullable<System.DateTime> tstampField;
        
        /// <summary>
        /// Code is a plain string like Socket.Number, so a null Code is omitted rather than marked
        /// nil.
        /// </summary>
        public string Code {
            get {
                return this.codeField;
            }
            set {
                this.codeField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)]
        public System.Nullable<double> Temp {
            get {
                return this.tempField;
            }
            set {
                this.tempField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)]
        public System.Nullable<double> Moist {
            get {
                return this.moistField;
            }
            set {
                this.moistField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)]
        public System.Nullable<int> Door {
            get {
                return this.doorField;
            }
            set {
                this.doorField = value;
            }
        }
        
        /// <summary>
        /// XmlElement("Sockets") on an array writes each Socket as a repeated Sockets element
        /// directly inside ChStatStatus, with no wrapping element. A null or empty array writes no
        /// Sockets elements.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute("Sockets")]
        public Socket[] Sockets {
            get {
                return this.socketsField;
            }
            set {
                this.socketsField = value;
            }
        }
        
        /// <summary>
        /// The station-level Tstamp uses the same nil handling as the other nullable properties.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)]
        public System.Nullable<System.DateTime> Tstamp {
            get {
                return this.tstampField;
            }
            set {
                this.tstampField = value;
            }
        }
    }
}

namespace Zenvibex.ObraNia.HomeChargingStation.Ocpp.CentralSystemService1_5Client {
    using System.Xml.Serialization;
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("NetCFSvcUtil", "3.5.0.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="urn://Ocpp/Cs/2012/06/")]
    public enum ChargePointStatus {
        
        /// <remarks/>
        Available,
        
        /// <remarks/>
        Occupied,
        
        /// <remarks/>
        Faulted,
        
        /// <remarks/>
        Unavailable,
        
        /// <remarks/>
        Reserved,
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("NetCFSvcUtil", "3.5.0.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="urn://Ocpp/Cs/2012/06/")]
    public enum ChargePointErrorCode {
        
        /// <remarks/>
        ConnectorLockFailure,
        
        /// <remarks/>
        HighTemperature,
        
        /// <remarks/>
        Mode3Error,
        
        /// <remarks/>
        NoError,
        
        /// <remarks/>
        PowerMeterFailure,
        
        /// <remarks/>
        PowerSwitchFailure,
        
        /// <remarks/>
        ReaderFailure,
        
        /// <remarks/>
        ResetFailure,
        
        /// <remarks/>
        GroundFailure,
        
        /// <remarks/>
        OverCurrentFailure,
        
        /// <remarks/>
        UnderVoltage,
        
        /// <remarks/>
        WeakSignal,
        
        /// <remarks/>
        OtherError,
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("NetCFSvcUtil", "3.5.0.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="urn://Ocpp/Cs/2012/06/")]
    public enum Measurand {
        
        /// <remarks/>
        [System.Xml.Serialization.XmlEnumAttribute("Energy.Active.Export.Register")]
        EnergyActiveExportRegister,
        
        /// <remarks/>
        [System.Xml.Serialization.XmlEnumAttribute("Energy.Active.Import.Register")]
        EnergyActiveImportRegister,
        
        /// <remarks/>
        [System.Xml.Serialization.XmlEnumAttribute("Energy.Reactive.Export.Register")]
        EnergyReactiveExportRegister,
        
        /// <remarks/>
        [System.Xml.Serialization.XmlEnumAttribute("Energy.Reactive.Import.Register")]
        EnergyReactiveImportRegister,
        
        /// <remarks/>
        [System.Xml.Serialization.XmlEnumAttribute("Energy.Active.Export.Interval")]
        EnergyActiveExportInterval,
        
        /// <remarks/>
        [System.Xml.Serialization.XmlEnumAttribute("Energy.Active.Import.Interval")]
        EnergyActiveImportInterval,
        
        /// <remarks/>
        [System.Xml.Serialization.XmlEnumAttribute("Energy.Reactive.Export.Interval")]
        EnergyReactiveExportInterval,
        
        /// <remarks/>
        [System.Xml.Serialization.XmlEnumAttribute("Energy.Reactive.Import.Interval")]
        EnergyReactiveImportInterval,
        
        /// <remarks/>
        [System.Xml.Serialization.XmlEnumAttribute("Power.Active.Export")]
        PowerActiveExport,
        
        /// <remarks/>
        [System.Xml.Serialization.XmlEnumAttribute("Power.Active.Import")]
        PowerActiveImport,
        
        /// <remarks/>
        [System.Xml.Serialization.XmlEnumAttribute("Power.Reactive.Export")]
        PowerReactiveExport,
        
        /// <remarks/>
        [System.Xml.Serialization.XmlEnumAttribute("Power.Reactive.Import")]
        PowerReactiveImport,
        
        /// <remarks/>
        [System.Xml.Serialization.XmlEnumAttribute("Current.Export")]
        CurrentExport,
        
        /// <remarks/>
        [System.Xml.Serialization.XmlEnumAttribute("Current.Import")]
        CurrentImport,
        
        /// <remarks/>
        Voltage,
        
        /// <remarks/>
        Temperature,
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("NetCFSvcUtil", "3.5.0.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="urn://Ocpp/Cs/2012/06/")]
    public enum Location {
        
        /// <remarks/>
        Inlet,
        
        /// <remarks/>
        Outlet,
        
        /// <remarks/>
        Body,
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("NetCFSvcUtil", "3.5.0.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="urn://Ocpp/Cs/2012/06/")]
    public enum AuthorizationStatus {
        
        /// <remarks/>
        Accepted,
        
        /// <remarks/>
        Blocked,
        
        /// <remarks/>
        Expired,
        
        /// <remarks/>
        Invalid,
        
        /// <remarks/>
        ConcurrentTx,
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("NetCFSvcUtil", "3.5.0.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="urn://Ocpp/Cs/2012/06/")]
    public enum DataTransferStatus {
        
        /// <remarks/>
        Accepted,
        
        /// <remarks/>
        Rejected,
        
        /// <remarks/>
        UnknownMessageId,
        
        /// <remarks/>
        UnknownVendorId,
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("NetCFSvcUtil", "3.5.0.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="urn://Ocpp/Cs/2012/06/")]
    public enum FirmwareStatus {
        
        /// <remarks/>
        Downloaded,
        
        /// <remarks/>
        DownloadFailed,
        
        /// <remarks/>
        InstallationFailed,
        
        /// <remarks/>
        Installed,
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("NetCFSvcUtil", "3.5.0.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="urn://Ocpp/Cs/2012/06/")]
    public enum DiagnosticsStatus {
        
        /// <remarks/>
        Uploaded,
        
        /// <remarks/>
        UploadFailed,
    }
}

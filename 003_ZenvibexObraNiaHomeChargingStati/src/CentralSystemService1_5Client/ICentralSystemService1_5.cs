namespace Zenvibex.ObraNia.HomeChargingStation.Ocpp.CentralSystemService1_5Client {
    using System;
    using System.Xml.Serialization;
    using System.CodeDom.Compiler;
    using System.ServiceModel;
    using HomeChargingStation.Ocpp.CentralSystemServiceClient;

    
    [GeneratedCodeAttribute("System.ServiceModel", "3.0.0.0")]
    public interface ICentralSystemService1_5 {
        
        IdTagInfo Authorize(string chargeBoxIdentity, string idTag);

        int StartTransaction(string chargeBoxIdentity, int connectorId, string idTag, System.DateTime timestamp, int meterStart, int reservationId, out IdTagInfo idTagInfo);

        IdTagInfo StopTransaction(string chargeBoxIdentity, int transactionId, string idTag, System.DateTime timestamp, int meterStop, TransactionData[] transactionData);

        System.DateTime Heartbeat(string chargeBoxIdentity);
        
        void MeterValues(string chargeBoxIdentity, int connectorId, System.Nullable<int> transactionId, MeterValue[] values);
        
        RegistrationStatus BootNotification(string chargeBoxIdentity, string chargePointVendor, string chargePointModel, string chargePointSerialNumber, string chargeBoxSerialNumber, string firmwareVersion, string iccid, string imsi, string meterType, string meterSerialNumber, out System.DateTime currentTime, out int heartbeatInterval);

        void StatusNotification(string chargeBoxIdentity, int connectorId, ChargePointStatus status, ChargePointErrorCode errorCode, string info, System.DateTime timestamp, string vendorId, string vendorErrorCode);
        
        void FirmwareStatusNotification(string chargeBoxIdentity, FirmwareStatus status);
        
        void DiagnosticsStatusNotification(string chargeBoxIdentity, DiagnosticsStatus status);
        
        DataTransferStatus DataTransfer(string chargeBoxIdentity, string vendorId, string messageId, ref string data);
    }
}

namespace Zenvibex.ObraNia.HomeChargingStation.Ocpp.CentralSystemService1_5Client {
    using System;
    using System.Xml.Serialization;
    using System.ServiceModel;
    using Microsoft.Tools.ServiceModel;

    using System.Collections.Generic;
    using System.ServiceModel.Channels;

    using MessageHeader = System.ServiceModel.Channels.MessageHeader;
    using HomeChargingStation.Ocpp.CentralSystemServiceClient;
    using ChargingStation.Common.Dal;
    using System.Text;


    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "3.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    public class CentralSystemService1_5Client : CFClientBase<ICentralSystemService1_5>, ICentralSystemService1_5 {
        const string WsAddressingNs = "http://www.w3.org/2005/08/addressing";
        private string _publicChargerAddress;

        
        public static System.ServiceModel.EndpointAddress EndpointAddress = new System.ServiceModel.EndpointAddress("http://localhost/Zenvibex.ObraNia.CSO.CS.OCPP.V1_5.WS/CentralSystemService1_5.svc");

        /// <summary>
        /// This constructor must be used by Single Gateway Proxy to set public IP and port of physical OCPP charging stations
        /// </summary>
        /// <param name="publicIP">Public ocpp charger IP</param>
        /// <param name="publicPort">Public ocpp charger port</param>
        public CentralSystemService1_5Client(string publicIP, int publicPort) : 
                this(CentralSystemService1_5Client.CreateDefaultBinding(), CentralSystemService1_5Client.EndpointAddress, publicIP, publicPort){
        }

        /// <summary>
        /// Constructor for ObraNia implementation
        /// </summary>
        /// <param name="binding">Wcf binding</param>
        /// <param name="remoteAddress">Central system endpoint address</param>
        /// <param name="publicChargerIP">Public IP</param>
        /// <param name="publicChargerPort">Public port</param>
        public CentralSystemService1_5Client(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress, string publicChargerIP, int publicChargerPort) :
            base(binding, remoteAddress) {
            _publicChargerAddress = "http://" + publicChargerIP + ":" + publicChargerPort + "/ChargeBox/Ocpp";
            this.addProtectionRequirements(binding);
        }
        
        private AuthorizeResponse Authorize(AuthorizeRequest request) {
            var invokeInfo = new CFInvokeInfo();
            invokeInfo.Action = "/Authorize";
            invokeInfo.RequestIsWrapped = true;
            invokeInfo.ReplyAction = "/AuthorizeResponse";
            invokeInfo.ResponseIsWrapped = true;
            invokeInfo.Headers = CreateCommonHeaders(request.chargeBoxIdentity);
            AuthorizeResponse returned = this.Invoke<AuthorizeRequest, AuthorizeResponse>(invokeInfo, request);
            return returned;
        }
        
        public IdTagInfo Authorize(string chargeBoxIdentity, string idTag) {
            AuthorizeRequest request = new AuthorizeRequest(chargeBoxIdentity, idTag);
            AuthorizeResponse response = this.Authorize(request);
            return response.idTagInfo;
        }
        
        private StartTransactionResponse StartTransaction(StartTransactionRequest request) {
            var invokeInfo = new CFInvokeInfo();
            invokeInfo.Action = "/StartTransaction";
            invokeInfo.RequestIsWrapped = true;
            invokeInfo.ReplyAction = "/StartTransactionResponse";
            invokeInfo.ResponseIsWrapped = true;
            invokeInfo.Headers = CreateCommonHeaders(request.chargeBoxIdentity);
            StartTransactionResponse returned = this.Invoke<StartTransactionRequest, StartTransactionResponse>(invokeInfo, request);
            return returned;
        }
        
        public int StartTransaction(string chargeBoxIdentity, int connectorId, string idTag, System.DateTime timestamp, int meterStart, int reservationId, out IdTagInfo idTagInfo) {
            StartTransactionRequest request = new StartTransactionRequest(chargeBoxIdentity, connectorId, idTag, timestamp, meterStart, reservationId);
            StartTransactionResponse response = this.StartTransaction(request);
            idTagInfo = response.idTagInfo;
            return response.transactionId;
        }
        
        private StopTransactionResponse StopTransaction(StopTransactionRequest request) {
            var invokeInfo = new CFInvokeInfo();
            invokeInfo.Action = "/StopTransaction";
            invokeInfo.RequestIsWrapped = true;
            invokeInfo.ReplyAction = "/StopTransactionResponse";
            invokeInfo.ResponseIsWrapped = true;
            invokeInfo.Headers = CreateCommonHeaders(request.chargeBoxIdentity);
            StopTransactionResponse returned = this.Invoke<StopTransactionRequest, StopTransactionResponse>(invokeInfo, request);
            return returned;
        }
        
        public IdTagInfo StopTransaction(string chargeBoxIdentity, int transactionId, string idTag, System.DateTime timestamp, int meterStop, TransactionData[] transactionData) {
            StopTransactionRequest request = new StopTransactionRequest(chargeBoxIdentity, transactionId, idTag, timestamp, meterStop, transactionData);
            StopTransactionResponse response = this.StopTransaction(request);
            return response.idTagInfo;
        }
        
        private HeartbeatResponse Heartbeat(HeartbeatRequest request) {
            var invokeInfo = new CFInvokeInfo();
            invokeInfo.Action = "/Heartbeat";
            invokeInfo.RequestIsWrapped = true;
            invokeInfo.ReplyAction = "/HeartbeatResponse";
            invokeInfo.ResponseIsWrapped = true;
            invokeInfo.Headers = CreateCommonHeaders(request.chargeBoxIdentity);
            HeartbeatResponse returned = this.Invoke<HeartbeatRequest, HeartbeatResponse>(invokeInfo, request);
            return returned;
        }

        /// <summary>
        /// The default headers in OCPP messages (1.5) in message header
        /// </summary>
        /// <param name="chargeBoxIdentity">ocpp charging station identity in message header</param>
        /// <returns>List of headers</returns>
        private List<MessageHeader> CreateCommonHeaders(string chargeBoxIdentity) {
            //'chargeBoxIdentity' header is mandatory (has to be included in all calls from CP, and it also verifies the Charging Point name)
            var headerList = new List<MessageHeader>();
            headerList.Add(MessageHeader.CreateHeader("chargeBoxIdentity", @"urn://Ocpp/Cs/2012/06/", chargeBoxIdentity, new MessageHeaderSerializer()));

            //'From' header is mandatory
            System.ServiceModel.Channels.MessageHeader wsaFromMh = new AddressMessageHeader("From", WsAddressingNs, _publicChargerAddress, new MessageHeaderSerializer());
            headerList.Add(wsaFromMh);

            //'MessageID' header is mandatory
            headerList.Add(MessageHeader.CreateHeader("MessageID", WsAddressingNs, GenerateMessageID(), new MessageHeaderSerializer()));
            
            //'ReplyTo' header is mandatory
            System.ServiceModel.Channels.MessageHeader wsaReplyMh = new AddressMessageHeader("ReplyTo", WsAddressingNs, "http://www.w3.org/2005/08/addressing/anonymous", new MessageHeaderSerializer());
            headerList.Add(wsaReplyMh);
            
            //'To' header is mandatory (well, but it has to be generated because of its value) - here it is
            headerList.Add(MessageHeader.CreateHeader("To", WsAddressingNs, RemoteAddress.ToString(), new MessageHeaderSerializer()));

            return headerList;
        }

        private string GenerateMessageID() {
            var RandomObject = new Random();
            string hex = "0123456789abcdef";
            StringBuilder sb = new StringBuilder();
            sb.Append("urn:uuid:");
            for (int i = 0; i < 32; i++)
            {
                int index = RandomObject.Next(hex.Length);
                sb.Append(hex[index]);
                if (i == 7 || i == 11 || i == 15 || i == 19)
                    sb.Append("-");
            }

            return sb.ToString();
        }

        public System.DateTime Heartbeat(string chargeBoxIdentity) {
            HeartbeatRequest request = new HeartbeatRequest(chargeBoxIdentity);
            HeartbeatResponse response = this.Heartbeat(request);
            return response.currentTime;
        }
        
        private MeterValuesResponse MeterValues(MeterValuesRequest request) {
            var invokeInfo = new CFInvokeInfo();
            invokeInfo.Action = "/MeterValues";
            invokeInfo.RequestIsWrapped = true;
            invokeInfo.ReplyAction = "/MeterValuesResponse";
            invokeInfo.ResponseIsWrapped = true;
            invokeInfo.Headers = CreateCommonHeaders(request.chargeBoxIdentity);
            MeterValuesResponse returned = this.Invoke<MeterValuesRequest, MeterValuesResponse>(invokeInfo, request);
            return returned;
        }
        
        public void MeterValues(string chargeBoxIdentity, int connectorId, System.Nullable<int> transactionId, MeterValue[] values) {
            MeterValuesRequest request = new MeterValuesRequest(chargeBoxIdentity, connectorId, transactionId, values);
            MeterValuesResponse response = this.MeterValues(request);
        }
        
        private BootNotificationResponse BootNotification(BootNotificationRequest request) {
            var invokeInfo = new CFInvokeInfo();
            invokeInfo.Action = "/BootNotification";
            invokeInfo.RequestIsWrapped = true;
            invokeInfo.ReplyAction = "/BootNotificationResponse";
            invokeInfo.ResponseIsWrapped = true;
            invokeInfo.Headers = CreateCommonHeaders(request.chargeBoxIdentity);
            BootNotificationResponse returned = this.Invoke<BootNotificationRequest, BootNotificationResponse>(invokeInfo, request);
            return returned;
        }
        
        public RegistrationStatus BootNotification(string chargeBoxIdentity, string chargePointVendor, string chargePointModel, string chargePointSerialNumber, string chargeBoxSerialNumber, string firmwareVersion, string iccid, string imsi, string meterType, string meterSerialNumber, out System.DateTime currentTime, out int heartbeatInterval) {
            BootNotificationRequest request = new BootNotificationRequest(chargeBoxIdentity, chargePointVendor, chargePointModel, chargePointSerialNumber, chargeBoxSerialNumber, firmwareVersion, iccid, imsi, meterType, meterSerialNumber);
            BootNotificationResponse response = this.BootNotification(request);
            currentTime = response.currentTime;
            heartbeatInterval = response.heartbeatInterval;
            return response.status;
        }
        
        private StatusNotificationResponse StatusNotification(StatusNotificationRequest request) {
            var invokeInfo = new CFInvokeInfo();
            invokeInfo.Action = "/StatusNotification";
            invokeInfo.RequestIsWrapped = true;
            invokeInfo.ReplyAction = "/StatusNotificationResponse";
            invokeInfo.ResponseIsWrapped = true;
            invokeInfo.Headers = CreateCommonHeaders(request.chargeBoxIdentity);
            StatusNotificationResponse returned = this.Invoke<StatusNotificationRequest, StatusNotificationResponse>(invokeInfo, request);
            return returned;
        }
        
        public void StatusNotification(string chargeBoxIdentity, int connectorId, ChargePointStatus status, ChargePointErrorCode errorCode, string info, System.DateTime timestamp, string vendorId, string vendorErrorCode) {
            StatusNotificationRequest request = new StatusNotificationRequest(chargeBoxIdentity, connectorId, status, errorCode, info, timestamp, vendorId, vendorErrorCode);
            StatusNotificationResponse response = this.StatusNotification(request);
        }
        
        private FirmwareStatusNotificationResponse FirmwareStatusNotification(FirmwareStatusNotificationRequest request) {
            var invokeInfo = new CFInvokeInfo();
            invokeInfo.Action = "/FirmwareStatusNotification";
            invokeInfo.RequestIsWrapped = true;
            invokeInfo.ReplyAction = "/FirmwareStatusNotificationResponse";
            invokeInfo.ResponseIsWrapped = true;
            invokeInfo.Headers = CreateCommonHeaders(request.chargeBoxIdentity);
            FirmwareStatusNotificationResponse returned = this.Invoke<FirmwareStatusNotificationRequest, FirmwareStatusNotificationResponse>(invokeInfo, request);
            return returned;
        }
        
        public void FirmwareStatusNotification(string chargeBoxIdentity, FirmwareStatus status) {
            FirmwareStatusNotificationRequest request = new FirmwareStatusNotificationRequest(chargeBoxIdentity, status);
            FirmwareStatusNotificationResponse response = this.FirmwareStatusNotification(request);
        }
        
        private DiagnosticsStatusNotificationResponse DiagnosticsStatusNotification(DiagnosticsStatusNotificationRequest request) {
            var invokeInfo = new CFInvokeInfo();
            invokeInfo.Action = "/DiagnosticsStatusNotification";
            invokeInfo.RequestIsWrapped = true;
            invokeInfo.ReplyAction = "/DiagnosticsStatusNotificationResponse";
            invokeInfo.ResponseIsWrapped = true;
            invokeInfo.Headers = CreateCommonHeaders(request.chargeBoxIdentity);
            DiagnosticsStatusNotificationResponse returned = this.Invoke<DiagnosticsStatusNotificationRequest, DiagnosticsStatusNotificationResponse>(invokeInfo, request);
            return returned;
        }
        
        public void DiagnosticsStatusNotification(string chargeBoxIdentity, DiagnosticsStatus status) {
            DiagnosticsStatusNotificationRequest request = new DiagnosticsStatusNotificationRequest(chargeBoxIdentity, status);
            DiagnosticsStatusNotificationResponse response = this.DiagnosticsStatusNotification(request);
        }
        
        private DataTransferResponse DataTransfer(DataTransferRequest request) {
            var invokeInfo = new CFInvokeInfo();
            invokeInfo.Action = "/DataTransfer";
            invokeInfo.RequestIsWrapped = true;
            invokeInfo.ReplyAction = "/DataTransferResponse";
            invokeInfo.ResponseIsWrapped = true;
            invokeInfo.Headers = CreateCommonHeaders(request.chargeBoxIdentity);
            DataTransferResponse returned = this.Invoke<DataTransferRequest, DataTransferResponse>(invokeInfo, request);
            return returned;
        }
        
        public DataTransferStatus DataTransfer(string chargeBoxIdentity, string vendorId, string messageId, ref string data) {
            DataTransferRequest request = new DataTransferRequest(chargeBoxIdentity, vendorId, messageId, data);
            DataTransferResponse response = this.DataTransfer(request);
            data = response.data;
            return response.status;
        }
        /// <summary>
        /// Default binding for this client
        /// </summary>
        /// <returns>Binding for 1.5 version</returns>
        public static Binding CreateDefaultBinding() {
            var result = new CustomBinding();
            result.Elements.Add(new System.ServiceModel.Channels.TextMessageEncodingBindingElement(System.ServiceModel.Channels.MessageVersion.Soap11, Encoding.UTF8));
            result.Elements.Add(new System.ServiceModel.Channels.HttpTransportBindingElement());
            return result;
        }

        private void addProtectionRequirements(Binding binding) {
            if(!IsSecureMessageBinding(binding)) {
                return;
            }
            System.ServiceModel.Security.ChannelProtectionRequirements requirements = new System.ServiceModel.Security.ChannelProtectionRequirements();

            ApplyProtection("/Authorize", requirements.IncomingSignatureParts, true);
            ApplyProtection("/Authorize", requirements.IncomingEncryptionParts, true);
            ApplyProtection("/StartTransaction", requirements.IncomingSignatureParts, true);
            ApplyProtection("/StartTransaction", requirements.IncomingEncryptionParts, true);
            ApplyProtection("/StopTransaction", requirements.IncomingSignatureParts, true);
            ApplyProtection("/StopTransaction", requirements.IncomingEncryptionParts, true);
            ApplyProtection("/Heartbeat", requirements.IncomingSignatureParts, true);
            ApplyProtection("/Heartbeat", requirements.IncomingEncryptionParts, true);
            ApplyProtection("/MeterValues", requirements.IncomingSignatureParts, true);
            ApplyProtection("/MeterValues", requirements.IncomingEncryptionParts, true);
            ApplyProtection("/BootNotification", requirements.IncomingSignatureParts, true);
            ApplyProtection("/BootNotification", requirements.IncomingEncryptionParts, true);
            ApplyProtection("/StatusNotification", requirements.IncomingSignatureParts, true);
            ApplyProtection("/StatusNotification", requirements.IncomingEncryptionParts, true);
            ApplyProtection("/FirmwareStatusNotification", requirements.IncomingSignatureParts, true);
            ApplyProtection("/FirmwareStatusNotification", requirements.IncomingEncryptionParts, true);
            ApplyProtection("/DiagnosticsStatusNotification", requirements.IncomingSignatureParts, true);
            ApplyProtection("/DiagnosticsStatusNotification", requirements.IncomingEncryptionParts, true);
            ApplyProtection("/DataTransfer", requirements.IncomingSignatureParts, true);
            ApplyProtection("/DataTransfer", requirements.IncomingEncryptionParts, true);
            if((object.ReferenceEquals(binding.MessageVersion.Addressing, AddressingVersion.None))) {
                ApplyProtection("*", requirements.OutgoingSignatureParts, true);
                ApplyProtection("*", requirements.OutgoingEncryptionParts, true);
            } else {
                ApplyProtection("/AuthorizeResponse", requirements.OutgoingSignatureParts, true);
                ApplyProtection("/AuthorizeResponse", requirements.OutgoingEncryptionParts, true);
                ApplyProtection("/StartTransactionResponse", requirements.OutgoingSignatureParts, true);
                ApplyProtection("/StartTransactionResponse", requirements.OutgoingEncryptionParts, true);
                ApplyProtection("/StopTransactionResponse", requirements.OutgoingSignatureParts, true);
                ApplyProtection("/StopTransactionResponse", requirements.OutgoingEncryptionParts, true);
                ApplyProtection("/HeartbeatResponse", requirements.OutgoingSignatureParts, true);
                ApplyProtection("/HeartbeatResponse", requirements.OutgoingEncryptionParts, true);
                ApplyProtection("/MeterValuesResponse", requirements.OutgoingSignatureParts, true);
                ApplyProtection("/MeterValuesResponse", requirements.OutgoingEncryptionParts, true);
                ApplyProtection("/BootNotificationResponse", requirements.OutgoingSignatureParts, true);
                ApplyProtection("/BootNotificationResponse", requirements.OutgoingEncryptionParts, true);
                ApplyProtection("/StatusNotificationResponse", requirements.OutgoingSignatureParts, true);
                ApplyProtection("/StatusNotificationResponse", requirements.OutgoingEncryptionParts, true);
                ApplyProtection("/FirmwareStatusNotificationResponse", requirements.OutgoingSignatureParts, true);
                ApplyProtection("/FirmwareStatusNotificationResponse", requirements.OutgoingEncryptionParts, true);
                ApplyProtection("/DiagnosticsStatusNotificationResponse", requirements.OutgoingSignatureParts, true);
                ApplyProtection("/DiagnosticsStatusNotificationResponse", requirements.OutgoingEncryptionParts, true);
                ApplyProtection("/DataTransferResponse", requirements.OutgoingSignatureParts, true);
                ApplyProtection("/DataTransferResponse", requirements.OutgoingEncryptionParts, true);
            }

            this.Parameters.Add(requirements);
        }
    }
}

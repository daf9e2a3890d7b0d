/*
 * Wraps calls to a SOAP monitoring web service and defines the XML-serialized types those calls
 * send and receive. Each remote operation has three methods. A blocking method calls Invoke, and a
 * Begin/End pair calls BeginInvoke and EndInvoke. All three use the same operation name and
 * argument order, so they produce one message format, defined by the blocking method's attributes.
 * Arguments are packed into an object array in declared order. The reply comes back as an object
 * array whose first item is cast to the return type.
 */
namespace Zenvibex.ObraNia.HomeChargingStation.Common.MonitoringWS {
    using System.Diagnostics;
    using System.Xml.Serialization;
    using System;
    using System.Web.Services.Protocols;
    /// <summary>
    /// The XmlInclude entries let the serializer built for this proxy recognise Sms and
    /// OperationRequest, and through their own XmlInclude lists their subclasses too.
    /// DebuggerStepThrough makes the debugger step over these members. The designer category keeps
    /// the class in code view.
    /// </summary>
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Web.Services.WebServiceBindingAttribute(Name="ServiceSoap", Namespace="http://zenvibex.obrania.monitoring/ws")]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(Sms))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(OperationRequest))]
    public class Service : System.Web.Services.Protocols.SoapHttpClientProtocol {
        /// <summary>
        /// Points every call at a fixed endpoint. Callers can assign Url after construction and
        /// before a call to reach another host, because each call reads the current Url.
        /// </summary>
        public Service() {
            this.Url = "http://monitoring.example/monitoringws/service.asmx";
        }

        /// <summary>
        /// The attribute fixes the SOAPAction header, document/literal encoding and wrapped style,
        /// so the three arguments travel as child elements of one GetRfidAuthentication element in
        /// the service namespace. The return attribute names the reply element UserAuthOnResponse
        /// and lets a nil reply map to null.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://zenvibex.obrania.monitoring/ws/GetRfidAuthentication", RequestNamespace="http://zenvibex.obrania.monitoring/ws", ResponseNamespace="http://zenvibex.obrania.monitoring/ws", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        [return: System.Xml.Serialization.XmlElementAttribute("UserAuthOnResponse", IsNullable=true)]
        public UserAuthOnResponse GetRfidAuthentication(string identificationType, string identificationCode, System.DateTime timeStamp) {
            // Invoke finds this method's serialization metadata by the name string, so the string
            // must stay equal to the method name. Renaming one without the other breaks this call
            // and its Begin variant. The array order must match the parameter order.
            object[] results = this.Invoke("GetRfidAuthentication", new object[] {
                        identificationType,
                        identificationCode,
                        timeStamp});
            // A nil reply gives null here, because casting null to a class type succeeds. Check
            // for null before reading Error or UserId.
            return ((UserAuthOnResponse)(results[0]));
        }

        /// <summary>
        /// Starts the same operation without blocking. The message format still comes from
        /// GetRfidAuthentication's attributes, because BeginInvoke looks them up by the same name
        /// string. callback runs when the reply arrives, and asyncState is handed back through the
        /// returned IAsyncResult.
        /// </summary>
        public System.IAsyncResult BeginGetRfidAuthentication(string identificationType, string identificationCode, System.DateTime timeStamp, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("GetRfidAuthentication", new object[] {
                        identificationType,
                        identificationCode,
                        timeStamp}, callback, asyncState);
        }

        /// <summary>
        /// Must receive the IAsyncResult returned by BeginGetRfidAuthentication. EndInvoke waits if
        /// the call has not finished and throws any error the call hit, such as a SOAP fault.
        /// </summary>
        public UserAuthOnResponse EndGetRfidAuthentication(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((UserAuthOnResponse)(results[0]));
        }

        /// <summary>
        /// Same as GetRfidAuthentication, with the station and socket codes added as two more
        /// elements after timeStamp. The reply is decoded into the same UserAuthOnResponse type.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://zenvibex.obrania.monitoring/ws/GetRfidAuthenticationV2", RequestNamespace="http://zenvibex.obrania.monitoring/ws", ResponseNamespace="http://zenvibex.obrania.monitoring/ws", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        [return: System.Xml.Serialization.XmlElementAttribute("UserAuthOnResponse", IsNullable=true)]
        public UserAuthOnResponse GetRfidAuthenticationV2(string identificationType, string identificationCode, System.DateTime timeStamp, string chStatCode, string chSocCode) {
            object[] results = this.Invoke("GetRfidAuthenticationV2", new object[] {
                        identificationType,
                        identificationCode,
                        timeStamp,
                        chStatCode,
                        chSocCode});
            return ((UserAuthOnResponse)(results[0]));
        }

        /// <summary>
        /// The argument order here must stay identical to GetRfidAuthenticationV2's parameter list,
        /// because array positions, not names, bind each value to its element.
        /// </summary>
        public System.IAsyncResult BeginGetRfidAuthenticationV2(string identificationType, string identificationCode, System.DateTime timeStamp, string chStatCode, string chSocCode, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("GetRfidAuthenticationV2", new object[] {
                        identificationType,
                        identificationCode,
                        timeStamp,
                        chStatCode,
                        chSocCode}, callback, asyncState);
        }

        public UserAuthOnResponse EndGetRfidAuthenticationV2(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((UserAuthOnResponse)(results[0]));
        }

        /// <summary>
        /// Sends the same five values as V2 under its own SOAPAction and wrapper element, so on the
        /// wire the two calls differ only in operation name.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://zenvibex.obrania.monitoring/ws/GetRfidAuthenticationV3", RequestNamespace="http://zenvibex.obrania.monitoring/ws", ResponseNamespace="http://zenvibex.obrania.monitoring/ws", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        [return: System.Xml.Serialization.XmlElementAttribute("UserAuthOnResponse", IsNullable=true)]
        public UserAuthOnResponse GetRfidAuthenticationV3(string identificationType, string identificationCode, System.DateTime timeStamp, string chStatCode, string chSocCode) {
            object[] results = this.Invoke("GetRfidAuthenticationV3", new object[] {
                        identificationType,
                        identificationCode,
                        timeStamp,
                        chStatCode,
                        chSocCode});
            return ((UserAuthOnResponse)(results[0]));
        }

        /// <summary>
        /// Uses the V3 name string, so it is serialized with GetRfidAuthenticationV3's attributes,
        /// not V2's.
        /// </summary>
        public System.IAsyncResult BeginGetRfidAuthenticationV3(string identificationType, string identificationCode, System.DateTime timeStamp, string chStatCode, string chSocCode, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("GetRfidAuthenticationV3", new object[] {
                        identificationType,
                        identificationCode,
                        timeStamp,
                        chStatCode,
                        chSocCode}, callback, asyncState);
        }

        public UserAuthOnResponse EndGetRfidAuthenticationV3(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((UserAuthOnResponse)(results[0]));
        }
        
        /// <summary>
        /// Sends one status object as the single wrapped element named status. There is no return
        /// attribute, so the reply element keeps the default name formed from the method name plus
        /// Result.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://zenvibex.obrania.monitoring/ws/StoreChStatStatus", RequestNamespace="http://zenvibex.obrania.monitoring/ws", ResponseNamespace="http://zenvibex.obrania.monitoring/ws", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public ChStatStatusResponse StoreChStatStatus(ChStatStatus status) {
            object[] results = this.Invoke("StoreChStatStatus", new object[] {
                        status});
            // The result can carry a synchronisation timestamp and a list of reservations, both
            // described by ChStatStatusResponse below.
            return ((ChStatStatusResponse)(results[0]));
        }
        
        /// <summary>
        /// Places status in a one-item argument array, as the blocking call does; a null status
        /// still counts as the single argument.
        /// </summary>
        public System.IAsyncResult BeginStoreChStatStatus(ChStatStatus status, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("StoreChStatStatus", new object[] {
                        status}, callback, asyncState);
        }
        
        public ChStatStatusResponse EndStoreChStatStatus(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((ChStatStatusResponse)(results[0]));
        }
        
        /// <summary>
        /// Takes no arguments, so an empty array is passed. The reply has the same
        /// ChStatStatusResponse shape as StoreChStatStatus.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://zenvibex.obrania.monitoring/ws/StoreChStatStatus_Test", RequestNamespace="http://zenvibex.obrania.monitoring/ws", ResponseNamespace="http://zenvibex.obrania.monitoring/ws", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public ChStatStatusResponse StoreChStatStatus_Test() {
            object[] results = this.Invoke("StoreChStatStatus_Test", new object[0]);
            return ((ChStatStatusResponse)(results[0]));
        }
        
        public System.IAsyncResult BeginStoreChStatStatus_Test(System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("StoreChStatStatus_Test", new object[0], callback, asyncState);
        }
        
        public ChStatStatusResponse EndStoreChStatStatus_Test(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((ChStatStatusResponse)(results[0]));
        }
        
        /// <summary>
        /// The whole events array is one argument, sent as a single events element whose children
        /// are the ChStatEvent items.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://zenvibex.obrania.monitoring/ws/StoreChStatEvents", RequestNamespace="http://zenvibex.obrania.monitoring/ws", ResponseNamespace="http://zenvibex.obrania.monitoring/ws", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public ChStatEventsResponse StoreChStatEvents(ChStatEvent[] events) {
            // events sits inside a one-item array on purpose. Passing the ChStatEvent[] itself
            // would be accepted as object[] through array covariance, and each event would then be
            // read as a separate parameter.
            object[] results = this.Invoke("StoreChStatEvents", new object[] {
                        events});
            return ((ChStatEventsResponse)(results[0]));
        }

        /// <summary>
        /// Builds the same one-item argument array as StoreChStatEvents, for the same covariance
        /// reason, before starting the call.
        /// </summary>
        public System.IAsyncResult BeginStoreChStatEvents(ChStatEvent[] events, System.AsyncCallback callback, object asyncState) {
            object[] parameters = new object[] { events };
            var result = BeginInvoke("StoreChStatEvents", parameters, callback, asyncState);
            return result;
        }

        /// <summary>
        /// The returned Error is a long that is never null, so it reads 0 when the reply carries no
        /// value.
        /// </summary>
        public ChStatEventsResponse EndStoreChStatEvents(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((ChStatEventsResponse)(results[0]));
        }
        
        /// <summary>
        /// chargingId and reservationId are marked IsNullable, so a null goes out as an explicit
        /// nil element instead of being left out. meterValue and chargingEnded are value types and
        /// are always sent. The reply element is named UserChargEndResponse and may be nil, which
        /// gives null.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://zenvibex.obrania.monitoring/ws/AfterFinishedCharging", RequestNamespace="http://zenvibex.obrania.monitoring/ws", ResponseNamespace="http://zenvibex.obrania.monitoring/ws", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        [return: System.Xml.Serialization.XmlElementAttribute("UserChargEndResponse", IsNullable=true)]
        public UserChargEndResponse AfterFinishedCharging(string chargingSpotCode, string socketNumber, [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)] System.Nullable<int> chargingId, float meterValue, System.DateTime chargingEnded, [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)] System.Nullable<long> reservationId) {
            object[] results = this.Invoke("AfterFinishedCharging", new object[] {
                        chargingSpotCode,
                        socketNumber,
                        chargingId,
                        meterValue,
                        chargingEnded,
                        reservationId});
            return ((UserChargEndResponse)(results[0]));
        }
        
        /// <summary>
        /// These parameters carry no XmlElement attributes, but nulls still go out as nil elements,
        /// because BeginInvoke reuses AfterFinishedCharging's metadata by name.
        /// </summary>
        public System.IAsyncResult BeginAfterFinishedCharging(string chargingSpotCode, string socketNumber, System.Nullable<int> chargingId, float meterValue, System.DateTime chargingEnded, System.Nullable<long> reservationId, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("AfterFinishedCharging", new object[] {
                        chargingSpotCode,
                        socketNumber,
                        chargingId,
                        meterValue,
                        chargingEnded,
                        reservationId}, callback, asyncState);
        }
        
        public UserChargEndResponse EndAfterFinishedCharging(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((UserChargEndResponse)(results[0]));
        }
        
        /// <summary>
        /// Every argument is a string, including the identifiers and the timestamp. Callers must
        /// format them as the service expects, because the proxy sends the text unchanged.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://zenvibex.obrania.monitoring/ws/StopCharging", RequestNamespace="http://zenvibex.obrania.monitoring/ws", ResponseNamespace="http://zenvibex.obrania.monitoring/ws", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public int StopCharging(string chargingStationCode, string socketNumber, string chargingId, string userId, string manipulationId, string timestamp) {
            object[] results = this.Invoke("StopCharging", new object[] {
                        chargingStationCode,
                        socketNumber,
                        chargingId,
                        userId,
                        manipulationId,
                        timestamp});
            // results[0] holds a boxed int and is unboxed here. The int result has no null form.
            return ((int)(results[0]));
        }
        
        /// <summary>
        /// Takes the same six strings in the same order as StopCharging; End returns the unboxed
        /// int.
        /// </summary>
        public System.IAsyncResult BeginStopCharging(string chargingStationCode, string socketNumber, string chargingId, string userId, string manipulationId, string timestamp, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("StopCharging", new object[] {
                        chargingStationCode,
                        socketNumber,
                        chargingId,
                        userId,
                        manipulationId,
                        timestamp}, callback, asyncState);
        }
        
        public int EndStopCharging(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((int)(results[0]));
        }
        
        /// <summary>
        /// Sends the station code and a timestamp already formatted as text. The integer result is
        /// unboxed from results[0].
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://zenvibex.obrania.monitoring/ws/TakeOutOfOperation", RequestNamespace="http://zenvibex.obrania.monitoring/ws", ResponseNamespace="http://zenvibex.obrania.monitoring/ws", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public int TakeOutOfOperation(string chargingStationCode, string timestamp) {
            object[] results = this.Invoke("TakeOutOfOperation", new object[] {
                        chargingStationCode,
                        timestamp});
            return ((int)(results[0]));
        }

        public System.IAsyncResult BeginTakeOutOfOperation(string chargingStationCode, string timestamp, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("TakeOutOfOperation", new object[] {
                        chargingStationCode,
                        timestamp}, callback, asyncState);
        }

        public int EndTakeOutOfOperation(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((int)(results[0]));
        }

        /// <summary>
        /// Sends the station code and timestamp as one PutInOperationRequest object instead of two
        /// strings. Its TStamp is then written by the serializer as an xs:dateTime, not formatted
        /// by the caller.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://zenvibex.obrania.monitoring/ws/PutInOperationObject", RequestNamespace="http://zenvibex.obrania.monitoring/ws", ResponseNamespace="http://zenvibex.obrania.monitoring/ws", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public int PutInOperationObject(PutInOperationRequest request) {
            object[] results = this.Invoke("PutInOperationObject", new object[] {
                        request});
            return ((int)(results[0]));
        }
        
        public System.IAsyncResult BeginPutInOperationObject(PutInOperationRequest request, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("PutInOperationObject", new object[] {
                        request}, callback, asyncState);
        }
        
        /// <summary>
        /// Unboxes the integer result exactly as PutInOperationObject does.
        /// </summary>
        public int EndPutInOperationObject(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((int)(results[0]));
        }
        
        /// <summary>
        /// String-based form of PutInOperationObject. The timestamp text is sent exactly as given.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://zenvibex.obrania.monitoring/ws/PutInOperation", RequestNamespace="http://zenvibex.obrania.monitoring/ws", ResponseNamespace="http://zenvibex.obrania.monitoring/ws", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public int PutInOperation(string chargingStationCode, string timestamp) {
            object[] results = this.Invoke("PutInOperation", new object[] {
                        chargingStationCode,
                        timestamp});
            return ((int)(results[0]));
        }
        
        public System.IAsyncResult BeginPutInOperation(string chargingStationCode, string timestamp, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("PutInOperation", new object[] {
                        chargingStationCode,
                        timestamp}, callback, asyncState);
        }
        
        public int EndPutInOperation(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((int)(results[0]));
        }
        
        /// <summary>
        /// Same argument layout as AfterFinishedCharging, with userIdentificationId in place of
        /// chargingId. userIdentificationId has the same int? type as
        /// UserAuthOnResponse.UserIdentificationId, and nil is sent explicitly for null.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://zenvibex.obrania.monitoring/ws/BeforeStartedCharging", RequestNamespace="http://zenvibex.obrania.monitoring/ws", ResponseNamespace="http://zenvibex.obrania.monitoring/ws", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        [return: System.Xml.Serialization.XmlElementAttribute("UserChargStartResponse", IsNullable=true)]
        public UserChargStartResponse BeforeStartedCharging(string chargingSpotCode, string socketNumber, [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)] System.Nullable<int> userIdentificationId, float meterValue, System.DateTime chargingStarted, [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)] System.Nullable<long> reservationId) {
            object[] results = this.Invoke("BeforeStartedCharging", new object[] {
                        chargingSpotCode,
                        socketNumber,
                        userIdentificationId,
                        meterValue,
                        chargingStarted,
                        reservationId});
            // The reply's ChargId is a plain int, the same type as the chargingId parameter of
            // AfterFinishedCharging once it is given a value.
            return ((UserChargStartResponse)(results[0]));
        }
        
        public System.IAsyncResult BeginBeforeStartedCharging(string chargingSpotCode, string socketNumber, System.Nullable<int> userIdentificationId, float meterValue, System.DateTime chargingStarted, System.Nullable<long> reservationId, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("BeforeStartedCharging", new object[] {
                        chargingSpotCode,
                        socketNumber,
                        userIdentificationId,
                        meterValue,
                        chargingStarted,
                        reservationId}, callback, asyncState);
        }
        
        /// <summary>
        /// Because the return element is nillable, the cast can yield null. Check for null before
        /// reading ChargId.
        /// </summary>
        public UserChargStartResponse EndBeforeStartedCharging(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((UserChargStartResponse)(results[0]));
        }
        
        /// <summary>
        /// Sends a UserSMSAuthentication object, which carries the four Sms fields. The reply is a
        /// UserSMSAuthenticationResponse with the same four fields.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://zenvibex.obrania.monitoring/ws/GetSmsAuthenticationObject", RequestNamespace="http://zenvibex.obrania.monitoring/ws", ResponseNamespace="http://zenvibex.obrania.monitoring/ws", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        [return: System.Xml.Serialization.XmlElementAttribute("UserSMSAuthenticationResponse", IsNullable=true)]
        public UserSMSAuthenticationResponse GetSmsAuthenticationObject(UserSMSAuthentication auth) {
            object[] results = this.Invoke("GetSmsAuthenticationObject", new object[] {
                        auth});
            return ((UserSMSAuthenticationResponse)(results[0]));
        }
        
        public System.IAsyncResult BeginGetSmsAuthenticationObject(UserSMSAuthentication auth, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("GetSmsAuthenticationObject", new object[] {
                        auth}, callback, asyncState);
        }
        
        public UserSMSAuthenticationResponse EndGetSmsAuthenticationObject(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((UserSMSAuthenticationResponse)(results[0]));
        }
        
        /// <summary>
        /// Sends the same data as GetSmsAuthenticationObject as four separate typed elements. smsId
        /// and timeStamp are not nullable here, so both are always sent, unlike the nullable Sms
        /// properties.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://zenvibex.obrania.monitoring/ws/GetSmsAuthenticationParams", RequestNamespace="http://zenvibex.obrania.monitoring/ws", ResponseNamespace="http://zenvibex.obrania.monitoring/ws", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        [return: System.Xml.Serialization.XmlElementAttribute("UserSMSAuthenticationResponse", IsNullable=true)]
        public UserSMSAuthenticationResponse GetSmsAuthenticationParams(long smsId, string gsmNumber, string content, System.DateTime timeStamp) {
            object[] results = this.Invoke("GetSmsAuthenticationParams", new object[] {
                        smsId,
                        gsmNumber,
                        content,
                        timeStamp});
            return ((UserSMSAuthenticationResponse)(results[0]));
        }
        
        public System.IAsyncResult BeginGetSmsAuthenticationParams(long smsId, string gsmNumber, string content, System.DateTime timeStamp, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("GetSmsAuthenticationParams", new object[] {
                        smsId,
                        gsmNumber,
                        content,
                        timeStamp}, callback, asyncState);
        }
        
        public UserSMSAuthenticationResponse EndGetSmsAuthenticationParams(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((UserSMSAuthenticationResponse)(results[0]));
        }

        /// <summary>
        /// All four values are strings, so the id and timestamp go out as whatever text the caller
        /// supplies, with no number or date formatting by the serializer.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://zenvibex.obrania.monitoring/ws/GetSmsAuthenticationParams2", RequestNamespace="http://zenvibex.obrania.monitoring/ws", ResponseNamespace="http://zenvibex.obrania.monitoring/ws", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        [return: System.Xml.Serialization.XmlElementAttribute("UserSMSAuthenticationResponse", IsNullable=true)]
        public UserSMSAuthenticationResponse GetSmsAuthenticationParams2(string smsId, string gsmNumber, string content, string timeStamp) {
            object[] results = this.Invoke("GetSmsAuthenticationParams2", new object[] {
                        smsId,
                        gsmNumber,
                        content,
                        timeStamp});
            return ((UserSMSAuthenticationResponse)(results[0]));
        }

        public System.IAsyncResult BeginGetSmsAuthenticationParams2(string smsId, string gsmNumber, string content, string timeStamp, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("GetSmsAuthenticationParams2", new object[] {
                        smsId,
                        gsmNumber,
                        content,
                        timeStamp}, callback, asyncState);
        }

        public UserSMSAuthenticationResponse EndGetSmsAuthenticationParams2(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((UserSMSAuthenticationResponse)(results[0]));
        }
        
        /// <summary>
        /// Takes nothing and returns nothing. The call still blocks until the service answers, and
        /// a SOAP fault surfaces as an exception from Invoke.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://zenvibex.obrania.monitoring/ws/BillingTransfersRetry", RequestNamespace="http://zenvibex.obrania.monitoring/ws", ResponseNamespace="http://zenvibex.obrania.monitoring/ws", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public void BillingTransfersRetry() {
            this.Invoke("BillingTransfersRetry", new object[0]);
        }
        
        public System.IAsyncResult BeginBillingTransfersRetry(System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("BillingTransfersRetry", new object[0], callback, asyncState);
        }
        
        /// <summary>
        /// Discards the reply array but still needs the matching IAsyncResult, and throws any
        /// failure of the call.
        /// </summary>
        public void EndBillingTransfersRetry(System.IAsyncResult asyncResult) {
            this.EndInvoke(asyncResult);
        }
    }
    
    /// <summary>
    /// Reply of the three RFID authentication calls. Error, UserId and UserIdentificationId are
    /// nullable and nillable, so an xsi:nil element reads back as null. The string members are null
    /// when their element is absent.
    /// </summary>
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://zenvibex.obrania.monitoring/ws")]
    public class UserAuthOnResponse{
        
        /// <summary>Error codes, as in UserAuthOnResponseErrorEnum.</summary>
        public const int NO_ERROR = 0;
        /// <summary>
        /// Compare it with Error only after checking HasValue, because Error is null when the
        /// service sends a nil element.
        /// </summary>
        public const int ERROR_UNKNOWN_USER = 1;
        public const int USER_IDENTIFICATION_BLANK = 0;
        
        private System.Nullable<int> errorField;
        
        private System.Nullable<int> userIdField;
        
        private System.Nullable<int> userIdentificationIdField;
        
        private string nameField;
        
        private string surNameField;
        
        private string supplierNameField;
        
        private string uICultureField;
        
        /// <summary>
        /// Holds a code such as NO_ERROR or ERROR_UNKNOWN_USER. Null means the service sent no
        /// value, which is distinct from 0.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)]
        public System.Nullable<int> Error {
            get {
                return this.errorField;
            }
            set {
                this.errorField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)]
        public System.Nullable<int> UserId {
            get {
                return this.userIdField;
            }
            set {
                this.userIdField = value;
            }
        }
        
        /// <summary>
        /// Has the same int? type as BeforeStartedCharging's userIdentificationId parameter, so it
        /// can be passed there without conversion.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)]
        public System.Nullable<int> UserIdentificationId {
            get {
                return this.userIdentificationIdField;
            }
            set {
                this.userIdentificationIdField = value;
            }
        }
        
        public string Name {
            get {
                return this.nameField;
            }
            set {
                this.nameField = value;
            }
        }
        
        public string SurName {
            get {
                return this.surNameField;
            }
            set {
                this.surNameField = value;
            }
        }
        
        public string SupplierName {
            get {
                return this.supplierNameField;
            }
            set {
                this.supplierNameField = value;
            }
        }
        
        public string UICulture {
            get {
                return this.uICultureField;
            }
            set {
                this.uICultureField = value;
            }
        }
    }
    
    /// <summary>
    /// Base for both SMS message types. The XmlInclude list lets the serializer read or write
    /// either subclass where an Sms is declared. SmsId and TimeStamp are nillable, so null is
    /// written as nil rather than dropped, while null strings are left out.
    /// </summary>
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://zenvibex.obrania.monitoring/ws")]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(UserSMSAuthenticationResponse))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(UserSMSAuthentication))]
    public class Sms {
        
        private System.Nullable<long> smsIdField;
        
        private string gsmNumberField;
        
        private string contentField;
        
        private System.Nullable<System.DateTime> timeStampField;
        
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)]
        public System.Nullable<long> SmsId {
            get {
                return this.smsIdField;
            }
            set {
                this.smsIdField = value;
            }
        }
        
        public string GsmNumber {
            get {
                return this.gsmNumberField;
            }
            set {
                this.gsmNumberField = value;
            }
        }
        
        public string Content {
            get {
                return this.contentField;
            }
            set {
                this.contentField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)]
        public System.Nullable<System.DateTime> TimeStamp {
            get {
                return this.timeStampField;
            }
            set {
                this.timeStampField = value;
            }
        }
    }
    
    /// <summary>
    /// Adds no members. It is the distinct XML type in which the SMS authentication calls return
    /// their reply.
    /// </summary>
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://zenvibex.obrania.monitoring/ws")]
    public class UserSMSAuthenticationResponse : Sms {
    }
    
    /// <summary>
    /// Adds no members. It is the distinct XML type that GetSmsAuthenticationObject declares as its
    /// argument.
    /// </summary>
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://zenvibex.obrania.monitoring/ws")]
    public class UserSMSAuthentication : Sms {
    }
    
    /// <summary>
    /// ChargId is a non-nullable int, so a reply without that element leaves it at 0.
    /// </summary>
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://zenvibex.obrania.monitoring/ws")]
    public class UserChargStartResponse {
        
        private int chargIdField;
        
        public int ChargId {
            get {
                return this.chargIdField;
            }
            set {
                this.chargIdField = value;
            }
        }
    }
    
    /// <summary>
    /// TStamp is a non-nullable DateTime and is always written; if never set, it goes out as
    /// DateTime.MinValue. ChStatCode is left out of the XML when null.
    /// </summary>
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://zenvibex.obrania.monitoring/ws")]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(PutInOperationRequest))]
    public class OperationRequest {
        
        private string chStatCodeField;
        
        private System.DateTime tStampField;
        
        public string ChStatCode {
            get {
                return this.chStatCodeField;
            }
            set {
                this.chStatCodeField = value;
            }
        }
        
        public System.DateTime TStamp {
            get {
                return this.tStampField;
            }
            set {
                this.tStampField = value;
            }
        }
    }
    
    /// <summary>
    /// Adds no members; it inherits ChStatCode and TStamp. The XmlInclude on OperationRequest
    /// registers it with the serializer.
    /// </summary>
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://zenvibex.obrania.monitoring/ws")]
    public class PutInOperationRequest : OperationRequest {
    }

    /// <summary>
    /// Reply of AfterFinishedCharging. Its only member is a nullable error code, which is null when
    /// the service returns nil.
    /// </summary>
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://zenvibex.obrania.monitoring/ws")]
    public class UserChargEndResponse {
        
        private System.Nullable<int> errorField;
        
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)]
        public System.Nullable<int> Error {
            get {
                return this.errorField;
            }
            set {
                this.errorField = value;
            }
        }
    }
    
    /// <summary>
    /// Error here is a non-nullable long, unlike the int? codes in the other replies, so an absent
    /// element reads as 0.
    /// </summary>
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://zenvibex.obrania.monitoring/ws")]
    public class ChStatEventsResponse {
        
        private long errorField;
        
        public long Error {
            get {
                return this.errorField;
            }
            set {
                this.errorField = value;
            }
        }
    }
    
    /// <summary>
    /// One item of the array sent by StoreChStatEvents. EventType and TStamp are nillable value
    /// types written as nil when null. The three string members are dropped from the XML when null.
    /// </summary>
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://zenvibex.obrania.monitoring/ws")]
    public class ChStatEvent {
        
        private string chStatCodeField;
        
        private string chSocCodeField;
        
        private System.Nullable<int> eventTypeField;
        
        private string eventValueField;
        
        private System.Nullable<System.DateTime> tStampField;
        
        public string ChStatCode {
            get {
                return this.chStatCodeField;
            }
            set {
                this.chStatCodeField = value;
            }
        }
        
        public string ChSocCode {
            get {
                return this.chSocCodeField;
            }
            set {
                this.chSocCodeField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)]
        public System.Nullable<int> EventType {
            get {
                return this.eventTypeField;
            }
            set {
                this.eventTypeField = value;
            }
        }
        
        public string EventValue {
            get {
                return this.eventValueField;
            }
            set {
                this.eventValueField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)]
        public System.Nullable<System.DateTime> TStamp {
            get {
                return this.tStampField;
            }
            set {
                this.tStampField = value;
            }
        }
    }
    
    /// <summary>
    /// One reservation returned in ChStatStatusResponse.Reserv. Every value-type member is nullable
    /// and nillable, so missing values read as null, and SocketCode is null when its element is
    /// absent. From and To are stored as sent, with no check that From precedes To.
    /// </summary>
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://zenvibex.obrania.monitoring/ws")]
    public class Reservation {
        
        private System.Nullable<long> reservIdField;
        
        private string socketCodeField;
        
        private System.Nullable<long> userIdField;
        
        private System.Nullable<System.DateTime> fromField;
        
        private System.Nullable<System.DateTime> toField;
        
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)]
        public System.Nullable<long> ReservId {
            get {
                return this.reservIdField;
            }
            set {
                this.reservIdField = value;
            }
        }
        
        public string SocketCode {
            get {
                return this.socketCodeField;
            }
            set {
                this.socketCodeField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)]
        public System.Nullable<long> UserId {
            get {
                return this.userIdField;
            }
            set {
                this.userIdField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)]
        public System.Nullable<System.DateTime> From {
            get {
                return this.fromField;
            }
            set {
                this.fromField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)]
        public System.Nullable<System.DateTime> To {
            get {
                return this.toField;
            }
            set {
                this.toField = value;
            }
        }
    }
    
    /// <summary>
    /// Reply of StoreChStatStatus and StoreChStatStatus_Test. TstampSynch is null when the service
    /// sends a nil element.
    /// </summary>
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://zenvibex.obrania.monitoring/ws")]
    public class ChStatStatusResponse {
        
        private System.Nullable<System.DateTime> tstampSynchField;
        
        private Reservation[] reservField;
        
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)]
        public System.Nullable<System.DateTime> TstampSynch {
            get {
                return this.tstampSynchField;
            }
            set {
                this.tstampSynchField = value;
            }
        }
        
        /// <summary>
        /// XmlElement on the array makes each reservation a repeated Reserv element directly under
        /// the reply, with no wrapping array element. Changing the element name here would stop
        /// replies from being read into this array.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute("Reserv")]
        public Reservation[] Reserv {
            get {
                return this.reservField;
            }
            set {
                this.reservField = value;
            }
        }
    }
}

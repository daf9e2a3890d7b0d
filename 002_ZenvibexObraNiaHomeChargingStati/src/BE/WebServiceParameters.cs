/*
 * Defines the parameter objects that station code fills before a web-service call and reads back
 * afterwards. WebServiceParameters holds the shared bookkeeping: a debug label, send and
 * connection flags, a timeout, the protocol and a creation timestamp. Each derived class sets its
 * own label and protocol in its constructor, adds its input fields and keeps the reply in a Result
 * field or Result_ fields. The request and response classes beside them are plain property bags.
 * OneWayStatusUpdateResponse.FillWithValues turns a raw StatusUpdateResponse into local types,
 * parsing ISO 8601 strings and dropping schedules that are null or have an unparsable start.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zenvibex.ObraNia.HomeChargingStation.Common.MonitoringWS;
using Zenvibex.ObraNia.HomeChargingStation.Ocpp;
using Zenvibex.ObraNia.HomeChargingStation.Ocpp.CentralSystemService1_5Client;
using System.Xml.Serialization;
using Zenvibex.ObraNia.ChargingStation.Common.Dal;

namespace Zenvibex.ObraNia.HomeChargingStation.Common.BE
{
    /// <summary>
    /// XmlSerializer only recognizes derived types declared through XmlInclude when they are
    /// handled as the base type, so a new parameters subclass serialized as WebServiceParameters
    /// needs its own entry here.
    /// </summary>
    [XmlInclude(typeof(OCPP1_5_HeartbeatParameters))]
    [XmlInclude(typeof(OCPP1_5_StartTransactionParameters))]
    [XmlInclude(typeof(OCPP1_5_StopTransactionParameters))]
    [XmlInclude(typeof(OCPP1_5_AuthorizeParameters))]
    [XmlInclude(typeof(OneWayStoreEventsRequestParameters))]
    [XmlInclude(typeof(GetStartChargingDataParameters))]
    [XmlInclude(typeof(SendStationStatusParameters))]
    [XmlInclude(typeof(AuthenticateUserParameters))]
    [XmlInclude(typeof(AfterFinishedChargingParameters))]
    [XmlInclude(typeof(OCPP1_5_BootNotificationParameters))]
    [XmlInclude(typeof(OCPP1_5_MeterValues))]
    [XmlInclude(typeof(OneWayConfigurationRequestParameters))]
    [XmlInclude(typeof(OneWayAuthenticateRequestParameters))]
    [XmlInclude(typeof(OneWayStatusUpdateRequestParameters))]

    public class WebServiceParameters
    {
        public string ActionNameForDebug = "N/A"; // what the request actually is
        public string ActionParametersForDebug = ""; // what parameters were used in the request
        /// <summary>
        /// Joins name and parameters for log output; with the defaults it yields "N/A()", and with
        /// name "X" and parameters "a=1" it yields "X(a=1)".
        /// </summary>
        public string ActionDetailsForDebug
        {
            get { return ActionNameForDebug + "(" + ActionParametersForDebug + ")"; }
        }

        /// <summary>
        /// Per-call state, starting as a first send with no successful connection yet.
        /// </summary>
        public bool IsFirstSend = true;
        public bool WasConnectionSuccessful = false;
        /// <summary>
        /// Timeout in seconds; no derived constructor in this file changes it, so each keeps 60
        /// unless the caller sets it.
        /// </summary>
        public int CommunicationTimeoutSeconds = 60;
        /// <summary>
        /// Default protocol; the OneWay subclasses replace it with their own enum member and the
        /// boot notification class with OCPP1_5.
        /// </summary>
        public CentralSystemCommProtocolEnum CommunicationProtocol = CentralSystemCommProtocolEnum.Zenvibex1_0;

        /// <summary>
        /// Set once in the constructor, so it records when the parameters object was created, not
        /// when it is sent; an object reused for a later send keeps the first time.
        /// </summary>
        public DateTime TimeStamp;

        public WebServiceParameters()
        {
            TimeStamp = Utils.GetTimeStamp();
        }
    }
    /// <summary>
    /// Body for the one-way configuration call, carrying only ChStatId.
    /// </summary>
    public class OneWayConfigurationRequest
    {
        private string _ChStatId;
        public string ChStatId
        {
            get { return _ChStatId; }
            set { _ChStatId = value; }
        }
    }

    /// <summary>
    /// Like the status-update parameters, and unlike the authenticate and store-events ones, this
    /// constructor leaves Request null, so a caller has to assign one before setting its fields.
    /// </summary>
    public class OneWayConfigurationRequestParameters : WebServiceParameters
    {
        /// <summary>
        /// Key and value pairs from the reply; null until a result is stored.
        /// </summary>
        public List<ConfigurationResponse> Result;
        private OneWayConfigurationRequest _Request;
        public OneWayConfigurationRequest Request
        {
            get { return _Request; }
            set { _Request = value; }
        }

        public OneWayConfigurationRequestParameters()
        {
            ActionNameForDebug = "OneWay.GetConfiguration web request";
            CommunicationProtocol = CentralSystemCommProtocolEnum.ZenvibexOneWay1_0;
        }

    }
    /// <summary>
    /// One configuration entry as a pair of strings.
    /// </summary>
    public class ConfigurationResponse
    {
        private string _Key;
        private string _Value;

        public string Key
        {
            get { return _Key; }
            set { _Key = value; }
        }
        public string Value
        {
            get { return _Value; }
            set { _Value = value; }
        }
    }



    /// <summary>
    /// TStamp is a string here, unlike the DateTime TStamp of TakeOutOfOperationRequest, so whoever
    /// fills it chooses the time format.
    /// </summary>
    public class OneWayAuthenticateRequest
    {
        private string _ChStatId;
        private string _IdentificationType;
        private string _IdentificationCode;
        private string _TStamp;

        public string ChStatId
        {
            get { return _ChStatId; }
            set { _ChStatId = value; }
        }
        public string IdentificationType
        {
            get { return _IdentificationType; }
            set { _IdentificationType = value; }
        }
        public string IdentificationCode
        {
            get { return _IdentificationCode; }
            set { _IdentificationCode = value; }
        }

        public string TStamp
        {
            get { return _TStamp; }
            set { _TStamp = value; }
        }
    }

    /// <summary>
    /// Result holds the reply; Request is created by the constructor.
    /// </summary>
    public class OneWayAuthenticateRequestParameters : WebServiceParameters
    {
        public AuthenticateResponse Result;
        private OneWayAuthenticateRequest _Request;
        public OneWayAuthenticateRequest Request
        {
            get { return _Request; }
            set { _Request = value; }
        }

        public OneWayAuthenticateRequestParameters()
        {
            ActionNameForDebug = "OneWay.Authenticate web request";
            CommunicationProtocol = CentralSystemCommProtocolEnum.ZenvibexOneWay1_0;
            // Created up front so callers can set IdentificationType, IdentificationCode and the
            // other fields directly without a null check.
            Request = new OneWayAuthenticateRequest();
        }

    }
    /// <summary>
    /// userId and identificationId are nullable, so a reply that omits them leaves null rather than
    /// 0, while Error and cfgUpdate fall back to 0 and false.
    /// </summary>
    public class AuthenticateResponse
    {
        private int _Error;

        private int? _userId;
        private int? _identificationId;
        private string _uiCulture;
        private bool _cfgUpdate;

        public int Error
        {
            get { return _Error; }
            set { _Error = value; }
        }
        public int? userId
        {
            get { return _userId; }
            set { _userId = value; }
        }
        public int? identificationId
        {
            get { return _identificationId; }
            set { _identificationId = value; }
        }
        public string uiCulture
        {
            get { return _uiCulture; }
            set { _uiCulture = value; }
        }
        public bool cfgUpdate
        {
            get { return _cfgUpdate; }
            set { _cfgUpdate = value; }
        }
    }



    /// <summary>
    /// userId, identificationId and chargingMode are plain ints, so any left unset are sent as 0
    /// rather than omitted.
    /// </summary>
    public class OneWayStatusUpdateRequest
    {
        private string _chStatId;
        private string _chSocCode;
        private string _status;
        private int _userId;
        private int _identificationId;
        private int _chargingMode;

        public string chStatId
        {
            get { return _chStatId; }
            set { _chStatId = value; }
        }
        public string chSocCode
        {
            get { return _chSocCode; }
            set { _chSocCode = value; }
        }
        public string status
        {
            get { return _status; }
            set { _status = value; }
        }
        public int userId
        {
            get { return _userId; }
            set { _userId = value; }
        }
        public int identificationId
        {
            get { return _identificationId; }
            set { _identificationId = value; }
        }
        public int chargingMode
        {
            get { return _chargingMode; }
            set { _chargingMode = value; }
        }
    }


    /// <summary>
    /// Result holds the raw reply, which OneWayStatusUpdateResponse.FillWithValues converts into
    /// local types.
    /// </summary>
    public class OneWayStatusUpdateRequestParameters : WebServiceParameters
    {
        public StatusUpdateResponse Result;
        private OneWayStatusUpdateRequest _Request;
        public OneWayStatusUpdateRequest Request
        {
            get { return _Request; }
            set { _Request = value; }
        }

        public OneWayStatusUpdateRequestParameters()
        {
            ActionNameForDebug = "OneWay.StatusUpdate web request";
            CommunicationProtocol = CentralSystemCommProtocolEnum.ZenvibexOneWay1_0;
        }

    }
    /// <summary>
    /// Local form of a status update reply with schedules and times already parsed, built from a
    /// StatusUpdateResponse through FillWithValues.
    /// </summary>
    public class OneWayStatusUpdateResponse
    {
        private DsmSchedule[] _Schedules;
        private string _NewSwURL;
        private DateTime? _TimeSync;
        private int? _ChargingMode;
        private DeleteSchedule _DeleteSchedule;

        public DsmSchedule[] Schedules
        {
            get { return _Schedules; }
            set { _Schedules = value; }
        }
        public string NewSwURL
        {
            get { return _NewSwURL; }
            set { _NewSwURL = value; }
        }
        public DateTime? TimeSync
        {
            get { return _TimeSync; }
            set { _TimeSync = value; }
        }
        public int? ChargingMode
        {
            get { return _ChargingMode; }
            set { _ChargingMode = value; }
        }
        public DeleteSchedule DeleteSchedule
        {
            get { return _DeleteSchedule; }
            set { _DeleteSchedule = value; }
        }

        /// <summary>
        /// Copies newSwURL, chargingMode and deleteSchedule unchanged and converts schedule and
        /// timeSync; par must not be null, and TimeSync ends up null when LocalTimeFromISO8601
        /// returns no value.
        /// </summary>
        public void FillWithValues(StatusUpdateResponse par, ZenvibexLogger log)
        {
            Schedules = MapToDsmScheduleArray(par.schedule, log);
            NewSwURL = par.newSwURL;
            TimeSync = Utils.LocalTimeFromISO8601(par.timeSync, log);
            ChargingMode = par.chargingMode;
            DeleteSchedule = par.deleteSchedule;
        }

        /// <summary>
        /// Builds the array in input order, skipping and logging null entries and entries whose
        /// start does not parse; a null list gives an empty array, not null. For example, three
        /// entries where the second is null and the third has a bad start yield a one-element
        /// array.
        /// </summary>
        private static DsmSchedule[] MapToDsmScheduleArray(List<DsmScheduleDTO> schedule, ZenvibexLogger log)
        {
            if (schedule == null)
                return new DsmSchedule[0];

            var res = new List<DsmSchedule>();
            for (int i = 0; i < schedule.Count; i++)
            {
                if (schedule[i] == null)
                {
                    log.Warn("MapToDsmScheduleArray: schedule[{0}] was null. Skipping this schedule.", i);
                    continue;
                }

                var s = new DsmSchedule();
                s.Id = schedule[i].id;
                s.ChSocCode = schedule[i].chSocCode;
                // The int is cast straight to the enum, so a number with no matching member passes
                // through as an undefined enum value.
                s.ScheduleType = (DsmScheduleTypeEnum)schedule[i].scheduleType;
                var scheduleStart = Utils.LocalTimeFromISO8601(schedule[i].scheduleStart, log);
                // A schedule without a usable start is dropped rather than given a default start
                // time.
                if(!scheduleStart.HasValue)
                {
                    log.Error("Invalid scheduleStart for DsmSchedule #{0}. Skipping this schedule.", s.Id);
                    continue;
                }
                s.ScheduleStart = scheduleStart.Value;
                s.TimeSlotLength = schedule[i].timeSlotLength;
                // Copies current into a new array; a null current list makes Select throw
                // ArgumentNullException, which ends the whole mapping instead of skipping one
                // schedule.
                s.Amperes = schedule[i].current.Select(f => (int)f).ToArray();
                
                res.Add(s);
            }
            return res.ToArray();
        }
    }

    /// <summary>
    /// Raw status update reply; scheduleStart and timeSync stay strings here and are parsed only
    /// when FillWithValues maps them.
    /// </summary>
    public class StatusUpdateResponse
    {
        private List<DsmScheduleDTO> _schedule;
        private string _timeSync;
        private string _newSwURL;
        private bool _cfgUpdate;
        private int? _chargingMode;
        private DeleteSchedule _deleteSchedule;

        public List<DsmScheduleDTO> schedule
        {
            get { return this._schedule; }
            set { this._schedule = value; }
        }
        public string timeSync
        {
            get { return this._timeSync; }
            set { this._timeSync = value; }
        }
        public string newSwURL
        {
            get { return this._newSwURL; }
            set { this._newSwURL = value; }
        }
        public bool cfgUpdate
        {
            get { return this._cfgUpdate; }
            set { this._cfgUpdate = value; }
        }
        public int? chargingMode
        {
            get { return this._chargingMode; }
            set { this._chargingMode = value; }
        }
        public DeleteSchedule deleteSchedule
        {
            get { return _deleteSchedule; }
            set { _deleteSchedule = value; }
        }
    }

    /// <summary>
    /// One schedule as received: scheduleType is a plain int and scheduleStart a string, both
    /// converted in MapToDsmScheduleArray.
    /// </summary>
    public class DsmScheduleDTO
    {
        private int _id;
        private string _chSocCode;
        private int _scheduleType;
        private string _scheduleStart;
        private int _timeSlotLength;
        private List<int> _current;

        public int id
        {
            get { return this._id; }
            set { this._id = value; }
        }
        public string chSocCode
        {
            get { return this._chSocCode; }
            set { this._chSocCode = value; }
        }
        public int scheduleType
        {
            get { return this._scheduleType; }
            set { this._scheduleType = value; }
        }
        public string scheduleStart
        {
            get { return this._scheduleStart; }
            set { this._scheduleStart = value; }
        }
        public int timeSlotLength
        {
            get { return this._timeSlotLength; }
            set { this._timeSlotLength = value; }
        }
        public List<int> current
        {
            get { return this._current; }
            set { this._current = value; }
        }
    }



    /// <summary>
    /// Identifies a schedule by chSocCode and an optional id; FillWithValues passes it through
    /// unchanged.
    /// </summary>
    public class DeleteSchedule
    {
        private string _chSocCode;
        private int? _id;
        public string chSocCode
        {
            get { return this._chSocCode; }
            set { this._chSocCode = value; }
        }
        public int? id
        {
            get { return this._id; }
            set { this._id = value; }
        }
    }

    //Status Events

    public class OneWayChStatEvent
    {
        /// <summary>
        /// EventType is nullable and TStamp is a string, so the event time arrives already
        /// formatted by whoever fills it.
        /// </summary>
        private string _ChSocCode;
        private int? _EventType;
        private string _EventValue;
        private string _TStamp;

        public string ChSocCode
        {
            get { return _ChSocCode; }
            set { _ChSocCode = value; }
        }

        public int? EventType
        {
            get { return _EventType; }
            set { _EventType = value; }
        }

        public string EventValue
        {
            get { return _EventValue; }
            set { _EventValue = value; }
        }

        public string TStamp
        {
            get { return _TStamp; }
            set { _TStamp = value; }
        }
    }

    /// <summary>
    /// Events for one chStatId; chStatEvents stays null unless a caller assigns a list.
    /// </summary>
    public class OneWayStoreEventsRequest
    {
        private string _chStatId;
        private List<OneWayChStatEvent> _chStatEvents;

        public string chStatId
        {
            get { return _chStatId; }
            set { _chStatId = value; }
        }

        public List<OneWayChStatEvent> chStatEvents
        {
            get { return _chStatEvents; }
            set { _chStatEvents = value; }
        }


    }



    public class OneWayStoreEventsRequestParameters : WebServiceParameters
    {
        public StoreEventsResponse Result;
        private OneWayStoreEventsRequest _Request;
        public OneWayStoreEventsRequest Request
        {
            get { return _Request; }
            set { _Request = value; }
        }

        public OneWayStoreEventsRequestParameters()
        {
            ActionNameForDebug = "OneWay.StoreEvents web request";
            CommunicationProtocol = CentralSystemCommProtocolEnum.ZenvibexOneWay1_0;
            // Request is created but its chStatEvents list is not, so callers must assign a list
            // before adding events.
            Request = new OneWayStoreEventsRequest();
        }

    }
    /// <summary>
    /// Reply to storing events: an error code and a cfgUpdate flag, which are 0 and false when the
    /// reply omits them.
    /// </summary>
    public class StoreEventsResponse
    {
        private int _error;
        private bool _cfgUpdate;

        public int error
        {
            get { return _error; }
            set { _error = value; }
        }
        public bool cfgUpdate
        {
            get { return _cfgUpdate; }
            set { _cfgUpdate = value; }
        }
    }

    // MonitoringWS

    public class GetStartChargingDataParameters : WebServiceParameters
    {
        /// <summary>
        /// Input fields come first and Result last; UserIdentificationId and ReservationId are
        /// nullable so they can be left unset.
        /// </summary>
        public int UserId;
        public bool IsTemporaryUserId;
        public string SocketCode;
        public Int32? UserIdentificationId;
        public Single MeterValue;
        public DateTime ChargingStarted;
        public long? ReservationId;
        public bool IsResultChargingIdTemporary;
        public UserChargStartResponse Result;

        public GetStartChargingDataParameters()
        {
            this.ActionNameForDebug = "BeforeStartedCharging web request";
            this.CommunicationProtocol = CentralSystemCommProtocolEnum.Zenvibex1_0;
        }
    }

    public class SendStationStatusParameters : WebServiceParameters
    {
        /// <summary>
        /// One ChStatStatus to send and its reply; the debug label is the fixed text General
        /// Report.
        /// </summary>
        public ChStatStatus StationStatus;
        public ChStatStatusResponse Result;

        public SendStationStatusParameters()
        {
            this.ActionNameForDebug = "General Report";
            this.CommunicationProtocol = CentralSystemCommProtocolEnum.Zenvibex1_0;
        }
    }

    public class AuthenticateUserParameters : WebServiceParameters
    {
        /// <summary>
        /// Result is the output; the string fields below are the inputs for the call.
        /// </summary>
        public UserAuthOnResponse Result;
        public string CardNumber;
        public string SocketCode;
        public string IdentificationType;
        public string AuthenticationMethodVersion;
        public string StationCode;

        public AuthenticateUserParameters()
        {
            this.ActionNameForDebug = "AuthenticateUser web request";
            this.CommunicationProtocol = CentralSystemCommProtocolEnum.Zenvibex1_0;
        }
    }

    public class AfterFinishedChargingParameters : WebServiceParameters
    {
        /// <summary>
        /// MeterValue is float, the same type as the Single MeterValue sent at start, and
        /// ReservationId is nullable like it is there.
        /// </summary>
        public UserChargEndResponse Result;
        public string SocketCode;
        public int ChargingId;
        public bool IsTemporaryChargingId;
        public float MeterValue;
        public DateTime ChargingEnded;
        public long? ReservationId;

        public AfterFinishedChargingParameters()
        {
            this.ActionNameForDebug = "AfterFinishedCharging web request";
            this.CommunicationProtocol = CentralSystemCommProtocolEnum.Zenvibex1_0;
        }

    }

    // Ocpp


    public class OCPP1_5_BootNotificationParameters : WebServiceParameters
    {
        /// <summary>
        /// The reply is spread over Result_-prefixed fields instead of a single Result object.
        /// </summary>
        public DateTime Result_CentralSystemTime;
        public int Result_HeartbeatIntervalSeconds;
        public RegistrationStatus Result_RegistrationStatus;

        public OCPP1_5_BootNotificationParameters()
            : base()
        {
            ActionNameForDebug = "OCPP1_5_BootNotification web request";
            CommunicationProtocol = CentralSystemCommProtocolEnum.OCPP1_5;
        }

    }
}

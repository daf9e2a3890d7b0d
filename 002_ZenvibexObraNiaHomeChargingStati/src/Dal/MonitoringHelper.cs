/*
 * Each public call builds a parameters object, takes _lockSend and goes through SendOrKeep.
 * SendInTurn first resends kept calls through ResendUnsent, then Send runs Dispatch, which uses
 * the cached Service client, a per-call OCPP client or a JSON post through PostOneWay, and stores
 * the answer on the parameters object. A call that cannot go now, or cannot reach its server, is
 * appended to the persisted UnsentWebServiceParameters list by KeepUnsent, usually after an
 * offline delegate has filled in its answer. When a kept call is later answered,
 * AuthorizationAnswered and ReplaceTemporaryChargingId rewrite the calls still kept behind it and
 * tell the station through the delegates given to SetMethodsToUpdateTemporaryIds. Events leave
 * only through SendQueuedEvents, and a OneWay answer flagged cfgUpdate makes the helper fetch
 * settings and apply them to ChStatSettings.Current by property name.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Web.Services.Protocols;
using Zenvibex.ObraNia.ChargingStation.Common.Dal;
using Zenvibex.ObraNia.HomeChargingStation.Common.BE;
using Zenvibex.ObraNia.HomeChargingStation.Common.DbTasks;
using Zenvibex.ObraNia.HomeChargingStation.Common.MonitoringWS;
using Zenvibex.ObraNia.HomeChargingStation.Common.Network;
using Zenvibex.ObraNia.HomeChargingStation.Ocpp.CentralSystemService1_5Client;
using Sockets = System.Net.Sockets;

namespace Zenvibex.ObraNia.HomeChargingStation.Common.Dal
{
    /// <summary>
    /// The station's link to its back office: the monitoring centre (Zenvibex 1.0, OneWay 1.0) or
    /// the OCPP 1.5 central system, chosen by ChStatSettings.MonitoringCommunicationProtocol.
    /// Events are queued in the event queue (and the Events table) until they are flushed: on
    /// FlushEvents and after each periodic report the back office answers (station status, OneWay
    /// status update, OCPP heartbeat or boot notification).
    /// A call that cannot reach its server is kept in UnsentWebServiceParameters and answered as
    /// for a missing connection: a card not on the black list is authorised with a temporary user
    /// id, a charging gets a temporary charging id. Calls go out one at a time and in the order
    /// they were made, so kept calls are resent first, before any new call; when a resent call gets
    /// the real id for a temporary one, the calls behind it and the station are given the real id.
    /// Temporary ids are negative, so they never clash with the ids of the back office.
    /// </summary>
    public static class MonitoringHelper
    {
        private static ZenvibexLogger _log = ZenvibexLogger.GetLogger();
        /// <summary>
        /// Taken around every send, resend and event flush, so calls from different threads leave
        /// one at a time and in order.
        /// </summary>
        private static object _lockSend = new object();
        /// <summary>
        /// The last temporary id handed out. NewTemporaryId keeps each new id below it, so ids
        /// within a run are unique and decreasing. It starts at 0, so the first id is just the
        /// negated clock value.
        /// </summary>
        private static int _lastTemporaryId = 0;
        /// <summary>
        /// Created on first use by GetService and reused by later calls; DisposeResources drops it
        /// so the next call builds a new one.
        /// </summary>
        private static Service _service;

        /// <summary>
        /// Events per message for Zenvibex 1.0 and OneWay; OCPP sends each event in its own
        /// DataTransfer.
        /// </summary>
        private const int EventsPerMessage = 50;
        /// <summary>
        /// Vendor id sent in BootNotification and, together with OcppEventMessageId, in each
        /// event's DataTransfer.
        /// </summary>
        private const string OcppVendor = "Zenvibex";
        private const string OcppEventMessageId = "StationEvent";

        /// <summary>
        /// Raised with a null sender once settings from the back office have been applied and
        /// written.
        /// </summary>
        public static event EventHandler ConfigUpdated;

        /// <summary>
        /// Called with the temporary user id, the real user id and the user identification id when
        /// a kept authentication is answered. While it is unset, kept calls are still rewritten,
        /// but the station is not told.
        /// </summary>
        private static Action<int, int, int> _updateTemporaryUserId;
        /// <summary>
        /// Called with the temporary and the real charging id when a kept start is answered.
        /// </summary>
        private static Action<int, int> _updateTemporaryChargingId;

        public static void StoreEvent(EventType eventType, string socketCode, string eventValue)
        {
            StoreEvent(eventType, socketCode, eventValue, null);
        }

        public static void StoreEvent(EventType eventType, string socketCode, string eventValue, ChargingStatusEnum? chargingStatus)
        {
            // Each event is written three ways: through EventDalDb, as a low-priority task on the
            // database queue, and into EventQueue, which is the copy SendQueuedEvents later sends.
            EventDalDb.StoreEventDQ(eventType, socketCode, eventValue);
            DatabaseQueue.Instance.ExecuteAsync(new DbTaskStoreEvent((int)eventType, socketCode, eventValue), DbTaskPriority.Low);
            // Nothing is sent here; the event waits for FlushEvents or for the next periodic
            // report that the back office answers.
            EventQueue.StoreEvent(eventType, socketCode, eventValue, chargingStatus);
        }

        /// <summary>
        /// Sends the queued events and removes the sent ones, then resends the calls kept unsent.
        /// </summary>
        public static void FlushEvents()
        {
            // Checked before the lock is taken, so a station without a back office returns at
            // once, even while another thread is sending.
            if (!ChStatSettings.Current.CommunicateWithMonitoringCenter)
            {
                _log.Info("FlushEvents: the station does not communicate with a monitoring centre; events stay queued");
                return;
            }
            lock (_lockSend)
            {
                // Events go before the kept calls. Each step stops at its first message that does
                // not get through and leaves the rest for the next flush.
                SendQueuedEvents();
                ResendUnsent();
            }
        }

        public static void DisposeResources()
        {
            // Taken so that a send in progress keeps its client until it ends; the next GetService
            // builds a new one.
            lock (_lockSend)
            {
                if (_service != null)
                    _service.Dispose();
                _service = null;
            }
        }

        public static void SetMethodsToUpdateTemporaryIds(Action<int, int, int> updateTemporaryUserId, Action<int, int> updateTemporaryChargingId)
        {
            // Replaces any earlier pair; passing null turns the notification off.
            _updateTemporaryUserId = updateTemporaryUserId;
            _updateTemporaryChargingId = updateTemporaryChargingId;
        }

        #region Calls the station makes

        public static UserAuthOnResponse AuthenticateUser(string cardNumber, string socketCode, string identificationType)
        {
            AuthenticateUserParameters p = new AuthenticateUserParameters();
            p.CardNumber = cardNumber;
            p.SocketCode = socketCode;
            p.IdentificationType = identificationType;
            p.AuthenticationMethodVersion = ChStatSettings.Current.AuthenticationMethodVersion;
            p.StationCode = ChStatSettings.Current.StationCode;
            // Extra text shown in this call's log lines.
            p.ActionParametersForDebug = cardNumber;
            lock (_lockSend)
            {
                // The offline delegate stores its answer in p.Result, so a kept call carries that
                // answer. On resend, Dispatch hands it to AuthorizationAnswered, which replaces
                // the temporary user id.
                SendOrKeep(p, false, delegate { p.Result = OfflineAuthorization(ToIdentificationType(identificationType), cardNumber); });
                // This is either the server's answer or the offline one. It is null when the
                // server answered with a fault, because Dispatch threw before setting Result.
                return p.Result;
            }
        }

        public static UserAuthOnResponse OCPP1_5_Authorize(string cardNumber, IdentificationType identificationType)
        {
            OCPP1_5_AuthorizeParameters p = new OCPP1_5_AuthorizeParameters();
            p.IdTag = cardNumber;
            p.IdentificationType = identificationType;
            p.ActionParametersForDebug = cardNumber;
            // p.Result holds an IdTagInfo, so the offline answer is kept aside here. For the same
            // reason, a kept OCPP authorisation has no temporary user id to replace later.
            UserAuthOnResponse offline = null;
            lock (_lockSend)
            {
                // True only when the server was reached now. A fault leaves Result null, and the
                // conversion then returns null.
                if (SendOrKeep(p, false, delegate { offline = OfflineAuthorization(identificationType, cardNumber); }))
                    return ToUserAuthOnResponse(p.Result);
                return offline;
            }
        }

        public static UserAuthOnResponse OneWay1_0_Authenticate(string stationCode, string cardNumber, IdentificationType identificationType)
        {
            OneWayAuthenticateRequestParameters p = new OneWayAuthenticateRequestParameters();
            // The station code comes from the argument here, not from the settings.
            p.Request.ChStatId = stationCode;
            p.Request.IdentificationType = IdentificationTypeName(identificationType);
            p.Request.IdentificationCode = cardNumber;
            // Request time stamp: local time written as ISO 8601.
            p.Request.TStamp = Utils.LocalTimeToISO8601(Utils.GetTimeStamp(), _log);
            p.ActionParametersForDebug = cardNumber;
            lock (_lockSend)
            {
                // The offline answer is converted to the OneWay type and stored as the result. On
                // resend, Dispatch reads it back through ToUserAuthOnResponse and can replace the
                // temporary user id.
                SendOrKeep(p, false, delegate { p.Result = ToAuthenticateResponse(OfflineAuthorization(identificationType, cardNumber)); });
                return ToUserAuthOnResponse(p.Result);
            }
        }

        public static UserChargStartResponse GetStartChargingData(string socketCode, int userIdentificationId, int userId,
            bool isTemporaryUserId, float meterValue, DateTime chargingStarted, long? reservationId, out bool isTemporaryChargingId)
        {
            // A fresh parameters object, so Dispatch sends it through the Service client; only the
            // OneWay overload switches it to JSON.
            return StartCharging(new GetStartChargingDataParameters(), socketCode, userIdentificationId, userId, isTemporaryUserId,
                meterValue, chargingStarted, reservationId, out isTemporaryChargingId);
        }

        private static UserChargStartResponse StartCharging(GetStartChargingDataParameters p, string socketCode, int? userIdentificationId,
            int userId, bool isTemporaryUserId, float meterValue, DateTime chargingStarted, long? reservationId, out bool isTemporaryChargingId)
        {
            p.SocketCode = socketCode;
            p.UserIdentificationId = userIdentificationId;
            p.UserId = userId;
            p.IsTemporaryUserId = isTemporaryUserId;
            p.MeterValue = meterValue;
            p.ChargingStarted = chargingStarted;
            p.ReservationId = reservationId;
            // Both start variants share this fill-in and then the same locked send.
            return StartCharging(p, out isTemporaryChargingId);
        }

        public static UserChargStartResponse OCPP1_5_StartTransaction(string socketCode, string cardSerial, float meterValue,
            int reservationId, DateTime timestamp, bool isTemporaryUserId, out bool isTemporaryChargingId)
        {
            OCPP1_5_StartTransactionParameters p = new OCPP1_5_StartTransactionParameters();
            // A socket code that is not a number is sent as connector 1.
            p.ConnectorId = ToConnectorId(socketCode);
            p.IdTag = cardSerial;
            // OCPP takes the meter register in whole Wh.
            p.MeterValue = ToWh(meterValue);
            p.ReservationId = reservationId;
            p.ChargingStarted = timestamp;
            p.ActionParametersForDebug = cardSerial;
            lock (_lockSend)
            {
                // Offline, the transaction gets a negative temporary id. Dispatch sees that
                // non-zero id when the kept start is resent and swaps it for the real one.
                if (SendOrKeep(p, false, delegate { p.Result_TransactionId = NewTemporaryId(); }))
                {
                    // Reached now, so the id is real. A fault leaves Result_IdTagInfo null, so
                    // that path returns null too.
                    isTemporaryChargingId = false;
                    // The central system refuses the transaction unless it accepts the card.
                    if (p.Result_IdTagInfo == null || p.Result_IdTagInfo.status != AuthorizationStatus.Accepted)
                        return null;
                }
                else
                    isTemporaryChargingId = true;
                // When kept, the station charges under the temporary id until the resend replaces
                // it.
                UserChargStartResponse response = new UserChargStartResponse();
                response.ChargId = p.Result_TransactionId;
                return response;
            }
        }

        public static UserChargStartResponse OneWay1_0_GetStartChargingData(string socketCode, int? userIdentificationId, int? userId,
            bool isTemporaryUserId, float meterValue, long? reservationId, out bool isTemporaryChargingId)
        {
            GetStartChargingDataParameters p = new GetStartChargingDataParameters();
            // Makes Dispatch post the start as JSON to StartCharging instead of calling the
            // Service client.
            p.CommunicationProtocol = CentralSystemCommProtocolEnum.ZenvibexOneWay1_0;
            p.ActionNameForDebug = "OneWay.StartCharging web request";
            // A missing user id goes as 0, and the start time is taken now rather than passed in.
            return StartCharging(p, socketCode, userIdentificationId, userId ?? 0, isTemporaryUserId, meterValue,
                Utils.GetTimeStamp(), reservationId, out isTemporaryChargingId);
        }

        public static void SendAfterFinishedCharging(string socketCode, int chargingId, bool isTemporaryChargingId,
            float meterValue, DateTime chargingEnded, long? reservationId)
        {
            SendAfterFinishedCharging(new AfterFinishedChargingParameters(), socketCode, chargingId, isTemporaryChargingId,
                meterValue, chargingEnded, reservationId);
        }

        public static void OneWay1_0_SendAfterFinishedCharging(string socketCode, int chargingId, bool isTemporaryChargingId,
            float meterValue, DateTime chargingEnded, long? reservationId)
        {
            AfterFinishedChargingParameters p = new AfterFinishedChargingParameters();
            // Makes Dispatch post the stop as JSON to StopCharging.
            p.CommunicationProtocol = CentralSystemCommProtocolEnum.ZenvibexOneWay1_0;
            p.ActionNameForDebug = "OneWay.StopCharging web request";
            SendAfterFinishedCharging(p, socketCode, chargingId, isTemporaryChargingId, meterValue, chargingEnded, reservationId);
        }

        private static void SendAfterFinishedCharging(AfterFinishedChargingParameters p, string socketCode, int chargingId,
            bool isTemporaryChargingId, float meterValue, DateTime chargingEnded, long? reservationId)
        {
            p.SocketCode = socketCode;
            p.ChargingId = chargingId;
            p.IsTemporaryChargingId = isTemporaryChargingId;
            p.MeterValue = meterValue;
            p.ChargingEnded = chargingEnded;
            p.ReservationId = reservationId;
            // The charging id is the log detail for this call.
            p.ActionParametersForDebug = chargingId.ToString();
            // A stop whose charging id is still temporary is kept at once, with no offline answer,
            // and the kept calls are resent straight away. If its start is answered in that pass,
            // ReplaceTemporaryChargingId rewrites this stop's id before the stop itself is sent.
            lock (_lockSend)
                SendOrKeep(p, isTemporaryChargingId, null);
        }

        public static void OCPP1_5_StopTransaction(int chargingId, bool isTemporaryChargingId, string cardSerial,
            DateTime chargingEnded, float meterValue)
        {
            OCPP1_5_StopTransactionParameters p = new OCPP1_5_StopTransactionParameters();
            p.TransactionId = chargingId;
            // The flag lets ReplaceTemporaryChargingId find and rewrite this call while it is
            // kept.
            p.IsTemporaryTransactionId = isTemporaryChargingId;
            p.IdTag = cardSerial;
            p.ChargingEnded = chargingEnded;
            p.MeterValue = ToWh(meterValue);
            p.ActionParametersForDebug = chargingId.ToString();
            // Waits behind its kept start in the same way as SendAfterFinishedCharging.
            lock (_lockSend)
                SendOrKeep(p, isTemporaryChargingId, null);
        }

        /// <summary>
        /// Without an answer the station gets an empty response: nothing to change, no time.
        /// </summary>
        public static OneWayStatusUpdateResponse OneWay1_0_StatusUpdate(string socketCode, string status, int userId,
            int userIdentificationId, ChargingModeEnum chargingMode)
        {
            OneWayStatusUpdateRequestParameters p = new OneWayStatusUpdateRequestParameters();
            p.Request = new OneWayStatusUpdateRequest();
            p.Request.chStatId = ChStatSettings.Current.StationCode;
            p.Request.chSocCode = socketCode;
            p.Request.status = status;
            p.Request.userId = userId;
            p.Request.identificationId = userIdentificationId;
            p.Request.chargingMode = (int)chargingMode;
            // Starts empty, so an unreachable server or a fault hands back a response with nothing
            // set.
            OneWayStatusUpdateResponse response = new OneWayStatusUpdateResponse();
            lock (_lockSend)
            {
                SendOrKeep(p, false, null);
                // Set only when Dispatch returned without an exception, so a fault skips both
                // reading the answer and the event flush.
                if (p.WasConnectionSuccessful)
                {
                    if (p.Result != null)
                        response.FillWithValues(p.Result, _log);
                    // A report that got through is also the moment to send the queued events.
                    SendQueuedEvents();
                }
            }
            return response;
        }

        public static ChStatStatusResponse SendStationStatus(ChStatStatus status)
        {
            SendStationStatusParameters p = new SendStationStatusParameters();
            p.StationStatus = status;
            lock (_lockSend)
            {
                // When kept, this replaces any station status already kept (see KeepUnsent).
                SendOrKeep(p, false, null);
                // Null both when unreachable and after a fault; when the server is reached, its
                // Result may still be null.
                if (!p.WasConnectionSuccessful)
                    return null;
                SendQueuedEvents();
                return p.Result;
            }
        }

        /// <summary>
        /// True when the central system accepted the station.
        /// </summary>
        public static bool OCPP1_5_SendBootNotification()
        {
            OCPP1_5_BootNotificationParameters p = new OCPP1_5_BootNotificationParameters();
            lock (_lockSend)
            {
                // When the answer is Accepted, Dispatch has already stored the heartbeat interval.
                SendOrKeep(p, false, null);
                // Any other registration status, or no answer, returns false and leaves the events
                // queued.
                if (!p.WasConnectionSuccessful || p.Result_RegistrationStatus != RegistrationStatus.Accepted)
                    return false;
                SendQueuedEvents();
                return true;
            }
        }

        public static DateTime? OCPP1_5_GetCentralSystemTime()
        {
            OCPP1_5_HeartbeatParameters p = new OCPP1_5_HeartbeatParameters();
            lock (_lockSend)
            {
                // When kept, only the newest heartbeat stays in the kept list.
                SendOrKeep(p, false, null);
                if (!p.WasConnectionSuccessful)
                    return null;
                SendQueuedEvents();
                // OCPP's currentTime is UTC; the station's clock keeps local time.
                return p.Result.ToLocalTime();
            }
        }

        /// <summary>
        /// Sends the meter register (kWh on the station, Wh in OCPP); a failed meter reading has
        /// nothing to send.
        /// </summary>
        public static void OCPP1_5_MeterValues(string socketCode, int? chargingId, float? value, DateTime timestamp)
        {
            if (!value.HasValue)
            {
                _log.Warn("OCPP1_5_MeterValues: no meter value to send");
                return;
            }
            MeterValueValue sample = new MeterValueValue();
            // Example: 12.3456 kWh gives 12346 Wh, written with the invariant culture.
            sample.Value = ToWh(value.Value).ToString(CultureInfo.InvariantCulture);
            sample.measurand = Measurand.EnergyActiveImportRegister;
            // The Specified flags make the serializer include the optional measurand and unit
            // fields.
            sample.measurandSpecified = true;
            sample.unit = UnitOfMeasure.Wh;
            sample.unitSpecified = true;
            MeterValue meterValue = new MeterValue();
            meterValue.timestamp = timestamp;
            meterValue.value = new MeterValueValue[] { sample };

            OCPP1_5_MeterValues p = new OCPP1_5_MeterValues();
            p.ConnectorId = ToConnectorId(socketCode);
            // A null charging id sends the value without a transaction id.
            p.TransactionId = chargingId;
            p.Values = new MeterValue[] { meterValue };
            p.ActionParametersForDebug = sample.Value;
            lock (_lockSend)
                SendOrKeep(p, false, null);
        }

        /// <summary>
        /// Keeps the interval the central system asks for in StationState.Ocpp15Settings.
        /// </summary>
        public static bool SetHeartBeatInterval(int heartBeatInterval)
        {
            try
            {
                // Both setting and writing the file sit in the try, so any exception makes the
                // method return false instead of throwing.
                StationState.Current.Ocpp15Settings.HeartBeatInterval = heartBeatInterval;
                StationState.Current.WriteToFile(_log);
                _log.Info("OCPP heartbeat interval set to {0} s", heartBeatInterval);
                return true;
            }
            catch (Exception ex)
            {
                _log.ErrorException("Could not set the OCPP heartbeat interval", ex);
                return false;
            }
        }

        public static bool SetTrustedServerPublicKey(string publicKey, bool replaceExisting)
        {
            try
            {
                OtherSettings otherSettings = OtherSettings.Current;
                // replaceExisting starts a new list, and a missing list is created either way.
                // Example: keys [A] plus B give [A, B] without replaceExisting and [B] with it;
                // adding A again changes nothing.
                if (replaceExisting || otherSettings.TrustedServerPublicKeys == null)
                    otherSettings.TrustedServerPublicKeys = new List<string>();
                if (!otherSettings.TrustedServerPublicKeys.Contains(publicKey))
                    otherSettings.TrustedServerPublicKeys.Add(publicKey);
                // Written even when nothing changed.
                otherSettings.WriteToFile();
                return true;
            }
            catch (Exception ex)
            {
                _log.ErrorException("Could not save the trusted server public key", ex);
                return false;
            }
        }

        public static bool RemoveTrustedServerPublicKeys()
        {
            try
            {
                OtherSettings.Current.TrustedServerPublicKeys = new List<string>();
                // The emptied list is written to the settings file at once.
                OtherSettings.Current.WriteToFile();
                return true;
            }
            catch (Exception ex)
            {
                _log.ErrorException("Could not remove the trusted server public keys", ex);
                return false;
            }
        }

        #endregion

        #region Sending, keeping and resending

        private static UserChargStartResponse StartCharging(GetStartChargingDataParameters p, out bool isTemporaryChargingId)
        {
            lock (_lockSend)
            {
                // A user whose id is still temporary waits behind the kept authentication.
                SendOrKeep(p, p.IsTemporaryUserId, delegate
                {
                    // Offline start: a temporary charging id, plus the flag that tells Dispatch to
                    // replace it once the kept start is answered.
                    p.Result = new UserChargStartResponse();
                    p.Result.ChargId = NewTemporaryId();
                    p.IsResultChargingIdTemporary = true;
                });
                // Read after SendOrKeep, which may have sent the call in its immediate resend. In
                // that case Dispatch has cleared the flag and Result holds the real answer.
                isTemporaryChargingId = p.IsResultChargingIdTemporary;
                return p.Result;
            }
        }

        /// <summary>
        /// Sends p in its turn. When it cannot go now, or carries a temporary id that a kept call
        /// has yet to replace, offline (if given) fills in the answer for a missing connection and p
        /// is kept; one waiting for an id is resent at once behind the kept calls. True when the
        /// server was reached; p.WasConnectionSuccessful tells whether its answer was read.
        /// </summary>
        private static bool SendOrKeep(WebServiceParameters p, bool waitsForTemporaryId, Action offline)
        {
            // A call waiting for a temporary id is not tried here; it goes behind the kept call
            // that will replace the id.
            if (!waitsForTemporaryId && SendInTurn(p))
                return true;
            // Runs before KeepUnsent so the kept object already carries the offline answer, which
            // Dispatch compares with the real one on resend.
            if (offline != null)
                offline();
            KeepUnsent(p);
            // Resending at once lets the kept authentication or start, and then this call, go
            // through in the same pass when the server is reachable.
            if (waitsForTemporaryId)
                ResendUnsent();
            // Cases: sent now gives true from the first line; kept and not waiting gives false;
            // waiting with the whole list resent gives true; waiting with the list stuck gives
            // false.
            return !UnsentWebServiceParameters.Current.List.Contains(p);
        }

        private static bool SendInTurn(WebServiceParameters p)
        {
            // Kept calls go first so this one cannot overtake them.
            ResendUnsent();
            // A call still kept means the server could not take it, so p is kept behind it rather
            // than tried.
            if (UnsentWebServiceParameters.Current.List.Count > 0)
                return false;
            return Send(p);
        }

        private static void KeepUnsent(WebServiceParameters p)
        {
            // Only the same report type is replaced: a new heartbeat drops an older kept
            // heartbeat, but not a kept boot notification.
            List<WebServiceParameters> unsent = UnsentWebServiceParameters.Current.List;
            // A newer report replaces the one still waiting.
            if (p is SendStationStatusParameters || p is OneWayStatusUpdateRequestParameters
                || p is OCPP1_5_HeartbeatParameters || p is OCPP1_5_BootNotificationParameters)
                unsent.RemoveAll(u => u.GetType() == p.GetType());
            // Appended at the end, so resending keeps the order in which calls were made.
            UnsentWebServiceParameters.Current.AddToList(p);
            // Written after every change, so kept calls survive a restart.
            UnsentWebServiceParameters.WriteToFile(_log);
            _log.Info("{0} is kept to be sent later; {1} calls waiting", p.ActionDetailsForDebug, unsent.Count);
        }

        /// <summary>
        /// Resends the kept calls in order and stops at the first one that cannot reach its server.
        /// </summary>
        private static void ResendUnsent()
        {
            List<WebServiceParameters> unsent = UnsentWebServiceParameters.Current.List;
            if (unsent.Count == 0)
                return;
            _log.Info("Resending {0} unsent calls", unsent.Count);
            while (unsent.Count > 0)
            {
                // Always takes the head so order is kept. A call counted as sent is removed,
                // including one answered with an error.
                WebServiceParameters p = unsent[0];
                // Stops at the first unreachable call, leaving it and everything behind it kept.
                if (!Send(p))
                    break;
                unsent.Remove(p);
                // Written after each removal, so a restart does not resend calls that were already
                // answered.
                UnsentWebServiceParameters.WriteToFile(_log);
            }
        }

        /// <summary>
        /// False when the server could not be reached. An error answer from the server (a fault,
        /// an HTTP error) is logged and counts as sent, since sending it again would not help.
        /// </summary>
        private static bool Send(WebServiceParameters p)
        {
            try
            {
                _log.Debug("Sending {0}", p.ActionDetailsForDebug);
                Dispatch(p);
                // Set only once Dispatch has returned, so callers can tell whether the answer was
                // stored.
                p.WasConnectionSuccessful = true;
            }
            catch (Exception ex)
            {
                // Only a failure to reach the server keeps the call; faults and any other
                // exception fall through and count as sent.
                if (CouldNotReachServer(ex))
                {
                    _log.Warn("No connection to the monitoring centre for {0}: {1}", p.ActionDetailsForDebug, ex.Message);
                    // IsFirstSend turns false after the first try, whatever its outcome.
                    p.IsFirstSend = false;
                    return false;
                }
                _log.ErrorException(p.ActionDetailsForDebug + " was answered with an error", ex);
            }
            p.IsFirstSend = false;
            return true;
        }

        private static bool CouldNotReachServer(Exception ex)
        {
            // Walks the inner exception chain, so a socket error or timeout wrapped in another
            // exception still counts as unreachable.
            for (; ex != null; ex = ex.InnerException)
            {
                // A WebException decides at once: without an HTTP response the server was not
                // reached; with one, for example an error status, it was.
                if (ex is WebException)
                    return ((WebException)ex).Response == null;
                if (ex is Sockets.SocketException || ex is TimeoutException)
                    return true;
            }
            // Anything else, such as a SOAP fault, means the server answered.
            return false;
        }

        /// <summary>
        /// Sends one call over its protocol and takes in the answer.
        /// </summary>
        private static void Dispatch(WebServiceParameters p)
        {
            string stationCode = ChStatSettings.Current.StationCode;
            // Only the two charging calls look at this; each other call type has a single
            // transport.
            bool oneWay = p.CommunicationProtocol == CentralSystemCommProtocolEnum.ZenvibexOneWay1_0;

            if (p is AuthenticateUserParameters)
            {
                AuthenticateUserParameters a = (AuthenticateUserParameters)p;
                Service service = GetService(p);
                DateTime now = Utils.GetTimeStamp();
                UserAuthOnResponse answer;
                // Normalised version: " v3 " becomes "3" and picks V3, "2" picks V2, and null,
                // empty or any other value picks the oldest method.
                switch ((a.AuthenticationMethodVersion ?? "").Trim().ToUpper().TrimStart('V'))
                {
                    case "3":
                        answer = service.GetRfidAuthenticationV3(a.IdentificationType, a.CardNumber, now, a.StationCode, a.SocketCode);
                        break;
                    case "2":
                        answer = service.GetRfidAuthenticationV2(a.IdentificationType, a.CardNumber, now, a.StationCode, a.SocketCode);
                        break;
                    default:
                        answer = service.GetRfidAuthentication(a.IdentificationType, a.CardNumber, now);
                        break;
                }
                // Called before a.Result is overwritten, so on a resend it still sees the offline
                // answer stored when the call was kept; on a first send that answer is null.
                AuthorizationAnswered(a.Result, answer, ToIdentificationType(a.IdentificationType), a.CardNumber);
                a.Result = answer;
            }
            else if (p is OneWayAuthenticateRequestParameters)
            {
                OneWayAuthenticateRequestParameters a = (OneWayAuthenticateRequestParameters)p;
                AuthenticateResponse answer = PostOneWay<OneWayAuthenticateRequest, AuthenticateResponse>("Authenticate", p, a.Request);
                // Same order as above, with both the stored offline answer and the new one
                // converted first.
                AuthorizationAnswered(ToUserAuthOnResponse(a.Result), ToUserAuthOnResponse(answer),
                    ToIdentificationType(a.Request.IdentificationType), a.Request.IdentificationCode);
                a.Result = answer;
            }
            else if (p is OCPP1_5_AuthorizeParameters)
            {
                OCPP1_5_AuthorizeParameters a = (OCPP1_5_AuthorizeParameters)p;
                a.Result = GetOcppClient().Authorize(stationCode, a.IdTag);
                // OCPP authorisations pass no offline answer, so they only update the black list.
                AuthorizationAnswered(null, ToUserAuthOnResponse(a.Result), a.IdentificationType, a.IdTag);
            }
            else if (p is GetStartChargingDataParameters)
            {
                GetStartChargingDataParameters s = (GetStartChargingDataParameters)p;
                // A user id that is still temporary is sent as no id at all.
                int? userIdentificationId = s.IsTemporaryUserId ? null : s.UserIdentificationId;
                UserChargStartResponse answer;
                if (oneWay)
                {
                    OneWayChargingRequest request = NewOneWayChargingRequest(s.SocketCode, s.MeterValue, s.ChargingStarted, s.ReservationId);
                    request.userId = s.IsTemporaryUserId ? null : (int?)s.UserId;
                    request.identificationId = userIdentificationId;
                    OneWayChargingResponse reply = PostOneWay<OneWayChargingRequest, OneWayChargingResponse>("StartCharging", p, request);
                    answer = null;
                    // The reply counts only with error 0 and a charging id; anything else leaves
                    // the answer null.
                    if (reply != null && reply.error == 0 && reply.chargingId.HasValue)
                    {
                        answer = new UserChargStartResponse();
                        answer.ChargId = reply.chargingId.Value;
                    }
                }
                else
                    answer = GetService(p).BeforeStartedCharging(stationCode, s.SocketCode, userIdentificationId,
                        s.MeterValue, s.ChargingStarted, s.ReservationId);
                // Only a start that was kept with an offline answer has a temporary id to replace.
                // A refused start (null answer) replaces nothing.
                if (s.IsResultChargingIdTemporary && answer != null)
                    ReplaceTemporaryChargingId(s.Result.ChargId, answer.ChargId);
                s.Result = answer;
                // Cleared in every case, so a later read never treats the new Result as temporary.
                s.IsResultChargingIdTemporary = false;
            }
            else if (p is AfterFinishedChargingParameters)
            {
                AfterFinishedChargingParameters f = (AfterFinishedChargingParameters)p;
                // If the id is still temporary here, the start was never answered with an id, and
                // the stop goes without one.
                int? chargingId = f.IsTemporaryChargingId ? null : (int?)f.ChargingId;
                int? error;
                if (oneWay)
                {
                    OneWayChargingRequest request = NewOneWayChargingRequest(f.SocketCode, f.MeterValue, f.ChargingEnded, f.ReservationId);
                    request.chargingId = chargingId;
                    OneWayChargingResponse reply = PostOneWay<OneWayChargingRequest, OneWayChargingResponse>("StopCharging", p, request);
                    error = reply == null ? null : (int?)reply.error;
                }
                else
                {
                    f.Result = GetService(p).AfterFinishedCharging(stationCode, f.SocketCode, chargingId, f.MeterValue, f.ChargingEnded, f.ReservationId);
                    error = f.Result == null ? null : f.Result.Error;
                }
                // Lifted comparison: a null error, meaning no answer body, is logged as well.
                if (error != 0)
                    _log.Warn("{0} was answered with error {1}", p.ActionDetailsForDebug, error);
            }
            else if (p is OCPP1_5_StartTransactionParameters)
            {
                OCPP1_5_StartTransactionParameters s = (OCPP1_5_StartTransactionParameters)p;
                IdTagInfo idTagInfo;
                // Example: a start kept offline with id -700000000 is answered with 42. Every kept
                // stop carrying -700000000 becomes 42, and the station is told.
                int transactionId = GetOcppClient().StartTransaction(stationCode, s.ConnectorId, s.IdTag, s.ChargingStarted,
                    s.MeterValue, s.ReservationId, out idTagInfo);
                // Only a kept start has a transaction id before it is answered: a temporary one.
                if (s.Result_TransactionId != 0)
                    ReplaceTemporaryChargingId(s.Result_TransactionId, transactionId);
                s.Result_TransactionId = transactionId;
                s.Result_IdTagInfo = idTagInfo;
            }
            else if (p is OCPP1_5_StopTransactionParameters)
            {
                OCPP1_5_StopTransactionParameters s = (OCPP1_5_StopTransactionParameters)p;
                IdTagInfo idTagInfo = GetOcppClient().StopTransaction(stationCode, s.TransactionId, s.IdTag, s.ChargingEnded, s.MeterValue, null);
                // A card refused at stop is only logged; the stop still counts as sent.
                if (idTagInfo != null && idTagInfo.status != AuthorizationStatus.Accepted)
                    _log.Warn("{0}: the central system answered {1} for {2}", p.ActionDetailsForDebug, idTagInfo.status, s.IdTag);
            }
            else if (p is OCPP1_5_MeterValues)
            {
                OCPP1_5_MeterValues m = (OCPP1_5_MeterValues)p;
                GetOcppClient().MeterValues(stationCode, m.ConnectorId, m.TransactionId, m.Values);
            }
            else if (p is OCPP1_5_BootNotificationParameters)
            {
                OCPP1_5_BootNotificationParameters b = (OCPP1_5_BootNotificationParameters)p;
                DateTime currentTime;
                int heartbeatInterval;
                // The station code fills several of the identifying arguments, and the optional
                // ones are left null.
                b.Result_RegistrationStatus = GetOcppClient().BootNotification(stationCode, OcppVendor,
                    ChStatSettings.Current.ProductModel, stationCode, stationCode, Const.SoftwareVersion,
                    null, null, null, null, out currentTime, out heartbeatInterval);
                b.Result_CentralSystemTime = currentTime;
                b.Result_HeartbeatIntervalSeconds = heartbeatInterval;
                if (b.Result_RegistrationStatus == RegistrationStatus.Accepted)
                    SetHeartBeatInterval(heartbeatInterval);
            }
            else if (p is OCPP1_5_HeartbeatParameters)
            {
                ((OCPP1_5_HeartbeatParameters)p).Result = GetOcppClient().Heartbeat(stationCode);
            }
            else if (p is SendStationStatusParameters)
            {
                SendStationStatusParameters s = (SendStationStatusParameters)p;
                // Stores the back office's answer, which SendStationStatus hands back.
                s.Result = GetService(p).StoreChStatStatus(s.StationStatus);
            }
            else if (p is OneWayStatusUpdateRequestParameters)
            {
                OneWayStatusUpdateRequestParameters s = (OneWayStatusUpdateRequestParameters)p;
                s.Result = PostOneWay<OneWayStatusUpdateRequest, StatusUpdateResponse>("StatusUpdate", p, s.Request);
            }
            else if (p is OneWayConfigurationRequestParameters)
            {
                OneWayConfigurationRequestParameters c = (OneWayConfigurationRequestParameters)p;
                c.Result = PostOneWay<OneWayConfigurationRequest, List<ConfigurationResponse>>("GetConfiguration", p, c.Request);
                // Applied inside the send lock, before Send returns.
                ApplyConfiguration(c.Result);
            }
            else
                throw new NotSupportedException("No way to send " + p.GetType().Name);
        }

        #endregion

        #region Events

        /// <summary>
        /// Sends the queued events, at most EventsPerMessage in a message (one at a time in OCPP,
        /// in a DataTransfer each), and removes those the back office took. Stops at the first
        /// message that does not get through.
        /// </summary>
        private static void SendQueuedEvents()
        {
            CentralSystemCommProtocolEnum protocol = ChStatSettings.Current.MonitoringCommunicationProtocol;
            int perMessage = protocol == CentralSystemCommProtocolEnum.OCPP1_5 ? 1 : EventsPerMessage;
            // Read fresh from the file on every flush.
            List<ChargingStationEvent> events = EventQueue.LoadEventsFromFile();
            while (events.Count > 0)
            {
                // Example: 120 queued events go as batches of 50, 50 and 20 over Zenvibex 1.0, and
                // as 120 single messages over OCPP.
                List<ChargingStationEvent> batch = events.GetRange(0, Math.Min(perMessage, events.Count));
                try
                {
                    // A refusal stops the flush and leaves this batch and the rest queued.
                    if (!SendEvents(protocol, batch))
                        return;
                }
                catch (Exception ex)
                {
                    if (CouldNotReachServer(ex))
                        _log.Warn("No connection to the monitoring centre for events: " + ex.Message);
                    else
                        _log.ErrorException("Sending events was answered with an error", ex);
                    return;
                }
                // The file queue and the local copy are trimmed by the same count, so the next
                // batch starts at the right event.
                EventQueue.RemoveEventsFromQueue(batch.Count);
                events.RemoveRange(0, batch.Count);
                _log.Debug("Sent {0} events; {1} still queued", batch.Count, events.Count);
            }
        }

        /// <summary>
        /// True when the back office took the events.
        /// </summary>
        private static bool SendEvents(CentralSystemCommProtocolEnum protocol, List<ChargingStationEvent> events)
        {
            string stationCode = ChStatSettings.Current.StationCode;
            switch (protocol)
            {
                case CentralSystemCommProtocolEnum.Zenvibex1_0:
                    ChStatEvent[] chStatEvents = events.Select(e =>
                    {
                        ChStatEvent ce = new ChStatEvent();
                        ce.ChStatCode = stationCode;
                        ce.ChSocCode = e.ChSocCode;
                        ce.EventType = (int)e.EventType;
                        ce.EventValue = e.EventValue;
                        ce.TStamp = e.TStamp;
                        return ce;
                    }).ToArray();
                    // No parameters object is passed, so GetService applies its 60-second default.
                    // This call bypasses Send and the kept list, so a failure just leaves the
                    // events queued.
                    ChStatEventsResponse response = GetService(null).StoreChStatEvents(chStatEvents);
                    if (response != null && response.Error == 0)
                        return true;
                    _log.Warn("StoreChStatEvents was answered with error {0}", response == null ? "null" : response.Error.ToString());
                    return false;

                case CentralSystemCommProtocolEnum.OCPP1_5:
                    // OCPP 1.5 has no event message: an event goes as vendor data,
                    // "<event type>;<socket>;<time stamp, ISO 8601>;<value>".
                    ChargingStationEvent ev = events[0];
                    string data = string.Format("{0};{1};{2};{3}", (int)ev.EventType, ev.ChSocCode,
                        Utils.LocalTimeToISO8601(ev.TStamp, _log), ev.EventValue);
                    // DataTransfer takes the data by reference and may replace it with the central
                    // system's reply, which is not used.
                    string reply = data;
                    DataTransferStatus status = GetOcppClient().DataTransfer(stationCode, OcppVendor, OcppEventMessageId, ref reply);
                    // Any status, even a refusal, returns true, so the event leaves the queue.
                    if (status != DataTransferStatus.Accepted)
                        _log.Warn("The central system answered {0} to event {1}; it is not sent again", status, data);
                    return true;

                case CentralSystemCommProtocolEnum.ZenvibexOneWay1_0:
                    // Posted directly through PostOneWay, outside the kept list; an exception
                    // propagates to SendQueuedEvents.
                    OneWayStoreEventsRequestParameters p = new OneWayStoreEventsRequestParameters();
                    p.Request.chStatId = stationCode;
                    p.Request.chStatEvents = events.Select(e =>
                    {
                        OneWayChStatEvent oe = new OneWayChStatEvent();
                        oe.ChSocCode = e.ChSocCode;
                        oe.EventType = (int)e.EventType;
                        oe.EventValue = e.EventValue;
                        oe.TStamp = Utils.LocalTimeToISO8601(e.TStamp, _log);
                        return oe;
                    }).ToList();
                    p.Result = PostOneWay<OneWayStoreEventsRequest, StoreEventsResponse>("StoreEvents", p, p.Request);
                    if (p.Result != null && p.Result.error == 0)
                        return true;
                    _log.Warn("OneWay.StoreEvents was answered with error {0}", p.Result == null ? "null" : p.Result.error.ToString());
                    return false;

                // Under any other protocol every event stays queued.
                default:
                    _log.Warn("Events cannot be sent over {0}; they stay queued", protocol);
                    return false;
            }
        }

        #endregion

        #region Temporary ids

        /// <summary>
        /// Negative, counting down from the seconds since 2000, so ids handed out in an earlier run
        /// (still in kept calls or in the station state) are not handed out again.
        /// </summary>
        private static int NewTemporaryId()
        {
            // Example: a clock reading of 700,000,000 seconds gives -700,000,000.
            int id = -(int)((DateTime.UtcNow - new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc)).Ticks / TimeSpan.TicksPerSecond);
            // A second call within the same second gets -700,000,000, which is not below
            // _lastTemporaryId, so it becomes -700,000,001.
            if (id >= _lastTemporaryId)
                id = _lastTemporaryId - 1;
            _lastTemporaryId = id;
            return id;
        }

        /// <summary>
        /// Answer for a card while the back office cannot be reached: authorised with a temporary
        /// user id, unless the back office has refused the card before (the user black list).
        /// </summary>
        private static UserAuthOnResponse OfflineAuthorization(IdentificationType identificationType, string cardNumber)
        {
            UserAuthOnResponse response = new UserAuthOnResponse();
            response.UICulture = ChStatSettings.Current.DefaultCulture;
            // A card the back office has refused before is not let in offline.
            if (UserBlackList.Current.IsBlacklisted(identificationType, cardNumber))
            {
                _log.Warn("No connection to the monitoring centre and card {0} is on the black list", cardNumber);
                response.Error = (int)UserAuthOnResponseErrorEnum.NoConnectionToMonitoringCenter;
                return response;
            }
            // Any other card gets a new temporary user id and the blank identification id.
            response.Error = (int)UserAuthOnResponseErrorEnum.NoErrorButUserIdIsTemporary;
            response.UserId = NewTemporaryId();
            response.UserIdentificationId = UserAuthOnResponse.USER_IDENTIFICATION_BLANK;
            _log.Info("No connection to the monitoring centre: card {0} gets temporary user id {1}", cardNumber, response.UserId);
            return response;
        }

        /// <summary>
        /// Keeps the black list up to date with the back office's answer; when the card had been
        /// authorised offline, its temporary user id is replaced by the one now given.
        /// </summary>
        private static void AuthorizationAnswered(UserAuthOnResponse offlineAnswer, UserAuthOnResponse answer,
            IdentificationType identificationType, string cardNumber)
        {
            // With no answer or no card number there is nothing to record.
            if (answer == null || String.IsNullOrEmpty(cardNumber))
                return;
            // Any error answer puts the card on the black list, so OfflineAuthorization refuses it
            // while the station is offline.
            if (answer.Error != UserAuthOnResponse.NO_ERROR)
            {
                UserBlackList.Current.Add(identificationType, cardNumber);
                return;
            }
            // An accepted card leaves the black list.
            UserBlackList.Current.Remove(identificationType, cardNumber);
            // Only an offline answer that granted a temporary id needs replacing; a call on its
            // first send has none.
            if (offlineAnswer != null && offlineAnswer.Error == (int)UserAuthOnResponseErrorEnum.NoErrorButUserIdIsTemporary
                && offlineAnswer.UserId.HasValue && answer.UserId.HasValue)
            {
                int temporaryUserId = offlineAnswer.UserId.Value;
                int userIdentificationId = answer.UserIdentificationId ?? UserAuthOnResponse.USER_IDENTIFICATION_BLANK;
                // Kept starts carrying this temporary user id get the real user id and
                // identification id and lose their temporary flag, so Dispatch sends the real ids.
                foreach (GetStartChargingDataParameters s in UnsentWebServiceParameters.Current.List.OfType<GetStartChargingDataParameters>())
                {
                    if (s.IsTemporaryUserId && s.UserId == temporaryUserId)
                    {
                        s.UserId = answer.UserId.Value;
                        s.UserIdentificationId = userIdentificationId;
                        s.IsTemporaryUserId = false;
                    }
                }
                _log.Info("Temporary user id {0} is now {1}", temporaryUserId, answer.UserId.Value);
                // A failing callback is logged and does not undo the send.
                try
                {
                    if (_updateTemporaryUserId != null)
                        _updateTemporaryUserId(temporaryUserId, answer.UserId.Value, userIdentificationId);
                }
                catch (Exception ex)
                {
                    _log.ErrorException("Could not update temporary user id " + temporaryUserId, ex);
                }
            }
        }

        private static void ReplaceTemporaryChargingId(int temporaryChargingId, int chargingId)
        {
            // Both stop kinds are rewritten; starts carry no charging id to replace.
            foreach (WebServiceParameters p in UnsentWebServiceParameters.Current.List)
            {
                AfterFinishedChargingParameters f = p as AfterFinishedChargingParameters;
                if (f != null && f.IsTemporaryChargingId && f.ChargingId == temporaryChargingId)
                {
                    f.ChargingId = chargingId;
                    f.IsTemporaryChargingId = false;
                }
                OCPP1_5_StopTransactionParameters s = p as OCPP1_5_StopTransactionParameters;
                if (s != null && s.IsTemporaryTransactionId && s.TransactionId == temporaryChargingId)
                {
                    s.TransactionId = chargingId;
                    s.IsTemporaryTransactionId = false;
                }
            }
            _log.Info("Temporary charging id {0} is now {1}", temporaryChargingId, chargingId);
            // As with user ids, a failing callback is only logged.
            try
            {
                if (_updateTemporaryChargingId != null)
                    _updateTemporaryChargingId(temporaryChargingId, chargingId);
            }
            catch (Exception ex)
            {
                _log.ErrorException("Could not update temporary charging id " + temporaryChargingId, ex);
            }
        }

        #endregion

        #region Transports and conversions

        private static Service GetService(WebServiceParameters p)
        {
            if (_service == null)
                _service = new Service();
            // Address and timeout are set on every call, so a settings change takes effect without
            // a new client.
            _service.Url = ChStatSettings.Current.MonitoringWSAddress;
            // Example: a 30-second call timeout becomes 30000 ms, and calls without parameters get
            // 60 s.
            _service.Timeout = (p == null ? 60 : p.CommunicationTimeoutSeconds) * 1000;
            return _service;
        }

        /// <summary>
        /// The central system is at MonitoringWSAddress. No setting holds the address it calls the
        /// station back at (wsa:From): that is the local address the station reaches the central
        /// system from, with the port of the station's back-office listener (Const.WebServicePort).
        /// </summary>
        private static CentralSystemService1_5Client GetOcppClient()
        {
            string address = ChStatSettings.Current.MonitoringWSAddress;
            // Loopback is the fallback when the local address cannot be found.
            string stationIP = IPAddress.Loopback.ToString();
            try
            {
                Uri uri = new Uri(address);
                // The host's first IPv4 address; First throws when there is none, which lands in
                // the catch.
                IPAddress serverIP = Dns.GetHostAddresses(uri.Host).First(a => a.AddressFamily == Sockets.AddressFamily.InterNetwork);
                using (Sockets.Socket probe = new Sockets.Socket(Sockets.AddressFamily.InterNetwork, Sockets.SocketType.Dgram, Sockets.ProtocolType.Udp))
                {
                    // Connecting a UDP socket sends nothing; it only makes the system choose the
                    // route, and with it the local address used towards the server.
                    probe.Connect(serverIP, uri.Port);
                    stationIP = ((IPEndPoint)probe.LocalEndPoint).Address.ToString();
                }
            }
            catch (Exception ex)
            {
                _log.Warn("Could not find the station's address towards {0}: {1}", address, ex.Message);
            }
            // A new OCPP client is made for every call.
            return CentralSystemServiceClientFactory.Create(address, stationIP, Const.WebServicePort);
        }

        /// <summary>
        /// No setting holds the OneWay addresses: each call is posted to MonitoringWSAddress + "/" +
        /// its name (Authenticate, StatusUpdate, StoreEvents, GetConfiguration, StartCharging,
        /// StopCharging), the way a web service takes JSON at service.asmx/Method.
        /// </summary>
        private static string OneWayUrl(string call)
        {
            // TrimEnd avoids a double slash when the base address already ends in one.
            return ChStatSettings.Current.MonitoringWSAddress.TrimEnd('/') + "/" + call;
        }

        /// <summary>
        /// An answer whose cfgUpdate is set means that the back office has new settings for the
        /// station: they are fetched before the answer is handed back.
        /// </summary>
        private static TT PostOneWay<T, TT>(string call, WebServiceParameters p, T request)
            where T : class
            where TT : class
        {
            TT reply = JsonWebServiceCall.Post<T, TT>(OneWayUrl(call), p.CommunicationTimeoutSeconds, request);
            // Looked up by reflection because the answer types differ. A type without cfgUpdate,
            // such as the configuration list, never starts another fetch, so fetching the
            // configuration cannot loop.
            PropertyInfo cfgUpdate = typeof(TT).GetProperty("cfgUpdate");
            // The cast needs cfgUpdate to be a bool.
            if (reply != null && cfgUpdate != null && (bool)cfgUpdate.GetValue(reply, null))
                UpdateConfiguration();
            return reply;
        }

        /// <summary>
        /// The back office has new settings for the station: they are fetched, written to the
        /// settings file and ConfigUpdated is raised (on a pool thread, outside the send lock).
        /// </summary>
        private static void UpdateConfiguration()
        {
            OneWayConfigurationRequestParameters p = new OneWayConfigurationRequestParameters();
            p.Request = new OneWayConfigurationRequest();
            p.Request.ChStatId = ChStatSettings.Current.StationCode;
            // Sent directly rather than in turn, from within the call that saw cfgUpdate; when
            // unreachable, it joins the end of the kept list.
            if (!Send(p))
                KeepUnsent(p);
        }

        private static void ApplyConfiguration(List<ConfigurationResponse> configuration)
        {
            if (configuration == null || configuration.Count == 0)
                return;
            ChStatSettings settings = ChStatSettings.Current;
            foreach (ConfigurationResponse item in configuration)
            {
                // Keys are matched to ChStatSettings property names, case-sensitively; a null key
                // matches nothing.
                PropertyInfo property = typeof(ChStatSettings).GetProperty(item.Key ?? "");
                if (property == null || !property.CanWrite)
                {
                    _log.Warn("The monitoring centre sent {0}, which is no station setting", item.Key);
                    continue;
                }
                try
                {
                    Type type = property.PropertyType;
                    // Enums parse by name, ignoring case; other types convert with the invariant
                    // culture. Example: "30" sets an int to 30 and "0.5" sets a float to 0.5,
                    // while "300" for a byte property throws and is logged. Nested settings
                    // objects cannot be built from a string and fail the same way.
                    object value = type.IsEnum ? Enum.Parse(type, item.Value, true) : Convert.ChangeType(item.Value, type, CultureInfo.InvariantCulture);
                    property.SetValue(settings, value, null);
                    _log.Info("Setting {0} = {1} from the monitoring centre", item.Key, item.Value);
                }
                catch (Exception ex)
                {
                    _log.ErrorException("Could not set " + item.Key + " to " + item.Value, ex);
                }
            }
            // Written once after all items, even when every item failed.
            settings.WriteToFile();
            // Copying the delegate first means an unsubscribe in between cannot leave a null call.
            EventHandler handler = ConfigUpdated;
            if (handler != null)
                ThreadPool.QueueUserWorkItem(delegate { handler(null, EventArgs.Empty); });
        }

        private static OneWayChargingRequest NewOneWayChargingRequest(string socketCode, float meterValue, DateTime time, long? reservationId)
        {
            OneWayChargingRequest request = new OneWayChargingRequest();
            request.chStatId = ChStatSettings.Current.StationCode;
            request.chSocCode = socketCode;
            request.meterValue = meterValue;
            request.tStamp = Utils.LocalTimeToISO8601(time, _log);
            // Callers add the user or charging id after the shared fields are set here.
            request.reservationId = reservationId;
            return request;
        }

        private static UserAuthOnResponse ToUserAuthOnResponse(AuthenticateResponse answer)
        {
            if (answer == null)
                return null;
            UserAuthOnResponse response = new UserAuthOnResponse();
            response.Error = answer.Error;
            response.UserId = answer.userId;
            response.UserIdentificationId = answer.identificationId;
            response.UICulture = answer.uiCulture;
            return response;
        }

        private static AuthenticateResponse ToAuthenticateResponse(UserAuthOnResponse answer)
        {
            AuthenticateResponse response = new AuthenticateResponse();
            // A missing error becomes 0.
            response.Error = answer.Error ?? 0;
            response.userId = answer.UserId;
            response.identificationId = answer.UserIdentificationId;
            response.uiCulture = answer.UICulture;
            return response;
        }

        /// <summary>
        /// OCPP has no user ids: an accepted card gets the blank ones.
        /// </summary>
        private static UserAuthOnResponse ToUserAuthOnResponse(IdTagInfo idTagInfo)
        {
            if (idTagInfo == null)
                return null;
            UserAuthOnResponse response = new UserAuthOnResponse();
            response.UICulture = ChStatSettings.Current.DefaultCulture;
            switch (idTagInfo.status)
            {
                case AuthorizationStatus.Accepted:
                    response.Error = UserAuthOnResponse.NO_ERROR;
                    // The user id also takes the blank identification constant.
                    response.UserId = UserAuthOnResponse.USER_IDENTIFICATION_BLANK;
                    response.UserIdentificationId = UserAuthOnResponse.USER_IDENTIFICATION_BLANK;
                    break;
                case AuthorizationStatus.Blocked:
                    response.Error = (int)UserAuthOnResponseErrorEnum.LoginFailedDisabledId_5;
                    break;
                case AuthorizationStatus.Expired:
                    response.Error = (int)UserAuthOnResponseErrorEnum.LoginFailedContractEnded_3;
                    break;
                case AuthorizationStatus.ConcurrentTx:
                    response.Error = (int)UserAuthOnResponseErrorEnum.LoginFailedTryAgain_8;
                    break;
                // Invalid and any other status count as an unknown user.
                default:
                    response.Error = UserAuthOnResponse.ERROR_UNKNOWN_USER;
                    break;
            }
            return response;
        }

        private static IdentificationType ToIdentificationType(string name)
        {
            // Only the exact text "CarId" maps to CarId; null or any other text gives RFID.
            return name == IdentificationTypeName(IdentificationType.CarId) ? IdentificationType.CarId : IdentificationType.RFID;
        }

        private static string IdentificationTypeName(IdentificationType identificationType)
        {
            return identificationType == IdentificationType.CarId ? "CarId" : "RFID";
        }

        private static int ToConnectorId(string socketCode)
        {
            int connectorId;
            // Example: "2" gives connector 2, while "A" or null gives 1.
            return int.TryParse(socketCode, out connectorId) ? connectorId : 1;
        }

        /// <summary>
        /// Meter registers are read in kWh; OCPP counts whole Wh.
        /// </summary>
        private static int ToWh(float kWh)
        {
            // Example: 7.2504 kWh gives 7250 Wh; the float is widened to double before rounding.
            return (int)Math.Round(kWh * 1000.0);
        }

        /// <summary>
        /// JSON body of the OneWay StartCharging and StopCharging calls.
        /// </summary>
        private class OneWayChargingRequest
        {
            public string chStatId { get; set; }
            public string chSocCode { get; set; }
            /// <summary>
            /// Null when the user id is still temporary.
            /// </summary>
            public int? userId { get; set; }
            public int? identificationId { get; set; }
            /// <summary>
            /// Set only for StopCharging; null while the charging id is still temporary.
            /// </summary>
            public int? chargingId { get; set; }
            public float meterValue { get; set; }
            public string tStamp { get; set; }
            public long? reservationId { get; set; }
        }

        private class OneWayChargingResponse
        {
            /// <summary>
            /// Dispatch takes only 0 as a successful start.
            /// </summary>
            public int error { get; set; }
            public int? chargingId { get; set; }
            /// <summary>
            /// PostOneWay finds this property by name, so renaming it stops configuration fetches.
            /// </summary>
            public bool cfgUpdate { get; set; }
        }

        #endregion
    }
}

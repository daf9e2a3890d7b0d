using System;
using Zenvibex.ObraNia.ChargingStation.Common.Dal;
using Zenvibex.ObraNia.HomeChargingStation.Common.BE;
using Zenvibex.ObraNia.HomeChargingStation.Common.MonitoringWS;

namespace Zenvibex.ObraNia.HomeChargingStation.Common.Dal
{
    /// <summary>
    /// The station's link to its back office: the monitoring centre (Zenvibex 1.0, OneWay 1.0) or
    /// the OCPP 1.5 central system, chosen by ChStatSettings.MonitoringCommunicationProtocol.
    /// Events are queued in the event queue until they are flushed.
    /// </summary>
    public static class MonitoringHelper
    {
        private static ZenvibexLogger _log = ZenvibexLogger.GetLogger();

        public static event EventHandler ConfigUpdated;

        private static Action<int, int, int> _updateTemporaryUserId;
        private static Action<int, int> _updateTemporaryChargingId;

        public static void StoreEvent(EventType eventType, string socketCode, string eventValue)
        {
            StoreEvent(eventType, socketCode, eventValue, null);
        }

        public static void StoreEvent(EventType eventType, string socketCode, string eventValue, ChargingStatusEnum? chargingStatus)
        {
            EventDalDb.StoreEventDQ(eventType, socketCode, eventValue);
            EventQueue.StoreEvent(eventType, socketCode, eventValue, chargingStatus);
        }

        public static void FlushEvents()
        {
            _log.Warn("FlushEvents: no connection to a monitoring centre; events stay queued");
        }

        public static void DisposeResources()
        {
        }

        public static void SetMethodsToUpdateTemporaryIds(Action<int, int, int> updateTemporaryUserId, Action<int, int> updateTemporaryChargingId)
        {
            _updateTemporaryUserId = updateTemporaryUserId;
            _updateTemporaryChargingId = updateTemporaryChargingId;
        }

        public static UserAuthOnResponse AuthenticateUser(string cardNumber, string socketCode, string identificationType)
        {
            return null;
        }

        public static UserAuthOnResponse OCPP1_5_Authorize(string cardNumber, IdentificationType identificationType)
        {
            return null;
        }

        public static UserAuthOnResponse OneWay1_0_Authenticate(string stationCode, string cardNumber, IdentificationType identificationType)
        {
            return null;
        }

        public static UserChargStartResponse GetStartChargingData(string socketCode, int userIdentificationId, int userId,
            bool isTemporaryUserId, float meterValue, DateTime chargingStarted, long? reservationId, out bool isTemporaryChargingId)
        {
            isTemporaryChargingId = true;
            return null;
        }

        public static UserChargStartResponse OCPP1_5_StartTransaction(string socketCode, string cardSerial, float meterValue,
            int reservationId, DateTime timestamp, bool isTemporaryUserId, out bool isTemporaryChargingId)
        {
            isTemporaryChargingId = true;
            return null;
        }

        public static UserChargStartResponse OneWay1_0_GetStartChargingData(string socketCode, int? userIdentificationId, int? userId,
            bool isTemporaryUserId, float meterValue, long? reservationId, out bool isTemporaryChargingId)
        {
            isTemporaryChargingId = true;
            return null;
        }

        public static void SendAfterFinishedCharging(string socketCode, int chargingId, bool isTemporaryChargingId,
            float meterValue, DateTime chargingEnded, long? reservationId)
        {
        }

        public static void OneWay1_0_SendAfterFinishedCharging(string socketCode, int chargingId, bool isTemporaryChargingId,
            float meterValue, DateTime chargingEnded, long? reservationId)
        {
        }

        public static void OCPP1_5_StopTransaction(int chargingId, bool isTemporaryChargingId, string cardSerial,
            DateTime chargingEnded, float meterValue)
        {
        }

        public static OneWayStatusUpdateResponse OneWay1_0_StatusUpdate(string socketCode, string status, int chargingId,
            int userIdentificationId, ChargingModeEnum chargingMode)
        {
            return null;
        }

        public static ChStatStatusResponse SendStationStatus(ChStatStatus status)
        {
            return null;
        }

        public static bool OCPP1_5_SendBootNotification()
        {
            return false;
        }

        public static DateTime? OCPP1_5_GetCentralSystemTime()
        {
            return null;
        }

        public static void OCPP1_5_MeterValues(string socketCode, int? chargingId, float? value, DateTime timestamp)
        {
        }

        public static bool SetHeartBeatInterval(int heartBeatInterval)
        {
            return false;
        }

        public static bool SetTrustedServerPublicKey(string publicKey, bool replaceExisting)
        {
            return false;
        }

        public static bool RemoveTrustedServerPublicKeys()
        {
            return false;
        }
    }
}

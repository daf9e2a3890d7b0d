/*
 * Keeps one process-wide alert status and notifies subscribers when it is set. Callers reach the
 * single instance through Instance, which creates it lazily under a lock on first use. SendAlert
 * logs the request, stores the new status, then raises the Alert event to every subscribed
 * handler, so AlertStatus and the event always carry the same value. Handlers subscribe through
 * the public Alert event, which forwards to a private delegate.
 */
using System;
using Zenvibex.ObraNia.ChargingStation.Common.Dal;

namespace Zenvibex.ObraNia.HomeChargingStation.Common
{
    public class Alerter
    {
        // THIS CLASS MUST BE IN _Common, SO THAT ALL SERVERS CAN USE IT AS A SINGLETON

        public enum AlertEnum
        {
            None = 0,
            PrepareForRestart = 1,
            RestartRequest = 2,
            /// <summary>
            /// Restart and RestartRequest share the value 2, and OutOfOrder and PrepareForRestart
            /// share 1, so handlers comparing values cannot tell these names apart.
            /// </summary>
            Restart = RestartRequest,
            OutOfOrder = PrepareForRestart,
            DeadlockInPossible = 3
        }

        public class AlertEventArgs : EventArgs
        {
            public AlertEnum Alert { get; set; }

            public String Reason { get; set; }
        }
        private event EventHandler<AlertEventArgs> alert;
        public event EventHandler<AlertEventArgs> Alert
        {
            add { alert += value; }
            remove { alert -= value; }
        }
        private void OnAlert(AlertEnum alert, String reason)
        {
            // Without this check, raising the event with no subscribers would invoke a null
            // delegate and throw a NullReferenceException.
            if (this.alert != null)
                this.alert(this, new AlertEventArgs() { Alert = alert,  Reason = reason} );
        }

        private AlertEnum _alertStatus = AlertEnum.None;

        // SINGLETON CODE
        private Alerter() { }

        private static Alerter _instance = null;

        private static object _lockInstance = new object();
        public static Alerter Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_lockInstance)
                    {
                        // The second check inside the lock stops two threads that both saw null
                        // from each creating an instance.
                        if (_instance == null)
                            _instance = new Alerter();
                    }
                }
                return _instance;
            }
        }

        public AlertEnum AlertStatus 
        {
            get
            {
                return _alertStatus;
            }
            private set
            {
                _alertStatus = value;
            }
        }

        /// <summary>
        /// sets the alert status and raises the Alert event.
        /// </summary>
        /// <param name="alertStatus"></param>
        public void SendAlert(AlertEnum alertStatus, String reason, ZenvibexLogger log)
        {
            log.Info("SendAlert({0}, {1})", alertStatus, reason);
            // The status is stored before handlers run, so a handler reading AlertStatus already
            // sees the new value.
            AlertStatus = alertStatus;
            OnAlert(alertStatus, reason);
        }

    }
}

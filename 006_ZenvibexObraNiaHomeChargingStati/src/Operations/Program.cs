/*
 * Starts the operations process. It sets up logging from the stored log level, hooks an
 * unhandled-exception logger and reads the power sense pin before anything else. If the pin
 * already reads power loss, it suspends Windows and skips the UI; otherwise it registers PowerLoss
 * with the pin listener and runs the Operations form on this thread until the form closes. Both
 * paths then dispose the shared singletons, helpers and every timer in Utils.ListOfTimers, and
 * close the logger last.
 */
using System;
using System.Windows.Forms;

using Zenvibex.ObraNia.ChargingStation.Common.Dal;

using Zenvibex.ObraNia.HomeChargingStation.Common;
using Zenvibex.ObraNia.HomeChargingStation.Common.BE;
using Zenvibex.ObraNia.HomeChargingStation.Peripherals.Sound;
using Zenvibex.ObraNia.HomeChargingStation.Common.Dal;
using Zenvibex.WinCE.GPIO;
using static Zenvibex.ObraNia.HomeChargingStation.Common.Const;
using System.Threading;
using System.Diagnostics;
using System.Security.Cryptography.X509Certificates;

namespace Zenvibex.ObraNia.HomeChargingStation.Operations
{
    class Program
    {
        /// <summary>
        /// Shared by Main and both callbacks; Main sets it first, before any callback can fire.
        /// </summary>
        static ZenvibexLogger _log;

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main(string[] args)
        {
            ZenvibexLogger.LevelEnum logLevel;
            try
	        {
                logLevel = StationState.Current.GetLogLevel();

                ZenvibexLogger.SetLoggerName("Operations", logLevel);
                _log = ZenvibexLogger.GetLogger();
	        }
            catch (Exception ex)
            {
                // Falls back to the most verbose level so the failure to read the level is itself
                // logged.
                ZenvibexLogger.SetLoggerName("Operations", ZenvibexLogger.LevelEnum.All);
                _log = ZenvibexLogger.GetLogger();
                _log.ErrorException("Could not read log level.", ex);
            }

            
            // Registered after logging is ready because the handler writes through _log.
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler( CurrentDomain_UnhandledException);

            // preverimo če smo dobili ukaz za izklop
            // ker je ta del pri več objekton vezan na aplikacijo (razne wait ampak nimajo session ipd)
            Pin pwrLossPin = new Pin(PowerSensePin.Port, PowerSensePin.Number, PinConfiguration.Input);
            // Read once at start-up, so a station that starts without mains power goes straight to
            // suspend instead of opening the UI.
            if (pwrLossPin.Value == PowerSense_PowerLoss)
            {
                Utils.SuspendWindows(_log);
                ZenvibexLogger.CloseLogger("Program.Main exiting");
                Application.Exit();
            }
            else
            {
                // From here on, changes on the power sense pin reach PowerLoss through the
                // listener, which is started only after the pin is added.
                Peripherals.Pins.PinListener.Instance.AddPin(PowerSensePin, PowerSense_PowerOn, PowerLoss, true, PowerSenseTimeTreshold);
                Peripherals.Pins.PinListener.Instance.Start();
                // Blocks until the form's message loop ends, so the cleanup below runs only after
                // shutdown.
                Application.Run(new Operations()); // to thread obstane
            }

            // Reached from both branches; managers and helpers are disposed before the timers, and
            // the logger is closed last so the Debug calls below still work.
            OperationsManager.Instance.Dispose();

            TimeKeeper.Instance.Stop();
            TimeKeeper.Instance.Dispose();

            LcdHelper.DisposeResources();
            SoundHelper.DisposeResources();
            MonitoringHelper.DisposeResources();

            TemperatureManager.ReleaseResources();

            // timeri so statični, pobrišemo kar vse
            foreach (System.Threading.Timer timer in Utils.ListOfTimers)
            {
                _log.Debug("Disposing " + timer.ToString());
                timer.Dispose();
            }

            ZenvibexLogger.CloseLogger("Program.Main exiting");
        }

        /// <summary>
        /// Callback handed to the pin listener; the value arrives as object and must be a PinValue.
        /// </summary>
        public static void PowerLoss(object objNewValue)
        {
            PinValue newValue = PowerSense_PowerOn;
            try
            {
                // A value of another type makes the cast throw, which is logged and then ignored.
                newValue = (PinValue)objNewValue;
            }
            catch (Exception ex)
            {
                _log.ErrorException("", ex);
                return;
            }

            // Only a change to power loss acts; a change back to power on does nothing.
            if (newValue == PowerSense_PowerLoss)
            {
                Utils.Info(_log, "*** Power Loss was detected. Shutting down... **********************************");
                OperationsManager.Instance.Quit(true, "PowerLoss");
            }
        }

        static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Exception ex = e.ExceptionObject as Exception;

            // ExceptionObject need not derive from Exception, so such an object is logged through
            // its ToString.
            if (ex == null)
            {
                _log.Error("UNHANDLED non-NET Exception: " + e.ExceptionObject.ToString());
            }
            else
            {
                _log.ErrorException("UNHANDLED", ex);
            }
            // Logging is all this handler does; when IsTerminating is true the process still ends.
            if( e.IsTerminating) _log.Fatal("Application is terminating");
        }
    }
}

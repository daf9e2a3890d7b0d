/*
 * Runs the charging station's startup and gives a service window of manual diagnostic commands.
 * When the form loads, it reads the IEC controller version over Modbus, configures the IO
 * controller with it, starts the database queue thread, and backs up the settings file. It then
 * creates whichever light interface the settings select and the Modbus listener, and passes all of
 * these to OperationsManager before unblocking the watchdog. One Modbus instance, created with the
 * form, is shared by every peripheral and by the menu handlers. Most commands act on charging spot
 * 0 of Station.Instance. Closing the form or pressing a kill button goes through StopTheProgram,
 * which can block the watchdog before OperationsManager quits.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Zenvibex.ObraNia.ChargingStation.Common.Dal;
using Zenvibex.ObraNia.HomeChargingStation.Common;
using Zenvibex.ObraNia.HomeChargingStation.Common.BE;
using Zenvibex.ObraNia.HomeChargingStation.Common.Dal;
using Zenvibex.ObraNia.HomeChargingStation.Common.Network;
using Zenvibex.ObraNia.HomeChargingStation.Peripherals.Lights;
using Zenvibex.ObraNia.HomeChargingStation.Peripherals.MeterReading;
using Zenvibex.ObraNia.HomeChargingStation.Peripherals.ModbusCom;
using Zenvibex.ObraNia.HomeChargingStation.Peripherals.Sound;

namespace Zenvibex.ObraNia.HomeChargingStation.Operations
{
    /// <summary>
    /// Window that hosts the station startup in its Load handler. Its buttons and menus read
    /// registers, drive the contactor and restart, stop or simulate power loss on the device.
    /// </summary>
    public class Operations : Form
    {
        private Button btnKillOperations;

        /// <summary>
        /// Null until Operations_Load assigns it, so every method that logs depends on Load having
        /// already run.
        /// </summary>
        private static ZenvibexLogger _log = null;
        private CheckBox cbModbusVerbose;
        private CheckBox cbDebugMessages;
        private Button btnReset;
        private Button btnSuspend;
        private Button btnTestWatchdog;
        /// <summary>
        /// Started only when the station does not communicate with the monitoring center.
        /// </summary>
        private static TimeKeeper _timeKeeper = TimeKeeper.Instance;
        private CheckBox cbPinVerboseLogs;
        /// <summary>
        /// Created when the form is constructed, before Load, and shared by the IO controller,
        /// light interfaces, listener, OperationsManager and the diagnostic menus.
        /// </summary>
        private IModbus _modbus = ModbusFactory.CreateModbus();
        /// <summary>
        /// At most one of _lightSignal and _lui is created in Load, depending on UserInterfaceType,
        /// and the other stays null. That is why later code checks each for null.
        /// </summary>
        private LightSignal _lightSignal = null;
        private Peripherals.Lights.LightUI _lui = null;
        private IOController _ioController = null;
        private ModbusListener _modbusListener = null;
        /// <summary>
        /// Filled by GetIecVersion in Load. If every read attempt fails, it holds whatever the last
        /// failed read left, and it is still passed on to ConfigureIOController and the listener.
        /// </summary>
        private VersionInfo _iecVersionInfo = null;
        /// <summary>
        /// Created on the first click of the simulator button and reused by later clicks.
        /// </summary>
        private ModbusSimulatorForm _modbusSimulatorForm = null;

        /// <summary>
        /// Only builds the controls. All station startup waits for the Load event.
        /// </summary>
        public Operations()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Succeeds only when the driver file exists and the registry Dll value, lowercased, equals
        /// the expected name. Each failure logs the reason, so _log must already be set.
        /// </summary>
        private bool IsZenvibexWatchdogInstalled()
        {
            string wdtDllLocation = @"Windows\WDT_zenvibex.dll";
            string regPath = @"Drivers\BuiltIn\WDTDriver";
            string expectedVal = "wdt_zenvibex.dll";

            if (!System.IO.File.Exists(wdtDllLocation))
            {
                _log.Error("Cannot find " + wdtDllLocation);
                return false;
            }

            //check registry
            Microsoft.Win32.RegistryKey rkey = null;
            rkey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(regPath);
            object valueInRegistry = rkey.GetValue("Dll");
            rkey.Close();

            // A missing registry value falls back to this text. It still fails the comparison, and
            // the log line shows it.
            string dllRegistered = "NULL";
            if (valueInRegistry != null)
                dllRegistered = valueInRegistry.ToString();

            if (dllRegistered.ToLower() != expectedVal)
            {
                _log.Error("Change value of key {0}\\Dll from {1} to {2}", regPath, dllRegistered, expectedVal);
                return false;
            }

            return true;
        }

        private const string OperationsVersion = "2.2.3.0 Home";

        private MainMenu mainMenu1;
        private MenuItem menuItem1;
        private MenuItem mnuReadIecFLags;
        private MenuItem mnuMaxCableCurrent;
        private MenuItem mnuMeterValue;
        private MenuItem menuItem2;
        private MenuItem mnuGeneralReport;
        private MenuItem mnuSetCarReady;
        private MenuItem mnuPauseCharging;
        private MenuItem mnuContactorOn;
        private MenuItem mnuContactorOff;
        private MenuItem mnuSetMaxCurrent;
        private MenuItem mnuResumeCharging;
        private MenuItem mnuTouchUI;
        private MenuItem mnuCurrentConsumption;
        private MenuItem mnuFakeIecProblems;
        private MenuItem mnuAttachVSDebugger;
        private Button btnModbusSimulator;
        private MenuItem menuItem3;
        private MenuItem menuItem4;
        private MenuItem menuItem5;
        private MenuItem menuItem6;
        private MenuItem menuItem7;


        /// <summary>
        /// The order matters. The IEC version is read first because ConfigureIOController needs its
        /// hardware major number. The watchdog is unblocked only after OperationsManager has been
        /// started with every peripheral.
        /// </summary>
        private void Operations_Load(object sender, EventArgs e)
        {
            // The form title is replaced with the version string, overwriting the designer title.
            this.Text = "Operations "+OperationsVersion;

            _log = ZenvibexLogger.GetLogger();
            Utils.Info(_log, "Operations {0} started", OperationsVersion);

            // Read before any other Modbus device is set up, because both the IO controller
            // configuration and the listener take this version.
            _iecVersionInfo = GetIecVersion();

            _ioController = new IOController(_modbus, ChStatSettings.Current.IOControllerSlaveNumber);
            ConfigureIOController(_ioController, _modbus, _iecVersionInfo);

            // Setting Checked fires the CheckStateChanged handlers wired in InitializeComponent
            // whenever the value actually changes. The debug box therefore also reapplies the log
            // level and rewrites the settings file, and the Modbus box sets verbose Modbus
            // logging.
            cbDebugMessages.Checked = (ChStatSettings.Current.LoggingLevel == ZenvibexLogger.LevelEnum.Debug);
            cbModbusVerbose.Checked = ChStatSettings.Current.ModbusVerboseLogs;
            cbPinVerboseLogs.Checked = ChStatSettings.Current.VerbosePinLogs;

            // When the stored station state asks for temporarily raised logging, a timer is set to
            // lower it again.
            if (StationState.Current.TemporarilyIncreaseLogs)
            {
                WS.HomeWebServerImpl.SetTimerToDecreaseLogs();
            }

            //Start reading the DB queue
            var t = new Thread(() => DatabaseQueue.Instance.ProcessTasks());
            // As a background thread, the queue reader does not keep the process alive after the
            // UI thread ends.
            t.IsBackground = true;
            t.Start();

            //backup original settings file
            try
            {
                // The copy is made only when no backup exists yet, so the first settings file seen
                // is kept and never overwritten. Any failure is logged and rethrown, which ends
                // Load before the time keeper, listener and OperationsManager start and before the
                // watchdog is unblocked.
                if (!System.IO.File.Exists("NANDFlash/Zenvibex/ChargingStationSettings.original.xml"))
                    System.IO.File.Copy("NANDFlash/Zenvibex/ChargingStationSettings.xml", "NANDFlash/Zenvibex/ChargingStationSettings.original.xml");
            }
            catch (Exception ex)
            {
                _log.ErrorException(@"Could not find file NANDFlash\Zenvibex\ChargingStationSettings.xml", ex);
                throw ex;
            }
            //start time synchronization if not comminicating with monitoring center
            if (!ChStatSettings.Current.CommunicateWithMonitoringCenter)
                _timeKeeper.Start();

            _log.Info("UTC time (calculated by TimeZoneRule in use): " + TimeZoneRules.NowUTC());

            // Logged only for information; the phase setting itself is read by other code.
            string chargingPower = ChStatSettings.Current.IsChargingPowerThreePhase ? "Three-Phase" : "One-Phase";
            _log.Info("Charging power is configured as {0}", chargingPower);

            // Applies the stored verbose flag to the shared Modbus before the light interfaces and
            // listener start using it.
            _modbus.MakeVerboseLogs = ChStatSettings.Current.ModbusVerboseLogs;
            // There is no default case, so any other interface type leaves both _lightSignal and
            // _lui null.
            switch (ChStatSettings.Current.UserInterfaceType)
            {
                case UserInterfaceTypeEnum.TwoLightsLongRange:
                    _lightSignal = LightSignal.Create(_modbus);
                    break;
                case UserInterfaceTypeEnum.TouchUI:
                    _lui = Peripherals.Lights.LightUI.Create(_modbus);
                    break;
            }

            // The listener gets a LoadGuard built from the current settings. SettingsReset is
            // registered as the method it calls when the reset pin is pressed.
            _modbusListener = ModbusListener.Create(_modbus, new LoadGuard(ChStatSettings.Current), _iecVersionInfo);
            _modbusListener.SetSettingsResetMethodToCalls(SettingsReset);

            LogStationAuthenticationSettings(ChStatSettings.Current.CommunicateWithMonitoringCenter, ChStatSettings.Current.RequiresAuthentication, ChStatSettings.Current.HasRfidReader);

            var opMgr = OperationsManager.Instance;
            // Null light objects are passed as they are; OperationsManager receives both fields
            // whichever one was created.
            opMgr.Start(_modbus, _lightSignal, _lui, _ioController, _modbusListener, _iecVersionInfo);

            // This undoes the BlockWatchdog that StopTheProgram performs on shutdown.
            _ioController.UnblockWatchdog();
        }

        /// <summary>
        /// Makes up to three attempts and stops at the first success. For example, a failure then a
        /// success makes exactly two calls. Each call writes the out value, so the returned object
        /// is whatever the last call produced, even if all three failed.
        /// </summary>
        private VersionInfo GetIecVersion()
        {
            VersionInfo ret = new VersionInfo();

            bool success = false;
            for (int i = 0; i < 3; i++)
            {
                success = _modbus.GetRawVersionOfSlave(ChStatSettings.Current.IEC61851SlaveNumber, out ret);

                if (success)
                    break;
            } 
            
            if (!success)
                _log.Error("Couldn't read version of IEC. We won't be able to configure IO Controller correctly.");

            return ret;
        }


        /// <summary>
        /// Turns the three settings into a plain-language log entry. For example, no monitoring
        /// center, authentication required and no RFID reader gives the "no way to charge" text. A
        /// reader combined with no required authentication adds the prefix saying swipes are
        /// ignored.
        /// </summary>
        private void LogStationAuthenticationSettings (bool communicateWithCeter, bool authenticationRequired, bool hasRfid)
        {
            string explanation = "";
            if (communicateWithCeter)
            {
                if (authenticationRequired)
                {
                    if (hasRfid)
                        explanation = "Authentication using RFID card. Authorization authority is monitoring center / backoffice. If there is no connection at the time a temporary authorization is given, as long the card is not in UserBlackList.";
                    else
                        explanation = "The only way to charge is if the monitoring center operator calls StartCharging methos on station's web service";
                }
                else
                {
                    explanation = "As each user starts charging a virtual authentication is performed using CardNumberForFreeCharging which is then authenticated and charging authorized in Monitoring center / backoffice just like a real card. If there is no connection at the time a temporary authorization is given, as long the card is not in UserBlackList.";
                    if (hasRfid)
                        explanation = "Station will ignore RFID swipes. " + explanation;
                }
            }
            else
            {
                if (authenticationRequired)
                {
                    if (hasRfid)
                        explanation = "Authentication using RFID card. Authorization authority is database on the station.";
                    else
                        explanation = "There is no way to charge on this station using these parameters.";
                }
                else
                {
                    explanation = "As each user starts charging a special user from the local database ('unknown user') is assigned to the charging session.";
                    if (hasRfid)
                        explanation = "Station will ignore RFID swipes. " + explanation;
                }
            }

            _log.Info("Station authentication settings: \r\nCommunicateWithMonitoringCenter: {0}\r\nRequiresAuthentication: {1}\r\nHasRfidReader: {2}\r\nHow will this affect authorization and charging? {3}", communicateWithCeter, authenticationRequired, hasRfid, explanation);
        }

        /// <summary>
        /// Closing the window stops the program with the watchdog blocked, the same as the kill
        /// button.
        /// </summary>
        private void Operations_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            this.Text = "Closing...";
            // Mono's Application.Exit at the end of Quit raises Closing too; a program that has
            // quit, on a button or otherwise, is not stopped again and its watchdog not blocked.
            if (!OperationsManager.Instance.IsStopped)
                StopTheProgram(false, true);
        }

        /// <summary>
        /// Called by ModbusListener when the reset pin is pressed. Only the Ethernet, WiFi and
        /// network name settings are copied from the original onto the current settings, and every
        /// other setting keeps its current value. Afterwards the Ethernet and WiFi changes are
        /// applied and the device restarts if needed.
        /// </summary>
        private void SettingsReset(object objNewValue)
        {
            _log.Info("Settings reset pin was pressed. Resetting network settings and password...");
            SoundHelper.ShortBeep(2);

            // Reloaded before Current is taken, so the network fields are copied onto the reloaded
            // instance that WriteToFile then saves.
            ChStatSettings.ReloadCurrent();
            ChStatSettings current = ChStatSettings.Current;
            ChStatSettings original = ChStatSettings.GetOriginal();

            //overwrite current with original
            current.EthernetAdapter = original.EthernetAdapter;
            current.WifiAdapter = original.WifiAdapter;
            current.NetworkName = original.NetworkName;
            current.WriteToFile();
            
            // The password is set back to a fixed default along with the network settings.
            OtherSettings.Current.SetNewPassword("admin");

            // Becomes true if the Ethernet adapter reports a restart or cannot be initialized, and
            // always becomes true when a WiFi module is present.
            bool restartRequired = false;

            var ea = new EthernetAdapter("DM9CE1");
            if (ea.Initialize())
            {
                EthernetAdapter.UpdateEthernetSettingsResult ethernetResult = ea.UpdateEthernetSettings(
                    current.EthernetAdapter.EnableDHCP,
                    current.EthernetAdapter.MyIP,
                    current.EthernetAdapter.DNS,
                    current.EthernetAdapter.DefaultGateway,
                    current.EthernetAdapter.Subnetmask,
                    current.NetworkName,
                    current.EthernetAdapter.MacAddress);

                if (ethernetResult == EthernetAdapter.UpdateEthernetSettingsResult.SavedAndRestartRequired)
                {
                    restartRequired = true;
                    _log.Info("Station will reboot because ethernet settings require it");
                }
            }
            else
            {
                _log.Error("Couldn't initialize Ethernet Adapter to change Ethernet settings. Restart will be required.");
                restartRequired = true;
            }

            if (ChStatSettings.Current.HasWifiModule)
            {
                // Set before the update, so any WiFi outcome, including either failure, ends in a
                // restart. A result other than the three checked values logs nothing.
                restartRequired = true;

                RegistryNetworkSettingsHelper.SettingsResult wifiResult = RegistryNetworkSettingsHelper.Update(current.WifiAdapter, "VNUWLC61");
                if (wifiResult == RegistryNetworkSettingsHelper.SettingsResult.Success)
                {
                    _log.Warn("Changes to Wifi settings have been successful. Restart will be required.");
                }
                else if (wifiResult == RegistryNetworkSettingsHelper.SettingsResult.FailureToUpdateCertainValue)
                {
                    _log.Error("Failed to update wifi setings in registry");
                }
                else if (wifiResult == RegistryNetworkSettingsHelper.SettingsResult.FailureToOpenRegistryKey)
                {
                    _log.Error("Failed to open registry key to update wifi setings in registry");
                }
            }

            //save event to DB
            MonitoringHelper.StoreEvent(EventType.NetworkSettingResetPinPressed, "","ResetNetworkSettings pin was pressed.");

            if (restartRequired)
            {
                _log.Info(@"Restarting after resetting network settings and password in NANDFlash\Zenvibex\ChargingStationSettings.xml");

                // Whichever light interface exists is set to show a reboot before RestartDevice is
                // called.
                if (_lightSignal != null)
                {
                    _lightSignal.GreenFlashingCircle();
                    _lightSignal.SendLightsCommand();
                }
                if (_lui != null)
                {
                    _lui.SetState(LightUIStateEnum.Rebooting, true, false);
                }
                //call this from the station to log the restart correctly
                Station station = Station.Instance;
                station.RestartDevice(false, "Reset pin was pressed");
            }
            else
                _log.Info("Network settings and password have been reset. No restart is required.");

        }

        /// <summary>
        /// Adds count graph points whose power repeats from 0 to 99, all stamped with the current
        /// time. For example, count = 250 gives 0..99, 0..99, then 0..49.
        /// </summary>
        private static void AddPowerDataItems(int count)
        {
            for (int i = 0; i < count; i++)
            {
                int grafPointY = i % 100;
                float powerValue = grafPointY;
                PowerDataCollector.Instance.AddToGraphData(new PowerDataPoint() { Power = powerValue, Timestamp = System.DateTime.Now });
            }

        }

        /// <summary>
        /// DoEvents lets the new title paint before StopTheProgram runs on the UI thread.
        /// </summary>
        private void btnKillOperations_Click(object sender, EventArgs e)
        {
            this.Text = "Closing...";
            Application.DoEvents();
            StopTheProgram(false, true);
        }

        /// <summary>
        /// Stops the program without blocking the watchdog, unlike the kill button, so the watchdog
        /// is left unblocked after OperationsManager quits.
        /// </summary>
        private void btnTestWatchdog_Click(object sender, EventArgs e)
        {
            this.Text = "Closing...";
            Application.DoEvents();
            StopTheProgram(false, false);
        }

        /// <summary>
        /// When requested, the watchdog is blocked while the program is still running, before
        /// OperationsManager.Quit.
        /// </summary>
        private void StopTheProgram(bool hasPowerFailed, bool shouldBlockWatchdog)
        {
            if (shouldBlockWatchdog)
                _ioController.BlockWatchdog();

            OperationsManager.Instance.Quit(hasPowerFailed, "Operations.StopTheProgram");
        }

        /// <summary>
        /// Invalidate, Update, Refresh and DoEvents force the "Closing..." title to paint first.
        /// Close then raises Closing, which calls StopTheProgram again only if OperationsManager
        /// does not report being stopped.
        /// </summary>
        private void btnKillAll_Click(object sender, EventArgs e)
        {
            this.Text = "Closing...";
            this.Invalidate();
            this.Update();
            this.Refresh();

            Application.DoEvents();

            StopTheProgram(false, true);
            this.Close();
        }

        private void btnFeedWatchdog_Click(object sender, EventArgs e)
        {
        }

        private void btnDisableWatchdog_Click(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Applied to the shared Modbus at once but not saved, unlike the debug level box.
        /// </summary>
        private void cbModbusVerbose_CheckStateChanged(object sender, EventArgs e)
        {
            _modbus.MakeVerboseLogs = cbModbusVerbose.Checked;
        }

        /// <summary>
        /// Switches between Debug and Info, applies the level to the logger, then saves the
        /// settings. An exception is only logged. If WriteToFile throws, the new level stays
        /// applied in memory but is not saved.
        /// </summary>
        private void cbDebugMessages_CheckStateChanged(object sender, EventArgs e)
        {
            try
            {
                if (cbDebugMessages.Checked)
                    ChStatSettings.Current.LoggingLevel = ZenvibexLogger.LevelEnum.Debug;
                else
                    ChStatSettings.Current.LoggingLevel = ZenvibexLogger.LevelEnum.Info;
                _log.SetLogLevel(ChStatSettings.Current.LoggingLevel);
                ChStatSettings.Current.WriteToFile();
            }
            catch (Exception ex)
            {
                _log.ErrorException("", ex);
            }
        }

        private void button1_Click_1(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// The button is labelled "Shutdown" but calls the power-loss path.
        /// </summary>
        private void btnSuspend_Click(object sender, EventArgs e)
        {
            this.Text = "Simulate PowerLoss...";
            Application.DoEvents();
            // A High value on the power-loss pin drives the same path as a real power failure.
            Program.PowerLoss(Zenvibex.WinCE.GPIO.PinValue.High);

        }

        /// <summary>
        /// Restarts through Station so the reason text is passed with the restart.
        /// </summary>
        private void btnReset_Click(object sender, EventArgs e)
        {
            this.Text = "Resetting ARM...";
            Application.DoEvents();
            Station station = Station.Instance;
            station.RestartDevice(false, "Through Operations Form");
        }

        private void cbPinVerboseLogs_CheckStateChanged(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Builds an 8-byte Modbus request with function 0x03 (read holding registers) for one
        /// register of the IEC slave, then shows the first value in binary. For example, 5 shows
        /// "IEC flags: 101", because Convert.ToString drops leading zeros.
        /// </summary>
        private void mnuReadIecFLags_Click(object sender, EventArgs e)
        {
            try
            {
                byte[] msg = new byte[8];
                _modbus.BuildMessage(ChStatSettings.Current.IEC61851SlaveNumber, 0x03, ChStatSettings.Current.ChSpotInputRegister, 1, ref msg);

                byte[] received;
                short[] results = null;
                bool success = _modbus.ReadRegisters(msg, 1, out received);

                if (success)
                {
                    results = Modbus.BytesToShorts(received);
                }
                else
                {
                    Utils.Info(_log, "ModbusListener can't read register ");
                    MessageBox.Show("ModbusListener can't read register ");
                    return;
                }

                if (results == null || results.Length == 0)
                {
                    Utils.Info(_log, "ModbusListener: reading register returned 0 results");
                    MessageBox.Show("ModbusListener: reading register returned 0 results");
                    return;
                }

                string sResult = "IEC flags: " + Convert.ToString(results[0], 2);
                Utils.Info(_log, sResult);
                MessageBox.Show(sResult);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString());

            }

        }

        /// <summary>
        /// Reads one register per charging spot from the IEC slave and shows one modal message per
        /// spot. If a reply converts to no values, indexing results[0] throws and the catch shows
        /// the exception text.
        /// </summary>
        private void mnuMaxCableCurrent_Click(object sender, EventArgs e)
        {
            byte[] received;
            short[] results = null;

            try
            {
                ChStatSettings c = ChStatSettings.Current;
                for (int i = 0; i < c.ChargingSpots.Count(); i++)
                {
                    bool success = _modbus.ReadRegistersSlower(c.IEC61851SlaveNumber, c.ChargingSpots[i].MaxCableCurrentRegister, 1, out received);
                    string message = "";
                    if (success)
                    {
                        results = Modbus.BytesToShorts(received);
                        message = "Socket " + c.ChargingSpots[i].SocketCode + " max cable current: " + results[0];
                    }
                    else
                        message = "Socket " + c.ChargingSpots[i].SocketCode + " could not read max cable current";

                    Console.WriteLine(message);
                    MessageBox.Show(message);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString());
            }
        }

        /// <summary>
        /// Acts only on charging spot 0.
        /// </summary>
        private void mnuPauseCharging_Click(object sender, EventArgs e)
        {
            Console.WriteLine("Pausing charging...");
            Station.Instance._chargingSpots[0].PauseCharging(false);
            MessageBox.Show("Done.");
        }

        private void mnuResumeCharging_Click(object sender, EventArgs e)
        {
            Console.WriteLine("Resuming charging...");
            Station.Instance._chargingSpots[0].ResumeCharging(10);
            MessageBox.Show("Done.");
        }

        /// <summary>
        /// The current is sent to spot 0 only when the dialog returns OK, and the outcome is only
        /// logged.
        /// </summary>
        private void mnuSetMaxCurrent_Click(object sender, EventArgs e)
        {
            SetMaxCurrent sm = new SetMaxCurrent();
            if (sm.ShowDialog() == DialogResult.OK)
            {
                bool result = Station.Instance._chargingSpots[0].SetMaxCurrent(sm.MaxCurrent);

                if (result)
                    Utils.Info(_log, "Current set to " + sm.MaxCurrent);
                else
                    Utils.Info(_log, "Error: could not set current!");
            }
        }


        /// <summary>
        /// Tells apart a missing reading (null), an invalid one (NaN) and a real value before
        /// showing it.
        /// </summary>
        private void mnuMeterValue_Click(object sender, EventArgs e)
        {
            try
            {
                float? mv = Station.Instance._chargingSpots[0].MeterReadingManager.ReadMeterValue(TaskPriority.High);
                string message = "";
                if (mv == null)
                    message = "NULL";
                else if (float.IsNaN(mv.Value))
                    message = "NAN";
                else
                    message = mv.ToString();

                MessageBox.Show("Meter value: " + message);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString());
            }
        }

        /// <summary>
        /// Asks Station to trigger its reporting timer at once, passing this form as the source.
        /// </summary>
        private void mnuGeneralReport_Click(object sender, EventArgs e)
        {
            Station station = Station.Instance;
            station.TriggerReportingTimer("Operations form");
        }

        /// <summary>
        /// Signals the car on spot 0 with the socket unlocked and shows whether the call succeeded.
        /// </summary>
        private void mnuSetCarReady_Click(object sender, EventArgs e)
        {
            Contactor cont = Station.Instance._chargingSpots[0].Contactor;
            bool success = false;
            success = cont.SignalCarToGetReady(SocketLocking.Unlock);

            if (success)
                MessageBox.Show("Done");
            else
                MessageBox.Show("There was an error. Check logs.");
        }

        /// <summary>
        /// Switches spot 0's contactor on with the socket unlocked, passing the handler name as the
        /// caller text. Nothing is shown to the user.
        /// </summary>
        private void mnuContactorOn_Click(object sender, EventArgs e)
        {
            var cont = Station.Instance._chargingSpots[0].Contactor;
            string s = cont.TurnOn(SocketLocking.Unlock, "mnuContactorOn_Click") ? "Success" : "Error! Check logs";
        }

        private void mnuContactorOff_Click(object sender, EventArgs e)
        {
            var cont = Station.Instance._chargingSpots[0].Contactor;
            string s = cont.TurnOff(SocketLocking.Unlock, "mnuContactorOff_Click") ? "Success" : "Error! Check logs";
        }

        /// <summary>
        /// Reads one register from the light interface slave named in settings and shows the first
        /// value in binary, following the same steps as the IEC flags menu.
        /// </summary>
        private void mnuTouchUI_Click(object sender, EventArgs e)
        {
            byte[] received;
            short[] results = null;
            bool success = _modbus.ReadRegistersSlower(
                ChStatSettings.Current.LightUISlaveAddress,
                ChStatSettings.Current.LightUIStateRegister,
                1, out received);
            if (success)
            {
                results = Modbus.BytesToShorts(received);
            }
            else
            {
                Utils.Info(_log, "ModbusListener can't read register ");
                MessageBox.Show("ModbusListener can't read register ");
                return;
            }

            if (results == null || results.Length == 0)
            {
                Utils.Info(_log, "ModbusListener: reading register returned 0 results");
                MessageBox.Show("ModbusListener: reading register returned 0 results");
            }
            else
            {
                string sResult = "TouchUI flags: " + Convert.ToString(results[0], 2);
                Utils.Info(_log, sResult);
                MessageBox.Show(sResult);
            }
        }

        /// <summary>
        /// Reads the current of spot 0 and shows it with the same null and NaN handling as the
        /// meter value menu.
        /// </summary>
        private void mnuCurrentConsumption_Click(object sender, EventArgs e)
        {
            float? I =
                Station.Instance._chargingSpots[0].MeterReadingManager.ReadCurrent(TaskPriority.None, true, null, null);

            string message = "";
            if (I == null)
                message = "NULL";
            else if (float.IsNaN(I.Value))
                message = "NAN";
            else
                message = I.ToString();


            MessageBox.Show("Current incl. own usage: " + message + " A");
        }

        private void btnFakeIecProblems_Click(object sender, EventArgs e)
        {
        }


        /// <summary>
        /// The station type is fixed, the main meter type is mapped from spot 0's meter
        /// communication type, and the second meter type is fixed. An unrecognized type is logged
        /// and falls back to one default. A failed configuration or an exception is logged and
        /// stored as a monitoring event and is not rethrown, so Load carries on.
        /// </summary>
        private void ConfigureIOController(IOController ioController, IModbus modbus, VersionInfo iecVersionInfo)
        {

            try
            {
                IOController.StationTypeEnum st = IOController.StationTypeEnum.MultiPhaseOne_SinglePowerOne;
                IOController.MeterTypeEnum mt;
                switch (ChStatSettings.Current.ChargingSpots[0].MeterCommunicationTypeEnum)
                {
                    case MeterCommunicationType.B23102357_230:
                        mt = IOController.MeterTypeEnum.B23casheed_230;
                        break;
                    case MeterCommunicationType.B24112357_230:
                        mt = IOController.MeterTypeEnum.B24meterwatt_230;
                        break;
                    case MeterCommunicationType.B23112357_230:
                        mt = IOController.MeterTypeEnum.B23vbvb_230;
                        break;
                    case MeterCommunicationType.B24124357_230:
                        mt = IOController.MeterTypeEnum.B24eltip_230;
                        break;
                    case MeterCommunicationType.ABB:
                        mt = IOController.MeterTypeEnum.ZMBGD_415;
                        break;
                    // This type maps to the same IO controller meter type as the first case.
                    case MeterCommunicationType.B23102357_415:
                        mt = IOController.MeterTypeEnum.B23casheed_230;
                        break;
                    default:
                        _log.Error("Got unrecognized meter type: " + ChStatSettings.Current.ChargingSpots[0].MeterCommunicationTypeEnum);
                        mt = IOController.MeterTypeEnum.B24eltip_230;
                        break;
                }
                // The hardware major number comes from _iecVersionInfo, so a failed version read
                // in GetIecVersion carries into this configuration.
                bool success = ioController.Configure(st, mt, IOController.MeterTypeEnum.B23casheed_230,//Configure PMB
                    _iecVersionInfo.HardwareMajor);

                if (!success)
                {
                    _log.Error("Error: Could not configure IO Controller.");
                    MonitoringHelper.StoreEvent(EventType.IOControllerCouldNotBeConfigured, "", "Could not configure IO Controller.");
                }


            }
            catch (Exception ex)
            {
                _log.Error("ERROR: Could not configure IO Controller" + ex.ToString());
                MonitoringHelper.StoreEvent(EventType.IOControllerCouldNotBeConfigured, "", "Exception while configuring IO Controller.");
            }
        }

        private void mnuAttachVSDebugger_Click(object sender, EventArgs e)
        {
            MessageBox.Show("Not implemented");
        }

        /// <summary>
        /// Switches faking on only when the listener is in SendBlankString. In any other state it
        /// only shows the current value.
        /// </summary>
        private void mnuFakeIecProblems_Click(object sender, EventArgs e)
        {
            var ml = _modbusListener;

            if (ml.FakeIecProblems == ModbusListener.FakingIecProblemsEnum.SendBlankString)
            {
                ml.FakeIecProblems = ModbusListener.FakingIecProblemsEnum.NotFound;
                MessageBox.Show("Faking started");
            }
            else
                MessageBox.Show("ml.FakeIecProblems = " + ml.FakeIecProblems);
        }

        /// <summary>
        /// Reuses one simulator form across clicks and creates it only the first time.
        /// </summary>
        private void btnModbusSimulator_Click(object sender, EventArgs e)
        {
            if (_modbusSimulatorForm == null)
                _modbusSimulatorForm = new ModbusSimulatorForm();

            _modbusSimulatorForm.Show();
        }

        /// <summary>
        /// Creates a fresh LightUI on the shared Modbus for each click, separate from _lui, and
        /// sends the remote charging mode through it.
        /// </summary>
        private void mnuChangeChargingModeMaxPower_Click(object sender, EventArgs e)
        {
            var lui = LightUI.Create(_modbus);
            lui.SetRemoteChargingMode(ChargingModeEnum.MaximumPower);
        }

        /// <summary>
        /// Same as the MaxPower item but sends the Scheduled mode.
        /// </summary>
        private void mnuChangeChargingModeScheduled_Click(object sender, EventArgs e)
        {
            var lui = LightUI.Create(_modbus);
            lui.SetRemoteChargingMode(ChargingModeEnum.Scheduled);
        }

        /// <summary>
        /// Passes true to the cable lock test on spot 0's contactor; the Unlock item passes false.
        /// </summary>
        private void btnTestLockCable(object sender, EventArgs e)
        {
            Station.Instance._chargingSpots[0].Contactor.TestLockCable(true);
            
        }

        private void btnTestUnlockCable(object sender, EventArgs e)
        {
            Station.Instance._chargingSpots[0].Contactor.TestLockCable(false);
        }

        #region Windows Form Designer generated code
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Disposes the designer component container only on an explicit dispose, then lets the
            // base Form release the controls.
            if (disposing)
                if (components != null)
                {
                    components.Dispose();
                }
            base.Dispose(disposing);
        }

        /// <summary>
        /// This function only programmatically creates the UI part
        /// of the application.
        /// </summary>
        private void InitializeComponent()
        {
            this.btnKillOperations = new System.Windows.Forms.Button();
            this.cbModbusVerbose = new System.Windows.Forms.CheckBox();
            this.cbDebugMessages = new System.Windows.Forms.CheckBox();
            this.SuspendLayout();
            // 
            // btnKillOperations
            // 
            this.btnKillOperations.Location = new System.Drawing.Point(14, 236);
            this.btnKillOperations.Name = "btnKillOperations";
            this.btnKillOperations.Size = new System.Drawing.Size(214, 25);
            this.btnKillOperations.TabIndex = 0;
            this.btnKillOperations.Text = "Kill Operations And WS";
            this.btnKillOperations.Click += new System.EventHandler(this.btnKillOperations_Click);
            // 
            // cbModbusVerbose
            // 
            this.cbModbusVerbose.Location = new System.Drawing.Point(14, 68);
            this.cbModbusVerbose.Name = "cbModbusVerbose";
            this.cbModbusVerbose.Size = new System.Drawing.Size(214, 20);
            this.cbModbusVerbose.TabIndex = 6;
            this.cbModbusVerbose.Text = "Modbus Verbose Logs";
            this.cbModbusVerbose.CheckStateChanged += new System.EventHandler(this.cbModbusVerbose_CheckStateChanged);
            // 
            // cbDebugMessages
            // 
            this.cbDebugMessages.Location = new System.Drawing.Point(14, 42);
            this.cbDebugMessages.Name = "cbDebugMessages";
            this.cbDebugMessages.Size = new System.Drawing.Size(214, 20);
            this.cbDebugMessages.TabIndex = 9;
            this.cbDebugMessages.Text = "Log Level = Debug";
            this.cbDebugMessages.CheckStateChanged += new System.EventHandler(this.cbDebugMessages_CheckStateChanged);
            //
            // btnReset
            //
            this.btnReset = new System.Windows.Forms.Button();
            this.btnReset.Location = new System.Drawing.Point(14, 180);
            this.btnReset.Name = "btnReset";
            this.btnReset.Size = new System.Drawing.Size(103, 22);
            this.btnReset.TabIndex = 10;
            this.btnReset.Text = "Restart";
            this.btnReset.Click += new System.EventHandler(this.btnReset_Click);
            //
            // btnSuspend
            //
            this.btnSuspend = new System.Windows.Forms.Button();
            this.btnSuspend.Location = new System.Drawing.Point(123, 180);
            this.btnSuspend.Name = "btnSuspend";
            this.btnSuspend.Size = new System.Drawing.Size(105, 22);
            this.btnSuspend.TabIndex = 11;
            this.btnSuspend.Text = "Shutdown";
            this.btnSuspend.Click += new System.EventHandler(this.btnSuspend_Click);
            //
            // btnTestWatchdog
            //
            this.btnTestWatchdog = new System.Windows.Forms.Button();
            this.btnTestWatchdog.Location = new System.Drawing.Point(14, 208);
            this.btnTestWatchdog.Name = "btnTestWatchdog";
            this.btnTestWatchdog.Size = new System.Drawing.Size(214, 22);
            this.btnTestWatchdog.TabIndex = 12;
            this.btnTestWatchdog.Text = "Test watchdog (kills Oper+WS)";
            this.btnTestWatchdog.Click += new System.EventHandler(this.btnTestWatchdog_Click);
            //
            // cbPinVerboseLogs
            //
            this.cbPinVerboseLogs = new System.Windows.Forms.CheckBox();
            this.cbPinVerboseLogs.Location = new System.Drawing.Point(14, 94);
            this.cbPinVerboseLogs.Name = "cbPinVerboseLogs";
            this.cbPinVerboseLogs.Size = new System.Drawing.Size(214, 20);
            this.cbPinVerboseLogs.TabIndex = 13;
            this.cbPinVerboseLogs.Text = "Verbose Pin Logs";
            this.cbPinVerboseLogs.CheckStateChanged += new System.EventHandler(this.cbPinVerboseLogs_CheckStateChanged);
            //
            // mainMenu1
            //
            this.mainMenu1 = new System.Windows.Forms.MainMenu();
            //
            // menuItem1
            //
            this.menuItem1 = new System.Windows.Forms.MenuItem();
            this.mnuReadIecFLags = new System.Windows.Forms.MenuItem();
            this.mnuTouchUI = new System.Windows.Forms.MenuItem();
            this.mnuMaxCableCurrent = new System.Windows.Forms.MenuItem();
            this.mnuMeterValue = new System.Windows.Forms.MenuItem();
            this.mnuCurrentConsumption = new System.Windows.Forms.MenuItem();
            this.menuItem1.MenuItems.Add(this.mnuReadIecFLags);
            this.menuItem1.MenuItems.Add(this.mnuTouchUI);
            this.menuItem1.MenuItems.Add(this.mnuMaxCableCurrent);
            this.menuItem1.MenuItems.Add(this.mnuMeterValue);
            this.menuItem1.MenuItems.Add(this.mnuCurrentConsumption);
            this.menuItem1.Text = "Read";
            //
            // mnuReadIecFLags
            //
            this.mnuReadIecFLags.Text = "IEC flags";
            this.mnuReadIecFLags.Click += mnuReadIecFLags_Click;
            //
            // mnuTouchUI
            //
            this.mnuTouchUI.Text = "Touch UI Value";
            this.mnuTouchUI.Click += mnuTouchUI_Click;
            //
            // mnuMaxCableCurrent
            //
            this.mnuMaxCableCurrent.Text = "Max Cable Current";
            this.mnuMaxCableCurrent.Click += mnuMaxCableCurrent_Click;
            //
            // mnuMeterValue
            //
            this.mnuMeterValue.Text = "Meter Value";
            this.mnuMeterValue.Click += mnuMeterValue_Click;
            //
            //mnuCurrentConsumption
            //
            this.mnuCurrentConsumption.Text = "Current Consumption";
            this.mnuCurrentConsumption.Click += mnuCurrentConsumption_Click;
            //
            // menuItem2
            //
            this.menuItem2 = new System.Windows.Forms.MenuItem();
            this.mnuGeneralReport = new System.Windows.Forms.MenuItem();
            this.mnuSetCarReady = new System.Windows.Forms.MenuItem();
            this.mnuPauseCharging = new System.Windows.Forms.MenuItem();
            this.mnuResumeCharging = new System.Windows.Forms.MenuItem();
            this.mnuContactorOn = new System.Windows.Forms.MenuItem();
            this.mnuContactorOff = new System.Windows.Forms.MenuItem();
            this.mnuSetMaxCurrent = new System.Windows.Forms.MenuItem();
            this.mnuAttachVSDebugger = new System.Windows.Forms.MenuItem();
            this.mnuFakeIecProblems = new System.Windows.Forms.MenuItem();

            //Force lui to change charging mode
            this.menuItem3 = new System.Windows.Forms.MenuItem();
            this.menuItem4 = new System.Windows.Forms.MenuItem();

            //Lock unlock cable
            this.menuItem5 = new System.Windows.Forms.MenuItem();
            this.menuItem6 = new System.Windows.Forms.MenuItem();
            this.menuItem7 = new System.Windows.Forms.MenuItem();
            this.mainMenu1.MenuItems.Add(this.menuItem1);
            this.mainMenu1.MenuItems.Add(this.menuItem2);
            this.menuItem2.MenuItems.Add(this.mnuGeneralReport);
            this.menuItem2.MenuItems.Add(this.mnuSetCarReady);
            this.menuItem2.MenuItems.Add(this.mnuPauseCharging);
            this.menuItem2.MenuItems.Add(this.mnuResumeCharging);
            this.menuItem2.MenuItems.Add(this.mnuContactorOn);
            this.menuItem2.MenuItems.Add(this.mnuContactorOff);
            this.menuItem2.MenuItems.Add(this.mnuSetMaxCurrent);
            this.menuItem2.MenuItems.Add(this.mnuAttachVSDebugger);
            this.menuItem2.MenuItems.Add(this.mnuFakeIecProblems);
            this.menuItem2.MenuItems.Add(this.menuItem3);
            this.menuItem2.MenuItems.Add(this.menuItem4);
            this.menuItem2.MenuItems.Add(this.menuItem5);
            this.menuItem2.Text = "Cmd";


            //
            // mnuGeneralReport
            //
            this.mnuGeneralReport.Text = "General Report";
            this.mnuGeneralReport.Click += mnuGeneralReport_Click;

            //
            // mnuSetCarReady
            //
            this.mnuSetCarReady.Text = "Set Car Ready";
            this.mnuSetCarReady.Click += mnuSetCarReady_Click;

            //
            // mnuPauseCharging
            //
            this.mnuPauseCharging.Text = "Pause Charging";
            this.mnuPauseCharging.Click += mnuPauseCharging_Click;

            //
            // mnuResumeCharging
            //
            this.mnuResumeCharging.Text = "Resume Charging";
            this.mnuResumeCharging.Click += mnuResumeCharging_Click;

            //
            // mnuContactorOn
            //
            this.mnuContactorOn.Text = "Contactor ON";
            this.mnuContactorOn.Click += mnuContactorOn_Click;

            //
            // mnuContactorOff
            //
            this.mnuContactorOff.Text = "Contactor OFF";
            this.mnuContactorOff.Click += mnuContactorOff_Click;

            //
            // mnuSetMaxCurrent
            //
            this.mnuSetMaxCurrent.Text = "Set Max Current";
            this.mnuSetMaxCurrent.Click += mnuSetMaxCurrent_Click;

            //
            // mnuAttachVSDebugger
            //
            this.mnuAttachVSDebugger.Text = "Attach VS Debugger...";
            this.mnuAttachVSDebugger.Click += mnuAttachVSDebugger_Click;

            //
            // mnuFakeIecProblems
            //
            this.mnuFakeIecProblems.Text = "Fake IEC problems";
            this.mnuFakeIecProblems.Click += this.mnuFakeIecProblems_Click;

            //
            // Force lui to change charging mode
            //
            this.menuItem3.Text = "Charging Mode MaxPower";
            this.menuItem3.Click += this.mnuChangeChargingModeMaxPower_Click;
            this.menuItem4.Text = "Charging Mode Scheduled";
            this.menuItem4.Click += this.mnuChangeChargingModeScheduled_Click;

            //
            // Lock unlock cable
            //

            // menuItem6
            // 
            this.menuItem6.Text = "Lock";
            this.menuItem6.Click += new System.EventHandler(this.btnTestLockCable);
            // 
            // menuItem7
            // 
            this.menuItem7.Text = "Unlock";
            this.menuItem7.Click += new System.EventHandler(this.btnTestUnlockCable);
            // 
            // menuItem5
            // 
            this.menuItem5.MenuItems.Add(this.menuItem6);
            this.menuItem5.MenuItems.Add(this.menuItem7);
            this.menuItem5.Text = "LockUnlock";
            //
            // btnModbusSimulator
            //
            this.btnModbusSimulator = new System.Windows.Forms.Button();
            this.btnModbusSimulator.Location = new System.Drawing.Point(15, 125);
            this.btnModbusSimulator.Name = "btnModbusSimulator";
            this.btnModbusSimulator.Size = new System.Drawing.Size(214, 25);
            this.btnModbusSimulator.TabIndex = 14;
            this.btnModbusSimulator.Text = "Modbus simulator control";
            this.btnModbusSimulator.Click += new System.EventHandler(this.btnModbusSimulator_Click);
            //
            // Operations
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.AutoScroll = true;
            this.ClientSize = new System.Drawing.Size(638, 455);
            this.Controls.Add(this.btnModbusSimulator);
            this.Controls.Add(this.cbPinVerboseLogs);
            this.Controls.Add(this.btnTestWatchdog);
            this.Controls.Add(this.btnSuspend);
            this.Controls.Add(this.btnReset);
            this.Controls.Add(this.cbDebugMessages);
            this.Controls.Add(this.cbModbusVerbose);
            this.Controls.Add(this.btnKillOperations);
            this.Menu = this.mainMenu1;
            this.Name = "Operations";
            this.Text = "Operations HOME";
            this.WindowState = System.Windows.Forms.FormWindowState.Maximized;
            this.Load += new System.EventHandler(this.Operations_Load);
            this.Closing += new System.ComponentModel.CancelEventHandler(this.Operations_Closing);
            this.ResumeLayout(false);
        }
        #endregion
    }
}

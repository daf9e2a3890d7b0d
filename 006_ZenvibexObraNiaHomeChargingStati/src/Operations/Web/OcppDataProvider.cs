/*
 * Answers OCPP configuration and remote-control requests using the station's stored settings and
 * the Station singleton. GetConfiguration reads a fixed set of keys into KeyValue entries and
 * collects the keys it does not know. ChangeConfiguration parses a new value, applies it through
 * the matching setter and reports Accepted, Rejected or NotSupported, throwing an OcppException on
 * a malformed number. RemoteStartCharging and RemoteStopCharging hand their work to a new thread
 * and answer Accepted at once, while UnlockConnector runs inline on the first charging spot and
 * reports its outcome.
 */
using System;
using System.Threading;
using System.Collections.Generic;

using Zenvibex.ObraNia.ChargingStation.Common.Dal;
using Zenvibex.ObraNia.HomeChargingStation.Common;
using Zenvibex.ObraNia.HomeChargingStation.Common.BE;
using Zenvibex.ObraNia.HomeChargingStation.Common.Dal;
using Zenvibex.ObraNia.HomeChargingStation.Ocpp;
using Zenvibex.ObraNia.HomeChargingStation.Ocpp.ChargePointService;
using Zenvibex.ObraNia.HomeChargingStation.Ocpp.ChargePointService.BE;
using static Zenvibex.ObraNia.HomeChargingStation.Peripherals.Sound.SoundHelper;
using Zenvibex.ObraNia.HomeChargingStation.Common.UserInput;
using Zenvibex.ObraNia.HomeChargingStation.Common.Resources;

namespace Zenvibex.ObraNia.HomeChargingStation.Operations.Web
{
    class OcppDataProvider
    {
        static ZenvibexLogger _log = ZenvibexLogger.GetLogger();

        /// <summary>
        /// The result and unknownKeys together cover each requested key, except a key whose lookup
        /// threw, which is only logged.
        /// </summary>
        public static List<KeyValue> GetConfiguration(List<string> keys, out List<string> unknownKeys)
        {
            List<KeyValue> keyValues = new List<KeyValue>();
            unknownKeys = new List<string>();
                // An empty request means all keys; the five defaults are added to the caller's own
                // list, so the caller sees them afterwards.
                if (keys.Count == 0)
                {
                    keys.Add("HeartBeatInterval");
                    keys.Add("MeterValueSampleInterval");
                    keys.Add("MaxChargeCurrent");
                    keys.Add("DefaultChargeCurrent");
                    keys.Add("Mode3-Status");
                }

                foreach (string key in keys)
                {
                    // A failure while reading one key is logged, and the loop goes on with the
                    // next key.
                    try
                    {
                        bool isFound = true;
                        bool isReadonly = false;
                        string value = "unknown";

                        // Matching is case-sensitive here, unlike ChangeConfiguration, so
                        // "heartbeatinterval" would be reported as unknown.
                        switch (key)
                        {
                            case "HeartBeatInterval":
                                isReadonly = false;
                                int heartBeatInterval = StationState.Current.Ocpp15Settings.HeartBeatInterval;
                                value = heartBeatInterval.ToString();
                                break;

                            case "MeterValueSampleInterval":
                            // Short alias; the reported key keeps the spelling the caller sent.
                            case "mvsi":
                                isReadonly = false;
                                int meterValueSampleInterval = StationState.Current.Ocpp15Settings.MeterValueSampleInterval;
                                value = meterValueSampleInterval.ToString();
                                break;

                            case "MaxChargeCurrent":
                                isReadonly = false;
                                // MaxChargeCurrent reads the custom limit, while
                                // DefaultChargeCurrent reads the factory one and is marked
                                // read-only.
                                value = ChStatSettings.Current.CustomMaxCurrentForSocket.ToString();
                                break;

                            case "DefaultChargeCurrent":
                                isReadonly = true;
                                value = ChStatSettings.Current.FactoryMaxCurrentForSocket.ToString();
                                break;

                            case "Mode3-Status":
                                isReadonly = true;
                                // Always reported as read-only with the fixed value "N/A".
                                value = "N/A";
                                break;

                            default:
                                isFound = false;
                                break;
                        }

                        // Only known keys become KeyValue entries; the rest go to unknownKeys.
                        if (isFound)
                        {
                            keyValues.Add(new KeyValue()
                            {
                                key = key,
                                @readonly = isReadonly,
                                value = value
                            });
                        }
                        else unknownKeys.Add(key);
                    }
                    catch (Exception ex)
                    {
                        _log.ErrorException("Exception at key " + key, ex);
                    }
                }

            return keyValues;
        }
        /// <summary>
        /// Returns "Accepted", "Rejected" or "NotSupported", but throws an OcppException when the
        /// value is not a valid number for the key.
        /// </summary>
        public static string ChangeConfiguration(string key, string value)
        {
            string status = "NotSupported";

            // Lower-casing makes keys case-insensitive, so "HeartBeatInterval" and
            // "heartbeatinterval" both match.
            switch (key.ToLower())
            {
                case "heartbeatinterval":
                    int heartBeatInterval;
                    try
                    {
                        heartBeatInterval = int.Parse(value);
                    }
                    catch
                    {
                        _log.Debug("OCPP ChangeConfiguration: Could not parse value for {0}: {1}", key, value);
                        // The parse exception is dropped; the caller receives a
                        // PropertyConstraintViolation fault that carries the raw value.
                        throw new Ocpp1_5_ChargePointServiceImpl.OcppException(OcppFaultEnum.PropertyConstraintViolation, "Wrong number formatting: " + value);
                    }
                    // The setter's own check decides the answer, and false becomes "Rejected".
                    bool result = MonitoringHelper.SetHeartBeatInterval(heartBeatInterval);
                    if (result) status = "Accepted"; else status = "Rejected";
                    break;

                case "metervaluesampleinterval":
                case "mvsi":
                    int meterValueSampleInterval;
                    try
                    {
                        meterValueSampleInterval = int.Parse(value);
                    }
                    catch
                    {
                        _log.Debug("OCPP ChangeConfiguration: Could not parse value for {0}: {1}", key, value);
                        throw new Ocpp1_5_ChargePointServiceImpl.OcppException(OcppFaultEnum.PropertyConstraintViolation, "Wrong number formatting: " + value);
                    }
                    // Reuses the result variable declared in the heartbeat case, since all switch
                    // sections share one scope.
                    result = Station.Instance.SetOcpp15MeterValueSampleInterval(meterValueSampleInterval, true);
                    if (result) status = "Accepted"; else status = "Rejected";
                    break;

                case "maxchargecurrent":
                    byte maxChargeCurrent = 0;
                    try
                    {
                        // byte.Parse limits the current to 0 to 255; "300" overflows and "16.5"
                        // fails, and both give the fault below.
                        maxChargeCurrent = byte.Parse(value);
                    }
                    catch
                    {
                        _log.Debug("OCPP ChangeConfiguration: Could not parse value for {0}: {1}", key, value);
                        throw new Ocpp1_5_ChargePointServiceImpl.OcppException(OcppFaultEnum.PropertyConstraintViolation, "Wrong number formatting: " + value);
                    }

                    // Accepted even when the value equals the stored one, in which case nothing is
                    // written.
                    status = "Accepted";
                    ChStatSettings chStatSettings = ChStatSettings.Current;
                    if (chStatSettings.CustomMaxCurrentForSocket != maxChargeCurrent)
                    {
                        chStatSettings.CustomMaxCurrentForSocket = maxChargeCurrent;
                        // The charging schedule is updated with the new limit before the settings
                        // are saved to file.
                        Utils.UpdateChargingSchedule(maxChargeCurrent, _log);
                        chStatSettings.WriteToFile();
                        // also update and restart monitoring so new settings are refreshed
                        ConfigUpdateRequest configUpdateRequest = new ConfigUpdateRequest();
                        // Signals that the config changed without asking for a restart, so
                        // HandleConfigUpdate refreshes the running settings.
                        configUpdateRequest.NeedsRestart = false;
                        configUpdateRequest.WasConfigUpdated = true;
                        Station.Instance.HandleConfigUpdate(configUpdateRequest);
                    }
                    break;

                default:
                    // An unknown key is not an error: it is only logged and reported as
                    // NotSupported.
                    _log.Info("OCPP ChangeConfiguration: Unknown key: " + key);
                    status = "NotSupported";
                    break;
            }

            return status;
        }
        public static string RemoteStartCharging(string idToken)
        {
            // Runs on its own thread so the OCPP reply is not held up by the start sequence;
            // failures on that thread are only logged.
            Thread thread = new Thread(delegate ()
            {
                try
                {
                    // All arguments are fixed values except idToken, which comes from the request.
                    Station.Instance.RemoteStartCharging("1", LanguageRes.DefaultCulture, "unknown", null, idToken, null);
                }
                catch (Exception ex)
                {
                    _log.ErrorException("Exception on thread that was calling RemoteStartCharging", ex);
                }
            });
            thread.Start();

            // Returned before the thread has done anything, so it does not mean charging started.
            return "Accepted";
        }
        public static string RemoteStopCharging(int chargingId)
        {
            Thread thread = new Thread(delegate ()
            {
                try
                {
                    // A non-zero code is only logged, because the caller has already been told
                    // "Accepted".
                    int resultCode = Station.Instance.RemoteStopCharging();
                    if (resultCode != 0)
                        _log.Warn("Station.RemoteStopCharging() returned errorCode: " + resultCode);
                }
                catch (Exception ex)
                {
                    _log.ErrorException("Exception on thread that was calling RemoteStopCharging", ex);
                }
            });
            thread.Start();

            return "Accepted";
        }
        public static string UnlockConnector(int chargingId)
        {
                try
                {
                    // Acts on the contactor of the first charging spot and answers synchronously.
                    bool result = Station.Instance._chargingSpots[0].Contactor.UnlockCable();
                    if (result)
                        return "Accepted";
                }
                catch (Exception ex)
                {
                    _log.ErrorException("Exception on thread that was calling UnlockConnector", ex);
                }
   
            // Reached when UnlockCable returns false or throws.
            return "Rejected";
        }
    }

}

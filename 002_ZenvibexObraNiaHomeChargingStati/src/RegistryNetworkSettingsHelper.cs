/*
 * Writes a network adapter's TCP/IP values into the registry key Comm\<adapter>\Parms\TcpIp under
 * LocalMachine. Update writes each setting in a fixed order through SetTcpIpSettings and folds
 * every outcome through CheckResult into one summary, so one failed key makes the result
 * ChangeFailed even if later keys succeed. Open and write failures are also stored as
 * configuration-error events. An exception ends the sequence, and keys already written stay
 * written.
 */
using System;
using Microsoft.Win32;

using Zenvibex.ObraNia.HomeChargingStation.Common.BE;
using Zenvibex.ObraNia.HomeChargingStation.Common.Dal;
using Zenvibex.ObraNia.ChargingStation.Common.Dal;

namespace Zenvibex.ObraNia.HomeChargingStation.Common
{
    public class RegistryNetworkSettingsHelper
    {
        /// <summary>
        /// ErrorOpeningRegistryKey comes only from SetTcpIpSettings; CheckResult turns it into
        /// ChangeFailed, so Update never returns it.
        /// </summary>
        public enum SettingsResult
        {
            NoChanges = 0,
            ChangeSuccessful = 1,
            ErrorOpeningRegistryKey = 3,
            ChangeFailed = 4,
            Success = ChangeSuccessful,
            Changed = ChangeSuccessful,
            AlreadyCorrect = NoChanges,
            FailureToOpenRegistryKey = ErrorOpeningRegistryKey,
            FailureToUpdateCertainValue = ChangeFailed,
        }

        static ZenvibexLogger _log = ZenvibexLogger.GetLogger();

        /// <summary>
        /// Compares string forms and writes only on a difference, so int 0 matches a stored "0" and
        /// gives NoChanges. A missing value is always written. Exceptions are not caught here and
        /// reach Update.
        /// </summary>
        private static SettingsResult SetTcpIpSettings(string key, object newValue, string adapterName)
        {
            RegistryKey tcpipKey = null;
            try
            {
                // CreateSubKey opens the key, or creates it if missing; a null return counts as an
                // open error.
                tcpipKey = Registry.LocalMachine.CreateSubKey(@"Comm\" + adapterName + @"\Parms\TcpIp");
                if (tcpipKey == null)
                    return SettingsResult.ErrorOpeningRegistryKey;

                object oldValue = tcpipKey.GetValue(key);

                if (oldValue != null && oldValue.ToString() == newValue.ToString())
                    return SettingsResult.NoChanges;
                else
                {
                    tcpipKey.SetValue(key, newValue);
                    tcpipKey.Flush();
                    tcpipKey.Close();

                    return SettingsResult.ChangeSuccessful;
                }
            }
            finally
            {
                if (tcpipKey != null)
                    tcpipKey.Close();
            }

        }
        /// <summary>
        /// Checks if we have found existing error and keeps it so.
        /// <param name="key">Settings parameter being set (e.g. DNS).</param>
        /// <param name="oldResult">Previously returned results.</param>
        /// <param name="newResult">Result from most recent attempt of setting registry tcpip.</param>
        /// </summary>
        static SettingsResult CheckResult(String key, SettingsResult oldResult, SettingsResult newResult)
        {
            String errString;
            // A failure in the newest attempt wins at once: it stores an event naming the key and
            // returns ChangeFailed, whatever came before.
            switch (newResult)
            {
                case SettingsResult.ErrorOpeningRegistryKey:
                    MonitoringHelper.StoreEvent(EventType.ErrorWhileSettingConfiguration, "", "Ni bilo mogoče odpreti registrske nastavitve " + key + " za pisanje.");
                    return SettingsResult.ChangeFailed;
                case SettingsResult.ChangeFailed:
                    errString = String.Format("Nastavitve {0} ni bilo mogoče spremeniti.", key);
                    MonitoringHelper.StoreEvent(EventType.ErrorWhileSettingConfiguration, "", errString);
                    return SettingsResult.ChangeFailed;
            }           
            // Otherwise the earlier summary decides: NoChanges becomes ChangeSuccessful after a
            // change, and ChangeSuccessful and ChangeFailed stay as they are.
            switch (oldResult)
            {
                case SettingsResult.NoChanges:
                    if (newResult == SettingsResult.ChangeSuccessful)
                        return SettingsResult.ChangeSuccessful;
                    else
                        return SettingsResult.NoChanges;
                case SettingsResult.ChangeSuccessful:
                    return SettingsResult.ChangeSuccessful;
                case SettingsResult.ChangeFailed:
                    return SettingsResult.ChangeFailed;
            }
            // Any other earlier value counts as failure.
            return SettingsResult.ChangeFailed;
        }
        /// <summary>
        /// Sets network adapter settings.
        /// </summary>
        /// <param name="settings"></param>
        /// <param name="adapterName">For example, if adapter name is DM91001 then the registry key is HKLM\Comm\DM91001\Parms\TcpIp</param>
        /// <returns>
        /// NoChanges, ChangeSuccessful or ChangeFailed
        /// </returns>
        public static SettingsResult Update(NetworkAdapterSettings settings, String adapterName)
        {
            // Starts at NoChanges, so Update reports NoChanges when every key already matches.
            SettingsResult result = SettingsResult.NoChanges;
            String key = "";
            try
            {
                // The IP goes to the value IpAddress; the other names come from nameof.
                key = "IpAddress";
                SettingsResult res = SetTcpIpSettings(key, settings.MyIP, adapterName);
                result = CheckResult(key, result, res);

                key = nameof(NetworkAdapterSettings.DNS);
                res = SetTcpIpSettings(key, settings.DNS, adapterName);
                result = CheckResult("DNS", result, res);

                key = nameof(NetworkAdapterSettings.DefaultGateway);
                res = SetTcpIpSettings(key, settings.DefaultGateway, adapterName);
                result = CheckResult(key, result, res);

                key = nameof(NetworkAdapterSettings.EnableDHCP);
                // DHCP is stored as the integer 1 or 0.
                int enableDHCP = (settings.EnableDHCP) ? 1 : 0;
                res = SetTcpIpSettings(key, enableDHCP, adapterName);
                result = CheckResult(key, result, res);

                key = nameof(NetworkAdapterSettings.Subnetmask);
                res = SetTcpIpSettings(key, settings.Subnetmask, adapterName);
                result = CheckResult(key, result, res);


            }
            catch (Exception ex)
            {
                // Any exception ends the sequence and sets the result to ChangeFailed.
                _log.ErrorException("", ex);
                result = SettingsResult.ChangeFailed;
            }


            return result;
        }
    }

}

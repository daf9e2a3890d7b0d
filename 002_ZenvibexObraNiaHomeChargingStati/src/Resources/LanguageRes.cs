/*
 * Loads LCD text resources for each culture from XML files and caches them. The file name depends
 * on the culture and on whether the station has exactly one charging spot. GetLanguage and
 * GetDefaultLanguage check a shared static list first and then deserialize through GetLanguageRes,
 * all under one lock on that list. A missing requested culture falls back to the configured
 * default, and a missing default falls back to en-GB. The Slovene instance built in code both
 * generates the sl-SI file and serves as the reference that CheckLanguageFile compares a loaded
 * file against, property by property.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.IO;
using System.Reflection;
using System.Linq;
using Zenvibex.ObraNia.ChargingStation.Common.Dal;
using Zenvibex.ObraNia.HomeChargingStation.Common.Dal;
using Zenvibex.WinCE.Lcd;
using Zenvibex.ObraNia.HomeChargingStation.Common.BE;

namespace Zenvibex.ObraNia.HomeChargingStation.Common.Resources
{
    /// <summary>
    /// Instances are plain property bags so XmlSerializer can round-trip them, and each public
    /// settable property below becomes an XML element.
    /// </summary>
    public class LanguageRes
    {
        static ZenvibexLogger _log = ZenvibexLogger.GetLogger();

        /// <summary>
        /// Cache of loaded instances, matched on CultureName plus IsSingleSocketVersion, and the
        /// object every static method here locks on, so lookups, loads and additions from different
        /// threads do not interleave; nothing is ever removed from it.
        /// </summary>
        static List<LanguageRes> _languageResources = new List<LanguageRes>();

        /// <summary>
        /// Read once from the settings when the type is first used, so later changes to the setting
        /// are not picked up.
        /// </summary>
        public static string DefaultCulture = ChStatSettings.Current.DefaultCulture;
        /// <summary>
        /// Last-resort culture that GetDefaultLanguage uses when no file exists for DefaultCulture.
        /// </summary>
        public static string HardcodedDefaultCulture = "en-GB";

        /// <summary>
        /// True only when exactly one charging spot is configured; it selects the .SS.xml variant
        /// of every language file and is part of the cache match.
        /// </summary>
        public static bool UseSingleSocketConfiguration = (ChStatSettings.Current.ChargingSpots.Length == 1);

        /// <summary>
        /// Returns the cached instance if there is one, otherwise loads the file; if loading fails
        /// the default language is returned, so the result's CultureName can differ from
        /// cultureName, or the result is null when neither default file loads.
        /// </summary>
        public static LanguageRes GetLanguage(string cultureName)
        {
            lock (_languageResources)
            {
                LanguageRes res = _languageResources.Where(l => cultureName == l.CultureName
                                                    && UseSingleSocketConfiguration == l.IsSingleSocketVersion).FirstOrDefault();

                if (res != null)
                    return res;

                // GetLanguageRes takes the same lock again, which is allowed because the calling
                // thread already holds it.
                res = GetLanguageRes(cultureName);

                // A failed load is not remembered, so each later call for this culture reads the
                // disk again before falling back.
                if (res == null)
                    res = GetDefaultLanguage();
                else
                {
                    _languageResources.Add(res);
                    // Reached only on a fresh load of the requested culture, not when the instance
                    // comes from the cache or from the default fallback.
                    LcdHelper.DefineLocalCharacters(res);
                }

                return res;
            }
        }

        /// <summary>
        /// Follows the same cache-then-file pattern as GetLanguage but for DefaultCulture, with a
        /// second fallback to HardcodedDefaultCulture; it returns null only when both files fail to
        /// load.
        /// </summary>
        public static LanguageRes GetDefaultLanguage()
        {
            lock (_languageResources)
            {
                LanguageRes res = _languageResources.Where(l => DefaultCulture == l.CultureName
                                                      && UseSingleSocketConfiguration == l.IsSingleSocketVersion).FirstOrDefault();
                if (res != null)
                    return res;

                res = GetLanguageRes(DefaultCulture);
                if (res == null)
                {
                    // Recorded as a start-up error event even when the en-GB fallback then loads
                    // successfully.
                    MonitoringHelper.StoreEvent(BE.EventType.ErrorWhileStartingStation, "",
                                                "No language file for DefaultCulture: " + DefaultCulture, null);

                    res = GetLanguageRes(HardcodedDefaultCulture);
                    if (res == null)
                    {
                        MonitoringHelper.StoreEvent(BE.EventType.ErrorWhileStartingStation, "",
                                                    "No language file for HardcodedDefaultCulture: " + HardcodedDefaultCulture, null);

                        return null;
                    }
                    else
                    {
                        _log.Error("No language file for DefaultCulture: {0} So we will use {1} language file instead."
                               , DefaultCulture, HardcodedDefaultCulture);

                        // The en-GB content is relabelled as DefaultCulture so that later cache
                        // lookups for the default match it instead of reading the disk again.
                        res.CultureName = DefaultCulture;
                        _languageResources.Add(res);
                    }
                }

                //posodobi welcome screen, če ga je admin vpisal v config file.
                var check = ChStatSettings.Current.WelcomeScreen;
                // The configured text overrides the file's welcome text only on this fresh-load
                // path; the cached instance keeps the overridden value for later calls, which
                // return before reaching this point.
                if (check != null && check.Length > 0)
                {
                    int stationNameMaxLength = 80;
                    // Shorter text is left-padded to 80 characters, so a 10-character value gets
                    // 70 leading spaces; PadLeft leaves text longer than 80 unchanged, but the
                    // warning is still logged.
                    if (check.Length != stationNameMaxLength)
                    {
                        _log.Warn("Warning: WelcomeScreen from config file doesn't have appropriate length (should be "
                                    + stationNameMaxLength + " characters).");
                        res.FullLcd_WelcomeScreen = check.PadLeft(stationNameMaxLength);
                    }
                    else
                        res.FullLcd_WelcomeScreen = check;
                }

                return res;
            }
        }

        /// <summary>
        /// Checks that the file for a culture supplies every FullLcd_ and HalfLcd_ text that the
        /// built-in Slovene instance defines, plus DecimalSeparator and ShortTimeFormat; it logs
        /// every gap instead of stopping at the first one and returns false if any gap is found.
        /// </summary>
        public static bool CheckLanguageFile(string culture)
        {
            bool succeeded = true;
            try
            {
                // GetLanguage may fall back to the default, in which case the default file is what
                // gets checked; a null result throws on the next line and is caught below as a
                // failure.
                LanguageRes resFile = GetLanguage(culture);
                // This path is only logged, and it is built from the requested culture, which may
                // not be the file that was actually loaded.
                string resPath = GetResourcesPath(culture, resFile.IsSingleSocketVersion);
                _log.Debug("CheckLanguageFile " + resPath);

                LanguageRes slovene = sl_SI(); //hardcoded version of language file

                // Reflection keeps the check in step with the class: any FullLcd_ or HalfLcd_
                // property that sl_SI sets becomes required in every file without further changes
                // here.
                PropertyInfo[] props = slovene.GetType().GetProperties();
                foreach (PropertyInfo prop in props)
                {
                    if (prop.Name.StartsWith("FullLcd") || prop.Name.StartsWith("HalfLcd"))
                    {
                        object obj = prop.GetGetMethod().Invoke(slovene, null); //dobim originalen tekst
                        if (obj != null)
                        {
                            string text = obj.ToString();
                            object loaded = prop.GetGetMethod().Invoke(resFile, null); //dobim prevod tega teksta iz datoteke
                            // Only null counts as missing; a property present in the file as an
                            // empty string passes.
                            if (loaded == null)
                            {
                                succeeded = false;
                                text = text.Replace("{", "{{").Replace("}", "}}");
                                _log.Error("NO TEXT for " + prop.Name + " (original text: " + text + ") !");
                            }
                        }
                    }
                }

                if (string.IsNullOrEmpty(resFile.DecimalSeparator))
                {
                    succeeded = false;
                    _log.Error("DecimalSeparator is not filled in !");
                }
                if (string.IsNullOrEmpty(resFile.ShortTimeFormat))
                {
                    succeeded = false;
                    _log.Error("ShortTimeFormat is not filled in !");
                }
            }
            catch (Exception ex)
            {
                // Any exception, including one caused by a failed load, turns the result into a
                // failure instead of propagating.
                _log.ErrorException("", ex);
                succeeded = false;
            }

            if (succeeded)
                _log.Info("CheckLanguageFile succeeded.");
            else
                _log.Error("CheckLanguageFile FAILED.");

            return succeeded;
        }

        #region Methods for creating language files

        /// <summary>
        /// Public parameterless constructor that XmlSerializer requires; deserialized instances get
        /// WeekendDays only from the XML.
        /// </summary>
        public LanguageRes()
        {
        }

        /// <summary>
        /// Used by the built-in language builders; IsSingleSocketVersion is false, so WriteToFile
        /// writes the file name without .SS.
        /// </summary>
        private LanguageRes(string cultureName)
        {
            CultureName = cultureName;
            IsSingleSocketVersion = false;

            WeekendDays = new DayOfWeek[] { DayOfWeek.Saturday, DayOfWeek.Sunday };
        }

        /// <summary>
        /// Builds the reference Slovene resources that Create_sl_SI writes out and that
        /// CheckLanguageFile uses as its list of required texts.
        /// </summary>
        private static LanguageRes sl_SI()
        {
            LanguageRes res = new LanguageRes("sl-SI");
            res.ShortTimeFormat = "HH:mm";
            res.DecimalSeparator = ",";

            res.FullLcd_AuthenticationCancelled = "Preklicali ste prijavo";
            res.FullLcd_CantAuthenticate = "Prijava ni uspela";
            res.FullLcd_ChargedAmount = "Polnjenje končano. Skupaj ste porabili {0} kWh.";
            res.FullLcd_ChargingEndedDueToError = "Polnjenje končano zaradi napake. Skupaj ste porabili {0}kWh.";
            res.FullLcd_ChargingStarted = "Polnjenje se je pričelo.";
            res.FullLcd_CheckingSocketStatePleaseWait = "Preverjam stanje vtičnice. Prosim, počakajte...";
            res.FullLcd_LoginFailedTryAgain = "Prijava ni uspela. Preverite kartico.";
            res.FullLcd_LoginToEnableSocket = "Za uporabo polnilnice se prijavite";
            res.FullLcd_PleaseWait = "Prosim, počakajte trenutek...";
            res.FullLcd_PlugInCable = "Priključite kabel v vtičnico.";
            res.FullLcd_SocketErrorTryAgain = "Prišlo je do napake na vtičnici. Izvlecite kabel in poskusite znova.";
            res.FullLcd_SocketNotWorking = "Napaka v delovanju postaje";
            res.FullLcd_StationError = "Napaka v delovanju postaje";
            res.FullLcd_StationNotWorking = "Postaja ne deluje";
            res.FullLcd_StationRestarting = "Postaja se ponovno zaganja...";
            res.FullLcd_UnplugFromPowerSupply = "Napaka postaje! Izklopite postajo iz napajanja!";
            res.FullLcd_WaitForAuthentication = "Preverjam kartico...";
            res.FullLcd_WaitingForCarReady = "Čakam na odziv vozila...";
            res.FullLcd_WaitingForCharging = "Čakam na vklop polnjena...";
            res.FullLcd_WelcomeScreen = "                      POLNILNA POSTAJA      PRIPRAVLJENA                        ";
            res.HalfLcd_ChargingEnded = "Polnjenje je končano.";
            res.HalfLcd_ChargingStatus = "Polnjenje v teku. Porabljeno: {0}kWh";
            res.HalfLcd_SocketAvailable = "Vtičnica je prosta";
            res.HalfLcd_SocketNotWorking = "Napaka v delovanju postaje";
            res.HalfLcd_WaitingForCarReady = "Čakam na odziv vozila...";

            // Three custom character maps, each with an eight-byte Definition, a MapIndex from 1
            // to 3, and two entries that pair a two-byte sequence with an ASCII substitution
            // character.
            res.CharacterMaps = new CharMap[3];
            CharMap charMap = new CharMap();
            charMap.Definition[0] = Convert.ToByte("00001010", 2);
            charMap.Definition[1] = Convert.ToByte("00000100", 2);
            charMap.Definition[2] = Convert.ToByte("00001111", 2);
            charMap.Definition[3] = Convert.ToByte("00010000", 2);
            charMap.Definition[4] = Convert.ToByte("00010000", 2);
            charMap.Definition[5] = Convert.ToByte("00010000", 2);
            charMap.Definition[6] = Convert.ToByte("00001111", 2);
            charMap.Definition[7] = Convert.ToByte("00000000", 2);
            charMap.MapIndex = 1;
            charMap.LocalCharacters = new LocalCharacter[2];
            charMap.LocalCharacters[0] = new LocalCharacter { FirstByte = 0xC4, SecondByte = 0x8D, Substitution = 'c' };
            charMap.LocalCharacters[1] = new LocalCharacter { FirstByte = 0xC4, SecondByte = 0x8C, Substitution = 'C' };
            res.CharacterMaps[0] = charMap;

            CharMap charMap1 = new CharMap();
            charMap1.Definition[0] = Convert.ToByte("00001010", 2);
            charMap1.Definition[1] = Convert.ToByte("00000100", 2);
            charMap1.Definition[2] = Convert.ToByte("00001110", 2);
            charMap1.Definition[3] = Convert.ToByte("00010000", 2);
            charMap1.Definition[4] = Convert.ToByte("00001110", 2);
            charMap1.Definition[5] = Convert.ToByte("00000001", 2);
            charMap1.Definition[6] = Convert.ToByte("00011110", 2);
            charMap1.Definition[7] = Convert.ToByte("00000000", 2);
            charMap1.MapIndex = 2;
            charMap1.LocalCharacters = new LocalCharacter[2];
            charMap1.LocalCharacters[0] = new LocalCharacter { FirstByte = 0xC5, SecondByte = 0xA1, Substitution = 's' };
            charMap1.LocalCharacters[1] = new LocalCharacter { FirstByte = 0xC5, SecondByte = 0xA0, Substitution = 'S' };
            res.CharacterMaps[1] = charMap1;

            CharMap charMap2 = new CharMap();
            charMap2.Definition[0] = Convert.ToByte("00001010", 2);
            charMap2.Definition[1] = Convert.ToByte("00000100", 2);
            charMap2.Definition[2] = Convert.ToByte("00011111", 2);
            charMap2.Definition[3] = Convert.ToByte("00000010", 2);
            charMap2.Definition[4] = Convert.ToByte("00000100", 2);
            charMap2.Definition[5] = Convert.ToByte("00001000", 2);
            charMap2.Definition[6] = Convert.ToByte("00011111", 2);
            charMap2.Definition[7] = Convert.ToByte("00000000", 2);
            charMap2.MapIndex = 3;
            charMap2.LocalCharacters = new LocalCharacter[2];
            charMap2.LocalCharacters[0] = new LocalCharacter { FirstByte = 0xC5, SecondByte = 0xBE, Substitution = 'z' };
            charMap2.LocalCharacters[1] = new LocalCharacter { FirstByte = 0xC5, SecondByte = 0xBD, Substitution = 'Z' };
            res.CharacterMaps[2] = charMap2;

            return res;
        }

        /// <summary>
        /// Writes the sl-SI file to the path without .SS, overwriting any existing file there.
        /// </summary>
        public static void Create_sl_SI()
        {
            sl_SI().WriteToFile();
        }

        /// <summary>
        /// Writes the en-GB file, the one GetDefaultLanguage falls back to; WeekendDays comes from
        /// the constructor, and CharacterMaps is left unset.
        /// </summary>
        public static void Create_en_GB()
        {
            new LanguageRes("en-GB")
            {
                ShortTimeFormat = "HH:mm",
                DecimalSeparator = ".",

                FullLcd_AuthenticationCancelled = "Login was cancelled.",
                FullLcd_ChargedAmount = "Charged amount: {0}kWh. Thank you for charging.",
                FullLcd_ChargingEndedDueToError = "Charging ended due to error. Charged amount: {0}kWh.",
                FullLcd_ChargingStarted = "Charging started on socket {0}.",
                FullLcd_CheckingSocketStatePleaseWait = "Checking socket state. Please wait...",
                FullLcd_LoginFailedTryAgain = "Login failed. Check your card.", 
                FullLcd_LoginToEnableSocket = "Please login to use the charging station.",
                FullLcd_PleaseWait = "Please wait...", 
                FullLcd_PlugInCable = "Please plug in the cable.",
                FullLcd_SocketErrorTryAgain = "There was an error. Unplug the cable and try again.",
                FullLcd_SocketNotWorking = "Charging station is not working.", 
                FullLcd_StationError = "Charging station error",
                FullLcd_StationNotWorking = "Charging station is not working",
                FullLcd_StationRestarting = "Charging station is restarting...",
                FullLcd_UnplugFromPowerSupply = "Station error! Unplug station from power supply!",
                FullLcd_WaitForAuthentication = "Checking the card...", 
                FullLcd_WaitingForCarReady = "Waiting for vehicle...",
                FullLcd_WaitingForCharging = "Waiting for charging to start...",
                FullLcd_WelcomeScreen = "  CHARGING STATION       AVAILABLE         Log in to start        charging      ",
                HalfLcd_ChargingEnded = "Charging complete.",
                HalfLcd_ChargingStatus = "Charging progress: {0} kWh", 
                HalfLcd_SocketAvailable = "Socket is ready", 
                HalfLcd_SocketNotWorking = "Charging station is not working.",
                HalfLcd_WaitingForCarReady = "Waiting for vehicle...",
            }.WriteToFile();
        }

        #endregion Methods for creating language files

        /// <summary>
        /// For example, "sl-SI" with isSingleSocketVersion true gives
        /// NANDFlash/Zenvibex/LanguageRes/LanguageRes.sl-SI.SS.xml, and false gives the same path
        /// without the .SS part.
        /// </summary>
        private static string GetResourcesPath(string cultureName, bool isSingleSocketVersion)
        {
            string path;
            if (isSingleSocketVersion)
                path = @"NANDFlash/Zenvibex/LanguageRes/LanguageRes." + cultureName + ".SS.xml";
            else
                path = @"NANDFlash/Zenvibex/LanguageRes/LanguageRes." + cultureName + ".xml";

            return path;
        }

        /// <returns>language file or null if that file doesn't exist or there is error when deserializing it</returns>
        private static LanguageRes GetLanguageRes(string cultureName)
        {
            // Reentrant with the locks held by the callers; the lock also guards the Add below
            // when this method is called directly.
            lock (_languageResources)
            {
                FileStream fs = null;

                LanguageRes langRes = null;

                // The variant comes from the station configuration, not from a parameter, so only
                // the file matching the current socket count is read.
                string path = GetResourcesPath(cultureName, UseSingleSocketConfiguration);
                try
                {
                    XmlSerializer deserializer = new XmlSerializer(typeof(LanguageRes));
                    fs = File.OpenRead(path);
                    langRes = deserializer.Deserialize(fs) as LanguageRes;
                    // Culture and variant are taken from the file name and the configuration,
                    // overwriting whatever the XML contained.
                    langRes.CultureName = cultureName;
                    langRes.IsSingleSocketVersion = UseSingleSocketConfiguration;

                    // The instance enters the cache as soon as it deserializes.
                    _languageResources.Add(langRes);
                }
                catch (FileNotFoundException ex)
                {
                    _log.ErrorException("", ex);
                    // A missing file is also reported as a monitoring event that carries the path;
                    // other failures, such as malformed XML, are only logged. In both cases null
                    // is returned.
                    MonitoringHelper.StoreEvent(BE.EventType.MissingLanguageFile, "", path, null);
                }
                catch (Exception ex)
                {
                    _log.ErrorException("", ex);
                }
                finally
                {
                    if (fs != null)
                        fs.Close();
                }

                return langRes;
            }
        }

        /// <summary>
        /// Serializes this instance to the path given by its CultureName and IsSingleSocketVersion,
        /// replacing any existing file; exceptions reach the caller after the writer is closed.
        /// </summary>
        public void WriteToFile()
        {

            StreamWriter sw = null;

            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof(LanguageRes));
                sw = File.CreateText(GetResourcesPath(CultureName, IsSingleSocketVersion));
                serializer.Serialize(sw, this);
                sw.Flush();
            }
            finally
            {
                if (sw != null)
                    sw.Close();
            }
        }

        /// <summary>
        /// Set from the requested culture on load, so any value stored in the XML is ignored.
        /// </summary>
        public string CultureName { get; set; }

        public bool IsSingleSocketVersion { get; set; }

        public string ShortTimeFormat { get; set; }
        public string DecimalSeparator { get; set; }
        /// <summary>
        /// Set to Saturday and Sunday only by the private constructor.
        /// </summary>
        public DayOfWeek[] WeekendDays { get; set; }
        /// <summary>
        /// Passed with the whole instance to LcdHelper.DefineLocalCharacters when a culture is
        /// first loaded by GetLanguage.
        /// </summary>
        public CharMap[] CharacterMaps { get; set; }

        #region Full LCD (16 x 4)

        public string FullLcd_AuthenticationCancelled { get; set; }
        public string FullLcd_CantAuthenticate { get; set; }
        /// <summary>
        /// In the built-in texts, {0} is the charged amount in kWh.
        /// </summary>
        public string FullLcd_ChargedAmount { get; set; }
        public string FullLcd_ChargingEndedDueToError { get; set; }
        public string FullLcd_ChargingStarted { get; set; }
        public string FullLcd_CheckingSocketStatePleaseWait { get; set; }
        public string FullLcd_LoginFailedTryAgain { get; set; }
        public string FullLcd_LoginToEnableSocket { get; set; }
        public string FullLcd_PleaseWait { get; set; }
        public string FullLcd_PlugInCable { get; set; }
        public string FullLcd_SocketErrorTryAgain { get; set; }
        public string FullLcd_SocketNotWorking { get; set; }
        public string FullLcd_StationError { get; set; }
        public string FullLcd_StationNotWorking { get; set; }
        public string FullLcd_StationRestarting { get; set; }
        public string FullLcd_UnplugFromPowerSupply { get; set; }
        public string FullLcd_WaitForAuthentication { get; set; }
        public string FullLcd_WaitingForCarReady { get; set; }
        public string FullLcd_WaitingForCharging { get; set; }
        /// <summary>
        /// Replaced by the WelcomeScreen setting, when one is configured, as the default language
        /// is loaded from file.
        /// </summary>
        public string FullLcd_WelcomeScreen { get; set; }

        #endregion Full LCD (16 x 4)

        #region Half LCD (16 x 2)

        public string HalfLcd_ChargingEnded { get; set; }
        public string HalfLcd_ChargingStatus { get; set; }
        public string HalfLcd_SocketAvailable { get; set; }
        public string HalfLcd_SocketNotWorking { get; set; }
        public string HalfLcd_WaitingForCarReady { get; set; }

        #endregion Half LCD (16 x 2)
    }
}

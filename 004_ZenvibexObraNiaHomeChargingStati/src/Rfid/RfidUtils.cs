/*
 * Formats an RFID tag id as hexadecimal text in the requested encoding.
 */
using System;
using Zenvibex.ObraNia.HomeChargingStation.Common.BE;
using Zenvibex.ObraNia.ChargingStation.Common.Dal;

namespace Zenvibex.ObraNia.HomeChargingStation.Peripherals.Rfid {

    internal class RfidUtils {

        private static ZenvibexLogger _log = ZenvibexLogger.GetLogger();

        /// <summary>
        /// Null or empty ids give an empty string. Standard gives hyphenated hex such as 0A-1B-2C,
        /// and BeforeOctober2012 strips the hyphens to give 0A1B2C. Any other encoding is logged
        /// and falls back to the hyphenated form.
        /// </summary>
        public static string TagIdToString(byte[] tagId, RfidTagEncoding desiredEncoding) {
            if(tagId == null) return "";
            if(tagId.Length == 0) return "";
            string str;
            if(desiredEncoding == RfidTagEncoding.Standard)
            {
                str = BitConverter.ToString(tagId);
            }
            else if(desiredEncoding == RfidTagEncoding.BeforeOctober2012)
            {
                str = BitConverter.ToString(tagId);
                str = str.Replace("-", "");
            }
            else {
                str = BitConverter.ToString(tagId);
                _log.Error("Unsupported RfidTagEncoding: " + desiredEncoding);
            }

            return str;
        } // TagIdToString        
    }

}

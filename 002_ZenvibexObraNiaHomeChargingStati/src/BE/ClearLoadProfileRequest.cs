/*
 * Holds the socket code and an optional numeric id for a clear-load-profile request; Id is
 * nullable, so it may be left unset.
 */
using System;

namespace Zenvibex.ObraNia.HomeChargingStation.Common.BE
{
    public class ClearLoadProfileRequest 
    {
        private String chSocCode;
        public String ChSocCode
        {
            get { return chSocCode; }
            set { chSocCode = value;}
        }

        private Int32? id;

        public Int32? Id
        {
            get { return id; }
            set { id = value; }
        }
    }
}

/*
 * Holds a control message made of an Id, a type string and a parameter string. Both string setters
 * truncate their input, so a stored type is never longer than 10 characters and stored parameters
 * are never longer than 2000.
 */
using Zenvibex.ObraNia.ChargingStation.Common.BE;

namespace Zenvibex.ObraNia.HomeChargingStation.Common.BE
{
    public class ControlMessage
    {
        public long Id { get; set; }
        private string _messageType;
        public string MessageType
        {
            get
            {
                return _messageType;
            }
            set
            {
                // Keeps only the first 10 characters, so a 14-character type is stored as its
                // first 10. The value must not be null, because its Length is read first.
                if (value.Length > 10)
                    _messageType = value.Substring(0, 10);
                else
                    _messageType = value;
            }
        }

        private string _parameters;
        public string Parameters
        {
            get
            {
                return _parameters;
            }
            set
            {
                // Applies the same truncation at 2000 characters, so a 2500-character string loses
                // its last 500 characters.
                if (value.Length > 2000)
                    _parameters = value.Substring(0, 2000);
                else
                    _parameters = value;
            }
        }

    }
}

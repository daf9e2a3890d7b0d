// Stand-in for the Zenvibex.WinCE.GPIO library, which drives the GPIO pins of the station's
// Windows CE board. No pins are wired here: every pin level is held in memory for the process and
// shared by all Pin objects on the same port and number. A pin nobody has driven reads Low; on the
// power-sense pin (G10) Low means mains power is present.
using System;
using System.Collections.Generic;

namespace Zenvibex.WinCE.GPIO
{
    public enum PinValue
    {
        Low = 0,
        High = 1
    }

    public enum PinConfiguration
    {
        Input,
        Output
    }

    public enum Port
    {
        GPIO_PORT1 = 1
    }

    /// <summary>
    /// A pin written as port letters and a number, e.g. "G10".
    /// </summary>
    public class PinName
    {
        public PinName(string name)
        {
            int i = 0;
            while (i < name.Length && !char.IsDigit(name[i]))
                i++;
            Port = name.Substring(0, i);
            Number = int.Parse(name.Substring(i));
        }

        public PinName(string port, int number)
        {
            Port = port;
            Number = number;
        }

        public string Port { get; private set; }
        public int Number { get; private set; }
    }

    public class Pin : IDisposable
    {
        private static readonly Dictionary<string, PinValue> _levels = new Dictionary<string, PinValue>();

        private readonly string _key;

        public Pin(string port, int number, PinConfiguration configuration)
        {
            Port = port;
            Number = number;
            _key = port + number;
            lock (_levels)
            {
                if (!_levels.ContainsKey(_key))
                    _levels[_key] = PinValue.Low;
            }
        }

        public Pin(Port port, int number, PinConfiguration configuration, PinValue value)
            : this(port.ToString(), number, configuration)
        {
            Value = value;
        }

        public string Port { get; private set; }
        public int Number { get; private set; }

        public PinValue Value
        {
            get { lock (_levels) return _levels[_key]; }
            set { lock (_levels) _levels[_key] = value; }
        }

        /// <summary>
        /// Nothing to release; the level stays with the board.
        /// </summary>
        public void Dispose()
        {
        }
    }
}

namespace Zenvibex.WinCE.GPIO.Test
{
    // The library's test namespace is imported but none of its types are used.
    internal static class NamespaceAnchor
    {
    }
}

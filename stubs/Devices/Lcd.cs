// Stand-in for the Zenvibex.WinCE.Lcd library, which drives the station's HD44780 character LCD
// (20 x 4) through GPIO pins. There is no display here: LcdDisplay keeps the cursor position like
// the controller does and writes each piece of text, with the display row it lands on, to the log.
// Custom characters are only counted in the log.
using System;
using Zenvibex.ObraNia.ChargingStation.Common.Dal;
using Zenvibex.WinCE.GPIO;

namespace Zenvibex.WinCE.Lcd
{
    public interface ILcdDisplay
    {
        void Begin(int columns, int rows);
        void Clear();
        void Write(string text);
        void DefineLocalCharacters(CharMap[] charMaps, string cultureName, bool isInitialization, ZenvibexLogger log);
    }

    /// <summary>
    /// One custom glyph: its eight pixel rows, the character-generator slot it goes to, and the
    /// UTF-8 byte pairs of the characters it shows.
    /// </summary>
    public class CharMap
    {
        public CharMap()
        {
            Definition = new byte[8];
        }

        public byte[] Definition { get; set; }
        public int MapIndex { get; set; }
        public LocalCharacter[] LocalCharacters { get; set; }
    }

    public class LocalCharacter
    {
        public byte FirstByte { get; set; }
        public byte SecondByte { get; set; }
        public char Substitution { get; set; }
    }

    /// <summary>
    /// Holds the seven pins the display is wired to.
    /// </summary>
    public class GpioLcdTransferProvider : IDisposable
    {
        private readonly Pin[] _pins;

        public GpioLcdTransferProvider(PinName p1, PinName p2, PinName p3, PinName p4, PinName p5, PinName p6, PinName p7)
        {
            PinName[] names = { p1, p2, p3, p4, p5, p6, p7 };
            _pins = new Pin[names.Length];
            for (int i = 0; i < names.Length; i++)
                _pins[i] = new Pin(names[i].Port, names[i].Number, PinConfiguration.Output);
        }

        public void Dispose()
        {
            foreach (Pin pin in _pins)
                pin.Dispose();
        }
    }

    public class LcdDisplay : ILcdDisplay
    {
        private static ZenvibexLogger _log = ZenvibexLogger.GetLogger();

        private readonly object _lock = new object();
        private int _columns = 20;
        private int _rows = 4;
        private int _address = 0;

        public LcdDisplay(GpioLcdTransferProvider provider)
        {
        }

        public void Begin(int columns, int rows)
        {
            lock (_lock)
            {
                _columns = columns;
                _rows = rows;
                _address = 0;
            }
        }

        public void Clear()
        {
            lock (_lock)
                _address = 0;
        }

        /// <summary>
        /// Text runs on from the cursor. On a four-row controller the memory continues from row 1
        /// into row 3, then row 2, then row 4.
        /// </summary>
        public void Write(string text)
        {
            lock (_lock)
            {
                int cells = _columns * _rows;
                int done = 0;
                while (done < text.Length)
                {
                    int line = _address / _columns;
                    int count = Math.Min(_columns - _address % _columns, text.Length - done);
                    int row = _rows == 4 ? (line % 2) * 2 + line / 2 + 1 : line + 1;
                    _log.Debug("LCD row {0}: {1}", row, text.Substring(done, count));
                    done += count;
                    _address = (_address + count) % cells;
                }
            }
        }

        public void DefineLocalCharacters(CharMap[] charMaps, string cultureName, bool isInitialization, ZenvibexLogger log)
        {
            log.Debug("LCD: {0} custom characters for {1}", charMaps == null ? 0 : charMaps.Length, cultureName);
        }
    }

    /// <summary>
    /// Used when the station has no LCD; does nothing.
    /// </summary>
    public class NullLcdDisplay : ILcdDisplay
    {
        public void Begin(int columns, int rows)
        {
        }

        public void Clear()
        {
        }

        public void Write(string text)
        {
        }

        public void DefineLocalCharacters(CharMap[] charMaps, string cultureName, bool isInitialization, ZenvibexLogger log)
        {
        }
    }
}

/*
 * Wraps a NetworkStream for reading HTTP-style input: ReadLine returns text lines ending in CR LF,
 * and Read then hands back raw bytes such as a body. Both share one 4096-byte buffer, because
 * ReadLine pulls in whole network blocks and may hold bytes past the line it returns. Read drains
 * those leftovers before it touches the socket, so lines and body can be read in turn without
 * losing data. FindCrLf, ReadUntilCrLf and ExtractBytes do the line splitting on that buffer, and
 * writing and seeking are not supported.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;

using System.Xml.XPath;
using System.Xml.Serialization;
using Newtonsoft.Json;

using Zenvibex.ObraNia.ChargingStation.Common.Dal;
using Zenvibex.ObraNia.HomeChargingStation.Common;
using Zenvibex.ObraNia.HomeChargingStation.Common.BE;
using Zenvibex.ObraNia.HomeChargingStation.Common.Resources;
using Zenvibex.ObraNia.HomeChargingStation.Common.Dal;
using Zenvibex.ObraNia.HomeChargingStation.Operations.Web.DTO;
using Zenvibex.ObraNia.HomeChargingStation.Peripherals;
using Zenvibex.WinCE.GPIO;
using System.Net.NetworkInformation;
using OpenNETCF.Net.NetworkInformation;
using OpenNETCF.Net;
using Zenvibex.ObraNia.HomeChargingStation.Peripherals.Finger;
using Zenvibex.ObraNia.HomeChargingStation.Common.UserInput;
using System.Security.Cryptography.X509Certificates;

namespace Zenvibex.ObraNia.HomeChargingStation.Operations.Web
{
    class HttpStream : Stream
    {
        /// <summary>
        /// Caps one line: a line plus its CR LF must fit in this many bytes, or ReadLine throws.
        /// </summary>
        const int ReadBlockSize = 4096;

        const byte CR_SYMBOL = (byte)'\r';
        const byte LF_SYMBOL = (byte)'\n';

        NetworkStream _networkStream = null;

        object _lockReadBuffer = new object();
        /// <summary>
        /// Bytes received but not yet returned always sit at the start, from index 0 to
        /// _readBufferCount - 1.
        /// </summary>
        byte[] _readBuffer = new byte[ReadBlockSize];
        int _readBufferCount = 0;

        public HttpStream( NetworkStream networkStream)
        {
            _networkStream = networkStream;
        }

        public override bool CanRead { get { return _networkStream.CanRead; } }
        public override bool CanSeek { get { return _networkStream.CanSeek; } }
        public override bool CanWrite { get { return _networkStream.CanWrite; } }
        public override void Flush() { _networkStream.Flush(); }
        /// <summary>
        /// NetworkStream does not support Length or Position, so these delegations throw
        /// NotSupportedException.
        /// </summary>
        public override long Length { get { return _networkStream.Length; } }
        public override long Position { get { return _networkStream.Position; } set { _networkStream.Position = value; } }

        /// <summary>
        /// Reades entire line into buffer, until CR LF is reached
        /// </summary>
        public string ReadLine(Encoding encoding)
        {
            // Serializes ReadLine callers over the shared buffer; Read does not take this lock.
            lock (_lockReadBuffer)
            {
                
                byte[] bytes = null;

                // check if CR LF is already received,

                // bytes from previous recieve packet
                if (_readBufferCount > 0) bytes = ReadUntilCrLf();
                
                // all CR LF not yet read form stream
                while (bytes == null)
                {
                    // Reads only into the free space after the leftover bytes, so an unfinished
                    // line keeps growing in place.
                    int freeBytes = _readBuffer.Length - _readBufferCount;
                    // A full buffer with no CR LF leaves bytes null and falls through to the
                    // too-long-line exception.
                    if (freeBytes == 0) break;
                    int readBytes = _networkStream.Read(_readBuffer, _readBufferCount, freeBytes);
                    _readBufferCount += readBytes;
                    // Read returns 0 only when the peer has closed, so a half line at that point
                    // is reported as dropped communication.
                    if (readBytes == 0) throw new ApplicationException("No more bytes. Socket communication was dropped on the other side");

                    // Scans the whole buffer again, including a CR left at the end of the previous
                    // block.
                    bytes = ReadUntilCrLf();
                }

                // Example: with "Host: x\r\n" buffered, the result is "Host: x" without its
                // terminator; an empty line, such as the one after headers, gives "".
                if (bytes != null)
                {
                    // CR LF found
                    string line = encoding.GetString(bytes, 0, bytes.Length);
                    return line;
                }
                else
                {
                    // The buffer filled up without a CRLF, so the line is too long to be read.
                    throw new ApplicationException("Could not find CRLF");
                }
            }
        }

        /// <summary>
        /// Returns the next line without its terminator and removes it from the buffer, or null
        /// when no line is complete yet.
        /// </summary>
        byte[] ReadUntilCrLf()
        {
            if (_readBufferCount == 0) return null;
                
            // FindCrLf needs both bytes inside the buffer, so a CR in the last position is handled
            // below.
            int crLfPosition = FindCrLf(_readBuffer, _readBufferCount);
            if (crLfPosition > -1)
            {
                byte[] bytes = ExtractBytes(crLfPosition, 2);
                return bytes;                
            }
            else
            {
                // if final byte CR found
                if (_readBuffer[_readBufferCount - 1] == CR_SYMBOL)
                {
                    // Blocks for one more byte so that a CR LF split across two network reads is
                    // still found.
                    byte b2 = (byte) _networkStream.ReadByte();

                    // if b2 is also LF then return from first crlf position
                    if (b2 == LF_SYMBOL)
                    {
                        // The LF was read straight from the socket and never stored, so only the
                        // CR is cut from the buffer; that is why the terminator length is 1.
                        crLfPosition = _readBufferCount - 1; // -1, last CR CharacterByte found
                        byte[] bytes = ExtractBytes(crLfPosition, 1);
                        return bytes;
                    }
                    else
                    {                        
                        if( _readBufferCount < _readBuffer.Length)                        
                        {
                            // Any other byte is kept so no data is lost, and the caller goes on
                            // reading.
                            _readBuffer[_readBufferCount] = b2;
                            ++_readBufferCount;                            
                        }
                        else throw new ApplicationException("Buffer too small (buffer size: " + _readBuffer.Length);
                    }
                }
            }

            return null;
        }
        /// <summary>
        /// Copies the first crLfPosition bytes out and shifts everything after the terminator to
        /// index 0. Example: count 10 and CR LF at 4 with length 2, so bytes 6 to 9 move to 0 and
        /// the count becomes 4.
        /// </summary>
        byte[] ExtractBytes(int crLfPosition, int crLfLength)
        {
            byte[] bytes = new byte[crLfPosition];
            Array.Copy(_readBuffer, bytes, crLfPosition); // copy message bytes to bytes, but not CRLF

            // move remain bytes in _readBuffer to position 0
            int remainFirstBytePosition = crLfPosition + crLfLength;
            // True when nothing follows the terminator, so the buffer is simply marked empty.
            if (remainFirstBytePosition >= _readBufferCount)
            {
                _readBufferCount = 0;
            }
            else
            {
                int remainLength = _readBufferCount - remainFirstBytePosition;
                Array.Copy(_readBuffer, remainFirstBytePosition, _readBuffer, 0, remainLength);
                _readBufferCount = remainLength;
            }

            return bytes;
        }
        int FindCrLf(byte[] bytes, int count)
        {
            for (int i = 0; i < count; i++)
            {
                // The byte is compared with the char '\r' by its numeric value, 13.
                if (bytes[i] == '\r')
                {
                    // The bound check stops a read past count when CR is the last received byte.
                    if (i + 1 < count && bytes[i + 1] == '\n')
                        return i;
                }
            }

            return -1;
        }

        
        /// <summary>
        /// Serves buffered leftovers before the socket, so bytes that ReadLine fetched beyond the
        /// last line, such as the start of a body, come first.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int targetCount)
        {
            if (_readBufferCount == 0 )
            {
                // With nothing buffered, this is a plain pass-through to the socket.
                return _networkStream.Read(buffer, offset, targetCount);
            }
            else if( targetCount == _readBufferCount)
            {
                // copy entire buffer
                Array.Copy(_readBuffer, 0, buffer, offset, targetCount);
                _readBufferCount = 0;
                return targetCount;

            }
            else if( targetCount < _readBufferCount)
            {
                // Partial drain: the rest is shifted to index 0 to keep the buffer invariant.
                Array.Copy(_readBuffer, 0, buffer, offset, targetCount);

                // remaining bytes to biginning
                int remaingBytes = _readBufferCount - targetCount;
                Array.Copy(_readBuffer, targetCount, _readBuffer, 0, remaingBytes);
                _readBufferCount = remaingBytes;

                return targetCount;
            }
            else // if (targetCount > _readBufferCount)
            {
                // Example: with 100 bytes buffered and targetCount 500, the 100 are copied, then
                // the socket is asked for up to 400 at offset + 100.
                Array.Copy(_readBuffer, 0, buffer, offset, _readBufferCount);
                int copiedCount = _readBufferCount;
                _readBufferCount = 0;

                int readTargetCount = targetCount - copiedCount;
                // A single socket read may return fewer bytes, so the result can be below
                // targetCount and callers must loop.
                int readCount = _networkStream.Read(buffer, offset + copiedCount, readTargetCount);
                int count = copiedCount + readCount;
                return count;
            }
        }

        
        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// The wrapper is read-only.
        /// </summary>
        public override void Write(byte[] buffer, int offset, int count)
        {
            throw new NotSupportedException();
        }
    }
}

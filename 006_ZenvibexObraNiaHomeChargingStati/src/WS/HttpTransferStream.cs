/*
 * Write-only stream that sends data to a NetworkStream, either directly or in HTTP chunked
 * transfer encoding, and can mirror the payload to a local debug file. In chunked mode, Write
 * collects small writes in a 4096-byte buffer and sends it as one chunk when the next write would
 * not fit, while writes larger than the buffer go out as chunks of their own. Flush sends whatever
 * is still buffered, so callers must Flush before finishing the body and call CloseDebugFile when
 * debug copying was on.
 */
using System;
using System.Net.Sockets;
using System.IO;

using Zenvibex.ObraNia.ChargingStation.Common.Dal;
using Zenvibex.ObraNia.HomeChargingStation.Common;
using System.Runtime.Remoting.Contexts;
using System.Text;

namespace Zenvibex.ObraNia.HomeChargingStation.WS
{
    class HttpTransferStream : Stream
    {
        const int _bufferLength = 4096;

        NetworkStream _networkStream = null;
        FileStream _fileStream = null;
        /// <summary>
        /// Fixed at construction; it decides whether Write buffers or passes data straight through.
        /// </summary>
        bool _isChunked = false;

        /// <summary>
        /// Guards _buffer and _bufferCount between Write and Flush.
        /// </summary>
        object _lockBuffer = new object();
        byte[] _buffer = new byte[_bufferLength];
        int _bufferCount = 0;

        byte[] CRLF = new byte[] { 13, 10 };

        static ZenvibexLogger _log = ZenvibexLogger.GetLogger();
        
        internal HttpTransferStream(NetworkStream networkStream, bool debug, bool isChunked)
        {
            // Debug mode creates or overwrites this fixed file in the working directory on each
            // construction.
            if (debug) _fileStream = File.Create("ZenvibexChargingStationLogs.zip");

            _networkStream = networkStream;
            _isChunked = isChunked;
        }

        public override bool CanRead { get { return _networkStream.CanRead; } }
        public override bool CanSeek { get { return _networkStream.CanSeek; } }
        public override bool CanWrite { get { return _networkStream.CanWrite; } }
        public override void Flush()
        {
            if (_isChunked)
            {
                // Sending and clearing the buffer under the lock keeps a concurrent Write from
                // adding to a buffer while it is being sent.
                lock (_lockBuffer)
                {
                    WriteChunk(_buffer, 0, _bufferCount);
                    _bufferCount = 0;
                }
            }

            _networkStream.Flush();
            if (_fileStream != null) _fileStream.Flush();
        }
        public override long Length { get { return _networkStream.Length; } }
        public override long Position { get { return _networkStream.Position; } set { _networkStream.Position = value; } }

        public override int Read(byte[] buffer, int offset, int count)
        {
            throw new NotSupportedException();
        }
        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }
        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }

        void WriteChunk(byte[] buffer, int offset, int count)
        {
            // A zero count sends nothing, so an empty buffer on Flush produces no chunk, and this
            // class itself never emits the zero-size chunk that ends a chunked body.
            if (count == 0) return;
            
            // send chunk size:
            string hex = count.ToString("X") + "\r\n";
            _log.Debug("SizeLine: " + hex);
            // The size line is hexadecimal: 4096 bytes give "1000\r\n", and 200 bytes give
            // "C8\r\n".
            byte[] hexbytes = Encoding.UTF8.GetBytes(hex);
            _networkStream.Write(hexbytes, 0, hexbytes.Length);

            _networkStream.Write(buffer, offset, count);
            _networkStream.Write(CRLF, 0, 2); // CRLF
            
            // Only the payload reaches the debug file, never the size lines or the CRLFs.
            if (_fileStream != null) _fileStream.Write(buffer, offset, count);
        }
        public override void Write(byte[] buffer, int offset, int count)
        {
            if (count == 0) return;
            
            lock (_lockBuffer)
            {
                if (_isChunked)
                {

                    // is there place in buffer
                    if ((_bufferCount + count) > _bufferLength)
                    {
                        // not enough place in buffer => write chunk
                        WriteChunk(_buffer, 0, _bufferCount);

                        // buffer is empty
                        _bufferCount = 0;
                    }


                    if (count > _bufferLength)
                    {
                        // Any write over 4096 bytes has already emptied the buffer above, so this
                        // first call sends nothing and the data goes out as a single chunk of its
                        // own.
                        WriteChunk(_buffer, 0, _bufferCount);
                        WriteChunk(buffer, offset, count);
                    }
                    else if (count > 0)
                    {
                        // move data to buffer
                        Array.Copy(buffer, offset, _buffer, _bufferCount, count);
                        _bufferCount += count;
                        // while we have space in buffer, data is buffered and sent later
                    }
                }
                else
                {
                    // Without chunking, bytes pass straight through with no buffering.
                    _networkStream.Write(buffer, offset, count);
                    if (_fileStream != null) _fileStream.Write(buffer, offset, count);
                }
            }
        }

        /// <summary>
        /// Only flushes and closes the debug file; the network stream is left open.
        /// </summary>
        public void CloseDebugFile()
        {
            if (_fileStream != null)
            {
                _fileStream.Flush();
                _fileStream.Close();                
            }
        }
    }
}

/*
 * Talks to a device over a serial port using short framed commands, reading and writing a 256-byte
 * address space in chunks of at most 8 bytes. Each command is 0x55, then 0xA0 to write or 0xA1 to
 * read, then the start address and the byte count. A write sends the data after the header and
 * waits for one status byte; a read waits for the requested bytes. The port must be opened with
 * TryOpen before TryRead or TryWrite. The command buffers and the stopwatch are instance fields
 * rewritten on every call, so calls on one instance must not overlap.
 */
using System;
using System.Diagnostics;
using System.IO.Ports;
using System.Threading;

namespace com.lanmeno.telvonia.IO.NETFramework.FlatCableComm.USBI2C
{
    public sealed class USBI2CHandler : IUSBI2CHandler, IDisposable
    {
        /// <summary>
        /// Largest chunk per command for reads and writes; writes also keep each chunk inside one
        /// 8-byte-aligned block.
        /// </summary>
        private const int MaxWriteChunkBytes = 8;
        /// <summary>
        /// Milliseconds, used for both port timeouts and the read polling loop.
        /// </summary>
        private const int TimeoutDefault = 2000;

        private readonly SerialPort _port;
        /// <summary>
        /// Header templates; bytes 2 and 3 are overwritten with address and count before each send.
        /// </summary>
        private readonly byte[] _writePrefix = new byte[] { 0x55, 0xA0, 0x00, 0x00 };
        private readonly byte[] _readPacket = new byte[] { 0x55, 0xA1, 0x00, 0x00 };

        private readonly Stopwatch _stopwatch = new Stopwatch();

        public USBI2CHandler(SerialPort port)
        {
            _port = port ?? throw new ArgumentNullException(nameof(port));

            // Replaces any timeouts the caller already set on the port.
            _port.ReadTimeout = TimeoutDefault;
            _port.WriteTimeout = TimeoutDefault;
        }

        public override string ToString()
            => _port.PortName;

        public SerialPort Port => _port;
        public bool IsOpen => _port.IsOpen;

        public bool TryOpen(out string error)
        {
            try
            {
                error = null;
                _port.Open();
                return true;
            }
            catch(Exception ex)
            {
                error = "Exception " + ex.GetType().Name + " thrown with Message " + ex.Message;
                return false;
            }
        }

        public void Close()
        {
            if(_port.IsOpen)
            {
                try
                {
                    // Errors while closing are swallowed, so Close and Dispose do not throw.
                    _port.Close();
                }
                catch(Exception)
                {
                }
            }
        }


        public bool TryRead(byte addr, byte[] data, out string error)
        {
            try 
            {
                if(data == null)
                    throw new ArgumentNullException(nameof(data));
                // Keeps the range inside the 256-byte space so the byte address never wraps: addr
                // 250 with 6 bytes ends at 256 and passes, but 7 bytes is rejected.
                if (data.Length < 1 || (addr + data.Length) > 256)
                    throw new ArgumentOutOfRangeException(nameof(addr));

                error = null;

                byte bytesRead = 0;
                int bytesToRead = data.Length;

                while (bytesToRead > 0)
                {
                    int maxReadNum = Math.Min(MaxWriteChunkBytes, bytesToRead);

                    _readPacket[2] = addr;
                    _readPacket[3] = (byte)maxReadNum;
                    _port.Write(_readPacket, 0, _readPacket.Length);

                    _stopwatch.Reset();
                    _stopwatch.Start();

                    // Polls every 50 ms until the device starts answering or ReadTimeout has
                    // elapsed.
                    while(_port.BytesToRead == 0 && _stopwatch.ElapsedMilliseconds < _port.ReadTimeout)
                        Thread.Sleep(50);

                    _stopwatch.Stop();

                    if (_port.BytesToRead == 0)
                        throw new TimeoutException(_port.PortName + " read timeout error");

                    int bytesRx = 0;
                    // Read may return fewer bytes than asked, so this loops until the chunk is
                    // full. A stalled Read throws TimeoutException, which the catch turns into the
                    // error string.
                    while (bytesRx < maxReadNum)
                        bytesRx += _port.Read(data, bytesRead + bytesRx, maxReadNum - bytesRx);

                    bytesToRead -= bytesRx;
                    addr += (byte)bytesRx;
                    bytesRead += (byte)bytesRx;
                }

                return true;
            }
            catch (Exception ex)
            {
                error = ex.GetType().Name + " thrown with Message " + ex.Message;
                return false;
            }
        }


        public bool TryWrite(byte addr, byte[] data, out string error)
        {
            try 
            {
                if (data == null)
                    throw new ArgumentNullException(nameof(data));
                if (data.Length < 1 || (addr + data.Length) > 256)
                    throw new ArgumentOutOfRangeException(nameof(addr));

                int bytesToSend = data.Length;
                int headPos = 0;

                error = null;

                int maxWrite = Math.Min(MaxWriteChunkBytes, bytesToSend);

                // Shortens the first chunk so it ends on an 8-byte boundary. For addr 6 with 5
                // bytes, 6 + 5 > 8, so 2 bytes go to 6..7; addr then becomes 8 and the remaining 3
                // go in the next chunk. Every later chunk starts aligned, so min(8, remaining)
                // stays within one block.
                if (addr % MaxWriteChunkBytes + maxWrite > MaxWriteChunkBytes)
                {
                    maxWrite = MaxWriteChunkBytes - addr % MaxWriteChunkBytes;
                }

                while (bytesToSend > 0)
                {
                    _writePrefix[2] = addr;
                    _writePrefix[3] = (byte)maxWrite;
                    _port.Write(_writePrefix, 0, _writePrefix.Length);
                    _port.Write(data, headPos, maxWrite);

                    // The device answers each chunk with one status byte, and 0 stops the write.
                    // Chunks sent before it have already been written.
                    if (_port.ReadByte() == 0)
                    {
                        error = "Write failed - return byte is 0";
                        return false;
                    }

                    bytesToSend -= maxWrite;
                    headPos += maxWrite;
                    addr += (byte)maxWrite;

                    maxWrite = Math.Min(MaxWriteChunkBytes, bytesToSend);
                }

                return true;
            }
            catch (Exception ex)
            {
                error = ex.GetType().Name + " thrown with Message " + ex.Message;
                return false;
            }
        }

        #region IDisposable Support
        private bool disposedValue = false; // To detect redundant calls

        /// <summary>
        /// Only closes the port. There is no finalizer, so a call with disposing false just marks
        /// the object disposed.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    Close();
                }

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            // Repeated calls do nothing after the first, because disposedValue is set.
            Dispose(true);
        }

        #endregion
    }
}

/*
 * Wraps a System.IO.Ports.SerialPort behind ISerialDevice. On construction it forces 9600 baud, 8
 * data bits, no parity, one stop bit, no handshake, DTR off and 2-second timeouts. Open and Close
 * attach and detach a forwarder that re-raises the port's DataReceived as a plain event from this
 * object. Write can block after sending until the port reports incoming data. It does this with a
 * one-shot handler and a monitor shared between the writing thread and the port's event thread,
 * and throws TimeoutException if nothing arrives in time. Reads pass straight through to the port.
 */
using System;
using System.IO.Ports;
using System.Threading;
using com.lanmeno.telvonia.IO.Interfaces.SerialPort;

namespace com.lanmeno.telvonia.IO.NETFramework.SerialDevice
{
    public class SerialDeviceImpl : ISerialDevice, IDisposable
    {
        #region Constants

        private const int BaudRateDefault = 9600;
        private const int DataBitsDefault = 8;
        private const Parity ParityDefault = Parity.None;
        private const StopBits StopBitsDefault = StopBits.One;
        private const bool DtrEnableDefault = false;
        private const Handshake HandshakeDefault = Handshake.None;
        private const int ReadTimeoutDefault = 2000;
        private const int WriteTimeoutDefault = 2000;

        #endregion

        #region Members

        private readonly SerialPort _port;

        #endregion

        #region Properties

        public string PortName
        {
            get { return _port.PortName; }
            set { _port.PortName = value; }
        }

        public int BytesToRead => _port.BytesToRead;

        #endregion

        #region Events

        public event EventHandler DataReceived;

        #endregion

        #region Constructors

        /// <summary>
        /// Every port setting except the port name is overwritten here, so any other configuration
        /// must be applied after construction.
        /// </summary>
        public SerialDeviceImpl(SerialPort port)
        {
            this._port = port ?? throw new ArgumentNullException(nameof(port));
            port.BaudRate = BaudRateDefault;
            port.DataBits = DataBitsDefault;
            port.Parity = ParityDefault;
            port.StopBits = StopBitsDefault;
            port.DtrEnable = DtrEnableDefault;
            port.Handshake = HandshakeDefault;
            
            port.ReadTimeout = ReadTimeoutDefault;
            port.WriteTimeout = WriteTimeoutDefault;
        }

        #endregion Constructors

        #region Methods

        public override string ToString()
        {
            return _port.PortName;
        }

        /// <summary>
        /// Subscribing before opening keeps an event raised right after open from being missed.
        /// Each call adds one subscription, so Open and Close must be paired to avoid duplicate
        /// events.
        /// </summary>
        public void Open()
        {
            _port.DataReceived += Port_DataReceived;
            _port.Open();
        }

        private void Port_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            DataReceived?.Invoke(this, EventArgs.Empty);
        }

        public void Close()
        {
            _port.DataReceived -= Port_DataReceived;
            _port.Close();
        }

        /// <summary>
        /// With dataReceivedTimeoutMs above zero, the call returns only after DataReceived fires,
        /// or throws TimeoutException after that many milliseconds. The received bytes are left in
        /// the port for Read. Zero or a negative value just writes.
        /// </summary>
        public void Write(byte[] buffer, int offset, int count, int dataReceivedTimeoutMs = 0)
        {
            if (dataReceivedTimeoutMs > 0)
            {
                // Attached before the write so that a reply arriving during the write still
                // reaches the handler.
                _port.DataReceived += SerialPort_DataReceived;
            }

            // Held from the write on, so that a quick reply's DataReceived can't pulse before the wait begins.
            lock (_dataReceivedMonitor)
            {
                _port.Write(buffer ?? throw new ArgumentNullException(nameof(buffer)), offset, count);

                // DataReceivedTimeout re-enters the monitor already held here, which works because
                // Monitor locks are reentrant. Monitor.Wait releases it fully, so the handler can
                // acquire it and pulse.
                if (dataReceivedTimeoutMs > 0 && DataReceivedTimeout(dataReceivedTimeoutMs))
                {
                    throw new TimeoutException("Timeout reading serial device " + _port.PortName);
                }
            }
        }

        public void Write(byte[] buffer, int dataReceivedTimeoutMs = 0)
        {
            Write(buffer ?? throw new ArgumentNullException(nameof(buffer)), 0, buffer.Length,
                dataReceivedTimeoutMs: dataReceivedTimeoutMs);
        }

        public int Read(byte[] buffer, int offset, int count)
        {
            // SerialPort.Read may return fewer than count bytes. It blocks only until at least one
            // byte is available, or throws TimeoutException once ReadTimeout (2000 ms by default
            // here) elapses.
            return _port.Read(buffer, offset, count);
        }

        public int Read(byte[] buffer)
        {
            return Read(buffer ?? throw new ArgumentNullException(nameof(buffer)), 0, buffer.Length);
        }

        public void Dispose()
        {
            this.Close();
        }

        #endregion

        #region Event handlers

        private bool DataReceivedTimeout(int dataReceivedTimeoutMs)
        {
            lock (_dataReceivedMonitor)
            {
                // Monitor.Wait returns false when the timeout ran out without a pulse, so the
                // negation yields true for a timeout.
                return !Monitor.Wait(_dataReceivedMonitor, dataReceivedTimeoutMs);
            }
        }

        private readonly object _dataReceivedMonitor = new object();

        /// <summary>
        /// Runs on the port's event thread. Detaching first makes it fire at most once per armed
        /// Write.
        /// </summary>
        private void SerialPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            (sender as SerialPort).DataReceived -= SerialPort_DataReceived;
            lock (_dataReceivedMonitor)
            {
                Monitor.PulseAll(_dataReceivedMonitor);
            }
        } 

        #endregion
    }
}

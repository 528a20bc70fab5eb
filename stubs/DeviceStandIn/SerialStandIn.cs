// Stand-in for a device on a serial line: it serves the device end of a VirtualPortPair on a background
// thread and answers requests as the device would. It is not the device.
using System.IO.Ports;

namespace DeviceStandIn
{
    public abstract class SerialStandIn : IDisposable
    {
        private readonly SerialPort _port;
        private readonly Thread _thread;
        private volatile bool _switchedOff;

        // Above zero, a reply goes out one byte at a time with this pause after each, as over a slow link.
        public int ByteGapMilliseconds { get; set; }

        protected SerialStandIn(string devicePath)
        {
            _port = new SerialPort(devicePath);
            _thread = new Thread(Serve) { IsBackground = true };
        }

        protected void Start()
        {
            _port.Open();
            _thread.Start();
        }

        protected abstract void Answer();

        protected byte[] ReadExactly(int count)
        {
            var data = new byte[count];
            for (int read = 0; read < count;)
                read += _port.Read(data, read, count - read);
            return data;
        }

        protected void Send(byte[] data)
        {
            if (ByteGapMilliseconds == 0)
                _port.Write(data, 0, data.Length);
            else
                for (int i = 0; i < data.Length; i++)
                {
                    _port.Write(data, i, 1);
                    Thread.Sleep(ByteGapMilliseconds);
                }
        }

        private void Serve()
        {
            try
            {
                while (true)
                    Answer();
            }
            catch (Exception) when (_switchedOff)
            {
                // Dispose closed the port under a pending read.
            }
        }

        public void Dispose()
        {
            _switchedOff = true;
            _port.Close();
            _thread.Join();
        }
    }
}

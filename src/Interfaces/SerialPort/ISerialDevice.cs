/*
 * Declares a serial device contract: a named port that is opened, closed, written and read, with a
 * DataReceived event and a count of bytes waiting.
 */
using System;

namespace com.lanmeno.telvonia.IO.Interfaces.SerialPort
{
    public interface ISerialDevice
    {
        string PortName { get; set; }

        int BytesToRead { get; }

        event EventHandler DataReceived;

        void Open();

        void Close();

        void Write(byte[] buffer, int offset, int count, int dataReceivedTimeoutMs = 0);

        void Write(byte[] buffer, int dataReceivedTimeoutMs = 0);

        int Read(byte[] buffer, int offset, int count);

        int Read(byte[] buffer);
    }
}

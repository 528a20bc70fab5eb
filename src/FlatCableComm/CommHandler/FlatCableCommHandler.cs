/*
 * Exchanges a byte model with a device through a USB-to-I2C bridge on a serial port, using three
 * addresses: data at 0x01, a one-byte checksum at 0xFF and a flag at 0x00. A write stores the
 * data, then its checksum, and sets the flag to 0x24 last. A reader checks the flag, then reads
 * the data and the device checksum to compare with CalcChecksun. Each Try method stops at the
 * first failed bridge call and returns false with that call's error text.
 */
using com.lanmeno.telvonia.IO.NETFramework.FlatCableComm.USBI2C;
using System;
using System.IO.Ports;

namespace com.lanmeno.telvonia.IO.NETFramework.FlatCableComm.CommHandler
{
    public class FlatCableCommHandler
    {
        private const byte ChecksumAddr = 0xFF;
        private const byte DataAvailableAddr = 0x00;
        private const byte DataAvailableValue = 0x24;
        private const byte DataAddr = 0x01;

        private readonly USBI2CHandler _handler;

        public SerialPort Port => _handler.Port;

        public FlatCableCommHandler(SerialPort port)
        {
            if (port == null)
                throw new ArgumentNullException(nameof(port));

            _handler = new USBI2CHandler(port);
        }

        public bool TryOpen(out string error)
            => _handler.TryOpen(out error);

        public void Close()
            => _handler.Close();

        public bool TryCheckDataAvailability(out bool available, out string error)
        {
            error = null;
            available = false;

            byte[] data = new byte[1];
            if (!_handler.TryRead(DataAvailableAddr, data, out error))
                return false;

            // Only the exact value 0x24 counts as available, so a cleared flag of 0x00 reads as no
            // data.
            available = data[0] == DataAvailableValue;
            return true;
        }

        public bool TryWriteModelToDevice(byte[] bytes, out string error)
        {
            if(bytes == null)
                throw new ArgumentNullException(nameof(bytes));

            error = null;

            if (!_handler.TryWrite(DataAddr, bytes, out error))
                return false;

            byte[] checksum = new byte[] { CalcChecksun(bytes) };
            if (!_handler.TryWrite(ChecksumAddr, checksum, out error))
                return false;

            // The one-byte buffer is reused for the flag, which is written only after the data and
            // checksum writes succeeded.
            checksum[0] = DataAvailableValue;
            if (!_handler.TryWrite(DataAvailableAddr, checksum, out error))
                return false;

            return true;
        }

        public bool TryReadModelFromDevice(out byte[] data, int dataLength, out byte deviceChecksum, out string error)
        {
            error = null;
            deviceChecksum = 0x00;

            // The device is not asked for a length, so the caller must pass it, and it must not be
            // negative.
            data = new byte[dataLength];
            if (!_handler.TryRead(DataAddr, data, out error))
                return false;

            byte[] checkSumArr = new byte[1];
            if (!_handler.TryRead(ChecksumAddr, checkSumArr, out error))
                return false;

            deviceChecksum = checkSumArr[0];
            return true;
        }

        public bool TryClearData(out string error)
        {
            error = null;

            byte[] zeros = new byte[256];
            for (int i = 0; i < 256; i++)
                zeros[i] = 0x00;

            // The 256 zero bytes start at the flag address, so the flag is cleared along with the
            // bytes after it.
            return _handler.TryWrite(DataAvailableAddr, zeros, out error);
        }

        public static byte CalcChecksun(byte[] bytes)
        {
            if (bytes == null || bytes.Length == 0)
                return 0x00;

            uint cs = 0;
            foreach (byte b in bytes)
                cs += b;

            // Sums modulo 255, e.g. {200, 100} gives 300 % 255 = 45; a sum of exactly 255 gives 0,
            // the same as empty input.
            return (byte)(cs % 255);
        }
    }
}

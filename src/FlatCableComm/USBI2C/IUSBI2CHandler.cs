/*
 * Defines an I2C handler contract whose open, read and write calls report failure by returning
 * false with an error message.
 */
namespace com.lanmeno.telvonia.IO.NETFramework.FlatCableComm.USBI2C
{
    public interface IUSBI2CHandler
    {
        bool TryOpen(out string error);
        void Close();
        bool TryRead(byte addr, byte[] data, out string error);
        bool TryWrite(byte addr, byte[] data, out string error);
    }
}

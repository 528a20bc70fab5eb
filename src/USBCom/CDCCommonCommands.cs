/*
 * Defines constants for a command protocol: command codes, framing bytes, status codes, flash
 * operation flags, target identifiers and size limits. Every member is a compile-time constant.
 */
namespace com.lanmeno.telvonia.IO.NETFramework.USBCom
{
    public class CDCCommonCommands
    {
        public const byte SetPw = 0x01;
        public const byte ChangePw = 0x02;
        public const byte ConfGetInfo = 0x03;
        public const byte RegGetInfo = 0x05;
        public const byte RegSetInfo = 0x06;
        public const byte ProdGetData = 0x0D;
        public const byte ProdSetData = 0x0E;
        public const byte GetSystemLogReq = 0x20;
        public const byte GetSystemLogData = 0x21;
        public const byte GetSystemLogInform = 0x22;
        public const byte AuthenticationReq = 0x23;
        public const byte SetRFD = 0x24;
        public const int SignatureRowLen = 12;
        /// <summary>
        /// This is an int rather than a byte because 4096 does not fit in a byte's 0–255 range.
        /// </summary>
        public const int AndCdcMaxDataArriving = 4096;
        public const byte MaxComMessageLen = 60;
        /// <summary>
        /// 0xAA and 0x55 are bitwise complements of each other (10101010 and 01010101).
        /// </summary>
        public const byte SOM = 0xAA;
        public const byte SOA = 0x55;
        public const byte AckOK = 0x00;
        public const byte ChannelNotExist = 0x02;
        public const byte DataLenErr = 0x04;
        public const byte AlreadyRegistered = 0x18;
        public const byte NoCompatibleMode = 0x19;
        public const byte NotSupportedMode = 0x1A;
        /// <summary>
        /// The flash flags use distinct bits 0x01, 0x02 and 0x04, so they can be combined with OR.
        /// Read is 0x00 and sets no bit.
        /// </summary>
        public const byte MaskFlashRead = 0x00;
        public const byte MaskFlashSectorErase = 0x01;
        public const byte MaskFlashWrite = 0x02;
        public const byte MaskLastChunk = 0x04;
        public const byte ESystemController = 0x00;
        public const byte EDPPDevice = 0x11;
    }
}

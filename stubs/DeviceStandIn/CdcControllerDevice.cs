// Stand-in for the CDC controller device that COMHandler talks to: channels, each with hardware info and
// a 64 KiB flash, and one password. It is not the device: it answers the library's requests as the device would.
// A request is the 8-byte message header (SOM, command id, two reserved words, data length) and data:
// ProdSetData carries exactly the data length after its header, every other command is one 60-byte frame.
// An answer is a 2-byte ack (SOA, code) or a 60-byte message frame (header, data, zero padding).
using com.lanmeno.telvonia.IO.NETFramework.USBCom;

namespace DeviceStandIn
{
    public sealed class CdcControllerDevice : SerialStandIn
    {
        public const int FlashSize = 0x10000;
        public const int SectorSize = 0x1000;

        private const int HeaderLength = 8;
        private const int ProdTableHeaderLength = 8;
        private const int FlashRowLength = 32;
        private const int PasswordLength = 24;
        // CDCCommonCommands names no code for a wrong password; any code but AckOK refuses.
        private const byte WrongPassword = 0x01;

        private byte[] _password;

        public Channel[] Channels { get; }

        public CdcControllerDevice(string devicePath, int channelCount = 4)
            : base(devicePath)
        {
            Channels = Enumerable.Range(0, channelCount).Select(number => new Channel(number)).ToArray();
            Start();
        }

        protected override void Answer()
        {
            var header = ReadExactly(HeaderLength);
            byte command = header[1];
            int dataLength = BitConverter.ToUInt16(header, 6);
            var data = ReadExactly(command == CDCCommonCommands.ProdSetData
                ? dataLength
                : CDCCommonCommands.MaxComMessageLen - HeaderLength);

            switch (command)
            {
                case CDCCommonCommands.RegGetInfo:
                    AnswerGetInfo(data);
                    break;
                case CDCCommonCommands.ProdGetData:
                    AnswerGetData(data);
                    break;
                case CDCCommonCommands.ProdSetData:
                    AnswerSetData(data);
                    break;
                case CDCCommonCommands.SetPw:
                    AnswerSetPassword(data);
                    break;
                case CDCCommonCommands.ChangePw:
                    AnswerChangePassword(data);
                    break;
                default:
                    SendAck(CDCCommonCommands.NotSupportedMode);
                    break;
            }
        }

        private void AnswerGetInfo(byte[] data)
        {
            if (data[0] >= Channels.Length)
            {
                SendAck(CDCCommonCommands.ChannelNotExist);
                return;
            }

            var channel = Channels[data[0]];
            var info = new byte[6 + CDCCommonCommands.SignatureRowLen];
            info[0] = channel.HwStatus;
            info[1] = channel.ResConfig;
            BitConverter.GetBytes(channel.FwVersion).CopyTo(info, 2);
            channel.Signature.CopyTo(info, 6);
            SendMessage(CDCCommonCommands.RegGetInfo, info);
        }

        private void AnswerGetData(byte[] data)
        {
            uint address = BitConverter.ToUInt32(data, 1);
            if (data[0] >= Channels.Length)
            {
                SendAck(CDCCommonCommands.ChannelNotExist);
            }
            else if ((long)address + FlashRowLength > FlashSize)
            {
                SendAck(CDCCommonCommands.DataLenErr);
            }
            else
            {
                var answer = new byte[5 + FlashRowLength];
                Array.Copy(data, answer, 5);
                Array.Copy(Channels[data[0]].Flash, address, answer, 5, FlashRowLength);
                SendMessage(CDCCommonCommands.ProdGetData, answer);
            }
        }

        private void AnswerSetData(byte[] data)
        {
            byte operation = data[1];
            uint address = BitConverter.ToUInt32(data, 4);
            int payloadLength = data.Length - ProdTableHeaderLength;
            if (data[0] >= Channels.Length)
            {
                SendAck(CDCCommonCommands.ChannelNotExist);
                return;
            }
            if ((long)address + payloadLength > FlashSize)
            {
                SendAck(CDCCommonCommands.DataLenErr);
                return;
            }

            var flash = Channels[data[0]].Flash;
            if ((operation & CDCCommonCommands.MaskFlashSectorErase) != 0)
                Array.Fill(flash, (byte)0xFF, (int)(address - address % SectorSize), SectorSize);
            if ((operation & CDCCommonCommands.MaskFlashWrite) != 0)
                Array.Copy(data, ProdTableHeaderLength, flash, address, payloadLength);
            SendAck(CDCCommonCommands.AckOK);
        }

        private void AnswerSetPassword(byte[] data)
        {
            if (_password != null)
            {
                SendAck(CDCCommonCommands.AlreadyRegistered);
                return;
            }

            _password = data[..PasswordLength];
            SendAck(CDCCommonCommands.AckOK);
        }

        private void AnswerChangePassword(byte[] data)
        {
            if (_password == null || !data[..PasswordLength].SequenceEqual(_password))
            {
                SendAck(WrongPassword);
                return;
            }

            _password = data[PasswordLength..(2 * PasswordLength)];
            SendAck(CDCCommonCommands.AckOK);
        }

        private void SendAck(byte code)
        {
            Send(new[] { CDCCommonCommands.SOA, code });
        }

        private void SendMessage(byte command, byte[] data)
        {
            var frame = new byte[CDCCommonCommands.MaxComMessageLen];
            frame[0] = CDCCommonCommands.SOM;
            frame[1] = command;
            BitConverter.GetBytes((ushort)data.Length).CopyTo(frame, 6);
            data.CopyTo(frame, HeaderLength);
            Send(frame);
        }

        public sealed class Channel
        {
            public byte HwStatus { get; }
            public byte ResConfig { get; }
            public uint FwVersion { get; }
            public byte[] Signature { get; } = new byte[CDCCommonCommands.SignatureRowLen];
            public byte[] Flash { get; } = new byte[FlashSize];

            public Channel(int number)
            {
                HwStatus = (byte)(0x10 + number);
                ResConfig = (byte)(0x20 + number);
                FwVersion = 0x01020300u + (uint)number;
                for (int i = 0; i < Signature.Length; i++)
                    Signature[i] = (byte)(number << 4 | i);
                Array.Fill(Flash, (byte)0xFF);
            }
        }
    }
}

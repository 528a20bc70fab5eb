/*
 * Defines the byte layouts of the serial protocol as serializable objects. Each one writes and
 * reads its fields in declaration order through BinaryWriter and BinaryReader, so multi-byte
 * values are little-endian. RawMessage joins an 8-byte MsgHeader with a 4096-byte payload buffer,
 * of which only UiDataLen bytes are serialized. AckMsg is the 2-byte reply, while GetData,
 * GetInfo, ProdTableHeader and the password classes describe payload contents. For most, SizeOf
 * equals the bytes Serialize writes, e.g. ProdTableHeader 1+1+2+4 = 8.
 */
using System;
using System.IO;

namespace com.lanmeno.telvonia.IO.NETFramework.USBCom
{
    internal class MsgHeader : Toolkit.Serialization.SerializableObject
    {
        /// <summary>
        /// 1 + 1 + 2 + 2 + 2 bytes, in the order Serialize writes them.
        /// </summary>
        public const int SizeOf = 8;

        public byte UcSOM { get; set; }
        public byte UcCmdId { get; set; }
        public ushort WReserved1 { get; set; }
        public ushort WReserved2 { get; set; }
        public ushort UiDataLen { get; set; }

        public override void Deserialize(BinaryReader r)
        {
            UcSOM = r.ReadByte();
            UcCmdId = r.ReadByte();
            WReserved1 = r.ReadUInt16();
            WReserved2 = r.ReadUInt16();
            UiDataLen = r.ReadUInt16();
        }

        public override void Serialize(BinaryWriter w)
        {
            w.Write(UcSOM);
            w.Write(UcCmdId);
            w.Write(WReserved1);
            w.Write(WReserved2);
            w.Write(UiDataLen);
        }
    }
    
    /// <summary>
    /// A plain buffer with no serialization of its own. RawMessage decides how much of it is used.
    /// </summary>
    internal class MsgData
    {
        public const int SizeOf = 0x1000; // 4096
        public byte[] UcData { get; } = new byte[SizeOf];
    }

    /// <summary>
    /// SizeOf is the header plus the whole buffer, 8 + 4096. The serialized length is 8 +
    /// UiDataLen.
    /// </summary>
    internal class RawMessage : Toolkit.Serialization.SerializableObject
    {
        public const int SizeOf = 0x1008; // 4104

        public MsgHeader MsgHeader { get; } = new MsgHeader();
        public MsgData MsgData { get; } = new MsgData();

        /// <summary>
        /// packetMaxLength becomes UiDataLen, so the full declared length is serialized unless a
        /// caller lowers UiDataLen afterwards. A value above 4096 makes Serialize throw, because
        /// the write would run past the buffer.
        /// </summary>
        public RawMessage(byte iCommand, ushort packetMaxLength)
        {
            MsgHeader.UcSOM = CDCCommonCommands.SOM;
            MsgHeader.UcCmdId = iCommand;
            MsgHeader.UiDataLen = packetMaxLength;
        }

        public override void Serialize(BinaryWriter w)
        {
            MsgHeader.Serialize(w);
            w.Write(MsgData.UcData, 0, MsgHeader.UiDataLen);
        }

        /// <summary>
        /// The payload length comes from the header just read. Bytes beyond it stay unread in the
        /// reader.
        /// </summary>
        public override void Deserialize(BinaryReader r)
        {
            MsgHeader.Deserialize(r);
            r.ReadBytes(MsgHeader.UiDataLen).CopyTo(MsgData.UcData, 0);
        }
    }

    /// <summary>
    /// Callers use the first byte to tell an acknowledgement (SOA) from the start of a message
    /// (SOM). The second byte is the error code.
    /// </summary>
    internal class AckMsg : Toolkit.Serialization.SerializableObject
    {
        public const int SizeOf = 2;

        public byte UcSOA { get; set; }
        public byte EAckErr { get; set; }
        
        public override void Deserialize(BinaryReader r)
        {
            UcSOA = r.ReadByte();
            EAckErr = r.ReadByte();
        }

        public override void Serialize(BinaryWriter w)
        {
            w.Write(UcSOA);
            w.Write(EAckErr);
        }
    }

    /// <summary>
    /// 1 channel byte + 4 address bytes + 32 answer bytes = 37. The fields are private, so this
    /// class serves only as a layout for converting GetData.PucDataRow.
    /// </summary>
    public class GetDataInternal : Toolkit.Serialization.SerializableObject
    {
        public const int SizeOf = 37;
        private byte UcChannelNmb {get; set; }
        private uint UiAddress { get; set; }
        private byte[] ArAnswerdata { get; } = new byte[32];


        public override void Deserialize(BinaryReader r)
        {
            UcChannelNmb = r.ReadByte();
            UiAddress = r.ReadUInt32();
            r.ReadBytes(ArAnswerdata.Length).CopyTo(ArAnswerdata, 0);
        }

        public override void Serialize(BinaryWriter w)
        {
            w.Write(UcChannelNmb);
            w.Write(UiAddress);
            w.Write(ArAnswerdata);
        }
    }

    public class GetData : Toolkit.Serialization.SerializableObject
    {
        /// <summary>
        /// 1 + 4 + 37 bytes, with PucDataRow holding a GetDataInternal image.
        /// </summary>
        public const int SizeOf = 0x2A; // 42
        public byte UcChannelNmb { get; set; }
        public uint UiAddress { get; set; }
        /// <summary>
        /// The getter builds a fresh object from PucDataRow each time, so edits to it are lost
        /// unless assigned back. The setter ignores null.
        /// </summary>
        public GetDataInternal StGetInt
        {
            get
            {
                var myObj = new GetDataInternal();
                myObj.FromByteArray(PucDataRow);
                return myObj;
            }
            set
            {
                if (value != null)
                {
                    value.ToByteArray().CopyTo(PucDataRow, 0);
                }
            }
        }

        public byte[] PucDataRow { get; } = new byte[GetDataInternal.SizeOf];

        public override void Deserialize(BinaryReader r)
        {
            UcChannelNmb = r.ReadByte();
            UiAddress = r.ReadUInt32();
            r.ReadBytes(PucDataRow.Length).CopyTo(PucDataRow, 0);
        }

        public override void Serialize(BinaryWriter w)
        {
            w.Write(UcChannelNmb);
            w.Write(UiAddress);
            w.Write(PucDataRow);
        }
    }

    internal class GetInfo : Toolkit.Serialization.SerializableObject
    {
        public const int SizeOf = 0x12; // 18

        public byte UcHW_Status { get; set; }
        public byte UcConfigResists { get; set; }
        public uint UiFW_Version { get; set; }
        public byte[] PucSignatureRow { get; } = new byte[CDCCommonCommands.SignatureRowLen];

        public override void Deserialize(BinaryReader r)
        {
            UcHW_Status = r.ReadByte();
            UcConfigResists = r.ReadByte();
            UiFW_Version = r.ReadUInt32();
            r.ReadBytes(CDCCommonCommands.SignatureRowLen).CopyTo(PucSignatureRow, 0);
        }

        public override void Serialize(BinaryWriter w)
        {
          w.Write(UcHW_Status);
          w.Write(UcConfigResists);
          w.Write(UiFW_Version);
          w.Write(PucSignatureRow);
        }
    }

    /// <summary>
    /// 1 + 1 + 2 + 4 bytes. In COMHandler it precedes the flash data inside the payload.
    /// </summary>
    internal class ProdTableHeader : Toolkit.Serialization.SerializableObject
    {
        public const int SizeOf = 8;

        public byte UcChannelNmb { get; set; }
        public byte UcOperationFlag { get; set; }

        public ushort WReserved { get; set; }

        public uint UiAddress { get; set; }

        public override void Deserialize(BinaryReader r)
        {
            UcChannelNmb = r.ReadByte();
            UcOperationFlag = r.ReadByte();
            WReserved = r.ReadUInt16();
            UiAddress = r.ReadUInt32();
        }

        public override void Serialize(BinaryWriter w)
        {
            w.Write(UcChannelNmb);
            w.Write(UcOperationFlag);
            w.Write(WReserved);
            w.Write(UiAddress);
        }
    }

    /// <summary>
    /// A fixed 24-byte ASCII field: longer passwords are cut to 24 characters and shorter ones are
    /// zero-padded. Encoding.ASCII turns non-ASCII characters into '?'. Deserialize drops every
    /// zero byte wherever it appears. Serialize needs a non-null Password.
    /// </summary>
    internal class SetPwInfo : Toolkit.Serialization.SerializableObject
    {
        private const int MaxLength = 24;

        public const int SizeOf = MaxLength; // 24
        public string Password { get; set; }
        
        public override void Deserialize(BinaryReader r)
        {
            var builder = new System.Text.StringBuilder();

            for (var i = 0; i < MaxLength; i++)
            {
                var b = r.ReadByte();
                if (b != 0)
                {
                    builder.Append((char)b);
                }
            }
            Password = builder.ToString();
        }

        public override void Serialize(BinaryWriter w)
        {
            var strPassword = Password.Length > MaxLength ? Password.Substring(0, MaxLength) : Password;
            var padded = System.Text.Encoding.ASCII.GetBytes(strPassword);

            for (var i = 0; i < MaxLength; i++)
            {
                var bt = i < padded.Length ? padded[i] : (byte)0;
                w.Write(bt);
            }

            w.Flush();
        }
    }

    /// <summary>
    /// Two consecutive 24-byte fields, current then new, following the same truncation, padding and
    /// zero-dropping rules as SetPwInfo. Both passwords must be non-null.
    /// </summary>
    internal class ChangePwInfo : Toolkit.Serialization.SerializableObject
    {
        private const int MaxLength = 24;

        public const int SizeOf = MaxLength + MaxLength; // 48
        public string CurrentPassword { get; set; }
        public string NewPassword { get; set; }

        public override void Deserialize(BinaryReader r)
        {
            var builder = new System.Text.StringBuilder();

            for (var i = 0; i < MaxLength; i++)
            {
                var b = r.ReadByte();
                if (b != 0)
                {
                    builder.Append((char)b);
                }
            }
            CurrentPassword = builder.ToString();

            builder.Clear();

            for (int i = 0; i < MaxLength; i++)
            {
                var b = r.ReadByte();
                if (b != 0)
                {
                    builder.Append((char)b);
                }
            }
            NewPassword = builder.ToString();
        }

        public override void Serialize(BinaryWriter w)
        {
            var cp = CurrentPassword.Length > MaxLength ? CurrentPassword.Substring(0, MaxLength) : CurrentPassword;
            var padded = System.Text.Encoding.ASCII.GetBytes(cp);

            for (var i = 0; i < MaxLength; i++)
            {
                var bt = i < padded.Length ? padded[i] : (byte)0;
                w.Write(bt);
            }

            cp = NewPassword.Length > MaxLength ? NewPassword.Substring(0, MaxLength) : NewPassword;
            padded = System.Text.Encoding.ASCII.GetBytes(cp);
            for (var i = 0; i < MaxLength; i++)
            {
                var bt = i < padded.Length ? padded[i] : (byte)0;
                w.Write(bt);
            }
            w.Flush();
        }
    }
}

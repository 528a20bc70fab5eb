/*
 * Holds the per-channel result that COMHandler.GetHWInfo fills: channel number, HwStatus,
 * ResConfig, firmware version and signature row from the device reply. It also carries the
 * acknowledgement error code, which is 0 on success. Serialize and Deserialize use the same field
 * order, so a round trip restores every field.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace com.lanmeno.telvonia.IO.NETFramework.USBCom
{
    public class HwChannelData : Toolkit.Serialization.SerializableObject       
    {
        public byte IChannelNum { get; set; }
        public byte HwStatus { get; set; }
        public byte ResConfig { get; set; }
        public uint FwVersion { get; set; }

        /// <summary>
        /// Fixed length. Deserialize and ParseStatusResponse copy into this array rather than
        /// replacing it.
        /// </summary>
        public byte[] FwSignature { get; } = new byte[CDCCommonCommands.SignatureRowLen];

        public static int SizeOf => 20;

        public byte Error { get; set; }

        public override void Deserialize(BinaryReader r)
        {
            IChannelNum = r.ReadByte();
            HwStatus = r.ReadByte();
            ResConfig = r.ReadByte();
            FwVersion = r.ReadUInt32();
            r.ReadBytes(CDCCommonCommands.SignatureRowLen).CopyTo(FwSignature, 0);
            Error = r.ReadByte();
        }

        public override void Serialize(BinaryWriter w)
        {
            w.Write(IChannelNum);
            w.Write(HwStatus);
            w.Write(ResConfig);
            w.Write(FwVersion);
            w.Write(FwSignature);
            w.Write(Error);
        }
    }
}

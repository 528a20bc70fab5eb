using System.IO;

namespace com.lanmeno.telvonia.IO.NETFramework.USBCom
{
    public class ChannelFlashData : Toolkit.Serialization.SerializableObject
    {
        public byte UcChannel { get; set; } // what chanel to write dat to
        public uint UiAddress { get; set; } // where to wite the data to in the flash chanel
        public uint UiDataSize { get; set; } // the size of packet to write
        public byte[] Data { get; set; } // the data to write
        public byte COperation { get; set; } // the operation to do in the flash
        public int IReturnValue { get; set; } // the opration retouren

        public override void Deserialize(BinaryReader r)
        {
        }

        public override void Serialize(BinaryWriter w)
        {
        }
    }
}

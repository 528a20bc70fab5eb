/*
 * Turns a subclass's binary serialization into byte arrays: ToByteArray captures what Serialize
 * writes to a memory stream, and FromByteArray replays an array through Deserialize.
 */
using System.IO;

namespace Toolkit.Serialization
{
    public abstract class SerializableObject
    {
        public abstract void Serialize(BinaryWriter w);

        public abstract void Deserialize(BinaryReader r);

        public byte[] ToByteArray()
        {
            using (var ms = new MemoryStream())
            {
                using (var w = new BinaryWriter(ms))
                {
                    Serialize(w);
                    // Flushes before ToArray so every byte the writer has written reaches the
                    // stream.
                    w.Flush();
                    return ms.ToArray();
                }
            }
        }

        public void FromByteArray(byte[] data)
        {
            using (var r = new BinaryReader(new MemoryStream(data)))
            {
                Deserialize(r);
            }
        }
    }
}

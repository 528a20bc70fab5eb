using System.IO.Ports;
using com.lanmeno.telvonia.IO.NETFramework.SerialDevice;
using DeviceStandIn;

namespace com.lanmeno.telvonia.IO.NETFramework.Tests
{
    public class SerialDeviceImplTests : StandInTest<I2CEepromAdapter>
    {
        public SerialDeviceImplTests()
            : base(path => new I2CEepromAdapter(path))
        {
        }

        [Fact]
        public void WritesWaitsForTheReplyAndReadsIt()
        {
            int dataReceived = 0;
            using (var device = new SerialDeviceImpl(new SerialPort(Pair.AppPath)))
            {
                device.DataReceived += (sender, e) => Interlocked.Increment(ref dataReceived);
                device.Open();

                device.Write(new byte[] { 0x55, 0xA0, 0x10, 0x03, 0x07, 0x08, 0x09 }, 2000);
                Assert.Equal(new byte[] { 0x01 }, ReadReply(device, 1));
                device.Write(new byte[] { 0x55, 0xA1, 0x10, 0x03 }, 2000);
                Assert.Equal(new byte[] { 0x07, 0x08, 0x09 }, ReadReply(device, 3));
            }
            Assert.True(dataReceived > 0);
        }

        [Fact]
        public void WriteThrowsWhenNoReplyComes()
        {
            Device.Dispose();
            using (var device = new SerialDeviceImpl(new SerialPort(Pair.AppPath)))
            {
                device.Open();
                Assert.Throws<TimeoutException>(() => device.Write(new byte[] { 0x55, 0xA1, 0x00, 0x01 }, 300));
            }
        }

        private static byte[] ReadReply(SerialDeviceImpl device, int count)
        {
            var reply = new byte[count];
            // Read can return fewer bytes than asked, so the loop runs until count bytes arrive.
            for (int read = 0; read < count;)
                read += device.Read(reply, read, count - read);
            return reply;
        }
    }
}

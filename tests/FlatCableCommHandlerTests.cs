using System.IO.Ports;
using System.Text;
using com.lanmeno.telvonia.IO.NETFramework.FlatCableComm.CommHandler;
using DeviceStandIn;

namespace com.lanmeno.telvonia.IO.NETFramework.Tests
{
    public class FlatCableCommHandlerTests : StandInTest<I2CEepromAdapter>
    {
        public FlatCableCommHandlerTests()
            : base(path => new I2CEepromAdapter(path))
        {
        }

        [Theory]
        [InlineData(0)]
        [InlineData(10)]
        public void WritesReadsAndClearsAModel(int replyByteGapMilliseconds)
        {
            // With 10 ms, each reply byte arrives separately, so the handler must gather replies
            // that come in pieces.
            Device.ByteGapMilliseconds = replyByteGapMilliseconds;
            var model = Encoding.ASCII.GetBytes("a model that spans three EEPROM pages");
            var handler = new FlatCableCommHandler(new SerialPort(Pair.AppPath));

            Assert.True(handler.TryOpen(out var error), error);
            Assert.True(handler.TryWriteModelToDevice(model, out error), error);
            Assert.True(handler.TryCheckDataAvailability(out var available, out error), error);
            Assert.True(available);
            Assert.True(handler.TryReadModelFromDevice(out var data, model.Length, out var deviceChecksum, out error), error);
            Assert.Equal(model, data);
            // The checksum read from the device must match CalcChecksun over the 37 model bytes.
            Assert.Equal(FlatCableCommHandler.CalcChecksun(model), deviceChecksum);
            Assert.True(handler.TryClearData(out error), error);
            Assert.True(handler.TryCheckDataAvailability(out available, out error), error);
            Assert.False(available);
            handler.Close();
        }

        [Fact]
        public void FailsWithAnErrorText()
        {
            // Nothing creates this path in the test's temp folder, so opening it fails.
            var missing = Path.Combine(Path.GetDirectoryName(Pair.AppPath), "missing");
            Assert.False(new FlatCableCommHandler(new SerialPort(missing)).TryOpen(out var error));
            Assert.False(string.IsNullOrEmpty(error));

            var handler = new FlatCableCommHandler(new SerialPort(Pair.AppPath));
            Assert.True(handler.TryOpen(out error), error);
            Assert.False(handler.TryWriteModelToDevice(new byte[256], out error));
            Assert.Contains(nameof(ArgumentOutOfRangeException), error);

            Device.Dispose();
            Assert.False(handler.TryWriteModelToDevice(new byte[4], out error));
            Assert.Contains(nameof(TimeoutException), error);
            handler.Close();
        }
    }
}

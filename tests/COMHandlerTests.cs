using com.lanmeno.telvonia.IO.NETFramework.USBCom;
using DeviceStandIn;

namespace com.lanmeno.telvonia.IO.NETFramework.Tests
{
    public class COMHandlerTests : StandInTest<CdcControllerDevice>
    {
        private readonly COMHandler _handler;

        public COMHandlerTests()
            : base(path => new CdcControllerDevice(path))
        {
            _handler = new COMHandler { PortName = Pair.AppPath };
        }

        [Fact]
        public void GetsHardwareInfoPerChannel()
        {
            Assert.True(_handler.GetHWInfo(out var hwData, out var error, 0, 6), error);

            Assert.Equal(6, hwData.DataArray.Count);
            for (int number = 0; number < 4; number++)
            {
                var data = hwData.DataArray[number];
                var channel = Device.Channels[number];
                Assert.Equal(number, data.IChannelNum);
                Assert.Equal(0, data.Error);
                Assert.Equal(channel.HwStatus, data.HwStatus);
                Assert.Equal(channel.ResConfig, data.ResConfig);
                Assert.Equal(channel.FwVersion, data.FwVersion);
                Assert.Equal(channel.Signature, data.FwSignature);
            }
            Assert.Equal(CDCCommonCommands.ChannelNotExist, hwData.DataArray[4].Error);
            Assert.Equal(CDCCommonCommands.ChannelNotExist, hwData.DataArray[5].Error);
        }

        [Fact]
        public void WritesAndReadsAFlashRow()
        {
            var row = Enumerable.Range(0, 40).Select(i => (byte)i).ToArray();
            var flashData = new ChannelFlashData
            {
                UcChannel = 2,
                UiAddress = 0x1010,
                Data = row,
                COperation = CDCCommonCommands.MaskFlashSectorErase | CDCCommonCommands.MaskFlashWrite
            };
            _handler.SetChannelData(flashData);
            Assert.Equal(CDCCommonCommands.AckOK, flashData.IReturnValue);

            var getData = new GetData { UcChannelNmb = 2, UiAddress = 0x1010 };
            Assert.True(_handler.GetChannelData(getData, out var error), error);

            var expected = new byte[] { 2 }.Concat(BitConverter.GetBytes(0x1010u)).Concat(row.Take(32));
            Assert.Equal(expected, getData.PucDataRow);
        }

        [Fact]
        public void ExchangesRawMessages()
        {
            var channel = Device.Channels[1];
            // The raw calls run between OpenPort and ClosePort, while the calls in the other tests
            // are made without them.
            _handler.OpenPort();

            _handler.WriteMessage(CDCCommonCommands.RegGetInfo, new byte[] { 1 });
            var info = _handler.ReadMessage(CDCCommonCommands.RegGetInfo);
            Assert.Equal(channel.HwStatus, info[0]);
            Assert.Equal(channel.ResConfig, info[1]);
            Assert.Equal(channel.FwVersion, BitConverter.ToUInt32(info, 2));
            Assert.Equal(channel.Signature, info[6..18]);

            _handler.WriteMessage(CDCCommonCommands.GetSystemLogReq, new byte[0]);
            Assert.Equal(CDCCommonCommands.NotSupportedMode, _handler.ReadAck());
            _handler.ClosePort();
        }

        [Fact]
        public void SetsAndChangesThePassword()
        {
            Assert.True(_handler.SetPassword("first"));
            Assert.False(_handler.SetPassword("second"));
            Assert.False(_handler.ChangePassword("wrong", "next"));
            Assert.True(_handler.ChangePassword("first", "next"));
        }

        [Fact]
        public void ReportsAckErrors()
        {
            Assert.False(_handler.GetChannelData(new GetData { UcChannelNmb = 4 }, out var error));
            Assert.Equal("Ack Error: 2", error);

            var pastTheEnd = new ChannelFlashData
            {
                UcChannel = 0,
                UiAddress = CdcControllerDevice.FlashSize - 16,
                Data = new byte[32],
                COperation = CDCCommonCommands.MaskFlashWrite
            };
            // SetChannelData throws a plain Exception for this ack and still records the code in
            // IReturnValue.
            var thrown = Assert.Throws<Exception>(() => _handler.SetChannelData(pastTheEnd));
            Assert.Equal("Data length error", thrown.Message);
            Assert.Equal(CDCCommonCommands.DataLenErr, pastTheEnd.IReturnValue);
        }
    }
}

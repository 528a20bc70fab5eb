// The library's short example: dotnet run --project example -- <cdc-port> <i2c-port>
using System.IO.Ports;
using System.Text;
using com.lanmeno.telvonia.IO.NETFramework.FlatCableComm.CommHandler;
using com.lanmeno.telvonia.IO.NETFramework.SerialDevice;
using com.lanmeno.telvonia.IO.NETFramework.USBCom;

// CDC controller device: hardware info of channels 0-5, then a flash row written and read back.
var controller = new COMHandler { PortName = args[0] };
Check(controller.GetHWInfo(out var hwData, out var error, 0, 6), error);
foreach (var channel in hwData.DataArray)
{
    Console.WriteLine(channel.Error != 0
        ? $"channel {channel.IChannelNum}: ack error 0x{channel.Error:X2}"
        : $"channel {channel.IChannelNum}: status 0x{channel.HwStatus:X2}, resistors 0x{channel.ResConfig:X2}, "
          + $"firmware 0x{channel.FwVersion:X8}, signature {Convert.ToHexString(channel.FwSignature)}");
}

var row = Encoding.ASCII.GetBytes("flash row of channel 1");
controller.SetChannelData(new ChannelFlashData
{
    UcChannel = 1,
    UiAddress = 0x2000,
    Data = row,
    COperation = CDCCommonCommands.MaskFlashSectorErase | CDCCommonCommands.MaskFlashWrite
});
var getData = new GetData { UcChannelNmb = 1, UiAddress = 0x2000 };
Check(controller.GetChannelData(getData, out error), error);
Console.WriteLine($"flash row (channel, address, 32 bytes): {Convert.ToHexString(getData.PucDataRow)}");

// Flat cable EEPROM behind the USB-to-I2C adapter: a model written, read back with its checksum.
var model = Encoding.ASCII.GetBytes("telvonia model 42");
var flatCable = new FlatCableCommHandler(new SerialPort(args[1]));
Check(flatCable.TryOpen(out error), error);
Check(flatCable.TryWriteModelToDevice(model, out error), error);
Check(flatCable.TryReadModelFromDevice(out var modelRead, model.Length, out var deviceChecksum, out error), error);
flatCable.Close();
Console.WriteLine($"model read back: \"{Encoding.ASCII.GetString(modelRead)}\", device checksum 0x{deviceChecksum:X2}, "
    + $"computed 0x{FlatCableCommHandler.CalcChecksun(modelRead):X2}");

// The same adapter as a generic serial device: an I2C read of 4 bytes from register 1, waiting for the reply.
using (var device = new SerialDeviceImpl(new SerialPort(args[1])))
{
    device.Open();
    device.Write(new byte[] { 0x55, 0xA1, 0x01, 0x04 }, dataReceivedTimeoutMs: 1000);
    var reply = new byte[4];
    int count = device.Read(reply);
    Console.WriteLine($"I2C read reply: {Convert.ToHexString(reply, 0, count)}");
}

static void Check(bool succeeded, string error)
{
    if (!succeeded)
        throw new InvalidOperationException(error);
}

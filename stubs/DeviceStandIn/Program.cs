// Serves the device stand-ins on two virtual serial port pairs, for the example and for trying the library by hand:
// dotnet run --project stubs/DeviceStandIn -- <cdc-port> <i2c-port>
using System.Runtime.InteropServices;
using DeviceStandIn;

if (args.Length != 2)
{
    Console.Error.WriteLine("usage: dotnet run --project stubs/DeviceStandIn -- <cdc-port> <i2c-port>");
    return 2;
}

using var cdcPair = new VirtualPortPair(args[0], args[0] + ".device");
using var i2cPair = new VirtualPortPair(args[1], args[1] + ".device");
using var cdc = new CdcControllerDevice(cdcPair.DevicePath);
using var i2c = new I2CEepromAdapter(i2cPair.DevicePath);

Console.WriteLine($"CDC controller device stand-in ({cdc.Channels.Length} channels) on {cdcPair.AppPath}");
Console.WriteLine($"USB-to-I2C adapter stand-in with a 256-byte EEPROM on {i2cPair.AppPath}");
Console.WriteLine("Ctrl+C stops.");

using var stopped = new ManualResetEventSlim();
Action<PosixSignalContext> stop = context =>
{
    context.Cancel = true;
    stopped.Set();
};
using var onInterrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, stop);
using var onTerminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, stop);
stopped.Wait();
return 0;

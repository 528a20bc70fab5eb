using DeviceStandIn;

namespace com.lanmeno.telvonia.IO.NETFramework.Tests
{
    // Each test gets its own virtual serial port pair in a temp folder, with a device stand-in served behind it.
    public abstract class StandInTest<TDevice> : IDisposable where TDevice : SerialStandIn
    {
        /// <summary>
        /// Each test gets its own temp folder, so the port links of tests running side by side
        /// never clash.
        /// </summary>
        private readonly DirectoryInfo _folder = Directory.CreateTempSubdirectory("telvonia-");

        protected VirtualPortPair Pair { get; }
        protected TDevice Device { get; }

        protected StandInTest(Func<string, TDevice> switchOn)
        {
            Pair = new VirtualPortPair(Path.Combine(_folder.FullName, "app"), Path.Combine(_folder.FullName, "device"));
            Device = switchOn(Pair.DevicePath);
        }

        public void Dispose()
        {
            Device.Dispose();
            Pair.Dispose();
            _folder.Delete(true);
        }
    }
}

// Stand-in for the cable to a device: a virtual serial port pair made by socat.
// The library opens AppPath as it would a COM port; a device stand-in opens DevicePath.
using System.Diagnostics;

namespace DeviceStandIn
{
    public sealed class VirtualPortPair : IDisposable
    {
        private const int StartTimeoutMs = 5000;

        private readonly Process _socat;

        public string AppPath { get; }
        public string DevicePath { get; }

        public VirtualPortPair(string appPath, string devicePath)
        {
            AppPath = appPath;
            DevicePath = devicePath;

            var startInfo = new ProcessStartInfo("socat");
            startInfo.ArgumentList.Add("pty,raw,echo=0,link=" + appPath);
            startInfo.ArgumentList.Add("pty,raw,echo=0,link=" + devicePath);
            _socat = Process.Start(startInfo);

            var stopwatch = Stopwatch.StartNew();
            while (!File.Exists(appPath) || !File.Exists(devicePath))
            {
                if (_socat.HasExited || stopwatch.ElapsedMilliseconds > StartTimeoutMs)
                    throw new InvalidOperationException("socat made no port pair at " + appPath + " and " + devicePath);
                Thread.Sleep(20);
            }
        }

        public void Dispose()
        {
            if (!_socat.HasExited)
            {
                _socat.Kill();
                _socat.WaitForExit();
            }
            _socat.Dispose();
            File.Delete(AppPath);
            File.Delete(DevicePath);
        }
    }
}

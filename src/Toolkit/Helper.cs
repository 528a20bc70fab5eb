/*
 * Sends log messages to System.Diagnostics.Trace, so every registered trace listener receives
 * them.
 */
using System.Diagnostics;

namespace Toolkit
{
    public static class Helper
    {
        public static void Log(string message)
        {
            Trace.WriteLine(message);
        }
    }
}

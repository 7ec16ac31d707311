/*
 * Captures the running OS's platform, major version and architecture as read-only values, through
 * a factory method.
 */
using System;
using System.Runtime.InteropServices;

namespace appupdatercore.utility
{
    /// <summary>
    /// The parts of the running OS that update records are matched on.
    /// </summary>
    public class OperatingSystem
    {
        public PlatformID Platform { get; private set; }
        public int MajorVersion { get; private set; }
        public Architecture Architecture { get; private set; }

        private OperatingSystem()
        {
        }

        public static OperatingSystem GetCurrentOperatingSystem()
        {
            // OSArchitecture reports the OS, not the process, so a 32-bit process on 64-bit
            // Windows still gets X64.
            return new OperatingSystem
            {
                Platform = Environment.OSVersion.Platform,
                MajorVersion = Environment.OSVersion.Version.Major,
                Architecture = RuntimeInformation.OSArchitecture
            };
        }
    }
}

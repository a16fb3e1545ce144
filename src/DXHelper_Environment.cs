/*
 * Answers questions about the running environment from static, mostly lazily cached state: UI
 * language, runtime flavour, host platform, executable version, memory use, a machine identifier
 * and a high-resolution clock. Ticks turns a stopwatch started when the class initialises into
 * milliseconds. BeginTickCounting, ShowTickCount and GetShowTickCountString measure intervals
 * against a per-thread start mark that each report call moves forward. Platform caches its
 * detection until it is set, and IsMAC, IsLinux, IsWindows, IsMAC_LINUX and RAMinUse all depend on
 * it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Globalization;

namespace CyvaNex
{
    public static class DXHelper_Environment
    {
        private static Stopwatch _StopWatch = Stopwatch.StartNew();
        /// <summary>
        /// Milliseconds per stopwatch tick; with a frequency of 10,000,000 this is 0.0001, so
        /// 25,000,000 elapsed ticks read as 2500 ms.
        /// </summary>
        private static double _StopWatchFactor = ((double)1000) / Stopwatch.Frequency;

        /// <summary>
        /// Each thread keeps its own start mark, so timings started on one thread are not reset by
        /// reports on another.
        /// </summary>
        [ThreadStatic]
        private static double _BeginTickCount = 0;

        public static string CurrentCulture
        {
            get
            {
                // A two-letter code such as es or fr rather than a full culture name, so regional
                // variants compare equal.
                return CultureInfo.CurrentCulture.TwoLetterISOLanguageName;
            }
        }

        public static bool IsCurrentCultureSpanish
        {
            get
            {
                var curCulture = CurrentCulture;

                // Spanish, Catalan, Galician and Basque all count as Spanish here.
                if (curCulture == "es" || curCulture == "ca" || curCulture == "gl" || curCulture == "eu")
                {
                    return true;
                }

                return false;
            }
        }
        public static bool IsCurrentCultureFrench
        {
            get
            {
                if (CurrentCulture == "fr")
                {
                    return true;
                }

                return false;
            }
        }
        /// <summary>
        /// Devuelve los milisegundos, con parte fraccionaria, transcurridos desde la creacion de la aplicacion.
        /// No utiliza el contador de la plataforma sino la propia clase StopWatch.
        /// </summary>
        public static double Ticks
        {
            get
            {
                return _StopWatch.ElapsedTicks * _StopWatchFactor;
            }
        }

        private static bool? _IsMono = null;

        public static bool IsMono
        {
            get
            {
                if (_IsMono == null)
                {
                    // The type lookup runs once; the result is stored in the nullable field so
                    // later reads skip reflection.
                    var type = Type.GetType("Mono.Runtime");
                    _IsMono = (type != null);


                    if (_IsMono.Value)
                    {
                        // The Debug_WriteLine overload reached here has an empty body, so these
                        // calls produce no output.
                        DXHelper_Console.Debug_WriteLine("MONO");
                    }
                    else
                    {
                        DXHelper_Console.Debug_WriteLine("MICROSOFT");
                    }
                }

                return _IsMono.Value;
            }
        }
        public static bool IsMicrosoftNET
        {
            get
            {
                return !IsMono;
            }
        }

        public static void BeginTickCounting()
        {
            _BeginTickCount = Ticks;
        }

        /// <summary>
        /// Only the console line is divided by factor; the debug line uses the raw interval. Either
        /// way the start mark moves to now, so consecutive calls report back-to-back segments.
        /// </summary>
        public static void ShowTickCount(string message, double factor = 1)
        {
            if (message != null)
            {
                DXHelper_Console.Debug_WriteLine(
                    "Time for " + message + ": " +
                    (Ticks - _BeginTickCount).ToString("F4") + " ms.");

                System.Console.WriteLine(
                    "Time for " + message + ": " +
                    ((Ticks - _BeginTickCount) / factor).ToString("F4") + " ms.");
            }

            _BeginTickCount = Ticks;
        }

        public static string GetShowTickCountString(string message)
        {
            // A null message returns null but still resets the start mark.
            if (message != null)
            {
                message = "Time for " + message + ": " +
                    (Ticks - _BeginTickCount).ToString("F4") + " ms.\n";
            }

            _BeginTickCount = Ticks;
            return message;
        }

        private static string _UniqueMachineID = null;

        #region Machine ID

        public static string GetMAC()
        {
            // Each tier sorts by the address string, so the same adapter set yields the same pick
            // regardless of enumeration order.
            var allAdapters = NetworkInterface.GetAllNetworkInterfaces().OrderBy(n => n.GetPhysicalAddress().ToString()).ToList();
            // An empty list returns null, which UniqueMachineID replaces with name-based text.
            if (allAdapters.Count == 0)
            {
                // No network adapters on the system?
                return null;
            }

            // Look for active adapters
            var activeAdapters = allAdapters.Where(n => n.OperationalStatus == OperationalStatus.Up).OrderBy(n => n.GetPhysicalAddress().ToString()).ToList();
            if (activeAdapters.Count == 0)
            {
                // No active ones, just return the physical address of the first one in the all-adapter collection
                return allAdapters.First().GetPhysicalAddress().ToString();
            }

            // Look for ones that aren't tunneled over another interface
            var nonTunneledAdapters = activeAdapters.Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Tunnel && n.NetworkInterfaceType != NetworkInterfaceType.Loopback).OrderBy(n => n.GetPhysicalAddress().ToString()).ToList();
            if (nonTunneledAdapters.Count == 0)
            {
                // No non-loopback non-tunneled ones, just return the physical address of the first active adapter
                return activeAdapters.First().GetPhysicalAddress().ToString();
            }

            // Return the first non-tunnelled MAC address
            var firstNonTunneledAdapter = nonTunneledAdapters.FirstOrDefault();
            if (firstNonTunneledAdapter != null)
            {
                return firstNonTunneledAdapter.GetPhysicalAddress().ToString();
            }
            else
            {
                return null;
            }
        }

        public static string UniqueMachineID
        {
            get
            {
                try
                {
                    // Falls back to machine name plus processor count when no adapter exists,
                    // hashes the text and formats the absolute value as eight uppercase hex
                    // digits. The value is recomputed on every read.
                    var mac = GetMAC();
                    if (mac == null)
                    {
                        mac = Environment.MachineName + Environment.ProcessorCount.ToString();
                    }
                    _UniqueMachineID = System.Math.Abs(DXHelper_HashCode.From(mac)).ToString("X8");

                    DXHelper_Console.Debug_WriteLine("MACHINE_ID: " + _UniqueMachineID);
                    return _UniqueMachineID;
                }
                catch when (!DXGame.IsDebuggerAttached)
                {
                    return "00000000";
                }
            }
        }

        #endregion

        #region Executable Version

        public static Version ExecutableVersion
        {
            get
            {
                return Assembly.GetEntryAssembly().GetName().Version;
            }
        }

        public static int ExecutableVersionNumber
        {
            get
            {
                var ver = ExecutableVersion;
                // Packs the version as Major*100 + Minor, e.g. 2.5 gives 205; values stay distinct
                // only while Minor is below 100.
                return (int)(ver.Major * 100 + ver.Minor);
            }
        }

        #endregion

        public enum TypeOfOperatingSystem : byte
        {
            Windows = 0,
            MAC_OS = 1,
            LINUX = 2,
            ANDROID = 3,
            IOSX = 4
        }

        public static TypeOfOperatingSystem OperatingSystemType
        {
            get
            {
                // Returns Windows without inspecting the host; platform detection lives in
                // Platform.
                return TypeOfOperatingSystem.Windows;
            }
        }

        public enum TPlatform : byte
        {
            Unknown = 0,
            Windows = 1,
            MacOSX = 2,
            Linux = 3,
        }

        private static TPlatform _Platform = TPlatform.Unknown;

        public static TPlatform Platform
        {
            get
            {
                // Unknown doubles as the not-yet-detected marker, so assigning Unknown through the
                // setter makes the next read detect again.
                if (_Platform != TPlatform.Unknown)
                {
                    return _Platform;
                }

                if (Environment.OSVersion.Platform == PlatformID.MacOSX)
                {
                    _Platform = TPlatform.MacOSX;
                }
                else if (Environment.OSVersion.Platform == PlatformID.Unix)
                {
                    // A Unix report with all four of these macOS top-level folders is treated as
                    // macOS; the non-short-circuit & evaluates every check.
                    if (Directory.Exists("/Applications")
                          & Directory.Exists("/System")
                          & Directory.Exists("/Users")
                          & Directory.Exists("/Volumes"))
                    {
                        _Platform = TPlatform.MacOSX;
                    }
                    else
                    {
                        _Platform = TPlatform.Linux;
                    }
                }
                else
                {
                    // Every other PlatformID, not only the Win32 ones, ends up as Windows.
                    _Platform = TPlatform.Windows;
                }

                DXHelper_Console.Debug_WriteLine("Platform: " + _Platform.ToString());

                return _Platform;
            }
            // Overrides detection; the value is returned as is on later reads unless it is
            // Unknown.
            set
            {
                _Platform = value;
            }
        }

        public static bool IsMAC
        {
            get
            {
                return Platform == TPlatform.MacOSX;
            }
        }

        public static bool IsMAC_LINUX
        {
            get
            {
                return IsMAC || IsLinux;
            }
        }

        public static bool IsLinux
        {
            get
            {
                return Platform == TPlatform.Linux;
            }
        }

        public static bool IsWindows
        {
            get
            {
                return Platform == TPlatform.Windows;
            }
        }

        public enum TypeOfWindows : int
        {
            Unknown = 0,
            WindowsXP = 1,
            Vista = 2,
            Widndows7 = 3,
            Windows8 = 4,
        }

        /// <summary>
        /// Held for the life of the class so RAMinUse reuses one Process instance.
        /// </summary>
        private static Process _CurrentProcess = Process.GetCurrentProcess();

        public static long RAMinUse
        {
            get
            {
                if (IsWindows)
                {
                    return Environment.WorkingSet;
                }
                else
                {
                    // Process caches its counters once read, so Refresh is needed for the working
                    // set to reflect the present moment.
                    _CurrentProcess.Refresh();
                    return _CurrentProcess.WorkingSet64;
                }
            }
        }
    }
}

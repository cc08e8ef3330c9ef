/*
 * Loads a native DLL from the application's own folders. TryLoad returns at once if the module is
 * already loaded; otherwise TryFind walks GetSearchPaths, and LoadLibraryEx loads the first
 * existing file. The search order is the base directory, the private bin paths, then the assembly
 * directory, each followed by its architecture subfolder. Under Mono, IsLoaded always reports
 * true, so TryLoad never searches there.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.IO;

namespace SEA.App
{
    internal static class NativeLibraryLoader
    {
        /// <summary>
        /// Makes LoadLibraryEx resolve the DLL's dependencies from the loaded file's own folder.
        /// </summary>
        private const uint LoadWithAlteredSearchPath = 8;

        private const short ProcessorArchitectureIntel = 0;

        private const short ProcessorArchitectureArm = 5;

        private const short ProcessorArchitectureAmd64 = 9;
        
        [DllImport("api-ms-win-core-libraryloader-l1-1-0", SetLastError = true)]
        private static extern IntPtr LoadLibraryEx(string lpFileName, IntPtr hFile, uint dwFlags);

        [DllImport("api-ms-win-core-libraryloader-l1-1-0", SetLastError = true)]
        private static extern IntPtr GetModuleHandle(string lpModuleName);

        [DllImport("api-ms-win-core-sysinfo-l1-1-0")]
        private static extern void GetSystemInfo(out SystemInfo lpSystemInfo);

        public static bool TryLoad(string dllName)
        {
            if (dllName == null)
            {
                throw new ArgumentNullException(nameof(dllName));
            }

            if (IsLoaded(dllName))
            {
                return true;
            }

            string dllPath;
            if (!TryFind(dllName, out dllPath))
            {
                return false;
            }

            // dllPath is the full path found by TryFind; a zero handle becomes a false result.
            var ptr = LoadLibraryEx(dllPath, IntPtr.Zero, LoadWithAlteredSearchPath);
            Marshal.ThrowExceptionForHR(Marshal.GetLastWin32Error());
            return ptr != IntPtr.Zero;
        }

        public static bool TryFind(string dllName, out string dllPath)
        {
            // A name such as "libfoo" becomes "libfoo.dll". The suffix check is case-sensitive.
            if (!dllName.EndsWith(".dll"))
            {
                dllName += ".dll";
            }

            // Enumeration is lazy and stops at the first directory containing the file, so later
            // paths and their GetArchitecture calls are skipped.
            dllPath = GetSearchPaths()
                .Select(d => Path.Combine(d, dllName))
                .FirstOrDefault(File.Exists);
            return dllPath != null;
        }

        private static IEnumerable<string> GetSearchPaths()
        {
            yield return AppDomain.CurrentDomain.BaseDirectory;
            yield return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, GetArchitecture());

            // PrivateBinPath may list several directories separated by Path.PathSeparator; empty
            // segments are dropped.
            var privateBinPaths = AppDomain.CurrentDomain.SetupInformation.PrivateBinPath;
            if (!string.IsNullOrEmpty(privateBinPaths))
            {
                foreach (var path in privateBinPaths.Split(new []{Path.PathSeparator}, StringSplitOptions.RemoveEmptyEntries))
                {
                    yield return path;
                    yield return Path.Combine(path, GetArchitecture());
                }
            }

            // Assembly.Location can be empty, in which case this last pair is not yielded.
            var assemblyDir = Path.GetDirectoryName(typeof(NativeLibraryLoader).Assembly.Location);
            if (!string.IsNullOrEmpty(assemblyDir))
            {
                yield return assemblyDir;
                yield return Path.Combine(assemblyDir, GetArchitecture());
            }
        }

        public static bool IsLoaded(string dllName)
        {
            if (dllName == null)
            {
                throw new ArgumentNullException(nameof(dllName));
            }

            if (IsMono())
            {
                return true;
            }

            // A nonzero handle means the module is already mapped into this process.
            var ptr = GetModuleHandle(dllName);
            Marshal.ThrowExceptionForHR(Marshal.GetLastWin32Error());
            return ptr != IntPtr.Zero;
        }

        internal static bool IsMono()
        {
            return Type.GetType("Mono.Runtime") != null;
        }

        /// <summary>
        /// Maps the native processor architecture to a subfolder name. Any value other than the
        /// three named constants falls back to "x86".
        /// </summary>
        private static string GetArchitecture()
        {
            GetSystemInfo(out var info);
            switch (info.WProcessorArchitecture)
            {
                case ProcessorArchitectureIntel: return "x86";
                case ProcessorArchitectureArm: return "arm";
                case ProcessorArchitectureAmd64: return "x64";
            }

            return "x86";
        }

        /// <summary>
        /// The fields follow the native SYSTEM_INFO layout, in order and size, so GetSystemInfo can
        /// fill the struct directly; only WProcessorArchitecture is read.
        /// </summary>
        private struct SystemInfo
        {
            public short WProcessorArchitecture;
            public short WReserved;
            public int DwPageSize;
            public IntPtr LpMinimumApplicationAddress;
            public IntPtr LpMaximumApplicationAddress;
            public IntPtr DwActiveProcessorMask;
            public int DwNumberOfProcessors;
            public int DwProcessorType;
            public int DwAllocationGranularity;
            public short WProcessorLevel;
            public short WProcessorRevision;
        }
    }
}

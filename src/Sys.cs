/*
 * Reads system-wide figures for CPU load, physical memory, free disk space, processor name and
 * folder size through Win32 calls, DriveInfo, the registry and file enumeration. Each method
 * catches its own failures and returns a fallback value instead of throwing. CPU load is the
 * difference between successive calls, so Cpu keeps the previous counters in static fields and
 * returns 0 on its first successful call.
 */
using System; using System.Collections.Generic; using System.IO; using System.Runtime.InteropServices; using System.Text.RegularExpressions; using Microsoft.Win32;
/// <summary>System stats: RAM via GlobalMemoryStatusEx, CPU via GetSystemTimes (delta), disk via DriveInfo.</summary>
static class Sys {
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    class MEMSTAT { public uint dwLength; public uint dwMemoryLoad; public ulong ullTotalPhys, ullAvailPhys, ullTotalPageFile, ullAvailPageFile, ullTotalVirtual, ullAvailVirtual, ullAvailExtendedVirtual;
        /// <summary>
        /// GlobalMemoryStatusEx requires dwLength to hold the structure size before the call.
        /// </summary>
        public MEMSTAT() { dwLength = (uint)Marshal.SizeOf(typeof(MEMSTAT)); } }
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)] static extern bool GlobalMemoryStatusEx([In, Out] MEMSTAT lpBuffer);
    [DllImport("kernel32.dll")] static extern bool GetSystemTimes(out long idle, out long kernel, out long user);
    /// <summary>
    /// Counters from the previous Cpu call, and whether any have been stored yet.
    /// </summary>
    static long pi, pk, pu; static bool has;

    public static float Cpu() {
        long i, k, u;
        try { if (!GetSystemTimes(out i, out k, out u)) return 0; } catch { return 0; }
        float p = 0;
        if (has) {
            // Example: idle grew by 60, kernel by 80 and user by 20, so total is 100, busy time is
            // 40 and the result is 40 percent.
            long di = i - pi, dk = k - pk, du = u - pu, total = dk + du;   // kernel includes idle
            if (total > 0) p = (float)(100.0 * (total - di) / total);
        }
        pi = i; pk = k; pu = u; has = true;
        return Math.Max(0, Math.Min(100, p));
    }
    /// <summary>Total and used RAM in GB (system-wide).</summary>
    public static void Ram(out double totalGb, out double usedGb, out float pct) {
        totalGb = 0; usedGb = 0; pct = 0;
        try {
            MEMSTAT s = new MEMSTAT();
            if (GlobalMemoryStatusEx(s)) {
                // 1073741824 is 2^30 bytes per GB; pct is the memory load reported by the OS, not
                // used divided by total.
                totalGb = s.ullTotalPhys / 1073741824.0; usedGb = (s.ullTotalPhys - s.ullAvailPhys) / 1073741824.0; pct = s.dwMemoryLoad;
            }
        } catch { }
    }
    public static double AvailGb() {
        try { MEMSTAT s = new MEMSTAT(); if (GlobalMemoryStatusEx(s)) return s.ullAvailPhys / 1073741824.0; } catch { }
        return 0;
    }
    /// <summary>Free space on the drive this app is on, in GB (-1 if unknown).</summary>
    public static double DiskFreeGb() {
        // Returning -1 keeps a failure apart from a full drive that reports 0.
        try { string root = Path.GetPathRoot(AppDomain.CurrentDomain.BaseDirectory); return new DriveInfo(root).AvailableFreeSpace / 1073741824.0; } catch { return -1; }
    }
    /// <summary>CPU model string, from the registry.</summary>
    public static string CpuName() {
        try {
            using (RegistryKey k = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0")) {
                if (k != null) { object v = k.GetValue("ProcessorNameString"); if (v != null) return Regex.Replace(v.ToString().Trim(), @"\s+", " "); }
            }
        } catch { }
        return "—";
    }
    /// <summary>Recursive byte size of a folder (0 if missing). Args: dir.</summary>
    public static long DirSize(string dir) {
        long n = 0; try { if (!Directory.Exists(dir)) return 0;
            // An unreadable file is skipped on its own, but if listing the tree itself throws, the
            // result is 0.
            foreach (string f in Directory.GetFiles(dir, "*", SearchOption.AllDirectories)) { try { n += new FileInfo(f).Length; } catch { } } } catch { }
        return n;
    }
}

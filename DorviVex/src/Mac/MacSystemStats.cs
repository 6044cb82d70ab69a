/*
 * Reads the machine's free and total memory in GiB and its processor load in percent. Each figure
 * comes from a native source chosen per platform: Mach host calls on macOS, kernel32 on Windows
 * and /proc files on Linux. Memory is a stateless snapshot. CpuPercent keeps the previous counters
 * in static fields and reports load over the interval since its last call. Failures return a
 * default value rather than throwing.
 */
namespace DorviVex.Mac;

using System.Runtime.InteropServices;
using DorviVex.Core;

/// <summary>
/// Mémoire et charge processeur de la machine, valeurs seules : c'est l'appelant qui compose la ligne
/// de pied de page et qui lit les réglages ; le bloc ne décide pas de ce qu'il affiche.
/// </summary>
public static class MacSystemStats
{
    public static (double Free, double Total) Memory()
    {
        // MiB turns /proc/meminfo kilobytes into GiB, since kB / 1024² = GiB.
        const double GiB = 1024d * 1024 * 1024, MiB = 1024d * 1024;
        try
        {
            var total = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / GiB;
            if (OperatingSystem.IsMacOS())
            {
                var host = mach_host_self();
                try
                {
                    var info = new int[HOST_VM_INFO64_COUNT];
                    var count = HOST_VM_INFO64_COUNT;
                    // If either call fails, the method reports 0 free alongside the GC total.
                    if (host_statistics64(host, HOST_VM_INFO64, info, ref count) != 0 || host_page_size(host, out var page) != 0) return (0, total);
                    double avail = (uint)(info[0] + info[2]); // pages libres + pages inactives : ce que macOS peut rendre sans swapper
                    return (avail * page / GiB, total);
                }
                finally
                {
                    mach_port_deallocate(mach_task_self(), host);
                }
            }
            if (OperatingSystem.IsWindows())
            {
                // The native call expects dwLength set to the struct size before it fills the
                // rest.
                var ex = new MEMORYSTATUSEX { dwLength = (uint)Marshal.SizeOf<MEMORYSTATUSEX>() };
                if (GlobalMemoryStatusEx(ref ex)) return (ex.ullAvailPhys / GiB, ex.ullTotalPhys / GiB);
            }
            if (OperatingSystem.IsLinux())
            {
                double free = -1, all = -1;
                foreach (var line in File.ReadLines("/proc/meminfo")) // en kB
                {
                    if (line.StartsWith("MemAvailable:", StringComparison.Ordinal)) free = Kb(line);
                    else if (line.StartsWith("MemTotal:", StringComparison.Ordinal)) all = Kb(line);
                    if (free >= 0 && all >= 0) break;
                }
                // Example: MemAvailable 8388608 kB gives 8 GiB. Without a MemTotal line the GC
                // total is used. Without MemAvailable, control falls through to 0 free.
                if (free >= 0) return (free / MiB, all > 0 ? all / MiB : total);
            }
            return (0, total);
        }
        catch
        {
            // Any exception yields zeros for both figures.
            return (0, 0);
        }
    }

    /// <summary>Pourcentage de charge processeur depuis l'appel précédent (le premier échantillon est nul). 0 là où ce n'est pas lu.</summary>
    public static double CpuPercent()
    {
        try
        {
            long idle, busy;
            if (OperatingSystem.IsMacOS())
            {
                var info = new int[4];
                var count = 4;
                var host = mach_host_self();
                var rc = host_statistics(host, HOST_CPU_LOAD_INFO, info, ref count);
                mach_port_deallocate(mach_task_self(), host);
                if (rc != 0) return lastCpu;
                idle = (uint)info[2]; // user, system, idle, nice
                // Busy is the total of all four tick counters, idle included, and the formula
                // below subtracts idle from it.
                busy = (long)(uint)info[0] + (uint)info[1] + (uint)info[3] + idle;
            }
            else if (OperatingSystem.IsWindows())
            {
                if (!GetSystemTimes(out var idle1, out var kernel, out var user)) return lastCpu;
                idle = idle1;
                busy = kernel + user; // Noyau inclut l'inactif : l'occupation, c'est le noyau et le mode utilisateur hors inactif.
            }
            else if (OperatingSystem.IsLinux())
            {
                // Only the first, aggregate line is read. Skip(1) drops its label, and a
                // non-numeric field throws into the catch, which returns the previous reading.
                var cpu = File.ReadLines("/proc/stat").First().Split(' ', StringSplitOptions.RemoveEmptyEntries).Skip(1).Take(8).Select(long.Parse).ToArray();
                if (cpu.Length < 4) return lastCpu;
                idle = cpu[3] + (cpu.Length > 4 ? cpu[4] : 0); // inactif + attente d'E/S
                busy = cpu.Sum();
            }
            else return 0;
            var idleDelta = idle - lastIdle;
            var busyDelta = busy - lastBusy;
            // Load = (total delta − idle delta) / total delta. Example: total up 200 ticks and
            // idle up 150 gives 25%. The first call only stores counters, since lastBusy is still
            // 0, and a non-positive delta keeps the previous value.
            if (lastBusy != 0 && busyDelta > 0) lastCpu = Math.Clamp(100.0 * (busyDelta - idleDelta) / busyDelta, 0, 100);
            lastIdle = idle;
            lastBusy = busy;
            return lastCpu;
        }
        catch
        {
            return lastCpu;
        }
    }

    /// <summary>
    /// Parses the second whitespace-separated token, so "MemTotal:  16384000 kB" gives 16384000.
    /// Anything unparsable gives -1, which the Linux loop reads as not found.
    /// </summary>
    private static double Kb(string line) => double.TryParse(line.Split(' ', StringSplitOptions.RemoveEmptyEntries).ElementAtOrDefault(1), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : -1;

    [StructLayout(LayoutKind.Sequential)]
    private struct MEMORYSTATUSEX
    {
        public uint dwLength;
        public uint dwMemoryLoad;
        public ulong ullTotalPhys;
        public ulong ullAvailPhys;
        public ulong ullTotalPageFile;
        public ulong ullAvailPageFile;
        public ulong ullTotalVirtual;
        public ulong ullAvailVirtual;
        public ulong ullAvailExtendedVirtual;
    }
    private const int HOST_CPU_LOAD_INFO = 3;
    private const int HOST_CPU_LOAD_INFO_COUNT = 4;
    private const int HOST_VM_INFO64 = 4;
    private const int HOST_VM_INFO64_COUNT = 38;

    [DllImport("libSystem.dylib")]
    private static extern uint mach_host_self();

    [DllImport("libSystem.dylib")]
    private static extern uint mach_task_self();

    [DllImport("libSystem.dylib")]
    private static extern int mach_port_deallocate(uint task, uint name);

    [DllImport("libSystem.dylib")]
    private static extern int host_statistics(uint host, int flavor, int[] info, ref int count);

    [DllImport("libSystem.dylib")]
    private static extern int host_statistics64(uint host, int flavor, int[] info, ref int count);

    [DllImport("libSystem.dylib")]
    private static extern int host_page_size(uint host, out nuint size);

    [DllImport("kernel32.dll")]
    private static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX buffer);

    [DllImport("kernel32.dll")]
    private static extern bool GetSystemTimes(out long idle, out long kernel, out long user);

    /// <summary>
    /// These are shared by all callers, so each call shortens the interval the next caller
    /// measures.
    /// </summary>
    private static long lastIdle, lastBusy;
    private static double lastCpu;
}

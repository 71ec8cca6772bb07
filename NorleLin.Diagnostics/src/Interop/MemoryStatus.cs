using System.Runtime.InteropServices;

namespace NorleLin.Diagnostics.Interop;

/// <summary>Physical memory, total and in use, in bytes.</summary>
internal readonly record struct MemoryReading(long TotalBytes, long UsedBytes);

/// <summary>
/// Lecture de la mémoire physique par <c>GlobalMemoryStatusEx</c> (kernel32).
/// </summary>
internal static class MemoryStatus
{
    /// <summary>Total and used physical memory; zeros when the call fails.</summary>
    public static MemoryReading Read()
    {
        var status = new MemoryStatusEx { Length = (uint)Marshal.SizeOf<MemoryStatusEx>() };
        if (!GlobalMemoryStatusEx(ref status))
        {
            return new MemoryReading(0, 0);
        }

        var total = (long)status.TotalPhys;
        return new MemoryReading(total, total - (long)status.AvailPhys);
    }

    [DllImport("kernel32", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GlobalMemoryStatusEx(ref MemoryStatusEx buffer);

    /// <summary>MEMORYSTATUSEX, field for field.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MemoryStatusEx
    {
        public uint Length;
        public uint MemoryLoad;
        public ulong TotalPhys;
        public ulong AvailPhys;
        public ulong TotalPageFile;
        public ulong AvailPageFile;
        public ulong TotalVirtual;
        public ulong AvailVirtual;
        public ulong AvailExtendedVirtual;
    }
}

// Stand-in for Microsoft.VisualBasic.Devices.ComputerInfo (Windows desktop only): total memory from /proc/meminfo.
namespace Microsoft.VisualBasic.Devices
{
    using System.Diagnostics;

    /// <summary>
    /// Only total memory; the real class also reports available memory and OS names.
    /// </summary>
    public class ComputerInfo
    {
        public ulong TotalPhysicalMemory => ProcFiles.MemInfoKb("MemTotal") * 1024;
    }
}

// Stand-in for the Windows performance counters (System.Diagnostics.PerformanceCounter) on Linux:
// "Processor Information" / "% Processor Time" from /proc/stat, "Memory" / "Available MBytes" from /proc/meminfo.
namespace System.Diagnostics
{
    using System.IO;
    using System.Linq;

    public class PerformanceCounter
    {
        private readonly string categoryName;
        private readonly string instanceName;
        private ulong lastBusy;
        private ulong lastTotal;

        public PerformanceCounter(string categoryName, string counterName, string instanceName)
        {
            this.categoryName = categoryName;
            this.instanceName = instanceName ?? string.Empty;
            if (!PerformanceCounterCategory.Exists(categoryName, counterName))
            {
                throw new InvalidOperationException($"Counter {categoryName}\\{counterName} does not exist");
            }

            if (categoryName != "Memory")
            {
                NextValue();
            }
        }

        /// <summary>
        /// Samples the counter. A rate counter counts from its creation (on Windows its first sample returns 0),
        /// so that a monitor read once tells the load since the monitor started.
        /// </summary>
        public float NextValue()
        {
            if (categoryName == "Memory")
            {
                return ProcFiles.MemInfoKb("MemAvailable") / 1024f;
            }

            ulong[] times = ProcFiles.CpuTimes(instanceName);
            ulong total = times.Aggregate(0UL, (a, b) => a + b);
            ulong busy = total - times[3] - (times.Length > 4 ? times[4] : 0);
            float value = total > lastTotal && lastTotal != 0 ? 100f * (busy - lastBusy) / (total - lastTotal) : 0f;
            lastBusy = busy;
            lastTotal = total;
            return value;
        }
    }

    public class PerformanceCounterCategory
    {
        private readonly string categoryName;

        public PerformanceCounterCategory(string categoryName)
        {
            this.categoryName = categoryName;
        }

        public bool InstanceExists(string instanceName)
        {
            return categoryName == "Processor Information" && ProcFiles.CpuLine(instanceName) != null;
        }

        internal static bool Exists(string categoryName, string counterName)
        {
            return (categoryName == "Processor Information" && counterName == "% Processor Time")
                || (categoryName == "Memory" && counterName == "Available MBytes");
        }
    }

    internal static class ProcFiles
    {
        /// <summary>
        /// The /proc/stat line of "_Total" or of the processor "group,index".
        /// </summary>
        internal static string CpuLine(string instanceName)
        {
            string key = "cpu";
            if (instanceName != "_Total")
            {
                string[] parts = instanceName.Split(',');
                if (parts.Length != 2 || !int.TryParse(parts[0], out int group) || !int.TryParse(parts[1], out int index))
                {
                    return null;
                }

                key += (group * 64) + index;
            }

            return File.ReadLines("/proc/stat").FirstOrDefault(l => l.StartsWith(key + " ", StringComparison.Ordinal));
        }

        /// <summary>
        /// The /proc/stat times of "_Total" or of a processor; a processor that this machine lacks never runs, so it is idle.
        /// </summary>
        internal static ulong[] CpuTimes(string instanceName)
        {
            string line = CpuLine(instanceName) ?? (instanceName.Contains(',') ? "cpu 0 0 0 0" : throw new InvalidOperationException($"Instance {instanceName} does not exist"));
            return line.Split(' ', StringSplitOptions.RemoveEmptyEntries).Skip(1).Select(ulong.Parse).ToArray();
        }

        internal static ulong MemInfoKb(string key)
        {
            string line = File.ReadLines("/proc/meminfo").First(l => l.StartsWith(key + ":", StringComparison.Ordinal));
            return ulong.Parse(line.Split(' ', StringSplitOptions.RemoveEmptyEntries)[1]);
        }
    }
}

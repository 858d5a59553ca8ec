namespace BravaRex.Platform
{
    using System.Collections.Generic;
    using System.Linq;
    using BravaRex.Common;
    using BravaRex.HardwareServices;

    /// <summary>
    /// MSR and CPUID access on the simulated machine. CPUID answers from the IPF per-core node.
    /// </summary>
    internal class MsrService : IMsrService
    {
        private readonly SimulatedPlatform platform;

        public MsrService(SimulatedPlatform platform)
        {
            this.platform = platform;
        }

        public List<uint> ReadCpuInfo(uint leaf)
        {
            return ReadCpuInfoRetrieve(leaf, 0);
        }

        public List<uint> ReadCpuInfoRetrieve(uint leaf, uint subLeaf)
        {
            lock (platform)
            {
                return platform.Cpuid(0, leaf, subLeaf).ToList();
            }
        }

        public Dictionary<int, CpuPerCoreInfo> ReadPerCoreCpuInfo(IEnumerable<int> cores, int leaf, int subLeaf)
        {
            lock (platform)
            {
                return cores.Where(core => core >= 0 && core < platform.CoreCount).Distinct().ToDictionary(core => core, core => new CpuPerCoreInfo());
            }
        }

        public bool IsMsrAddressValid(ulong address)
        {
            lock (platform)
            {
                return platform.Msrs.ContainsKey(address);
            }
        }

        public ulong ReadRawMsr(ulong address, out bool success)
        {
            lock (platform)
            {
                success = platform.Msrs.ContainsKey(address);
                return success ? platform.ReadMsr(address) : 0;
            }
        }

        public uint WriteRawMsr(ulong address, ulong value)
        {
            lock (platform)
            {
                if (!platform.Msrs.ContainsKey(address))
                {
                    Log.LogError("Write of MSR 0x{0:X} that does not exist", address);
                    return 1;
                }

                platform.WriteMsr(address, value);
                return 0;
            }
        }

        public MsrCoreReadOutput ReadRawMultiCoreMsr(uint address, IEnumerable<int> cores)
        {
            lock (platform)
            {
                foreach (int core in cores)
                {
                    platform.ReadMsr(address, core);
                }

                return new MsrCoreReadOutput();
            }
        }

        public uint WriteRawMultiCoreMsr(uint address, IEnumerable<int> cores, ulong andMask, ulong orMask)
        {
            lock (platform)
            {
                if (!platform.Msrs.ContainsKey(address) || cores.Any(core => core >= platform.CoreCount))
                {
                    Log.LogError("Write of MSR 0x{0:X} on cores that lack it", address);
                    return 1;
                }

                // A package MSR is written once.
                foreach (int core in platform.Msrs[address].Length == 1 ? cores.Take(1) : cores.Distinct())
                {
                    platform.WriteMsr(address, (platform.ReadMsr(address, core) & andMask) | orMask, core);
                }

                return 0;
            }
        }
    }
}

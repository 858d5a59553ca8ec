/*
 * Wraps a set of per-logical-core records and derives physical-core views from them. The
 * constructor keeps one record per physical core, builds affinity lists from those records'
 * logical indices (all cores, E-cores, P-cores), and scans the disable mask for a disabled bit
 * followed by an enabled one. Enumeration returns the full original set, not just the physical
 * cores.
 */
using System.Collections.Generic;
using System.Linq;

using BravaRex.Common;

namespace BravaRex.HardwareAccess
{
    public class PlatformCores : IPlatformCores
    {
        public PlatformCores(IEnumerable<CoreInformation> allCores, ulong coreDisableMask)
        {
            _allCores = allCores;
            // Sorting by LogicalCoreIndex before grouping makes group.First() the lowest logical
            // index of each physical core; logical 0 and 1 on physical 0 keep 0.
            PhysicalCores = _allCores
                .OrderBy(x => x.LogicalCoreIndex)
                .GroupBy(x => x.PhysicalCoreIndex)
                .Select(group => group.First()).ToList();
            CoreDisableMask = coreDisableMask;
            AllCoreAffinity = PhysicalCores.Select(x => x.LogicalCoreIndex).ToList();
            AllECoresAffinity = PhysicalCores.Where(x => x.Arch == CoreArchitecture.eCore).Select(x => x.LogicalCoreIndex).ToList();
            AllPCoresAffinity = PhysicalCores.Where(x => x.Arch == CoreArchitecture.pCore).Select(x => x.LogicalCoreIndex).ToList();
            bool disableBeginning = false;
            int core = 0;
            // Stops after bit 63 or once as many enabled bits as physical cores are counted. With
            // two cores, mask 0b100 ends at bit 2 with the flag false, while 0b010 sets it at bit
            // 2.
            for (int i = 0, len = PhysicalCores.Count(); i < len && core < 64; core++)
            {
                bool isCoreDisabled = (CoreDisableMask & (((ulong)1) << core)) != 0;
                if (isCoreDisabled)
                {
                    disableBeginning = true;
                }
                else
                {
                    i++;
                    if (disableBeginning)
                    {
                        AreInterstitialCoresDisabled = true;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// The cast reads the other instance's full set of cores, so the copy rebuilds every
        /// derived list from it.
        /// </summary>
        public PlatformCores(IPlatformCores cores) : this((IEnumerable<CoreInformation>)cores, cores.CoreDisableMask)
        {
            
        }

        public IEnumerable<CoreInformation> PhysicalCores { get; private set; }

        public ulong CoreDisableMask { get; private set; }

        public bool AreInterstitialCoresDisabled { get; private set; }

        public IEnumerable<int> AllCoreAffinity { get; private set; }

        public IEnumerable<int> AllECoresAffinity { get; private set; }

        public IEnumerable<int> AllPCoresAffinity { get; private set; }

        IEnumerable<CoreInformation> _allCores;

        public IEnumerator<CoreInformation> GetEnumerator()
        {
            return _allCores.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return _allCores.GetEnumerator();
        }
    }
}

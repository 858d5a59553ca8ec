namespace BravaRex.HardwareAccess
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.InteropServices;
    using BravaRex.Common;
    using BravaRex.Common.Structs;
    using BravaRex.HardwareServices;
    using Microsoft.Practices.Unity;
    using Microsoft.Win32;
    using System.Management;

    /// <summary>
    /// Provides information about the Bravarex enabled platform.
    /// </summary>
    public class PlatformInformation : IPlatformInformation
    {
        /// <summary>
        /// Platform Status.
        /// </summary>
        public enum PlatformStatus : uint
        {
            /// <summary>
            /// All clear.
            /// </summary>
            PLATFORM_ALL_CLEAR = 0,

            /// <summary>
            /// Unpatched platform - using software SA.
            /// Needed for the SVT view on BravaRex Core SKUs.
            /// </summary>
            PLATFORM_UCODE_UNPATCHED = (uint)1,

            /// <summary>
            /// Platform is Windows RS5 or below
            /// </summary>
            PLATFORM_WINDOWS_UNPATCHED = (uint)1 << 2,

            /// <summary>
            /// Platform has a missing UV protection microcode
            /// </summary>
            PLATFORM_NO_UV_PROTECTION = (uint)1 << 3,

            /// <summary>
            /// Unable to connect to the driver
            /// </summary>
            PLATFORM_CANT_CONNECT_TO_DRIVER = (uint)1 << 4,

            /// <summary>
            /// Older OS platform cannot detect blocked MSR register
            /// </summary>
            PLATFORM_CANT_DETECT_MSR_BLOCK = (uint)1 << 5,

            /// <summary>
            /// Non-Intel Platform detected
            /// </summary>
            PLATFORM_NON_INTEL_DETECTED = (uint)1 << 6,

            /// <summary>
            /// IPF version is not supported
            /// </summary>
            PLATFORM_INVALID_IPF_VERSION = (uint)1 << 7,

            /// <summary>
            /// Error occurred while checking IPF. Likley communication issue
            /// </summary>
            PLATFORM_IPF_ERROR = (uint)1 << 8,

            /// <summary>
            /// IPF Server was not running and was unable to be re-started. 
            /// </summary>
            PLATFORM_IPF_NOT_RUNNING = (uint)1 << 9,

            /// <summary>
            /// Hardware OC Lock
            /// </summary>
            PLATFORM_HARDWARE_OC_LOCKED = (uint)1 << 10,

            /// <summary>
            /// IPF Reboot is required but it failed
            /// </summary>
            PLATFORM_IPF_REBOOT_REQUIRED = (uint)1 << 11
        }

        /// <summary>
        /// The IPFService
        /// </summary>
        private IIpfService _ipfService;

        /// <summary>
        /// CPUID information access.
        /// </summary>
        private ICpuidInfoAccess cpuidInfoAccess = null;

        /// <summary>
        /// Current platform status.
        /// </summary>
        private PlatformStatus _platformStatus = PlatformStatus.PLATFORM_ALL_CLEAR;

        /// <summary>
        /// Loaded Cores
        /// </summary>
        private IPlatformCores _cores;

        /// <summary>
        /// Constructor
        /// </summary>
        public PlatformInformation() : this(IoC.Resolve<IIpfService>(), IoC.Resolve<ICpuidInfoAccess>())
        {
        }

        /// <summary>
        /// Constructor for unit testing.
        /// </summary>
        /// <param name="ipfService">The IPF service connection.</param>
        /// <param name="cpuidInfoAccess">CPUID Info Access.</param>
        public PlatformInformation(IIpfService ipfService, ICpuidInfoAccess cpuidInfoAccess)
        {
            // These defaults remain whenever Initialize skips the hardware reads.
            this.NumPhysicalPCores = 0;
            this.NumPhysicalECores = 0;
            this.NumPhysicalCores = 0;
            ProcessorFamily = ProcessorFamily.Unknown;
            this.NumAllowedOCTurboBins = 0;
            this._ipfService = ipfService;
            this.cpuidInfoAccess = cpuidInfoAccess;
        }

        /// <summary>
        /// Gets a value indicating whether the loaded platform is engineering sample.
        /// </summary>
        public bool IsEngineeringSample { get; private set; }

        /// <summary>
        /// Gets a value indicating whether the loaded platform is EIST enabled.
        /// </summary>
        public bool EistIsEnabled { get; private set; }

        /// <summary>
        /// Gets a value indicating whether the loaded platform is Turbo enabled.
        /// </summary>
        public bool TurboIsEnabled { get; private set; }

        /// <summary>
        /// Gets a value indicating whether the loaded platform is Overclocking enabled.
        /// </summary>
        public bool OverclockingIsEnabled { get; private set; }

        /// <summary>
        /// Gets a value indicating matching core HGS values for loaded platform.
        /// </summary>
        public IReadOnlyList<uint> HgsIndicies { get; private set; }

        /// <summary>
        /// Gets the number of Physical P-Cores loaded on the user's platform.
        /// E-Cores (in 1:2 mode) are included in these numbers.
        /// </summary>
        public uint NumPhysicalPCores { get; private set; }

        /// <summary>
        /// Gets the number of Physical Atom E-cores for Intel Hybrid loaded on user's platform.
        /// E-Cores (in 1:2 mode) are included in these numbers.
        /// </summary>
        public uint NumPhysicalECores { get; private set; }

        /// <summary>
        /// Gets a value indicating whether the loaded platform CPU is unlocked.
        /// </summary>
        public bool IsUnlockedPart { get; private set; }

        /// <summary>
        /// Gets a value indicating whether the Config TDP is supported on the user's platform.
        /// </summary>
        [Obsolete("Config TDP is no longer a supported feature on Intel(R) platforms")]
        public bool IsConfigTdpSupported { get; private set; }

        /// <summary>
        /// Gets a value indicating whether Memory Ratio Multiplier is supported on this platform.
        /// </summary>
        [Obsolete("IsMemoryRatioMultiplierSupported will be deprecated as it is now standard")]
        public bool IsMemoryRatioMultiplierSupported { get; private set; }

        /// <summary>
        /// Gets a value indicating whether Embedded DRAM is supported on this platform.
        /// </summary>
        [Obsolete("EDRAM is no longer a supported feature on Intel platforms")]
        public bool IsEdRamEnabled => false;

        /// <summary>
        /// Gets the family of processor on the user's platform.
        /// </summary>
        public ProcessorFamily ProcessorFamily { get; private set; }

        /// <summary>
        /// Gets the model of processor on the user's platform.
        /// </summary>
        public ProcessorModel ProcessorModel { get; private set; }

        /// <summary>
        /// Gets the processor designation of processor on the user's platform.
        /// Consists of family and model.
        /// </summary>
        public KeyValuePair<ProcessorFamily, ProcessorModel> ProcessorDesignation { get; private set; }

        /// <summary>
        /// Gets the max amount of allowed turbo bins as reported by IPF.  Note that this won't be reported if OC Mode is not initialized
        /// </summary>
        public int NumAllowedOCTurboBins { get; private set; }

        /// <summary>
        /// Gets the number of Physical cores loaded on the user's platform.
        /// E-Cores (in 1:2 mode) are NOT included in these numbers.
        /// </summary>
        public uint NumPhysicalCores { get; private set; }

        /// <summary>
        /// Gets the CPU Microcode Version.
        /// </summary>
        public long MicrocodeUpdate { get; private set; }

        /// <summary>
        /// Gets or sets a value indicating whether Favored Core is supported by the user platform.
        /// </summary>
        public bool FavoredCoreSupported { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether HWP is enabled on the user's system via BIOS.
        /// </summary>
        public bool HwpEnabled { get; set; }

        /// <summary>
        /// Gets a value indicating whether HWP Interrupt is enabled on the user's system.
        /// </summary>
        public bool HwpInterruptEnabled { get; private set; }

        /// <summary>
        /// Gets or sets a value indicating whether this Cpu supports RTM.
        /// </summary>
        public bool IsRealTimeMemoryEnabled { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this Cpu supports RTMMR.
        /// </summary>
        public bool IsRealTimeMemoryMMIOEnabled { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this Cpu is a hybrid arch.
        /// </summary>
        public bool IsHybridArchitecture { get; set; }

        /// <summary>
        /// Gets a value indicating whether AVX2/AVX-VNNI instructions are disabled.
        /// </summary>
        public bool IsAVXDisabled { get; private set; }

        /// <summary>
        /// Gets a value indicating whether AVX512 instructions are disabled.
        /// </summary>
        public bool IsAVX512Disabled { get; private set; }

        /// <summary>
        /// Gets a value indicating whether a platform is running with microcode microcode undervolt protections enabled.
        /// </summary>
        public bool IsUnderVoltProtectionEnabled { get; private set; }

        /// <summary>
        /// Gets the minimum required version of the IPF provider the IPF scheduled service manages.
        /// </summary>
        /// <returns>Returns the mininmum required version of the IPF Provider as a string</returns>
        public string GetMinSupportedIpfVersion { get; private set; }

        /// <summary>
        /// Gets the installed version of the IPF provider the IPF scheduled service manages.
        /// </summary>
        /// <returns>Returns the installed version of the IPF Provider as a string</returns>
        public string GetInstalledIpfVersion { get; private set; }

        /// <summary>
        /// Gets the currently installed version of the IPF Provider.
        /// </summary>
        /// <returns>Returns the currently installed version of the IPF Provider as a string</returns>
        public string GetProviderVersion { get; private set; }

        /// <summary>
        /// Gets the platform compatibility.  If non zero this is a bitmask that diasllows 
        /// full functionality or core functionality, or some combination.
        /// </summary>
        public SystemCompatibility SystemCompatibilityFlags { get; private set; }

        /// <summary>
        /// Gets constants for the type of processor loaded on the user's platform.
        /// </summary> 
        public ProcessorInfo.ProcessorInfoEntry ProcessorConstants => ProcessorInfo.Entries[ProcessorFamily][ProcessorModel];

        /// <summary>
        /// Gets the actual number of memory frequency points supported by hardware
        /// </summary>
        public int MaxMemoryFrequencyPoints => 2;

        /// <summary>
        /// Gets the actual number of memory ratio multipler channels that hardware supports
        /// </summary>
        public int MaxMemoryChannels => 4;

        /// <summary>
        /// Gets property for access to the cores loaded on the platform
        /// </summary>
        public IPlatformCores Cores => _cores;

        /// <summary>
        /// To differentiate the memory timing modes
        /// </summary>
        [Obsolete("FLL OC Mode no longer exists on Intel(R) platforms")]
        public bool IsFllOcMode { get; private set; }

        /// <summary>
        /// Initializes the platform information from the IPF service and CPUID.
        /// </summary>
        [InjectionMethod]
        public void Initialize()
        {
            // This must run first. GetSystemCompatibilityFlags reads _platformStatus, and the
            // compatibility checks below depend on its result.
            this.PopulatePlatformStatus();
            this.GetMinSupportedIpfVersion = this._ipfService.MinSupportedIpfVersion;
            this.GetInstalledIpfVersion = this._ipfService.InstalledIpfVersion;
            this.GetProviderVersion = this._ipfService.ProviderVersion;
            this.SystemCompatibilityFlags = GetSystemCompatibilityFlags();

            // When IPF is unusable or the part is OC-locked, none of the hardware reads run. The
            // properties keep their constructor defaults, _cores stays null, and Cores returns
            // null.
            if (!this.SystemCompatibilityFlags.HasFlag(SystemCompatibility.INVALID_IPF_VERSION) &&
                !this.SystemCompatibilityFlags.HasFlag(SystemCompatibility.IPF_NOT_RUNNING) &&
                !this.SystemCompatibilityFlags.HasFlag(SystemCompatibility.IPF_ERROR) &&
                !this.SystemCompatibilityFlags.HasFlag(SystemCompatibility.IPF_REBOOT_REQUIRED) &&
                !this.SystemCompatibilityFlags.HasFlag(SystemCompatibility.PLATFORM_OC_LOCKED))
            {
                // we don't want to do all this if we should be exiting because of ooc or ooc
                int retry = 0;
                const int MaxRetries = 3;
                const int RetryDelayMs = 10000;

                // There are at most three attempts with 10 s between them, so a persistent driver
                // failure blocks for about 20 s. Only DriverAccessException is retried; any other
                // exception leaves Initialize.
                for (retry = 1; retry <= MaxRetries; retry++)
                {
                    try
                    {
                        this.ProcessorFamily = this.cpuidInfoAccess.GetProcessorFamily();
                        this.ProcessorModel = this.cpuidInfoAccess.GetProcessorModel();
                        this.ProcessorDesignation = new KeyValuePair<ProcessorFamily, ProcessorModel>(this.ProcessorFamily, this.ProcessorModel);

                        if (this._ipfService.GetBoolValue(
                             "Platform.SOC.Info.ProgrammableRatioLimit", true))
                        {
                            // -1 means no fixed bin limit. If ProgrammableRatioLimit is false, the
                            // value stays 0 and the part is not marked unlocked.
                            this.NumAllowedOCTurboBins = -1;

                            if (CpuSupportsLockLimited(this.ProcessorFamily))
                            {
                                // ------------------------------------------------------
                                // Not all Skylake vPro processor SKUs shipping to date are properly provisioned for the high-level G3
                                // ipfs mailboxes. ipf has thus adopted a workaround when it detects a vPro part. In this case, we will use a
                                // dedicated vPro mailbox to query the high-level G3 ipfs
                                // -------------------------------------------------------
                                this.NumAllowedOCTurboBins = this._ipfService.GetIntValue(
                                    "Platform.SOC.Overclocking.Info.OverclockingBinsSupported", true);

                                if (this.NumAllowedOCTurboBins == 7)
                                {
                                    // 7 indicates that no pre-determined allowed bins is in use
                                    this.NumAllowedOCTurboBins = -1;
                                }

                                // The LockLimited part that IPF has used in the past has had the real bin limit exposured via a mailbox.  The newer
                                // Crown/Parkville have a limit in the ccf so we no longer get a limiter but just a read /write that allows for 255 bins
                                // In this case we don't register as an unlocked part though.
                            }

                            // Both -1 (unlimited) and any positive bin count mark the part as
                            // unlocked. Only 0 leaves it locked. IsUnlockedPart is only ever set
                            // to true here.
                            if (0 != this.NumAllowedOCTurboBins)
                            {
                                this.IsUnlockedPart = true;
                            }
                        }

                        this.IsEngineeringSample = this._ipfService.GetBoolValue(
                            "Platform.SOC.Info.EngineeringSample", true);

                        this.MicrocodeUpdate = this._ipfService.GetIntValue("Platform.SOC.Info.MicrocodeUpdate", true);

                        this.EistIsEnabled = this._ipfService.GetBoolValue("Platform.SOC.Info.EISTEnable", true);

                        // A lock value of 0 means overclocking is enabled. Any nonzero value
                        // disables it.
                        this.OverclockingIsEnabled = this._ipfService.GetUintValue("Platform.SOC.Overclocking.Info.OverclockingLockEnabled", true) == 0 ? true : false;

                        this.InitializeCores();

                        // Distinct PhysicalCoreIndex values are counted, so SMT siblings count
                        // once. The count is capped by the per-model maximum.
                        this.NumPhysicalPCores = Math.Min(
                            (uint)this.Cores.Where(x => x.Arch == CoreArchitecture.PCore).Select(x => x.PhysicalCoreIndex).Distinct().Count(),
                            this.ProcessorConstants.MaxPhysicalPCores);

                        this.NumPhysicalECores = (uint)this.Cores.Where(x => x.Arch == CoreArchitecture.ECore).Select(x => x.PhysicalCoreIndex).Distinct().Count();

                        // The total is the sum of P- and E-core counts, capped at 60.
                        this.NumPhysicalCores = Math.Min(this.NumPhysicalPCores + this.NumPhysicalECores, 60);

                        // CPUID leaf 7, structured extended feature flags
                        CpuidInfo cpuidInfo = this.cpuidInfoAccess.GetCpuidInfo(0, CpuIdLeaf.HybridAndIntelCoreV2, 0);

                        // Bit 15 of EDX in leaf 7 is the hybrid flag.
                        this.IsHybridArchitecture = (cpuidInfo.edx & (1 << 15)) != 0;

                        // Check if the processor is AVX2 capable.
                        this.IsAVXDisabled = (cpuidInfo.ebx & (1 << 5)) == 0;

                        // AVX-512 counts as disabled unless all six EBX feature bits (16, 17, 21,
                        // 28, 30, 31) are set. 1u is used for bit 31 because 1 << 31 is a negative
                        // int.
                        this.IsAVX512Disabled = ((cpuidInfo.ebx & (1 << 16)) == 0 || (cpuidInfo.ebx & (1 << 17)) == 0 || (cpuidInfo.ebx & (1 << 21)) == 0 || (cpuidInfo.ebx & (1 << 28)) == 0 || (cpuidInfo.ebx & (1 << 30)) == 0) || ((cpuidInfo.ebx & (1u << 31)) == 0);

                        this.TurboIsEnabled = false;

                        bool turboModeDisable = this._ipfService.GetBoolValue("Platform.SOC.Info.TurboModeDisable", true);
                        this.TurboIsEnabled = !turboModeDisable;

                        this.IsConfigTdpSupported = this._ipfService.GetUintValue("Platform.SOC.Info.ConfigTdpLevels", true) > 0 ? true : false;

                        this.IsMemoryRatioMultiplierSupported = true;

                        this.HwpEnabled = this.HwpEnableCheck();
                        // The interrupt flag is only read from IPF when HWP is enabled. Otherwise
                        // it is false with no read.
                        this.HwpInterruptEnabled = this.HwpEnabled && this._ipfService.GetBoolValue("Platform.SOC.Info.HWPInterruptEnable", true);

                        this.IsFllOcMode = true;

                        // Favored Core support comes only from the per-model constant table, not
                        // from the hardware.
                        this.FavoredCoreSupported = this.ProcessorConstants.FavoredCores > 0 ? true : false;
                    }
                    catch (DriverAccessException e)
                    {
                        // Values assigned before the failing read in this attempt are kept. A
                        // retry overwrites them, but after the last failure they stay partly
                        // filled.
                        if (retry < MaxRetries)
                        {
                            Log.LogWarning("IPF communication failed during platform initialization (attempt {0}/{1}): {2}. Retrying in {3}s...", retry, MaxRetries, e.Message, RetryDelayMs / 1000);
                            System.Threading.Thread.Sleep(RetryDelayMs);
                        }
                        else
                        {
                            Log.LogError("IPF communication failed during platform initialization after {0} attempts: {1}", MaxRetries, e.Message);
                            // The error flag is added to any flags already set. It does not
                            // replace them.
                            this.SystemCompatibilityFlags |= SystemCompatibility.IPF_ERROR;
                        }

                        // After the last attempt retry becomes 4, so continue ends the loop.
                        continue;
                    }

                    // Reached only when the whole try block succeeds, so no further attempts run.
                    break;
                }
            }
        }

        /// <summary>
        /// Reads the per-core topology and builds the list of platform cores.
        /// </summary>
        private void InitializeCores()
        {
            List<CoreInformation> coreList = new List<CoreInformation>();

            uint coreTopologyMask = 0xFFFF0000;

            // Subleaf 1 of the hybrid leaf gives the core ID and its shift. Subleaf 0 gives the
            // thread shift used to group siblings.
            List<CpuidInfo> coreTypeList = this.cpuidInfoAccess.ReadAllPerCoreCpuInfo(CpuIdLeaf.HybridInformation, 1).Values.ToList();
            List<CpuidInfo> threadList = this.cpuidInfoAccess.ReadAllPerCoreCpuInfo(CpuIdLeaf.HybridInformation, 0).Values.ToList();
            List<CpuidInfo> apicList = this.cpuidInfoAccess.ReadAllPerCoreCpuInfo(CpuIdLeaf.ThermalPowerManagement, 0).Values.ToList();
            var archList = this.cpuidInfoAccess.ReadAllPerCoreArchitecture();

            // This mask is passed to PlatformCores as-is. This method does not interpret it.
            ulong coreDisableMask = this._ipfService.GetUintValue("Platform.SOC.Overclocking.BiosMailbox.SoftStrap3Low", true);

            // coreTypeList, threadList, apicList and archList are all read with the same index i.
            // They must come back in the same logical-processor order, and each must hold at least
            // coreTypeList.Count entries, or the indexing throws.
            for (int i = 0; i < coreTypeList.Count; i++)
            {
                CoreArchitecture currentArch = archList[i];

                uint rawCoreID = coreTypeList[i].edx;
                // The low five bits of EAX give the shift that drops the per-core part of the ID.
                // Example: APIC ID 0x13 with shift 3 gives tile 2.
                int numShift = (int)(coreTypeList[i].eax & 0x1F);
                uint tile = rawCoreID >> numShift;
                uint rawTopology = apicList[i].edx;
                // The upper 16 bits of the EDX value are the HGS index. A raw value of 0x00030000
                // gives 3.
                uint hgsIndex = (rawTopology & coreTopologyMask) >> 16;

                // Logical processors whose APIC IDs differ only in the thread bits share one physical core.
                int threadShift = (int)(threadList[i].eax & 0x1F);
                // Two logical processors count as one physical core when their APIC IDs match
                // after the low threadShift bits are dropped. Example: with threadShift 1, APIC
                // IDs 4 and 5 both become 2, so the second reuses the first one's
                // PhysicalCoreIndex. Only cores already added are searched, so the first thread of
                // a core fixes its index.
                CoreInformation sibling = coreList.FirstOrDefault(c => (c.ApicId >> threadShift) == (rawCoreID >> threadShift));

                BravaRex.Common.Log.LogInformation($"{currentArch} {i} APIC: {rawCoreID} HGS: {hgsIndex} Module: {tile} ({numShift})");

                // A core with no earlier sibling gets the next free PhysicalCoreIndex, which is
                // the count of distinct indices so far. If indices 0 and 1 are already used, a new
                // core gets 2. Convert.ToInt32 throws OverflowException for a uint above
                // int.MaxValue.
                CoreInformation coreInformation = new CoreInformation
                {
                    LogicalCoreIndex = i,
                    PhysicalCoreIndex = sibling?.PhysicalCoreIndex ?? coreList.Select(c => c.PhysicalCoreIndex).Distinct().Count(),
                    ArchPhysicalCoreIndex = 0,
                    ApicId = Convert.ToInt32(rawCoreID),
                    HgsIndex = Convert.ToInt32(hgsIndex),
                    AffinityMask = 1ul << i,
                    Arch = currentArch,
                    Tile = Convert.ToInt32(tile),
                };

                coreList.Add(coreInformation);
            }

            // This must run after every core is added, because arch indices depend on the full
            // list of physical core indices.
            PopulateArchCoreIndices(coreList);

            _cores = new PlatformCores(coreList, coreDisableMask);
        }

        /// <summary>
        /// Populats the ArchPhysicalCoreIndex for each core in a certain architecture group.
        /// </summary>
        /// <param name="coreList">The list of core information.</param>
        private static void PopulateArchCoreIndices(List<CoreInformation> coreList)
        {
            Dictionary<CoreArchitecture, int> index_list = new Dictionary<CoreArchitecture, int>();

            // Every enum value is seeded with 0, so the index_list lookups below never miss a key.
            foreach (CoreArchitecture arch in Enum.GetValues(typeof(CoreArchitecture)))
            {
                index_list[arch] = 0;
            }

            // GroupBy keeps the order in which each physical core first appears. Each physical
            // core moves its architecture's counter forward once, and every thread in the group
            // gets the same value. Example: P-core threads 0,0 then P-core 1 then E-core 2 get
            // ArchPhysicalCoreIndex 0,0,1,0.
            foreach (var coreGroup in coreList.GroupBy(x => x.PhysicalCoreIndex))
            {
                foreach (var core in coreGroup)
                {
                    core.ArchPhysicalCoreIndex = index_list[core.Arch];
                }

                // The counter is chosen from the first thread's architecture, so all threads of
                // one physical core are expected to report the same Arch.
                index_list[coreGroup.First().Arch]++;
            }
        }

        /// <summary>
        /// Determines whether a cpu supports locking limit flow.
        /// </summary>
        /// <param name="family">Processor Family of CPU.</param>
        /// <returns>True if supported, false otherwise.</returns>
        private static bool CpuSupportsLockLimited(ProcessorFamily family)
        {
            return true;
        }

        /// <summary>
        /// Checks if HWP is enabled in the BIOS.
        /// </summary>
        /// <returns>True if HWP is enabled, otherwise false.</returns>
        private bool HwpEnableCheck()
        {
            // This first read is outside the try. A failure here leaves the method and, for a
            // DriverAccessException, causes Initialize to retry.
            bool hwpSupportCheck = this._ipfService.GetUintValue("Platform.SOC.Info.HWPSupportCheck", true) != 0;

            try
            {
                if (hwpSupportCheck)
                {
                    hwpSupportCheck = this._ipfService.GetUintValue("Platform.SOC.Info.HWPEnable", true) != 0;
                }
            }
            catch (Exception)
            {
                // A failed read of the enable value counts as HWP disabled.
                hwpSupportCheck = false;
            }

            return hwpSupportCheck;
        }

        /// <summary>
        /// Gets any special conditions for platform compatibility.  If none of the flags are set
        /// the platform is fully compatible.
        /// </summary>
        /// <returns>Returns a bit mask of various compatibility flags</returns>
        private SystemCompatibility GetSystemCompatibilityFlags()
        {
            SystemCompatibility systemCompatibility = (SystemCompatibility)0;

            // PopulatePlatformStatus only ever stores one value, never a combination. At most one
            // of the branches below applies, and ALL_CLEAR returns 0 with no Windows feature
            // check.
            if (PlatformStatus.PLATFORM_ALL_CLEAR != this._platformStatus)
            {
                if (PlatformStatus.PLATFORM_CANT_CONNECT_TO_DRIVER == this._platformStatus)
                {
                    // A driver connection failure replaces all other flags and skips the VBS
                    // check.
                    systemCompatibility = SystemCompatibility.CANT_CONNECT_TO_DRIVER;
                }
                else
                {
                    if (PlatformStatus.PLATFORM_IPF_ERROR == this._platformStatus)
                    {
                        systemCompatibility |= SystemCompatibility.IPF_ERROR;
                        Log.LogError("Error while using IPF.");
                    }

                    if (PlatformStatus.PLATFORM_IPF_NOT_RUNNING == this._platformStatus)
                    {
                        systemCompatibility |= SystemCompatibility.IPF_NOT_RUNNING;
                        Log.LogError("IPF not running.");
                    }

                    if (PlatformStatus.PLATFORM_IPF_REBOOT_REQUIRED == this._platformStatus)
                    {
                        systemCompatibility |= SystemCompatibility.IPF_REBOOT_REQUIRED;
                        Log.LogError("IPF server reboot failed. Reboot required.");
                    }

                    if (PlatformStatus.PLATFORM_WINDOWS_UNPATCHED == this._platformStatus)
                    {
                        // An unpatched-Windows status becomes full OC control when this OS passes
                        // the patchability check. Otherwise OC changes are blocked.
                        if (this.IsWindowsPatchable())
                        {
                            systemCompatibility |= SystemCompatibility.FULL_OC_CONTROL;
                        }
                        else
                        {
                            systemCompatibility |= SystemCompatibility.CANT_CHANGE_OC;
                        }
                    }

                    if (PlatformStatus.PLATFORM_UCODE_UNPATCHED == this._platformStatus)
                    {
                        systemCompatibility |= SystemCompatibility.UCODE_UNPATCHED;
                    }

                    if (PlatformStatus.PLATFORM_NO_UV_PROTECTION == this._platformStatus)
                    {
                        systemCompatibility |= SystemCompatibility.NO_UV_PROTECTION;
                    }

                    if (PlatformStatus.PLATFORM_NON_INTEL_DETECTED == this._platformStatus)
                    {
                        systemCompatibility |= SystemCompatibility.PLATFORM_NON_INTEL;
                    }

                    if (PlatformStatus.PLATFORM_INVALID_IPF_VERSION == this._platformStatus)
                    {
                        systemCompatibility |= SystemCompatibility.INVALID_IPF_VERSION;
                        Log.LogError("IPF Version is not valid.");
                    }

                    if (PlatformStatus.PLATFORM_HARDWARE_OC_LOCKED == this._platformStatus)
                    {
                        systemCompatibility |= SystemCompatibility.PLATFORM_OC_LOCKED;
                        Log.LogError("CPU and/or PCH are locked SKUs");
                    }

                    // The VBS flag is only added when the status is not ALL_CLEAR and not a driver
                    // failure.
                    systemCompatibility = systemCompatibility | GetWindowsFeatures();
                }
            }

            return systemCompatibility;
        }

        /// <summary>
        /// Checks if Windows OS is able to patch.
        /// </summary>
        /// <returns>If Windows is able to patch.</returns>
        private bool IsWindowsPatchable()
        {
            bool isPatchable = false;

            try
            {
                object build = this.GetWindowsCurrentVersionRegistryObject("CurrentBuildNumber");
                object installType = this.GetWindowsCurrentVersionRegistryObject("InstallationType");

                // A missing build or installation type counts as not patchable.
                if (build != null && installType != null)
                {
                    string buildString = build.ToString();
                    string installTypeString = installType.ToString();

                    // Both conditions are required: build 22000 or later, and an installation type
                    // without "server" in any letter case. A non-numeric build throws
                    // FormatException, which is caught below.
                    if (int.Parse(buildString) >= 22000 && -1 == installTypeString.IndexOf("server", StringComparison.CurrentCultureIgnoreCase))
                    {
                        isPatchable = true;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.LogError("Unable to check Windows version. Error: " + ex.ToString());

                // If we can't determine the version, we'll return false so that we don't patch until the user has 
                // confirmed via menu.
                isPatchable = false;
            }

            return isPatchable;
        }

        /// <summary>
        /// Check if VBS is running or not.
        /// </summary>
        /// <returns>Status flag of VBS compatible issue.</returns>
        private SystemCompatibility GetWindowsFeatures()
        {
            var issue = (SystemCompatibility)0;

            if (this.IsVbsEnabledAndRunning())
            {
                issue |= SystemCompatibility.VBS_ENABLED_AND_RUNNING;
            }

            return issue;
        }

        /// <summary>
        /// check vbs is enable and running or not.
        /// </summary>
        /// <returns>Boolean value to allow light up or light down special case page menu for vbs issue.</returns>
        private bool IsVbsEnabledAndRunning()
        {
            try
            {
                string wmiScope = "root\\Microsoft\\Windows\\DeviceGuard";
                ManagementScope ms = new ManagementScope(wmiScope);
                ObjectQuery query = new ObjectQuery("SELECT * FROM Win32_DeviceGuard");

                using (ManagementObjectSearcher results = new ManagementObjectSearcher(ms, query))
                {
                    ManagementObjectCollection outputObject = results.Get();

                    // VirtualizationBasedSecurityStatus == 2 => VBS ON and Running.
                    // VirtualizationBasedSecurityStatus == 1 => VBS ON but not Running e.g. Cfguard and hyper-v are disabled after reboot.
                    // VirtualizationBasedSecurityStatus == 0 => VBS OFF.
                    foreach (ManagementObject tempOutputObject in outputObject)
                    {
                        // Unboxing to uint requires the WMI value to be boxed as uint. Any other
                        // type throws, is logged, and the method returns false.
                        if ((uint)2 == (uint)tempOutputObject["VirtualizationBasedSecurityStatus"])
                        {
                            // One instance reporting 2 is enough to return true.
                            return true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A WMI failure, such as a missing DeviceGuard namespace, is reported as VBS not
                // running.
                Log.LogError("Unable to check VBS status, Error: " + ex.ToString());
            }

            return false;
        }

        /// <summary>
        /// Checks the platform for several possible errors to present the user when they first start an engagement on an unsupported platform.
        /// </summary>
        /// <returns>A platform status that contains the error condition that should be presented to the user.</returns>
        public PlatformStatus PopulatePlatformStatus()
        {
            // _platformStatus is not reset at the start. A non-connected status other than the
            // four handled below leaves the previous value in place.
            try
            {
                IpfConnectionStatus ipfStatus = this._ipfService.IpfStatus;

                if (ipfStatus != IpfConnectionStatus.CONNECTED)
                {
                    // Launch pad cases to set OC License issue so that we can light-out option from menu
                    if (ipfStatus == IpfConnectionStatus.INVALID_VERSION)
                    {
                        this._platformStatus = PlatformStatus.PLATFORM_INVALID_IPF_VERSION;
                    }
                    else if (ipfStatus == IpfConnectionStatus.FAILED_TO_START)
                    {
                        this._platformStatus = PlatformStatus.PLATFORM_IPF_NOT_RUNNING;
                    }
                    else if (ipfStatus == IpfConnectionStatus.ERROR)
                    {
                        this._platformStatus = PlatformStatus.PLATFORM_IPF_ERROR;
                    }
                    else if (ipfStatus == IpfConnectionStatus.REBOOT_REQUIRED)
                    {
                        this._platformStatus = PlatformStatus.PLATFORM_IPF_REBOOT_REQUIRED;
                    }
                }
                else
                {
                    // The OC mailbox service is only resolved when IPF is connected, so the
                    // non-connected paths never need it registered.
                    var mailbox = IoC.Resolve<IOcMailboxService>();

                    // Whether it is HW OC lock or not, moved the check before MSR block checks.
                    // if this Hw locked then below MSR operations are invalid, avoiding GP fault
                    uint mailboxValue = mailbox.ReadMailboxForCompletionCode((byte)1,
                                                (byte)0,
                                                (byte)0);
                    // A completion code of 5 from this read is treated as a hardware OC lock, and
                    // none of the MSR reads below run.
                    if (5 == mailboxValue)
                    {
                        // We're on the PLATFORM_HARDWARE_OC_LOCKED flow: Set to disable all options
                        this._platformStatus = PlatformStatus.PLATFORM_HARDWARE_OC_LOCKED;
                    }
                    else
                    {
                        // Undervolt protection is only read when IAOverclockingStatus is 1.
                        // Otherwise IsUnderVoltProtectionEnabled keeps its previous value, false
                        // by default.
                        bool isTVarAvailable = this._ipfService.GetIntValue("Platform.SOC.Overclocking.Info.IAOverclockingStatus", true) == 1;

                        if (isTVarAvailable)
                        {
                            this.IsUnderVoltProtectionEnabled = this._ipfService.GetIntValue("Platform.SOC.Overclocking.Info.UndervoltProtectionEnabled", true) == 1;
                        }

                        if (this.IsPlatformNotAbleToDetectBlockedMSR())
                        {
                            // not newer OS, then no enabled loction to read data, set flag accordingly
                            // Can't distinguish between SOFTSTRAP3 for inhibited or hard-strapped UV protection
                            this._platformStatus = PlatformStatus.PLATFORM_CANT_DETECT_MSR_BLOCK;
                        }
                        else
                        {
                            // Reads from domain 1 and domain 5 are compared. The source labels
                            // them as the blocked-MSR values after a hard and a soft reset, and
                            // both reads use the cache.
                            uint blockedMSRs_ValueAfterHardReset = mailbox.ReadMailbox(
                                    (byte)1,    // domain
                                    (byte)0,    // command
                                    (byte)0,    // sub-command
                                    true);	// use cache

                            uint blockedMSRs_ValueAfterSoftReset = mailbox.ReadMailbox(
                                    (byte)5,    // domain
                                    (byte)0,    // command
                                    (byte)0,    // sub-command
                                    true);	// use cache

                            // Equal values lead to one of three warning states, checked in order:
                            // no TVAR, no undervolt protection, then unpatched Windows. Different
                            // values mean the platform is all clear.
                            if (blockedMSRs_ValueAfterHardReset == blockedMSRs_ValueAfterSoftReset)
                            {
                                // MSR blocking info is valid then continue operation
                                if (!isTVarAvailable)
                                {
                                    // Here TVAR is unavailable, so undervolt protection was never
                                    // read.
                                    this._platformStatus = PlatformStatus.PLATFORM_UCODE_UNPATCHED; // some non-SKL processors like KBL and before don't have TVAR.  products such as G3320T throws GP fault while accessing
                                }
                                else if (!this.IsUnderVoltProtectionEnabled)
                                {
                                    this._platformStatus = PlatformStatus.PLATFORM_NO_UV_PROTECTION;
                                }
                                else
                                {
                                    this._platformStatus = PlatformStatus.PLATFORM_WINDOWS_UNPATCHED;
                                }
                            }
                            else
                            {
                                this._platformStatus = PlatformStatus.PLATFORM_ALL_CLEAR;
                            }
                        }
                    }

                    // This check runs last and overrides any status set above, including the
                    // hardware OC lock.
                    if (this.IsNonIntelPlatform())
                    {
                        this._platformStatus = PlatformStatus.PLATFORM_NON_INTEL_DETECTED;
                    }
                }
            }
            catch (DriverAccessException e)
            {
                this._platformStatus = PlatformStatus.PLATFORM_CANT_CONNECT_TO_DRIVER;
                Log.LogError("Unable to connect to driver. Error: " + e.ToString());
            }

            return this._platformStatus;
        }

        /// <summary>
        /// Uses the current kernel version number to determine if the OS is too early to properly support blocked MSR 
        /// flow.
        /// </summary>
        /// <returns>Returns true if the blocked MSRs are not detectable on the current OS.</returns>
        private bool IsPlatformNotAbleToDetectBlockedMSR()
        {
            object build = this.GetWindowsCurrentVersionRegistryObject("CurrentBuildNumber");

            bool result = false;

            // A missing build value counts as able to detect blocked MSRs. A non-numeric value
            // throws FormatException, which this method does not catch.
            if (build != null && int.Parse(build.ToString()) < 22000)
            {
                result = true;
            }

            if (result)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Checks if the current platform supports Intel(R) experiences feature
        /// </summary>
        /// <returns>Boolean value to allow light up or light down special case page menu (OOS).</returns>
        private bool IsNonIntelPlatform()
        {
            string wmiScope = "root\\CIMV2";
            ManagementScope ms = new ManagementScope(wmiScope);
            ObjectQuery q = new ObjectQuery("SELECT * FROM Win32_PNPEntity Where PNPClass='Processor'");
            using (ManagementObjectSearcher results = new ManagementObjectSearcher(ms, q))
            {
                // Get all the PnP device results.
                ManagementObjectCollection outputObject = results.Get();

                foreach (ManagementObject moTemp in outputObject)
                {
                    string devName = moTemp["Name"].ToString();
                    // The match is ordinal and case-sensitive. One matching processor entry is
                    // enough to count as Intel.
                    if (!string.IsNullOrEmpty(devName) && devName.Contains("Intel"))
                    {
                        // Presence of Intel in CPU name indicates compatible Intel platform
                        return false;
                    }
                }
            }

            // non-intel platform
            return true;
        }

        /// <summary>
        /// Gets a registry object from Windows.
        /// </summary>
        /// <param name="wantedObject">An object value in the Windows CurrentVersion registry subkey</param>
        /// <returns>The wanted object data or null</returns>
        public object GetWindowsCurrentVersionRegistryObject(string wantedObject)
        {
            object result = null;

            try
            {
                // The key is disposed when the try block ends. A missing key gives null instead of
                // an exception.
                using var ntCurrentVersion_key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");

                if (ntCurrentVersion_key != null)
                {
                    // GetValue returns null when the named value does not exist.
                    result = ntCurrentVersion_key.GetValue(wantedObject);
                }
            }
            catch (Exception ex)
            {
                // Any registry error is logged and returned as null, the same as a missing value.
                Log.LogError("Unable to read Windows Registry. Error: " + ex.ToString());
                result = null;
            }

            return result;
        }
    }
}

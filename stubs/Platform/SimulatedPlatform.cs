namespace BravaRex.Platform
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using BravaRex.Common;
    using BravaRex.HardwareServices;
    using Newtonsoft.Json.Linq;

    /// <summary>
    /// The state of the simulated machine, loaded from a platform file. Every stand-in reads and writes
    /// this one object, so a write through one interface is seen by the others and by a test.
    /// </summary>
    /// <remarks>
    /// A file may name another with "Base": it is loaded first and the file's own sections are merged over it.
    /// Numbers may be written as "0x" hex strings.
    /// </remarks>
    public class SimulatedPlatform
    {
        /// <summary>The IPF path of the per-core CPUID node, built from the file's "Cpu" section.</summary>
        public const string CorePath = "Platform.SOC.Info.Core";

        private const string MaxNonTurboRatioPath = "Platform.SOC.Info.MaxNonTurboRatio";

        private const string CpuReferenceClockPath = "Platform.SOC.Overclocking.ReferenceClock.CpuReferenceClockFrequency";

        private const decimal NominalReferenceClockHz = 100000000m;

        /// <summary>
        /// The perf limit reasons MSRs (core, graphics, ring): while a status bit (15:0) is set, the processor sets its
        /// log bit (31:16) again, so a cleared log only stays clear once the limit has ended.
        /// </summary>
        private static readonly HashSet<ulong> LimitReasonsMsrs = new HashSet<ulong> { 0x64F, 0x6B0, 0x6B1 };

        /// <summary>The timestamp up to which the per-core counters have counted.</summary>
        private long countersAt = Stopwatch.GetTimestamp();

        /// <summary>Gets the platform the initializer registered last.</summary>
        public static SimulatedPlatform Current { get; internal set; }

        public IpfConnectionStatus IpfStatus { get; set; }

        public string MinSupportedIpfVersion { get; set; }

        public string InstalledIpfVersion { get; set; }

        public string ProviderVersion { get; set; }

        /// <summary>
        /// Gets the IPF values by path. A value {"Msr": address, "Offset": bit, "Length": bits} is a field of an MSR,
        /// a value {"Mailbox": "command,param1,param2"} the data word of an OC mailbox read command.
        /// Temperatures are in tenths of a kelvin.
        /// </summary>
        public Dictionary<string, JToken> Ipf { get; } = new Dictionary<string, JToken>(StringComparer.Ordinal);

        /// <summary>Gets the per-core registers, one value per logical core.</summary>
        public Dictionary<CommonDefinitions.PerCoreFeature, ulong[]> PerCore { get; } = new Dictionary<CommonDefinitions.PerCoreFeature, ulong[]>();

        /// <summary>Gets the HGS indices of the parked cores.</summary>
        public HashSet<uint> ParkedCores { get; } = new HashSet<uint>();

        /// <summary>Gets the MSRs by address: one value for the package, or one per logical core.</summary>
        public Dictionary<ulong, ulong[]> Msrs { get; } = new Dictionary<ulong, ulong[]>();

        /// <summary>
        /// Gets the OC mailbox data words by (read command, param1, param2): one word, or one per logical core.
        /// </summary>
        public Dictionary<(byte Command, byte Param1, byte Param2), uint[]> MailboxWords { get; } = new Dictionary<(byte, byte, byte), uint[]>();

        /// <summary>
        /// Gets completion codes that differ from the default (0 for a known word, 0x1F otherwise), by (command, param1, param2).
        /// A write whose code is not 0 leaves the word unchanged.
        /// </summary>
        public Dictionary<(byte Command, byte Param1, byte Param2), uint> MailboxCompletionCodes { get; } = new Dictionary<(byte, byte, byte), uint>();

        public WatchdogState Watchdog { get; set; } = new WatchdogState();

        /// <summary>Gets the WMI classes: the instances of each class by its name, each a set of named properties.</summary>
        public Dictionary<string, List<Dictionary<string, object>>> Wmi { get; } = new Dictionary<string, List<Dictionary<string, object>>>();

        public BiosState Bios { get; set; } = new BiosState();

        public List<DimmState> Dimms { get; set; } = new List<DimmState>();

        public bool IntegratedGraphics { get; set; }

        public RegistrySettings Registry { get; set; } = new RegistrySettings();

        /// <summary>Gets or sets the number of restarts the service asked for.</summary>
        public int RebootRequests { get; set; }

        /// <summary>Gets the per-core CPUID node: per logical core its "Type" and its leaves under "EAX-ECX".</summary>
        public JArray Cores => (JArray)Ipf[CorePath];

        public int CoreCount => Cores.Count;

        /// <summary>Gets the HGS index of each logical core (CPUID leaf 6, EDX bits 31:16).</summary>
        public IEnumerable<uint> HgsIndices => Enumerable.Range(0, CoreCount).Select(core => Cpuid(core, 6, 0)[3] >> 16);

        public static SimulatedPlatform Load(string path)
        {
            JObject root = ReadTree(path);
            var platform = new SimulatedPlatform();
            JToken ipf = root["Ipf"];
            platform.IpfStatus = Enum.Parse<IpfConnectionStatus>((string)ipf["Status"]);
            platform.MinSupportedIpfVersion = (string)ipf["MinSupportedVersion"];
            platform.InstalledIpfVersion = (string)ipf["InstalledVersion"];
            platform.ProviderVersion = (string)ipf["ProviderVersion"];
            foreach (JProperty value in ((JObject)ipf["Values"]).Properties())
            {
                platform.Ipf[value.Name] = value.Value;
            }

            platform.Ipf[CorePath] = BuildCores(root["Cpu"]);
            foreach (JProperty feature in ((JObject)root["PerCore"]).Properties())
            {
                platform.PerCore[Enum.Parse<CommonDefinitions.PerCoreFeature>(feature.Name)] = feature.Value.Select(Number).ToArray();
            }

            platform.ParkedCores.UnionWith(root["CoreParking"]["Parked"].Select(h => (uint)Number(h)));
            foreach (JProperty msr in ((JObject)root["Msr"]).Properties())
            {
                platform.Msrs[Number(msr.Name)] = Values(msr.Value).ToArray();
            }

            foreach (JProperty word in ((JObject)root["OcMailbox"]["Words"]).Properties())
            {
                platform.MailboxWords[Key(word.Name)] = Values(word.Value).Select(v => (uint)v).ToArray();
            }

            foreach (JProperty code in ((JObject)root["OcMailbox"]["CompletionCodes"] ?? new JObject()).Properties())
            {
                platform.MailboxCompletionCodes[Key(code.Name)] = (uint)Number(code.Value);
            }

            platform.Watchdog = root["Watchdog"].ToObject<WatchdogState>();
            platform.Bios = root["Bios"].ToObject<BiosState>();
            platform.Dimms = root["Memory"]["Dimms"].ToObject<List<DimmState>>();
            platform.IntegratedGraphics = (bool)root["IntegratedGraphics"];
            platform.Registry = root["Registry"]?.ToObject<RegistrySettings>() ?? new RegistrySettings();
            foreach (JProperty wmiClass in ((JObject)root["Wmi"]).Properties())
            {
                platform.Wmi[wmiClass.Name] = wmiClass.Value.Select(instance => ((JObject)instance).Properties()
                    .ToDictionary(p => p.Name, p => p.Value.Type == JTokenType.Integer ? (object)(uint)p.Value : ((JValue)p.Value).Value)).ToList();
            }

            return platform;
        }

        /// <summary>Reads an MSR on a logical core.</summary>
        public ulong ReadMsr(ulong address, int core = 0)
        {
            if (!Msrs.TryGetValue(address, out ulong[] values) || (values.Length > 1 && core >= values.Length))
            {
                throw new DriverAccessException("MSR 0x{0:X} does not exist on core {1}", address, core);
            }

            ulong value = values.Length == 1 ? values[0] : values[core];
            return LimitReasonsMsrs.Contains(address) ? value | ((value & 0xFFFF) << 16) : value;
        }

        /// <summary>Writes an MSR on a logical core; a package MSR has one value for every core.</summary>
        public void WriteMsr(ulong address, ulong value, int core = 0)
        {
            ReadMsr(address, core);
            Msrs[address][Msrs[address].Length == 1 ? 0 : core] = value;
        }

        /// <summary>Reads the data word of a mailbox read command on a logical core; 0 for an unknown command.</summary>
        public uint ReadMailbox(byte command, byte param1, byte param2, int core = 0)
        {
            if (!MailboxWords.TryGetValue((command, param1, param2), out uint[] words))
            {
                return 0;
            }

            return words.Length == 1 ? words[0] : core < words.Length ? words[core] : 0;
        }

        /// <summary>
        /// Advances the free-running per-core counters to now. MPERF counts at the maximum non-turbo ratio times the CPU
        /// reference clock (kHz), APERF at the core's current ratio (IA32_PERF_STATUS [15:8], the "Pstate" value) times it.
        /// The time-stamp counter comes from the crystal: it counts at the maximum non-turbo ratio times the nominal
        /// reference clock, whatever the BCLK.
        /// </summary>
        public void AdvanceCounters()
        {
            long now = Stopwatch.GetTimestamp();
            decimal seconds = (decimal)(now - countersAt) / Stopwatch.Frequency;
            countersAt = now;
            if (IpfStatus != IpfConnectionStatus.CONNECTED || !Ipf.ContainsKey(CpuReferenceClockPath) || !Ipf.ContainsKey(MaxNonTurboRatioPath))
            {
                return;
            }

            decimal bclkCycles = seconds * Number(ReadIpf(CpuReferenceClockPath)) * 1000m;
            ulong maxNonTurboRatio = Number(ReadIpf(MaxNonTurboRatioPath));
            Advance(CommonDefinitions.PerCoreFeature.TimestampCounter, core => (ulong)(seconds * NominalReferenceClockHz * maxNonTurboRatio));
            Advance(CommonDefinitions.PerCoreFeature.Mperf, core => (ulong)(bclkCycles * maxNonTurboRatio));
            if (PerCore.TryGetValue(CommonDefinitions.PerCoreFeature.Pstate, out ulong[] pstates))
            {
                Advance(CommonDefinitions.PerCoreFeature.Aperf, core => (ulong)(bclkCycles * ((pstates[core] >> 8) & 0xFF)));
            }
        }

        /// <summary>Gets EAX, EBX, ECX and EDX of a CPUID leaf on a logical core; zeros for a leaf the processor lacks.</summary>
        public uint[] Cpuid(int core, uint leaf, uint subleaf)
        {
            string key = string.Format(CultureInfo.InvariantCulture, "0x{0:x8}-0x{1:x8}", leaf, subleaf);
            JToken registers = Cores[core]["EAX-ECX"][key];
            return new[] { "eax", "ebx", "ecx", "edx" }.Select(r => registers == null ? 0u : (uint)Number(registers[r])).ToArray();
        }

        /// <summary>Reads an IPF value; a value that is an MSR field reads the MSR, one that is a mailbox word reads the word.</summary>
        public JToken ReadIpf(string path)
        {
            if (IpfStatus != IpfConnectionStatus.CONNECTED)
            {
                throw new DriverAccessException("IPF is not connected ({0})", IpfStatus);
            }

            if (!Ipf.TryGetValue(path, out JToken value))
            {
                throw new DriverAccessException("IPF has no value {0}", path);
            }

            if (value is JObject field && field["Msr"] != null)
            {
                FieldOf(field, out ulong address, out int offset, out ulong mask);
                return new JValue((ReadMsr(address) >> offset) & mask);
            }

            if (value is JObject word && word["Mailbox"] != null)
            {
                (byte command, byte param1, byte param2) = Key((string)word["Mailbox"]);
                return new JValue(ReadMailbox(command, param1, param2));
            }

            return value;
        }

        /// <summary>Writes an existing IPF value; a value that is an MSR field writes the MSR.</summary>
        public void WriteIpf(string path, JToken value)
        {
            ReadIpf(path);
            if (Ipf[path] is JObject field && field["Msr"] != null)
            {
                FieldOf(field, out ulong address, out int offset, out ulong mask);
                WriteMsr(address, (ReadMsr(address) & ~(mask << offset)) | ((Number(value) & mask) << offset));
                return;
            }

            Ipf[path] = value;
        }

        /// <summary>Reads a number: a JSON number, a "0x" hex or decimal string, or a boolean.</summary>
        public static ulong Number(JToken token)
        {
            switch (token.Type)
            {
                case JTokenType.Boolean:
                    return (bool)token ? 1UL : 0UL;
                case JTokenType.String:
                    string text = ((string)token).Trim();
                    return text.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
                        ? Convert.ToUInt64(text.Substring(2), 16)
                        : unchecked((ulong)long.Parse(text, CultureInfo.InvariantCulture));
                default:
                    decimal number = token.ToObject<decimal>();
                    return number < 0 ? unchecked((ulong)(long)number) : (ulong)number;
            }
        }

        private void Advance(CommonDefinitions.PerCoreFeature feature, Func<int, ulong> cycles)
        {
            if (PerCore.TryGetValue(feature, out ulong[] counters))
            {
                for (int core = 0; core < counters.Length; core++)
                {
                    counters[core] += cycles(core);
                }
            }
        }

        private static ulong Number(string text)
        {
            return Number(new JValue(text));
        }

        private static IEnumerable<ulong> Values(JToken token)
        {
            return token is JArray array ? array.Select(Number) : new[] { Number(token) };
        }

        private static (byte, byte, byte) Key(string text)
        {
            byte[] parts = text.Split(',').Select(p => (byte)Number(p)).ToArray();
            return (parts[0], parts[1], parts[2]);
        }

        private static void FieldOf(JObject field, out ulong address, out int offset, out ulong mask)
        {
            address = Number(field["Msr"]);
            offset = (int?)field["Offset"] ?? 0;
            int length = (int?)field["Length"] ?? 64;
            mask = length >= 64 ? ulong.MaxValue : (1UL << length) - 1;
        }

        /// <summary>
        /// Builds the IPF per-core node: each core's leaves are the common leaves with the core's own registers over them.
        /// </summary>
        private static JArray BuildCores(JToken cpu)
        {
            var cores = new JArray();
            foreach (JToken core in cpu["Cores"])
            {
                var leaves = (JObject)cpu["Cpuid"].DeepClone();
                foreach (JProperty leaf in ((JObject)core["Cpuid"]).Properties())
                {
                    var registers = (JObject)(leaves[leaf.Name] ??= new JObject { ["eax"] = "0x0", ["ebx"] = "0x0", ["ecx"] = "0x0", ["edx"] = "0x0" });
                    registers.Merge(leaf.Value);
                }

                cores.Add(new JObject { ["Type"] = core["Type"], ["EAX-ECX"] = leaves });
            }

            return cores;
        }

        private static JObject ReadTree(string path)
        {
            JObject root = JObject.Parse(File.ReadAllText(path));
            if (root["Base"] is JValue basePath)
            {
                JObject baseRoot = ReadTree(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path)), (string)basePath));
                baseRoot.Merge(root, new JsonMergeSettings { MergeArrayHandling = MergeArrayHandling.Replace });
                return baseRoot;
            }

            return root;
        }
    }

    /// <summary>
    /// The platform watchdog timer.
    /// </summary>
    public class WatchdogState
    {
        public bool Enabled { get; set; }

        /// <summary>Gets or sets a value indicating whether the last boot came from the watchdog expiring.</summary>
        public bool Failed { get; set; }

        public bool Running { get; set; }

        public bool PostSupport { get; set; }

        public TimeSpan MinimumTimeout { get; set; }

        public TimeSpan MaximumTimeout { get; set; }

        public TimeSpan Resolution { get; set; }

        /// <summary>Gets or sets the timeout the timer was last started with.</summary>
        public TimeSpan Timeout { get; set; }

        /// <summary>Gets or sets the timeout armed for the next boot (zero: none).</summary>
        public TimeSpan BootTimeout { get; set; }

        public int Pings { get; set; }
    }

    /// <summary>
    /// The BIOS tuning interface: its controls with their stored values, and the settings of its XMP profiles.
    /// </summary>
    public class BiosState
    {
        /// <summary>Gets or sets the value the BIOS takes on the SMI command port.</summary>
        public uint SmiCommand { get; set; }

        public uint SmiPhysicalAddress { get; set; }

        public List<BiosControl> Controls { get; set; } = new List<BiosControl>();

        /// <summary>Gets or sets the settings of XMP profiles 1 and 2, by profile.</summary>
        public Dictionary<uint, List<XmpDisplayValue>> Xmp { get; set; } = new Dictionary<uint, List<XmpDisplayValue>>();
    }

    /// <summary>
    /// A BIOS control: its description, its stored value and, for a discrete control, its values.
    /// </summary>
    public class BiosControl : AcpiControlInfo
    {
        public uint Value { get; set; }

        public List<AcpiDiscreteValue> DiscreteValues { get; set; }
    }

    /// <summary>
    /// A memory module and its SPD contents.
    /// </summary>
    public class DimmState
    {
        public int Index { get; set; }

        public DRAMType DRAMType { get; set; }

        /// <summary>Gets or sets the XMP version (0x30 for XMP 3.0; 0 without XMP).</summary>
        public int XMPRevision { get; set; }

        public List<XmpProfileState> Profiles { get; set; } = new List<XmpProfileState>();
    }

    /// <summary>
    /// An XMP profile: frequency in MT/s (2,000,000 / tCK in ps), voltages in volts, timings in clocks.
    /// </summary>
    public class XmpProfileState
    {
        public uint Index { get; set; }

        public string Name { get; set; }

        public Dictionary<ControlIdHelper.XmpControls, decimal> Values { get; set; } = new Dictionary<ControlIdHelper.XmpControls, decimal>();
    }

    /// <summary>
    /// The service's registry settings; an absent one has its default.
    /// </summary>
    public class RegistrySettings
    {
        public bool? DisableWatchdogTimer { get; set; }

        public int? WatchdogRebootTimeout { get; set; }

        public int? WatchdogRuntimeTimeout { get; set; }
    }
}

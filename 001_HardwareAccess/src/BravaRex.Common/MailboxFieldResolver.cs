namespace BravaRex.Common
{
    using System.Collections.Generic;
    using BravaRex.Common.DataFormats;
    using BravaRex.HardwareAccess;
    using BravaRex.HardwareServices.Contracts;
    using IntelOverclockingSDK.Common;

    /// <summary>
    /// The table of overclocking mailbox fields. A field is bits [Offset, Offset + Length) of the 32-bit
    /// data word that the read command returns for (param1, param2); a write sends the whole word back
    /// with the write command. Per-core fields use the word of the core the command runs on.
    /// </summary>
    /// <remarks>
    /// Commands (read / write):
    /// 0x01 / -    capabilities, param1 = domain: [7:0] maximum ratio, bit 8 ratio, bit 9 voltage
    ///             override, bit 10 voltage offset supported.
    /// 0x02 / -    fused maximum ratios: param2 = 0, param1 = n: P-cores 4n..4n+3, one byte each;
    ///             param2 = 1: [7:0] of the core the command runs on.
    /// 0x03 / -    SAGV point param1: [15:0] QCLK ratio, [17:16] gear (0: gear 2, 1: gear 4).
    /// 0x04 / -    VR addresses, four bits each: [3:0] IA, [7:4] graphics, [11:8] ring,
    ///             [15:12] system agent, [19:16] E-cores, [23:20] platform.
    /// 0x07 / -    fused P0, param1 = domain: [7:0] ratio.
    /// 0x10 / 0x11 V/F override, param1 = domain, param2 = 0 or V/F point 1..15: [7:0] ratio
    ///             (graphics: 50 MHz steps), [19:8] voltage target in 1/1024 V (0: none), bit 20 mode
    ///             (1: override), [31:21] voltage offset, signed, in 1/1024 V. While the per-core mode
    ///             is on, the command applies to the core it runs on.
    /// 0x12 / 0x13 SVID, param1 = domain: bit 31 SVID disabled.
    /// 0x14 / 0x15 global: bit 0 per-core V/F mode, bit 1 core Vmax stress.
    /// 0x16 / 0x17 IccMax, param1 = VR address: [10:0] in 1/4 A, bit 31 unlimited.
    /// 0x18 / 0x19 turbo: bit 1 ring-to-core ratio offset disabled, bit 2 TVB disabled, bit 4 eTVB disabled.
    /// 0x1A / 0x1B AVX ratio offset: [9:5] AVX2.
    /// 0x1C / 0x1D AVX guardband: [7:0] AVX2 voltage scale factor, [26:16] AVX IccMax in 1/4 A.
    /// 0x1E / 0x1F granular ratio of the core the command runs on: [3:0] bins below the ratio,
    ///             [11:8] bins per ratio.
    /// 0x22 / 0x23 TVB: param2 = 0, param1 = bucket; param2 = 1, param1 = core module: [7:0] ratio
    ///             offset, [15:8] temperature, [23:16] ratio offset 2, [31:24] temperature 2.
    /// 0x24 / 0x25 TDC, param1 = VR address: [10:0] in 1/4 A.
    /// 0x26 / 0x27 PSys: [7:0] critical limit, [15:8] offset.
    /// 0x28 / 0x29 BCLK setting, param1 = clock (0: CPU core, 1: SoC): [19:0] in kHz.
    /// 0x2A / -    running reference clock, param1 = clock, param2 = source (0: internal, 1: external):
    ///             [19:0] in kHz, 0 while that source does not drive the clock.
    /// 0x2C / -    undervolt protection floors, same parameters as 0x10: [19:8] voltage target floor,
    ///             [31:21] offset floor.
    /// 0x2D / -    voltage target maximum + 1, param1 = domain: [12:0] in 1/1024 V (0: 2.0 V).
    /// Domains are the <see cref="MailboxDomain"/> values, 13 being the uncore fabric (NGU).
    /// </remarks>
    public class MailboxFieldResolver
    {
        /// <summary>
        /// Each paired write command is its read command + 1. A write command of 0 marks a
        /// read-only field.
        /// </summary>
        private const uint Capabilities = 0x01;
        private const uint FusedRatios = 0x02;
        private const uint SagvPoint = 0x03;
        private const uint VrTopology = 0x04;
        private const uint FusedP0 = 0x07;
        private const uint ReadVfOverride = 0x10;
        private const uint WriteVfOverride = 0x11;
        private const uint ReadSvid = 0x12;
        private const uint WriteSvid = 0x13;
        private const uint ReadGlobal = 0x14;
        private const uint WriteGlobal = 0x15;
        private const uint ReadIccMax = 0x16;
        private const uint WriteIccMax = 0x17;
        private const uint ReadTurbo = 0x18;
        private const uint WriteTurbo = 0x19;
        private const uint ReadAvxRatio = 0x1A;
        private const uint WriteAvxRatio = 0x1B;
        private const uint ReadAvxGuardband = 0x1C;
        private const uint WriteAvxGuardband = 0x1D;
        private const uint ReadGranularRatio = 0x1E;
        private const uint WriteGranularRatio = 0x1F;
        private const uint ReadTvb = 0x22;
        private const uint WriteTvb = 0x23;
        private const uint ReadTdc = 0x24;
        private const uint WriteTdc = 0x25;
        private const uint ReadPsys = 0x26;
        private const uint WritePsys = 0x27;
        private const uint ReadBclk = 0x28;
        private const uint WriteBclk = 0x29;
        private const uint ReadReferenceClock = 0x2A;
        private const uint ReadVoltageFloors = 0x2C;
        private const uint ReadVoltageMaximum = 0x2D;

        private const uint Core = (uint)MailboxDomain.Core;
        private const uint Gt = (uint)MailboxDomain.GT;
        private const uint Ring = (uint)MailboxDomain.Ring;
        private const uint SystemAgent = (uint)MailboxDomain.SystemAgent;
        private const uint IOAnalog = (uint)MailboxDomain.IOAnalog;
        private const uint IOLogic = (uint)MailboxDomain.IOLogic;
        private const uint Memory = (uint)MailboxDomain.Memory;
        private const uint Syscomp = (uint)MailboxDomain.Syscomp;
        /// <summary>
        /// Number of the fabric (NGU) domain, given as a literal rather than taken from
        /// MailboxDomain.
        /// </summary>
        private const uint Ngu = 13;

        // VR addresses the IccMax fields use until the VR topology says otherwise.
        private const uint IaVr = 0;
        private const uint GtVr = 1;
        private const uint RingVr = 2;
        private const uint SaVr = 3;
        private const uint PlatformVr = 4;

        /// <summary>
        /// Clock select, passed in param1 of the BCLK and reference clock commands.
        /// </summary>
        private const uint CpuClock = 0;
        private const uint SocClock = 1;
        /// <summary>
        /// Source select, passed in param2 of the reference clock command.
        /// </summary>
        private const uint InternalSource = 0;
        private const uint ExternalSource = 1;

        /// <summary>
        /// Every field is tagged with this family alone, whatever family the constructor is given.
        /// </summary>
        private static readonly ProcessorFamily[] ArrowLake = { ProcessorFamily.Nova };

        private static readonly DataFormat Integer4 = new UnsignedFormat(4, 1m);
        private static readonly DataFormat Integer5 = new UnsignedFormat(5, 1m);
        private static readonly DataFormat Integer8 = new UnsignedFormat(8, 1m);
        private static readonly DataFormat Integer16 = new UnsignedFormat(16, 1m);
        private static readonly DataFormat Bit = new UnsignedFormat(1, 1m);
        private static readonly DataFormat Gear = new UnsignedFormat(2, 1m);
        /// <summary>
        /// Same width and unit as Integer8, so the two read alike.
        /// </summary>
        private static readonly DataFormat Ratio = new UnsignedFormat(8, 1m);

        // Graphics ratios count 50 MHz steps; the value is in 100 MHz bins.
        private static readonly DataFormat GraphicsRatio = new UnsignedFormat(8, 0.5m);
        /// <summary>
        /// Example: raw 1228 reads as about 1.199 V. 12 bits reach 4095/1024 ≈ 4.0 V.
        /// </summary>
        private static readonly DataFormat VoltageTarget = new UnsignedFormat(12, 1m / 1024m);
        /// <summary>
        /// 13 bits of 1/1024 V for the maximum + 1. Raw 0 stands for 2.0 V, but BytesToValue
        /// reports it as 0, so callers must map it.
        /// </summary>
        private static readonly DataFormat TargetMaximum = new UnsignedFormat(13, 1m / 1024m);
        /// <summary>
        /// Unit 1000/1024 yields mV. Example: raw -50 reads as about -48.8 mV, and the range is
        /// -1000 to about +999 mV.
        /// </summary>
        private static readonly DataFormat VoltageOffset = new SignedFormat(11, 1000m / 1024m);
        /// <summary>
        /// Steps of 1/4 A. Example: raw 800 is 200 A. 11 bits reach 511.75 A.
        /// </summary>
        private static readonly DataFormat Current = new UnsignedFormat(11, 0.25m);
        /// <summary>
        /// kHz shown in MHz. Example: raw 100000 reads as 100 MHz. 20 bits reach 1048.575 MHz.
        /// </summary>
        private static readonly DataFormat Bclk = new UnsignedFormat(20, 0.001m);

        /// <summary>
        /// Only the constructor adds entries, so the table is fixed once built.
        /// </summary>
        private readonly List<MailboxFieldInfo> fields = new List<MailboxFieldInfo>();

        /// <summary>
        /// Initializes a new instance of the <see cref="MailboxFieldResolver"/> class. The table is the same
        /// for every processor; each field tells the families it exists on.
        /// </summary>
        /// <param name="family">The processor family.</param>
        /// <param name="constants">The processor's capabilities.</param>
        /// <param name="cores">The processor's cores.</param>
        /// <param name="version">The version of the mailbox interface.</param>
        public MailboxFieldResolver(ProcessorFamily family, ProcessorInfo.ProcessorInfoEntry constants, IPlatformCores cores, int version)
        {
            // Package-wide V/F overrides: IA 0-3, graphics 4-7, ring 8-11, fabric 200-203; system agent
            // 87 target, 33 mode, 12 offset; IO analog 81 offset.
            AddVfOverride(MailboxFieldId.ProcessorRatioLimit, Core, Ratio);
            AddVfOverride(4, Gt, GraphicsRatio);
            AddVfOverride(8, Ring, Ratio);
            AddVfOverride(200, Ngu, Ratio);
            // The system agent ids are not consecutive and it has no ratio field, so AddVfOverride
            // does not fit.
            Add(87, ReadVfOverride, WriteVfOverride, SystemAgent, 0, 8, 12, VoltageTarget);
            Add(33, ReadVfOverride, WriteVfOverride, SystemAgent, 0, 20, 1, Bit);
            Add(12, ReadVfOverride, WriteVfOverride, SystemAgent, 0, 21, 11, VoltageOffset);
            // IO analog gets only the offset field.
            Add(81, ReadVfOverride, WriteVfOverride, IOAnalog, 0, 21, 11, VoltageOffset);

            for (uint point = 0; point < MailboxFieldId.VfPoints; point++)
            {
                // V/F points go in param2 counting from 1. Param2 = 0 is the domain-wide override
                // above.
                Add(MailboxFieldId.CoreVFPointRatio[point], ReadVfOverride, WriteVfOverride, Core, point + 1, 0, 8, Ratio);
                Add(MailboxFieldId.CoreVFPointVoltageOffset[point], ReadVfOverride, WriteVfOverride, Core, point + 1, 21, 11, VoltageOffset);
                Add(MailboxFieldId.CacheVFPointVoltageOffset[point], ReadVfOverride, WriteVfOverride, Ring, point + 1, 21, 11, VoltageOffset);
                // Floors have write command 0, so they are read-only.
                Add(MailboxFieldId.CoreVFPointVoltageOffsetFloor[point], ReadVoltageFloors, 0, Core, point + 1, 21, 11, VoltageOffset);
                Add(MailboxFieldId.CacheVFPointVoltageOffsetFloor[point], ReadVoltageFloors, 0, Ring, point + 1, 21, 11, VoltageOffset);
            }

            // Per-core fields. The favored-core ratio is the core's own ratio limit.
            for (int core = 0; core < MailboxFieldId.MaxCores; core++)
            {
                // Every core's entries carry the same command and params. The word that comes back
                // belongs to the core the command runs on, so callers must run it on that core.
                Add(MailboxFieldId.ProcessorCoreRatioLimit[core], ReadVfOverride, WriteVfOverride, Core, 0, 0, 8, Ratio);
                // Same bits as the core ratio limit, so a write to one changes both.
                Add(MailboxFieldId.ProcessorFavoredCoreRatio[core], ReadVfOverride, WriteVfOverride, Core, 0, 0, 8, Ratio);
                Add(MailboxFieldId.ProcessorCoreVoltageOverride[core], ReadVfOverride, WriteVfOverride, Core, 0, 8, 12, VoltageTarget);
                Add(MailboxFieldId.ProcessorCoreVoltageMode[core], ReadVfOverride, WriteVfOverride, Core, 0, 20, 1, Bit);
                Add(MailboxFieldId.ProcessorCoreVoltageOffset[core], ReadVfOverride, WriteVfOverride, Core, 0, 21, 11, VoltageOffset);
                Add(MailboxFieldId.ProcessorCoreVoltageOverrideFloor[core], ReadVoltageFloors, 0, Core, 0, 8, 12, VoltageTarget);
                Add(MailboxFieldId.ProcessorCoreVoltageOffsetFloor[core], ReadVoltageFloors, 0, Core, 0, 21, 11, VoltageOffset);
                Add(MailboxFieldId.ProcessorVoltageOverrideMaximum[core], ReadVoltageMaximum, 0, Core, 0, 0, 13, TargetMaximum);
                // Param2 = 1 returns the fused ratio of the core the command runs on, so param1 is
                // 0 for every core.
                Add(MailboxFieldId.ProcessorFavoredCoreFusedRatio[core], FusedRatios, 0, 0, 1, 0, 8, Ratio);
                // Four cores per word, one byte each. Example: core 6 reads param1 = 1, bits
                // [23:16].
                Add(MailboxFieldId.FusedMaxCoreLimit[core], FusedRatios, 0, (uint)core / 4, 0, 8 * (core % 4), 8, Ratio);
                // Only [3:0] has a write command; [11:8] is read-only.
                Add(MailboxFieldId.ProcessorCoreGranularRatioBins[core], ReadGranularRatio, WriteGranularRatio, Core, 0, 0, 4, Integer4);
                Add(MailboxFieldId.ProcessorCoreGranularRatioIndex[core], ReadGranularRatio, 0, Core, 0, 8, 4, Integer4);
            }

            // Capabilities; graphics ratio support is 24, ring 28, fabric 206-209.
            AddCapabilities(MailboxFieldId.ProcessorMaxRatio, null, MailboxFieldId.ProcessorPerCoreVoltageLimit, MailboxFieldId.ProcessorPerCoreThermalLimitTCMax, Core);
            // A null id in AddCapabilities adds no field for that bit.
            AddCapabilities(MailboxFieldId.GtGfxMaxRatio, 24, MailboxFieldId.GtVoltageMode, MailboxFieldId.GtVfBinAdjustOptIn, Gt);
            AddCapabilities(MailboxFieldId.RingMaxRatio, 28, MailboxFieldId.RingPerCoreVoltageLimit, MailboxFieldId.RingPerCoreThermalLimitTCMax, Ring);
            AddCapabilities(MailboxFieldId.SaMaxRatio, null, MailboxFieldId.SaVoltageOverride, MailboxFieldId.SaVoltageOffsetSupported, SystemAgent);
            AddCapabilities(null, null, MailboxFieldId.VsaIclVoltageOffset, MailboxFieldId.VsaIcl1VoltageOffset, IOAnalog);
            AddCapabilities(null, null, MailboxFieldId.D2DVccio1PccVoltageLimitPCU, MailboxFieldId.IOL1VoltageOffset, IOLogic);
            AddCapabilities(null, null, MailboxFieldId.MemoryVddqVoltageOverride, MailboxFieldId.MemoryVddqVccstgOffsetVccstg, Memory);
            AddCapabilities(null, null, null, MailboxFieldId.SyscompVoltageOffsetSupported, Syscomp);
            // Fabric ids are out of order: 209 is the maximum ratio, 206 ratio, 207 override and
            // 208 offset supported.
            AddCapabilities(209, 206, 207, 208, Ngu);

            for (uint point = 0; point < MailboxFieldId.SagvPoints; point++)
            {
                // SAGV points go in param1 counting from 0, unlike V/F points.
                Add(MailboxFieldId.SagvPointRatio[point], SagvPoint, 0, point, 0, 0, 16, Integer16);
                Add(MailboxFieldId.SagvPointGear[point], SagvPoint, 0, point, 0, 16, 2, Gear);
            }

            // VR addresses, under the names the same-VR dependencies use and those the IccMax fields use.
            Add(MailboxFieldId.IaCurrentMax, VrTopology, 0, 0, 0, 0, 4, Integer4);
            // Each VR address is 4 bits of the one topology word, and several ids can read the
            // same bits.
            Add(MailboxFieldId.RingCurrentMax, VrTopology, 0, 0, 0, 4, 4, Integer4);
            Add(MailboxFieldId.CoreCurrentMax, VrTopology, 0, 0, 0, 8, 4, Integer4);
            Add(MailboxFieldId.PchCurrentMax, VrTopology, 0, 0, 0, 12, 4, Integer4);
            Add(MailboxFieldId.AtomCurrentMax, VrTopology, 0, 0, 0, 16, 4, Integer4);
            Add(Constants.IccMaxMailBoxAddress.CPU_Addr, VrTopology, 0, 0, 0, 0, 4, Integer4);
            Add(Constants.IccMaxMailBoxAddress.GfxAddr, VrTopology, 0, 0, 0, 4, 4, Integer4);
            Add(Constants.IccMaxMailBoxAddress.RingAddr, VrTopology, 0, 0, 0, 8, 4, Integer4);
            Add(Constants.IccMaxMailBoxAddress.SaAddr, VrTopology, 0, 0, 0, 12, 4, Integer4);
            Add(Constants.IccMaxMailBoxAddress.PlatformAddr, VrTopology, 0, 0, 0, 20, 4, Integer4);

            // Fused graphics P0 ratio.
            Add(212, FusedP0, 0, Gt, 0, 0, 8, GraphicsRatio);

            // Bit 31 set means SVID is disabled for that domain.
            Add(MailboxFieldId.ProcessorIccMaxControl, ReadSvid, WriteSvid, Core, 0, 31, 1, Bit);
            Add(MailboxFieldId.GtIccMaxControl, ReadSvid, WriteSvid, Gt, 0, 31, 1, Bit);
            Add(MailboxFieldId.RingIccMaxControl, ReadSvid, WriteSvid, Ring, 0, 31, 1, Bit);
            Add(MailboxFieldId.SystemAgentIccMaxControl, ReadSvid, WriteSvid, SystemAgent, 0, 31, 1, Bit);
            Add(MailboxFieldId.IccMaxIAControlsDisable, ReadSvid, WriteSvid, IOAnalog, 0, 31, 1, Bit);

            // While this bit is on, V/F override commands apply to the core they run on.
            Add(MailboxFieldId.MailboxPerCoreMode, ReadGlobal, WriteGlobal, 0, 0, 0, 1, Bit);
            Add(MailboxFieldId.VmaxStress, ReadGlobal, WriteGlobal, 0, 0, 1, 1, Bit);

            // IccMax and its "unlimited" bit: IA 67/443, system agent 64/444, graphics 65/445,
            // platform 66/446, ring 68/447.
            AddIccMax(MailboxFieldId.ProcessorCoreMaxCurrent, Constants.IccMaxController.CPU_IccMaxGT, IaVr);
            // IccMax param1 is a VR address. These fixed IaVr to PlatformVr values are used, not
            // the ones read through the topology fields.
            AddIccMax(Constants.IccMaxController.SA_IccMax, Constants.IccMaxController.SA_IccMaxGT, SaVr);
            AddIccMax(MailboxFieldId.GraphicsMaxCurrent, Constants.IccMaxController.Gfx_IccMaxGT, GtVr);
            AddIccMax(Constants.IccMaxController.PlatformIccMax, Constants.IccMaxController.PlatformIccMaxGT, PlatformVr);
            AddIccMax(MailboxFieldId.RingMaxCurrent, Constants.IccMaxController.Ring_IccMaxGT, RingVr);


            // 13: ring-to-core ratio offset disabled.
            Add(13, ReadTurbo, WriteTurbo, 0, 0, 1, 1, Bit);
            // Bits 1, 2 and 4 of the turbo word are separate fields, but a write sends the whole
            // word back.
            Add(MailboxFieldId.TvbConfigTdpLevels, ReadTurbo, WriteTurbo, 0, 0, 2, 1, Bit);
            Add(MailboxFieldId.DisableETVB, ReadTurbo, WriteTurbo, 0, 0, 4, 1, Bit);

            // Bits [9:5] hold the AVX2 ratio offset, 0 to 31.
            Add(MailboxFieldId.RatioOffsetAbove256, ReadAvxRatio, WriteAvxRatio, 0, 0, 5, 5, Integer5);
            Add(MailboxFieldId.ScaleFactorAbove256, ReadAvxGuardband, WriteAvxGuardband, 0, 0, 0, 8, Integer8);
            Add(MailboxFieldId.AVXIccMax, ReadAvxGuardband, WriteAvxGuardband, 0, 0, 16, 11, Current);

            for (uint bucket = 0; bucket < MailboxFieldId.TurboBuckets; bucket++)
            {
                // Buckets use param2 = 0, with the bucket in param1.
                AddTvb(MailboxFieldId.TVBRatioOffset[bucket], MailboxFieldId.TVBTemperature[bucket],
                    MailboxFieldId.TVBRatioOffset2[bucket], MailboxFieldId.TVBTemperature2[bucket], bucket, 0);
            }

            for (uint tile = 0; tile < MailboxFieldId.MaxTiles; tile++)
            {
                // Core modules use param2 = 1, with the module index in param1.
                AddTvb(MailboxFieldId.PerCCPTVBRatioOffset[tile], MailboxFieldId.PerCCPTVBTemperature[tile],
                    MailboxFieldId.PerCCPTVBRatioOffset2[tile], MailboxFieldId.PerCCPTVBTemperature2[tile], tile, 1);
            }

            // TDC takes the IA VR address in param1, as IccMax does.
            Add(MailboxFieldId.CoreSlowSVIDTDC, ReadTdc, WriteTdc, IaVr, 0, 0, 11, Current);

            // Both PSys fields share one word, so writing one sends the other's bits back as well.
            Add(FefiMailbox.SetPcriticalLimit, ReadPsys, WritePsys, 0, 0, 0, 8, Integer8);
            Add(FefiMailbox.SetPsysOffset, ReadPsys, WritePsys, 0, 0, 8, 8, Integer8);

            // BCLK: CPU 442, SoC 450; running reference clocks CPU 448/449, SoC 77/96 (internal/external).
            Add(442, ReadBclk, WriteBclk, CpuClock, 0, 0, 20, Bclk);
            Add(450, ReadBclk, WriteBclk, SocClock, 0, 0, 20, Bclk);
            // Reads 0 while that source does not drive the clock.
            Add(448, ReadReferenceClock, 0, CpuClock, InternalSource, 0, 20, Bclk);
            Add(449, ReadReferenceClock, 0, CpuClock, ExternalSource, 0, 20, Bclk);
            Add(77, ReadReferenceClock, 0, SocClock, InternalSource, 0, 20, Bclk);
            Add(96, ReadReferenceClock, 0, SocClock, ExternalSource, 0, 20, Bclk);

            // Undervolt protection floors (target, offset) and voltage target maxima.
            AddVoltageLimits(187, 188, SystemAgent);
            AddVoltageLimits(189, 190, Gt);
            AddVoltageLimits(194, 195, Ring);
            AddVoltageLimits(204, 205, Ngu);
            // Raw 0 stands for 2.0 V here too.
            Add(32006, ReadVoltageMaximum, 0, Gt, 0, 0, 13, TargetMaximum);
            Add(32007, ReadVoltageMaximum, 0, Ring, 0, 0, 13, TargetMaximum);
            Add(32008, ReadVoltageMaximum, 0, Ngu, 0, 0, 13, TargetMaximum);
        }

        public IEnumerable<MailboxFieldInfo> Fields => fields;

        /// <summary>
        /// Adds the ratio, voltage target, mode and offset of a domain as four consecutive ids.
        /// </summary>
        private void AddVfOverride(uint firstId, uint domain, DataFormat ratio)
        {
            // Example: firstId 4 gives graphics ratio 4, target 5, mode 6 and offset 7.
            Add(firstId, ReadVfOverride, WriteVfOverride, domain, 0, 0, 8, ratio);
            Add(firstId + 1, ReadVfOverride, WriteVfOverride, domain, 0, 8, 12, VoltageTarget);
            Add(firstId + 2, ReadVfOverride, WriteVfOverride, domain, 0, 20, 1, Bit);
            Add(firstId + 3, ReadVfOverride, WriteVfOverride, domain, 0, 21, 11, VoltageOffset);
        }

        /// <summary>
        /// Each id names one part of the capability word: [7:0] maximum ratio, then bits 8, 9 and
        /// 10. A null id adds no field.
        /// </summary>
        private void AddCapabilities(uint? maxRatio, uint? ratioSupported, uint? overrideSupported, uint? offsetSupported, uint domain)
        {
            if (maxRatio.HasValue)
            {
                Add(maxRatio.Value, Capabilities, 0, domain, 0, 0, 8, Ratio);
            }

            if (ratioSupported.HasValue)
            {
                Add(ratioSupported.Value, Capabilities, 0, domain, 0, 8, 1, Bit);
            }

            if (overrideSupported.HasValue)
            {
                Add(overrideSupported.Value, Capabilities, 0, domain, 0, 9, 1, Bit);
            }

            if (offsetSupported.HasValue)
            {
                Add(offsetSupported.Value, Capabilities, 0, domain, 0, 10, 1, Bit);
            }
        }

        private void AddIccMax(uint id, uint unlimitedId, uint vrAddress)
        {
            // The current and its unlimited bit share a word, so writing either one writes both.
            Add(id, ReadIccMax, WriteIccMax, vrAddress, 0, 0, 11, Current);
            Add(unlimitedId, ReadIccMax, WriteIccMax, vrAddress, 0, 31, 1, Bit);
        }

        private void AddTvb(uint ratioOffset, uint temperature, uint ratioOffset2, uint temperature2, uint param1, uint param2)
        {
            // All four TVB fields share one word, one byte each.
            Add(ratioOffset, ReadTvb, WriteTvb, param1, param2, 0, 8, Integer8);
            Add(temperature, ReadTvb, WriteTvb, param1, param2, 8, 8, Integer8);
            Add(ratioOffset2, ReadTvb, WriteTvb, param1, param2, 16, 8, Integer8);
            Add(temperature2, ReadTvb, WriteTvb, param1, param2, 24, 8, Integer8);
        }

        private void AddVoltageLimits(uint targetFloor, uint offsetFloor, uint domain)
        {
            Add(targetFloor, ReadVoltageFloors, 0, domain, 0, 8, 12, VoltageTarget);
            Add(offsetFloor, ReadVoltageFloors, 0, domain, 0, 21, 11, VoltageOffset);
        }

        /// <summary>
        /// A writeCommand of 0 marks a read-only field. Offset + length must stay within the 32-bit
        /// word.
        /// </summary>
        private void Add(uint id, uint readCommand, uint writeCommand, uint param1, uint param2, int offset, int length, DataFormat format)
        {
            fields.Add(new MailboxFieldInfo
            {
                Id = id,
                ReadCommand = readCommand,
                WriteCommand = writeCommand,
                Param1 = param1,
                Param2 = param2,
                Offset = offset,
                Length = length,
                DataFormat = format,
                Families = ArrowLake,
            });
        }
    }
}

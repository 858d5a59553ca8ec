/*
 * Maps the service's control ids to and from their parts and to readable names. Per-item lists are
 * built once by List, which packs a group number and an index under the 0x80000000 bit. XMP and
 * real-time memory ids are packed and unpacked by shift-and-mask pairs that must stay inverses of
 * each other. The predicates classify an id either by masking it against a block or by searching
 * the lists. Names is built by reflection after every list exists and backs ControlIdToString; ids
 * without a table entry fall back to decoding as XMP or memory-point ids.
 */
namespace BravaRex.Common
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Reflection;

    /// <summary>
    /// Control ids that are computed rather than named one by one, and what can be told from an id.
    /// </summary>
    /// <remarks>
    /// Id layout:
    /// <list type="bullet">
    /// <item>below 0x10000: single controls (see <see cref="TuningIds"/>, <see cref="XtuControlIds"/>, <see cref="TuningControlDataContainers"/>);</item>
    /// <item>0x800GGGII: entry II of list GG (per core, per active-core count, per V/F point, per memory point);</item>
    /// <item>0x90SSPPCC: XMP setting CC of profile PP on memory slot SS;</item>
    /// <item>0x9100PPCC: real-time memory timing CC of memory (SAGV) point PP;</item>
    /// <item>0xD0000005, 0xD0000006: the package P-core and E-core ratio;</item>
    /// <item>0xE00000xx: broadcast to every device: 0xE0000002 begins a batch of writes, 0xE0000004 (and 0xE0000003) commits it.</item>
    /// </list>
    /// </remarks>
    public static class ControlIdHelper
    {
        public const uint ENABLE_TDP_CONTROLID = 160;
        public const uint ENABLE_EIST_CONTROLID = 161;
        public const uint ENABLE_EET_CONTROLID = 162;
        public const uint EIST_BOUNDARY_RATIO_CONTROLID = 163;
        public const uint LOCK_OCKMAILBOX_CONTROLID = 164;

        /// <summary>
        /// ProcessorCoreRatio and EfficientCoreRatio are the single ids the turbo-ratio predicates
        /// test besides the lists. The block constants are compared after masking: for example,
        /// 0xE0000004 &amp; 0xFFFFFF00 equals BroadcastBlock.
        /// </summary>
        private const uint ProcessorCoreRatio = 0xD0000005;
        private const uint EfficientCoreRatio = 0xD0000006;
        private const uint BroadcastBlock = 0xE0000000;
        private const uint XmpBlock = 0x90000000;
        private const uint RealTimeMemoryBlock = 0x91000000;
        /// <summary>
        /// These are the list lengths: every per-core list has 32 ids, each TVB bucket list 8, each
        /// V/F list 15 and the memory-point list 4. MaxXmpSlots and MaxXmpProfiles bound only
        /// GetXmpControls.
        /// </summary>
        private const int MaxCores = 32;
        private const int MaxTurboBuckets = 8;
        private const int VFPoints = 15;
        private const int MemoryPoints = 4;
        private const uint MaxXmpSlots = 8;
        private const uint MaxXmpProfiles = 5;

        /// <summary>Turbo ratio limit of the P-cores, by number of active cores minus one.</summary>
        public static readonly IReadOnlyList<uint> CoreMaxTurboRatio = List(0x01, MaxCores);

        /// <summary>Turbo ratio limit of the E-cores, by turbo bucket minus one.</summary>
        public static readonly IReadOnlyList<uint> EfficientCoreMaxTurboRatio = List(0x02, MaxCores);

        // Per core, indexed by the core's index within its architecture.
        public static readonly IReadOnlyList<uint> ProcessorCoreRatioLimit = List(0x10, MaxCores);
        /// <summary>
        /// As an example of List's packing, ProcessorCoreVoltageOverride[3] is 0x80000000 | (0x11
        /// &lt;&lt; 8) | 3 = 0x80001103. Group numbers must stay distinct across fields, or two
        /// lists would share ids and only one name would survive in BuildNames.
        /// </summary>
        public static readonly IReadOnlyList<uint> ProcessorCoreVoltageOverride = List(0x11, MaxCores);
        public static readonly IReadOnlyList<uint> ProcessorCoreVoltageOffset = List(0x12, MaxCores);
        public static readonly IReadOnlyList<uint> ProcessorCoreVoltageMode = List(0x13, MaxCores);
        public static readonly IReadOnlyList<uint> EfficientCoreRatioLimits = List(0x18, MaxCores);
        public static readonly IReadOnlyList<uint> EfficientCoreVoltageOverrides = List(0x19, MaxCores);
        public static readonly IReadOnlyList<uint> EfficientCoreVoltageOffsets = List(0x1A, MaxCores);
        public static readonly IReadOnlyList<uint> EfficientCoreVoltageModes = List(0x1B, MaxCores);
        public static readonly IReadOnlyList<uint> ProcessorCoreParking = List(0x20, MaxCores);
        public static readonly IReadOnlyList<uint> ProcessorECoreParking = List(0x21, MaxCores);

        // Thermal Velocity Boost, per turbo bucket.
        public static readonly IReadOnlyList<uint> TVBRatioOffset = List(0x30, MaxTurboBuckets);
        public static readonly IReadOnlyList<uint> TVBRatioOffset2 = List(0x31, MaxTurboBuckets);
        public static readonly IReadOnlyList<uint> TVBTemperature = List(0x32, MaxTurboBuckets);
        public static readonly IReadOnlyList<uint> TVBTemperature2 = List(0x33, MaxTurboBuckets);

        // Thermal Velocity Boost, per P-core and per E-core.
        public static readonly IReadOnlyList<uint> ProcessorCoreTVBRatioOffset = List(0x34, MaxCores);
        public static readonly IReadOnlyList<uint> ProcessorCoreTVBRatioOffset2 = List(0x35, MaxCores);
        public static readonly IReadOnlyList<uint> ProcessorCoreTVBTemperature = List(0x36, MaxCores);
        public static readonly IReadOnlyList<uint> ProcessorCoreTVBTemperature2 = List(0x37, MaxCores);
        public static readonly IReadOnlyList<uint> ProcessorECoreTVBRatioOffset = List(0x38, MaxCores);
        public static readonly IReadOnlyList<uint> ProcessorECoreTVBRatioOffset2 = List(0x39, MaxCores);
        public static readonly IReadOnlyList<uint> ProcessorECoreTVBTemperature = List(0x3A, MaxCores);
        public static readonly IReadOnlyList<uint> ProcessorECoreTVBTemperature2 = List(0x3B, MaxCores);

        // Per point of the voltage/frequency curve.
        public static readonly IReadOnlyList<uint> CoreVFPointRatio = List(0x40, VFPoints);
        public static readonly IReadOnlyList<uint> CoreVFPointVoltageOffset = List(0x41, VFPoints);
        public static readonly IReadOnlyList<uint> CacheVFPointVoltageOffset = List(0x42, VFPoints);

        /// <summary>Frequency of memory (SAGV) points 1 to 4, by point minus one.</summary>
        public static readonly IReadOnlyList<uint> MemoryPointFrequencies = List(0x50, MemoryPoints);

        /// <summary>
        /// This is declared after every list because static initializers run in text order.
        /// BuildNames reads the lists by reflection, and if it were moved above them it would find
        /// them still null.
        /// </summary>
        private static readonly Dictionary<uint, string> Names = BuildNames();

        /// <summary>XMP settings.</summary>
        public enum XmpControls
        {
            /// <summary>
            /// Members take their values by position, CoreFrequency 0 through tCKE 24, and the
            /// value is the low byte of an XMP id. IsXmpControl depends on this count and
            /// FrequencyDependentXMPControls depends on this order, so reordering or inserting
            /// members changes both the ids and that split.
            /// </summary>
            CoreFrequency,
            CoreVoltage,
            SocVoltage,
            Vddq,
            Vpp,
            tCL,
            tRCD,
            tRP,
            tRAS,
            tWR,
            tRFC,
            tRFC1,
            tRFC2,
            tRFC4,
            tRRD,
            tRRD_L,
            tRRD_S,
            tRTP,
            tFAW,
            tWTR,
            tCCD_L,
            tCCD_S,
            tRDRD_sg,
            tWRWR_sg,
            tCKE,
        }

        /// <summary>Memory timings that can be changed at run time, per memory point.</summary>
        public enum RealTimeMemoryControls
        {
            /// <summary>
            /// Values are positional here too, TCL 0 through tWr2rc 36. Each value is the low byte
            /// of the 0x9100PPCC id and also the last part of
            /// MailboxFieldId.GetRTMemoryPointControl's field number.
            /// </summary>
            TCL,
            TFAW,
            TWL,
            Tras,
            Tras_1x,
            Trc,
            tCcdlr,
            tCcdlw,
            tCcdr2r,
            tCcdr2w,
            tCcdsgc,
            tCcdsggr,
            tCcdsgrr,
            tCcdsgrrd,
            tCcdslR,
            tCcdslRr,
            tCcdslW,
            tCcdslWr,
            tCcdslcL,
            tCcdslcS,
            tCksrd,
            tDllLocktime,
            tMrd_1x,
            tRcd,
            tRd2wc,
            tRp,
            tRpre,
            tRrdlr,
            tRrdr,
            tRrdscW,
            tRrdsch,
            tRrdscl,
            tRrdsg,
            tRtp,
            tWpre,
            tWprel,
            tWr2rc,
        }

        /// <summary>XMP timings, counted in clocks, that must be checked again when the frequency changes.</summary>
        public static IEnumerable<XmpControls> FrequencyDependentXMPControls
        {
            // Keeps the members after Vpp, so the five voltage and frequency settings drop out and
            // the 20 timings from tCL to tCKE remain. Enum.GetValues is read again on each get.
            get { return Enum.GetValues(typeof(XmpControls)).Cast<XmpControls>().Where(c => c > XmpControls.Vpp); }
        }

        /// <summary>
        /// Ids below 0x10000 print in decimal and others as eight hex digits, with the name
        /// appended when Name finds one. For example, 160 gives "160 (TurboEnable)", 0x80001103
        /// gives "0x80001103 (ProcessorCoreVoltageOverride[3])", and an id without a name gives
        /// just its number.
        /// </summary>
        public static string ControlIdToString(this uint controlId)
        {
            string id = controlId < 0x10000
                ? controlId.ToString(CultureInfo.InvariantCulture)
                : "0x" + controlId.ToString("X8", CultureInfo.InvariantCulture);
            string name = Name(controlId);
            return name == null ? id : id + " (" + name + ")";
        }

        /// <summary>
        /// True for the P-core turbo ratio limits and the package P-core ratio.
        /// </summary>
        public static bool IsTurboRatioControl(this uint controlId)
        {
            // The list test is a linear scan over 32 ids.
            return controlId == ProcessorCoreRatio || CoreMaxTurboRatio.Contains(controlId);
        }

        /// <summary>
        /// True for the E-core turbo ratio limits and the package E-core ratio.
        /// </summary>
        public static bool IsEfficientCoreTurboRatioControl(uint controlId)
        {
            // For example, 0x80000205 (the sixth E-core bucket, index 5) and 0xD0000006 both
            // return true.
            return controlId == EfficientCoreRatio || EfficientCoreMaxTurboRatio.Contains(controlId);
        }

        /// <summary>
        /// True for the ids written to every device to begin or commit a batch of writes.
        /// </summary>
        public static bool IsBroadcastControl(uint controlId)
        {
            // Any low byte passes, so besides the three named ids, 0xE0000000 and 0xE00000FF also
            // count; 0xE0000100 does not.
            return (controlId & 0xFFFFFF00) == BroadcastBlock;
        }

        public static bool IsTvbControl(uint controlId)
        {
            // Builds the twelve-list array on each call and scans up to 288 ids: four 8-entry
            // bucket lists and eight 32-entry per-core lists.
            return new[]
            {
                TVBRatioOffset, TVBRatioOffset2, TVBTemperature, TVBTemperature2,
                ProcessorCoreTVBRatioOffset, ProcessorCoreTVBRatioOffset2, ProcessorCoreTVBTemperature, ProcessorCoreTVBTemperature2,
                ProcessorECoreTVBRatioOffset, ProcessorECoreTVBRatioOffset2, ProcessorECoreTVBTemperature, ProcessorECoreTVBTemperature2,
            }.Any(list => list.Contains(controlId));
        }

        public static bool IsXmpControl(uint controlId)
        {
            // Requires the 0x90 top byte and a low byte below the 25 XmpControls values. The slot
            // and profile bytes are not checked, so 0x90FF0018 passes while 0x90000019 does not.
            return (controlId & 0xFF000000) == XmpBlock && (controlId & 0xFF) < Enum.GetValues(typeof(XmpControls)).Length;
        }

        public static uint GetXmpControlId(XmpControls control, uint slot, uint profile)
        {
            // For example, tCL (5) with slot 1 and profile 2 gives 0x90000000 | 0x10000 | 0x200 |
            // 5 = 0x90010205. Slot and profile must each fit in one byte, because the readers
            // below take back only one byte each.
            return XmpBlock | (slot << 16) | (profile << 8) | (uint)control;
        }

        /// <summary>
        /// The three readers undo GetXmpControlId byte by byte: 0x90010205 gives slot 1, profile 2
        /// and control tCL. They do not check the block, so any id yields values.
        /// </summary>
        public static uint GetSlotFromXmpControlId(uint controlId)
        {
            return (controlId >> 16) & 0xFF;
        }

        public static uint GetProfileFromXmpControlId(uint controlId)
        {
            return (controlId >> 8) & 0xFF;
        }

        /// <summary>
        /// The cast does not validate, so a low byte of 25 or more yields an XmpControls value with
        /// no named member.
        /// </summary>
        public static XmpControls GetControlFromXmpControlId(uint controlId)
        {
            return (XmpControls)(controlId & 0xFF);
        }

        public static void ParseXmpControlId(uint controlId, out uint slot, out uint profile, out XmpControls control)
        {
            slot = GetSlotFromXmpControlId(controlId);
            profile = GetProfileFromXmpControlId(controlId);
            control = GetControlFromXmpControlId(controlId);
        }

        /// <summary>
        /// Every XMP control id: each setting of profiles 1 to 5 on memory slots 0 to 7.
        /// </summary>
        public static IEnumerable<uint> GetXmpControls()
        {
            // Yields 8 slots × 5 profiles × 25 settings = 1000 ids, with slot as the outermost
            // loop. Profile 0 is never produced, because profiles count from 1.
            for (uint slot = 0; slot < MaxXmpSlots; slot++)
            {
                for (uint profile = 1; profile <= MaxXmpProfiles; profile++)
                {
                    foreach (XmpControls control in Enum.GetValues(typeof(XmpControls)))
                    {
                        yield return GetXmpControlId(control, slot, profile);
                    }
                }
            }
        }

        public static uint GetRTMemoryPointTimingControlId(RealTimeMemoryControls control, int sagvIndex)
        {
            // For example, TFAW (1) at point 2 gives 0x91000201. The point occupies bits 8 to 15,
            // so it must fit in one byte to round-trip through ParseMemoryPointTimingControlId.
            return RealTimeMemoryBlock | ((uint)sagvIndex << 8) | (uint)control;
        }

        public static void ParseMemoryPointTimingControlId(uint controlId, out RealTimeMemoryControls control, out uint sagvIndex)
        {
            // This is the inverse of GetRTMemoryPointTimingControlId: 0x91000201 gives TFAW and
            // point 2. The top two bytes are ignored.
            control = (RealTimeMemoryControls)(controlId & 0xFF);
            sagvIndex = (controlId >> 8) & 0xFF;
        }

        private static uint[] List(uint group, int count)
        {
            // Each id is 0x80000000 | group << 8 | index, so the index must stay below 256 or it
            // spills into the group byte. The counts used here all meet that.
            return Enumerable.Range(0, count).Select(i => 0x80000000 | (group << 8) | (uint)i).ToArray();
        }

        private static string Name(uint controlId)
        {
            // The table lookup comes first, so an id with an explicit entry never gets the decoded
            // XMP or memory-point text.
            if (Names.TryGetValue(controlId, out string name))
            {
                return name;
            }

            // XMP is tested before the real-time block, but their top bytes differ (0x90 and
            // 0x91), so the order does not change results. For example, 0x90010205 becomes "Xmp
            // tCL, slot 1, profile 2".
            if (IsXmpControl(controlId))
            {
                ParseXmpControlId(controlId, out uint slot, out uint profile, out XmpControls control);
                return string.Format(CultureInfo.InvariantCulture, "Xmp {0}, slot {1}, profile {2}", control, slot, profile);
            }

            // Matches only ids whose top two bytes are 0x9100; for example, 0x91000201 becomes
            // "RealTimeMemory TFAW, point 2". A low byte with no enum member prints as its number.
            if ((controlId & 0xFFFF0000) == RealTimeMemoryBlock)
            {
                ParseMemoryPointTimingControlId(controlId, out RealTimeMemoryControls control, out uint sagvIndex);
                return string.Format(CultureInfo.InvariantCulture, "RealTimeMemory {0}, point {1}", control, sagvIndex);
            }

            // Returns null rather than an empty string, so ControlIdToString can show the bare id.
            return null;
        }

        private static Dictionary<uint, string> BuildNames()
        {
            var names = new Dictionary<uint, string>
            {
                { 1, "CoreBclkFrequency" },
                { 2, "CoreVoltageOverride" },
                { 34, "CoreVoltageOffset" },
                { 47, "PowerLimit2" },
                { 48, "PowerLimit1" },
                { 49, "PowerLimit2Enable" },
                { 59, "GraphicsRatioLimit" },
                { 66, "PowerLimit1TimeWindow" },
                { 76, "RingRatio" },
                { 77, "RingVoltageOverride" },
                { 78, "RingVoltageMode" },
                { 79, "RingVoltageOffset" },
                { 81, "GraphicsVoltageOverride" },
                { 82, "GraphicsVoltageMode" },
                { 83, "GraphicsVoltageOffset" },
                { 85, "SystemAgentVoltageOffset" },
                { 103, "SystemAgentIccMax" },
                { 105, "PlatformIccMax" },
                { 112, "AnalogIoVoltageOffset" },
                { 191, "SystemAgentVoltageOverride" },
                { 10000, "RingToCoreOffsetDisable" },
                { 10001, "SystemAgentVoltageMode" },
                { 10007, "PsysVoltageOverride" },
                { 10008, "PsysVoltageOffset" },
                { 10009, "PsysVoltageMode" },
                { 10011, "MemoryActivePoint" },
                { 32000, "NguRatio" },
                { 32001, "NguVoltageOverride" },
                { 32002, "NguVoltageMode" },
                { 32003, "NguVoltageOffset" },
                { 32004, "NguRatioMode" },
                { 32005, "SocBclkFrequency" },
                { 32006, "ThrottleTemperature" },
                { ENABLE_TDP_CONTROLID, "TurboEnable" },
                { ENABLE_EIST_CONTROLID, "EistEnable" },
                { ENABLE_EET_CONTROLID, "EnergyEfficientTurboEnable" },
                { EIST_BOUNDARY_RATIO_CONTROLID, "MaxNonTurboRatio" },
                { LOCK_OCKMAILBOX_CONTROLID, "OverclockingLock" },
                { ProcessorCoreRatio, "ProcessorCoreRatio" },
                { EfficientCoreRatio, "EfficientCoreRatio" },
                { BroadcastBlock | 2, "BeginWrites" },
                { BroadcastBlock | 3, "ApplyWrites" },
                { BroadcastBlock | 4, "CommitWrites" },
            };

            // Picks every public static field typed IReadOnlyList<uint>, which covers all the
            // per-item lists above, and names each id as field[index]; for example, 0x80004000
            // becomes CoreVFPointRatio[0]. The indexer overwrites any earlier entry.
            foreach (FieldInfo field in typeof(ControlIdHelper).GetFields(BindingFlags.Public | BindingFlags.Static)
                .Where(f => f.FieldType == typeof(IReadOnlyList<uint>)))
            {
                var ids = (IReadOnlyList<uint>)field.GetValue(null);
                for (int i = 0; i < ids.Count; i++)
                {
                    names[ids[i]] = string.Format(CultureInfo.InvariantCulture, "{0}[{1}]", field.Name, i);
                }
            }

            // From here on TryAdd keeps the first name an id received. TuningIds, XtuControlIds
            // and container names therefore never replace entries above, and when two later
            // sources give the same id, the earlier loop wins.
            foreach (FieldInfo field in typeof(TuningIds).GetFields(BindingFlags.Public | BindingFlags.Static))
            {
                names.TryAdd((uint)field.GetValue(null), field.Name);
            }

            foreach (XtuControlIds id in Enum.GetValues(typeof(XtuControlIds)))
            {
                names.TryAdd((uint)id, id.ToString());
            }

            // Each nested type must carry a public static field named ControlId, since GetField's
            // result is used directly. The type's own name becomes the id's name.
            foreach (Type container in typeof(TuningControlDataContainers).GetNestedTypes())
            {
                names.TryAdd((uint)container.GetField("ControlId").GetValue(null), container.Name);
            }

            return names;
        }
    }
}

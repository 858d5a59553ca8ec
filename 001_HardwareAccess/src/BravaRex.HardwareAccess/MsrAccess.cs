/*
 * Reads and writes model-specific registers and CPUID data for the detected processor, delegating
 * raw hardware access to an IMsrService. The constructor reads CPUID leaf 1 once and derives the
 * processor family and model from it, then builds an MsrFieldResolver whose field table maps each
 * MsrFieldId to an address, bit offset, length and compatibility rules. Field-based reads and
 * writes first pass IsMsrValidForThisPlatform, which checks family/model compatibility and
 * per-core availability. Only then do they mask or merge the field's bits into the raw 64-bit
 * register. Failures are logged, and return 0 for reads and uint.MaxValue for writes.
 */
namespace BravaRex.HardwareAccess
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;

    using BravaRex.Common;
    using BravaRex.HardwareAccessInterfaces;
    using BravaRex.HardwareServices;

    using Microsoft.Practices.Unity;

    /// <summary>
    /// The constructor order matters, because ReadMsr and the validity checks depend on msrService,
    /// procFamily, procModel and msrFields all being set.
    /// </summary>
    public class MsrAccess : IMsrAccess
    {
        public class CpuInfoData
        {
            #region Public Properties

            public uint CpuInfoType { get; set; }

            public uint Index { get; set; }

            public string Value { get; set; }

            #endregion
        }

        #region Constructors and Destructors

        public MsrAccess()
            : this(IoC.Resolve<IMsrService>())
        {
        }

        public MsrAccess(IMsrService service)
        {
            msrService = service;
            // Leaf 1 holds the version information that GetProcessorFamily, GetProcessorModel and
            // GetProcessorStepping decode from element 0, so the list must be non-empty.
            cpuFamilyInfoList = ReadCpuInfo(1);
            Contract.Assert(cpuFamilyInfoList.Count > 0, "CPU Info field list should have at least 1 entry");
            for (int i = 0; i < cpuFamilyInfoList.Count; i++)
            {
                Log.LogInformation($"CPU Info Id for processor Family Index: {i} Value: 0x{cpuFamilyInfoList[i]:X8}");
            }

            // GetProcessorModel also calls GetBrandString, which issues more CPUID reads through
            // msrService and caches the result in _brandString.
            procFamily = GetProcessorFamily();
            procModel = GetProcessorModel();
            // The resolver must exist before the ReadMsr call below, since field reads look up
            // their address in msrFields.Fields.
            msrFields = new MsrFieldResolver(procFamily);
            // While this runs, coreCount is still 0, but MSR_CORE_THREAD_COUNT falls into the
            // default case of IsMsrValidForThisProcessorCore and is accepted.
            coreCount = (uint)ReadMsr(MsrFieldId.MSR_CORE_THREAD_COUNT);
        }

        #endregion

        #region Public Methods and Operators

        /// <summary>
        /// Dumps CPUID leaves as a table: the three extended brand-string leaves, the maximum
        /// extended leaf and leaf 1. Each returned register is one row, keyed by leaf and register
        /// index and written in hex.
        /// </summary>
        public string ReadRawInfo()
        {
            var cpuValues = new List<CpuInfoData>();

            var cpuInfoTypes = new List<uint>
            {
                0x80000002, 0x80000003, 0x80000004, 0x80000000, 0x00000001
            };

            foreach (uint type in cpuInfoTypes)
            {
                List<uint> cpuInfos = ReadCpuInfo(type);
                for (int index = 0; index < cpuInfos.Count; index++)
                {
                    cpuValues.Add(new CpuInfoData
                    {
                        CpuInfoType = type,
                        Index = (uint)index,
                        Value = $"0x{cpuInfos[index]:X}"
                    });
                }
            }

            return TableReader<CpuInfoData>.WriteItems(cpuValues);
        }

        public List<uint> ReadCpuInfo(uint infoType)
        {
            return msrService.ReadCpuInfo(infoType);
        }
        public List<uint> ReadCpuInfoRetrieve(uint cpuFunctionInfoType, uint cpuSubfunctionInfoType)
        {
            Log.LogInformation("Read CPU Info for type called: " + cpuFunctionInfoType.ToString());
            return msrService.ReadCpuInfoRetrieve(cpuFunctionInfoType, cpuSubfunctionInfoType);
        }
        public Dictionary<int, BravaRex.HardwareServices.CpuPerCoreInfo> ReadAllPerCoreCpuInfo(int infoType, int infoParam)
        {
            // Queries core indices 0 through 127; the service decides what happens for indices
            // beyond the real core count.
            return ReadPerCoreCpuInfo(Enumerable.Range(0, 128), infoType, infoParam);
        }
        public Dictionary<int, BravaRex.HardwareServices.CpuPerCoreInfo> ReadPerCoreCpuInfo(IEnumerable<int> cores, int infoType, int infoParam)
        {
            Log.LogInformation("Read Per CPU Info for type called: " + infoType.ToString());
            return  msrService.ReadPerCoreCpuInfo(cores, infoType, infoParam);
        }
        /// <summary>
        /// Returns false without touching hardware when the field does not apply to this platform;
        /// otherwise the service checks the field's address.
        /// </summary>
        public bool IsMsrAddressValid(MsrFieldId fieldId)
        {
            bool isValid = false;
            if (IsMsrValidForThisPlatform(fieldId))
            {
                MsrFieldInfo fieldInfo = msrFields.Fields.SingleOrDefault(p => p.Id == fieldId);
                isValid = msrService.IsMsrAddressValid(fieldInfo.Address);
            }
            return isValid;
        }
        /// <summary>
        /// Reads a named field. An incompatible field logs an error and yields 0, so callers cannot
        /// tell it apart from a field whose real value is 0.
        /// </summary>
        public ulong ReadMsr(MsrFieldId fieldId)
        {
            if (IsMsrValidForThisPlatform(fieldId))
            {
                MsrFieldInfo fieldInfo = msrFields.Fields.SingleOrDefault(p => p.Id == fieldId);
                return ReadMsr(fieldInfo.Address, fieldInfo.Offset,fieldInfo.Length);
            }
            else
            {
                Log.LogError($"Invalid MSR read for this processor ({procFamily}): {fieldId}");
                return 0UL;
            }
        }

        /// <summary>
        /// Extracts numBits bits starting at bit offset from the raw register. For example, raw
        /// 0x1234 with offset 8 and numBits 4 shifts to 0x12 and masks with 0xF, giving 0x2.
        /// </summary>
        public ulong ReadMsr(ulong address, byte offset, byte numBits)
        {
            ulong data = msrService.ReadRawMsr(address, out bool _);

            //shift right to account for the offset
            ulong val = data >> offset;

            //mask by num bits
            ulong maskedValue = 0UL;
            // The shift-built mask is used only below 63 bits. In C# a ulong shift count is taken
            // modulo 64, so 1UL << 64 would give 1 and a zero mask; 63 uses the fixed low-63-bit
            // mask, and 64 or more keeps every bit.
            if (numBits < 63)
            {
                maskedValue = val & ((1UL << numBits) - 1);
            }
            else if (numBits == 63)
            {
                maskedValue = val & 9223372036854775807UL;
            }
            else
            {
                maskedValue = val & 0xFFFFFFFFFFFFFFFF;
            }
            return maskedValue;
        }

        public ulong ReadMsr(ulong address)
        {
            return msrService.ReadRawMsr(address, out bool _);
        }

        
        /// <summary>
        /// Only fields marked IsRealTime can be written. A rejected write returns uint.MaxValue,
        /// and other results come straight from the service.
        /// </summary>
        public uint WriteMsr(MsrFieldId fieldId, ulong value)
        {
            if (IsMsrValidForThisPlatform(fieldId))
            {
                MsrFieldInfo fieldInfo = msrFields.Fields.SingleOrDefault(p => p.Id == fieldId);
                if (fieldInfo.IsRealTime)
                {
                    if (fieldInfo.Length == 64) // Full width MSR, no masking required.
                    {
                        return msrService.WriteRawMsr(fieldInfo.Address, value);
                    }

                    // Partial-width write
                    ulong dataAtAddress = msrService.ReadRawMsr(fieldInfo.Address, out bool _);

                    // For example, Length 4 and Offset 8 give mask 0xF00. With register 0xFFFF and
                    // value 0x5, the result is (0xFFFF & ~0xF00) | 0x500 = 0xF5FF.
                    ulong mask = ((1UL << fieldInfo.Length) - 1) << fieldInfo.Offset;
                    ulong data = value << fieldInfo.Offset;

                    ulong addressValue = dataAtAddress & ~mask;
                    addressValue = addressValue | data;

                    return msrService.WriteRawMsr(fieldInfo.Address, addressValue);
                }
                Log.LogError($"Failure to write to MSR: {fieldInfo.Id}. This is not a real time writeable MSR.");
                return uint.MaxValue;
            }
            else
            {
                Log.LogError($"Invalid MSR write for this processor ({procFamily}): {fieldId}");
                return uint.MaxValue;
            }
        }

        public uint WriteMultiCoreMsr(MsrFieldId fieldId, IEnumerable<int> cores, ulong andMask, ulong dataOrMask)
        {
            if (IsMsrValidForThisPlatform(fieldId))
            {
                MsrFieldInfo fieldInfo = msrFields.Fields.SingleOrDefault(p => p.Id == fieldId);
                // The checked cast throws OverflowException if the field address does not fit in
                // 32 bits.
                return msrService.WriteRawMultiCoreMsr(checked((uint)fieldInfo.Address), cores, andMask, dataOrMask);
            }
            Log.LogError($"Invalid Multi Core MSR write for this processor ({procFamily}): {fieldId}");
            return uint.MaxValue;
        }

        /// <summary>
        /// Returns null when the id has no entry, and throws if the table holds the id more than
        /// once.
        /// </summary>
        public MsrFieldInfo GetFieldInfo(MsrFieldId id)
        {
            return msrFields.Fields.SingleOrDefault(p => p.Id == id);
        }

        public ProcessorFamily GetProcessorFamily()
        {
            return ProcessorFamilyResolver.DetermineFamily(cpuFamilyInfoList[0]);
        }

        public ProcessorModel GetProcessorModel()
        {
            return ProcessorFamilyResolver.DetermineModel(cpuFamilyInfoList[0], GetBrandString());
        }
        
        public bool IsPcodePatchable()
        {
            bool isPatchable = false;
            ProcessorFamily family = GetProcessorFamily();

            switch (family)
            {
                // Apollo Lake - patch should be available
                case ProcessorFamily.Bxt:
                // Denverton - patch available
                case ProcessorFamily.Dnv:
                // Sunny Cove - patch available on Jacobsville and later
                case ProcessorFamily.Jvl:
                    isPatchable = true;
                    break;
                default:
                    isPatchable = false;
                    break;
            }

            return isPatchable;
        }

        public string GetBrandString()
        {
            // A null result, from missing support or an exception, is not remembered, so the next
            // call tries the CPUID reads again.
            if (_brandString == null)
            {
                List<uint> cpuInfo = null;
                // 48 bytes hold three leaves times four registers (EAX, EBX, ECX, EDX) of four
                // bytes each, copied in that order.
                Byte[] cpuBrandString = new Byte[48];
                Byte[] eaxBuffer = new Byte[sizeof(UInt32)];
                uint count = 0;
                uint eaxValue;

                List<CpuIdLeaf> cpuIdList = new List<CpuIdLeaf>()
                    {CpuIdLeaf.CpuBrandString1, CpuIdLeaf.CpuBrandString2, CpuIdLeaf.CpuBrandString3};
                string returnString = null;

                try
                {
                    // find the largest extended function supported
                    cpuInfo = ReadCpuInfo((UInt32)CpuIdLeaf.CpuExtFunctionInfo);
                    eaxValue = cpuInfo[0];

                    // The brand leaves exist only if the maximum extended leaf reported in EAX
                    // reaches the last brand-string leaf.
                    if (eaxValue >= (UInt32)CpuIdLeaf.CpuBrandString3) // CPUID Brand String support?
                    {
                        foreach (CpuIdLeaf cpuLeaf in cpuIdList)
                        {
                            cpuInfo = ReadCpuInfo((UInt32)cpuLeaf);
                            Log.LogInformation(
                                "CPUID 0x{0:x}:  EAX={1:x8} EBX={2:x8} ECX={3:x8} EDX={4:x8}",
                                cpuLeaf,
                                cpuInfo[0], //EAX
                                cpuInfo[1], //EBX
                                cpuInfo[2], //ECX
                                cpuInfo[3]); //EDX

                            // Push the data for this leaf into the correct byte elements of 'cpuBrandString'
                            for (int ix = 0; ix < 4; ix++)
                            {
                                eaxValue = cpuInfo[ix];
                                // BitConverter uses the machine's byte order, which is
                                // little-endian on x86, so the register's characters land in
                                // string order.
                                eaxBuffer = BitConverter.GetBytes(eaxValue);
                                eaxBuffer.CopyTo(cpuBrandString, count);
                                count += (UInt32)sizeof(UInt32); // incr the index into 'cpuBrandString'
                            }
                        }

                        returnString = Encoding.UTF8.GetString(cpuBrandString, 0, cpuBrandString.Length - 1); // drop the final terminating byte
                        returnString = returnString.Trim('\0'); // remove any leading or trailing null characters
                        Log.LogInformation("Brand String: {0}", returnString);

                    }
                    else
                    {
                        Log.LogCritical(
                            $"The current processor does not support retrieval of the Processor Brand string.");
                    }

                }
                catch (Exception e)
                {
                    Log.LogError(
                        $"Error retrieving the processor brand string: {e}");
                }

                _brandString = returnString;
            }

            return _brandString;
        }

        /// <summary>
        /// Returns 0 when the read throws, and also when the field is invalid for this platform,
        /// because ReadMsr then returns 0.
        /// </summary>
        public ulong GetProcessorPlatformId()
        {
            // default to the lowest rev possible
            ulong platformId = 0;

            try
            {
                platformId = ReadMsr(MsrFieldId.MSR_PLATFORM_ID);
                return platformId;
            }
            catch (Exception)
            {
                Log.LogError("Exception occured while reading processor platform ID");
            }

            return platformId;
        }

        public uint GetProcessorStepping()
        {
            return (ProcessorFamilyResolver.DetermineStepping(cpuFamilyInfoList[0]));
        }

        public bool IsMsrValidForThisPlatform(MsrFieldId fieldId)
        {
            MsrFieldInfo fieldInfo = GetFieldInfo(fieldId);
            // Both checks must pass. The core check can issue MSR reads of its own, so this is not
            // a pure table lookup.
            return fieldInfo.IsCompatible(procFamily, procModel) && IsMsrValidForThisProcessorCore(fieldId);
        }
       
        public MsrCoreReadOutput ReadMultiCoreMsr(uint msr, IEnumerable<int> cores)
        {
            return msrService.ReadRawMultiCoreMsr(msr, cores);
        }

        /// <summary>
        /// The per-core prefetch fields need coreCount to exceed the core number in their name. For
        /// example, with coreCount 4, cores 0 to 3 pass and core 4 fails.
        /// </summary>
        private bool IsMsrValidForThisProcessorCore(MsrFieldId fieldId)
        {
            bool result = false;

            /* Cores Check */
            switch (fieldId)
            {
                case MsrFieldId.MSR_CORE_0_MLC_STREAMER_PREFETCH_ENABLE:
                    result = coreCount >= 1;
                    break;
                case MsrFieldId.MSR_CORE_1_MLC_STREAMER_PREFETCH_ENABLE:
                    result = coreCount >= 2;
                    break;
                case MsrFieldId.MSR_CORE_2_MLC_STREAMER_PREFETCH_ENABLE:
                    result = coreCount >= 3;
                    break;
                case MsrFieldId.MSR_CORE_3_MLC_STREAMER_PREFETCH_ENABLE:
                    result = coreCount >= 4;
                    break;
                case MsrFieldId.MSR_CORE_4_MLC_STREAMER_PREFETCH_ENABLE:
                    result = coreCount >= 5;
                    break;
                case MsrFieldId.MSR_CORE_5_MLC_STREAMER_PREFETCH_ENABLE:
                    result = coreCount >= 6;
                    break;
                case MsrFieldId.MSR_CORE_6_MLC_STREAMER_PREFETCH_ENABLE:
                    result = coreCount >= 7;
                    break;
                case MsrFieldId.MSR_CORE_7_MLC_STREAMER_PREFETCH_ENABLE:
                    result = coreCount >= 8;
                    break;
                case MsrFieldId.MSR_CORE_8_MLC_STREAMER_PREFETCH_ENABLE:
                    result = coreCount >= 9;
                    break;
                case MsrFieldId.MSR_CORE_9_MLC_STREAMER_PREFETCH_ENABLE:
                    result = coreCount >= 10;
                    break;
                case MsrFieldId.MSR_CLOCK_MODULATION:
                    // This goes back through ReadMsr, so an unsupported T-state target field also
                    // reads as 0 and rejects clock modulation.
                    result = ReadMsr(MsrFieldId.ProgrammableT_StateTarget) != 0;
                    break;
                case MsrFieldId.RingOverclockingRatioLimit:
                case MsrFieldId.RingOverclockingCoreOffsetLimit:
                    // The second read re-enters this method for MSR_CLOCK_MODULATION, so the
                    // T-state target is read twice and both fields must be non-zero.
                    result = ReadMsr(MsrFieldId.ProgrammableT_StateTarget) != 0 &&
                             ReadMsr(MsrFieldId.MSR_CLOCK_MODULATION) != 0;
                    break;
                default:
                    // Any field not listed here has no per-core restriction.
                    result = true;
                    break;
            }

            return result;
        }

        #endregion

        #region Constants and Fields

        readonly IMsrService msrService;

        /// <summary>
        /// CPUID leaf 1 results, read once in the constructor; element 0 feeds the family, model
        /// and stepping decoders.
        /// </summary>
        readonly List<uint> cpuFamilyInfoList;
        readonly ProcessorFamily procFamily;
        readonly ProcessorModel procModel;
        readonly uint coreCount;
        private MsrFieldResolver msrFields;
        private string _brandString;

        #endregion
    }
}

/*
 * Shared helpers for turbo ratio controls that read and write per-core maximum turbo ratios. A
 * ratio register holds one byte per bucket, and a companion range register holds the last core
 * number of each bucket, with separate IPF names for performance and efficient cores.
 * ReadTRLRangeValues produces the bucket boundaries, and ReadTurboRatioValues expands them into a
 * map from 1-based core number to ratio. Bucketed writes read that map, substitute the new ratio,
 * rebuild the range bytes with GenerateUpdatedRange and rewrite both registers. Fused limits come
 * from the overclocking mailbox, and SetPerformanceMSRs programs per-core performance requests
 * according to HWP state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BravaRex.Common;
using BravaRex.HardwareAccessInterfaces;
using BravaRex.HardwareServices;
using static System.Decimal;

namespace BravaRex.HardwareAccess
{
    /// <summary>
    /// Base class for Turbo Ratio Hardware Access classes
    /// </summary>
    public abstract class TurboRatioControlsBase
    {
        /// <summary>
        /// A range byte equal to this mask marks the open-ended last bucket, which
        /// WriteBucketedTurboRatioMsrs resolves to the highest core number.
        /// </summary>
        protected const uint RuntimeTurboMask = 0b1111_1111; // Per processor TRT Bucket limit.
        protected const Byte RuntimeTurboInactive = 0xFF;

        protected IPlatformInformation _platformInfo;
        protected IIpfService _ipfService;
        protected IOcMailboxAccess _mailboxAccess;

        protected bool supported;
        protected bool msrTurboRatioLock;

        protected decimal processorRatioActive = UInt32.MaxValue, processorRatioDefault = UInt32.MaxValue, processorRatioAtBoot = UInt32.MaxValue;
        protected bool processorRatioSettable = false;

        protected UInt32 processorRatioMaxValue = UInt32.MaxValue, processorRatioMinValue = 0;

        public TurboRatioControlsBase(IOcMailboxAccess mailboxAccess, IPlatformInformation platformInfo, IIpfService ipfService )
        {
            _platformInfo = platformInfo;
            _mailboxAccess = mailboxAccess;
            _ipfService = ipfService;
        }

        /// <summary>
        /// Attempts to write a single value to the proper turbo ratio runtime control MSR using IPF.
        /// </summary>
        /// <param name="controlId"></param>
        /// <param name="value"></param>
        protected void WriteTurboRatioMsr(uint controlId, ulong value)
        {
            // The byte position in the ratio register is the control's index in
            // ControlIdHelper.CoreMaxTurboRatio.
            var coreNumber = (ControlIdHelper.CoreMaxTurboRatio ).ToList().IndexOf(controlId);

            Log.LogInformation("Writing MSR for turbo ratio control {0} with value: {1}", controlId, value);

            // Shift the new value over for the bits that are relevant for the given core
            ulong shiftedValue = value << 8 * coreNumber;
            // With index 2 and value 0x30, the shifted value is 0x300000 and the mask clears bits
            // 16-23. Only that core's byte changes in the read-modify-write below.
            ulong mask = ~((ulong)0xFF << 8 * coreNumber );

            Log.LogInformation("Shifting the value for the correct core becomes 0x{0:X}", shiftedValue);

            ulong currentRatios = _ipfService.GetUlongValue( "Platform.SOC.Overclocking.Performance.TurboRatio", true );
            Log.LogInformation($"Current ratios are 0x{currentRatios:X}");

            // Clear the old bits
            currentRatios &= mask;

            // Now set the new bits
            shiftedValue = currentRatios | shiftedValue;

            Log.LogInformation("Writing new ratios of 0x{0:X}", shiftedValue);


            _ipfService.SetValue("Platform.SOC.Overclocking.Performance.TurboRatio", shiftedValue);
        }

        /// <summary>
        /// Attempts to write a value to all MSRs associated with the supplied control using IPF.
        /// </summary>
        /// <param name="controlId"></param>
        /// <param name="value"></param>
        protected void WriteBucketedTurboRatioMsrs(uint controlId, ulong value, bool oneCorePerBucket = false, bool isECore = false, bool programAllTRLs = false)
        {
            // Map keys are 1-based core numbers, hence coreNumber + 1 below. The control's index
            // in the P-core or E-core id list picks the core.
            var msrReadValues = ReadTurboRatioValues(oneCorePerBucket, isECore);

            // add the to-be-written value
            var coreNumber = !isECore ? ControlIdHelper.CoreMaxTurboRatio.ToList().IndexOf(controlId) : ControlIdHelper.EfficientCoreMaxTurboRatio.ToList().IndexOf(controlId);
            msrReadValues[(uint)(coreNumber + 1)] = value;

            // The range is rebuilt from the updated map, so a core whose new ratio differs from
            // its neighbour's starts a new bucket.
            var range = GenerateUpdatedRange(oneCorePerBucket, msrReadValues, (int)_platformInfo.ProcessorConstants.MaxTurboRatioBuckets, isECore);

            ulong valueToWrite = 0;
            // Packs the range bytes so that range[0] lands in the lowest byte; for example, {2,
            // 0xFF, 0, ...} becomes 0xFF02.
            for(int i = range.Length - 1; i >= 0; i--)
            {
                valueToWrite <<= 8;
                valueToWrite |= range[i];
            }

            if (isECore)
            {
                _ipfService.SetValue("Platform.SOC.Overclocking.Performance.EfficientCoreTrlRange", valueToWrite);
                Log.LogInformation("64 bit 0x651 value is -  " + $"0x{valueToWrite:X}");
            }
            else
            {
                _ipfService.SetValue("Platform.SOC.Overclocking.Performance.TrlRange", valueToWrite);
                Log.LogInformation("64 bit 0x1AE value is -  " + $"0x{valueToWrite:X}");
            }

            // Each bucket's ratio comes from its last core, and 0xFF resolves to the top core.
            // With programAllTRLs, empty buckets also get the top core's ratio; otherwise they
            // stay 0.
            var lastIndex = isECore ? _platformInfo.NumPhysicalECores : _platformInfo.NumPhysicalPCores;
            var ranges = new ulong[_platformInfo.ProcessorConstants.MaxTurboRatioBuckets];
            for (uint i = 0; i < ranges.Length; i++)
            {
                if (range[i] != 0)
                {
                    ranges[i] = msrReadValues[(uint)range[i] == RuntimeTurboMask ? lastIndex : (uint)range[i]];
                }
                else if (programAllTRLs)
                {
                    ranges[i] = msrReadValues[lastIndex];
                }
            }

            // The ratio register is first set to zero and then written with the packed bucket
            // ratios.
            ulong ratioValueToWrite = 0;
            if (isECore)
            {
                _ipfService.SetValue("Platform.SOC.Overclocking.Performance.EfficientCoreTurboRatio", ratioValueToWrite);
            }
            else
            {
                _ipfService.SetValue("Platform.SOC.Overclocking.Performance.TurboRatio", ratioValueToWrite);
            }

            // Same packing as the range value: bucket 0 goes in the lowest byte.
            for (int i = ranges.Length - 1; i >= 0; i--)
            {
                ratioValueToWrite <<= 8;
                ratioValueToWrite |= ranges[i];
            }

            if (isECore)
            {
                _ipfService.SetValue("Platform.SOC.Overclocking.Performance.EfficientCoreTurboRatio", ratioValueToWrite);

                Log.LogInformation("64 bit 0x650 value is -  " + $"0x{ratioValueToWrite:X}");
            }
            else
            {
                _ipfService.SetValue("Platform.SOC.Overclocking.Performance.TurboRatio", ratioValueToWrite);
                Log.LogInformation("64 bit 0x1AD value is -  " + $"0x{ratioValueToWrite:X}");
            }
        }

        // Build the value to write to the range msr taking into account the range's structure
        private ulong[] GenerateUpdatedRange(bool oneCorePerBucket, Dictionary<uint, ulong> msrReadValues, int maxTurboBuckets, bool isECore)
        {
            // Starts as {1, 0, ...}. The first entry is overwritten whenever a boundary is found,
            // and the entry after the last boundary is set to RuntimeTurboInactive.
            ulong[] newRange = { 0b001, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
            var lastId = isECore ? _platformInfo.NumPhysicalECores : _platformInfo.NumPhysicalPCores;
            int corekeytracker = 0;
            // One-core mode writes 1, 2, ... up to lastId - 1, or until maxTurboBuckets - 1
            // entries are filled, then RuntimeTurboInactive. For example, 6 cores and 8 buckets
            // give {1, 2, 3, 4, 5, 0xFF, 0, ...}.
            if (oneCorePerBucket)
            {
                for (uint i = 1; i <= lastId - 1 && corekeytracker < maxTurboBuckets - 1; i++)
                {
                   newRange[corekeytracker] = i;
                   corekeytracker++;
                }
  
                // write runtime inactive value to the next range field
                newRange[corekeytracker] = RuntimeTurboInactive;
            }
            else
            {
                // Grouping mode puts a boundary after core i whenever its ratio differs from core
                // i + 1's. Ratios {1:55, 2:55, 3:53, 4:53} give {2, 0xFF, 0, ...}. Once the bucket
                // count fills, the last slot becomes RuntimeTurboInactive and the scan stops.
                for (uint i = 1; i <= lastId - 1; i++)
                {
                    if (msrReadValues[i] != msrReadValues[i + 1])
                    {
                        newRange[corekeytracker] = i;
                        corekeytracker++;

                        if (corekeytracker == maxTurboBuckets - 1)
                        {
                            // write runtime inactive value to the next range field
                            newRange[corekeytracker] = RuntimeTurboInactive;
                            break;
                        }
                    }
                }
                // write runtime inactive value to the next range field
                newRange[corekeytracker] = RuntimeTurboInactive;
            }

            return newRange;
        }

        /// <summary>
        /// Returns list of fused max mailbox values
        /// </summary>
        /// <returns></returns>
        protected List<uint> GetFusedMailboxLimits()
        {
            // Unlike GetFusedMaxMailboxValueOrDefault, which returns a default, this throws when
            // no mailbox access is available.
            if (_mailboxAccess == null)
            {
                Log.LogError("Tried to get GetFusedMailboxLimits with a null MailboxAccess.");
                throw new InvalidOperationException("Tried to get GetFusedMailboxLimits with a null MailboxAccess.");
            }
            // Fused limits are read once per group of four P-cores, with the core count rounded up
            // to a multiple of four. For example, 6 cores round to 8, so FusedMaxCoreLimit[0] and
            // [4] are read. Zero cores give an empty list.
            var maxPerCoreBucketGroup = 4;
            var lastPCore = (int)_platformInfo.NumPhysicalPCores / maxPerCoreBucketGroup;
            if(_platformInfo.NumPhysicalPCores % maxPerCoreBucketGroup > 0)
            {
                lastPCore += 1;
            }
            lastPCore *= maxPerCoreBucketGroup; 
            var fusedLimits = new List<uint>();
            for (int i = 0; i < lastPCore; i += maxPerCoreBucketGroup)
            {
                // grab the fused max ratio for up to 4 p-cores
                fusedLimits.Add(_mailboxAccess.ReadWholeMailboxValue(MailboxFieldId.FusedMaxCoreLimit[i]));
            }
            return fusedLimits;
        }

        /// <summary>
        /// Helper method that attempts to read a fused max turbo ratio (by control id) using data from the max fused turbo ratio mailbox, and if unsuccessful, returns a default value provided.
        /// </summary>
        /// <param name="controlId"></param>
        /// <param name="mailboxData"></param>
        /// <param name="maxValue"></param>
        /// <returns></returns>
        protected uint GetFusedMaxMailboxValueOrDefault(uint controlId, uint mailboxData, uint maxValue)
        {
            if (_mailboxAccess == null)
            {
                Log.LogError("Tried to get FusedMaxMailbox value with a null MailboxAccess.");
                return maxValue;
            }

            // Ids missing from the P-core list (-1), or indexes past MaxPhysicalPCores, fall back
            // to maxValue.
            var coreNumber = ControlIdHelper.CoreMaxTurboRatio.ToList().IndexOf(controlId);

            if (coreNumber == -1 || coreNumber > _platformInfo.ProcessorConstants.MaxPhysicalPCores)
            {
                return maxValue;
            }
            // Each core's field is located by offset and length inside the mailboxData the caller
            // already read.
            var fieldInfo = _mailboxAccess.GetFieldInfo(MailboxFieldId.FusedMaxCoreLimit[coreNumber]); 


            // grab the field we want, as well as handle scenario's where data[x] + length > 32
            uint result = mailboxData >> (byte)fieldInfo.Offset;

            // truncate top bits
            uint truncated = result & (uint)(System.Math.Pow(2, fieldInfo.Length) - 1);

            // Example: offset 8, length 8 and data 0x00002A00 give 0x2A. A length of 63 keeps the
            // low 31 bits, and longer fields keep all 32.
            if (fieldInfo.Length == 63)
            {
                //The 63rd bit of fused limit is unused, So Ignoring it to compute the value
                truncated = result & 0x7FFFFFFF;
            }
            else if (fieldInfo.Length > 63)
            {
                truncated = result & 0xFFFFFFFF;
            }

            return truncated;
        }

        /// <summary>
        /// Reads the turbo ratio bucket values from their respective MSRs.
        /// </summary>
        protected Dictionary<uint, ulong> ReadTurboRatioValues(bool oneCorePerBucket = false,  bool isECore = false)
        {
            var resultMap = new Dictionary<uint, ulong>();

            // coreStart walks 1-based core numbers across buckets, while bucketNumber selects a
            // byte of the ratio register.
            uint coreStart = 1;
            var bucketNumber = 0u;
            var trlMap = ReadTRLRangeValues(oneCorePerBucket, isECore);

            var lastId = isECore ? _platformInfo.NumPhysicalECores: _platformInfo.NumPhysicalPCores;
            ulong basicMSRValue ;
            if (isECore)
            {
                basicMSRValue = _ipfService.GetUlongValue("Platform.SOC.Overclocking.Performance.EfficientCoreTurboRatio", true);
            }
            else
            {
                basicMSRValue = _ipfService.GetUlongValue("Platform.SOC.Overclocking.Performance.TurboRatio", true);
            }

            foreach (KeyValuePair<uint, ulong> trlItem in trlMap)
            {
                // Bucket n's ratio is byte n of the ratio register. Cores from coreStart up to the
                // bucket's last core share it, stopping at lastId. For example, range map {1:2,
                // 2:4, 3:0xFF}, ratio 0x2A2C2E and 6 cores give cores 1-2 0x2E, 3-4 0x2C and 5-6
                // 0x2A.
                ulong ratio = (basicMSRValue >> (int)((bucketNumber) * 8)) & 0xff;//this gives max turbo bucket value.
                bucketNumber += 1;
                for (int i = Convert.ToInt32(coreStart); i <= Convert.ToInt32(trlItem.Value); i++)
                {
                    if (coreStart > lastId) break;
                    resultMap.Add(coreStart, ratio);
                    coreStart += 1;
                }

            }
            // Cores left without a bucket take the register's top byte (bits 56-63).
            if (resultMap.Count < lastId)
            {
                for (uint i = coreStart; i <= lastId; i++)
                {
                    resultMap.Add(i, basicMSRValue         >> (56));
                }
            }
            return resultMap;
        }

        protected Dictionary<uint, ulong> ReadTRLRangeValues(bool oneCorePerBucket = false, bool isECore = false )
        {
            var resultMap = new Dictionary<uint, ulong>();

            var lastId = isECore ? _platformInfo.NumPhysicalECores : _platformInfo.NumPhysicalPCores;
            // One-core mode skips the register: core i is its own bucket up to lastId - 1, and the
            // last core gets RuntimeTurboInactive. With zero cores, this falls through to reading
            // the register.
            if (oneCorePerBucket && lastId != 0) 
            {
                string platform = isECore ? "0x651" : "0x1AE";
                Log.LogInformation("Assuming 1 core per bucket, will not actually read the range MSR " + platform);

                for (uint i = 1; i <= lastId - 1 ; i++)
                {
                    resultMap.Add(i, i);
                }

                resultMap.Add(lastId, RuntimeTurboInactive);

            }
            else
            {
                ulong trl = 0;
                if (isECore)
                {
                    trl = _ipfService.GetUlongValue("Platform.SOC.Overclocking.Performance.EfficientCoreTrlRange", true);
                    Log.LogInformation($"TRL MSR 0x651 read result is: {trl}");
                }
                else
                {
                    trl = _ipfService.GetUlongValue("Platform.SOC.Overclocking.Performance.TrlRange", true);
                    Log.LogInformation($"TRL MSR 0x1AE read result is: {trl}");
                }

                uint i = 1;

                // This is the logic for generating the range map based on the range msr natural alignment - 8 bit increments
                while (trl != 0)
                {
                    // Each nonzero-remainder byte becomes a boundary keyed 1, 2, and so on.
                    // Reading stops once the remaining value is zero, so 0x0402 yields {1:2, 2:4}.
                    resultMap.Add(i, (trl & 0xFF));
                    trl >>= 8;
                    i++;
                }

                // Make sure all cores get added to map
                int maxTBuckets = (int)_platformInfo.ProcessorConstants.MaxTurboRatioBuckets;
                // If the boundaries stop short of the last core and buckets remain, an open 0xFF
                // bucket is appended so ReadTurboRatioValues covers every core. For example, {1:2,
                // 2:4} with 6 cores gains {3:0xFF}.
                if (resultMap != null && resultMap.Count < maxTBuckets && resultMap.LastOrDefault().Value < lastId)
                {
                    resultMap.Add(i, 0xFF);
                }
            }
            return resultMap;
        }

        /// <summary>
        /// With HWP enabled and HWP interrupts off, every core gets 0xFF in both HWP request
        /// values; with interrupts on, nothing is written. Without HWP, the ratio's low 7 bits go
        /// to bits 8-14 of PERF_CTL, so 0x2D becomes 0x2D00.
        /// </summary>
        protected void SetPerformanceMSRs(ulong oneACMaxTurbo)
        {
            if (_platformInfo.HwpEnabled)
            {
                if (!_platformInfo.HwpInterruptEnabled)
                {
                    var mapPerfEnergyPrefToHWPRValue = _ipfService.ConvertCoresListToGroupAffinitiesWithData(_platformInfo.Cores.AllCoreAffinity, 0xffUL);
                    _ipfService.SetPerCoreValues(CommonDefinitions.PerCoreFeature.IA32_HWP_REQUEST, mapPerfEnergyPrefToHWPRValue, true);
                    _ipfService.SetPerCoreValues(CommonDefinitions.PerCoreFeature.IA32_HWP_REQUEST_PKG, mapPerfEnergyPrefToHWPRValue, true);
                }
            }
            else
            {
                var mapPerfEnergyPrefToHWPRValue = _ipfService.ConvertCoresListToGroupAffinitiesWithData(_platformInfo.Cores.AllCoreAffinity, ((oneACMaxTurbo & 0x7F) << 8));
                _ipfService.SetPerCoreValues(CommonDefinitions.PerCoreFeature.IA32_PERF_CTL, mapPerfEnergyPrefToHWPRValue, true);
            }
        }

    }
}

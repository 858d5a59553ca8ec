/*
 * Publishes the Ivy Bridge-E turbo ratio limits as tuning controls. Initialize is called by Unity
 * after construction. It reads six per-core-count MSR ratio fields, may clamp them against the low
 * byte of a PCI turbo register, and adds one control per field plus an aggregate control that
 * holds their minimum. Write maps a control id back to its MSR field and writes it, then copies
 * the one-core ratio into an uncore MSR; for the one-core control it also patches the PCI
 * register. Both paths do nothing unless the platform reports IvyBridgeE.
 */
using BravaRex.HardwareAccessInterfaces;
using BravaRex.HardwareServices;
using Microsoft.Practices.Unity;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BravaRex.HardwareAccess
{
    public class IvbETurboRatioControls : IHardwareAccessDevice
    {
        /// <summary>
        /// Selects the low byte of the PCI turbo register. Initialize treats both 0 and
        /// RuntimeTurboInactive (0xFF) in that byte as no PCI ratio.
        /// </summary>
        private const uint RuntimeTurboMask = 0xFF;
        private const byte RuntimeTurboInactive = 0xFF;

        /// <summary>
        /// Keys are the only control ids Write accepts. The aggregate IvbeProcessorRatioLimitId is
        /// not a key, so a write to it returns OperationNotSupported.
        /// </summary>
        private static readonly Dictionary<uint, Common.MsrFieldId> ControlMapping = new Dictionary<uint, Common.MsrFieldId>
        {
            {Common.ControlIdHelper.IvbeProcessorBase0RatioId, Common.MsrFieldId.TurboRatioLimit_One_Core},
            {Common.ControlIdHelper.IvbeProcessorBase1RatioId, Common.MsrFieldId.TurboRatioLimit_Two_Cores},
            {Common.ControlIdHelper.IvbeProcessorBase2RatioId, Common.MsrFieldId.TurboRatioLimit_Three_Cores},
            {Common.ControlIdHelper.IvbeProcessorBase3RatioId, Common.MsrFieldId.TurboRatioLimit_Four_Cores},
            {Common.ControlIdHelper.IvbeProcessorBase4RatioId, Common.MsrFieldId.TurboRatioLimit_Five_Cores},
            {Common.ControlIdHelper.IvbeProcessorBase5RatioId, Common.MsrFieldId.TurboRatioLimit_Six_Cores}
        };

        private readonly IPlatformInformation platformInfo;
        private readonly IMsrAccess msrAccess;
        private readonly IPciHardwareService hardwareService;
        /// <summary>
        /// Filled by Initialize; TuningControls returns this list object itself.
        /// </summary>
        private readonly List<Common.TuningControlData> tuningControlData = new List<Common.TuningControlData>();

        /// <summary>
        /// Running minimums across the six fields that feed the aggregate control. Starting at
        /// uint.MaxValue lets the first value read replace them.
        /// </summary>
        private decimal processorRatioActive = uint.MaxValue;
        private decimal processorRatioDefault = uint.MaxValue;
        private decimal processorRatioAtBoot = uint.MaxValue;
        private double processorRatioMaxValue = uint.MaxValue;
        /// <summary>
        /// Becomes true inside the Initialize loop when the changeable MSR field is nonzero.
        /// </summary>
        private bool processorRatioSettable;

        public IvbETurboRatioControls(IPlatformInformation platformInfo, IMsrAccess msrAccess, IPciHardwareService pciHardwareSvc)
        {
            Common.Contract.Assert(platformInfo != null, "platformInfo must not be null");
            Common.Contract.Assert(msrAccess != null, "msrAccess must not be null");
            Common.Contract.Assert(pciHardwareSvc != null, "pciHardwareSvc must not be null");

            this.platformInfo = platformInfo;
            this.msrAccess = msrAccess;
            hardwareService = pciHardwareSvc;
        }

        public bool SuppliesDefaultValue
        {
            get { return false; }
        }

        public bool IsRealTimeDevice
        {
            get { return true; }
        }

        public bool PromiscuousListener
        {
            get { return false; }
        }

        public IEnumerable<Common.TuningControlData> TuningControls
        {
            get { return tuningControlData; }
        }

        [InjectionMethod]
        public void Initialize()
        {
            if (platformInfo.ProcessorFamily != Common.ProcessorFamily.IvyBridgeE)
            {
                Common.Log.LogInformation("Skipping initialization of IVB-E Turbo Ratio Controls");

                return;
            }

            Common.Log.LogImportant("Initializing IVB-E Turbo Ratio Controls");

            bool msrSettable = msrAccess.ReadMsr(Common.MsrFieldId.TurboRatioLimitChangable) != 0;
            ulong numPhysCores = msrAccess.ReadMsr(Common.MsrFieldId.CoreThreadCount);
            ulong numBigCores = msrAccess.ReadMsr(Common.MsrFieldId.QuietTurboMaxBigCores);
            // The lowest supported ratio is the smaller of the two core counts: 6 physical and 4
            // big cores give 4.
            ulong numLittleCores = Math.Min(numPhysCores, numBigCores);
            // This is the number of values from that bound up to 255. With a bound of 4 it is 252,
            // so supportedValues below runs from 4 through 255.
            double maxMultiplierValue = Math.Pow(2, 8) - numLittleCores;

            msrAccess.ReadMsr(Common.MsrFieldId.CoreThreadCount);

            // Enumerable.Range(start, count) gives numLittleCores through 255 inclusive. All seven
            // controls share this same array.
            var supportedValues = Enumerable.Range((int)numLittleCores, (int)maxMultiplierValue).Select(v => (decimal)v).ToArray();

            // Stays true unless the PCI byte holds an active ratio. While it is false, the loop
            // below clamps each MSR value.
            bool pciTurboRatioSettable = true;
            byte pciTurboRatioActive = RuntimeTurboInactive;
            uint pciTurboValue;

            try
            {
                pciTurboValue = (uint)hardwareService.ReadPciData(HardwareServices.PciAddress.IvbETurboRatio);

                pciTurboRatioActive = (byte)(pciTurboValue & RuntimeTurboMask);

                if (pciTurboRatioActive > 0 && pciTurboRatioActive != RuntimeTurboInactive)
                {
                    pciTurboRatioSettable = false;
                }
            }
            catch (Exception ex)
            {
                // After a failed read the byte is reset to inactive and pciTurboRatioSettable
                // stays true, so the MSR values are used without clamping.
                Common.Log.LogError(ex + "Exception caught while reading PCI for IVB-E turbo ratio support");

                pciTurboRatioActive = RuntimeTurboInactive;
            }

            foreach (var controlMap in ControlMapping)
            {
                ulong msrActiveValue = msrAccess.ReadMsr(controlMap.Value);

                if (!pciTurboRatioSettable)
                {
                    // First caps the MSR ratio at the PCI ratio. If the result is below the
                    // physical core count, the PCI ratio replaces it. With PCI 34 and 6 cores, an
                    // MSR value of 36 becomes 34, and an MSR value of 0 becomes 0 and then 34.
                    msrActiveValue = msrActiveValue < pciTurboRatioActive ? msrActiveValue : pciTurboRatioActive;
                    msrActiveValue = msrActiveValue < numPhysCores ? pciTurboRatioActive : msrActiveValue;
                }

                // Every field's value can lower the aggregate minimums, so the aggregate shows the
                // lowest of the six ratios.
                processorRatioDefault = Math.Min(processorRatioDefault, msrActiveValue);
                processorRatioActive = Math.Min(processorRatioActive, msrActiveValue);
                processorRatioAtBoot = Math.Min(processorRatioAtBoot, msrActiveValue);
                // maxMultiplierValue does not change between iterations, so this ends equal to it.
                processorRatioMaxValue = Math.Min(processorRatioMaxValue, maxMultiplierValue);

                if (msrSettable)
                {
                    processorRatioSettable = true;
                }

                // Active, Default and AtBoot all take the value just read. Settable follows the
                // changeable MSR field.
                tuningControlData.Add(new Common.TuningControlData
                {
                    Active = (decimal)msrActiveValue,
                    Default = (decimal)msrActiveValue,
                    AtBoot = (decimal)msrActiveValue,
                    ControlId = controlMap.Key,
                    RebootRequired = false,
                    Settable = msrSettable,
                    SupportedValues = supportedValues,
                    SupportsDynamicMode = false
                });

                Common.Log.LogImportant("- Adding control {0} - Value: {1}", Common.ControlIdHelper.ControlIdToString(controlMap.Key), msrActiveValue);
            }

            // The aggregate control shares the supported range of the per-field controls. It has
            // no ControlMapping entry, so Write rejects it.
            tuningControlData.Add(new Common.TuningControlData
            {
                ControlId = Common.ControlIdHelper.IvbeProcessorRatioLimitId,
                Active = processorRatioActive,
                Default = processorRatioDefault,
                AtBoot = processorRatioAtBoot,
                Settable = processorRatioSettable,
                SupportedValues = supportedValues,
                SupportsDynamicMode = false
            });

            Common.Log.LogImportant("IVB-E Turbo Ratio Controls Initialized");
        }

        /// <summary>
        /// Steps run in this order: the mapped MSR field, the core-count field, the uncore copy,
        /// then the PCI register for the one-core control only. Any exception, or a nonzero PCI
        /// write result, returns Error.
        /// </summary>
        public HardwareAccessInterfaces.WriteResult Write(uint controlId, decimal value)
        {
            if (platformInfo.ProcessorFamily != Common.ProcessorFamily.IvyBridgeE)
            {
                return HardwareAccessInterfaces.WriteResult.OperationNotSupported;
            }

            Common.MsrFieldId msrField;
            if (!ControlMapping.TryGetValue(controlId, out msrField))
            {
                return HardwareAccessInterfaces.WriteResult.OperationNotSupported;
            }

            Common.Log.LogImportant("Writing control {0} - Value: {1}", Common.ControlIdHelper.ControlIdToString(controlId), value);

            try
            {
                // The decimal-to-ulong cast drops any fraction. It throws OverflowException when
                // the truncated value is outside ulong range, and the catch below turns that into
                // Error.
                msrAccess.WriteMsr(msrField, (ulong)value);
                msrAccess.WriteMsr(Common.MsrFieldId.TurboRatioLimitCoreCount, 1);

                // Rereads the one-core ratio after the write and shifts it into bits 8–15. The
                // 0x10000FF00 argument on the next line covers those bits and bit 32.
                var hardLock = msrAccess.ReadMsr(Common.MsrFieldId.TurboRatioLimit_One_Core) << 8;

                msrAccess.WriteMultiCoreMsr(Common.MsrFieldId.UncoreRatioLimit, ulong.MaxValue, 0x10000FF00, hardLock);
            }
            catch (Exception ex)
            {
                Common.Log.LogError(ex + "Exception caught attempting to write IVB-E turbo ratio value");

                return HardwareAccessInterfaces.WriteResult.Error;
            }

            // The MSR writes have already been made at this point. A PCI failure below returns
            // Error without undoing them.
            if (controlId == Common.ControlIdHelper.IvbeProcessorBase0RatioId)
            {
                // This control is the MSR master control, must also update the PCI register
                try
                {
                    var pciValue = hardwareService.ReadPciData(HardwareServices.PciAddress.IvbETurboRatio);
                    // & binds before |, so the top 56 bits are kept and the low byte is replaced.
                    // For example, register ...1F22 with value 36 becomes ...1F24. (byte)value
                    // throws for values above 255, which the catch turns into Error.
                    var newValue = pciValue & 0xFFFFFFFFFFFFFF00 | (byte)value;

                    var result = hardwareService.WritePciData(HardwareServices.PciAddress.IvbETurboRatio, newValue);

                    if (result != 0)
                    {
                        Common.Log.LogError("PCI hardware service write returned error code: {0}", result);

                        return HardwareAccessInterfaces.WriteResult.Error;
                    }
                }
                catch (Exception ex)
                {
                    Common.Log.LogError(ex + "Exception caught attempting to write IVB-E turbo ratio value to PCI space");

                    return HardwareAccessInterfaces.WriteResult.Error;
                }
            }

            return HardwareAccessInterfaces.WriteResult.WriteComplete;
        }

        /// <summary>
        /// Returns 0 for every id; current values are reported through TuningControls.
        /// </summary>
        public decimal GetTuningControlByID(uint controlID)
        {
            return 0;
        }
    }
}

/*
 * Builds the turbo ratio limit tuning controls for server processors and handles writes to them.
 * When Unity calls Initialize, it combines MSR reads, OC mailbox values and a PCI register holding
 * a limit byte and a lock bit. From these it works out each turbo bucket's current, default,
 * minimum and maximum ratio and settability. It adds one control per bucket, then one aggregate
 * control whose values are the tightest bounds across all buckets. Write checks that the control
 * exists, is settable and that the value is in its supported list. It mirrors the first bucket
 * into the PCI register, writes the MSRs, optionally sends a mailbox command to drop the lock, and
 * then records the new active value.
 */
namespace BravaRex.HardwareAccess
{
    #region Using Directives

    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Linq;

    using BravaRex.Common;
    using BravaRex.HardwareAccessInterfaces;
    using BravaRex.HardwareServices;

    using Microsoft.Practices.Unity;

    #endregion

    public class SklETurboRatioControls : TurboRatioControlsBase, IHardwareAccessDevice
    {
        #region Constructors and Destructors
        public SklETurboRatioControls(IMsrAccess msrAccess, IOcMailboxAccess mailboxAccess, IPlatformInformation platformInfo, IPciHardwareService pciHardwareSvc)
            : base(msrAccess, mailboxAccess, platformInfo)
        {
            Contract.Assert(platformInfo != null, "platformInfo must not be null");
            Contract.Assert(msrAccess != null, "msrAccess must not be null");
            Contract.Assert(mailboxAccess != null, "mailboxAccess must not be null");
            hardwareService = pciHardwareSvc;
        }
        #endregion
        #region Public Properties

        public bool SuppliesDefaultValue => false;

        public bool IsRealTimeDevice => true;

        public bool PromiscuousListener => false;

        public IEnumerable<TuningControlData> TuningControls => tuningControls;

        #endregion

        #region Public Methods and Operators
        /// <summary>
        /// Unity calls this after constructing the object, so the control list is filled before
        /// TuningControls or Write are used.
        /// </summary>
        [InjectionMethod]
        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity", Justification = "Turbo ratio controls need to be done differently than this")]
        public void Initialize()
        {
            // Non-server parts leave the list empty, and every later Write returns NotSupported.
            supported = platformInfo.ProcessorConstants.IsServer;
            if (supported)
            {
                Log.LogImportant("Initializing SKL-E -Based Turbo Ratio Limit Controls");
                bool isTurboRatioLocked = msrAccess.ReadMsr(MsrFieldId.TurboRatioLimitLock) != 0;

                bool isTurboOcEnabled = platformInfo.TurboIsEnabled;
                // The MSR side counts as locked when the lock field is set or the turbo activation
                // ratio reads 0.
                msrTurboRatioLock = isTurboRatioLocked || msrAccess.ReadMsr(MsrFieldId.PlatformInformationTurboActivationRatio) == 0;
                pcilock = false;


                Dictionary<uint, ulong> turboRatioValues = ReadTurboRatioValues(false, false);
                var msrMinimum = (uint)msrAccess.ReadMsr(MsrFieldId.PlatformPoweringTechnology); //min setting ratio frm MSR
                var msrMaximum = (uint)msrAccess.ReadMsr(MsrFieldId.PlatformInformation_maxNonTurbo); //maximum value ratio info frm MSR
                uint pcodeFlowMax = mailboxAccess.ReadMailboxValue(18u);
                uint pcodeFlowMin = mailboxAccess.ReadMailboxValue(19u);

                Dictionary<uint, ulong> freqValues = ReadTurboRatioValues(false, false);

                var pcilimit = (byte)0xFF;
                try
                {

                    // The PCI address depends on where the family value falls relative to Dnv in
                    // the enum's ordering.
                    PciAddress turboRatioLimitPciBase = (int)platformInfo.ProcessorFamily >= (int)ProcessorFamily.Dnv ? PciAddress.Icelake : PciAddress.ApolloLakeDefault;
                    uint hi = (uint)hardwareService.ReadPciData(turboRatioLimitPciBase);
                    // The low byte is the PCI ratio limit and bit 31 is its lock. For example,
                    // 0x80000024 gives limit 0x24 (36) with the lock set.
                    pcilimit = (byte)(hi & 0xFF);
                    pcilock = (hi >> 31) != 0;
                }
                catch (Exception e)
                {
                    // On failure the limit falls back to 0xFF and pcilock keeps its false value.
                    Log.LogError($"{e}Exception caught while reading PCI for SKL-E turbo ratio support");
                    pcilimit = 0xFF;
                    pcilimit = 0xFF;
                }

                // Ratios can be set only on an unlocked part with turbo OC enabled, and not when
                // both the MSR lock and the PCI lock are held.
                bool processorRatioCanBeSet = platformInfo.IsUnlockedPart && isTurboOcEnabled && (!msrTurboRatioLock || !pcilock);
                List<uint> fusedLimits
 = GetFusedMailboxLimits();

                // Buckets are numbered from 1 in the ratio dictionary but from 0 in the control-id
                // table, hence index = bucket - 1. Each fused mailbox word, picked by index / 4,
                // serves four consecutive buckets.
                for (uint currentFreqValue = 1; currentFreqValue <= turboRatioValues.Count; currentFreqValue++)
                {
                    int index = (int)(currentFreqValue - 1);
                    uint controlId = ControlIdHelper.CoreMaxTurboRatio[index];
                    turboRatioValues.TryGetValue(currentFreqValue, out ulong currentValue);
                    // An out-of-range current value is replaced by the PCI limit. For example,
                    // with msrMinimum 8 and pcilimit 36, a reading of 40 becomes 36.
                    if (currentValue < msrMinimum || currentValue > pcilimit)
                    {
                        currentValue = pcilimit;
                    }
                    int turboBinMask = (int)msrAccess.ReadMsr(MsrFieldId.TurboAllowedLimit);
                    
                    ulong defaultValue = currentValue;
                    if (platformInfo.NumAllowedOCTurboBins != -1)
                    {
                        // When OC turbo bins are limited, the default drops below the fused
                        // maximum by the allowed-bin value.
                        defaultValue = (ulong)(GetFusedMaxMailboxValue(controlId, fusedLimits[index / 4]) - turboBinMask);
                    }

                    // With a non-zero pcode minimum, a bin value of 7 takes the pcode maximum;
                    // otherwise the fused max plus the bin value is used. For example, fused 40
                    // and bin 2 give 42. The checked cast throws OverflowException if the result
                    // does not fit a uint.
                    uint maxValue = checked((uint)(pcodeFlowMin > 0 ? (turboBinMask == 7 ? pcodeFlowMax : GetFusedMaxMailboxValue(controlId, fusedLimits[index / 4]) + turboBinMask) : GetFusedMaxMailboxValue(controlId, fusedLimits[index / 4])));

                    uint minValue = Math.Min(msrMinimum, msrMaximum);

                    // If we do not own the MSR lock, pcode may lock the max turbo ratio value to something lower and without telling us (mailbox and pci return variances are typically for other cores).
                    if (!pcilock && msrTurboRatioLock)
                    {
                        maxValue = Math.Min(maxValue, (uint)freqValues[currentFreqValue]);
                        //This minValue of max non turbo ratio (frm MSR) should always be respected, regardless of which bios things our max ratio should be
                        minValue = msrMaximum;
                    }
                    else if (pcilock)
                    {
                        if (pcilimit < msrMinimum)
                        {
                            minValue = pcilimit;
                        }
                        else { 
                            minValue = msrMinimum;
                        }
                        // if the MsrLock is not set, and the PCI is set to 0xff, this means the theoretical max should be used. 
                        // No action is taken when the PCI value is set to something lower than the Tjmax
                        if (!msrTurboRatioLock)
                        {
                            // A limit of 0 is ignored, and any other limit caps the maximum. For
                            // example, max 45 with limit 40 gives 40.
                            maxValue = maxValue >= pcilimit && pcilimit != 0 ? pcilimit : maxValue;
                        }
                    }

                    // The aggregate control keeps the lowest default, active, boot and maximum
                    // values and the highest minimum across buckets. Its range is therefore one
                    // that every bucket accepts.
                    processorRatioDefault = Math.Min(processorRatioDefault, (decimal)defaultValue);
                    processorRatioActive = Math.Min(processorRatioActive, (decimal)currentValue);
                    processorRatioAtBoot = Math.Min(processorRatioAtBoot, (decimal)currentValue);
                    processorRatioMaxValue = Math.Min(processorRatioMaxValue, maxValue);
                    processorRatioMinValue = Math.Max(processorRatioMinValue, minValue);
                    if (processorRatioCanBeSet)
                    {
                        processorRatioSettable = processorRatioCanBeSet;
                    }

                    tuningControls.Add(
                        new TuningControlData
                        {
                            ControlId = controlId,
                            Active = (decimal)currentValue,
                            Default = (decimal)defaultValue,
                            AtBoot = (decimal)currentValue,
                            Settable = processorRatioCanBeSet,
                            SupportedValues = GenerateSupportedValueList(8, maxValue, minValue)
                        });
                }

                // This must follow the loop so the aggregate reflects every bucket's limits.
                ProcessorCoreRatioIntialize();
                Log.LogImportant("SKL-E -Based Turbo Ratio Limit Controls Initialized");
            }
        }

        /// <summary>
        /// Adds the aggregate control using the processorRatio values accumulated by Initialize;
        /// calling it again would add a duplicate entry.
        /// </summary>
        public void ProcessorCoreRatioIntialize()
        {

            tuningControls.Add(
                new TuningControlData
                {
                    ControlId = 0xD0000005u,
                    Active = processorRatioActive,
                    Default = processorRatioDefault,
                    AtBoot = processorRatioAtBoot,
                    Settable = processorRatioSettable,
                    SupportedValues = GenerateSupportedValueList(8, processorRatioMaxValue, processorRatioMinValue)
                });
        }

        void DisableTRLLock()
        {
            // The flag is cleared first, so a failed mailbox write is not retried on the next
            // Write.
            _mustDisableTRLLock = false;
            var mailboxCommands = new MailboxWriteValue()
            {
                FieldId = 210u,
                WriteValue = 1,
                Cores = new List<int>()
            };
            var mailboxWriteValues = new List<MailboxWriteValue>
                {
                    mailboxCommands,
                };

            Dictionary<uint, uint> returns = this.mailboxAccess.WriteMultiMailboxValues(mailboxWriteValues);
            // The first non-zero status is logged, but it does not change the result of the Write
            // that triggered it.
            if (returns.Select(x => x.Value).Where(x => x != 0).Any())
            {
                Log.LogError("Received non-zero ({0:X}h) write result from OC mailbox write request", returns.First(x => x.Value != 0).Value);
            }
        }
        public TuningResult Write(uint controlId, decimal value)
        {
            TuningResult tr;
            if (supported)
            {
                // The flag is set or cleared before the control-type check, so it stays pending
                // until a later successful write reaches DisableTRLLock.
                if (controlId == ControlId.ProgrammableTurboRatioLckCtrlBit)
                {
                    _mustDisableTRLLock = true;
                }
                else if (controlId == ControlId.ProcessorCoreRatioLimitLock)
                {
                    _mustDisableTRLLock = false;
                }

                if (ControlIdHelper.IsTurboRatioControl(controlId) == false)
                {
                    tr = new TuningResult(controlId, TuningErrorCode.NotSupported);
                }
                else
                {
                    TuningControlData controlToWrite = tuningControls.FirstOrDefault(v => v.ControlId == controlId);
                    if (controlToWrite == null || !controlToWrite.Settable)
                    {
                        Log.LogWarning("SKLXTurboRatioControls -> Write operation failed: control {0} does not exist, or is not settable", ControlIdHelper.ControlIdToString(controlId));
                        tr = new TuningResult(controlId, TuningErrorCode.NotSupported);
                    }
                    else
                    {
                        Contract.Assert(controlToWrite.SupportedValues != null, "SupportedValues collection must not be null");
                        // Only values from the list built in Initialize are accepted, so the value
                        // is already a whole ratio within the control's min/max range.
                        if (!controlToWrite.SupportedValues.Contains(value))
                        {
                            Log.LogError("SKLXTurboRatioControls -> Write operation failure: Control {0} does not contain the requested value {1}", ControlIdHelper.ControlIdToString(controlId), value);
                            tr = new TuningResult(controlId, TuningErrorCode.InvalidData);
                        }
                        else
                        {
                            try
                            {
                                bool pciWriteFailed = false;
                                // The first bucket is also written to the PCI register before the
                                // MSRs.
                                if (controlId == ControlIdHelper.CoreMaxTurboRatio[0])
                                {
                                    try
                                    {
                                        var turboRatioLimitPciBase = (int)platformInfo.ProcessorFamily >= (int)ProcessorFamily.Dnv ? PciAddress.Icelake : PciAddress.ApolloLakeDefault;
                                        ulong in1 = hardwareService.ReadPciData(turboRatioLimitPciBase);
                                        // Only the low byte changes, and the lock bit and other
                                        // bits are kept. For example, 0x80000024 with value 40
                                        // becomes 0x80000028.
                                        ulong data = (in1 & 0xFFFF_FFFF_FFFF_FF00) | (byte)value;
                                        uint writeResult = hardwareService.WritePciData(turboRatioLimitPciBase, data);
                                        if (writeResult != 0)
                                        {
                                            Log.LogError("PCI hardware service write returned error code: {0}", writeResult);
                                            pciWriteFailed = true;
                                        }
                                    }
                                    catch (Exception e)
                                    {
                                        // exceptions are ignored on Denverton
                                        if (platformInfo.ProcessorFamily != ProcessorFamily.Dnv)
                                        {
                                            Log.LogError($"{e}Exception caught attempting to write turbo ratio value to PCI space");
                                            pciWriteFailed = true;
                                        }
                                    }
                                }

                                // A failed PCI write stops the MSR write, leaving Active
                                // unchanged.
                                if (pciWriteFailed)
                                {
                                    tr = new TuningResult(controlId, TuningErrorCode.HardwareError);
                                }
                                else
                                {
                                    WriteMsrValue(controlId, value);

                                    if (_mustDisableTRLLock)
                                        DisableTRLLock();

                                    // The flexible-ratio lock bit is passed on so
                                    // SetPerformanceMSRs can act on it after the ratio write.
                                    ulong status = msrAccess.ReadMsr(MsrFieldId.PlatformInfoFlexibleRatioLockBit);

                                    SetPerformanceMSRs(status);
                                    // Active is updated only after every hardware step has
                                    // completed without an exception.
                                    controlToWrite.Active = value;

                                    tr = new TuningResult(controlId, TuningErrorCode.Successful);
                                }
                            }
                            catch (Exception e)
                            {
                                // Any exception from the MSR, mailbox or performance steps becomes
                                // HardwareError, and Active keeps its previous value.
                                Log.LogError($"{e}SKLXTurboRatioControls -> Failed during Write Operation");
                                tr = new TuningResult(controlId, TuningErrorCode.HardwareError);
                            }
                        }
                    }
                }
            }
            else
            {
                tr = new TuningResult(controlId, TuningErrorCode.NotSupported);
            }
            return tr;
        }

        public decimal GetTuningControlByID(uint controlID)
        {
            return 0;
        }

        static IEnumerable<decimal> GenerateSupportedValueList(ushort bitFieldWidth, uint maxValue, uint minValue)
        {
            Contract.Assert(bitFieldWidth > 0, "bitFieldWidth must be greater than zero");
            var toReturn = new List<decimal>();
            // The width gives the largest representable value, 2^width - 1, which is then capped
            // by maxValue. For example, width 8, min 8 and max 45 give 38 values from 8 to 45; a
            // min above the cap gives an empty list.
            var maxRepresentableValue = Math.Pow(2, bitFieldWidth) - 1;
            maxRepresentableValue = maxRepresentableValue < maxValue ? maxRepresentableValue : maxValue;
            for (uint cur = minValue; cur <= maxRepresentableValue; cur++)
            {
                toReturn.Add(cur);
            }

            return toReturn;
        }

        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity", Justification = "long switch case")]
        void WriteMsrValue(uint controlId, decimal value)
        {
            // Every bucket write goes through the shared bucketed helper, with the core
            // temperature target, mapping info and config TDP writes turned off.
            WriteBucketedTurboRatioMsrs(controlId, value, writeCoreTempTarget: false, mappingInfo: false, configTdp: false);
        }
        uint GetFusedMaxMailboxValue(uint controlId, uint mailboxData)
        {
            return GetFusedMaxMailboxValueOrDefault(controlId, mailboxData, 80);
        }
        public Dictionary<uint, decimal> GetActiveValuesMap()
        {
            throw new NotSupportedException();
        }

        #endregion

        #region Constants and Fields

        readonly IPciHardwareService hardwareService;

        /// <summary>
        /// Set from bit 31 of the PCI turbo register during Initialize; it stays false if that read
        /// fails.
        /// </summary>
        bool pcilock;

        /// <summary>
        /// Pending request to send the lock-disable mailbox command after the next successful MSR
        /// write.
        /// </summary>
        bool _mustDisableTRLLock = false;
        /// <summary>
        /// Filled only by Initialize, in bucket order followed by the aggregate control; Write
        /// looks up controls here and updates their Active value.
        /// </summary>
        readonly List<TuningControlData> tuningControls = new List<TuningControlData>();

        #endregion

    }
}

/*
 * Builds memory-timing tuning controls for each SAGV point from overclocking-mailbox reads, reads
 * their current values, and routes writes either to the mailbox or to the IPF SagvConfiguration
 * value. The constructor does all discovery. It caches frequency points, reads the active point
 * from IPF, and adds a point-selector control when more than one point is valid. It then adds
 * timing and frequency controls for each valid point, unless the timing-override mailbox reports
 * failure. The control-to-mailbox maps built there are what GetActiveValuesMap and Write rely on
 * later. When the platform check fails, the control list stays empty and reads and writes do
 * nothing.
 */
using IntelOverclockingSDK.Common;
using BravaRex.Common;
using BravaRex.HardwareAccessInterfaces;
using BravaRex.HardwareServices;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BravaRex.HardwareAccess
{
    /// <summary>
    /// One SAGV point as read from the mailbox. Points compare only by their computed Frequency.
    /// </summary>
    class MemoryFrequencyPoint : IComparable<MemoryFrequencyPoint>
    {
        public MemoryFrequencyPoint(uint qclk, uint gear, int index)
        {
            Log.LogInformation("MemoryFrequencyPoint: qclk = {0}, gear = {1}, index = {2}", qclk, gear, index);
            Gear = gear;
            // The product is checked, so an overflow of qclk*gear throws OverflowException. It is
            // then multiplied by one third and by 100 and rounded with decimal's default to-even
            // rule, e.g. qclk 32 and gear 2 give 64 * 0.333… * 100 = 2133.33, which becomes 2133.
            Frequency = (uint)Math.Round((decimal)checked(qclk * gear) * 0.3333333333333333333333333333M * 100);
            // The (0,0) placeholder built at list index 0 is always invalid.
            Valid = qclk > 0 && gear != 0;
            SagvIndex = index;
        }

        public bool Valid { get; private set; }
        public uint Gear { get; private set; }
        public uint Frequency { get; private set; }
        public int SagvIndex { get; private set; }

        /// <summary>
        /// Gear and SagvIndex play no part in the ordering.
        /// </summary>
        public int CompareTo(MemoryFrequencyPoint other)
        {
            return Frequency.CompareTo(other.Frequency);
        }
    }

    public class RealTimeMemoryFrequencyAccess : IHardwareAccessDevice
    {
        /// <summary>
        /// Id of the selector control, whose value is an SAGV index rather than a timing.
        /// </summary>
        private const uint ActivePointControlId = 10011;
        private const string SagvConfigurationIpfPath = "Platform.SOC.Overclocking.BiosMailbox.SagvConfiguration";
        /// <summary>
        /// The low four bits of SagvConfiguration hold the active point index.
        /// </summary>
        private const uint SagvPointMask = 0xF;
        /// <summary>
        /// Indices 0 to 4 are accepted; anything from 5 to 15 read from IPF makes
        /// ReadActiveSagvPointIndex throw.
        /// </summary>
        private const int MaxSagvPoints = 5;

        private bool _supported;
        private HardwareServices.IIpfService _ipfService;
        private IOcMailboxAccess _ocmb;
        private bool _isClient;

        /// <summary>
        /// Both maps hold only mailbox-backed timing controls. The selector and the frequency
        /// controls never appear in them.
        /// </summary>
        private Dictionary<uint, uint> _controlIdToMailboxId = new Dictionary<uint, uint>();
        private Dictionary<uint, uint> _mailboxIdToControlId = new Dictionary<uint, uint>();

        /// <summary>
        /// Element 0 is a placeholder, so a point's list position equals its SagvIndex.
        /// </summary>
        private List<MemoryFrequencyPoint> _cachedFrequencyPoints = new List<MemoryFrequencyPoint>();

        private List<TuningControlData> _tuningControls = new List<TuningControlData>();

        public RealTimeMemoryFrequencyAccess(IOcMailboxAccess ocmb, IPlatformInformation platInfo, HardwareServices.IIpfService ipfService)
        {
            // Support needs the MFS family and valid mailboxes for the first SAGV ratio and gear.
            // Every later method checks this flag.
            _supported = platInfo.ProcessorFamily == ProcessorFamily.MFS &&
                ocmb.IsMailboxValidForThisPlatform(MailboxFieldId.SagvPointRatio[0]) &&
                ocmb.IsMailboxValidForThisPlatform(MailboxFieldId.SagvPointGear[0]);

            _ocmb = ocmb;
            _ipfService = ipfService;

            _isClient = platInfo.ProcessorConstants.IsClient;

            if (_supported)
            {
                // The placeholder keeps list positions aligned with the 1-based SAGV indices read
                // below.
                _cachedFrequencyPoints.Add(new MemoryFrequencyPoint(0, 0, 0));

                // Mailboxes are 1 offset from the index in the cached frequency point list
                for (int i=0; i<MailboxFieldId.SagvPoints; ++i)
                {
                    // The gear field holds an exponent: a raw value g gives 2^(g+1), so raw 0
                    // means gear 2 and raw 1 means gear 4.
                    _cachedFrequencyPoints.Add(new MemoryFrequencyPoint(
                        ocmb.ReadMailboxValue(MailboxFieldId.SagvPointRatio[i], true),
                        (uint)Math.Pow(2, ocmb.ReadMailboxValue(MailboxFieldId.SagvPointGear[i], true) + 1),
                        i + 1
                        ));
                }

                // An out-of-range index throws here, so construction itself fails.
                int activePointIndex = ReadActiveSagvPointIndex();

                List<MemoryFrequencyPoint> validFreqPoints = _cachedFrequencyPoints.Where(x => x.Valid).ToList();

                // With exactly one valid point, no selector control is added, and the timing
                // controls use broadcast mailboxes instead of per-point ones.
                bool singlePoint = validFreqPoints.Count() == 1;

                if (!singlePoint)
                {
                    // Index 0 is always offered alongside the valid indices, e.g. valid points 1
                    // and 3 give {0, 1, 3}.
                    List<decimal> validSagvIndices = new List<decimal> { 0 }.Concat(
                        _cachedFrequencyPoints
                        .Where(x => x.Valid)
                        .Select(x => (decimal)x.SagvIndex)
                        .ToList())
                        .ToList();


                    // Active, AtBoot and Default all take the index just read from IPF.
                    _tuningControls.Add(new TuningControlData
                    {
                        Active = activePointIndex,
                        AtBoot = activePointIndex,
                        ControlId = ActivePointControlId,
                        Default = activePointIndex,
                        Settable = true,
                        SupportedValues = validSagvIndices
                    });
                }

                // Per-point controls are only created when the timing-override mailbox does not
                // answer with Failure.
                uint mboxResponse = ocmb.ReadCompletionCode(MailboxCommand.TimingOverride, 1, 0);
                if (mboxResponse != (uint)MailboxCompletionCode.Failure)
                {
                    foreach (MemoryFrequencyPoint freq in validFreqPoints)
                    {
                        // A point counts as active if it matches the active index, or if the
                        // active index is 0, in which case every point counts as active.
                        CreateControlsForSagvPoint(freq.SagvIndex, singlePoint, freq.SagvIndex == activePointIndex || activePointIndex == 0);
                    }
                }
            }
        }

        /// <summary>
        /// For each real-time memory control, this picks the broadcast or per-point mailbox and
        /// skips it if the platform lacks that mailbox. It records both map directions and adds a
        /// settable control. It ends with one read-only frequency control for the point. A repeated
        /// control or mailbox id overwrites the earlier map entry, but a second TuningControlData
        /// is still appended.
        /// </summary>
        private void CreateControlsForSagvPoint(int sagvIndex, bool isSinglePoint, bool isActivePoint)
        {
            foreach(ControlIdHelper.RealTimeMemoryControls control in Enum.GetValues(typeof(ControlIdHelper.RealTimeMemoryControls)))
            {
                uint mboxId = isSinglePoint ? MailboxFieldId.GetRTMemoryBroadcastControl(control) : MailboxFieldId.GetRTMemoryPointControl(control, sagvIndex);

                if (_ocmb.IsMailboxValidForThisPlatform(mboxId))
                {
                    uint controlId = ControlIdHelper.GetRTMemoryPointTimingControlId(control, sagvIndex);

                    _controlIdToMailboxId[controlId] = mboxId;
                    _mailboxIdToControlId[mboxId] = controlId;

                    decimal activeValue;
                    // For an active point among several, the value is reported as undefined
                    // instead of being read. A single point is always read from its mailbox.
                    if (isActivePoint && !isSinglePoint)
                    {
                        activeValue = (decimal)Constants.TuningControlUndefinedValue;
                    }
                    else
                    {
                        activeValue = _ocmb.ReadFormattedMailboxValue(mboxId, true);
                    }


                    _tuningControls.Add(new TuningControlData
                    {
                        Active = activeValue,
                        AtBoot = activeValue,
                        ControlId = controlId,
                        Default = activeValue,
                        Settable = true,
                        SupportedValues = GetSupportedValues(control, mboxId)
                    });
                }
            }

            // This control is read-only with exactly one supported value. sagvIndex is at least 1
            // here, because only valid points reach this method and the index-0 placeholder is
            // never valid.
            _tuningControls.Add(new TuningControlData
            {
                // SAGV-0 has frequency 0, but we start cache at 1 for everything else
                Active = _cachedFrequencyPoints[sagvIndex].Frequency,
                AtBoot = _cachedFrequencyPoints[sagvIndex].Frequency,
                ControlId = ControlIdHelper.MemoryPointFrequencies[sagvIndex-1],
                Default = _cachedFrequencyPoints[sagvIndex].Frequency,
                Settable = false,
                SupportedValues = new List<decimal> { _cachedFrequencyPoints[sagvIndex].Frequency }
            });
        }

        /// <summary>
        /// The value comes from the low four bits, e.g. a configuration of 0x23 gives index 3.
        /// </summary>
        private int ReadActiveSagvPointIndex()
        {
            uint sagvConfiguration = _ipfService.GetUintValue(SagvConfigurationIpfPath, true);
            int activeIndex = (int)(sagvConfiguration & SagvPointMask);
            if (activeIndex >= MaxSagvPoints)
                throw new Exception(string.Format("Active SAGV point {0} invalid", activeIndex));

            return activeIndex;
        }

        /// <summary>
        /// Returns the selector's index plus current mailbox values, and an empty map when
        /// unsupported.
        /// </summary>
        public Dictionary<uint, decimal> GetActiveValuesMap()
        {
            Dictionary<uint, decimal> map = new Dictionary<uint, decimal>();
            if (!_supported)
                return map;

            int activeIndex = ReadActiveSagvPointIndex();
            map[ActivePointControlId] = activeIndex;

            // Active SAGV point 0 means "unguaranteed memory" -- i.e. no overrides
            // In that case, we don't have any settings that are readable
            if (activeIndex != 0)
            {
                // Only controls whose SAGV point differs from the active one are read. Controls of
                // the active point are left out of the map.
                foreach (var controlPair in _controlIdToMailboxId)
                {
                    ControlIdHelper.RealTimeMemoryControls control;
                    uint sagvIndex;
                    ControlIdHelper.ParseMemoryPointTimingControlId(controlPair.Key, out control, out sagvIndex);

                    if (sagvIndex != activeIndex)
                    {
                        map[controlPair.Key] = _ocmb.ReadFormattedMailboxValue(controlPair.Value, true);
                    }
                }
            }

            return map;
        }

        #region IHardwareAccessDevice Implementation
        public bool SuppliesDefaultValue { get { return false; } }
        public bool IsRealTimeDevice { get { return true; } }
        public bool PromiscuousListener { get { return false; } }

        public IEnumerable<TuningControlData> TuningControls
        {
            get { return _tuningControls; }
        }

        /// <summary>
        /// Always throws; single values cannot be read through this method.
        /// </summary>
        public decimal GetTuningControlByID(uint controlID)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// There are four outcomes. An unsupported device returns Success without acting, and the
        /// undefined sentinel is refused with InvalidParameter. The selector id goes to IPF and
        /// mapped ids go to the mailbox. Any other id returns Success without doing anything.
        /// </summary>
        public TuningResult Write(uint controlId, decimal value)
        {
            if (!_supported)
                return new TuningResult(controlId, TuningErrorCode.Success);

            /* Any value not specified is undefined */
            if (value.Equals((decimal)Constants.TuningControlUndefinedValue))
            {
                Log.LogWarning("Attempted to write undefined value to Realtime Memory Control. This write was rejected");
                return new TuningResult(controlId, TuningErrorCode.InvalidParameter);
            }
            
            if (controlId == ActivePointControlId)
            {
                return WriteFrequencyPointSelection(value);
            }
            else if (_controlIdToMailboxId.ContainsKey(controlId))
            {
                // The mailbox completion code is translated with the client flag, so the same code
                // may map differently on client and non-client parts.
                uint completionCode = _ocmb.WriteFormattedMailboxValue(_controlIdToMailboxId[controlId], value);
                return new TuningResult(controlId, ((MailboxCompletionCode)completionCode).ToTuningErrorCode(_isClient));
            }
            else
            {
                return new TuningResult(controlId, TuningErrorCode.Success);
            }
        }

        /// <summary>
        /// Performs a read-modify-write of SagvConfiguration that keeps every bit above the low
        /// four, e.g. config 0x12 with value 3 becomes 0x13. Only exceptions from SetValue are
        /// caught and turned into Failed. An exception from the read above the try propagates to
        /// the caller.
        /// </summary>
        private TuningResult WriteFrequencyPointSelection(decimal value)
        {
            uint controlId = ActivePointControlId;

            uint sagvConfiguration = _ipfService.GetUintValue(SagvConfigurationIpfPath, true);
            uint newConfig = (sagvConfiguration & ~SagvPointMask) | (uint)value;

            try
            {
                _ipfService.SetValue(SagvConfigurationIpfPath, (ulong)newConfig);

                /* Return success -- the change takes effect on restart */
                return new TuningResult(controlId, TuningErrorCode.Success);
            }
            catch (Exception e)
            {
                Log.LogError(string.Format("Failed to set SagvConfiguration\n{0}", e));
            }

            return new TuningResult(controlId, TuningErrorCode.Failed);
        }

        /// <summary>
        /// Chooses min and max per control type. Many types take max from the mailbox field width
        /// as 2^Length - 1, so a Length of 8 gives 255. With min 4 the list would hold 4 to 255,
        /// which is 252 values, plus the undefined sentinel appended at the end.
        /// </summary>
        private List<decimal> GetSupportedValues(ControlIdHelper.RealTimeMemoryControls controlType, uint mailboxId)
        {
            int min = 0;
            int max = 0;

            MailboxFieldInfo fieldInfo = _ocmb.GetFieldInfo(mailboxId);

            switch (controlType)
            {
                case ControlIdHelper.RealTimeMemoryControls.tRrdsch:
                    min = 2000;
                    // Here the upper bound depends on the field width rather than on a fixed
                    // limit.
                    max = (int)Math.Pow(2, fieldInfo.Length) - 1;
                    break;
                case ControlIdHelper.RealTimeMemoryControls.tRrdscl:
                case ControlIdHelper.RealTimeMemoryControls.tRrdscW:
                    min = 90;
                    max = (int)Math.Pow(2, fieldInfo.Length) - 1;
                    break;
                case ControlIdHelper.RealTimeMemoryControls.tRrdsg:
                    min = 8;
                    max = (int)Math.Pow(2, fieldInfo.Length) - 1;
                    break;
                case ControlIdHelper.RealTimeMemoryControls.tRrdlr:
                    min = 28;
                    max = (int)Math.Pow(2, fieldInfo.Length) - 1;
                    break;
                case ControlIdHelper.RealTimeMemoryControls.tRrdr:
                    min = 16;
                    max = (int)Math.Pow(2, fieldInfo.Length) - 1;
                    break;
                case ControlIdHelper.RealTimeMemoryControls.tCcdslcL:
                case ControlIdHelper.RealTimeMemoryControls.tCcdslcS:
                case ControlIdHelper.RealTimeMemoryControls.tCcdslR:
                case ControlIdHelper.RealTimeMemoryControls.tCcdslW:
                case ControlIdHelper.RealTimeMemoryControls.tCcdslWr:
                case ControlIdHelper.RealTimeMemoryControls.tCcdslRr:
                case ControlIdHelper.RealTimeMemoryControls.tCcdsgc:
                case ControlIdHelper.RealTimeMemoryControls.tCcdsgrr:
                case ControlIdHelper.RealTimeMemoryControls.tCcdsggr:
                case ControlIdHelper.RealTimeMemoryControls.tCcdsgrrd:
                case ControlIdHelper.RealTimeMemoryControls.tCcdlr:
                case ControlIdHelper.RealTimeMemoryControls.tCcdr2r:
                case ControlIdHelper.RealTimeMemoryControls.tCcdr2w:
                case ControlIdHelper.RealTimeMemoryControls.tCcdlw:
                case ControlIdHelper.RealTimeMemoryControls.tRpre:
                case ControlIdHelper.RealTimeMemoryControls.tWpre:
                case ControlIdHelper.RealTimeMemoryControls.tWprel:
                case ControlIdHelper.RealTimeMemoryControls.tDllLocktime:
                case ControlIdHelper.RealTimeMemoryControls.TCL:
                case ControlIdHelper.RealTimeMemoryControls.TWL:
                case ControlIdHelper.RealTimeMemoryControls.TFAW:
                case ControlIdHelper.RealTimeMemoryControls.tRp:
                    min = 4;
                    max = (int)Math.Pow(2, fieldInfo.Length) - 1;
                    break;
                case ControlIdHelper.RealTimeMemoryControls.tRd2wc:
                case ControlIdHelper.RealTimeMemoryControls.tWr2rc:
                    min = 8;
                    max = (int)Math.Pow(2, fieldInfo.Length) - 1;
                    break;
                // Trc, Tras, Tras_1x, tMrd_1x, tCksrd and tRcd use fixed bounds that ignore the
                // field width.
                case ControlIdHelper.RealTimeMemoryControls.Trc:
                    min = 10;
                    max = 92;
                    break;
                case ControlIdHelper.RealTimeMemoryControls.Tras:
                    min = 10;
                    max = 76;
                    break;
                case ControlIdHelper.RealTimeMemoryControls.Tras_1x:
                    min = 4;
                    max = 24;
                    break;
                case ControlIdHelper.RealTimeMemoryControls.tRtp:
                    min = 1;
                    max = (int)Math.Pow(2, fieldInfo.Length) - 1;
                    break;
                case ControlIdHelper.RealTimeMemoryControls.tMrd_1x:
                    min = 4;
                    max = 7;
                    break;
                case ControlIdHelper.RealTimeMemoryControls.tCksrd:
                    min = 4;
                    max = 32;
                    break;
                case ControlIdHelper.RealTimeMemoryControls.tRcd:
                    min = 18;
                    max = 200;
                    break;

            }

            // An enum member with no case leaves both bounds at 0, so it gets an empty list and no
            // undefined sentinel.
            if(min != max)
            {
                var supportedValues = Enumerable.Range(min, max - min + 1)
                    .Select(x => (decimal)x)
                    .ToList();
                
                // Add undefined value to list of possible enums
                supportedValues.Add((decimal)Constants.TuningControlUndefinedValue);

                return supportedValues;
            }
            
            
            /* All other types default to empty list */
            return new List<decimal>();
        }

        #endregion
    }
}

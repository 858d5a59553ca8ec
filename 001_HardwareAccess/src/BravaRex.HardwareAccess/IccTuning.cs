/*
 * Exposes BCLK tuning through an ICC clock. Initialize picks the BCLK-capable clock with the most
 * selectable frequencies, reads its current raw setting in Hz, and builds a ClockDescriptor whose
 * frequency mapping links each display value in MHz to the raw value to program. TuningControls,
 * SupportedClocks, Write and GetActiveValuesMap all depend on that descriptor and treat a null
 * descriptor as an absent control. Write walks the display values returned by the injected
 * stepping logic, programs each one through the ICC hardware service, then raises OnIccClockTuned.
 * Initialize is marked for the Unity container to call after construction, and until it succeeds
 * the other members return empty or rejected results.
 */
using BravaRex.Common;
using BravaRex.HardwareAccessInterfaces;
using BravaRex.HardwareServices;
using Microsoft.Practices.Unity;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BravaRex.HardwareAccess
{
    public class IccTuning : IHardwareAccessDevice, IIccTuningAccess
    {
        #region Event

        /// <summary>
        /// Raised only after every step of a Write has been programmed and CurrentValue updated;
        /// rejected or failed writes do not raise it.
        /// </summary>
        public event Action OnIccClockTuned;

        #endregion

        #region Member Variables

        private IIccHardwareService icchwService;
        private IOcMailboxAccess mailboxAccess;
        private IWriteStepping writeStepping;
        private ClockDescriptor bclkDescriptor;
        private IPlatformInformation platformInformation;
        /// <summary>
        /// Filled only by PopulateHardwareAccessInfo; GetActiveValuesMap clears it first because
        /// Dictionary.Add throws on a repeated key.
        /// </summary>
        private Dictionary<UInt32, Decimal> activeValues = new Dictionary<UInt32, Decimal>();
        private Boolean _supported = false;
        /// <summary>
        /// Turns a raw Hz value into MHz, e.g. 100000000 * 0.000001 = 100.
        /// </summary>
        private const Decimal FrequencyConversionRatio = 1 * (1M / (1000 * 1000));

        #endregion

        #region Properties

        public Boolean SuppliesDefaultValue
        {
            get { return false; }
        }

        public Boolean IsRealTimeDevice
        {
            get { return true; }
        }

        public Boolean PromiscuousListener
        {
            get { return false; }
        }

        /// <summary>
        /// Chosen by Initialize; GetBclkCurrentValue and PopulateHardwareAccessInfo read this
        /// clock, while Write programs the id stored in bclkDescriptor, so setting it later makes
        /// reads and writes target different clocks.
        /// </summary>
        public UInt32 ClockId { get; set; }

        public IEnumerable<TuningControlData> TuningControls
        {
            get
            {
                // A new list and a new TuningControlData are built on every get, so the result
                // reflects the descriptor at call time and changing it does not alter this object.
                if (bclkDescriptor is null)
                {
                    return new List<TuningControlData>();
                }

                List<TuningControlData> tuningData = new List<TuningControlData>
                {
                    GetBclkTuningControlData()
                };

                tuningData.RemoveAll(v => v == null);

                return tuningData;
            }
        }

        public IEnumerable<IccClock> SupportedClocks
        {
            get
            {
                if (bclkDescriptor is null)
                {
                    return new List<IccClock>();
                }

                // SupportedFrequencies is a deferred LINQ projection over the descriptor's
                // mapping, and MatchFrequencies converts each raw Hz value to MHz with the same
                // ratio used for display values.
                IccClock bclkClock = new IccClock()
                {
                    ControlId = (UInt32)TuningControlID.BclkFrequency,
                    CurrentValue = bclkDescriptor.CurrentValue,
                    CurrentClockValue = bclkDescriptor.CurrentClockData,
                    BootValue = bclkDescriptor.BootValue,
                    BootClockValue = bclkDescriptor.BootClockData,
                    IccClockId = bclkDescriptor.ClockId,
                    SupportedFrequencies = bclkDescriptor.FrequencyMapping.Select(v => new IccClockFrequencyMapping
                    {
                        DisplayFrequency = v.DisplayFrequency,
                        WriteFrequency = v.WriteFrequency,
                        MatchFrequencies = v.MappedFrequencies.Select(t => t * FrequencyConversionRatio),
                    })
                };

                return new List<IccClock>
                {
                    bclkClock
                };
            }
        }
        #endregion 

        #region Constructor

        public IccTuning(IIccHardwareService icchwService, IOcMailboxAccess ocMailboxaccess, IWriteStepping writeStepping,IPlatformInformation platformInfo)
        {
            Contract.Assert(icchwService != null, "Provided ICC hardware service must not be null");
            Contract.Assert(writeStepping != null, "Provided write stepping logic must not be null");
            Contract.Assert(platformInfo != null, "Provided Platform Information must not be null");

            this.icchwService = icchwService;
            this.mailboxAccess = ocMailboxaccess;
            this.writeStepping = writeStepping;
            this.platformInformation = platformInfo;
        }

        #endregion

        #region Public Methods
        /// <summary>
        /// Returns the raw runtime setting of ClockId; any exception yields 0, so callers cannot
        /// tell a failed read from a zero reading.
        /// </summary>
        public UInt64 GetBclkCurrentValue()
        {
  
            try
            {
                return icchwService.ReadRuntimeClockSetting(ClockId);
            }
            catch (Exception)
            {
                return 0;
            }
        }
        #endregion

        #region IHardwareAccessDevice Implementation


        /// <summary>
        /// Enumerate the available ICC devices and attempt to find
        /// one made available for BCLK tuning
        /// </summary>
        [InjectionMethod]
        public void Initialize()
        {
            try
            {
                // Support needs a processor family other than the two listed and a BCLK source
                // value of 1 from the mailbox; an exception from the mailbox lands in the outer
                // catch.
                this._supported = (platformInformation.ProcessorFamily != ProcessorFamily.HaswellA0)
                    && (platformInformation.ProcessorFamily != ProcessorFamily.HaswellR2) && ((Int32)mailboxAccess.GetBclkSource() == 1);
                if (!_supported)
                {
                    Log.LogInformation("PCH based BCLK tuning functionality is not available for this processor");
                    return;
                }

                Log.LogInformation("Initializing ICC Tuning");

                //Get ICC Clock capable of BCLK
                IEnumerable<UInt32> bclkCapableIccClocks;
                try
                {
                    // An enumeration failure returns with bclkDescriptor still null, so the
                    // control stays absent.
                    bclkCapableIccClocks = icchwService.GetClockId(IccClockUsage.Bclk);
                }
                catch (Exception ex)
                {
                    Log.LogWarning("Failed to enumerate ICC BCLK clock IDs: exception encountered.");
                    Log.LogWarning(ex.Message);
                    return;
                }
                //No ICC BLCK
                if (bclkCapableIccClocks.Count() == 0)
                {
                    Log.LogInformation("Could not find an ICC based BCLK control");
                    return;
                }

                //List of BCLK ICC clocks & Clock frequencies
                var clockFrequencies = new[] { new { ClockId = (UInt32)0, SupportedFrequencies = (IEnumerable<UInt64>)new List<UInt64>() } }.ToList();
                clockFrequencies.Clear();

                foreach (var iccId in bclkCapableIccClocks)
                {
                    var freq = icchwService.GetClockFrequencies(iccId);
                    clockFrequencies.Add(new { ClockId = iccId, SupportedFrequencies = freq });
                }

                //Choose ICC based BCLK clock with most frequency settings avaiable to maximize tunability
                var iccClock = clockFrequencies.OrderByDescending(v => v.SupportedFrequencies.Count()).FirstOrDefault();
                if (iccClock != null)
                {
                    Log.LogInformation("Using Clock ID {0} for BCLK", iccClock.ClockId);
                    this.ClockId = iccClock.ClockId;
                    
                    UInt64 currentFrequency;
                    try
                    {
                        currentFrequency = icchwService.ReadRuntimeClockSetting(iccClock.ClockId);
                    }
                    catch (Exception)
                    {
                        // Without a current reading the descriptor is never built, leaving the
                        // control unavailable.
                        return;
                    }

                    bclkDescriptor = new ClockDescriptor()
                    {
                        ClockId = iccClock.ClockId,
                        CurrentClockData = currentFrequency,
                        BootClockData = currentFrequency
                    };
 
                    // The straight map gives every raw frequency its own entry, so each
                    // MappedFrequencies holds exactly one value.
                    bclkDescriptor.FrequencyMapping = StraightFrequencyMap(iccClock.SupportedFrequencies);
                    List<UInt64> mapList=bclkDescriptor.FrequencyMapping.SelectMany(temp => temp.MappedFrequencies).ToList();
                    
                    // Takes the last mapped raw value, in map order, that is not above the
                    // reading, then the entry that contains it. Example: a map of 99800000,
                    // 100000000 and 100200000 with a reading of 100100000 selects 100000000, shown
                    // as 100.000. If every mapped value is above the reading, LastOrDefault gives
                    // 0, First throws unless some entry holds 0, and the outer catch resets the
                    // descriptor.
                    Decimal currValue = bclkDescriptor.FrequencyMapping.First(v => v.MappedFrequencies.Contains(mapList.LastOrDefault(p => p <= currentFrequency))).DisplayFrequency;  

                    bclkDescriptor.CurrentValue = currValue;
                    bclkDescriptor.BootValue = currValue;

                    Log.LogInformation("Read Current BCLK Value of {0}", bclkDescriptor.CurrentValue);
                }
                Log.LogInformation("ICC Tuning Initialized");
            }
            catch (Exception ex)
            {
                //There must have not been any ICC clocks capable of programming BCLK, continuing onwards
                Log.LogWarning("Failed to initialize ICC hardware tuning: exception encountered.");
                Log.LogWarning(ex.Message);
                // Resetting to null makes TuningControls, SupportedClocks, Write and
                // GetActiveValuesMap all treat the control as absent after a partial
                // initialization.
                bclkDescriptor = null;
            }
        }

        /// <summary>
        /// Re-reads the clock and recomputes CurrentValue with the same lookup as Initialize; any
        /// failure is logged and leaves activeValues without a BCLK entry.
        /// </summary>
        private void PopulateHardwareAccessInfo()
        {
            try
            {
                ulong currentFrequency = icchwService.ReadRuntimeClockSetting(ClockId);
                var mapList = bclkDescriptor.FrequencyMapping.SelectMany(temp => temp.MappedFrequencies).ToList();
                Decimal currValue = bclkDescriptor.FrequencyMapping.First(v => v.MappedFrequencies.Contains(mapList.LastOrDefault(p => p <= currentFrequency))).DisplayFrequency;
                bclkDescriptor.CurrentValue = currValue;

                this.activeValues.Add((UInt32)TuningControlID.BclkFrequency, bclkDescriptor.CurrentValue);
            }
            catch (Exception ex)
            {
                Log.LogError("Failed to Get ICC Tuning Active Value: ControlId = {0}", (UInt32)TuningControlID.BclkFrequency);
                Log.LogError(ex.ToString());
            }
        }

        /// <summary>
        /// Exposed to handle BCLK1 tuning also
        /// </summary>
        /// <param name="controlId"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public Boolean WriteClock(UInt32 controlId, Decimal value)
        {

            // The TuningResult from Write is converted to Boolean here, so callers of this method
            // lose the error code.
            return this.Write(controlId, value);
        }

        public TuningResult Write(UInt32 controlId, Decimal value)
        {
            // Rejects with a default result when initialization left no descriptor or the id is
            // not BclkFrequency.
            if ((this.bclkDescriptor is null)
                || (controlId != (UInt32)TuningControlID.BclkFrequency))
            {
                return new TuningResult(controlId);
            }

            try
            {
                Log.LogImportant("ICC Tuning Write: ControlId = {0}, Value = {1}", ControlIdHelper.ControlIdToString(controlId), value);

                // The stepping logic receives the current control data, whose Active is
                // CurrentValue, plus the target, and returns the display values to pass through in
                // order.
                IEnumerable<Decimal> steps = writeStepping.StepChange(GetBclkTuningControlData(), value);

                foreach (Decimal step in steps)
                {
                    // Single throws when no entry, or more than one entry, has this display value,
                    // for example two raw values that round to the same MHz at three decimals; the
                    // catch then reports MchBarWriteFailure.
                    UInt64 stepValue = this.bclkDescriptor.FrequencyMapping.Single(v => v.DisplayFrequency.Equals(step)).WriteFrequency;

                    Log.LogInformation("Programming ICC Setting Clock Frequency {0} Hz", stepValue);
                    this.icchwService.SetRuntimeClockSetting(this.bclkDescriptor.ClockId, stepValue);
                    // Updated per step, so after a failure midway it holds the last programmed raw
                    // value while CurrentValue still holds the old display value.
                    this.bclkDescriptor.CurrentClockData = stepValue;
                }

                this.bclkDescriptor.CurrentValue = value;

                // The handler runs inside the try, so an exception from a subscriber makes the
                // write report failure even though the hardware was already programmed.
                if (OnIccClockTuned != null)
                {
                    OnIccClockTuned();
                }
            }

            catch (Exception ex)
            {
                Log.LogError("Failed to Complete ICC Tuning Write operation: ControlId = {0}, Value = {1}", controlId, value);
                Log.LogError(ex.ToString());
                return new TuningResult(controlId, TuningErrorCode.MchBarWriteFailure);
            }

            return new TuningResult(controlId, TuningErrorCode.Success);
        }
        public Decimal GetTuningControlByID(UInt32 controlID)
        {
            return Decimal.Zero;
        }

        #endregion
        #region Helper class

        /// <summary>
        /// Links one display value in MHz to the raw Hz values it stands for; WriteFrequency is the
        /// raw value programmed when that display value is chosen.
        /// </summary>
        internal class FrequencyMapping
        {
            public Decimal DisplayFrequency { get; set; }

            public UInt64 WriteFrequency { get; set; }

            public IEnumerable<UInt64> MappedFrequencies { get; set; }
        }


        /// <summary>
        /// Assigns each key frequency in MHz a window of raw clock values. Example with keys 100,
        /// 101, 102 and clock values of 99.9, 100.2, 100.7 and 101.4 MHz: 102 is dropped as above
        /// the clock maximum, the average step of 1 selects midpoint cutoffs, 100 gets 99.9 and
        /// 100.2 and writes 100.2, and 101 gets the rest and writes 101.4.
        /// </summary>
        internal IEnumerable<FrequencyMapping> MapFrequencies(IEnumerable<Decimal> keyFrequencies, IEnumerable<UInt64> clockFrequencies)
        {
            Contract.Assert(keyFrequencies != null, "keyFrequencies must not be null");
            Contract.Assert(clockFrequencies != null, "clockFrequencies must not be null");

            List<FrequencyMapping> frequencyMapping = new List<FrequencyMapping>();

            // Min and Max throw when clockFrequencies is empty.
            Decimal minimumIccClockFreq = clockFrequencies.Min() * FrequencyConversionRatio;
            Decimal maximumIccClockFreq = clockFrequencies.Max() * FrequencyConversionRatio;

            List<Decimal> supportedFrequencies = keyFrequencies.Where(val => val >= minimumIccClockFreq && val <= maximumIccClockFreq).ToList();
            // An average step above 0.49 MHz splits windows at the midpoint between neighbouring
            // keys; otherwise each window ends at the next key.
            bool useMap = AverageDelta(supportedFrequencies) > 0.49M;
            Decimal lboundValue = minimumIccClockFreq;

            for (Int32 i = 0; i < supportedFrequencies.Count; ++i)
            {
                Decimal nextCutoff;

                Decimal currentFrequency = supportedFrequencies[i];
                Decimal nextFrequency = default(Decimal);

                if ((i + 1) == supportedFrequencies.Count)
                {
                    // The last key's window is effectively unbounded above, so every remaining raw
                    // value falls into it.
                    nextFrequency = Decimal.MaxValue;
                }
                else
                {
                    nextFrequency = supportedFrequencies[i + 1];
                }

                if (useMap)
                {
                    nextCutoff = currentFrequency + ((nextFrequency - currentFrequency) / 2.0M);
                }
                else
                {
                    nextCutoff = nextFrequency;
                }

                // The query is deferred and is evaluated again by Count, Max and ToList below.
                var matching = clockFrequencies.Where(iccVal =>
                    ((iccVal * FrequencyConversionRatio) >= lboundValue) &&
                    ((iccVal * FrequencyConversionRatio) < nextCutoff));

                // A skipped key leaves lboundValue unchanged, so its raw values are taken by the
                // next key's window.
                if (matching.Count() == 0)
                {
                    //This frequency couldn't be programmed with this ICC clock
                    continue;
                }

                var mapping = new FrequencyMapping()
                {
                    DisplayFrequency = Math.Round(supportedFrequencies[i], 3),
                    WriteFrequency = matching.Max(),
                    MappedFrequencies = matching.ToList(),
                };

                frequencyMapping.Add(mapping);

                //next matching window starts where the previous one ended
                lboundValue = nextCutoff;
            }

            return frequencyMapping;
        }

        /// <summary>
        /// The sum of neighbouring differences reduces to last minus first, so the result is that
        /// span over Count - 1; e.g. 100, 100.25, 100.5 gives 0.5 / 2 = 0.25. Fewer than two values
        /// give 0.
        /// </summary>
        private static Decimal AverageDelta(List<Decimal> values)
        {
            if (values.Count <= 1)
            {
                return 0.0M;
            }

            Decimal difference = 0.0M;

            Int32 advancementIterations = values.Count - 1;

            for (Int32 i = 0; i < advancementIterations; ++i)
            {
                difference += (values[i + 1] - values[i]);
            }

            return difference / (Decimal)advancementIterations;
        }

        /// <summary>
        /// Settable is false when only one frequency exists, since there is nothing to change to;
        /// Default mirrors the current value rather than a fixed one.
        /// </summary>
        private TuningControlData GetBclkTuningControlData()
        {
            return new TuningControlData()
            {
                ControlId = (UInt32)TuningControlID.BclkFrequency,
                RebootRequired = false,
                Settable = (this.bclkDescriptor.FrequencyMapping.Count() > 1),
                SupportedValues = this.bclkDescriptor.FrequencyMapping.Select(v => v.DisplayFrequency).ToList(),
                Active = this.bclkDescriptor.CurrentValue,
                Default = this.bclkDescriptor.CurrentValue,
                AtBoot = this.bclkDescriptor.BootValue,

            };
        }

        private class ClockDescriptor
        {
            public UInt32 ClockId { get; set; }
            public Decimal CurrentValue { get; set; }
            public UInt64 CurrentClockData { get; set; }
            public Decimal BootValue { get; set; }
            public UInt64 BootClockData { get; set; }
            public IEnumerable<FrequencyMapping> FrequencyMapping { get; set; }
        }

        /// <summary>
        /// Rounds each raw value to three decimals of MHz for display, e.g. 100016667 Hz becomes
        /// 100.017, while WriteFrequency keeps the exact raw value.
        /// </summary>
        private IEnumerable<FrequencyMapping> StraightFrequencyMap(IEnumerable<UInt64> clockFrequencies)
        {
            Contract.Assert(clockFrequencies != null, "clockFrequencies must not be null");

            List<FrequencyMapping> frequencyMapping = new List<FrequencyMapping>();

            foreach (UInt64 freq in clockFrequencies)
            {
                FrequencyMapping straightMapping = new FrequencyMapping()
                {
                    DisplayFrequency = Math.Round(freq * FrequencyConversionRatio, 3),
                    WriteFrequency = freq,
                    MappedFrequencies = new List<UInt64>() { freq }
                };

                frequencyMapping.Add(straightMapping);
            }

            return frequencyMapping;
        }

        /// <summary>
        /// Get dictionary of active frequency values per control Id
        /// </summary>
        /// <returns>Active frequency values per control Id</returns>
        public Dictionary<UInt32, Decimal> GetActiveValuesMap()
        {
            // Without a descriptor the dictionary is returned unchanged. The same instance is
            // returned on every call, so a caller holding it sees it cleared and refilled by later
            // calls.
            if (this.bclkDescriptor != null)
            {
                if (activeValues.Count > 0)
                {
                    activeValues.Clear();
                }
                PopulateHardwareAccessInfo();
            }

            return activeValues;
        }
        #endregion
    }
}

/*
 * Exposes a park/unpark tuning control for each P-core and E-core and applies changes through the
 * IPF service in batches. Construction registers the controls and seeds their values from
 * GetActiveValuesMap, which queries every park class except ParkOverride and folds the per-core
 * answers together. Write routes by control id. Ordinary ids are checked against the registered
 * controls and staged in a write cache, one reserved id empties that cache, and another commits
 * it. Committing splits the staged cores into a park list and an unpark list of HGS indices and
 * sends each list in one IPF call. Writes therefore depend on the HGS map and control list filled
 * during construction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IntelOverclockingSDK.Common;
using BravaRex.Common;
using BravaRex.HardwareAccessInterfaces;
using BravaRex.HardwareServices;
using static BravaRex.Common.TuningResult;
using static BravaRex.Common.CommonDefinitions;
using static IntelOverclockingSDK.Common.Constants;

namespace BravaRex.HardwareAccess
{
    /// <summary>
    /// Core Parking Controls are managed per core rather than per platform.
    /// </summary>
    public class CoreParkingControls : IHardwareAccessDevice
    {
        /// <summary>
        /// Reserved write-only ids that Write intercepts before any control lookup; they never
        /// appear in TuningControls. A batch is written as clear, then one write per core control,
        /// then commit.
        /// </summary>
        private const uint ParkingWriteClearControlId = 0xE0000002;
        private const uint ParkingWriteCommitControlId = 0xE0000004;

        private IPlatformInformation _platformInfo;
        private IIpfService _ipfService;

        /// <summary>
        /// Filled only during construction; it translates a control id into the HGS index the IPF
        /// calls take. Commit skips any staged id missing here, and GetTuningControlByID throws for
        /// it.
        /// </summary>
        private Dictionary<uint, uint> _controlIdToHgsIndex = new Dictionary<uint, uint>();
        /// <summary>
        /// Staged park states keyed by control id, so a second write to the same control replaces
        /// the first. CommitWriteCache reads it without emptying it, so entries stay until the
        /// clear id is written.
        /// </summary>
        private Dictionary<uint, uint> _controlIdToParkingStatusWriteCache = new Dictionary<uint, uint>();

        private List<TuningControlData> _tuningControls = new List<TuningControlData>();
        /// <summary>
        /// Translates the status strings returned by IPF into CoreParkingStatus values, with
        /// "Unknown" mapped to a sentinel forced into the enum by an unchecked cast. Strings not
        /// listed here make GetActiveValuesMap fall back to UnParked.
        /// </summary>
        private readonly Dictionary<string, CoreParkingStatus> CoreParkingStringToStatusMap = new Dictionary<string, CoreParkingStatus>
        {
            { "Parked",     CoreParkingStatus.Parked    },
            { "UnParked",   CoreParkingStatus.UnParked  },
            { "Unknown",    unchecked((CoreParkingStatus)0xDEADBEEF) },
        };

        /// <summary>
        /// Constructs the CoreParkingControls object.
        /// </summary>
        public CoreParkingControls(IPlatformInformation platformInfo, IIpfService ipfService)
        {
            Contract.Assert(platformInfo != null, "platformInfo must not be null");
            Contract.Assert(ipfService != null, "ipfService must not be null");

            _platformInfo = platformInfo;
            _ipfService = ipfService;

            // Registers the controls straight away, so IPF queries run inside the constructor.
            PopulateCoreParkingStatus(true);
        }

        private void PopulateCoreParkingStatus(bool isInit)
        {
            // An empty map, as returned when any class query fails, makes every control start as
            // UnParked through the fallback below.
            var activeValuesMap = GetActiveValuesMap();
            // Resolves the key whose value is UnParked; it only feeds the log text.
            string coreActiveStrValue = CoreParkingStringToStatusMap.FirstOrDefault(x => x.Value.Equals(CoreParkingStatus.UnParked)).Key;
            foreach (var core in _platformInfo.Cores.PhysicalCores)
            {
                // The index counts within the core's own architecture, so P-cores and E-cores look
                // up separate control-id tables; cores of any other architecture get no control.
                int physIndex = core.ArchPhysicalCoreIndex;
                uint curControlId;

                if (core.Arch == CoreArchitecture.P)
                {
                    curControlId = ControlIdHelper.ProcessorCoreParking[physIndex];
                }
                else if (core.Arch == CoreArchitecture.E)
                {
                    curControlId = ControlIdHelper.ProcessorECoreParking[physIndex];
                }
                else continue;

                // Cores absent from the map default to UnParked.
                decimal activeStatus = activeValuesMap.TryGetValue(curControlId, out decimal status) ? status : (decimal)CoreParkingStatus.UnParked;

                if (isInit) 
                {
                    // The checked cast throws OverflowException instead of wrapping when HgsIndex
                    // does not fit in a uint.
                    _controlIdToHgsIndex[curControlId] = checked((uint)core.HgsIndex);
                    // Active, AtBoot and Default all take the status read at startup, and
                    // SupportedValues limits later writes to UnParked and Parked.
                    _tuningControls.Add(new TuningControlData
                    {
                        Active = activeStatus,
                        AtBoot = activeStatus,
                        ControlId = curControlId,
                        Default = activeStatus,
                        Settable = true,
                        SupportedValues = new List<decimal> { (decimal)CoreParkingStatus.UnParked, (decimal)CoreParkingStatus.Parked }
                    });
                    var addedControl = _tuningControls[_tuningControls.Count - 1];
                    Log.LogInformation($"New Tuning Control Data:  ControlId : {addedControl.ControlId}, Active status value : {addedControl.Active} ({coreActiveStrValue}),"
                        + $" Supported Values : {string.Join(", ", addedControl.SupportedValues)}");
                }
            }
        }

        private TuningResult AddToWriteCache(uint controlId, decimal value)
        {
            TuningResult tuningResult = new TuningResult();
            // Ids with no registered control fall through with the default TuningResult and
            // nothing staged.
            var coreControlParkingControl = _tuningControls.FirstOrDefault(v => v.ControlId == controlId);
            if (coreControlParkingControl != null) 
            {
                // Only a supported value is staged; anything else returns
                // TargetValueIsNotSupported and leaves any earlier staged value for that id in
                // place.
                if (coreControlParkingControl.SupportedValues.Contains(value))
                {
                    _controlIdToParkingStatusWriteCache[controlId] = (uint)value;
                } 
                else
                {
                    tuningResult = new TuningResult(TuningErrorCode.TargetValueIsNotSupported);
                }
            }

            return tuningResult;
        }

        private TuningResult SetCoreParkingStatus(List<uint> coreIndices, CoreActionsKey coreParkAction)
        {
            TuningResult tuningResult = new TuningResult();
            
            // An empty list skips the IPF call and returns the default result; otherwise the
            // service's IsSuccessful flag becomes Success or Failure.
            if (coreIndices.Count > 0)
            {
                return _ipfService.SetCoreParkingStatus(coreIndices, coreParkAction).IsSuccessful ? new TuningResult(TuningErrorCode.Success) : new TuningResult(TuningErrorCode.Failure);
            }

            return tuningResult;
        }

        private TuningResult CommitWriteCache()
        {
            TuningResult parkedCoreResult = new TuningResult();
            TuningResult unParkedCoreResult = new TuningResult();

            // Committing an empty cache makes no IPF call.
            if (_controlIdToParkingStatusWriteCache.Count == 0)
                return parkedCoreResult;

            List<uint> coreIndicesToPark = new List<uint>();
            List<uint> coreIndicesToUnpark = new List<uint>();

            try
            {
                foreach (var item in _controlIdToParkingStatusWriteCache)
                {
                    // Staged ids without an HGS index are logged and left out of both lists.
                    if (!_controlIdToHgsIndex.TryGetValue(item.Key, out uint hgsIndex))
                    {
                        Log.LogError($"Control ID {item.Key} not found in HGS index map.");
                        continue;
                    }

                    // Values other than Parked and UnParked are dropped, though AddToWriteCache
                    // only stages those two.
                    if (item.Value == (uint)CoreParkingStatus.Parked)
                        coreIndicesToPark.Add(hgsIndex);
                    else if (item.Value == (uint)CoreParkingStatus.UnParked)

                        coreIndicesToUnpark.Add(hgsIndex);
                }

                // Parking is sent before unparking, and a park failure is only logged, so the
                // unpark call still runs.
                if (coreIndicesToPark.Any())
                {
                    parkedCoreResult = SetCoreParkingStatus(coreIndicesToPark, CoreActionsKey.Park);

                    if (parkedCoreResult.GeneralCode != TuningErrorCode.Success)
                    {
                        Log.LogError("Failed to Park cores, error code:" + parkedCoreResult.GeneralCode.ToString());
                    }
                }

                if (coreIndicesToUnpark.Any())
                {
                    unParkedCoreResult = SetCoreParkingStatus(coreIndicesToUnpark, CoreActionsKey.Unpark);

                    if (unParkedCoreResult.GeneralCode != TuningErrorCode.Success)
                    {
                        Log.LogError("Failed to Unpark cores, error code:" + unParkedCoreResult.GeneralCode.ToString());
                    }
                }
            }
            catch (Exception exception)
            {
                Log.LogError("Failed to write core parking status - " + parkedCoreResult.GeneralCode.ToErrorName());
                Log.LogError(exception.StackTrace);
                // An exception marks the park result as Failure before both results are merged.
                parkedCoreResult = new TuningResult(TuningErrorCode.Failure);
            }

            return TuningResult.Merge(parkedCoreResult, unParkedCoreResult);
        }

        /// <summary>
        /// See `AccessManager.IsDefaultValueSuppliedForGroup()`.
        /// </summary>
        public bool SuppliesDefaultValue { get { return false; } }

        /// <summary>
        /// Indicates to the AccessManager that this device will not change.
        /// </summary>
        public bool IsRealTimeDevice { get { return false; } }

        /// <summary>
        /// `false` - this device doesn't listen for value changes from other devices.
        /// </summary>
        public bool PromiscuousListener { get { return false; } }

        /// <summary>
        /// Return this device's TuningControls.
        /// </summary>
        public IEnumerable<TuningControlData> TuningControls
        {
            // Returns the live list built during construction, not a copy.
            get { return _tuningControls; }
        }

        /// <summary>
        /// Writes the value to the corresponding Core Parking Control.
        /// </summary>
        /// <param name="controlId">The ID of the control to write</param>
        /// <param name="value">The value to write to the control</param>
        /// <returns>The result of the write</returns>
        public TuningResult Write(uint controlId, decimal value)
        {
            TuningResult tuningResult = new TuningResult();
            // Clearing returns the default result; commit and staging return whatever
            // CommitWriteCache and AddToWriteCache report.
            if (controlId == ParkingWriteClearControlId) 
            {
                _controlIdToParkingStatusWriteCache.Clear();
            } 
            else if (controlId == ParkingWriteCommitControlId) 
            {
                tuningResult = CommitWriteCache();
            } 
            else 
            {
                tuningResult = AddToWriteCache(controlId, value);
            }

            return tuningResult;
        }

        /// <summary>
        /// Gets the value for a Core Parking Control.
        /// </summary>
        /// <param name="controlId">The ID of the control to get</param>
        /// <returns>The core parking status value for this control</returns>
        public decimal GetTuningControlByID(uint controlId)
        {
            decimal retCoreStatus;
            // Resolves the key of the sentinel entry and returns that entry's value as the
            // control's status.
            string unknownValue = CoreParkingStringToStatusMap.FirstOrDefault(x => (uint)x.Value == 0xDEADBEEF).Key;
            retCoreStatus = (decimal)(uint)CoreParkingStringToStatusMap[unknownValue];
            // Indexing throws KeyNotFoundException for a control id not registered at
            // construction.
            uint hgsIndex = _controlIdToHgsIndex[controlId];
            CoreParkingResponse activeStatus = _ipfService.GetCoreParkingStatus(new uint[] { hgsIndex }, (uint)CoreParkClassType.ParkOverride);
            return retCoreStatus;
        }

        /// <summary>
        /// Return the map of the controlIds to its CoreParking value.
        /// </summary>
        public Dictionary<uint, decimal> GetActiveValuesMap()
        {
            Dictionary<uint, decimal> activeValues = new Dictionary<uint, decimal>();
            List<string> retVals = null;
            // Indices cover every physical core in PhysicalCores order, including cores that get
            // no control, so each returned status array lines up with that order.
            var indicies = _platformInfo.Cores.PhysicalCores.Select(core => checked((uint)core.HgsIndex)).ToList();

            // Every CoreParkClassType except ParkOverride is queried.
            var classTypes = Enum.GetValues(typeof(CoreParkClassType))
                                 .Cast<CoreParkClassType>()
                                 .Where(ct => ct != CoreParkClassType.ParkOverride)
                                 .ToList();

            try
            {
                CoreParkingResponse response;

                foreach (CoreParkClassType classType in classTypes)
                {
                    // Any failed class query returns an empty map at once, discarding the classes
                    // already read.
                    if (TryGetCoreParkingClassValues(indicies, classType, out response)) 
                    { 
                        if (retVals == null) 
                        {
                            retVals = new List<string>(response.Status);
                        }
                        else 
                        {
                            // Folds each class into the running per-core result: a new "Unknown"
                            // wins, matching answers are kept, and any disagreement becomes
                            // "UnParked". For example, running [Parked, Parked, UnParked] with new
                            // [Parked, UnParked, Unknown] gives [Parked, UnParked, Unknown], so a
                            // core ends Parked only if every class reported Parked.
                            retVals = retVals.Zip(response.Status, (a, b) => b == "Unknown" ? "Unknown" : a == b ? a : "UnParked").ToList();
                        }
                    } else 
                    {
                        return activeValues;
                    }
                }

                foreach (var core in _platformInfo.Cores.PhysicalCores) 
                {
                    uint controlId;

                    if (core.Arch == CoreArchitecture.P)
                    {
                        controlId = ControlIdHelper.ProcessorCoreParking[core.ArchPhysicalCoreIndex];
                    }
                    else if (core.Arch == CoreArchitecture.E)
                    {
                        controlId = ControlIdHelper.ProcessorECoreParking[core.ArchPhysicalCoreIndex];
                    }
                    else continue;

                    CoreParkingStatus coreStatus;

                    // retVals is indexed by PhysicalCoreIndex, so that index must match the core's
                    // position in PhysicalCores. retVals stays null only when no class types were
                    // queried. "Unknown" is a key of the map, so it stores the sentinel rather
                    // than the fallback.
                    if (retVals != null && CoreParkingStringToStatusMap.TryGetValue(retVals[core.PhysicalCoreIndex], out coreStatus))
                    {
                        activeValues[controlId] = (decimal)(uint)coreStatus;
                    }
                    else
                    {
                        Log.LogError($"Failed to get core parking status. Unknown value on core: {core.PhysicalCoreIndex}");
                        activeValues[controlId] = (decimal)CoreParkingStatus.UnParked;
                    }
                }  
            }
            catch (Exception exception)
            {
                // An exception is logged, and the map built so far, possibly partial, is returned.
                Log.LogError("Failed to get core parking status.");
                Log.LogError(exception.ToString());
            }
            
            return activeValues;
        }

        /// <summary>
        /// Succeeds only when IPF reports success and returns one status per physical core;
        /// response is assigned even on failure.
        /// </summary>
        private bool TryGetCoreParkingClassValues(List<uint> hgsIndicies, CoreParkClassType classType, out CoreParkingResponse response)
        {
            response = _ipfService.GetCoreParkingStatus(hgsIndicies, (uint)classType, true);

            if (!response.IsSuccessful) { 
                Log.LogError($"Failed to get core parking status for {classType}");
                return false;
            }

            if (response.Status.Length != _platformInfo.Cores.PhysicalCores.Count())
            {
                Log.LogError($"Failed to get core parking status. Expected {_platformInfo.Cores.PhysicalCores.Count()} values, but received {response.Status.Length} values.");
                return false;
            }

            return true;
        }
    }
}

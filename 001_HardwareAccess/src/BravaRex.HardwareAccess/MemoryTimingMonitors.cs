/*
 * Exposes memory timing monitors with lower and upper bounds per monitor type, and reads a value
 * by masking a bit field out of a register word and optionally converting it. With _supported
 * false, as the constructor sets it, the monitor list stays empty, MonitorsReady stays false and
 * every current-value request returns 0. When enabled, the constructor derives the populated
 * channels from slot indices, reads a revision value and the DRAM type, and creates an empty read
 * mapping before InitializeMonitorData runs.
 */
using BravaRex.Common;
using BravaRex.HardwareAccessInterfaces;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BravaRex.HardwareAccess {
    /// <summary>
    /// Describes one timing field: its first bit, its width in bits, and an optional converter
    /// applied to the extracted value.
    /// </summary>
    internal class MchbarReadDescription {
        public int startBit;
        public int length;
        public Func<uint, uint> converter;
    }

    public class MemoryTimingMonitors : IHardwareMonitorAccess {
        /// <summary>
        /// Resolves both dependencies from the IoC container and passes them to the main
        /// constructor.
        /// </summary>
        public MemoryTimingMonitors()
            : this(IoC.Resolve<IPlatformInformation>(), IoC.Resolve<ISPDAccess>()) {
            // no-op
        }

        /// <summary>
        /// Lower and upper bounds that MakeMonitorData attaches to each monitor. Both maps need an
        /// entry for every monitor type used, and the two maps list the same six types.
        /// </summary>
        Dictionary<MonitorIdHelper.RealTimeMemoryMonitors, decimal> _monitorMinimums =
            new Dictionary<MonitorIdHelper.RealTimeMemoryMonitors, decimal>()
            {

                {MonitorIdHelper.RealTimeMemoryMonitors.Command_Rate_CR, 1},
                {MonitorIdHelper.RealTimeMemoryMonitors.Read_Preamble_tRDPRE, 5},
                {MonitorIdHelper.RealTimeMemoryMonitors.Read_Preamble_Training_Mode_tRDPRE_PT, 28},
                {MonitorIdHelper.RealTimeMemoryMonitors.Write_Preamble_Delay_tWRPRE, 8},
                {MonitorIdHelper.RealTimeMemoryMonitors.Refresh_Cycle_Time_tRFC, 50},
                {MonitorIdHelper.RealTimeMemoryMonitors.Write_Preamble_tWRPRE, 8},
            };

        Dictionary<MonitorIdHelper.RealTimeMemoryMonitors, decimal> _monitorMaximums =
            new Dictionary<MonitorIdHelper.RealTimeMemoryMonitors, decimal>() {
                {MonitorIdHelper.RealTimeMemoryMonitors.Command_Rate_CR, 3},
                {MonitorIdHelper.RealTimeMemoryMonitors.Read_Preamble_tRDPRE, 31},
                {MonitorIdHelper.RealTimeMemoryMonitors.Read_Preamble_Training_Mode_tRDPRE_PT, 64},
                {MonitorIdHelper.RealTimeMemoryMonitors.Write_Preamble_Delay_tWRPRE, 63},
                {MonitorIdHelper.RealTimeMemoryMonitors.Refresh_Cycle_Time_tRFC, 1000},
                {MonitorIdHelper.RealTimeMemoryMonitors.Write_Preamble_tWRPRE, 63},
            };

        private IPlatformInformation _platformInformation;
        private bool _supported;
        private ISPDAccess _spdAccess;
        private Dictionary<uint, MchbarReadDescription> _mchbarReadMapping;
        private IEnumerable<int> _populatedChannels;

        private List<HardwareMonitorData> _monitorData = null;

        public MemoryTimingMonitors(IPlatformInformation platformInformation, ISPDAccess spdAccess) {
            _platformInformation = platformInformation;
            _spdAccess = spdAccess;
            MonitorsReady = false;
            _supported = false; // Disabled; can be re-enabled if required.

            if (_supported) {
                // Channels are deduplicated, so slots 0 and 2 count once, as channel 0.
                _populatedChannels = _spdAccess.Slots.Select(x => SlotIndexToChannel(x.Index))
                                               .Distinct();
                IOcMailboxAccess ocmb = IoC.Resolve<IOcMailboxAccess>();
                uint cpuRevision = ocmb.ReadMailboxValue(0xB9, true);
                DRAMType dramType = GetInstalledDRAMType();

                _mchbarReadMapping = new Dictionary<uint, MchbarReadDescription>();

                // At revision 2 or above only a warning is logged. The mapping stays empty, so
                // every value read logs an error and returns 0.
                if (cpuRevision >= 2) {
                    Log.LogWarning(string.Format(
                                                 "Processor Family {0} not supported by read only memory controls.",
                                                 _platformInformation.ProcessorFamily));
                }
            }

            InitializeMonitorData();
        }

        public IEnumerable<HardwareMonitorData> AvailableMonitors {
            get {
                return _monitorData;
            }
        }

        public bool MonitorsReady { get; private set; }

        /// <summary>
        /// The list is always created, so AvailableMonitors is not null after construction.
        /// Readiness follows _supported.
        /// </summary>
        private void InitializeMonitorData() {
            _monitorData = new List<HardwareMonitorData>();

            if (_supported) {
                MonitorsReady = true;
            }
        }

        /// <summary>
        /// Builds the monitor id from type, channel and controller. A type missing from either
        /// bounds map throws KeyNotFoundException.
        /// </summary>
        private HardwareMonitorData MakeMonitorData(MonitorIdHelper.RealTimeMemoryMonitors controlType,
                                                    int channel, int controller) {
            return new HardwareMonitorData {
                                               MonitorId =
                                                   MonitorIdHelper.GetRealTimeMemoryMonitorId(
                                                       type: controlType,
                                                       channel: channel,
                                                       controller: controller),
                                               Min = _monitorMinimums[controlType],
                                               Max = _monitorMaximums[controlType]
                                           };
        }

        /// <summary>
        /// Mixed DRAM types throw, no slots give Unknown, and otherwise the single shared type is
        /// returned.
        /// </summary>
        private DRAMType GetInstalledDRAMType() {
            IEnumerable<DRAMType> typeList = _spdAccess.Slots.Select(x => x.DRAMType)
                                                       .Distinct();

            if (typeList.Count() > 1) {
                throw new InvalidOperationException(
                    "More than one DRAM type found among installed memory modules. This shouldn't be possible.");
            }

            if (typeList.Count() == 0) {
                return DRAMType.Unknown;
            }

            return typeList.First();

        }

        /// <summary>
        /// Slots alternate between two channels: 0 and 2 map to channel 0, 1 and 3 map to channel
        /// 1, and any other index throws.
        /// </summary>
        private int SlotIndexToChannel(int slotIndex) {
            switch (slotIndex) {
                case 0:
                case 2:
                    return 0;

                case 1:
                case 3:
                    return 1;

                default:
                    throw new IndexOutOfRangeException(
                        "Maximum slot index of 3 supported.");
            }
        }

        /// <summary>
        /// Builds a mask over bits startBit through startBit+length-1 and shifts the field down to
        /// bit 0. For example, startBit 4 with length 3 gives mask 0x70 and a raw result of 0 to 7
        /// before the converter. An id without a descriptor logs an error and returns 0.
        /// </summary>
        private decimal GetMonitorValue(uint controlId) {
            if (_mchbarReadMapping.ContainsKey(key: controlId)) {
                MchbarReadDescription descriptor = _mchbarReadMapping[key: controlId];
                uint mchbarValue = 0;
                uint mask = 0;

                for (int i = descriptor.startBit; i < checked(descriptor.startBit + descriptor.length); ++i) {
                    mask = mask | ((uint)1 << i);
                }

                uint controlValue = (mchbarValue & mask) >> descriptor.startBit;
                controlValue = ((descriptor.converter == null)
                                    ? controlValue
                                    : descriptor.converter(controlValue));

                return (decimal)controlValue;
            }

            Log.LogError(
                string.Format("Failed to find MCHBAR address for control {0}", controlId));

            return decimal.Zero;
        }

        public decimal GetMonitorCurrentValue(uint monitorId) {
            // Returns 0 unless the id is among the listed monitors and monitors are ready. Both
            // checks run before the descriptor lookup.
            if (_monitorData.Select(x => x.MonitorId)
                            .Contains(item: monitorId) &&
                MonitorsReady) {
                return GetMonitorValue(controlId: monitorId);
            }

            return decimal.Zero;
        }

        public void StartMonitors() {
        }

        public void UpdatePollingPeriod(int period) {
            // currently not supported
        }

        void IHardwareMonitorAccess.StopMonitors() {
        }

        /// <summary>
        /// Converter for a command-rate field: raw 0 reads as 1 and raw 2 reads as 3. The checked
        /// addition throws at uint.MaxValue.
        /// </summary>
        private static uint CommandRateConverter(uint originalValue) {
            return checked(originalValue + 1);
        }
    }
}

namespace BravaRex.HardwareAccess
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using BravaRex.Common;
    using BravaRex.HardwareAccessInterfaces;
    using BravaRex.HardwareServices;

    using Microsoft.Practices.Unity;

    /// <summary>
    /// This class provides monitors to get Nominal TDP Power Monitor for IVT Mobile CPUs
    /// </summary>
    public class IvbConfigTdpMonitors : IHardwareMonitorAccess
    {
        /// <summary>
        /// Bit 15 of the MMIO limit word: the limit is enabled.
        /// </summary>
        private const uint MmioTdpEnableMask = 0x8000;

        /// <summary>
        /// Bits 14:0 hold the limit. 0x8078 reads as enabled with a value of 120 units.
        /// </summary>
        private const uint MmioTdpDataMask = 0x7FFF;

        private readonly IPlatformInformation platformInfo;

        private readonly IMsrAccess msrAccess;

        private readonly IMchBarService mmioService;

        private bool monitorsSupported;
        private bool monitorsReady;

        /// <summary>
        /// Stays 1 unless Initialize reads the unit MSR.
        /// </summary>
        private decimal powerUnits = 1;

        /// <summary>
        /// Initializes a new instance of the <see cref="IvbConfigTdpMonitors"/> class.
        /// </summary>
        /// <param name="platformInfo">A platform information interface</param>
        /// <param name="msrAccess">An MSR Access interface</param>
        /// <param name="mmioService">An MMIO Service interface</param>
        public IvbConfigTdpMonitors(IPlatformInformation platformInfo, IMsrAccess msrAccess, IMchBarService mmioService)
        {
            Contract.Assert(platformInfo != null, "platformInfo must not be null");
            Contract.Assert(msrAccess != null, "msrAccess must not be null");
            Contract.Assert(mmioService != null, "mmioService must not be null");

            this.platformInfo = platformInfo;
            this.msrAccess = msrAccess;
            this.mmioService = mmioService;
        }

        /// <summary>
        /// Gets a list of hardware monitors provided by an implementor of this interface.
        /// </summary>
        /// <remarks>
        /// An implementation of this interface may provide many of these, each of which
        /// has a unique identifier value, mapping to a particular hardware resource.
        /// </remarks>
        public IEnumerable<HardwareMonitorData> AvailableMonitors
        {
            get
            {
                if (!this.monitorsSupported)
                {
                    return new HardwareMonitorData[0];
                }

                return new[]
                       {
                           new HardwareMonitorData
                           {
                               MonitorId = TdpMonitorIds.SustainedPowerLimit,
                               Min = 0,
                               Max = 4096
                           },
                           new HardwareMonitorData
                           {
                               MonitorId = TdpMonitorIds.BurstPowerLimit,
                               Min = 0,
                               Max = 4096
                           }
                       };
            }
        }

        /// <summary>
        /// Gets a value indicating whether the implementation is ready to provide monitor data
        /// </summary>
        public bool MonitorsReady
        {
            get
            {
                return this.monitorsReady;
            }
        }

        /// <summary>
        /// Obtains a monitor reading for a given monitor ID
        /// </summary>
        /// <param name="monitorId">The target monitor to read from</param>
        /// <returns>Monitor's current reading</returns>
        public decimal GetMonitorCurrentValue(uint monitorId)
        {
            // Also 0 for unknown ids and for any read failure.
            if (!this.monitorsSupported)
            {
                return 0;
            }

            decimal tdp;

            try
            {
                switch (monitorId)
                {
                    default:
                        tdp = 0;
                        break;
                    case TdpMonitorIds.CurrentConfigTdp:
                        // The raw MSR count is scaled to watts by powerUnits.
                        tdp = this.msrAccess.ReadMsr(MsrFieldId.PkgPL1) * this.powerUnits;
                        break;
                    case TdpMonitorIds.SustainedPowerLimit:
                        // Use MMIO PL1 clamped by MSR level
                        uint readData = this.mmioService.ReadMchBarOffset(MchBarOffset.TdpLimitPl1Value, 2);

                        // MSR Read
                        ulong msrValue = this.msrAccess.ReadMsr(MsrFieldId.PkgPL1);

                        // MMIO enable flag
                        bool mmioEnabled = (readData & MmioTdpEnableMask) != 0;

                        // [14:0] TDP Limit (Processor_Pl1)
                        uint mmioValue = readData & MmioTdpDataMask;

                        // MMIO value needs to be clamped by the MSR value, scaled by power units
                        if (mmioValue != 0 && mmioEnabled)
                        {
                            // Return clamped value
                            tdp = Math.Min(mmioValue, msrValue) * this.powerUnits;
                        }
                        else
                        {
                            // Return MSR value
                            tdp = msrValue * this.powerUnits;
                        }

                        break;
                    // Same rule as PL1, using the PL2 registers.
                    case TdpMonitorIds.BurstPowerLimit:
                        // Use MMIO PL2 clamped by MSR level
                        uint readData2 = this.mmioService.ReadMchBarOffset(MchBarOffset.TdpLimitPl2Value, 2);

                        // MSR Read
                        ulong msrValue2 = this.msrAccess.ReadMsr(MsrFieldId.PkgPL2);

                        // MMIO enable flag
                        bool mmioEnabled2 = (readData2 & MmioTdpEnableMask) != 0;

                        // [14:0] TDP Limit (Processor_Pl2)
                        uint mmioValue2 = readData2 & MmioTdpDataMask;

                        // MMIO value needs to be clamped by the MSR value, scaled by power units
                        if (mmioValue2 != 0 && mmioEnabled2)
                        {
                            // Return clamped value
                            tdp = Math.Min(mmioValue2, msrValue2) * this.powerUnits;
                        }
                        else
                        {
                            // Return MSR value
                            tdp = msrValue2 * this.powerUnits;
                        }

                        break;
                }
            }
            catch (Exception e)
            {
                Log.LogError(e + "Exception caught while reading config TDP monitor");
                tdp = 0;
            }

            return tdp;
        }

        /// <summary>
        /// Initialize this component after construction.
        /// </summary>
        [InjectionMethod]
        public void Initialize()
        {
            // This monitor is only supported on IVB client CPUs with configurable TDP
            this.monitorsSupported = this.platformInfo.ProcessorFamily == ProcessorFamily.Core_IvyBridgeClient && this.platformInfo.IsConfigTdpSupported;

            if (this.monitorsSupported)
            {
                Log.LogImportant("Initializing IVB Configurable TDP Monitors");

                // Obtain the TDP units
                // Accuracy MSR PKG_POWER_SKU_UNIT
                ulong regData64 = this.msrAccess.ReadMsr(MsrFieldId.PackagePowerSkuUnit);
                // The unit is 1/2^n per count: n = 3 gives 0.125.
                this.powerUnits = 1 / (decimal)Math.Pow(2, regData64);
            }

            // Ready is set even when unsupported; reads then return 0 and no monitors are listed.
            this.monitorsReady = true;
            Log.LogImportant("IVB Configurable TDP Monitors Initialized");
        }

        /// <summary>
        /// Starts the providing monitor data (if this implementation performs any active monitoring).
        /// </summary>
        public void StartMonitors()
        {
            // Do nothing
        }

        /// <summary>
        /// Stops the proving of any monitor data.
        /// </summary>
        public void StopMonitors()
        {
            // Do nothing
        }
    }
}

/*
 * Feeds the ring domain's ratio, voltage override and offset limits and mailbox ids to the shared
 * base class, and reads and writes the ring ratio through the platform service's uncore ratio
 * values. It reports support only when all three capability mailboxes read nonzero, and adds no
 * controls of its own.
 */
namespace BravaRex.HardwareAccess.VFDomainAccess
{
	using System;
	using System.Collections.Generic;
	using BravaRex.Common;
	using BravaRex.HardwareServices;

	internal class RingVoltageFrequencyTuning : DomainVoltageFrequencyTuning
	{
		/// <summary>
		/// The ratio bounds are lambdas, so the container lookup and the read run each time a bound
		/// is asked for, not when this static field is built.
		/// </summary>
		private static VFDomainInfo RING_INFO = new VFDomainInfo()
		{
			RatioControlId = 76,
			RatioMailboxId = 8,
			MinRatio = () => IoC.Resolve<IIpfService>().GetUintValue("Platform.SOC.Info.MaxEfficiencyRatio", true),
			MaxRatio = () => IoC.Resolve<IOcMailboxAccess>().ReadMailboxValue(26, true),

			OverrideControlId = 77,
			OverrideMailboxId = 9,
			OverrideMaximumMailboxId = 32007,
			OverrideFloorMailboxId = 194,
			MaximumVoltageOverride = 2.0M,
			MinimumVoltageOverride = .5M,

			OffsetControlId = 79,
			OffsetMailboxId = 11,
			OffsetFloorMailboxId = 195,
			MaximumVoltageOffset = 999,
			MinimumVoltageOffset = -1000,

			ModeControlId = 78,
			ModeMailboxId = 10,
		};

		private IIpfService _ipfService;

		private bool _supported = false;

		public RingVoltageFrequencyTuning(IOcMailboxAccess ocmb, IPlatformInformation platformInfo, IIpfService ipfService) : base(RING_INFO, ocmb, platformInfo)
		{
			// A capability mailbox that reads zero marks that feature absent, and all three must
			// be present.
			bool ratioSupported = ocmb.ReadMailboxValue(28, true) > 0;
			bool overrideSupported = ocmb.ReadMailboxValue(29, true) > 0;
			bool offsetSupported = ocmb.ReadMailboxValue(27, true) > 0;

			this._supported = ratioSupported && overrideSupported && offsetSupported;

			this._ipfService = ipfService;
		}

		protected override decimal AlternativeRatioReadMethod()
		{
			return this._ipfService.GetUintValue("Platform.SOC.Overclocking.Performance.UncoreMaxRatio", true);
		}

		protected override TuningErrorCode AlternativeRatioWriteMethod(decimal writeValue)
		{
			try
			{
				// Writing the same value as both the maximum and minimum uncore ratio pins the
				// ring to one ratio: 40 sets both to 40. The cast drops any fraction. If the
				// second write throws, the first stays applied.
				this._ipfService.SetValue("Platform.SOC.Overclocking.Performance.UncoreMaxRatio", (uint)writeValue);
				this._ipfService.SetValue("Platform.SOC.Overclocking.Performance.UncoreMinRatio", (uint)writeValue);
				return TuningErrorCode.Success;
			}
			catch (Exception)
			{
				return TuningErrorCode.UnknownException;
			}
		}

		protected override bool IsSupported()
		{
			return this._supported;
		}

		protected override Dictionary<uint, TuningControlData> CreateAdditionalControls()
		{
			return new Dictionary<uint, TuningControlData>();
		}

		protected override void GetActiveValuesMapForAdditionalControls(Dictionary<uint, decimal> values)
		{
		}

		protected override bool WriteCacheOverride(uint controlId, decimal value)
		{
			// Returns false for every control id, since this domain defines no extra controls to
			// intercept.
			return false;
		}
	}
}

namespace BravaRex.HardwareAccess.VFDomainAccess
{
	using System;
	using System.Collections.Generic;
	using System.Linq;

	using BravaRex.Common;
	using BravaRex.HardwareServices;

	/// <summary>
	/// What operation mode is NGU operational in?
	/// </summary>
	internal enum NGURatioMode
	{
		Static = 0,
		Dynamic = 1
	}

	internal class NGUVoltageFrequencyTuning : DomainVoltageFrequencyTuning
	{
		/// <summary>
		/// Bits 8-15 of the SagvConfiguration value hold the NGU ratio. For example, 0x1A2B &amp;
		/// 0xFF00 gives 0x1A00, and shifting right by 8 gives 26.
		/// </summary>
		private const uint NGU_BIOS_MAILBOX_MASK = 65280;
		private const int NGU_BIOS_MAILBOX_OFFSET = 8;
		private const uint NGU_RATIO_MODE_CONTROL_ID = 32004;

		private IIpfService _ipfService;

		/// <summary>
		/// MinRatio is fixed at 6. MaxRatio resolves IOcMailboxAccess and reads mailbox 209 on
		/// every call.
		/// </summary>
		private static VFDomainInfo NGU_INFO = new VFDomainInfo()
		{
			RatioControlId = 32000,
			RatioMailboxId = 200,
			MinRatio = () => 6,
			MaxRatio = () => IoC.Resolve<IOcMailboxAccess>().ReadMailboxValue(209, true),

			OverrideControlId = 32001,
			OverrideMailboxId = 201,
			OverrideFloorMailboxId = 204,
			OverrideMaximumMailboxId = 32008,
			MaximumVoltageOverride = 2.0M,
			MinimumVoltageOverride = .5M,

			OffsetControlId = 32003,
			OffsetMailboxId = 203,
			OffsetFloorMailboxId = 205,
			MaximumVoltageOffset = 999,
			MinimumVoltageOffset = -1000,

			ModeControlId = 32002,
			ModeMailboxId = 202,
		};

		private bool _dynamicRatioMode = false;

		private bool _supported = false;

		public NGUVoltageFrequencyTuning(IOcMailboxAccess ocmb, IPlatformInformation platformInfo, IIpfService ipfService) : base(NGU_INFO, ocmb, platformInfo)
		{
			this._ipfService = ipfService;

			// The domain counts as supported only if all three capability mailboxes report
			// nonzero.
			bool ratioSupported = ocmb.ReadMailboxValue(206, true) > 0;
			bool overrideSupported = ocmb.ReadMailboxValue(207, true) > 0;
			bool offsetSupported = ocmb.ReadMailboxValue(208, true) > 0;

			this._supported = ratioSupported && overrideSupported && offsetSupported;
		}

		protected override decimal AlternativeRatioReadMethod()
		{
			// Each source returns 0 when it has no ratio. The nonzero source wins. If both are
			// set, the lower wins: OC 30 and BIOS 28 return 28.
			uint sagvRatio_from_biosMailbox = GetBiosMailboxRatio();
			uint cxRatio_from_oc_mailbox = this._ocmb.ReadMailboxValue(NGU_INFO.RatioMailboxId, true);

			// Default Ratio is assumed from the other source otherwise
			if (cxRatio_from_oc_mailbox == 0 && sagvRatio_from_biosMailbox == 0)
			{
				// If we're in this situation, then something went wrong.  We flat out are going to assume 26.
				return 26;
			}
			else if (sagvRatio_from_biosMailbox == 0)
			{
				// If OC mailbox is populated then use that 1st and this is the where majority of cases will land currently 
				return cxRatio_from_oc_mailbox;
			}
			else if (cxRatio_from_oc_mailbox == 0)
			{
				// BIOS mailbox only has values we assign to it so we keep this builtin assumption here
				// CPU can never return a ratio of 63; this is driver-only value
				// Take the ratio value of 26 and it will go through the same re-application of ratio & VID on cold-boot later
				if (sagvRatio_from_biosMailbox == 63)
				{
					BravaRex.Common.Log.LogImportant("NGU RATIO Default assume 26");
					sagvRatio_from_biosMailbox = 26;
				}
				return sagvRatio_from_biosMailbox;
			}

			// If either source is not honored, we need to use the minimum of the two values
			return Math.Min(cxRatio_from_oc_mailbox, sagvRatio_from_biosMailbox);
		}

		protected override TuningErrorCode AlternativeRatioWriteMethod(decimal writeValue)
		{
			try
			{
				// In dynamic mode the BIOS field must stay 0, because any nonzero ratio written
				// here would read back as static mode.
				if (!this._dynamicRatioMode)
				{
					SetBiosMailboxRatio(writeValue);
				}
			}
			catch (Exception e)
			{
				Log.LogError("Failed to write value for NGU Ratio");
				Log.LogError(e);
				return TuningErrorCode.UnknownException;
			}

			return TuningErrorCode.Success;
		}

		protected override Dictionary<uint, TuningControlData> CreateAdditionalControls()
		{
			var ret = new Dictionary<uint, TuningControlData>();

			uint biosMbRatio = this.GetBiosMailboxRatio();
			// 1 is Dynamic and 0 is Static, matching NGURatioMode.
			decimal mode = biosMbRatio == 0 ? 1 : 0; // RSP BIOS Mailbox with value 0 means dynamic.

			ret.Add(NGU_RATIO_MODE_CONTROL_ID, new TuningControlData()
			{
				Active = mode,
				AtBoot = mode,
				ControlId = NGU_RATIO_MODE_CONTROL_ID,
				Default = mode,
				Settable = this._platformInfo.OverclockingIsEnabled,
				SupportedValues = new List<decimal>()
					{
						decimal.Zero, // Static
						decimal.One,  // Dynamic
					}
			});


			return ret;
		}

		protected override bool IsSupported()
		{
			return this._supported;
		}

		protected override bool WriteCacheOverride(uint controlId, decimal value)
		{
			if (controlId == NGU_RATIO_MODE_CONTROL_ID)
			{
				bool requestedValue = value == decimal.One;
				// The BIOS mailbox is touched only when the mode actually changes, so repeating
				// the same mode writes nothing.
				if (requestedValue != this._dynamicRatioMode)
				{
					this._dynamicRatioMode = requestedValue;

					if (this._dynamicRatioMode)
					{
						// 0 in the BIOS ratio field is what marks dynamic mode.
						SetBiosMailboxRatio(0);
					}
					else
					{
						decimal ratioToApply = 0;
						// A pending cached ratio is preferred over the active value. Note that the
						// cache is looked up by RatioMailboxId.
						if (this._writeCache.ContainsKey(this._info.RatioMailboxId))
						{
							ratioToApply = this._writeCache[this._info.RatioMailboxId];
						}
						else
						{
							// First throws InvalidOperationException if the active map has no
							// entry for RatioControlId.
							ratioToApply = this.GetActiveValuesMap().First(x => x.Key == this._info.RatioControlId).Value;
						}

						SetBiosMailboxRatio(ratioToApply);
					}
				}

				// Only the ratio-mode control is handled here. All other control IDs return false.
				return true;
			}

			return false;
		}

		/// <summary>
		/// Pass the values dictionary to common control code for populating the active controls values with source-specific values
		/// </summary>
		/// <param name="values">The current values present in a Tuning Provider's active value dictionary</param>
		protected override void GetActiveValuesMapForAdditionalControls(Dictionary<uint, decimal> values)
		{
			uint biosMbRatio = this.GetBiosMailboxRatio();

			// RSP BIOS Mailbox with value 0 means dynamic.
			var mode = biosMbRatio == 0 ? NGURatioMode.Dynamic : NGURatioMode.Static;
			// This resyncs _dynamicRatioMode from hardware, so WriteCacheOverride compares against
			// the real current mode.
			this._dynamicRatioMode = mode == NGURatioMode.Dynamic;
			values[NGU_RATIO_MODE_CONTROL_ID] = (decimal)mode;
		}

		#region Private Methods
		/// <summary>
		/// Gets BIOS mailbox ratio value
		/// </summary>
		/// <returns>The current value of the ratio in the BIOS mailbox</returns>
		private uint GetBiosMailboxRatio()
		{
			uint sagvConfiguration = this._ipfService.GetUintValue("Platform.SOC.Overclocking.BiosMailbox.SagvConfiguration", true);
			sagvConfiguration = (sagvConfiguration & NGU_BIOS_MAILBOX_MASK) >> NGU_BIOS_MAILBOX_OFFSET;
			return sagvConfiguration;
		}

		private void SetBiosMailboxRatio(decimal writeValue)
		{
			uint sagvConfiguration = this._ipfService.GetUintValue("Platform.SOC.Overclocking.BiosMailbox.SagvConfiguration", true);
			// This is a read-modify-write, so bits outside 8-15 are kept. writeValue must be
			// 0-255: the cast drops any fraction, and the shifted value is not masked.
			sagvConfiguration = (sagvConfiguration & ~NGU_BIOS_MAILBOX_MASK) | ((uint)writeValue << NGU_BIOS_MAILBOX_OFFSET);
			this._ipfService.SetValue("Platform.SOC.Overclocking.BiosMailbox.SagvConfiguration", sagvConfiguration);
		}
		#endregion
	}
}

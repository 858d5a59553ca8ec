using System;
using System.Collections.Generic;
using BravaRex.HardwareAccessInterfaces;
using BravaRex.Common;
using Microsoft.Practices.Unity;
using System.Linq;
using BravaRex.HardwareServices;

namespace BravaRex.HardwareAccess
{

	/// <summary>
	/// Hardware access interface object for accessing the Real-Time Turbo Override tuning control.
	/// </summary>
	public class RealTimeTurboOverrideAccess : IHardwareAccessDevice
	{
		#region Local Constants
		/// <summary>
		/// Reads and writes touch a single byte of the register, which limits the multiplier to the
		/// range 0 to 0xFF.
		/// </summary>
		private const uint TurboDataWidthInBytes = 0x01;
		private const uint MaxTurboMultiplier = 0xFF;
		// turbo ratio override is considered 'off' if it is 0xFF
		private const uint RealTimeTurboInactive = 0xff;
#endregion

		#region Constructor

		/// <summary>
		/// Constructs a new <c>RealTimeTurboOverrideAccess</c> object for monitoring and tuning the Real-time Turbo Ratio
		/// Limit Override BIOS values.
		/// </summary>
		/// <param name="mchBarService">The object instance used to write the BIOS override turbo registers.</param>
		/// <param name="platformInformation">Platform information used to determine support.</param>
		public RealTimeTurboOverrideAccess(IMchBarService mchBarService, IPlatformInformation platformInformation )
		{
			Contract.Assert(mchBarService != null, "Provided mchBarService must not be null");
			Contract.Assert( platformInformation != null, "Provided platformInformation must not be null" );

			this.mchBarService = mchBarService;
			platformInfo = platformInformation;
		}
		#endregion

		#region IHardwareAccessDevice implementation
		/// <summary>
		/// Indicates that this hardware access implementer does not supply the
		/// hardware default value.
		/// </summary>
		/// <remarks>
		/// The Real-Time Turbo Override BIOS values control does not supply hardware default values.
		/// </remarks>
		public bool SuppliesDefaultValue { get { return false; } }

		/// <summary>
		/// Indicates that this hardware access implementer operates in a real-time fashion.
		/// </summary>
		/// <remarks>
		/// The Real-Time Turbo Override BIOS values control is a realtime control object.
		/// </remarks>
		public bool IsRealTimeDevice { get { return true; } }

		/// <summary>
		/// indicates that this hardware access implementer is not a Promiscuous listener
		/// </summary>
		public bool PromiscuousListener { get { return false; } }

		/// <summary>
		/// A collection of available tuning controls for this hardware access object.
		/// </summary>
		public IEnumerable<TuningControlData> TuningControls
		{
			get
			{
				if( ControlActive)
				{
					// A new list is built on each call. Active follows the last successful write,
					// while Default and AtBoot keep the value read during initialization.
					return new List<TuningControlData>
						{
							new TuningControlData()
								{
									ControlId = ControlId.TurboLockOvr,
									RebootRequired = false,
									Settable = true,
									Active = currentValue,
									Default = bootValue,
									AtBoot = bootValue,
									SupportedValues = supportedValues
								}
						};
				}
				else
				{
					return new List<TuningControlData>();
				}
			}
		}

		/// <summary>
		/// Indicates whether or not this hardware access object is currently available for tuning.
		/// </summary>
		/// <remarks>
		/// <para>False is returned if the hardware device detects that the currently active BIOS does not respect the
		/// real-time tuning register values, or if the hardware was detected to not support the real-time tuning. </para>
		///
		/// <para>This flag is set during initialization by examining the initial (boot) state of the real-time turbo
		/// MMIO register - if the register is set at 'disabled' (0xff), then the hardware will be considered not
		/// supported, and all writes to the hardware will be disallowed.  In this case, the <c>ControlActive</c> flag
		/// will be False and no tuning controls will be exported by this control object.</para>
		///
		/// <para>If the hardware was detected with an initial state indicating that it supports override of the
		/// real-time turbo hardware values, then the control flag is left True and the <c>TuningControls</c> enumerated
		/// will return a single value with appropriate meta-data, indicating the control of the real-time turbo
		/// override hardware value.</para>
		///
		/// <para>As part of the initialization process, the active values of the hardware are read and stored, saving a
		/// second read later in the initialization process. </para>
		/// </remarks>
		public bool ControlActive { get { return bootValue != RealTimeTurboInactive; } }
		#endregion

		#region public methodsu
		/// <summary>
		/// Performs a real-time turbo ratio override control detection and initialization.
		/// </summary>
		/// <remarks>
		/// This initialization will immediately disable the control if the turbo ratio override is not supported on the
		/// detected hardware.  Otherwise, a single tuning control data is exposed for this control, the value of which
		/// will be set to the active value read from the detected hardware.
		/// </remarks>
		[InjectionMethod]
		public void Initialize()
		{
			Log.LogImportant("Initializing Real-Time Turbo Override Access");

			// An early return here leaves bootValue at 0xFF. TuningControls then stays empty and
			// Write returns Error for this control.
			if( !supportedFamilies.Contains( platformInfo.ProcessorFamily))
			{
				Log.LogInformation("Real-time turbo override is not supported on this platform.");
				return;
			}


			// Starting at the inactive marker means a failed read leaves bootValue at 0xFF.
			// ControlActive then stays false and no control is exported.
			uint activeValue = RealTimeTurboInactive;
			try
			{
				activeValue = mchBarService.ReadMchBarOffset(MchBarOffset.C1M1Ratio, TurboDataWidthInBytes);
			}
			catch (Exception e)
			{
				Log.LogError(e + "Failed to read the real-time turbo override hardware value");
			}

			// activeValue will be set to inactive if read failed
			if (activeValue != RealTimeTurboInactive)
			{
				Log.LogInformation("Real-Time turbo ratio override is supported, Active Value: 0x{0:X2} ({0})", activeValue, activeValue);

				// Set boot value and supported values
				bootValue = activeValue;
				currentValue = activeValue;
				// Every whole number from 0 to 255 inclusive is accepted, 256 entries in all, so
				// 0xFF is also writable. ControlActive looks only at bootValue, so writing 0xFF
				// does not turn the control off for the rest of the session.
				supportedValues = GenerateSupportedValuesList(0, MaxTurboMultiplier);
			}
			else
			{
				Log.LogInformation("Real-Time turbo ratio override has been detected as not supported: 0x{0:X2}", activeValue);
			}

			Log.LogImportant("Real-Time Turbo Override Access Initialized");
		}

		/// <summary>
		/// Writes a real-time turbo ratio override control setting.
		/// </summary>
		/// <param name="controlId">The identifier of the control to be set.  For this access object, the only supported
		/// control identifier is 0x3F.  Any other control identifier is rejected. </param>
		/// <param name="value">The value to write.  For the real-time turbo override BIOS values, the override value
		/// written must be one of the supported values on the <c>TuningControlData</c> object exported by this access
		/// object. </param>
		/// <returns>
		/// <c>WriteResult.Success</c> is returned on a successful write.
		/// <c>WriteResult.Error</c> is returned if the <c>ControlActive</c> flag is not True, if the value was not a
		/// supported value, or if an exception was encountered during the write process.
		/// <c>WriteResult.NotSupported</c> is returned if the control identifier is not recognized.
		/// </returns>
		public WriteResult Write(uint controlId, decimal value)
		{
			// The identifier is checked first, so another control's id gets NotSupported even when
			// this control is inactive.
			if (controlId != ControlId.TurboLockOvr)
			{
				return WriteResult.NotSupported;
			}
			if (!ControlActive)
			{
				Log.LogWarning("Real-time turbo override access device received write command for unsupported control.");
				return WriteResult.Error;
			}

			// The check has to come after ControlActive. When the control is inactive this list is
			// still empty and would reject every value anyway.
			if (!supportedValues.Contains(value))
			{
				Log.LogWarning("Real-time turbo override access could not write value of {0} as it was not in the supported values list", value);
				return WriteResult.Error;
			}

			try
			{
				Log.LogImportant("Writing real-time turbo override access device {0} -> {1}", ControlIdHelper.ControlIdToString(controlId), value);
				// The cast cannot lose data here, because the supported-values check above admits
				// only whole numbers from 0 to 255.
				byte valueByte = (byte)value;

				// Write to the MCHBAR MMIO register:
				mchBarService.WriteMchBarOffset(MchBarOffset.C1M1Ratio, valueByte, TurboDataWidthInBytes);
				// This is updated only after the hardware write returns. If the write throws, the
				// exported Active value keeps the last value that was written successfully.
				currentValue = valueByte;
			}
			catch (Exception e)
			{
				// There was an error writing the value to the hardware.
				Log.LogError("Failed to write real-time turbo override access device with the values {0} -> {1}",
					ControlIdHelper.ControlIdToString(controlId), value);
				Log.LogError(e + "");
				return WriteResult.Error;
			}

			return WriteResult.Success;
		}

		/// <summary> Returns the data for a specific TuningControl ID. </summary>
		/// <param name="controlID">The ID of the TuningControl to return data for.</param>
		/// <returns>The requested data, or 0 if no data exists related to the requested ID.</returns>
		public decimal GetTuningControlByID(uint controlID)
		{
			return 0;
		}
		#endregion

		#region private helper methods
		/// <summary>
		/// Both bounds are included. For example, (0, 255) yields 256 values, and (7, 7) yields
		/// just 7.
		/// </summary>
		private static List<decimal> GenerateSupportedValuesList(uint minimumValue, uint maximumValue)
		{
			Contract.Assert(minimumValue <= maximumValue, "minimumValue must be less than or equal to maximumValue");
			var values = new List<decimal>();
			for (var value = minimumValue; value <= maximumValue; value++)
			{
				values.Add(value);
			}
			return values;
		}
		#endregion

		#region private members
		// device attributes
		private List<ProcessorFamily> supportedFamilies = new List<ProcessorFamily>{ProcessorFamily.Hsw};
		/// <summary>
		/// The list stays empty unless initialization finds the control active.
		/// </summary>
		private List<decimal> supportedValues = new List<decimal>();

		// IHardware service to access the mch bar mmio control register
		private readonly IMchBarService mchBarService;

		// IPlatformInformation to determine support
		private readonly IPlatformInformation platformInfo;

		// base control attributes
		private uint bootValue = RealTimeTurboInactive;
		/// <summary>
		/// This stays at the inactive marker until Initialize reads a value other than 0xFF.
		/// </summary>
		private uint currentValue = RealTimeTurboInactive;
		#endregion
	}
}

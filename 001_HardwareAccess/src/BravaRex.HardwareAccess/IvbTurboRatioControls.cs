using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Practices.Unity;
using BravaRex.HardwareServices;
using BravaRex.HardwareAccessInterfaces;
using BravaRex.Common;

namespace BravaRex.HardwareAccess
{
	/// <summary> %Hardware access object that implements read and write access to the Turbo Ratio Control on supported platforms. </summary>
	public class IvbTurboRatioControls : IHardwareAccessDevice
	{
		#region Local Constants
		/// <summary>
		/// Width passed to WriteMchBarOffset for the ratio byte; reads use RegDataWidthInBytes so
		/// that bit 31, the lock bit, is included.
		/// </summary>
		private const uint TurboDataWidthInBytes = 0x1;
		private const uint RegDataWidthInBytes = 0x4;
		/// <summary>
		/// Low byte of the MCHBAR register holds the ratio. A full 0xFF is reported as 0 by
		/// ReadMmioValue.
		/// </summary>
		private const uint MchBarDataMask = 0x000000FF;
		#endregion

		#region Constructor
		/// <summary>
		/// Constructs a new <c>IvbTurboRatioControls</c> object.
		/// </summary>
		/// <param name="acpiAccess">ACPI Hardware Controls access object used to determine device control attributes.</param>
		/// <param name="msrAccess">Shared interface for accessing Model-Specific Register values by number.</param>
		/// <param name="mmioService">Hardware service used to read and write the MCHBAR hardware registers responsible for storing the processor Turbo Ratio values.</param>
		/// <param name="platformInfo">Platform Information object to ascertain platform support attributes.</param>
		public IvbTurboRatioControls(IAcpiHwInit acpiAccess,
			IMsrAccess msrAccess, IMchBarService mmioService, IPlatformInformation platformInfo)
		{
			Contract.Assert(platformInfo != null, "platformInfo must not be null");
			Contract.Assert(acpiAccess != null, "acpiAccess must not be null");
			Contract.Assert(msrAccess != null, "msrAccess must not be null");
			Contract.Assert(mmioService != null, "mmioService must not be null");

			this.platformInfo = platformInfo;
			this.acpiAccess = acpiAccess;
			this.msrAccess = msrAccess;
			this.mmioService = mmioService;
		}
		#endregion

		#region IHardwareAccessDevice implementation
		/// <summary>
		/// Indicates that this hardware access implementer does not supply the hardware default value.
		/// </summary>
		public bool SuppliesDefaultValue { get { return false; } }

		/// <summary>
		/// Indicates that this hardware access implementer operates in a real-time fashion.
		/// </summary>
		public bool IsRealTimeDevice { get { return true; } }

		/// <summary>
		/// indicates that this hardware access implementer is not a Promiscuous listener
		/// </summary>
		public bool PromiscuousListener { get { return false; } }

		/// <summary> Returns the list of controls this hardware device supports and their metadata. </summary>
		public IEnumerable<TuningControlData> TuningControls { get { return tuningControls; } }
		#endregion

		#region Public Methods
		/// <summary>Initialize the hardware identification to be supported or not.</summary>
		[InjectionMethod]
		public void Initialize()
		{
			// Only Ivb parts are handled. Any other family leaves supported false, and every Write
			// returns NotSupported.
			supported = (platformInfo.ProcessorFamily == ProcessorFamily.Ivb);

			if (supported == true )
			{
				// Check if Turbo exists. Note: If this is a new system with an IVB CPU inserted, something seems to remember that it has Turbo disabled.
				if (!(platformInfo.TurboIsEnabled))
				{
					Log.LogInformation("Turbo-less CPU detected. No Turbo Ratio Limit Controls will be generated.");
					// supported stays true but no controls are added, so Write finds no control
					// and returns NotSupported.
					return;
				}
				Log.LogImportant("Initializing IVB-Based Turbo Ratio Limit Controls");

				// read msrLock and mchbarLock states:
				bool turboConfigDecodeMsrLockActive = (msrAccess.ReadMsr(MsrFieldId.TurboConfigDecodeMSRLock) != 0);
				bool turboIsEnabled = (platformInfo.IsTurboCapable && platformInfo.TurboIsEnabled);

				// A ReadMsr of a field this platform rejects returns 0, so an unreadable
				// PowerCtlInformation also counts as locked.
				msrTurboRatioLock = turboConfigDecodeMsrLockActive || (msrAccess.ReadMsr(MsrFieldId.PowerCtlInformation) == 0);

				// Must be reset before ReadMmioValue. That call only sets the lock when the
				// register read succeeds.
				mmioTurboRatioLock = false;
				// Seed used if the MMIO read throws. A successful read replaces it, mapping 0xFF
				// to 0.
				uint mmioTRL = MchBarDataMask;

				// read the values:
				Dictionary<uint, ulong> msrDictionary = MsrReadValues();
				ReadMmioValue(ref mmioTRL);

				ulong msrRatioValue;
				msrAccess.ReadMsr(MsrFieldId.ClockModulation);
				// Computed once, so every per-core control and the global control share the same
				// Settable flag. At least one of the MSR or MMIO paths must be unlocked.
				bool IsTurboActiveSettable = (platformInfo.IsUnlockedPart && turboIsEnabled &&
						(!msrTurboRatioLock || !mmioTurboRatioLock));

				// Iterate over the map so we can operate on the values in the msrMap
				Dictionary<uint, ulong> msrMap = msrDictionary;
				// k is 1-based to match the keys from MsrReadValues. Example of the merge: MSR 40
				// and MMIO 38 gives 38. MMIO 0 keeps the MSR value. MSR 0 stays 0.
				for (uint k = 1; k <= msrDictionary.Count; ++k)
				{
					/* synchronize the MSR and MMIO turbo ratios if one or the other is set to 0xFF or is 0.
					 * Consciously overridden to 0xFF or 0 by BIOS - Clock Frequency Control:
					 * "Modify the processor power management to force maximum performance and increase thermal
					 * performance via a maximum (0xFF) or disabled (0x0) turbo ratio limit override: for all IA cores."
					 * Motivation: Prevent a bad value from appearing in the UI when user does not understand why
					 * the CPU behaves a certain way.
					 */
					if (msrDictionary.TryGetValue(k, out msrRatioValue))
					{
						// if MMIO is not 0xFF then it will trump any MSR values but a 0 value MSR will trump MMIO. See "Modify the processor power management..." (see above).
						msrMap[k] = ((msrRatioValue > mmioTRL) && (mmioTRL != 0)) ? mmioTRL : msrRatioValue;
					}

					uint controlId = GetControlId(k);

					// k is always a key of msrMap here, so value always ends up as the merged
					// ratio.
					ulong value = mmioTRL;
					msrMap.TryGetValue(k, out value);

					// Use IA core ratio bins instead of graph output form for normalization
					ushort ratioSettingBitFieldSize = 8;
					// 2^8 - 1 = 255, the largest 8-bit ratio.
					double powerCtlMsrMaxValue = Math.Pow(2, ratioSettingBitFieldSize) - 1;
					// -1 means no overclocking bin count is known, and the 255 ceiling stays.
					// Otherwise the ceiling is the BIOS default plus the allowed bins, e.g. 38 + 4
					// = 42.
					if (platformInfo.IsUnlockedPart && (platformInfo.NumAllowedOCTurboBins != -1))
					{
						IEnumerable<AcpiHardwareControlData> availableControls = acpiAccess.AvailableControls;
						var acpiControl = availableControls.FirstOrDefault( v => v.ControlId == controlId);

						if (acpiControl != null)
						{
							powerCtlMsrMaxValue = (acpiControl.DefaultBiosValue + platformInfo.NumAllowedOCTurboBins);
						}
					}

					// This control value is overwritten by the min of the MSR and MMIO TRLs, if they're enabled.
					if (msrTurboRatioLock && !mmioTurboRatioLock)
					{
						// msrRatioValue is the raw MSR ratio read before merging, not the
						// MMIO-clamped one.
						powerCtlMsrMaxValue = (powerCtlMsrMaxValue < msrRatioValue ? powerCtlMsrMaxValue : msrRatioValue);
					}
					else if (!msrTurboRatioLock && mmioTurboRatioLock)
					{
						// "Modify the processor power management to force maximum performance and increase thermal
						// performance via a maximum (0xFF) or disabled (0x0) turbo ratio limit override: for all IA cores."
						powerCtlMsrMaxValue = powerCtlMsrMaxValue < mmioTRL || mmioTRL == 0 ? powerCtlMsrMaxValue : mmioTRL;
					}

					// Running minimum across cores; the fields start at uint.MaxValue so the first
					// core always replaces them. The global control thus reports the lowest
					// per-core ratio.
					processorRatioDefault = Math.Min(processorRatioDefault, value);
					processorRatioActive = Math.Min(processorRatioActive, value);
					processorRatioAtBoot = Math.Min(processorRatioAtBoot, value);
					processorRatioMaxValue = Math.Min(processorRatioMaxValue, powerCtlMsrMaxValue);

					// Only ever moves processorRatioSettable from false to true.
					if(IsTurboActiveSettable == true )
					{
						processorRatioSettable = IsTurboActiveSettable;
					}

					tuningControls.Add(
						new TuningControlData
						{
							ControlId = controlId,
							Active = value,
							Default = value,
							AtBoot = value,
							Settable = IsTurboActiveSettable,
							SupportedValues = GenerateSupportedValueList(ratioSettingBitFieldSize, powerCtlMsrMaxValue)
						});
				}

				// The global control must be added after the loop, because it reads the minima
				// gathered there.
				ProcessorCoreRatioIntialize();
			}

			Log.LogImportant("IVB-Based Turbo Ratio Limit Controls Initialized");
		}

		/// <summary>Bootstrap processor ratio initialization to the global limit value</summary>
		public void ProcessorCoreRatioIntialize()
		{
			// Values come from the per-core minima, and its supported range runs from 0 to the
			// smallest per-core ceiling.
			tuningControls.Add(
				new TuningControlData
				{
					ControlId = 0xD0000005,
					Active = processorRatioActive,
					Default = processorRatioDefault,
					AtBoot = processorRatioAtBoot,
					Settable = processorRatioSettable,
					SupportedValues = GenerateSupportedValueList(8, processorRatioMaxValue)
				});
		}

		/// <summary>Write a Turbo Ratio Limit Control value.</summary>
		/// <param name="controlId">The control id being written.</param>
		/// <param name="value">The new value.</param>
		/// <returns>Returns one of three enumeration values signifying either success, failure, or a not-supported result.</returns>
		public WriteResult Write(uint controlId, decimal value)
		{
			if (supported == true)
			{
				TuningControlData controlData = tuningControls.FirstOrDefault(v => v.ControlId == controlId);

				if ((controlData == null) || !(controlData.Settable))
				{
					Log.LogWarning("IvbTurboRatioControls -> Write operation failed: control {0} does not exist, or is not settable", ControlIdHelper.ControlIdToString(controlId));
					return WriteResult.NotSupported;
				}

				Contract.Assert(controlData.SupportedValues != null, "SupportedValues collection must not be null");

				// SupportedValues holds whole numbers 0..max, so any fractional or out-of-range
				// value is rejected before hardware is touched.
				if (controlData.SupportedValues.Contains(value) == false)
				{
					Log.LogError("IvbTurboRatioControls -> Write operation failure: Control {0} does not contain the requested value {1}", ControlIdHelper.ControlIdToString(controlId), value);
					return WriteResult.Error;
				}


				try
				{
					// Resolve the MMIO lock
					if (controlId == ControlId.C1M1Ratio)
					{
						// Read the MMIO register and check its lock bit
						uint mmioP1 = mmioService.ReadMchBarOffset(MchBarOffset.C1M1Ratio, RegDataWidthInBytes);
						// Bit 31 is the MMIO turbo ratio lock. When it is set the MMIO write is
						// skipped silently, and the MSR and flex paths still run.
						bool mmioTurboRatioLockValueSet = ((mmioP1 >> 31) != 0);

						if (mmioTurboRatioLockValueSet == false)
						{
							// write the Turbo Ratio Limit MMIO register
							mmioService.WriteMchBarOffset(MchBarOffset.C1M1Ratio
														  , (uint)value
														  , TurboDataWidthInBytes);
						}
					}

					// Resolve the MSR lock
					if (msrTurboRatioLock == false)
					{
						// Seed only; every settable per-core control id is mapped by the switch.
						var msrFieldId = MsrFieldId.MsrCore0Turbo;
						switch (controlId)
						{
							case ControlId.C1M1Ratio:
								msrFieldId = MsrFieldId.MsrCore0Turbo;
								break;
							case ControlId.C2M1Ratio:
								msrFieldId = MsrFieldId.MsrCore1Turbo;
								break;
							case ControlId.C3M1Ratio:
								msrFieldId = MsrFieldId.MsrCore2Turbo;
								break;
							case ControlId.C4M1Ratio:
								msrFieldId = MsrFieldId.MsrCore3Turbo;
								break;
							case ControlId.C5M1Ratio:
								msrFieldId = MsrFieldId.MsrCore4Turbo;
								break;
							case ControlId.C6M1Ratio:
								msrFieldId = MsrFieldId.MsrCore5Turbo;
								break;
						}

						// write the MSR
						msrAccess.WriteMsr(msrFieldId, (ulong)value);
					}
					else if (controlId != ControlId.C1M1Ratio)
					{
						// With the MSR locked only C1M1Ratio can proceed, via MMIO and the flex
						// ratio MSR.
						return WriteResult.Error;
					}

					if (controlId == ControlId.C1M1Ratio) // if C1M1, update the flex ratio MSR on all cores too
					{
						// Places the ratio in bits 8-15, e.g. 40 << 8 = 0x2800.
						ulong tempRegisterValue = (((ulong)value) << 8);

						msrAccess.WriteMultiCoreMsr(MsrFieldId.MsrFlexRatioOverride
							// all cores
							, 0xFFFFFFFFFFFFFFFF
							, 0x0000000100010000
							// value to write to flex regs (converting byte offset to bitfield)
							, tempRegisterValue);
					}

					// only update the entry for the control just written
					controlData.Active = value;
				}
				catch (Exception e)
				{
					// Any exception skips the Active update, so the cached value keeps the last
					// successful write.
					Log.LogError(e + "IvbTurboRatioControls -> Failed during Write Operation");
					return WriteResult.Error;
				}

				return WriteResult.Success;
			}

			return WriteResult.NotSupported;
		}

		/// <summary> Returns the data for a specific TuningControl ID. </summary>
		/// <param name="controlID">The ID of the TuningControl to return data for.</param>
		/// <returns>The requested data, or 0 if no data exists related to the requested ID.</returns>
		public decimal GetTuningControlByID(uint controlID)
		{
			// Always 0 for every id.
			return 0;
		}
		#endregion

		#region Internal Methods
		/// <summary>Generates a list of supported values from zero up to a given maximum.</summary>
		/// <param name="bitFieldWidth">The width of the bit field holding the value; must be greater than zero.</param>
		/// <param name="maxValue">The maximum value of the range to return.</param>
		/// <returns>A list of supported values from 0 - maxValue.</returns>
		private static IEnumerable<decimal> GenerateSupportedValueList(ushort bitFieldWidth, double maxValue)
		{
			Contract.Assert(bitFieldWidth > 0, "bitFieldWidth must be greater than zero");
			var supportedValues = new List<decimal>();

			// Inclusive upper bound: a max of 255 gives 256 entries (0..255). A fractional max is
			// effectively floored, and a negative max gives an empty list.
			for (var value = 0; value <= maxValue; ++value)
			{
				supportedValues.Add((decimal)value);
			}
			return supportedValues;
		}
		#endregion

		#region Private Methods
		// Pull data from the MMIO register
		private void ReadMmioValue(ref uint mmioValue)
		{
			// Example: a register value of 0x8000002A sets the lock and yields ratio 0x2A.
			// 0x000000FF yields ratio 0 and no lock. If the read throws, both the ref value and
			// mmioTurboRatioLock keep their prior values.
			try
			{
				// If MmioOffset returns 0x00000000 then the MMIO value is not locked. i.e., mask not applied
				// if MmioOffset returns 0x80000000 then mask is applied to the MMIO token
				uint mmioRegisterValue = mmioService.ReadMchBarOffset(MchBarOffset.C1M1Ratio, RegDataWidthInBytes);

				// base MMIO offset and the corresponding Lock word - Turbo Lock 0x80000000 & mask for 0x000000FF
				mmioTurboRatioLock = ((mmioRegisterValue >> 31) != 0);

				// The final expected value is 0x00000000000000xx
				mmioValue = (mmioRegisterValue & MchBarDataMask);

				//  0xFF is the Hi limit value. This value is reported to the customer as 0x00.
				mmioValue = (mmioValue == MchBarDataMask) ? 0 : mmioValue;
			}
			catch (Exception e)
			{
				Log.LogError(e + "Failed to read the Turbo Ratio Limit value from MMIO");
			}
		}

		/// <summary>
		/// Keys run 1..NumPhysicalCpuCores. For k above 6, msrId keeps MsrCore5Turbo. Zero cores
		/// gives an empty dictionary and no per-core controls.
		/// </summary>
		private Dictionary<uint, ulong> MsrReadValues()
		{
			var readDictionary = new Dictionary<uint, ulong>();

			// one Turbo Ratio Limit MSR field per physical core
			MsrFieldId msrId = MsrFieldId.MsrCore0Turbo;
			for (uint k = 1; k <= (platformInfo.NumPhysicalCpuCores) ; ++k)
			{
				switch (k)
				{
					case 1:
						msrId = MsrFieldId.MsrCore0Turbo;
						break;
					case 2:
						msrId = MsrFieldId.MsrCore1Turbo;
						break;
					case 3:
						msrId = MsrFieldId.MsrCore2Turbo;
						break;
					case 4:
						msrId = MsrFieldId.MsrCore3Turbo;
						break;
					case 5:
						msrId = MsrFieldId.MsrCore4Turbo;
						break;
					case 6:
						msrId = MsrFieldId.MsrCore5Turbo;
						break;
				}
				readDictionary.Add(k, msrAccess.ReadMsr(msrId));
			}

			return readDictionary;
		}

		/// <summary>
		/// Cores outside 1..6 fall back to C1M1Ratio.
		/// </summary>
		private uint GetControlId(uint core)
		{
			uint controlId = ControlId.C1M1Ratio;
			switch (core)
			{
				case 1:
					controlId = ControlId.C1M1Ratio;
					break;
				case 2:
					controlId = ControlId.C2M1Ratio;
					break;
				case 3:
					controlId = ControlId.C3M1Ratio;
					break;
				case 4:
					controlId = ControlId.C4M1Ratio;
					break;
				case 5:
					controlId = ControlId.C5M1Ratio;
					break;
				case 6:
					controlId = ControlId.C6M1Ratio;
					break;
			}

			return controlId;
		}
		#endregion

		#region Private Members
		private readonly IPlatformInformation platformInfo;
		private readonly IAcpiHwInit acpiAccess;
		private readonly IMsrAccess msrAccess;
		private readonly IMchBarService mmioService;
		private readonly List<TuningControlData> tuningControls = new List<TuningControlData>();
		private bool supported;
		/// <summary>
		/// uint.MaxValue is the identity for the Math.Min reductions in Initialize.
		/// </summary>
		private decimal processorRatioActive = uint.MaxValue;
		private decimal processorRatioDefault = uint.MaxValue;
		private decimal processorRatioAtBoot = uint.MaxValue;
		private double processorRatioMaxValue = uint.MaxValue;
		private bool msrTurboRatioLock;
		private bool mmioTurboRatioLock;
		private bool processorRatioSettable;
		#endregion
	}
}

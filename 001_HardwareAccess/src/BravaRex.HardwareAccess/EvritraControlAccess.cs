using System;
using BravaRex.HardwareServices;
using BravaRex.Common;

namespace BravaRex.HardwareAccess
{
	/// <summary>
	/// Allows low-level access to OEM hardware (BIOS) functions for control of BIOS-maintained standards, including
	/// LED color and current overclocking profile support.
	/// </summary>
	public class EvritraControlAccess : IEvritraControlAccess
	{
		#region Local Constants
		/// <summary>
		/// Every BIOS call in this class goes through this fixed port value.
		/// </summary>
		private const ushort SmiPortValue = 178;
		#endregion

		#region Constructor
		/// <summary>
		/// Constructs a new <c>EvritraControlAccess</c> object, initializing the wrapped Hardware Services component with
		/// the given hardware access object.
		/// </summary>
		/// <param name="hardwareService">Hardware access implementation to be used by this object.</param>
		public EvritraControlAccess(IEvritraSmiService hardwareService)
		{
			Contract.Assert(hardwareService != null, "hardwareService must not be null");

			this.hardwareService = hardwareService;
		}
		#endregion

		#region IEvritraControlAccess implementation
		/// <summary>
		/// Sets the active system Logo LED to a particular color (defined by code).
		/// </summary>
		/// <param name="colorCode">Color Code number indicating LED color to set.</param>
		public void SetActiveLedColor(uint colorCode)
		{
			// Failures are logged and swallowed, so callers cannot tell whether the color was
			// applied.
			try
			{
				this.hardwareService.SetActiveLedColor(SmiPortValue, colorCode);
			}
			catch (Exception e)
			{
				Log.LogError(e + "Exception encountered attempting to change the active LED color");
			}
		}

		/// <summary>
		/// Returns the current color code for the active system Logo LED.
		/// </summary>
		/// <returns>The LED color code indicating the current active Logo LED color.</returns>
		public uint GetActiveLedColor()
		{
			try
			{
				return this.hardwareService.GetActiveLedColor(SmiPortValue);
			}
			catch (Exception e)
			{
				Log.LogError(e + "Exception encountered attempting to read the current LED color");
				// Zero is returned on failure, which is indistinguishable from a real color code
				// of 0.
				return 0;
			}
		}

		/// <summary>
		/// Returns the supported profile ceiling for overclocking.
		/// </summary>
		/// <returns>The maximum supported overclocking profile.</returns>
		public uint GetMaximumProfile()
		{
			try
			{
				return this.hardwareService.GetMaximumProfile(SmiPortValue);
			}
			catch (Exception e)
			{
				Log.LogError(e + "Exception encountered attempting to determine maximum overclocking profile");
				// Zero is returned on failure, which is indistinguishable from a real profile
				// ceiling of 0.
				return 0;
			}
		}

		/// <summary>
		/// Returns a flag value indicating whether or not LOKOC is supported, as reported by the BIOS system identity.
		/// </summary>
		/// <returns>True if the BIOS reports the OC utility as supported; otherwise false.</returns>
		public bool GetUtilitySupportFlag()
		{
			try
			{
				// BIOS system identity code comes back as two 16-bit words in the high and low 16 bits of a double word,
				// respectively.  The high order word identifies a BIOS that reports the support flag.
				var result = this.hardwareService.GetSystemIdentity(SmiPortValue);
				Log.LogInformation($"System identity result: {result:X}h");
				// Example: 0x5AA50001 returns true. 0x5AA50000 returns false, and so does any
				// other high word such as 0x12340001.
				if ((result & 0xFFFF0000) >> 16 == (uint)0x5AA5)
				{
					// flag is set in the low order word of the result if OC is supported
					return (result & 0xFFFF) == 0x1;
				}
				return false;
			}
			catch (DriverAccessException)
			{
				// This case is treated as "no support" and logged at information level rather than
				// as an error.
				Log.LogInformation("DriverAccessException encountered attempting to read LOKOC utility support flag - likely no support available");
				return false;
			}
			catch (Exception e)
			{
				Log.LogError(e + "Exception encountered attempting to determine LOKOC utility support");
				return false;
			}
		}
		#endregion

		#region Private Members
		private readonly IEvritraSmiService hardwareService;
		#endregion
	}
}

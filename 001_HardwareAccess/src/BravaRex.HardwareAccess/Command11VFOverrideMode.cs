namespace BravaRex.HardwareAccess
{
	/// <summary>
	/// Overridden value modes
	/// </summary>
	public enum Command11VFOverrideMode
	{
		/// <summary>
		/// Overridden value only applies to the package - voltage is still applied per-core
		/// </summary>
		Package = 0,

		/// <summary>
		/// Overidden value applies to the per-core entire curve
		/// </summary>
		PerCore = 1
	}
}

namespace BravaRex.HardwareAccess
{
	/// <summary>
	/// Fundamental overclocking domains
	/// </summary>
	public enum VFDomain
	{
		/// <summary>
		/// Graphics and System Agent operating behind the same frequency strap
		/// </summary>
		Graphics = 0,

		/// <summary>
		/// Ring, System Agent, and 3 Inclusive Caches operating behind the same frequency strap
		/// </summary>
		Ring = 1
	}
}

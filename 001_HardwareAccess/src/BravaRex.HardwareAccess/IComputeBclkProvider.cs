namespace BravaRex.HardwareAccess
{
	/// <summary>
	/// Compute BCLK reporter and harvester
	/// </summary>
	public interface IComputeBclkProvider
	{
		/// <summary>
		/// Returns the realtime compute BCLK value as a decimal.
		/// </summary>
		decimal GetComputeRealtimeBclkValue();
	}
}

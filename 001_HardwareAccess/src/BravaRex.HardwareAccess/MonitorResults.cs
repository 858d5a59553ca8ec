namespace BravaRex.HardwareAccess
{
	using System.Diagnostics.CodeAnalysis;

	/// <summary>
	/// Test results container
	/// </summary>
	[SuppressMessage("Microsoft.Performance", "CA1815:OverrideEqualsAndOperatorEqualsOnValueTypes", Justification = "Struct is not compared")]
	public struct MonitorResults
	{
		/// <summary>
		/// Maximum reported Pcore frequency during a test
		/// </summary>
		public decimal MaxPcoreFrequency;
		
		/// <summary>
		/// Maximum reported Ecore frequency during a test
		/// </summary>
		public decimal MaxEcoreFrequency;
	}
}

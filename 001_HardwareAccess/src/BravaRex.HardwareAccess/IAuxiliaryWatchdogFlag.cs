namespace BravaRex.HardwareAccess
{
	/// <summary>
	/// Provides a virtual watchdog status by detecting torn delegate registrations
	/// </summary>
	public interface IAuxiliaryWatchdogFlag
	{
		/// <summary>
		/// Gets a value indicating whether the service was started and unexpectedly stopped under our watch
		/// </summary>
		bool RecoveryFlag { get; }

		/// <summary>
		/// Registers that the service has started running
		/// </summary>
		void ApplicationStarted();

		/// <summary>
		/// Registers that the service has shut down
		/// </summary>
		void ApplicationStopped();
	}
}

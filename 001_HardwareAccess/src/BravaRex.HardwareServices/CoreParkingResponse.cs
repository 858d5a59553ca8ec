namespace BravaRex.HardwareServices
{
    /// <summary>
    /// The answer to a core parking request.
    /// </summary>
    public class CoreParkingResponse
    {
        public bool IsSuccessful { get; set; }

        /// <summary>
        /// One of "Parked", "UnParked" or "Unknown" per core.
        /// </summary>
        public string[] Status { get; set; }
    }
}

namespace BravaRex.XtuApplication
{
    using System.Collections.Generic;
    using BravaRex.Common;
    using BravaRex.HardwareAccess;

    /// <summary>
    /// Read-only controls computed from the proposed values of the others, the XMP data and the platform.
    /// This platform has none of them.
    /// </summary>
    internal class DerivedControls : IDerivedControls
    {
        private readonly List<ProposableTuningControl> controls = new List<ProposableTuningControl>();

        public IEnumerable<ProposableTuningControl> AvailableControls => this.controls;

        public IEnumerable<ProposableTuningControl> UpdateDerivedControls(IEnumerable<ProposableTuningControl> tuningControls, IXmpDataAccess xmpDataAccess, IPlatformInformation platformInformation)
        {
            return new List<ProposableTuningControl>();
        }
    }
}

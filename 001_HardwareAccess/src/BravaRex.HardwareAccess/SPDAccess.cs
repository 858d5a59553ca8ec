namespace BravaRex.HardwareAccess
{
    using BravaRex.Common;
    using BravaRex.HardwareServices;
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Hardware Access Class Specifically for SPD. 
    /// </summary>
    public class SPDAccess : ISPDAccess
    {
        private IPlatformInformation _platformInformation;

        private ISPDService _spdService;
        private bool _initialized;
        private bool _supported;

        /// <summary>
        /// Initializes a new instance of the <see cref="SPDAccess" /> class.
        /// </summary>
        public SPDAccess() : this(IoC.Resolve<IPlatformInformation>(), IoC.Resolve<ISPDService>())
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SPDAccess" /> class.
        /// </summary>
        /// <param name="platformInformation">Platform Information.</param>
        /// <param name="spdService">SPD service.</param>
        public SPDAccess(IPlatformInformation platformInformation, ISPDService spdService)
        {
            if (platformInformation is null)
            {
                throw new ArgumentNullException(nameof(platformInformation));
            }

            if (spdService is null)
            {
                throw new ArgumentNullException(nameof(spdService));
            }

            this._platformInformation = platformInformation;
            this._spdService = spdService;
            this._initialized = false;
            // Read only once here, so later changes to the platform constants are not seen by this
            // instance.
            this._supported = this._platformInformation.ProcessorConstants.SupportsXMPRead;
        }

        /// <summary>
        /// Gets the interfaces for SPD
        /// </summary>
        public IEnumerable<ISPDSlot> Slots
        {
            get
            {
                // One flag serves both properties, so Initialize runs at most once per instance,
                // whichever property is read first. If it throws, the flag stays unset and the
                // next read tries again.
                if ((!this._initialized) && (this._supported))
                {
                    // We can't initialize this in the constructor because the driver might be attaching SPD in an open-source kernel.
                    this._spdService.Initialize();
                    this._initialized = true;
                }

                // When XMP read is unsupported, the service is never initialized, yet its slots
                // are still returned as they are.
                return this._spdService.Slots;
            }
        }

        /// <summary>
        /// Gets the XMP Slots which are the XMPv2 metadata.
        /// </summary>
        public IEnumerable<IXMPSlot> XmpSlots
        {
            get
            {
                if ((!this._initialized) && (this._supported))
                {
                    // We can't initialize this in the constructor because the driver might be attaching SPD in an open-source kernel.
                    this._spdService.Initialize();
                    this._initialized = true;
                }

                return this._spdService.XmpSlots;
            }
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using BravaRex.Common;
using BravaRex.HardwareAccessInterfaces;
using BravaRex.HardwareServicesInterfaces;
using Microsoft.Practices.Unity;

namespace BravaRex.HardwareAccess
{
    /// <summary>
    /// Controls access to the ATA subsystem.
    /// </summary>
    public class AtaAccess : IAtaAccess
    {
        private IEnumerable<IAtaService> ataServices;
        private IRegistryAbstraction registry;
        private List<IAtaDrive> driveList;
        private AtaFieldResolver ataFieldResolver = new AtaFieldResolver();

        /// <summary>
        /// List of availability ATA drives on the system.
        /// </summary>
        public List<IAtaDrive> Drives
        {
            get
            {
                // With SSD tuning disabled, a new empty list is returned and no drive is
                // enumerated. With it enabled, the list is built once on first access and cached,
                // so later drive changes are not picked up.
                if (registry.GetSsdTuningEnable)
                {
                    if (driveList == null)
                    {
                        PopulateDrives();
                    }

                    return driveList;
                }
                else
                {
                    return new List<IAtaDrive>();
                }
            }
        }

        /// <summary>
        /// Initialize with the registered ATA services
        /// </summary>
        [InjectionMethod]
        public void Initialize()
        {
            Log.LogImportant("Initializing AtaAccess");
            Initialize(IoC.TryResolveAll<IAtaService>(), IoC.Resolve<IRegistryAbstraction>());
            Log.LogImportant("AtaAccess Initialized");
        }

        /// <summary>
        /// Initialize with predefined services - for testability
        /// </summary>
        /// <param name="services">ATA services</param>
        /// <param name="reg">IRegistryAbstraction</param>
        public void Initialize(IEnumerable<IAtaService> services, IRegistryAbstraction reg)
        {
            this.ataServices = services;
            this.registry = reg;
        }

        /// <summary>
        /// Read a value from an ATA drive.
        /// </summary>
        /// <param name="tuningDrive">The drive to read the value from</param>
        /// <param name="id">The id of the field info to look up in the ata field Resolver</param>
        /// <returns>The value read from the tuning entry</returns>
        public ulong ReadAtaField(IAtaDrive tuningDrive, AtaFieldId id)
        {
            Contract.Assert(tuningDrive != null, "drive should never be null");

            // An id the resolver does not know gives the default AtaFieldInfo, which is passed to
            // the service unchanged.
            AtaFieldInfo fieldInfo = GetFieldInfo(id);

            ulong actualValue;
            // Any nonzero status is raised as DriverAccessException. WriteAtaField instead hands
            // the status back to its caller.
            int status = GetService(tuningDrive).ReadFeature(tuningDrive, fieldInfo, out actualValue);
            if (status != 0)
            {
                throw new DriverAccessException("ATA read command failed with error code: {0}", status);
            }

            return actualValue;
        }

        /// <summary>
        /// Write a value to an ATA drive.
        /// </summary>
        /// <param name="drive">The drive to write the value to</param>
        /// <param name="id">The id if the field info to look up in the ata field Resolver</param>
        /// <param name="value">The value to write</param>
        /// <returns>The status of the command</returns>
        public int WriteAtaField(IAtaDrive drive, AtaFieldId id, ulong value)
        {
            Contract.Assert(drive != null, "drive should never be null");

            AtaFieldInfo fieldInfo = GetFieldInfo(id);
            
            // The status is returned unchecked, and the caller decides what a nonzero value means.
            return GetService(drive).WriteFeature(drive, fieldInfo, value);
        }

        /// <summary>
        /// Read the temperature from an ATA drive.
        /// </summary>
        /// <param name="drive">The drive to read the temperature from</param>
        /// <returns>The ATA drive's temperature</returns>
        public ulong ReadTemp(IAtaDrive drive)
        {
            Contract.Assert(drive != null, "drive should never be null");

            AtaFieldInfo fieldInfo = GetFieldInfo(AtaFieldId.Temperature);

            ulong currentTemp;
            int status = GetService(drive).ReadTemp(drive, fieldInfo, out currentTemp);

            if (status != 0)
            {
                throw new DriverAccessException("ATA read temperature command failed with error code: {0}", status);
            }

            return currentTemp;
        }

        /// <summary>
        /// GetFieldInfo
        /// </summary>
        /// <param name="id"> Id Enum</param> 
        /// <returns>The Field Info</returns>
        public AtaFieldInfo GetFieldInfo(AtaFieldId id)
        {
            return ataFieldResolver.Fields.FirstOrDefault(p => p.Id == id);
        }

        // call all of the services and populate basic drive information
        private void PopulateDrives()
        {
            // Order matters: drives are filtered by model name first, so the OC probe read is only
            // issued to the drives that remain.
            List<DriveData> driveDataList = new List<DriveData>();

            // populate all drives from each ata service
            foreach (IAtaService service in ataServices)
            {
                // this property already returns a copy so no need to ToList() here
                driveDataList.AddRange(service.Drives);
            }

            // filter out the weird devices that we shouldn't know about
            driveDataList = FilterNonIntelDrives(driveDataList);
            
            // Filter Non OC Drives
            driveDataList = FilterNonOCDrives(driveDataList);

            // Ids are assigned 0, 1, 2… in the order of the surviving drives. They therefore
            // depend on service enumeration order and on which drives were filtered out.
            driveList = new List<IAtaDrive>();
            uint driveId = 0;
            foreach (DriveData driveData in driveDataList)
            {
                driveList.Add(new AtaDrive(driveData.DriveModel, driveData.SerialNum, driveData.FirmwareRev, driveId, driveData.RaidSetIndex, driveData.RaidType, driveData.IsRaided));
                driveId++;
            }
        }

        // find the ATA service for the provided drive
        private IAtaService GetService(IAtaDrive ataDrive)
        {
            Contract.Assert(ataDrive != null, "ataDrive should never be null");

            foreach (IAtaService service in ataServices)
            {
                // Drives are matched by serial number only, and the first service listing the
                // serial owns the drive. An entry that was not found has no serial, so the search
                // moves on.
                DriveData driveData = service.Drives.FirstOrDefault(d => d.SerialNum == ataDrive.SerialNum);
                if (driveData.SerialNum != null)
                {
                    return service;
                }
            }

            // Raised when no service lists the drive's serial number.
            throw new DriverAccessException(string.Concat("Could not find the service associated with drive ", ataDrive.SerialNum));
        }

        // don't care about drives that aren't ours, we forgot to filter them in the driver...
        private List<DriveData> FilterNonIntelDrives(List<DriveData> drives)
        {
            // A drive is kept when "intel" appears anywhere in its model name, ignoring case, not
            // only as a prefix. Rejected drives have their handle released through the owning
            // service.
            List<DriveData> ssdOnlyDrives = new List<DriveData>();

            foreach (DriveData drive in drives)
            {
                if (drive.DriveModel.IndexOf("intel", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    // only keep drive that has "intel" prefix. 
                    ataServices.FirstOrDefault(s => s.Drives.Contains(drive)).RemoveFileHandle(drive);
                    continue;
                }
                else
                {
                    ssdOnlyDrives.Add(drive);
                }
            }

            return ssdOnlyDrives;
        }

        // if the OC field can be read then we know OC is available on the drive
        private List<DriveData> FilterNonOCDrives(List<DriveData> drives)
        {
            AtaFieldInfo ataField = GetFieldInfo(AtaFieldId.OperationalControl);
            List<DriveData> returnValue = new List<DriveData>();

            foreach (DriveData drive in drives)
            {
                // A temporary drive with id 0 exists only to route the probe read through
                // GetService.
                AtaDrive ataDrive = new AtaDrive(drive.DriveModel, drive.SerialNum, drive.FirmwareRev, 0, drive.RaidSetIndex, drive.RaidType, false);

                ulong ocStatus;
                int result = GetService(ataDrive).ReadFeature(ataDrive, ataField, out ocStatus);
                // A drive is kept only when the probe read returns status 0. Otherwise its file
                // handle is released.
                if (result == 0 && ocStatus >= 0)
                {
                    returnValue.Add(drive);
                    continue;
                }
                else
                {
                    ataServices.FirstOrDefault(s => s.Drives.Contains(drive)).RemoveFileHandle(drive);
                    continue;
                }
            }

            return returnValue;
        }
    }
}

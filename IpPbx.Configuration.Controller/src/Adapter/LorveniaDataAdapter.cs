/*
 * Reads and changes the stored configuration of Lorvenia devices (desktop parts, DECT bases and
 * mobile parts), their phone keys, DECT systems, the SIP credentials bound to them and firmware
 * entries, using Entity Framework. Almost every public method opens its own IpPbxContext (or a
 * ScaleUnitContext for firmware), does its queries and changes there, saves, disposes it, and
 * passes any exception to HandleException before throwing what that returns. Hardware ids are
 * resolved by trying the MAC address parser first and the IPEI parser second, and the private
 * context-taking overloads share that lookup so a read and the write that follows it use one
 * context. Lookups mostly return LorveniaDeviceInfo rows, while changes are made on
 * UserLorveniaDevice, SipCredentials, DectSystem and phone key entities. Apart from the connection
 * string, the adapter keeps no data between calls, so its methods need no particular call order.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Data.Entity.Core;
using System.Data.Entity.Infrastructure;
using System.Globalization;
using System.Linq;
using IpPbx.Configuration.Controller.Common;
using IpPbx.Configuration.Controller.Model;
using IpPbx.Configuration.Model;
using IpPbx.Configuration.Model.DataAnnotations;
using IpPbx.Configuration.Model.Entities;
using IpPbx.Configuration.Model.Info;
using IpPbx.Configuration.Model.Parameters;
using Newtonsoft.Json;
using SWConfigDataSharedLib.Exceptions;
using SWConfigDataSharedLib.Security;
using ProvisioningEventType = IpPbx.Configuration.Model.Entities.ProvisioningEventType;
using UserLorveniaDevice = IpPbx.Configuration.Model.Entities.UserLorveniaDevice;

namespace IpPbx.Configuration.Controller.Adapter
{
    /// <summary>
    /// Public methods share one shape: open a context, do the work, and on any exception throw
    /// whatever HandleException returns. The overloads that take a context skip that wrapper so
    /// they can run inside a caller's context and transaction of saves.
    /// </summary>
    public class LorveniaDataAdapter : Common.Controller
    {
        #region constructor

        public LorveniaDataAdapter()
        {
        }

        public LorveniaDataAdapter(string connectionString) : base(connectionString)
        {
            ConnectionString = connectionString;
        }

        #endregion

        #region lorvenia devices

        /// <summary>
        /// The id lookup and the delete run in the same context, so both see the same rows. An id
        /// string that parses as neither MAC nor IPEI ends in the same not-found exception as an
        /// unknown device.
        /// </summary>
        public DeleteLorveniaDeviceResult DeleteLorveniaDevice(string hardwareId)
        {
            try
            {
                using (IpPbxContext context = CreateContext())
                {
                    // GetLorveniaDeviceId returns 0 for an unknown or unparsable hardware id, and that
                    // lands in the "Lorvenia device not found" exception.
                    return DeleteLorveniaDevice(context, GetLorveniaDeviceId(context, hardwareId));
                }
            }
            catch (Exception e)
            {
                throw HandleException(e);
            }
        }

        /// <summary>
        /// Keyed by the database id. An id of 0 or any unknown id ends in the not-found
        /// UserDbException thrown by the inner overload.
        /// </summary>
        public DeleteLorveniaDeviceResult DeleteLorveniaDevice(int deviceId)
        {
            try
            {
                using (IpPbxContext context = CreateContext())
                {
                    return DeleteLorveniaDevice(context, deviceId);
                }
            }
            catch (Exception e)
            {
                throw HandleException(e);
            }
        }

        /// <summary>
        /// Removes the device, its Lorvenia-type SipCredentials entry and any master-base reference from
        /// its DECT system in one save. The OpenVPN certificate thumbprint is revoked afterwards in
        /// a second save. Throws UserDbException when no device has the id.
        /// </summary>
        DeleteLorveniaDeviceResult DeleteLorveniaDevice(IpPbxContext context, int deviceId)
        {
            // The device is loaded as a tracked entity, so its fields (IPEI, MAC, DECT system,
            // thumbprint) stay readable after the Remove and the save below.
            UserLorveniaDevice device = context.UserLorveniaDevices.FirstOrDefault(x => x.Id == deviceId);
            if (device == null)
            {
                throw new UserDbException(UserDbException.Err.UserIdInvalid,
                    "Lorvenia device not found");
            }

            context.UserLorveniaDevices.Remove(device);

            // two possibilities can be found in SipCredentials
            string SipCredDeviceId = device.DeviceType == LorveniaDeviceType.DectBase ? device.Ipei : device.MacAddress;

            // Only credentials of the Lorvenia config type are matched, so an IAD credential that
            // happens to share the same DeviceID is left alone. Only the first match is removed.
            SipCredentials sipCred = context.SipCredentials.FirstOrDefault(x => x.DeviceID == SipCredDeviceId && x.DeviceConfigType == DeviceConfigType.Lorvenia);

            if (sipCred != null)
            {
                context.SipCredentials.Remove(sipCred);
            }

            // Only a mobile part assigned to a DECT system can be that system's master base, so
            // other device types skip this lookup.
            if (device.DeviceType == LorveniaDeviceType.MobilePart && device.DectSystemId != null)
            {
                var dectsystem = context.DectSystems.FirstOrDefault(x => x.DectSystemId == (int) device.DectSystemId);
                // The MAC comparison ignores case, so a stored master base "00:AA:BB" matches a
                // device MAC "00:aa:bb". A system whose master base is empty or null is never
                // cleared here.
                bool deviceIsComApMasterBase = dectsystem != null
                                               && !String.IsNullOrEmpty(dectsystem.MasterBaseMacAddress) &&
                                               dectsystem.MasterBaseMacAddress.Equals(device.MacAddress,
                                                   StringComparison.InvariantCultureIgnoreCase);
                if (deviceIsComApMasterBase)
                {
                    dectsystem.MasterBaseMacAddress = null;
                }
            }

            // SuccessDelete covers the first save only: the device, its credentials and the
            // cleared master base go together, and it is true when at least one row was written.
            DeleteLorveniaDeviceResult result = new DeleteLorveniaDeviceResult
            {
                SuccessDelete = context.SaveChanges() > 0,
                RemovedUserLorveniaDevice = device,
                RemovedSipCredentials = sipCred
            };

            // A thumbprint that is already on the revocation list is not added again, so deleting
            // devices that share a thumbprint leaves one entry.
            if (!string.IsNullOrEmpty(device.OpenVpnDeviceCertThumbprint)
                && !context.RevocationList.Any(x => x.Thumbprint == device.OpenVpnDeviceCertThumbprint))
            {
                context.RevocationList.Add(new Model.RevocationListEntry()
                {
                    CertificateType = RevocationCertType.OpenVpnDevice,
                    Thumbprint = device.OpenVpnDeviceCertThumbprint
                });
                // This second save runs after the result was built, so a failure here surfaces as
                // an exception even though the device removal is already stored.
                context.SaveChanges();
            }

            return result;
        }

        public void SetMacAddress(int userId, string macAddress)
        {
            try
            {
                using (IpPbxContext context = CreateContext())
                {
                    // Only the first device found for the user is changed; when the user has
                    // several devices, the others keep their MAC.
                    UserLorveniaDevice device = context.UserLorveniaDevices.FirstOrDefault(x => x.UserID == userId);
                    if (device == null)
                    {
                        throw new UserDbException(UserDbException.Err.UserIdInvalid,
                            "Lorvenia device not found");
                    }
                    // The value is stored as given, without the MAC parsing that the hardware-id
                    // lookups use.
                    device.MacAddress = macAddress;
                    context.SaveChanges();
                }
            }
            catch (Exception e)
            {
                throw HandleException(e);
            }
        }

        /// <summary>
        /// Returns the list of all devices of a user
        /// </summary>
        /// <param name="tenantId"></param>
        /// <param name="userid"></param>
        /// <returns>List of devices</returns>
        public ICollection<UserLorveniaDevice> GetUserPhoneDevices(int tenantId, int? userid)
        {
            try
            {
                using (IpPbxContext context = CreateContext())
                {
					// When userid is null the condition is false for every row, so the result is
					// empty rather than every device. Otherwise all devices of the user are
					// returned, whatever their type.
					return context.UserLorveniaDevices
						.Where(x => userid.HasValue && x.UserID == userid.Value).ToList();
                }
            }
            catch (Exception e)
            {
                throw HandleException(e);
            }
        }

        public bool HasUserPhoneDevices(int userid)
        {
            try
            {
                using (IpPbxContext context = CreateContext())
                {
                    // Returns true as soon as one device of any type belongs to the user.
                    return context.UserLorveniaDevices
                        .Any(x => x.UserID == userid);
                }
            }
            catch (Exception e)
            {
                throw HandleException(e);
            }
        }

        public List<LorveniaDeviceInfo> GetUserLorveniaDevicesInfos(int userid, LorveniaDeviceType type)
        {
            try
            {
                using (IpPbxContext context = CreateContext())
                {
                    // LorveniaDeviceType is a flag set: a device matches when it shares at least one
                    // flag bit with type, so a combined mask returns several kinds.
                    return context.LorveniaDeviceInfos
                        .Where(x => x.UserId == userid && (x.LorveniaDeviceType & type) > (LorveniaDeviceType) 0)
						.ToList();
                }
            }
            catch (Exception e)
            {
                throw HandleException(e);
            }
        }

        public Info.GlobalProvisioningConfig GetGlobalProvisioningInfo()
        {
            try
            {
                using (IpPbxContext context = CreateContext())
                {
                    // Only the first GlobalConfigs row is read; its number range start and end and
                    // its default SIP realm become the returned info.
                    GlobalConfig globalConfig = context.GlobalConfigs.FirstOrDefault();
                    return new Info.GlobalProvisioningConfig(globalConfig.NumberRangeStart, globalConfig.NumberRangeEnd,
                        globalConfig.DefaultSIPRealm);
                }
            }
            catch (Exception e)
            {
                throw HandleException(e);
            }
        }

        /// <summary>
        /// Returns all the provisioning notify info stored in the database for a specific lorvenia device
        /// </summary>
        /// <param name="hardwareId">mac address or ipei of the device</param>
        /// <returns></returns>
        public LorveniaProvisioningNotifyInfo GetLorveniaProvisioningNotifyInfo(string hardwareId)
        {
            try
            {
                using (IpPbxContext context = CreateContext())
                {
                    // An unknown device gives null, while a hardware id that parses as neither MAC
                    // nor IPEI throws ArgumentException from the shared lookup.
                    LorveniaDeviceInfo deviceInfo = GetLorveniaDeviceInfo(context, hardwareId);
                    if (deviceInfo == null) return null;

                    // The credentials lookup compares DeviceID with hardwareId as passed in, not
                    // with the parsed form used for the device lookup, and takes the first match
                    // of any config type; no match leaves SipUserId null.
                    return new LorveniaProvisioningNotifyInfo
                    {
                        EventType = deviceInfo.ProvisioningEvent, // may be null
                        SipUserId = context.SipCredentials.Where(x => x.DeviceID == hardwareId).Select(x => x.SIPUserID)
                            .FirstOrDefault(),
                    };
                }
            }
            catch (Exception e)
            {
                throw HandleException(e);
            }
        }

        /// <summary>
        /// If the device with the same id is available then this device configuration will be updated
        /// in other case new device will be created.
        /// </summary>
        /// <param name="device"></param>
        /// <returns></returns>
        public bool PutPhoneDevice(UserLorveniaDevice device)
        {
            try
            {
                using (IpPbxContext context = CreateContext())
                {
					// The vendor is set to SNOM before the lookup, so both the insert and the
					// update paths store that vendor whatever the caller sent.
					device.VendorType = VendorType.SNOM;
					UserLorveniaDevice oldDevice =
						context.UserLorveniaDevices.FirstOrDefault(x => x.Id == device.Id);
					// Matching is by Id only; a device with Id 0 or an unknown Id is inserted as a
					// new row.
					if (oldDevice == null)
					{
						context.UserLorveniaDevices.Add(device);
					}
					else
					{
						// The incoming values are copied onto the tracked entity, so only
						// properties whose values differ become updates when saved.
						EntityOperations.ApplyPropertyValues(oldDevice, device);
					}
					// Returns false when an existing device was sent with no changed values,
					// because SaveChanges then writes no rows.
					return context.SaveChanges() > 0;
				}
            }
            catch (Exception e)
            {
                throw HandleException(e);
            }
        }


        /// <summary>
        /// Adds a new Device to the userConfig.
        /// </summary>
        /// <param name="device">Device which is entering the userConfig</param>
        /// <returns>info of the device with the same mac address</returns>
        public LorveniaDeviceInfo AddUserPhoneDevice(UserLorveniaDevice device)
        {
            try
            {
                // The vendor is forced to SNOM before the device is added, as in PutPhoneDevice.
                device.VendorType = VendorType.SNOM;
                using (IpPbxContext context = CreateContext())
                {
                    // A missing or empty pin gets an eight-character numeric string from
                    // SRandomPassword.RandomNumericString; a pin that was given is kept.
                    if (String.IsNullOrEmpty(device.Pin))
                        device.Pin = SRandomPassword.RandomNumericString(8);
                    // add UserLorveniaDevice
                    context.UserLorveniaDevices.Add(device);
                    // The save must come first so the new row is visible to the
                    // LorveniaDeviceInfos query that follows.
                    context.SaveChanges();
                    // The returned info is found by MAC address, so it is the first info with that
                    // MAC; a device stored without a MAC can come back as null or as another
                    // MAC-less device.
                    return context.LorveniaDeviceInfos.FirstOrDefault(x => x.MacAddress == device.MacAddress);
                }
            }
            catch (Exception e)
            {
                throw HandleException(e);
            }
        }

        /// <summary>
        /// Query for all users devices if userId is not set
        /// </summary>
        /// <returns></returns>
        public ICollection<LorveniaDeviceInfo> GetLorveniaDeviceInfos(int? userId = null)
        {
            try
            {
                using (IpPbxContext context = CreateContext())
                {
					// With no userId every device info is returned; with a userId only that user's
					// devices are returned.
					return context.LorveniaDeviceInfos.Where(x => !userId.HasValue || x.UserId == userId.Value)
						.ToList();
                }
            }
            catch (Exception e)
            {
                throw HandleException(e);
            }
        }
        public ICollection<LorveniaDeviceInfo> GetLorveniaDeviceInfosForIpPbxSrv()
        {
            try
            {
                using (IpPbxContext context = CreateContext())
                {
                    // Returns desktop parts plus every device that is assigned to a DECT system,
                    // whatever its type.
                    return context.LorveniaDeviceInfos.Where(x => x.LorveniaDeviceType == LorveniaDeviceType.DesktopPart ||  x.DectSystemId != null)
                        .ToList();
                }
            }
            catch (Exception e)
            {
                throw HandleException(e);
            }
        }
        /// <summary>
        /// Returns all devices of a specific type
        /// </summary>
        /// <param name="deviceTyp">the device type</param>
        /// <returns>List of devices</returns>
        public ICollection<LorveniaDeviceInfo> GetLorveniaDeviceInfos(LorveniaDeviceType deviceTyp)
        {
            try
            {
                using (IpPbxContext context = CreateContext())
                {
                    // Matches on any shared flag bit, so a combined type mask returns devices of
                    // each included kind.
                    return context.LorveniaDeviceInfos
                        .Where(x => (x.LorveniaDeviceType & deviceTyp) > (LorveniaDeviceType) 0)
						.ToList();
                }
            }
            catch (Exception e)
            {
                throw HandleException(e);
            }
        }

        public ICollection<LorveniaDeviceInfo> GetLorveniaDectSystemBaseDeviceInfos(int? dectSystemId = null)
        {
            try
            {
                using (var context = CreateContext())
                {
                    var result = new List<LorveniaDeviceInfo>();
                    // Only systems that have a master base MAC are used; with dectSystemId given,
                    // at most that one system is taken, and a system without a master base yields
                    // an empty result.
                    var dectSystems = context.DectSystems.Where(x => x.MasterBaseMacAddress != null && (!dectSystemId.HasValue || dectSystemId.Value == x.DectSystemId)).ToList();
                    dectSystems.ForEach(ds => {
                        // One query runs per system, and only devices with a MAC address are
                        // taken, so DECT devices known only by IPEI are left out.
                        var deviceInfos =
                            context.LorveniaDeviceInfos.Where(di => di.DectSystemId == ds.DectSystemId && di.MacAddress != null);
                        if (deviceInfos != null)
                        {
                            foreach (var di in deviceInfos)
                            {
                                // The system pin replaces the device pin in the returned objects
                                // only; nothing is saved in this method, so the stored device pin
                                // is untouched.
                                di.Pin = ds.Pin;
                                result.Add(di);
                            }
                        }
                    });

                    return result;
                }
            }
            catch (Exception e)
            {
                throw HandleException(e);
            }
        }

        public bool SetDectSystemCredentials(int dectSystemId, SipCredentials credentials, Action<SipCredentials> onDelete, Action<SipCredentials> onCreate, Action<SipCredentials> onUpdate)
        {
            try
            {
                using (IpPbxContext context = CreateContext())
                {
                    // Collects the MACs of mobile parts that are either in no DECT system or in
                    // this one. Those in other systems are kept out so their credentials survive.
                    var phoneDeviceMacAddresseList = context.UserLorveniaDevices.Where(x =>
                        x.DeviceType == LorveniaDeviceType.MobilePart
                        && (!x.DectSystemId.HasValue || x.DectSystemId.Value == dectSystemId)
                    ).Select(x => x.MacAddress).ToList();

                    // The device that receives the new credentials is taken off the list so its
                    // own credentials are updated below instead of deleted. For example, system 5
                    // with handset A in it, handset B unassigned and credentials for A: only B's
                    // credentials are removed.
                    phoneDeviceMacAddresseList.Remove(credentials.DeviceID);

                    // Matching is by DeviceID alone, so credentials of any config type whose
                    // DeviceID equals one of those MACs are removed.
                    var oldCredentialsList = context.SipCredentials.Where(x =>
                        phoneDeviceMacAddresseList.Contains(x.DeviceID)).ToList();
                    context.SipCredentials.RemoveRange(oldCredentialsList);

                    // The upsert key is DeviceID alone; the first stored credentials with that id
                    // are updated, otherwise the given object is added.
                    SipCredentials sipCred = context.SipCredentials.FirstOrDefault(x => x.DeviceID == credentials.DeviceID);
                    if (sipCred == null)
                    {
                        context.SipCredentials.Add(credentials);
                        // onCreate and onUpdate run before the save, so they see entities whose
                        // changes are not yet stored.
                        onCreate(credentials);
                    }
                    else
                    {
                        // Only user, SIP user id, SIP user name and password hash are copied; the
                        // device id and config type of the stored entry stay as they were.
                        sipCred.UserID = credentials.UserID;
                        sipCred.SIPUserID = credentials.SIPUserID;
                        sipCred.SIPUserName = credentials.SIPUserName;
                        sipCred.SipPasswordHash = credentials.SipPasswordHash;

                        onUpdate(sipCred);
                    }

                    // onDelete may be null and is then skipped; it is called once for each removed
                    // credential, before the save.
                    if(onDelete != null) oldCredentialsList.ForEach(onDelete);
                    
                    // Returns true when the deletions, the insert or the update wrote at least one
                    // row.
                    return context.SaveChanges() > 0;
                }
            }
            catch (Exception e)
            {
                throw HandleException(e);
            }
        }



        public ICollection<LorveniaDeviceInfo> GetLorveniaDeviceInfos(int dectSystemId, LorveniaDeviceType deviceType)
        {
            try
            {
                using (IpPbxContext context = CreateContext())
                {
                    // Both the system id and a shared flag bit with deviceType must match, so
                    // devices outside the system never appear even if their type fits.
                    return context.LorveniaDeviceInfos
                        .Where(x => x.DectSystemId == dectSystemId && (x.LorveniaDeviceType & deviceType) > (LorveniaDeviceType) 0)
						.ToList();
                }
            }
            catch (Exception e)
            {
                throw HandleException(e);
            }
        }

        public ICollection<LorveniaDeviceInfo> GetLorveniaDeviceInfos(LorveniaDeviceType type, int lorveniaPoolUser, int? userId,
            LorveniaDeviceInfoFilter? filter = null, string filterValue = "")
        {
            try
            {
                using (IpPbxContext context = CreateContext())
                {
                    // Change detection and proxies are turned off because the results are only
                    // read; SupportsOpenVpn is set later on plain objects that are never saved.
                    context.Configuration.AutoDetectChangesEnabled = false;
                    context.Configuration.ProxyCreationEnabled = false;
                    // Without a filter, userId (when given) and the type mask select the devices.
                    // With a filter, userId is not used and only the filter and the type mask
                    // apply.
                    if (!filter.HasValue)
                    {
                        var result = context.LorveniaDeviceInfos
                            .Where(x => (!userId.HasValue || x.UserId == userId.Value) &&
                                        (x.LorveniaDeviceType & type) > (LorveniaDeviceType) 0)
                            .ToList();
                        // Each returned info gets SupportsOpenVpn from the OpenVPN server setup
                        // state, read once per device.
                        result.ForEach(x => ApplyOpenVpnSupport(context, x));
                        return result;
                    }
                    var deviceInfos = new List<LorveniaDeviceInfo>();
                    // A filter value outside the four cases leaves deviceInfos as the empty list,
                    // so the result is empty.
                    switch (filter.Value)
                    {
                        case LorveniaDeviceInfoFilter.MacAddress:
                            string normalizedMacAddress;
                            // The return value of the parse is not checked; whatever string it
                            // produces is used as a prefix, so a partial address can match several
                            // devices.
                            MacAddress.TryParseFromHexString(filterValue, out normalizedMacAddress);
                            deviceInfos = context.LorveniaDeviceInfos
                                .Where(x => x.MacAddress.StartsWith(normalizedMacAddress) &&
                                            (x.LorveniaDeviceType & type) > (LorveniaDeviceType) 0).ToList();
                            break;
                        case LorveniaDeviceInfoFilter.Name:
                            deviceInfos = context.LorveniaDeviceInfos
                                .Where(x =>
                                    x.Name.StartsWith(filterValue) && (x.LorveniaDeviceType & type) > (LorveniaDeviceType) 0)
								.ToList();
                            break;
                        case LorveniaDeviceInfoFilter.PhonNumber:
                            deviceInfos = context.LorveniaDeviceInfos
                                .Where(x =>
                                    x.Number.StartsWith(filterValue) && (x.LorveniaDeviceType & type) > (LorveniaDeviceType) 0)
								.ToList();
                            break;
                        case LorveniaDeviceInfoFilter.UserAllocation:
                            // The filter text must be a whole number, or an exception is thrown;
                            // "0" selects the pool user id passed in as lorveniaPoolUser.
                            int allocationUserId = GetUserIdFromString(filterValue, lorveniaPoolUser);
                            deviceInfos = context.LorveniaDeviceInfos
                                .Where(x =>
                                    x.UserId == allocationUserId &&
                                    (x.LorveniaDeviceType & type) > (LorveniaDeviceType) 0)
								.ToList();
                            break;
                    }
                    // Filtered results get the same SupportsOpenVpn flag as the unfiltered path.
                    deviceInfos.ForEach(x => ApplyOpenVpnSupport(context, x));
                    return deviceInfos;
                }
            }
            catch (Exception e)
            {
                throw HandleException(e);
            }
        }

        public ICollection<LorveniaDeviceInfo> GetProvisionedLorveniaDevices()
        {
            try
            {
                using (IpPbxContext context = CreateContext())
                {
                    // A device counts as provisioned once a non-empty PhoneID is stored for it.
                    return context.LorveniaDeviceInfos.Where(x => !String.IsNullOrEmpty(x.PhoneID)).ToList();
                }
            }
            catch (Exception e)
            {
                throw HandleException(e);
            }
        }

        public IEnumerable<LorveniaDeviceInfo> GetLorveniaDevicesByDeviceTypeIds(IEnumerable<string> deviceTypeIds)
        {
            try
            {
                using (IpPbxContext context = CreateContext())
                {
                    // A device matches when its PhoneID equals one of the given ids, ignoring
                    // case; an empty id list returns no devices.
                    return context.LorveniaDeviceInfos.Where(deviceInfo =>
                            deviceTypeIds.Any(deviceTypeId => deviceTypeId.Equals(deviceInfo.PhoneID, StringComparison.InvariantCultureIgnoreCase)))
						.ToList();
                }
            }
            catch (Exception e)
            {
                throw HandleException(e);
            }
        }

        /// <summary>
        /// Turns filter text into a user id, where 0 stands for the LORVENIA pool user passed in; for
        /// example "0" with pool id 17 gives 17, and "42" gives 42.
        /// </summary>
        private int GetUserIdFromString(string userIdString, int lorveniaPoolUserId)
        {
            int userId;
            // Text that is not a whole number, such as "abc" or an empty string, throws instead of
            // falling back to the pool user.
            if (!int.TryParse(userIdString, out userId))
            {
                throw new Exception("The userId was provided in an invalid format");
            }

            if (userId == 0)
            {
                userId = lorveniaPoolUserId;
            }
            return userId;
        }

        /// <summary>
        /// Returns the lorvenia device info defined by its mac adrress
        /// </summary>
        /// <returns></returns>
        public LorveniaDeviceInfo GetLorveniaDeviceInfo(int userId, string hardwareAddress)
        {
            try
            {
                using (IpPbxContext context = CreateContext())
                {
                    // Change detection is off because the result is only read.
                    context.Configuration.AutoDetectChangesEnabled = false;

                    string macAddress;
                    string ipei;
                    // The MAC parser is tried first; a string it accepts is never tried as an
                    // IPEI, and both lookups are limited to the given user.
                    if (MacAddressAttribute.TryGetMacAddressFromHardwareId(hardwareAddress, out macAddress))
                    {
                        return context.LorveniaDeviceInfos
                            .FirstOrDefault(x => x.UserId == userId && x.MacAddress == macAddress);
                    }
                    if (IpeiAttribute.TryGetIpeiFromHardwareId(hardwareAddress, out ipei))
                    {
                        return context.LorveniaDeviceInfos
                            .FirstOrDefault(x => x.UserId == userId && x.Ipei == ipei);
                    }
					// A hardware id that parses as neither MAC nor IPEI throws, while a
					// well-formed id with no match for this user returns null.
					throw new Exception("HardwareId: '" + hardwareAddress + " was provided in an invalid format");
				}
            }
            catch (Exception e)
            {
                throw HandleException(e);
            }

        }

        public LorveniaDeviceInfo GetLorveniaDeviceInfo(string hardwareAddress)
        {
            try
            {
                using (IpPbxContext context = CreateContext())
                {
                    // The lookup spans all users; see the context-taking overload for its parse
                    // order and errors.
                    context.Configuration.AutoDetectChangesEnabled = false;
                    return GetLorveniaDeviceInfo(context, hardwareAddress);

                }
            }
            catch (Exception e)
            {
                throw HandleException(e);
            }

        }
        public LorveniaDeviceInfo GetLorveniaDeviceInfo(int deviceId)
        {
            try
            {
                using (IpPbxContext context = CreateContext())
                {
                    context.Configuration.AutoDetectChangesEnabled = false;
                    // Looks up by the database device id; an unknown id gives null.
                    return context.LorveniaDeviceInfos
                        .FirstOrDefault(x => x.DeviceId == deviceId);

                }
            }
            catch (Exception e)
            {
                throw HandleException(e);
            }
        }

        /// <summary>
        /// Shared lookup by MAC or IPEI across all users. It throws ArgumentException on a
        /// malformed id, unlike GetUserLorveniaDevice, which returns null.
        /// </summary>
        public LorveniaDeviceInfo GetLorveniaDeviceInfo(IpPbxContext context, string hardwareAddress)
        {
            string macAddress;
            string ipei;
            // The MAC form is tried first; only a string the MAC parser rejects is tried as an
            // IPEI.
            if (MacAddressAttribute.TryGetMacAddressFromHardwareId(hardwareAddress, out macAddress))
            {
                return context.LorveniaDeviceInfos
                    .FirstOrDefault(x => x.MacAddress == macAddress);
            }
        
			if (IpeiAttribute.TryGetIpeiFromHardwareId(hardwareAddress, out ipei))
			{
				return context.LorveniaDeviceInfos
					.FirstOrDefault(x => x.Ipei == ipei);
            }

            // Only a string that both parsers reject gets here; a valid id with no matching device
            // returns null above.
            throw new ArgumentException(
                "HardwareId: '" + hardwareAddress + "' was provided in an invalid format");
        }

        private void ApplyOpenVpnSupport(IpPbxContext context, LorveniaDeviceInfo deviceInfo)
        {
            // Only the first OpenVPN configuration row is read. When no row exists, FirstOrDefault
            // yields the enum's default value, which is what gets compared with Completed.
            var state = context.OpenVpnConfiguration.Select(x => x.OpenVpnServerSetupState).FirstOrDefault();
            deviceInfo.SupportsOpenVpn = (state == OpenVpnServerSetupState.Completed);
        }

        /// <summary>
        /// Returns the userId of a device specified by its mac address or ipei
        /// </summary>
        /// <param name="hardwareId">mac address or ipei</param>
        /// <returns>userId = 0 if the hardwareId is not available</returns>
        public int GetDeviceUserId(string hardwareId)
        {
            try
            {
                using (IpPbxContext context = CreateContext())
                {
                    string macAddress;
                    // FirstOrDefault on the projected int gives 0 when no device has this MAC,
                    // which matches the documented not-found value.
                    if (MacAddressAttribute.TryGetMacAddressFromHardwareId(hardwareId, out macAddress))
                    {
                        return
                            context.UserLorveniaDevices.Where(x => x.MacAddress == macAddress).Select(x => x.UserID).FirstOrDefault();
                    }
                    string ipei;
                    if (IpeiAttribute.TryGetIpeiFromHardwareId(hardwareId, out ipei))
                    {
                        return context.UserLorveniaDevices.Where(x => x.Ipei == ipei).Select(x => x.UserID).FirstOrDefault();
                    }
                    // A hardware id that parses as neither MAC nor IPEI gives 0, the same as an
                    // unknown device.
                    return 0; // not found
                }
            }
            catch (Exception e)
            {
                throw HandleException(e);
            }
        }

        /// <summary>
        /// Move the device defined by its hardware id to the user specified by destUserId.
        /// The SipCredentials with the same id as the device are assigned to the destination user
        /// </summary>
        /// <param name="userId">user owner of the device</param>
        /// <param name="hardwareId">hardware id os the device</param>
        /// <param name="destUserId">destination user which will get the device</param>
        /// <returns>moved device</returns>
        public UserLorveniaDevice MoveLorveniaDevice(int userId, string hardwareId, int destUserId, out SipCredentials newSipCredentials)
        {
            try
            {
                using (IpPbxContext context = CreateContext())
                {
                    // The device must belong to the source user; a device of another user counts
                    // as not found.
                    UserLorveniaDevice device = GetUserLorveniaDevice(context, userId, hardwareId);

                    if (device == null)
                    {
                        throw new UserDbException(UserDbException.Err.UserIdInvalid,
                            "Lorvenia device not found");
                    }

                    // move the device
                    device.UserID = destUserId;

                    // Marking the device for delete and reboot makes it reset on its next connect,
                    // so it picks up the new owner's configuration.
                    device.ActionOnNextConnect = LorveniaDeviceAction.DeleteAndReboot;

                    SipCredentials tempSipCredentials = null;
                    // DECT bases keep their credentials under the IPEI, other devices under the
                    // MAC; only Lorvenia-type credentials are moved.
                    if (device.DeviceType == LorveniaDeviceType.DectBase)
                        tempSipCredentials =
                            context.SipCredentials.FirstOrDefault(
                                x => x.DeviceID == device.Ipei && x.DeviceConfigType == DeviceConfigType.Lorvenia);
                    else
                        tempSipCredentials =
                            context.SipCredentials.FirstOrDefault(
                                x => x.DeviceID == device.MacAddress && x.DeviceConfigType == DeviceConfigType.Lorvenia);

                    if (tempSipCredentials != null)
                    {
                        tempSipCredentials.UserID = destUserId;
                        // The out value is taken from Clone() after UserID was changed, so the
                        // caller gets the credentials with the destination user set.
                        newSipCredentials = tempSipCredentials.Clone();
                    }
                    else
                    {
                        newSipCredentials = null;
                    }
                    // save everything
                    context.SaveChanges();

                    // The device is read again under the destination user after the save, so a
                    // move that did not reach the store returns null.
                    return GetUserLorveniaDevice(context, destUserId, hardwareId);
                }
            }
            catch (Exception e)
            {
                throw HandleException(e);
            }
        }

        public void UpdateLorveniaDeviceAction(int userId, string hardwareId, LorveniaDeviceAction action)
        {
            try
            {
                using (IpPbxContext context = CreateContext())
                {
                    UserLorveniaDevice device =
                        GetUserLorveniaDevice(context, userId, hardwareId);
                    if (device == null)
                    {
                        throw new UserDbException(UserDbException.Err.UserIdInvalid,
                            "Lorvenia device not found");
                    }
                    // The action is saved as given, even when it equals the current one.
                    device.ActionOnNextConnect = action;
                    context.SaveChanges();
                }
            }
            catch (Exception e)
            {
                throw HandleException(e);
            }
        }

        public List<UserLorveniaDevice> UpdateDevicesSetAction(LorveniaDeviceAction action, bool keepCurrentAction)
        {
            try
            {
                using (IpPbxContext context = CreateContext())
                {
                    List<UserLorveniaDevice> devices;

                    // With keepCurrentAction true, only devices whose action is None get the new
                    // one; devices with a pending action keep it. With false, every device is
                    // overwritten.
                    if (keepCurrentAction)
                    {
                        devices = context.UserLorveniaDevices.Where(x => x.ActionOnNextConnect == LorveniaDeviceAction.None).ToList();
                    }
                    else
                    {
                        devices = context.UserLorveniaDevices.ToList();
                    }

                    foreach (var device in devices)
                    {
                        device.ActionOnNextConnect = action;
                    }

                    context.SaveChanges();

                    // Returns the entities that were set, including any whose action already
                    // equaled the new one.
                    return devices;
                }
            }
            catch (Exception e)
            {
                throw HandleException(e);
            }
        }

        public List<UserLorveniaDevice> UpdateDevicesResetAction()
        {
            try
            {
                using (IpPbxContext context = CreateContext())
                {
                    // Only devices with a pending action are loaded, so the returned list holds
                    // exactly the devices that were reset to None.
                    List<UserLorveniaDevice> devices = context.UserLorveniaDevices.Where(x => x.ActionOnNextConnect != LorveniaDeviceAction.None).ToList();

                    foreach (var device in devices)
                    {
                        device.ActionOnNextConnect = LorveniaDeviceAction.None;
                    }

                    context.SaveChanges();

                    return devices;
                }
            }
            catch (Exception e)
            {
                throw HandleException(e);
            }
        }

        public UserLorveniaDevice UpdateLorveniaDevice(int userId, string hardwareId, LorveniaKeyModule keyModule, int configuredKeyModules)
        {
            try
            {
                using (IpPbxContext context = CreateContext())
                {
                    UserLorveniaDevice device = GetUserLorveniaDevice(context, userId, hardwareId);
                    if (device == null)
                    {
                        throw new UserDbException(UserDbException.Err.UserIdInvalid,
                            "Lorvenia device not found");
                    }
                    // Each value is assigned only when it differs; SaveChanges still runs and
                    // writes nothing when both already match.
                    if (!Equals(device.KeyModule, keyModule)) device.KeyModule = keyModule;
                    if (!Equals(device.ConfiguredKeyModules, configuredKeyModules))
                        device.ConfiguredKeyModules = configuredKeyModules;
                    context.SaveChanges();
                    return device;
                }
            }
            catch (Exception e)
            {
                throw HandleException(e);
            }
        }

        public UserLorveniaDevice UpdateLorveniaDevice(string hardwareId, UpdateLorveniaDeviceParameters parameters)
        {
            try
            {
                using (IpPbxContext context = CreateContext())
                {
					UserLorveniaDevice userLorveniaDevice = GetUserLorveniaDevice(context, hardwareId);
					if (userLorveniaDevice == null)
					{
						throw new UserDbException(UserDbException.Err.UserIdInvalid,
							"Lorvenia device not found");
					}

					bool saveChanges = false;
					// The firmware flag, key module and configured module count are written as a
					// group whenever one differs or a KeyModule is given.
					if (userLorveniaDevice.FirmwareUpdateEnabled != parameters.FirmwareUpdateEnabled ||
                        parameters.KeyModule.HasValue ||
                        userLorveniaDevice.ConfiguredKeyModules != parameters.ConfiguredKeyModules)
					{
						userLorveniaDevice.FirmwareUpdateEnabled = parameters.FirmwareUpdateEnabled;
						// Inside the group KeyModule takes the parameter as is, so a change to
						// another group field with no KeyModule given stores null.
						userLorveniaDevice.KeyModule = parameters.KeyModule;
						userLorveniaDevice.ConfiguredKeyModules = parameters.ConfiguredKeyModules;

						saveChanges = true;
					}

					// A non-null name always overwrites, even an empty one.
					if (parameters.DeviceName != null)
					{
						userLorveniaDevice.Name = parameters.DeviceName;

						saveChanges = true;
					}

                    // Any change of DECT system, including to or from none, marks the device for
                    // delete and reboot so it reloads its settings on next connect.
                    if (parameters.DectSystemId != userLorveniaDevice.DectSystemId)
                    {
                        userLorveniaDevice.ActionOnNextConnect = LorveniaDeviceAction.DeleteAndReboot;
                        userLorveniaDevice.DectSystemId = parameters.DectSystemId;

                        saveChanges = true;
                    }

                    // An empty or null PhoneId leaves the stored one; a non-empty value always
                    // overwrites.
                    if (!String.IsNullOrEmpty(parameters.PhoneId))
                    {
                        userLorveniaDevice.PhoneID = parameters.PhoneId;
                        saveChanges = true;
                    }

                    if (parameters.MaxNumberOfKeyModules.HasValue)
                    {
                        userLorveniaDevice.MaxNumberOfKeyModules = parameters.MaxNumberOfKeyModules.Value;
                        saveChanges = true;
                    }


                    // Supported key modules are replaced only with a non-empty value that differs
                    // from the stored one.
                    if (!String.IsNullOrEmpty(parameters.SupportedKeyModules) &&
                        parameters.SupportedKeyModules != userLorveniaDevice.SupportedKeyModules)
                    {
                        userLorveniaDevice.SupportedKeyModules = parameters.SupportedKeyModules;
                        saveChanges = true;
                    }

                    // Nothing is written when no parameter caused a change; the loaded device is
                    // returned either way.
                    if (saveChanges)
                    {
                        context.SaveChanges();
                    }

                    return userLorveniaDevice;
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        public LorveniaDeviceInfo UpdateLorveniaDeviceFromSipUserAgent(string hardwareId, SipUserAgentInfo info)
        {
            try
            {
                using (IpPbxContext context = CreateContext())
                {
                    UserLorveniaDevice device =
                        GetUserLorveniaDevice(context, hardwareId);
                    if (device == null)
                    {
                        throw new UserDbException(UserDbException.Err.UserIdInvalid,
                            "Lorvenia device not found");
                    }

                    // Only the current firmware version is taken from the user agent info.
                    device.CurrentFirmwareVersion = info.CurrentFirmwareVersion;
                    context.SaveChanges();
                    // The view row is read after the save so it shows the new firmware version.
                    return context.LorveniaDeviceInfos.FirstOrDefault(x => x.DeviceId == device.Id);
                }
            }
            catch (Exception e)
            {
                throw HandleException(e);
            }
        }

        public LorveniaDeviceInfo UpdateLorveniaDeviceFromSipUserAgent(string hardwareId,
            SipUserAgentRegExpressionInfo info,
            string phoneId,
            ProvisioningEventType provType,
            int maxModuleCount,
            string supportedKeyModules,
            bool checkFirmwareOnRegister)
        {
            try
            {
                using (IpPbxContext context = CreateContext())
                {
                    UserLorveniaDevice device =
                        GetUserLorveniaDevice(context, hardwareId);
                    if (device == null)
                    {
                        throw new UserDbException(UserDbException.Err.UserIdInvalid,
                            "Lorvenia device not found");
                    }

                    // A PhoneID that is already set is kept; only a blank one takes the value from
                    // the user agent, so the first reported value stays.
                    if (String.IsNullOrWhiteSpace(device.PhoneID))
                    {
                        device.PhoneID = phoneId;
                    }

                    // The parsed user agent info is stored as compact JSON text; the remaining
                    // fields are overwritten on every call.
                    device.SipUserAgentStringRegEx = JsonConvert.SerializeObject(info, Formatting.None);
                    device.ProvisioningEvent = provType;
                    device.MaxNumberOfKeyModules = maxModuleCount;
					device.SupportedKeyModules = supportedKeyModules;
					device.CheckFirmwareOnRegister = checkFirmwareOnRegister;
                    context.SaveChanges();
                    return context.LorveniaDeviceInfos.FirstOrDefault(x => x.DeviceId == device.Id);
                }
            }
            catch (Exception e)
            {
                throw HandleException(e);
            }
        }

        #endregion //lorvenia devices

        #region lorvenia phonekeys

        public ICollection<UserLorveniaPhoneKey> GetLorveniaDevicePhoneKeys(int userId, int deviceId)
        {
            try
            {
                using (IpPbxContext context = CreateContext())
                {
                    context.Configuration.AutoDetectChangesEnabled = false;
                    // A device id of 0 returns an empty list without querying.
                    if (deviceId == 0) return new List<UserLorveniaPhoneKey>();
                    // Keys are selected by device only; userId narrows just the internal number
                    // lookup below.
                    List<UserLorveniaPhoneKey> deviceKeys = context.LorveniaPhoneKeys.Where(x => x.DeviceId == deviceId).ToList();
                    foreach (UserLorveniaPhoneKey userLorveniaPhoneKey in deviceKeys)
                    {
                        // Internal number keys hold their number in a separate per-user table, so
                        // each one needs its own query for this user.
                        if (userLorveniaPhoneKey.Function == PhoneKeyFunction.InternalNumber)
                        {
                            userLorveniaPhoneKey.InternalNumber =
                                context.InternalNumberPhoneKeyContents.Where(
                                    x => x.UserId == userId && x.PhoneKeyId == userLorveniaPhoneKey.Id).Select(
                                    x => x.InternalNumber).FirstOrDefault();
                            // The label shows the internal number, or is empty when no number is
                            // stored for this user, whatever label the key had.
                            userLorveniaPhoneKey.Label = !String.IsNullOrEmpty(userLorveniaPhoneKey.InternalNumber)
                                ? userLorveniaPhoneKey.InternalNumber
                                : "";
                        }
                    }
                    return deviceKeys;
                }
            }
            catch (Exception e)
            {
                throw HandleException(e);
            }
        }

        public UserLorveniaPhoneKey GetLorveniaDevicePhoneKey(int userId, int deviceId, int moduleIndex, int keyIndex)
        {
            try
            {
                using (IpPbxContext context = CreateContext())
                {
                    context.Configuration.AutoDetectChangesEnabled = false;
                    // A device id of 0 returns null, as does a device with no key at that module
                    // and key index.
                    if (deviceId == 0) return null;
                    context.Configuration.AutoDetectChangesEnabled = false;
                    UserLorveniaPhoneKey tmpKey =
                        context.LorveniaPhoneKeys.FirstOrDefault(
                            x => x.DeviceId == deviceId && x.KeyModule == moduleIndex && x.KeyIndex == keyIndex);
                    // Only internal number keys get their number and label filled in, using the
                    // same rule as GetLorveniaDevicePhoneKeys.
                    if (tmpKey != null && tmpKey.Function == PhoneKeyFunction.InternalNumber)
                    {
                        tmpKey.InternalNumber =
                           context.InternalNumberPhoneKeyContents.Where(
                               x => x.UserId == userId && x.PhoneKeyId == tmpKey.Id).Select(
                               x => x.InternalNumber).FirstOrDefault();
                        tmpKey.Label = !String.IsNullOrEmpty(tmpKey.InternalNumber)
                            ? tmpKey.InternalNumber
                            : "";
                    }
                    return tmpKey;
                }
            }
            catch (Exception e)
            {
                throw HandleException(e);
            }
        }

        public bool PutLorveniaDevicePhoneKey(int userId, int deviceId, UserLorveniaPhoneKey keyConfig)
        {
            try
            {
                using (IpPbxContext context = CreateContext())
                {
                    bool pendingChanges;
                    PutSingleDevicePhoneKey(userId, deviceId, keyConfig, context, out pendingChanges);
                    // Returns true without a further save when the helper left nothing pending,
                    // since a new key was already saved inside it; otherwise true only when the
                    // save writes rows.
                    return !pendingChanges || (context.SaveChanges() > 0);
                }
            }
            catch (Exception e)
            {
                throw HandleException(e);
            }
        }

        private static void PutSingleDevicePhoneKey(int userId, int deviceId, UserLorveniaPhoneKey keyConfig, IpPbxContext context, out bool pendingChanges)
        {
            pendingChanges = false;
            // The device must belong to the user; a device of another user throws
            // ObjectNotFoundException like an unknown id.
            UserLorveniaDevice device =
                context.UserLorveniaDevices.FirstOrDefault(x => x.Id == deviceId && x.UserID == userId);
            if (device == null)
                throw new ObjectNotFoundException(string.Format("No device with id '{0}' found", deviceId));
            UserLorveniaPhoneKey key =
                context.LorveniaPhoneKeys.FirstOrDefault(
                    x =>
                        x.DeviceId == device.Id && x.KeyModule == keyConfig.KeyModule &&
                        x.KeyIndex == keyConfig.KeyIndex);
            // A key is identified by device, key module and key index; no match means the given
            // key is inserted.
            if (key == null)
            {
                keyConfig.DeviceId = device.Id;
                key = context.LorveniaPhoneKeys.Add(keyConfig);
                // The new key is saved right away so the database assigns its Id, which the
                // internal number row below needs as PhoneKeyId.
                context.SaveChanges();
            }
            else
            {
                // Only function, label and speed dial index are copied onto an existing key.
                key.Function = keyConfig.Function;
                key.Label = keyConfig.Label;
                key.SpeedDialIndex = keyConfig.SpeedDialIndex;
                pendingChanges = true;
            }
            // For internal number keys, the number is stored in the per-user content row, which is
            // updated when present or added when missing.
            if (key.Function == PhoneKeyFunction.InternalNumber)
            {

                InternalNumberPhoneKeyContent phoneKey = context
                    .InternalNumberPhoneKeyContents
                    .FirstOrDefault(x => x.UserId == userId && x.PhoneKeyId == key.Id);
                if (phoneKey != null)
                {
                    phoneKey.InternalNumber = keyConfig.InternalNumber;
                    pendingChanges = true;
                }
                else
                {
                    var inpkcc = new InternalNumberPhoneKeyContent
                    {
                        UserId = userId,
                        PhoneKeyId = key.Id,
                        InternalNumber = keyConfig.InternalNumber
                    };
                    context.InternalNumberPhoneKeyContents.Add(inpkcc);
                    pendingChanges = true;
                }
            }
        }

        public bool PutLorveniaDevicePhoneKeys(int userId, int deviceId, IEnumerable<UserLorveniaPhoneKey> keyConfig)
        {
            try
            {
                using (IpPbxContext context = CreateContext())
                {
                    bool noPendingChanges = true;
                    // All keys share one context, and each new key is saved as soon as it is
                    // added, so keys saved before a failing key stay stored.
                    foreach (UserLorveniaPhoneKey userLorveniaPhoneKey in keyConfig)
                    {
                        bool pendingChanges;
                        PutSingleDevicePhoneKey(userId, deviceId, userLorveniaPhoneKey, context, out pendingChanges);
                        if (pendingChanges) noPendingChanges = false;
                    }
                    // An empty key list returns true without saving; otherwise the pending updates
                    // are saved together at the end.
                    return noPendingChanges || (context.SaveChanges() > 0);
                }
            }
            catch (Exception e)
            {
                throw HandleException(e);
            }
        }

        public bool RemoveLorveniaDevicePhoneKeys(int userId, int deviceId, int moduleIndex)
        {
            try
            {
                using (IpPbxContext context = CreateContext())
                {
                    context.Configuration.AutoDetectChangesEnabled = false;
                    UserLorveniaDevice device =
                        context.UserLorveniaDevices.FirstOrDefault(x => x.Id == deviceId && x.UserID == userId);
                    if (device == null)
                        throw new ObjectNotFoundException(string.Format("No device with id '{0}' found", deviceId));
                    // The keys of one key module are removed together; the device must belong to
                    // the user or ObjectNotFoundException is thrown.
                    IQueryable<UserLorveniaPhoneKey> keys =
                        context.LorveniaPhoneKeys.Where(x => x.DeviceId == device.Id && x.KeyModule == moduleIndex);
                    // A module with no keys returns true and leaves LastKeyModification unchanged.
                    if (!keys.Any()) return true;
                    foreach (UserLorveniaPhoneKey key in keys)
                    {
                        context.LorveniaPhoneKeys.Remove(key);
                        // Internal number keys also lose their content rows for this user, so no
                        // number is left pointing at a removed key.
                        if (key.Function == PhoneKeyFunction.InternalNumber)
                        {
                            context.InternalNumberPhoneKeyContents.RemoveRange(
                                context.InternalNumberPhoneKeyContents.Where(
                                        x => x.UserId == userId && x.PhoneKeyId == key.Id));
                        }
                    }
                    // The modification time is set in UTC before the single save that also removes
                    // the keys.
                    device.LastKeyModification = DateTime.UtcNow;
                    return context.SaveChanges() > 0;
                }
            }
            catch (Exception e)
            {
                throw HandleException(e);
            }
        }

        public bool DeleteLorveniaDevicePhoneKey(int userId, string hardwareId, int moduleIndex, int keyIndex)
        {
            try
            {
                using (var context = CreateContext())
                {
                    context.Configuration.AutoDetectChangesEnabled = false;
                    // The device is found by MAC or IPEI within this user; an unparsable or
                    // unknown id throws ObjectNotFoundException.
                    var device =
                        GetUserLorveniaDevice(context, userId, hardwareId);
                    if (device == null)
                        throw new ObjectNotFoundException(string.Format("No device with hardwareid '{0}' found", hardwareId));
                    var key =
                        context.LorveniaPhoneKeys.FirstOrDefault(
                            x => x.DeviceId == device.Id && x.KeyModule == moduleIndex && x.KeyIndex == keyIndex);
                    // A key that does not exist counts as deleted and returns true without saving.
                    if (key == null)
                        return true;
                    context.LorveniaPhoneKeys.Remove(key);
                    if (key.Function == PhoneKeyFunction.InternalNumber)
                    {
                        context.InternalNumberPhoneKeyContents.RemoveRange(
                                context.InternalNumberPhoneKeyContents.Where(
                                        x => x.UserId == userId && x.PhoneKeyId == key.Id));
                    }
                    // The time is set in UTC and saved with the key removal in one SaveChanges.
                    device.LastKeyModification = DateTime.UtcNow;
                    return context.SaveChanges() > 0;
                }
            }
            catch (Exception e)
            {
                throw HandleException(e);
            }
        }

        #endregion //lorvenia phonekeys

        #region firmware lorvenia

        public ICollection<FirmwareLorvenia> GetFirmwareDcfs()
        {
            try
            {
                // Firmware entries live in the ScaleUnitContext, a separate context from the
                // device data.
                using (ScaleUnitContext context = CreateScaleUnitContext())
                {
                    var result = context.FirmwareLorveniaEntries.ToList();
                    return result;
                }
            }
            catch (Exception e)
            {
                throw HandleException(e);
            }
        }

        public List<FirmwareLorvenia> AddFirmwareLorvenia(IEnumerable<FirmwareLorvenia> firmwareDcfs)
        {
            try
            {
                using (ScaleUnitContext context = CreateScaleUnitContext())
                {
                    var modifiedOrAddedFirmwares = new List<FirmwareLorvenia>();
                    foreach (var firmwareLorvenia in firmwareDcfs)
                    {
						// An entry is identified by vendor id and device type id together; no
						// match means the incoming entry is inserted.
						var firmwareEntry =
							context.FirmwareLorveniaEntries.FirstOrDefault(
								firwmareEntry => firwmareEntry.VendorId == firmwareLorvenia.VendorId && firwmareEntry.DeviceTypeId == firmwareLorvenia.DeviceTypeId);
						if (firmwareEntry == null)
                        {
                            // Each new entry is saved at once, so entries processed before a
                            // failing one stay stored.
                            modifiedOrAddedFirmwares.Add(context.FirmwareLorveniaEntries.Add(firmwareLorvenia));
                            context.SaveChanges();
                        }
                        else
                        {
                            // The stored Id is copied onto the incoming object first so that
                            // applying its values does not change the key of the stored entry.
                            firmwareLorvenia.Id = firmwareEntry.Id;
                            EntityOperations.ApplyPropertyValues(firmwareEntry, firmwareLorvenia);

                            // An entry whose values all match the stored ones writes no rows and
                            // is left out of the returned list, so the list holds only added or
                            // changed firmware.
                            if (context.SaveChanges() > 0)
                            {
                                modifiedOrAddedFirmwares.Add(firmwareEntry);
                            }
                           
                        }
                    }
                    return modifiedOrAddedFirmwares;
                }
            }
            catch (Exception e)
            {
                throw HandleException(e);
            }
        }

        public bool DeleteFirmwareLorveniaById(int id)
        {
            try
            {
                using (ScaleUnitContext context = CreateScaleUnitContext())
                {
                    // Returns false when no entry has the id.
                    context.FirmwareLorveniaEntries.RemoveRange(
                        context.FirmwareLorveniaEntries.Where(lorveniaFirmware => lorveniaFirmware.Id == id));
                    return context.SaveChanges() > 0;
                }
            }
            catch (Exception e)
            {
                throw HandleException(e);
            }
        }

        #endregion //fimware lorvenia

		public ICollection<LorveniaDevicePhoneKeyConfiguration> GetLorveniaKeyConfiguration(int deviceId)
		{
			try
			{
				using (IpPbxContext context = CreateContext())
				{
					context.Configuration.AutoDetectChangesEnabled = false;
					// A device id of 0 returns an empty list without querying.
					if (deviceId == 0) return new List<LorveniaDevicePhoneKeyConfiguration>();
					var deviceKeys =
						context.LorveniaDevicePhoneKeyConfigurations.Where(x => x.DeviceID == deviceId).ToList();
					return deviceKeys;
				}
			}
			catch (Exception e)
			{
				throw HandleException(e);
			}
		}

		#region dect systems

		public ICollection<DectSystem> GetDectSystems()
        {
            try
            {
                using (IpPbxContext context = CreateContext())
                {
                    return context.DectSystems.ToList();
                }
            }
            catch (Exception e)
            {
                throw HandleException(e);
            }
        }

        public DectSystem CreateDectSystem(DectSystem dectSystem)
        {
            try
            {
                using (IpPbxContext context = CreateContext())
                {
                    // The DECT system id is supplied by the caller, so a duplicate id is refused
                    // with ArgumentException before anything is added.
                    if (context.DectSystems.Any(x => x.DectSystemId == dectSystem.DectSystemId)) throw new ArgumentException("DectSystem already exists");
                    // An empty pin is replaced by an eight-character numeric string, as for
                    // devices.
                    if (String.IsNullOrEmpty(dectSystem.Pin))
                        dectSystem.Pin = SRandomPassword.RandomNumericString(8);
                    DectSystem createdDectSystem = context.DectSystems.Add(dectSystem);
                    context.SaveChanges();
                    return createdDectSystem;
                }
            }
            catch (Exception e)
            {
                throw HandleException(e);
            }
        }


        public DectSystem GetDectSystem(int dectSystemId)
        {
            try
            {
                using (IpPbxContext context = CreateContext())
                {
                    return context.DectSystems.FirstOrDefault(x => x.DectSystemId == dectSystemId);
                }
            }
            catch (Exception e)
            {
                throw HandleException(e);
            }
        }

        /// <summary>
        /// Overwrites the stored system with the given values; MaxBaseStations and MaxHandsets are
        /// only changed when given. onChange is called once for every changed property of a
        /// modified system, before saving. Returns null when the system does not exist.
        /// </summary>
        public DectSystem PutDectSystem(DectSystem dectSystem, Action<ChangeInfo> onChange)
        {
            try
            {
                using (IpPbxContext context = CreateContext())
                {
                    // Loading the stored system makes it tracked, so the assignments below go
                    // through change detection.
                    DectSystem currentDectSystem = context.DectSystems.FirstOrDefault(x => x.DectSystemId == dectSystem.DectSystemId);

                    if (currentDectSystem == null) return null;

                    currentDectSystem.Name = dectSystem.Name;
                    currentDectSystem.Sari = dectSystem.Sari;
                    currentDectSystem.Pin = dectSystem.Pin;
                    currentDectSystem.Type = dectSystem.Type;
                    currentDectSystem.MasterBaseMacAddress = dectSystem.MasterBaseMacAddress;
                    currentDectSystem.IsSariRequired = dectSystem.IsSariRequired;
                    // MaxBaseStations and MaxHandsets keep their stored values when not given;
                    // every other listed field is overwritten, even with null.
                    if(dectSystem.MaxBaseStations.HasValue) currentDectSystem.MaxBaseStations = dectSystem.MaxBaseStations;
                    if(dectSystem.MaxHandsets.HasValue) currentDectSystem.MaxHandsets = dectSystem.MaxHandsets;

                    // Reading the change tracker runs change detection, so only properties whose
                    // values actually differ are marked modified; only this one system is tracked
                    // here.
                    var entries = context.ChangeTracker.Entries<DectSystem>().Where(x => x.State == EntityState.Modified);

                    foreach (var dbEntityEntry in entries)
                    {
                        // For example, renaming "Hall" to "Lobby" with all other values unchanged
                        // raises one ChangeInfo with OldValue "Hall" and NewValue "Lobby".
                        foreach (var propertyName in dbEntityEntry.CurrentValues.PropertyNames)
                        {
                            if (dbEntityEntry.State == EntityState.Modified && !dbEntityEntry.Property(propertyName).IsModified)
                                continue;

                            // ChangeInfo carries the new name even when the reported property is
                            // Name; values are turned into strings and may be null.
                            onChange(new ChangeInfo
                            {
                                ItemId = currentDectSystem.DectSystemId,
                                Type = KindOfChange.Change,
                                ItemName = currentDectSystem.Name,
                                ItemAttributeName = propertyName,
                                ParentName = String.Empty,
                                NewValue = dbEntityEntry.CurrentValues[propertyName]?.ToString(),
                                OldValue = dbEntityEntry.OriginalValues[propertyName]?.ToString()
                            });
                        }
                    }
                    // The system is read again after the save so the caller gets the stored
                    // values.
                    context.SaveChanges();
                    return context.DectSystems.FirstOrDefault(x => x.DectSystemId == dectSystem.DectSystemId);
                }
            }
            catch (Exception e)
            {
                throw HandleException(e);
            }
        }

        public DectSystem DeleteDectSystem(int dectSystemId)
        {
            try
            {
                using (IpPbxContext context = CreateContext())
                {
                    // first, find the SipCredential with the id of the device and remove it
                    string sipCredDeviceId = dectSystemId.ToString("D5", CultureInfo.InvariantCulture);
                    // The DECT system's credentials use the system id padded to five digits as
                    // DeviceID, e.g. 42 becomes "00042", and must be of the IAD config type.
                    SipCredentials sipCred = context.SipCredentials.FirstOrDefault(x => x.DeviceID == sipCredDeviceId && x.DeviceConfigType == DeviceConfigType.IAD);

                    if (sipCred != null)
                    {
                        context.SipCredentials.Remove(sipCred);
                    }


                    DectSystem dectSystem = context.DectSystems.FirstOrDefault(x => x.DectSystemId == dectSystemId);
                    if (dectSystem != null)
                    {
                        context.DectSystems.Remove(dectSystem);
                        context.SaveChanges();
                    }

                    // Returns the removed system, or null when no system has the id.
                    return dectSystem;
                }
            }
            catch (Exception e)
            {
                throw HandleException(e);
            }
        }

        public string GetDecSystemPin(int dectSystemId)
        {
            try
            {
                using (IpPbxContext context = CreateContext())
                {
                    context.Configuration.AutoDetectChangesEnabled = false;
                    // Returns null when no system has the id.
                    return context.DectSystems.Where(x => x.DectSystemId == dectSystemId).Select(x => x.Pin).FirstOrDefault();
                }
            }
            catch (Exception e)
            {
                throw HandleException(e);
            }
        }

        public bool SetDectSystemMasterMacAddress(int dectSystemId, string macAddress, string dectSystemType, bool isSariRequired, int maxBaseStations, int maxHandsets, string canBeMixedWith)
        {
            try
            {
                using (IpPbxContext context = CreateContext())
                {
                    // The master base MAC and the type details reported for the system replace the
                    // stored ones together.
                    DectSystem dectSystem = context.DectSystems.FirstOrDefault(x => x.DectSystemId == dectSystemId);
                    if (dectSystem != null)
                    {
                        dectSystem.MasterBaseMacAddress = macAddress;
                        dectSystem.Type = dectSystemType;
                        dectSystem.IsSariRequired = isSariRequired;
                        dectSystem.MaxBaseStations = maxBaseStations;
                        dectSystem.MaxHandsets = maxHandsets;
                        dectSystem.CanBeMixedWith = canBeMixedWith;

                        // Returns false when no system has the id or when every value already
                        // matched, since no row is then written.
                        return context.SaveChanges() > 0;
                    }
                    return false;
                }
            }
            catch (Exception e)
            {
                throw HandleException(e);
            }
        }

        public LorveniaDeviceInfo CreateDectDevice(UserLorveniaDevice userLorveniaDevice)
        {
            try
            {
                using (IpPbxContext context = CreateContext())
                {
                    // A device with the same Id already stored is refused with ArgumentException.
                    if (context.UserLorveniaDevices.Any(x => x.Id == userLorveniaDevice.Id)) throw new ArgumentException("Dect Device already exists");
                    if (String.IsNullOrEmpty(userLorveniaDevice.Pin))
                        userLorveniaDevice.Pin = SRandomPassword.RandomNumericString(8);
                    UserLorveniaDevice createdUserLorveniaDevice = context.UserLorveniaDevices.Add(userLorveniaDevice);
                    context.SaveChanges();

                    // The info is read after the save, looked up by the Id of the device that was
                    // passed in.
                    return context.LorveniaDeviceInfos.FirstOrDefault(x => x.DeviceId == userLorveniaDevice.Id);
                }
            }
            catch (Exception e)
            {
                throw HandleException(e);
            }
        }

        #endregion //dectsystem

        public UserLorveniaDevice GetUserLorveniaDevice(string hardwareId)
        {
            try
            {
                using (IpPbxContext context = CreateContext())
                {
                    return GetUserLorveniaDevice(context, hardwareId);
                }
            }
            catch (Exception e)
            {
                throw HandleException(e);
            }
        }

        public UserLorveniaDevice GetUserLorveniaDevice(int userId, string hardwareId)
        {
            try
            {
                using (IpPbxContext context = CreateContext())
                {
                    return GetUserLorveniaDevice(context, userId, hardwareId);
                }
            }
            catch (Exception e)
            {
                throw HandleException(e);
            }
        }

        UserLorveniaDevice GetUserLorveniaDevice(IpPbxContext context, string hardwareId)
        {
            string macAddress;
            // The MAC parser is tried first; only a string it rejects is tried as an IPEI.
            if (MacAddressAttribute.TryGetMacAddressFromHardwareId(hardwareId, out macAddress))
            {
                return context.UserLorveniaDevices.FirstOrDefault(x => x.MacAddress == macAddress);
            }
            string ipei;
            if (IpeiAttribute.TryGetIpeiFromHardwareId(hardwareId, out ipei))
            {
                return context.UserLorveniaDevices.FirstOrDefault(x => x.Ipei == ipei);
            }
            // A hardware id that parses as neither MAC nor IPEI returns null instead of throwing.
            return null;
        }

        UserLorveniaDevice GetUserLorveniaDevice(IpPbxContext context, int userId, string hardwareId)
        {
            string macAddress;
            if (MacAddressAttribute.TryGetMacAddressFromHardwareId(hardwareId, out macAddress))
            {
                // Same parse order as the overload above, with the match limited to the given
                // user.
                return context.UserLorveniaDevices.FirstOrDefault(x => x.UserID == userId && x.MacAddress == macAddress);
            }
            string ipei;
            if (IpeiAttribute.TryGetIpeiFromHardwareId(hardwareId, out ipei))
            {
                return context.UserLorveniaDevices.FirstOrDefault(x => x.UserID == userId && x.Ipei == ipei);
            }
            return null;
        }

        public int GetLorveniaDeviceId(string hardwareId)
        {
            try
            {
                using (IpPbxContext context = CreateContext())
                {
                    return GetLorveniaDeviceId(context, hardwareId);
                }
            }
            catch (Exception e)
            {
                throw HandleException(e);
            }
        }

        int GetLorveniaDeviceId(IpPbxContext context, string hardwareId)
        {
            string macAddress;
            if (MacAddressAttribute.TryGetMacAddressFromHardwareId(hardwareId, out macAddress))
            {
                // FirstOrDefault on the projected id gives 0 when no device has this MAC.
                return context.UserLorveniaDevices.Where(x => x.MacAddress == macAddress).Select(x => x.Id).FirstOrDefault();
            }
            string ipei;
            if (IpeiAttribute.TryGetIpeiFromHardwareId(hardwareId, out ipei))
            {
                return context.UserLorveniaDevices.Where(x => x.Ipei == ipei).Select(x => x.Id).FirstOrDefault();
            }
            // An unparsable hardware id also gives 0, so callers cannot tell it apart from an
            // unknown device.
            return 0;
        }

        /// <summary>
        /// Filters, sorts and optionally pages the device view. totalCount is the number of matches
        /// before paging. UserId 0 means the device pool user named "lorveniaPool".
        /// </summary>
        public List<LorveniaDeviceInfo> GetLorveniaDeviceInfos(UserLorveniaDeviceQueryParameters parameters, out int totalCount)
        {
            try
            {
                using (IpPbxContext context = CreateContext())
                {
                    IQueryable<LorveniaDeviceInfo> queryResult = context.LorveniaDeviceInfos;
                    // A user id of 0 is not a plain filter; it is handled below as the pool user.
                    if (parameters.UserId.HasValue && parameters.UserId.Value != 0)
                    {
                        queryResult = queryResult.Where(x => x.UserId == parameters.UserId.Value);
                    }
                    if (parameters.DeviceId.HasValue && parameters.DeviceId.Value != 0)
                    {
                        queryResult = queryResult.Where(x => x.DeviceId == parameters.DeviceId.Value);
                    }
                    // The pool user is found by short name in this context, so the pool filter
                    // always uses the id stored there.
                    if (parameters.UserId.HasValue && parameters.UserId.Value == 0)
                    {
                        // If no "lorveniaPool" user exists, the id is 0, which matches no device.
                        var lorveniaPoolUserId = context.Users.Where(x => x.ShortName == "lorveniaPool").Select(x => x.UserID).FirstOrDefault();
                        queryResult = queryResult.Where(x => x.UserId == lorveniaPoolUserId);
                    }
                    // All skips the type filter; any other mask keeps devices that share at least
                    // one flag bit with it.
                    if (parameters.LorveniaDeviceType != LorveniaDeviceType.All)
                    {
                        queryResult = queryResult.Where(x => (x.LorveniaDeviceType & parameters.LorveniaDeviceType) > 0);
                    }
                    // The column filter applies only when both filter text and a column are given.
                    if (!String.IsNullOrEmpty(parameters.Filter) && parameters.FilterColumn.HasValue)
                    {
                        switch (parameters.FilterColumn.Value)
                        {
                            case UserLorveniaDeviceFilterColumn.Name:
                                queryResult = queryResult.Where(x => x.Name.StartsWith(parameters.Filter));
                                break;
                            case UserLorveniaDeviceFilterColumn.DECTSystem:
                                int dectSystemId;
                                // Filter text that is not a whole number leaves the query
                                // unfiltered for this column.
                                if (int.TryParse(parameters.Filter, out dectSystemId))
                                {
                                    queryResult = queryResult.Where(x => x.DectSystemId.HasValue && x.DectSystemId == dectSystemId);
                                }
                                break;
                            case UserLorveniaDeviceFilterColumn.DECTSystemName:
                                // Only the first system whose name starts with the text is used;
                                // when none matches, the id is 0 and the query matches devices in
                                // system 0.
                                int dectSystemIdByName = context.DectSystems.Where(x => x.Name.StartsWith(parameters.Filter))
                                    .Select(x => x.DectSystemId).FirstOrDefault();
                                queryResult = queryResult.Where(x => x.DectSystemId.HasValue && x.DectSystemId == dectSystemIdByName);
                                break;
                            case UserLorveniaDeviceFilterColumn.MacAddress:
                                // MAC and IPEI filters compare the text exactly, without parsing;
                                // the HardwareId column is the one that parses.
                                queryResult = queryResult.Where(x => x.MacAddress == parameters.Filter);
                                break;
                            case UserLorveniaDeviceFilterColumn.Ipei:
                                queryResult = queryResult.Where(x => x.Ipei == parameters.Filter);
                                break;
                            case UserLorveniaDeviceFilterColumn.Unassigned:
                                bool boolValue;
                                // Text other than "true" or "false" in any case leaves the query
                                // unfiltered.
                                if (Boolean.TryParse(parameters.Filter, out boolValue))
                                    queryResult = queryResult.Where(x => x.Unassigned == boolValue);
                                break;
                            case UserLorveniaDeviceFilterColumn.PhoneId:
                                if (!String.IsNullOrEmpty(parameters.Filter)) queryResult = queryResult.Where(x => x.PhoneID == null || x.PhoneID == "");
                                break;
                            case UserLorveniaDeviceFilterColumn.OpenVpnConfigState:
                                int openVpnConfigState;
                                // The number is cast to OpenVpnDeviceState, so the filter text is
                                // the numeric value of the state.
                                if (Int32.TryParse(parameters.Filter, out openVpnConfigState))
                                    queryResult = queryResult.Where(x => x.OpenVpnConfigState == (OpenVpnDeviceState)openVpnConfigState);
                                break;
                            case UserLorveniaDeviceFilterColumn.HardwareId:
                                string macAddress;
                                // The MAC form is tried first; text that parses as neither MAC nor
                                // IPEI leaves the query unfiltered.
                                if (MacAddressAttribute.TryGetMacAddressFromHardwareId(parameters.Filter, out macAddress))
                                {
                                    queryResult = queryResult.Where(x => x.MacAddress == macAddress);
                                }
                                else
                                {
                                    string ipei;
                                    if (IpeiAttribute.TryGetIpeiFromHardwareId(parameters.Filter, out ipei))
                                    {
                                        queryResult = queryResult.Where(x => x.Ipei == ipei);
                                    }
                                }
                                break;

                        }

                    }
                    // A sort column outside the four handled cases leaves the query unsorted.
                    if (parameters.SortColumn.HasValue)
                    {
                        switch (parameters.SortColumn)
                        {
                            case UserLorveniaDeviceColumn.Name:
                                queryResult = parameters.Descending
                                    ? queryResult.OrderByDescending(x => x.Name)
                                    : queryResult.OrderBy(x => x.Name);
                                break;
                            case UserLorveniaDeviceColumn.MacAddress:
                                queryResult = parameters.Descending
                                    ? queryResult.OrderByDescending(x => x.MacAddress)
                                    : queryResult.OrderBy(x => x.MacAddress);
                                break;
                            case UserLorveniaDeviceColumn.Ipei:
                                queryResult = parameters.Descending
                                    ? queryResult.OrderByDescending(x => x.Ipei)
                                    : queryResult.OrderBy(x => x.Ipei);
                                break;
                            case UserLorveniaDeviceColumn.OpenVpnState:
                                queryResult = parameters.Descending
                                    ? queryResult.OrderByDescending(x => x.OpenVpnConfigState)
                                    : queryResult.OrderBy(x => x.OpenVpnConfigState);
                                break;
                        }
                    }
                    else
                    {
                        // Without a sort column the rows are ordered by name, ascending unless
                        // Descending is set.
                        queryResult = parameters.Descending
                                    ? queryResult.OrderByDescending(x => x.Name)
                                    : queryResult.OrderBy(x => x.Name);
                    }
                    // Paging needs both PageSize and Page, with Page counted from 1; a Page of 0
                    // or less returns every match.
                    if (parameters.PageSize.HasValue && parameters.Page.HasValue &&
                        parameters.Page.Value > 0)
                    {
                        // The count is taken before Skip and Take, so it is the number of all
                        // matches. For example, 45 matches with page 3 and page size 20 skip 40
                        // rows and return 5, with totalCount 45.
                        totalCount = queryResult.Count();
                        queryResult =
                            queryResult.Skip((parameters.Page.Value - 1) *
                                parameters.PageSize.Value)
                                .Take(parameters.PageSize.Value);

                        var lstResult = queryResult.ToList();
                        lstResult.ForEach(x => ApplyOpenVpnSupport(context, x));

                        return lstResult;
                    }
                    // Without paging, totalCount equals the number of rows returned.
                    var lstResult2 = queryResult.ToList();
                    totalCount = lstResult2.Count;
                    lstResult2.ForEach(x => ApplyOpenVpnSupport(context, x));
                    return lstResult2;
                }
            }
            catch (Exception e)
            {
                throw HandleException(e);
            }
        }

        public List<string> GetDeviceMacAddressListOfVelvodexRpsRegisteredDevices()
        {
            try
            {
                using (IpPbxContext context = CreateContext())
                {
                    // Takes the MACs of devices whose Velvodex RPS state is Deleted or whose
                    // OpenVPN setup is completed.
                    List<string> originalMacAddresses = context.UserLorveniaDevices.Where(
                        x => x.VelvodexRpsState == VelvodexRpsDeviceState.Deleted || x.OpenVpnConfigState == OpenVpnDeviceState.Completed).Select(x => x.MacAddress).ToList();

                    // we must normalize the mac adreses because they have been stored in a incorrect way for some period
                    List<string> macAddress = originalMacAddresses
                        .Select(x =>
                        {
                            DeviceAddressFormat businessLayerAdressFormat;
                            // Each MAC is normalized and lower-cased, so differently stored forms
                            // of one address come out alike; the detected address format is not
                            // used.
                            return MacAddressAttribute.NormalizeMac(x, out businessLayerAdressFormat).ToLowerInvariant();
                        }).ToList();

                    return macAddress;
                }
            }
            catch (Exception e)
            {
                throw HandleException(e);
            }
        }
    }
}

/*
 * Declares the WCF service contract for feature profiles. It covers reading the profile
 * enumeration and its sort options, updating a single entry or the whole enumeration, assigning
 * users to profiles and counting them. Entries and enumerations are passed by ref, so the copy the
 * server modifies is sent back in the reply and replaces the caller's value. All operations except
 * Ping declare TException as their typed fault.
 */
namespace RenviLix.WebServices.Interfaces
{
    using IpPbx.Web.Model;
    using Lib = SWConfigDataLib;
    using RenviLix.ChangeManagement.Detection;
    using RenviLix.ChangeManagement;
    using RenviLix.Security;
    using RenviLix.Server;
    using RenviLix.Transport;
    using SWConfigDataLib.Datamanager;
    using SWConfigDataSharedLib.Config;
    using SWConfigDataSharedLib.Exceptions;
    using Security = RenviLix.Security;
    using Server = RenviLix.Server;
    using Shared = SWConfigDataSharedLib;
    using SharedLib = SWConfigDataSharedLib;
    using System.Collections.Generic;
    using System.Data;
    using System.Diagnostics;
    using System.Linq;
    using System.Net.Http;
    using System.Security.Principal;
    using System.ServiceModel;
    using System;
    using Transport = RenviLix.Transport;
    using WCFUtils = RenviLix.WebServices.WCFUtils;
    using WSLib = RenviLix;

    /// <summary>
    /// Feature profiles (CFeatureProfileEnumImpl), rebuilt from its implementation.
    /// </summary>
    [ServiceContract(ProtectionLevel = System.Net.Security.ProtectionLevel.None)]
    public interface IFeatureProfileEnum
    {
        /// <summary>
        /// Has no fault contract, so a server error here reaches the client as an untyped fault.
        /// </summary>
        [OperationContract]
        void Ping();

        [OperationContract]
        [FaultContract(typeof(TException))]
        String[] GetSupportedClientVersions();

        [OperationContract]
        [FaultContract(typeof(TException))]
        Int32 GetCurrentUserID();

        /// <summary>
        /// Returns an int and also sends UserName back as an out value in the same reply.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        Int32 GetCurrentUserName(out string UserName);

        [OperationContract]
        [FaultContract(typeof(TException))]
        void CheckVersion();

        [OperationContract]
        [FaultContract(typeof(TException))]
        Boolean HasRole(BuildInRoles role);

        [OperationContract]
        [FaultContract(typeof(TException))]
        string[] GetPossibleIpPbxUserNames();

        [OperationContract]
        [FaultContract(typeof(TException))]
        TimeSpan GetServerRequestTimeOut();

        [OperationContract]
        [FaultContract(typeof(TException))]
        void Clear(System.Guid RowId);

        [OperationContract]
        [FaultContract(typeof(TException))]
        RenviLix.Transport.TOrderBy[] getOrderByList();

        /// <summary>
        /// validateAndSave is a plain flag sent with the request; because entry is passed by ref,
        /// the reply carries the entry back either way.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        void updateEntry(ref Transport.FeatureProfiles.TFeatureProfileEnum.TFeatureProfileEntry entry, Boolean validateAndSave);

        /// <summary>
        /// The method returns nothing but hands the enumeration back through the ref parameter. The
        /// proxy assigns a newly deserialized object to the caller's variable, so any other
        /// references to the old object keep the stale data.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        void updateEnum(ref Transport.FeatureProfiles.TFeatureProfileEnum tEnum);

        /// <summary>
        /// Follows the same ref pattern as updateEnum: the reloaded enumeration arrives only
        /// through the ref parameter.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        void reloadEnum(ref Transport.FeatureProfiles.TFeatureProfileEnum tEnum);

        /// <summary>
        /// Selects by ProfileID, whereas getEnum below takes no argument.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        RenviLix.Transport.FeatureProfiles.TFeatureProfileEnum getEnumByID(int ProfileID);

        [OperationContract]
        [FaultContract(typeof(TException))]
        RenviLix.Transport.FeatureProfiles.TFeatureProfileEnum getEnum();

        [OperationContract]
        [FaultContract(typeof(TException))]
        bool CanAssignFeatureProfile(int userId, int featureProfileId);

        [OperationContract]
        [FaultContract(typeof(TException))]
        List<int> GetUsersWithFeatureProfile(int featureProfileId);

        /// <summary>
        /// userIds is serialized as a sequence of ints; apart from a fault, the bool result is the
        /// only report on the assignment.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        bool AssignUsersToFeatureProfile(int featureProfileId, List<int> userIds);

        [OperationContract]
        [FaultContract(typeof(TException))]
        int GetDeactivatedFeatureProfileId();

        [OperationContract]
        [FaultContract(typeof(TException))]
        int GetServiceUserFeatureProfileId();

        /// <summary>
        /// Both the IDs and the reply travel as plain int arrays.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        int[] GetAssignedUserCounts(int[] ProfileIDs);

        /// <summary>
        /// The ICollection result is serialized as a sequence, so clients receive an array or list.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        ICollection<FeatureInfo> GetAllFeatureInfos();
    }
}

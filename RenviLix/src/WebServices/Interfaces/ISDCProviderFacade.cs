/*
 * Declares a WCF service contract in which each operation except GetVersion returns a bool
 * together with an error message as an out parameter, while GetVersion returns a string. Every
 * other operation takes an IP PBX user name and password, and most are scoped to a named
 * container.
 */
using System.ServiceModel;

namespace RenviLix.WebServices.Interfaces
{
    /// <summary>
    /// ProtectionLevel.None asks WCF for neither signing nor encryption of this contract's
    /// messages.
    /// </summary>
    [ServiceContract(ProtectionLevel = System.Net.Security.ProtectionLevel.None)]
    public interface ISDCProviderFacade
    {
        [OperationContract]
        string GetVersion();

        /// <summary>
        /// The report date is passed as separate year, month and day values; the report comes back
        /// as an XML string in xmlReport.
        /// </summary>
        [OperationContract]
        bool GetSnapshotReport(string ipPbxUserName, string ipPbxPassword,
            int year, int month, int day,
            out string xmlReport, out string errorMessage);

        /// <summary>
        /// Takes no container name; the names come back in containerNames.
        /// </summary>
        [OperationContract]
        bool GetActiveContainerNames(string ipPbxUserName, string ipPbxPassword, out string[] containerNames,
            out string errorMessage);

        /// <summary>
        /// The answer is in containerKnown, separate from the bool the operation returns.
        /// </summary>
        [OperationContract]
        bool IsContainerKnown(string ipPbxUserName, string ipPbxPassword, string containerName,
             out bool containerKnown, out string errorMessage);

        [OperationContract]
        bool GetContainerSummary(string ipPbxUserName, string ipPbxPassword, string containerName,
            out string xmlSummary, out string errorMessage);

        /// <summary>
        /// Current count, read maximum and set maximum for users are three operations, each keyed
        /// by container and feature profile name.
        /// </summary>
        [OperationContract]
        bool GetCurrentUserCountForFeatureProfile(string ipPbxUserName, string ipPbxPassword, string containerName,
            string profileName, out int currentUserCountInProfile, out string errorMessage);

        [OperationContract]
        bool GetMaxUserWithFeatureProfile(string ipPbxUserName, string ipPbxPassword, string containerName,
             string profileName, out int maxUsersWithProfile, out string errorMessage);

        [OperationContract]
        bool SetMaxUserWithFeatureProfile(string ipPbxUserName, string ipPbxPassword, string containerName,
             string profileName, int maxUsersWithProfile, out string errorMessage);

        /// <summary>
        /// Conference rooms follow the same pattern of current count, read maximum and set maximum,
        /// per container.
        /// </summary>
        [OperationContract]
        bool GetCurrentConferenceRoomCount(string ipPbxUserName, string ipPbxPassword, string containerName,
             out int currentConferenceRoomCount, out string errorMessage);

        [OperationContract]
        bool GetMaxConferenceRooms(string ipPbxUserName, string ipPbxPassword, string containerName,
             out int maxConferenceRooms, out string errorMessage);

        [OperationContract]
        bool SetMaxConferenceRooms(string ipPbxUserName, string ipPbxPassword, string containerName,
            int maxConferenceRooms, out string errorMessage);


        /// <summary>
        /// Returns a container's feature profile names in featureProfileNames.
        /// </summary>
        [OperationContract]
        bool GetFeatureProfileNames(string ipPbxUserName, string ipPbxPassword, string containerName,
             out string[] featureProfileNames, out string errorMessage);
    }
}

/*
 * Declares the COM-visible async contract for the CDS REST service. It covers getting and
 * resetting an access token, reading employees, phone numbers and chat user ids, and publishing
 * presence singly or in batches. It also reads, typed-reads and deletes service settings, posts
 * telemetry, and reads the local site id and presence sync configuration. Every operation except
 * ResetToken returns a Task, so callers await the results.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Velvodex.Core.CdsRestClient.Model;
using Velvodex.Core.PresenceSync.Contracts.Model;

namespace Velvodex.Core.CdsRestClient
{
    [ComVisible(true)]
    public interface ICdsRestApiAccess
    {
        Task<CdsRestApiAuthenticationResult> RetrieveTokenAsync();
        void ResetToken();
        /// <summary>
        /// With no arguments the call asks from index 0 with a count of int.MaxValue, the whole
        /// list in one page.
        /// </summary>
        Task<CdsRestApiEmployee[]> GetEmployeesAsync(int paginationIndex = 0, int paginationCount = int.MaxValue);
        Task<string> GetChatUserIdAsync(int velvodexSiteId, int velvodexUserId);
        Task PutChatUserIdAsync(int velvodexUserId, string chatUserId);
        Task<CdsRestApiEmployeeNumber[]> GetUserPhoneNumbersAsync(int siteId, int userId);
        Task PostUserPresenceAsync(int velvodexUserId, CdsRestApiPresencePublication presence);
        /// <summary>
        /// Takes several publications in one call, unlike PostUserPresenceAsync.
        /// </summary>
        Task PostManyPresencePublicationsAsync(IEnumerable<CdsRestApiLocalUserPresencePublication> presencePublications);
        Task PutUserPresenceConfigAsync(int velvodexUserId, CdsRestApiPresenceConfiguration presenceConfig);
        /// <summary>
        /// encrypt defaults to true unless the caller passes false; the numeric variant has no such
        /// flag.
        /// </summary>
        Task<string> GetServiceSettingStringAsync(string serviceName, string hostName, string key, string defaultValue, bool encrypt = true);
        Task<int> GetServiceSettingNumericAsync(string serviceName, string hostName, string key, int defaultValue);
        Task DeleteServiceSettingAsync(string serviceName, string hostName, string key);
        Task PostTelemetryAsync(bool enabled, DateTimeOffset lastSyncRun, string lastStatusMessage);
        Task<int> GetLocalSiteIdAsync();
        Task<CdsRestApiPresenceSyncServiceConfiguration> GetPresenceSyncServiceConfiguration();
    }
}

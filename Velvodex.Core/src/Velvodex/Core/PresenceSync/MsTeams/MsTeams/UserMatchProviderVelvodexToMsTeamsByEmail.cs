/*
 * Pairs VelvodexWare employees with Graph users whose email addresses match regardless of case,
 * and returns a dictionary from Graph user id to VelvodexWare user id. Both sides are first
 * indexed by lowercased email and then joined on that key. When MatchFileName is set, each call
 * writes a plain-text report listing both user lists and the matches.
 */
using Microsoft.Extensions.Logging;
using Velvodex.Core.CdsRestClient;
using Velvodex.Core.CdsRestClient.Model;
using Velvodex.Core.PresenceSync.Cds;
using Velvodex.Core.PresenceSync.MsTeams.MsTeams.Entities;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace Velvodex.Core.PresenceSync.MsTeams.MsTeams
{
    /// <summary>
    /// Match VelvodexWare users to MS Teams users by email.
    /// </summary>
    public class UserMatchProviderVelvodexToMsTeamsByEmail : IUserMatchProviderVelvodexToMsTeams
    {
        /// <summary>
        /// A text file is output if this file name is given.
        /// </summary>
        public string MatchFileName { get; set; }

        /// <summary>
        /// Used only to log a failed write of the match file.
        /// </summary>
        public ILogger Logger { get; set; }

        /// <summary>
        /// Match VelvodexWare and MS Teams users by email address and MsGraphUser.Mail.
        /// </summary>
        public Dictionary<string, VelvodexWareUserId> GetMatchingUserIds(IEnumerable<CdsRestApiEmployee> velvodexUsers, IEnumerable<MsGraphUser> msTeamsUsers)
        {
            StringBuilder matchFileBuf = string.IsNullOrEmpty(MatchFileName) ? null : new StringBuilder();

            matchFileBuf?.AppendLine("========== VelvodexWare Users ==========");
            // Keyed by lowercased email. When two employees share an email in any letter case, the
            // first one seen wins, and a null site or employee id is stored as -1.
            Dictionary<string, VelvodexWareUserId> velvodexUsersByEmail = new Dictionary<string, VelvodexWareUserId>();
            foreach (var user in velvodexUsers)
            {
                string email = CdsRestApiHelper.Email(user);
                matchFileBuf?.AppendLine($"({user.SiteId},{user.EmployeeId}): {email}, {user.Name}");
                if (!string.IsNullOrEmpty(email))
                {
                    string lowEmail = email.ToLower(CultureInfo.CurrentCulture);
                    if (!velvodexUsersByEmail.ContainsKey(lowEmail))
                        velvodexUsersByEmail[lowEmail] = new VelvodexWareUserId
                        {
                            SiteId = user.SiteId ?? -1,
                            UserId = user.EmployeeId ?? -1
                        };
                }
            }


            matchFileBuf?.AppendLine("========== Teams Users ==========");
            // Keyed the same way: the first Teams user seen for a lowercased email keeps it, and
            // users without mail are left out.
            Dictionary<string, string> msUsersByEmail = new Dictionary<string, string>();
            foreach (var user in msTeamsUsers)
            {
                string email = user.Mail;
                matchFileBuf?.AppendLine(user.Id + ": " + user.Mail + ", " + user.DisplayName);
                if (!string.IsNullOrEmpty(email))
                {
                    string lowEmail = email.ToLower(CultureInfo.CurrentCulture);
                    if (!msUsersByEmail.ContainsKey(lowEmail))
                        msUsersByEmail[lowEmail] = user.Id;
                }
            }

            // An employee ends up here only if a Teams user has the same lowercased email, and the
            // entry maps that Teams id to the employee.
            Dictionary<string, VelvodexWareUserId> resultDictionary = new Dictionary<string, VelvodexWareUserId>();
            foreach (var kvp in velvodexUsersByEmail)
            {
                if (msUsersByEmail.TryGetValue(kvp.Key, out string matchingMsTeamsUserId))
                    resultDictionary[matchingMsTeamsUserId] = kvp.Value;
            }

            if (matchFileBuf != null)
            {
                matchFileBuf.AppendLine("========== Matches ==========");
                foreach (var kvp in resultDictionary)
                    matchFileBuf.AppendLine($"{kvp.Key} <-> ({kvp.Value.SiteId}, {kvp.Value.UserId})");

                // The report overwrites the file on every call; if the write fails, the error is
                // logged and the matches are still returned.
                try
                {
                    File.WriteAllText(MatchFileName, matchFileBuf.ToString());
                }
                catch (Exception ex)
                {
                    Logger.LogWarning($"Failed to write the user match file: {ex}");
                }
            }

            return resultDictionary;
        }
    }
}

/*
 * Sends one password reset mail built from an HTML template. The subject is the text of the
 * template's title element, and the body is the whole template with the reset link put in.
 * SendMail runs these steps and catches every exception, including the missing-title one it throws
 * itself. It logs the exception and returns false instead of throwing.
 */
using System;
using SWConfigDataSharedLib.Exceptions;
using SWConfigDataSharedLib.Tracing;
using System.Text.RegularExpressions;
using IpPbx.Configuration.Controller.Adapter;
using IpPbx.Configuration.Controller.Model;
using IpPbx.Configuration.Model;
using IpPbx.Configuration.Model.Info;
using IpPbx.Configuration.Model.ManagementServerApi;
using IpPbxCDSSharedServiceLib;
using IpPbxCDSSharedServiceLib.CommonModules;

namespace RenviLix.Server
{
    class PasswordResetMails
    {
        internal static readonly STraceInfo ClassTrace =
            new STraceInfo(default(TraceModules), typeof(PasswordResetMails));

        /// <summary>
        /// Returns true only after MailManager.SendIpPbxMail returns without throwing.
        /// </summary>
        internal static bool SendMail(UserIdentity userIdentity, Uri url)
        {
            ClassTrace.TraceInfo("SendMail", $"UserId : {userIdentity.UserId}");
            try
            {
                var genericFileOperationAdapter = new FileDataLocations.GenericFileOperationAdapter();
                var mailTemplateData = genericFileOperationAdapter.GetTemplateFileData("PasswordResetMailTemplate.html");

                if (!ContainsMailSubject(mailTemplateData))
                {
                    throw new SArgumentException("No mail subject found.");
                }

                var mailBody = GetMailBody(userIdentity, url, mailTemplateData);

                var mailSubject = GetMailSubject(mailTemplateData);

                ClassTrace.TraceInfo("SendMail", "Mail subject loaded from template 2: '{0}'", mailSubject);

                ClassTrace.Trace("SendMail", "User: " + userIdentity.Name + " ...");
                MailManager.SendIpPbxMail(userIdentity.UserEmailAddress, mailSubject, mailBody, true, null, "");

                ClassTrace.Trace("SendMail", $"Mail sent to user '{userIdentity.Name}' ({userIdentity.UserId} / {userIdentity.UserEmailAddress})");
                return true;
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("SendMail", "Failed with: " + e.Message);
                ClassTrace.TraceException(e, true);
                return false;
            }
        }

        private static bool ContainsMailSubject(string mailTemplateData)
        {
            ClassTrace.TraceVerbose("ContainsMailSubject", "Searching for mail subject");

            // A lazy match that trims the surrounding whitespace: "<title>  Reset password
            // </title>" yields "Reset password". The pattern is case sensitive, and . does not
            // cross line breaks, so a title split over several lines is not found.
            var regexPattern = "<title>\\s*(.+?)\\s*</title>";
            var titleMatch = Regex.Match(mailTemplateData, regexPattern);
            return titleMatch.Success;
        }

        private static string GetMailSubject(string mailTemplateData)
        {
            ClassTrace.TraceVerbose("GetMailSubject", "Getting mail subject");

            var regexPattern = "<title>\\s*(.+?)\\s*</title>";
            var titleMatch = Regex.Match(mailTemplateData, regexPattern);

            if (!titleMatch.Success)
            {
                throw new SArgumentException("Html template does not contain the required title tag.");
            }

            // Group 1 holds the trimmed title text. Regex.Match returns the first title element in
            // the template.
            return titleMatch.Groups[1].Value;
        }

        private static string GetMailBody(UserIdentity userIdentity, Uri url, string templateData)
        {
            ClassTrace.TraceVerbose("GetMailBody", $"Preparing body for '{userIdentity.Login}' ({userIdentity.UserId})");

            try
            {
                // Replaces every exact {PasswordResetLink} token, and a template without the token
                // is returned unchanged. A null url throws here, and SendMail turns that into
                // false.
                templateData = templateData.Replace("{PasswordResetLink}", url.ToString());

                return templateData;
            }
            catch (Exception e)
            {
                ClassTrace.TraceException(e, true);
                throw;
            }
        }
    }
}

/*
 * Renders a license document as multi-line text for tracing. It writes one "Name: value" line for
 * each scalar field. When the document has feature profiles, it then adds a "Profiles:" heading
 * with one tab-indented name line for each profile.
 */
using System;
using System.Text;
using IpPbx.Cloud.RegistrationApi.Model.Licensing;

namespace RenviLix.ModelExtensions
{
    public static class LicenseDocumentExtensions
    {
        public static string ToTraceString(this LicenseDocument doc)
        {
            var sb = new StringBuilder();

            sb.AppendLine("InstanceId: " + doc.TenantInstanceId);
            sb.AppendLine("Version: " + doc.Version);
            sb.AppendLine($"Changed: {doc.Changed}");
            sb.AppendLine($"DocumentDate: {doc.DocumentDate}");
            sb.AppendLine($"DefaultFeatureProfileId: {doc.DefaultFeatureProfileId}");
            sb.AppendLine($"LicensedUntil: {doc.LicensedUntil}");
            sb.AppendLine($"NextConnectAt: {doc.NextConnectAt}");
            sb.AppendLine($"TenantEnabled: {doc.TenantEnabled}");

            // A null profile list prints no Profiles heading at all. An empty list prints the
            // heading with no names below it.
            if (doc.FeatureProfiles != null)
            {
                sb.AppendLine("Profiles:");
                doc.FeatureProfiles.ForEach(x => { sb.AppendLine("\tName: " + x.Name); });
            }

            return sb.ToString();
        }
    }
}

/*
 * Fills the partner HTML template with the tenant name, the days without license server contact
 * and the licensed days left, and mails it to the reseller address. Any failure, including a null
 * reseller, is only traced as a warning and never reaches the caller.
 */
using System;
using System.Text;
using SWConfigDataSharedLib.Tracing;
using IpPbx.Cloud.RegistrationApi.Model;
using RenviLix.Server.FileDataLocations;
using RenviLix.Server.Licensing;

namespace RenviLix.Server.Licensing
{
  internal static class LicenseAlertMailer  
  {
    static STraceInfo ClassTrace = new STraceInfo(TraceModules.TRWeb, typeof(LicenseAlertMailer));

    public static void SendLicenseServerConnectionAlertToPartner(TenantPbxInstanceResellerInfo resellerInfo,int daysWithoutConnect,int daysLicensed)
    {
      try
      {
        var templateAdapter = new GenericFileOperationAdapter();
        var htmlTemplate = templateAdapter.GetTemplateFileData("PartnerLicenseServerAlert.html");

        // Without a template or a tenant name nothing is sent and nothing is traced.
        if (string.IsNullOrEmpty(htmlTemplate) || string.IsNullOrEmpty(resellerInfo.TenantName))
        {
          // no file or tenant name
          return;
        }

        // A negative count is shown as no days left, so -3 becomes "0".
        if (daysLicensed < 0)
        {
          daysLicensed = 0;
        }

        var mailText = new StringBuilder(htmlTemplate);
        mailText.Replace("{TenantName}", resellerInfo.TenantName);
        mailText.Replace("{DaysWithoutConnect}", daysWithoutConnect.ToString());
        mailText.Replace("{DaysLeft}", daysLicensed.ToString());
        var subject = "VelvodexWare " + resellerInfo.TenantName + ": License server unreachable";

        MailManager.SendIpPbxMail(resellerInfo.EMail, subject, mailText.ToString(), true);
      }
      catch (Exception ex)
      {
        ClassTrace.TraceWarning("SendLicenseServerConnectionAlertToPartner", $"SendLicenseServerConnectionAlertToPartner failed with {ex.Message}" );
      }
    }
  }
}

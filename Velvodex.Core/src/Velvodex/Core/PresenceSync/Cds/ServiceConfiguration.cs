/*
 * Holds the Teams presence sync settings stored as CDS REST API service settings under one service
 * name for host "localhost". The constructor loads every value once, blocking on the async calls,
 * and marks the configuration as changed. ApplyChangedSettings then takes a batch of changed
 * settings, updates only the keys present in it and sets MsTeamsConfigChanged again whenever a
 * Teams value arrives. Nothing in this class clears that flag, so callers reset it through the
 * public setter.
 */
using Microsoft.Extensions.Logging;
using Velvodex.Core.CdsRestClient;
using System.Collections.Generic;
using System.Linq;
using System.Security;

namespace Velvodex.Core.PresenceSync.Cds
{
	internal class ServiceConfiguration : IServiceConfiguration
	{
		// keys have to stay compatible to MS Teams code of TF1
		private const string KeyMsTeamsUserName = "MsTeamsUserName";
		private const string KeyMsTeamsPassword = "MsTeamsPassword";
		private const string KeyMsTeamsAppGuid = "MsTeamsAppGuid";
		private const string KeyMsTeamsAzureAdInstanceUrl = "MsTeamsAzureAdInstanceUrl";
		private const string ServiceEnabledKeyInCdsApi = "Enabled";
		private const string ServiceNameInCdsApi = "MsTeamsPresenceSync";

		private ILogger logger;

		public bool ServiceEnabled { get; private set; }
		public bool MsTeamsConfigChanged { get; set; }
		public string MsTeamsUserName { get; private set; }
		public SecureString MsTeamsPassword { get; private set; }
		public string MsTeamsAppGuid { get; private set; }
		public string MsTeamsAzureAdInstanceUrl { get; private set; }

		internal ServiceConfiguration(ILogger logger, ICdsRestApiAccess restApiAccess)
		{
			this.logger = logger;

			// load initial values from DB
			MsTeamsUserName = ReadString(restApiAccess, KeyMsTeamsUserName, "TeamsUserWith_Presence.Read.All_Rights@MyTeamsTenant.com") ?? string.Empty;
			// The password is copied char by char into a fresh SecureString; a null read becomes
			// an empty string, which leaves the SecureString empty.
			MsTeamsPassword = new SecureString();
			// True is passed as the encrypted argument, with an empty string as default.
			string passwordFromConfig = ReadString(restApiAccess, KeyMsTeamsPassword, "", true) ?? string.Empty;
			foreach (char c in passwordFromConfig)
				MsTeamsPassword.AppendChar(c);
			// No default is passed here, so MsTeamsAppGuid may stay null.
			MsTeamsAppGuid = ReadString(restApiAccess, KeyMsTeamsAppGuid);
			MsTeamsAzureAdInstanceUrl = ReadString(restApiAccess, KeyMsTeamsAzureAdInstanceUrl,
					"https://login.microsoftonline.com/PutTeamsTenantHere")
				.Replace("\\/", "/");

			// The first load counts as a change, so callers see it like any later update.
			MsTeamsConfigChanged = true;

			// The service counts as enabled only for a value above 0, and 0 is the default passed.
			ServiceEnabled = restApiAccess.GetServiceSettingNumericAsync(ServiceNameInCdsApi, "localhost", ServiceEnabledKeyInCdsApi, 0).Result > 0;
		}

		/// <summary>
		/// Reads one string setting for this service on "localhost", blocking until the call ends,
		/// and strips every double quote, so a stored "abc" comes back as abc; a null result stays
		/// null.
		/// </summary>
		private static string ReadString(ICdsRestApiAccess cdsAccess, string key, string defaultValue = null, bool encrypted = false)
		{
			return  cdsAccess.GetServiceSettingStringAsync(ServiceNameInCdsApi, "localhost", key, defaultValue, encrypted).Result?.Replace("\"", "");
		}

		/// <summary>
		/// A setting is used only when both Service and Key match, and for duplicates
		/// FirstOrDefault takes the first. Keys absent from the list keep their values, so an empty
		/// list changes nothing.
		/// </summary>
		internal void ApplyChangedSettings(ICdsRestApiAccess cdsAccess, List<Velvodex.Core.CdsRestClient.Model.CdsRestApiServiceSetting> settings)
		{
			// enabled/disabled?
			Velvodex.Core.CdsRestClient.Model.CdsRestApiServiceSetting setting = settings.FirstOrDefault(x => ServiceNameInCdsApi.Equals(x.Service) && ServiceEnabledKeyInCdsApi.Equals(x.Key));
			if (setting != null)
			{
				// E.g. 5 enables, while 0, a negative value or null disables.
				ServiceEnabled = setting.ValueDword.HasValue && setting.ValueDword.Value > 0;
				logger.LogInformation($"ServiceEnabled state changed. New Value: {ServiceEnabled}");
				// Telemetry is posted synchronously whenever an Enabled setting is in the batch,
				// even if the value is unchanged.
				cdsAccess.PostTelemetryAsync(ServiceEnabled, System.DateTimeOffset.Now, $"New enabled status: {ServiceEnabled}").Wait();
			}

			// read new settings in general

			setting = settings.FirstOrDefault(x => ServiceNameInCdsApi.Equals(x.Service) && KeyMsTeamsAppGuid.Equals(x.Key));
			if (setting != null)
			{
				MsTeamsConfigChanged = true;
				// Unlike in the constructor, values here are taken raw: quotes and escaped slashes
				// are not stripped.
				MsTeamsAppGuid = setting.ValueString;
				logger.LogInformation("MsTeamsAppGuid changed. New Value: " + MsTeamsAppGuid);
			}

			setting = settings.FirstOrDefault(x => ServiceNameInCdsApi.Equals(x.Service) && KeyMsTeamsAzureAdInstanceUrl.Equals(x.Key));
			if (setting != null)
			{
				MsTeamsConfigChanged = true;
				MsTeamsAzureAdInstanceUrl = setting.ValueString;
				logger.LogInformation("MsTeamsAzureAdInstanceUrl changed. New Value: " + MsTeamsAzureAdInstanceUrl);
			}

			setting = settings.FirstOrDefault(x => ServiceNameInCdsApi.Equals(x.Service) && KeyMsTeamsUserName.Equals(x.Key));
			if (setting != null)
			{
				MsTeamsConfigChanged = true;
				MsTeamsUserName = setting.ValueString;
				logger.LogInformation("MsTeamsUserName changed. New Value: " + MsTeamsUserName);
			}

			setting = settings.FirstOrDefault(x => ServiceNameInCdsApi.Equals(x.Service) && KeyMsTeamsPassword.Equals(x.Key));
			if (setting != null)
			{
				MsTeamsConfigChanged = true;
				// A new SecureString replaces the old one, a null value gives an empty password,
				// and the value itself is never logged.
				MsTeamsPassword = new SecureString();
				foreach (char c in setting.ValueString ?? string.Empty)
					MsTeamsPassword.AppendChar(c);
				logger.LogInformation("MsTeamsPassword changed.");
			}
		}
	}
}

/*
 * Keeps the provider-profile and number-format-profile tables in step with XML profile files and
 * lists, and reads those tables back. Every write method opens its own context through
 * CreateContext and saves at the end; SetMissingOrigin is the exception and saves once per row.
 * Most methods pass any exception to HandleException and throw what it returns. The file imports
 * share one pattern: skip when the stored dates show the file is unchanged, parse the XML, upsert
 * each profile by its id through the private Add...Internal helpers, then delete the rows of the
 * same ProfileOrigin whose id did not appear. Because deletions are limited to one origin, imports
 * from different sources never remove each other's rows, while the upsert lets a row change hands
 * based on origin rank and date. Emergency numbers are derived from the "PbxUser" number profile
 * and reconciled with their own table.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Xml;
using IpPbx.Configuration.Controller.Common;
using IpPbx.Configuration.Controller.Model;
using IpPbx.Configuration.Model.Info;
using SWConfigDataSharedLib.Tracing;
using SWConfigDataSharedLib.Exceptions;

namespace IpPbx.Configuration.Controller.Adapter
{
    /// <summary>
    /// Data access over the profile tables; CreateContext, HandleException and ConnectionString
    /// come from Common.Controller.
    /// </summary>
    public class ProfileDataAdapter : Common.Controller
    {
        public ProfileDataAdapter()
        {
        }

        public ProfileDataAdapter(string connectionString) : base(connectionString)
        {
            ConnectionString = connectionString;
        }

        /// <summary>
        /// Renames a PowerCloud-origin profile from oldProviderId to newProviderId and marks it
        /// Obsolete and Removed, so later PowerCloud imports no longer match or delete it. Returns
        /// true with currentProviderId set to the stored id when the profile is moved or was
        /// already Obsolete. Returns false with null when no row has oldProviderId or its origin is
        /// neither PowerCloud nor Obsolete.
        /// </summary>
        public bool MoveProfileToObsolete(STraceInfo ClassTrace, string oldProviderId, string newProviderId, out string currentProviderId)
        {
            try
            {
                using (var context = CreateContext())
                {
                    var profile = context.ProviderProfiles
                                         .FirstOrDefault(x => x.ProviderId == oldProviderId);

                    if (profile == null)
                    {
                        currentProviderId = null;
                        return false;
                    }
                    // Already moved: nothing is written and the reported id is the stored one,
                    // which equals oldProviderId, so repeated calls give the same result.
                    if (profile.Origin == ProfileOrigin.Obsolete)
                    {
                        currentProviderId = profile.ProviderId;
                        return true;
                    }
                    else if (profile.Origin != ProfileOrigin.PowerCloud)
                    {
                        currentProviderId = null;
                        return false;
                    }

                    // ProviderId is the key used by the upsert and removal passes, so after this
                    // change a PowerCloud import that still lists oldProviderId adds a fresh row
                    // instead of updating this one.
                    profile.ProviderId = newProviderId;
                    profile.Origin = ProfileOrigin.Obsolete;
                    profile.Removed = true;
                    context.SaveChanges();

                    currentProviderId = profile.ProviderId;
                    return true;
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Returns the ProviderId of the one provider profile whose ProfileType string is
        /// "BotLinkProfile", the literal AddProviderFile stores for sp:BotLinkProfile elements. The
        /// trace prints ProviderProfileId, not the returned ProviderId. Several matches trace every
        /// match and return null; no match traces an error and returns null. Exceptions here are
        /// not routed through HandleException.
        /// </summary>
        public string GetBotLinkProviderProfileId(STraceInfo trace)
        {
            const string TraceTag = nameof(GetBotLinkProviderProfileId);

            using (var context = CreateContext())
            {
                // The duplicate check runs first, so FirstOrDefault below never picks an arbitrary
                // row out of several.
                if (context.ProviderProfiles.Count(x => x.ProfileType == nameof(PortBundleType.BotLinkProfile)) > 1)
                {
                    trace.TraceError(TraceTag, "Multiple bot link provider profiles found in the database");
                    foreach (var profile in context.ProviderProfiles.Where(x => x.ProfileType == nameof(PortBundleType.BotLinkProfile)))
                    {
                        trace.TraceError(TraceTag, $"Bot link: {profile.PortBundleType}, id: {profile.ProviderProfileId}");
                    }
                    return null;
                }

                var id = context.ProviderProfiles.Where(x => x.ProfileType == nameof(PortBundleType.BotLinkProfile))
                                                 .Select(x => x.ProviderId)
                                                 .FirstOrDefault();

                if (string.IsNullOrEmpty(id))
                    trace.TraceError(TraceTag, "No bot link provider profile found in the database");

                return id;
            }
        }


        /// <summary>
        /// Same lookup as GetBotLinkProviderProfileId for ProfileType "MsTeamsProfile": null on
        /// zero or several matches, with each case traced.
        /// </summary>
        public string GetMsTeamsProviderProfileId(STraceInfo trace)
        {
            const string TraceTag = nameof(GetMsTeamsProviderProfileId);

            using (var context = CreateContext())
            {
                if (context.ProviderProfiles.Count(x => x.ProfileType == nameof(PortBundleType.MsTeamsProfile)) > 1)
                {
                    trace.TraceError(TraceTag, "Multiple MsTeams provider profiles found in the database");
                    foreach (var profile in context.ProviderProfiles.Where(x => x.ProfileType == nameof(PortBundleType.MsTeamsProfile)))
                    {
                        trace.TraceError(TraceTag, $"MsTeams: {profile.PortBundleType}, id: {profile.ProviderProfileId}");
                    }
                    return null;
                }

                var id = context.ProviderProfiles.Where(x => x.ProfileType == nameof(PortBundleType.MsTeamsProfile))
                                                 .Select(x => x.ProviderId)
                                                 .FirstOrDefault();

                if (string.IsNullOrEmpty(id))
                    trace.TraceError(TraceTag, "No MsTeams provider profile found in the database");

                return id;
            }
        }

        /// <summary>
        /// Upserts by ProviderId across all origins. A new id is added to the context. An existing
        /// row is overwritten only when its Origin enum value is greater than or equal to the
        /// incoming one and its OriginDate is null or strictly older. Example: stored 10:00 against
        /// incoming 10:00 changes nothing, while incoming 11:00 with an equal origin overwrites.
        /// Nothing is saved here; callers call SaveChanges.
        /// </summary>
        private static void AddOrUpdateProviderProfileInternal(IpPbxContext context, ProviderProfile profile)
        {
            // This lookup queries the database, so a profile Added earlier in the same unsaved
            // batch is not found; two entries with one ProviderId in one batch are both added.
            var old = context.ProviderProfiles.FirstOrDefault(x => x.ProviderId == profile.ProviderId);
            if (old == null)
            {
                context.ProviderProfiles.Add(profile);
            }
            else if (old.Origin >= profile.Origin && (old.OriginDate == null || old.OriginDate < profile.OriginDate))
            {
                old.FileId = profile.FileId;
                old.ProviderId = profile.ProviderId;
                old.ProviderName = profile.ProviderName;
                old.ProfileType = profile.ProfileType;
                old.Node = profile.Node;
                old.PortBundleType = profile.PortBundleType;
                // Removed is copied too; profiles built by GetProviderProfile carry false, so an
                // import clears the flag on every row it overwrites.
                old.Removed = profile.Removed;
                old.Origin = profile.Origin;
                old.OriginDate = profile.OriginDate;
            }
        }

        /// <summary>
        /// Same upsert rule as AddOrUpdateProviderProfileInternal, keyed by ProfileId for
        /// number-format profiles and copying only the fields listed below.
        /// </summary>
        private static void AddOrNumberFormatProfileInternal(IpPbxContext context, NumberProfile profile)
        {
            var old = context.NumberProfiles.FirstOrDefault(x => x.ProfileId == profile.ProfileId);
            if (old == null)
            {
                context.NumberProfiles.Add(profile);
            }
            else if (old.Origin >= profile.Origin && (old.OriginDate == null || old.OriginDate < profile.OriginDate))
            {
                old.FileId = profile.FileId;
                old.ProfileId = profile.ProfileId;
                old.Node = profile.Node;
                old.Origin = profile.Origin;
                old.OriginDate = profile.OriginDate;
                old.ProfileName = profile.ProfileName;
            }
        }

        /// <summary>
        /// Returns every provider profile, all origins included. The context is disposed before the
        /// list is used, so AsNoTracking and disabled change detection only reduce tracking work.
        /// </summary>
        public List<ProviderProfile> GetProviderProfiles()
        {
            try
            {
                using (var context = CreateContext())
                {
                    context.Configuration.AutoDetectChangesEnabled = false;

                    return context.ProviderProfiles.AsNoTracking().ToList();
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Matches ProviderId exactly; ids imported from XML are stored cut to 30 characters, so a
        /// longer search value does not match those rows.
        /// </summary>
        public List<ProviderProfile> GetProviderProfiles(string providerId)
        {
            try
            {
                using (var context = CreateContext())
                {
                    context.Configuration.AutoDetectChangesEnabled = false;

                    return context.ProviderProfiles
                        .Where(x => x.ProviderId == providerId)
                        .ToList();
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Filters on the PortBundleType enum column, not on the ProfileType string used by the bot
        /// link and Teams lookups.
        /// </summary>
        public List<ProviderProfile> GetProviderProfiles(PortBundleType portBundleType)
        {
            try
            {
                using (var context = CreateContext())
                {
                    context.Configuration.AutoDetectChangesEnabled = false;

                    return context.ProviderProfiles
                        .Where(x => x.PortBundleType == portBundleType)
                        .ToList();
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        public List<NumberProfile> GetNumberProfiles()
        {
            try
            {
                using (var context = CreateContext())
                {
                    context.Configuration.AutoDetectChangesEnabled = false;

                    return context.NumberProfiles.ToList();
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        public List<NumberProfile> GetNumberProfiles(string profileId)
        {
            try
            {
                using (var context = CreateContext())
                {
                    context.Configuration.AutoDetectChangesEnabled = false;

                    return context.NumberProfiles
                        .Where(x => x.ProfileId == profileId)
                        .ToList();
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Makes the stored rows of one origin match the given list: each entry is upserted, then
        /// every row of that origin whose ProviderId is not in the list is deleted and its name
        /// traced. An empty list deletes all rows of the origin. Returns true when SaveChanges
        /// wrote at least one row, false when nothing differed.
        /// </summary>
        public bool AddProviderList(STraceInfo trace, ProfileOrigin origin, List<ProviderProfile> profiles)
        {
            try
            {
                using (var context = CreateContext())
                {
                    profiles.ForEach(x => AddOrUpdateProviderProfileInternal(context, x));

                    var providerIds = profiles.Select(x => x.ProviderId).ToList();
                    // The removal query runs against the database, so rows just Added by the
                    // upserts are not in it. Rows of this origin left unchanged by the upsert are
                    // kept because their ids are in providerIds.
                    var removeList = context.ProviderProfiles.RemoveRange(context.ProviderProfiles.Where(x => x.Origin == origin && !providerIds.Contains(x.ProviderId)));
                    removeList.ToList().ForEach(x => trace.TraceInfo(nameof(AddProviderFile), "Removed Profile: {0}", x.ProviderName));
                    return context.SaveChanges() > 0;
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Imports one provider-profile XML file for the given origin. Returns false without
        /// reading the file when the stored dates show no change. Otherwise it upserts each
        /// recognised element, deletes rows of the origin missing from the file, and returns
        /// whether SaveChanges wrote anything.
        /// </summary>
        public bool AddProviderFile(STraceInfo trace, ProfileOrigin origin, string name, string filename, DateTimeOffset fileDate)
        {
            try
            {
                // OriginDate is stored from this trimmed value, so an unchanged file compares
                // equal on the next run; e.g. 10:15:30.750 becomes 10:15:30.000.
                fileDate = fileDate.Subtract(new TimeSpan(0, 0, 0, 0, fileDate.Millisecond));

                using (var context = CreateContext())
                {
                    // True when some row of this origin has no date or a date older than the file;
                    // the next line is true when no row of the origin has a date at all, which
                    // includes having no rows.
                    var onlyNoOriginDateInDatabase = context.ProviderProfiles.Any(x => x.Origin == origin && (x.OriginDate == null || x.OriginDate < fileDate));
                    var noOriginDateInDatabase = !context.ProviderProfiles.Any(x => x.Origin == origin && x.OriginDate != null);
                    // Skip only when dated rows exist and none is older than the file. Example:
                    // all rows dated 09:00 with a file dated 09:00 gives No Changes, while one row
                    // dated 08:00 makes the whole file import again.
                    if (!noOriginDateInDatabase && !onlyNoOriginDateInDatabase)
                    {
                        trace.TraceInfo(nameof(AddProviderFile), "No Changes");
                        return false;
                    }

                    // Used only for the trace: the earliest stored OriginDate of the origin is
                    // shown next to the file date.
                    var dbStatus = noOriginDateInDatabase ? "No file in database" : string.Format("File in file system has been modified: (InDB: {0}, InFS {1}", context.ProviderProfiles.Where(x => x.Origin == origin).OrderBy(x => x.OriginDate).Select(x => x.OriginDate).FirstOrDefault(), fileDate);
                    trace.TraceInfo(nameof(AddProviderFile), dbStatus);

                    var doc = new XmlDocument();
                    // A missing or malformed file throws here, before anything in the context has
                    // changed.
                    doc.Load(filename);
                    // GetElementsByTagName matches the qualified name, so elements must carry the
                    // literal sp prefix to be found.
                    var spList = doc.GetElementsByTagName("sp:SIPProviderProfile");
                    var sgList = doc.GetElementsByTagName("sp:SIPGatewayProfile");
                    var cfList = doc.GetElementsByTagName("sp:SIPEnumProfile");
                    var ispList = doc.GetElementsByTagName("sp:ISDNGatewayProfile");
                    var apList = doc.GetElementsByTagName("sp:AnalogGatewayProfile");
                    var interPbxLinkList = doc.GetElementsByTagName("sp:InterPbxLinkProfile");
                    var botLinkList = doc.GetElementsByTagName("sp:BotLinkProfile");
                    var teamsList = doc.GetElementsByTagName("sp:MsTeamsProfile");
                    var count = spList.Count + apList.Count + interPbxLinkList.Count + ispList.Count + cfList.Count + sgList.Count + botLinkList.Count + teamsList.Count;
                    var providerIds = new List<string>();

                    // With no recognised elements, providerIds stays empty and the removal below
                    // deletes every row of this origin.
                    if (count > 0)
                    {
                        // Each element kind maps to a PortBundleType and a ProfileType string. An
                        // element missing its id or name attribute throws SSystemException and
                        // ends the import before SaveChanges.
                        foreach (XmlNode item in sgList)
                        {
                            // The id is read twice, once for the keep list and once inside
                            // GetProviderProfile; both use the same 30-character cut, so the keep
                            // list matches the stored key.
                            providerIds.Add(GetProviderId(item)); AddOrUpdateProviderProfileInternal(context, GetProviderProfile(origin, item, fileDate, PortBundleType.Sip, "SIPGatewayProfile"));
                        }
                        foreach (XmlNode item in spList)
                        {
                            providerIds.Add(GetProviderId(item)); AddOrUpdateProviderProfileInternal(context, GetProviderProfile(origin, item, fileDate, PortBundleType.SipTrunk, "SIPProviderProfile"));
                        }
                        foreach (XmlNode item in cfList)
                        {
                            providerIds.Add(GetProviderId(item)); AddOrUpdateProviderProfileInternal(context, GetProviderProfile(origin, item, fileDate, PortBundleType.Nat, "SIPEnumProfile"));
                        }
                        foreach (XmlNode item in ispList)
                        {
                            providerIds.Add(GetProviderId(item)); AddOrUpdateProviderProfileInternal(context, GetProviderProfile(origin, item, fileDate, PortBundleType.Isdn, "ISDNGatewayProfile"));
                        }
                        foreach (XmlNode item in apList)
                        {
                            providerIds.Add(GetProviderId(item)); AddOrUpdateProviderProfileInternal(context, GetProviderProfile(origin, item, fileDate, PortBundleType.Analog, "AnalogGatewayProfile"));
                        }
                        foreach (XmlNode item in interPbxLinkList)
                        {
                            providerIds.Add(GetProviderId(item)); AddOrUpdateProviderProfileInternal(context, GetProviderProfile(origin, item, fileDate, PortBundleType.Iplus, "InterPbxLinkProfile"));
                        }
                        foreach (XmlNode item in botLinkList)
                        {
                            providerIds.Add(GetProviderId(item)); AddOrUpdateProviderProfileInternal(context, GetProviderProfile(origin, item, fileDate, PortBundleType.BotLinkProfile, "BotLinkProfile"));
                        }
                        foreach (XmlNode item in teamsList)
                        {
                            providerIds.Add(GetProviderId(item)); AddOrUpdateProviderProfileInternal(context, GetProviderProfile(origin, item, fileDate, PortBundleType.MsTeamsProfile, "MsTeamsProfile"));
                        }
                    }

                    // Same cleanup as AddProviderList: rows of this origin whose id did not appear
                    // in the file are deleted, and rows of other origins are left alone.
                    var removeList = context.ProviderProfiles.RemoveRange(context.ProviderProfiles.Where(x => x.Origin == origin && !providerIds.Contains(x.ProviderId)));
                    removeList.ToList().ForEach(x => trace.TraceInfo(nameof(AddProviderFile), "Removed Profile: {0}", x.ProviderName));

                    return context.SaveChanges() > 0;
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Deletes all rows of the origin except those whose ProviderId is in
        /// excludeProviderIdList; an empty list deletes them all. Returns whether any row was
        /// removed.
        /// </summary>
        public bool DeleteProviderFile(STraceInfo trace, ProfileOrigin origin, List<string> excludeProviderIdList)
        {
            try
            {
                using (var context = CreateContext())
                {
                    var removeList = context.ProviderProfiles.RemoveRange(context.ProviderProfiles.Where(x => x.Origin == origin && !excludeProviderIdList.Contains(x.ProviderId)));
                    removeList.ToList().ForEach(x => trace.TraceInfo(nameof(DeleteProviderFile), "Removed Profile: {0}", x.ProviderName));

                    return context.SaveChanges() > 0;
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Number-format counterpart of AddProviderFile, with the same change check, upsert and
        /// cleanup. It reads only sp:NumberFormatProfile elements and takes a DateTime instead of a
        /// DateTimeOffset.
        /// </summary>
        public bool AddNumberFile(STraceInfo trace, ProfileOrigin origin, string name, string filename, DateTime fileDate)
        {
            try
            {
                fileDate = fileDate.Subtract(new TimeSpan(0, 0, 0, 0, fileDate.Millisecond));

                using (var context = CreateContext())
                {
                    var onlyNoOriginDateInDatabase = context.NumberProfiles.Any(x => x.Origin == origin && (x.OriginDate == null || x.OriginDate < fileDate));
                    var noOriginDateInDatabase = !context.NumberProfiles.Any(x => x.Origin == origin && x.OriginDate != null);
                    if (!noOriginDateInDatabase && !onlyNoOriginDateInDatabase)
                    {
                        trace.TraceInfo(nameof(AddNumberFile), "No Changes");
                        return false;
                    }

                    var dbStatus = noOriginDateInDatabase ? "No file in database" : string.Format("File in file system has been modified: (InDB: {0}, InFS {1}", context.NumberProfiles.Where(x => x.Origin == origin).OrderBy(x => x.OriginDate).Select(x => x.OriginDate).FirstOrDefault(), fileDate);
                    trace.TraceInfo(nameof(AddNumberFile), dbStatus);

                    var doc = new XmlDocument();
                    doc.Load(filename);
                    var nfpList = doc.GetElementsByTagName("sp:NumberFormatProfile");

                    var profileIdList = new List<string>();
                    foreach (XmlNode item in nfpList)
                    {
                        // Id and name are cut to 30 characters, so ids that agree in their first
                        // 30 characters share one key; a missing attribute throws SSystemException
                        // before anything is saved.
                        var profileId = GetLimitedAttributeValue(item, "id", "addNumberFile", "Profile ID", 30);
                        profileIdList.Add(profileId);
                        AddOrNumberFormatProfileInternal(context, new NumberProfile
                        {
                            OriginDate = fileDate,
                            Origin = origin,
                            Node = item.OuterXml,
                            ProfileName = GetLimitedAttributeValue(item, "name", "addNumberFile", "Profile Name", 30),
                            ProfileId = profileId
                        });
                    }
                    // A file without sp:NumberFormatProfile elements leaves profileIdList empty
                    // and deletes every number profile of this origin.
                    var removeList = context.NumberProfiles.RemoveRange(context.NumberProfiles.Where(x => x.Origin == origin && !profileIdList.Contains(x.ProfileId)));
                    removeList.ToList().ForEach(x => trace.TraceInfo(nameof(AddNumberFile), "Removed Profile: {0}", x.ProfileName));
                    return context.SaveChanges() > 0;
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Deletes every number profile of the origin; unlike DeleteProviderFile there is no
        /// exclude list. Returns whether any row was removed.
        /// </summary>
        public bool DeleteNumberFile(STraceInfo trace, ProfileOrigin origin)
        {
            try
            {
                using (var context = CreateContext())
                {
                    var removeList = context.NumberProfiles.RemoveRange(context.NumberProfiles.Where(x => x.Origin == origin));
                    removeList.ToList().ForEach(x => trace.TraceInfo(nameof(DeleteNumberFile), "Removed Profile: {0}", x.ProfileName));

                    return context.SaveChanges() > 0;
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Fills in Origin for provider profiles still marked unkown. Each row's file name is
        /// looked up in FileFolderEntry by FileId and mapped through GetOrigin. Rows with no
        /// matching name are left as they are. Returns true unless an exception is thrown.
        /// </summary>
        public bool SetMissingOrigin()
        {
            try
            {
                using (var context = CreateContext())
                {
                    var profileList = context.ProviderProfiles.Where(x => x.Origin == ProfileOrigin.unkown).ToList();
                    foreach (var item in profileList)
                    {
                        var param = new SqlParameter("@FileId", item.FileId);
                        // Parameterised through @FileId; when several entries share the FileId,
                        // the first returned name is used.
                        var query = context.Database.SqlQuery<string>("select Name from FileFolderEntry where FileId = @FileId", new[] { param });
                        var name = query.FirstOrDefault();
                        if (string.IsNullOrEmpty(name))
                        {
                            continue;
                        }

                        item.Origin = GetOrigin(name);
                        // Saved per row, so an exception partway through leaves earlier rows
                        // updated. A name GetOrigin does not recognise yields unkown again, and
                        // that row is picked up by the next call too.
                        context.SaveChanges();
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Maps a file name, compared whole and case-insensitively, to a ProfileOrigin. The default
        /// provider and number files both give DefaultFile, and the two custom files both give
        /// CustomFile. Null, empty and any other name give unkown; e.g. "providerprofiles.CONFIG"
        /// gives DefaultFile, while "ProviderProfiles.config.bak" gives unkown.
        /// </summary>
        private static ProfileOrigin GetOrigin(string name)
        {
            if (string.IsNullOrEmpty(name))
                return ProfileOrigin.unkown;

            if (name.Equals("ProviderProfiles.config", StringComparison.InvariantCultureIgnoreCase))
                return ProfileOrigin.DefaultFile;

            if (name.Equals("CustomProviderProfiles.config", StringComparison.InvariantCultureIgnoreCase))
                return ProfileOrigin.CustomFile;

            if (name.Equals("NumberFormatProfiles.config", StringComparison.InvariantCultureIgnoreCase))
                return ProfileOrigin.DefaultFile;

            if (name.Equals("CustomNumberFormatProfiles.config", StringComparison.InvariantCultureIgnoreCase))
                return ProfileOrigin.CustomFile;

            if (name.Equals("PowerCloud.xml", StringComparison.InvariantCultureIgnoreCase))
                return ProfileOrigin.PowerCloud;

            if (name.Equals("Obsolete.xml", StringComparison.InvariantCultureIgnoreCase))
                return ProfileOrigin.Obsolete;

            return ProfileOrigin.unkown;
        }

        /// <summary>
        /// Rebuilds the emergency number table from the number profile whose ProfileId is
        /// "PbxUser". Returns false only when that profile does not exist; otherwise it syncs and
        /// returns true even when nothing changed.
        /// </summary>
        public bool ImportEmergencyNumbersFromNumberProfile()
        {
            try
            {
                using (var context = CreateContext())
                {
                    var profile = context.NumberProfiles.FirstOrDefault(x => x.ProfileId == "PbxUser");
                    if (profile == null)
                    {
                        return false;
                    }

                    var emergencyNumbers = GetEmergencyNumbersFromProfile(profile);
                    var exitingNumbers = context.EmergencyNumbers.ToList();
                    // Rows are compared by the pair of Number and CountryCode. Example: stored
                    // (49,112),(49,110) against profile (49,112),(43,112) removes (49,110), adds
                    // (43,112) and leaves (49,112) untouched.
                    var numbersToRemove = exitingNumbers.Where(existing => !emergencyNumbers.Any(fromProfile => fromProfile.Number == existing.Number && fromProfile.CountryCode == existing.CountryCode)).ToList();
                    var numbersToAdd = emergencyNumbers.Where(fromProfile => !exitingNumbers.Any(existing => fromProfile.Number == existing.Number && fromProfile.CountryCode == existing.CountryCode)).ToList();

                    context.EmergencyNumbers.RemoveRange(numbersToRemove);
                    context.EmergencyNumbers.AddRange(numbersToAdd);
                    context.SaveChanges();

                    return true;
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Parses the profile's stored XML and collects one EmergencyNumber per distinct
        /// CountryCode and digit string. Only direct sp:ReplacementItem children of each
        /// sp:Outbound element are read, and only those whose IsEmergencyCall is "yes" in any
        /// casing.
        /// </summary>
        private static List<EmergencyNumber> GetEmergencyNumbersFromProfile(NumberProfile profile)
        {
            var doc = new XmlDocument();
            doc.LoadXml(profile.Node);

            var emergencyNumbers = new List<EmergencyNumber>();
            var outboundNodes = doc.GetElementsByTagName("sp:Outbound");
            foreach (XmlNode outboundNode in outboundNodes)
            {
                for (int i = 0; i < outboundNode.ChildNodes.Count; i++)
                {
                    var node = outboundNode.ChildNodes[i];

                    // Other children, such as text or comment nodes, are skipped; the name
                    // comparison ignores case.
                    if (string.Compare(node?.Name, "sp:ReplacementItem", StringComparison.CurrentCultureIgnoreCase) != 0)
                    {
                        continue;
                    }

                    if (node?.Attributes == null)
                    {
                        continue;
                    }

                    var isEmergency = node.Attributes["IsEmergencyCall"]?.Value;
                    if (string.IsNullOrWhiteSpace(isEmergency) || !isEmergency.Equals("yes", StringComparison.InvariantCultureIgnoreCase))
                    {
                        continue;
                    }

                    // An emergency item must carry both attributes. The indexer gives null for an
                    // absent one and reading Value then throws NullReferenceException, which
                    // ImportEmergencyNumbersFromNumberProfile passes through HandleException.
                    var countryCode = node.Attributes["CountryCodeRestriction"].Value;
                    var number = node.Attributes["ReplacementString"].Value;
                    // Keeps only digits, e.g. "11 2" becomes "112", so spacing or punctuation
                    // never produces a separate number.
                    number = new string(number.Where(c => char.IsDigit(c)).ToArray());
                    if (!emergencyNumbers.Any(x => x.CountryCode == countryCode && x.Number == number))
                        emergencyNumbers.Add(new EmergencyNumber { CountryCode = countryCode, Number = number });
                }
            }

            return emergencyNumbers;
        }

        /// <summary>
        /// Returns the attribute's value cut to maxLength characters; e.g. a 35-character name with
        /// maxLength 30 keeps the first 30. An empty value is returned as is, and an absent
        /// attribute throws SSystemException.
        /// </summary>
        private static string GetLimitedAttributeValue(XmlNode node, string attrName, string traceAction, string traceName, int maxLength)
        {
            if (node.Attributes[attrName] != null)
            {
                var attrValue = node.Attributes[attrName].Value.ToString();
                if (attrValue != null && attrValue.Length > maxLength)
                    attrValue = attrValue.Substring(0, maxLength);

                return attrValue;
            }
            else
                throw new SSystemException("AttrName not found");
        }

        /// <summary>
        /// Builds an unsaved entity from one XML element, storing the element's full OuterXml as
        /// Node and setting Removed to false.
        /// </summary>
        private static ProviderProfile GetProviderProfile(ProfileOrigin origin, XmlNode node, DateTimeOffset fileDate, PortBundleType portBundleType, string profileType) => new ProviderProfile
        {
            ProviderId = GetProviderId(node),
            OriginDate = fileDate,
            Node = node.OuterXml,
            Origin = origin,
            Removed = false,
            ProviderName = GetLimitedAttributeValue(node, "name", "addProviderFile", "Provider Profile Name", 30),
            ProfileType = profileType,
            PortBundleType = portBundleType,
        };

        /// <summary>
        /// This 30-character cut defines the ProviderId used for lookups, keep lists and storage by
        /// the file import.
        /// </summary>
        private static string GetProviderId(XmlNode node) => GetLimitedAttributeValue(node, "id", "addProviderFile", "Provider Profile ID", 30);
    }
}

/*
 * Repairs the configuration database when more than one connected site is flagged as the local
 * site. The local site with the lowest ConnectedIpPbxID is kept. Signal relations that point at
 * any other local site are redirected to the kept site, or dropped when an equivalent relation
 * already exists, and the surplus site rows are deleted afterwards. All changes go through one
 * Entity Framework context, which is saved once per surplus site and once at the end.
 */
using IpPbx.Configuration.Controller.Common;
using IpPbx.Configuration.Controller.Model;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Data.Entity.Core.EntityClient;
using System.Data.SqlClient;
using System.Linq;
using SWConfigDataSharedLib.Tracing;

namespace IpPbx.Configuration.Controller.Adapter
{
    /// <summary>
    /// Adapter for inter site synchronization.
    /// </summary>
    public class InterSiteSyncDataAdapter : IpPbx.Configuration.Controller.Common.Controller
    {
        #region Internal members

        /// <summary>
        /// One trace target shared by all instances, tagging messages with the EFCONFIG module and
        /// this class type.
        /// </summary>
        private static STraceInfo ClassTrace = new STraceInfo(TraceModules.EFCONFIG, typeof(InterSiteSyncDataAdapter));

        #endregion

        #region Construction

        /// <summary>
        /// Initializes a new instance of the <see cref="InterSiteSyncDataAdapter"/> class.
        /// </summary>
        public InterSiteSyncDataAdapter()
            : base()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="InterSiteSyncDataAdapter"/> class.
        /// </summary>
        /// <param name="connectionString">The connection string to be used.</param>
        public InterSiteSyncDataAdapter(string connectionString)
            : base(connectionString)
        {
            ConnectionString = connectionString;
        }

        #endregion

        /// <summary>
        /// Checks for multiple local sites and repairs them.
        /// </summary>
        public void CheckAndRepairMultipleLocalSites()
        {
            try
            {
                using (IpPbxContext context = CreateContext())
                {
                    var localSites = context.ConnectedSites.Where(x => x.IsLocalSite).ToList();

                    // Zero or one local site needs no repair, so the method only traces success
                    // and returns.
                    if (localSites.Count <= 1)
                    { 
                        ClassTrace.Trace("CheckAndRepairMultipleLocalSites", "() OK");
                        return;
                    }

                    ConnectedSite validSite = null;

                    // Keeps the site with the smallest ConnectedIpPbxID; for local sites 7, 3 and
                    // 9 the kept site is 3.
                    foreach (var site in localSites)
                    {
                        if(validSite == null || validSite.ConnectedIpPbxID > site.ConnectedIpPbxID)
                        {
                            validSite = site;
                        }
                    }

                    foreach (var site in localSites)
                    {
                        if(validSite == null || validSite.ConnectedIpPbxID == site.ConnectedIpPbxID)
                        {
                            continue;
                        }

                        ClassTrace.Trace("CheckAndRepairMultipleLocalSites", "Removing invalid local site {0}", site.ConnectedIpPbxID);

                        // Collects every relation that has the surplus site on either end; a
                        // single relation can have it on both ends.
                        var invalidRelations = context.SignalRelations.Where(x => x.SiteId == site.ConnectedIpPbxID || x.SignalToSiteId == site.ConnectedIpPbxID).ToList();

                        foreach (var invalidRelation in invalidRelations)
                        {

                            int correctSiteID = 0;
                            int correctToSiteID = 0;

                            // Each end is rewritten independently. With kept site 3 and surplus
                            // site 7, a relation from 7 to 5 becomes 3 to 5, and a relation from 7
                            // to 7 becomes 3 to 3.
                            if (invalidRelation.SiteId == site.ConnectedIpPbxID)
                                correctSiteID = validSite.ConnectedIpPbxID;
                            else
                                correctSiteID = invalidRelation.SiteId;


                            if (invalidRelation.SignalToSiteId == site.ConnectedIpPbxID)
                                correctToSiteID = validSite.ConnectedIpPbxID;
                            else
                                correctToSiteID = invalidRelation.SignalToSiteId;

                            // Searches the database for a relation with the same groups, users and
                            // type that already uses the corrected site ids. The HasValue clauses
                            // make two missing ids count as equal, so relations without a group or
                            // user are matched too.
                            var existingRelation =
                                context.SignalRelations.Where(
                                    x =>
                                        (x.GroupId == invalidRelation.GroupId || (!x.GroupId.HasValue && !invalidRelation.GroupId.HasValue)) &&
                                        (x.SignalToGroupId == invalidRelation.SignalToGroupId || (!x.SignalToGroupId.HasValue && !invalidRelation.SignalToGroupId.HasValue)) &&
                                        (x.UserId == invalidRelation.UserId || (!x.UserId.HasValue && !invalidRelation.UserId.HasValue)) &&
                                        (x.SignalToUserId == invalidRelation.SignalToUserId || (!x.SignalToUserId.HasValue && !invalidRelation.SignalToUserId.HasValue)) &&
                                        x.Type == invalidRelation.Type &&
                                        x.SiteId == correctSiteID &&
                                        x.SignalToSiteId == correctToSiteID).FirstOrDefault();

                            // If such a relation exists, moving this one would duplicate it, so
                            // this one is deleted instead of rewritten.
                            if (existingRelation != null)
                            {
                                ClassTrace.Trace("CheckAndRepairMultipleLocalSites", "Remove obsolete signal relation {0}", invalidRelation.SigRelID);
                                context.SignalRelations.Remove(invalidRelation);
                            }
                            else
                            {
                                ClassTrace.Trace("CheckAndRepairMultipleLocalSites", "Update signal relation {0} new SiteID: {1}, new SignalToSiteID: {2}", invalidRelation.SigRelID, correctSiteID, correctToSiteID);
                                invalidRelation.SiteId = correctSiteID;
                                invalidRelation.SignalToSiteId = correctToSiteID;
                            }
                        }
                        // Saving after each surplus site writes its rewritten relations to the
                        // database, where the duplicate lookups for the next surplus site can find
                        // them.
                        context.SaveChanges();
                    }

                    // Site rows are deleted only after their relations have been moved or removed,
                    // so no signal relation is left pointing at a deleted site.
                    foreach (var site in localSites)
                    {
                        if (validSite != null && validSite.ConnectedIpPbxID == site.ConnectedIpPbxID)
                        {
                            continue;
                        }
                        context.ConnectedSites.Remove(site);
                    }

                    context.SaveChanges();
                }
            }
            catch (Exception ex) {
                throw this.HandleException(ex);
            }
        }
    }
}

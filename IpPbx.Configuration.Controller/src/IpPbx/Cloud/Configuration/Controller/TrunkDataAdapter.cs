using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using IpPbx.Configuration.Controller.Common;
using IpPbx.Configuration.Controller.Info;
using IpPbx.Configuration.Controller.Model;
using IpPbx.Configuration.Model.Entities;
using IpPbx.Configuration.Model.Info;

namespace IpPbx.Cloud.Configuration.Controller
{
    /// <summary>
    /// Lookups of trunks (Ports), trunk groups (PortBundles), bot links and public numbers.
    /// </summary>
    public class TrunkDataAdapter : IpPbx.Configuration.Controller.Common.Controller
    {
        public TrunkDataAdapter()
        {
        }

        public TrunkDataAdapter(string connectionString)
            : base(connectionString)
        {
            this.ConnectionString = connectionString;
        }

        /// <summary>
        /// How the trunk links its site to another one; None for an unknown trunk.
        /// </summary>
        public TrunkSiteConnectionType GetTrunkSiteConnectionType(int portId)
        {
            try
            {
                using (IpPbxContext context = CreateContext())
                {
                    return context.Ports.Where(x => x.PortID == portId).Select(x => x.SiteConnectionType).FirstOrDefault();
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// The id of the trunk with this name, 0 when there is none.
        /// </summary>
        public int GetTrunkIdByName(string name)
        {
            try
            {
                using (IpPbxContext context = CreateContext())
                {
                    return context.Ports.Where(x => x.Name == name).Select(x => x.PortID).FirstOrDefault();
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// The id of the trunk group with this name, 0 when there is none.
        /// </summary>
        public int GetTrunkGroupIdByName(string name)
        {
            try
            {
                using (IpPbxContext context = CreateContext())
                {
                    return context.PortBundles.Where(x => x.Name == name).Select(x => x.PortBundleID).FirstOrDefault();
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }
        /// <summary>
        /// Every trunk with its trunk group and voice channels, ordered by name.
        /// </summary>
        public List<TrunkInfo> GetAllTrunkInfos()
        {
            try
            {
                using (IpPbxContext context = CreateContext())
                {
                    return (from port in context.Ports
                            join bundle in context.PortBundles on port.PortBundleID equals bundle.PortBundleID
                            orderby port.Name
                            select new { port.PortID, port.Name, port.Enabled, port.MaxCalls, bundle.PortBundleID, BundleName = bundle.Name, bundle.PortBundleType })
                        .ToList()
                        .Select(x => new TrunkInfo
                        {
                            TrunkId = x.PortID,
                            Name = x.Name,
                            TrunkGroupId = x.PortBundleID,
                            TrunkGroupName = x.BundleName,
                            TrunkType = (PortBundleType)x.PortBundleType,
                            Enabled = x.Enabled,
                            ChannelCount = x.MaxCalls
                        })
                        .ToList();
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// The provider profiles for trunks of the given type, or all of them.
        /// </summary>
        public List<ProviderProfileInfo> GetProviderProfileInfos(PortBundleType? portBundleType)
        {
            try
            {
                using (IpPbxContext context = CreateContext())
                {
                    return context.ProviderProfiles.Where(x => !portBundleType.HasValue || x.PortBundleType == portBundleType.Value)
                        .OrderBy(x => x.ProviderName)
                        .Select(x => new ProviderProfileInfo
                        {
                            ProviderProfileId = x.ProviderProfileId,
                            ProviderId = x.ProviderId,
                            ProviderName = x.ProviderName,
                            PortBundleType = x.PortBundleType
                        })
                        .ToList();
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// The voice channels of every trunk with its trunk group's type.
        /// </summary>
        public List<TrunkChannelInfo> GetTrunkChannelInfos()
        {
            try
            {
                using (IpPbxContext context = CreateContext())
                {
                    return (from port in context.Ports
                            join bundle in context.PortBundles on port.PortBundleID equals bundle.PortBundleID
                            select new { port.PortID, port.Enabled, port.MaxCalls, bundle.PortBundleType })
                        .ToList()
                        .Select(x => new TrunkChannelInfo { TrunkId = x.PortID, Enabled = x.Enabled, ChannelCount = x.MaxCalls, TrunkType = (PortBundleType)x.PortBundleType })
                        .ToList();
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// The voice channels the licence counts: those of the enabled trunks, without the managed
        /// trunk types AudioCodes and VelvodexAccessLink.
        /// </summary>
        public int GetAllLicenseRelevantTrunkChannels()
        {
            return GetTrunkChannelInfos()
                .Where(x => x.Enabled && x.TrunkType != PortBundleType.AudioCodes && x.TrunkType != PortBundleType.VelvodexAccessLink)
                .Sum(x => x.ChannelCount);
        }

        public List<BotLinkInfo> GetBotLinkInfos()
        {
            try
            {
                using (IpPbxContext context = CreateContext())
                {
                    return context.Set<BotLinkInfo>().AsNoTracking().OrderBy(x => x.Name).ToList();
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// The bot link of the routing entry, or null.
        /// </summary>
        public BotLinkInfo GetBotLinkInfoById(int routingEntryId)
        {
            try
            {
                using (IpPbxContext context = CreateContext())
                {
                    return context.Set<BotLinkInfo>().AsNoTracking().FirstOrDefault(x => x.RoutingEntryId == routingEntryId);
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Deletes the public numbers with these numbers and returns the deleted ones.
        /// </summary>
        public List<PublicNumber> DeletePublicNumbers(ICollection<string> publicNumbers)
        {
            try
            {
                using (IpPbxContext context = CreateContext())
                {
                    var deleted = context.PublicNumbers.Where(x => publicNumbers.Contains(x.Number)).ToList();
                    context.PublicNumbers.RemoveRange(deleted);
                    context.SaveChanges();
                    return deleted;
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }
    }
}

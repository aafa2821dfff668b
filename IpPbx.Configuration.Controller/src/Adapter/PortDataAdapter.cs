/*
 * Reads and updates port configuration: ports together with their bundle, their named parameters
 * and their sync-port rows. Every public method opens its own context through CreateContext, does
 * its work, calls SaveChanges at most once, and passes any exception through HandleException
 * before rethrowing it. Read methods turn off change tracking and proxy creation and eager-load
 * the bundle and parameters, so the returned ports stay usable after the context is disposed.
 * Write methods load tracked entities, change them in memory and commit everything in one
 * SaveChanges call. ReduceVoiceChannelUsage reports each port it touched as a PortChange.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity.SqlServer;
using System.Linq;
using System.Net;
using IpPbx.Configuration.Controller.Common;
using IpPbx.Configuration.Controller.Model;
using IpPbx.Configuration.Model.Info;
using SWConfigDataSharedLib.Exceptions;
using System.Data.Entity;

namespace IpPbx.Configuration.Controller.Adapter
{
    public class PortDataAdapter : Common.Controller
    {
        #region constructors
        public PortDataAdapter() { }
        public PortDataAdapter(string connectionString)
            : base(connectionString)
        {
            ConnectionString = connectionString;
        }
        #endregion

        #region constants
        /// <summary>
        /// The ordinal of each member is cast to int and stored in PortParameter.ValueType, so
        /// T_STR is stored as 0 and T_BINARY as 5. Reordering or inserting members would change how
        /// rows that are already stored are read.
        /// </summary>
        enum PortParameterTypes
        {
            T_STR,
            T_INT,
            T_TEXT,
            T_GUID,
            T_DECIMAL,
            T_BINARY,
            T_BOOL,
        };
        #endregion

        #region PortChange
        /// <summary>
        /// Describes one port touched by ReduceVoiceChannelUsage. Disabled is true when the port
        /// was switched off, and false when only its MaxCalls was lowered. OldAmount holds MaxCalls
        /// as it was before the change.
        /// </summary>
        public class PortChange
        {
            #region public properties
            public Port Port { get; set; }

            public bool Disabled { get; set; }

            public int OldAmount { get; set; }
            #endregion

            #region ctor
            public PortChange()
            { }
            #endregion
        }
        #endregion

        #region public method
        /// <summary>
        /// Return list of lines configuration data 
        /// </summary>
        /// <returns></returns>
        public List<Port> GetPortList(PortBundleType portBundleType)
        {
            try
            {
                using (var ctx = CreateContext())
                {
                    // With no proxies, navigation properties cannot lazy-load after the context is
                    // disposed. The Include calls therefore load PortBundle and PortParameters up
                    // front, while tracking is off because these results are only read.
                    ctx.Configuration.AutoDetectChangesEnabled = false;
                    ctx.Configuration.ProxyCreationEnabled = false;

                    // get the ports list for current type of bundle only!
                    return ctx.Ports.Where(x => x.PortBundle.PortBundleType == (int)portBundleType).Include(x => x.PortBundle).Include(x => x.PortParameters).ToList();
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Returns port config details for specified port ID
        /// </summary>
        /// <param name="portId"></param>
        /// <returns></returns>
        public Port GetPort(int portId)
        {
            try
            {
                using (var ctx = CreateContext())
                {
                    ctx.Configuration.AutoDetectChangesEnabled = false;
                    ctx.Configuration.ProxyCreationEnabled = false;

                    // Returns null when no port has this id; callers must check for that.
                    return ctx.Ports.Where(x => x.PortID == portId).Include(x => x.PortBundle).Include(x => x.PortParameters).FirstOrDefault();
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Sets enabled status of the MS Teams port
        /// </summary>
        /// <param name="enable"></param>
        /// <returns></returns>
        public Port EnableMsTeamsPort(bool enable, Action<ChangeInfo> onChange)
        {
            try
            {
                using (var ctx = CreateContext())
                {
                    // Takes the first port whose bundle is of the MsTeams type and loads the
                    // bundle, whose name is needed for the change record. When there is no such
                    // port, null is returned without any save.
                    Port port = ctx.Ports.Include(x => x.PortBundle).FirstOrDefault(x => x.PortBundle.PortBundleType == (int)PortBundleType.MsTeams);
                    if (port == null) return null;
                    // An unchanged state returns early, so onChange is not called and nothing is
                    // written.
                    if (port.Enabled == enable)
                        return port;

                    // The callback runs before the flag is set and before SaveChanges. OldValue is
                    // therefore the stored state, and the callback has already run even if the
                    // save later throws.
                    onChange?.Invoke(new ChangeInfo 
                    {
                        ItemId = port.PortID,
                        ItemName = port.Name,
                        ItemAttributeName = "Enabled",
                        OldValue = port.Enabled.ToString(),
                        NewValue = enable.ToString(),
                        ParentName = port.PortBundle.Name,
                        Type = KindOfChange.TeamsIntegrationEnabled
                    });
                    port.Enabled = enable;
                    ctx.SaveChanges();
                    return port;
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Sets user name and password for specified port id. 
        /// It may change values or just add new parameter.
        /// </summary>
        /// <param name="portId"></param>
        /// <param name="sipUserId"></param>
        /// <param name="sipAuthName"></param>
        /// <param name="sipPassword"></param>
        public Port SetPortCredentials(int portId, string sipUserId, string sipAuthName, byte[] sipPassword)
        {
            try
            {
                using (var ctx = CreateContext())
                {
                    Port port = ctx.Ports.Where(x => x.PortID == portId).Include(x => x.PortBundle).Include(x => x.PortParameters).FirstOrDefault();
                    // The UserDbException is thrown inside the try block, so it also passes
                    // through HandleException.
                    if (port == null)
                    {
                        throw new UserDbException(UserDbException.Err.INVALID_VALUE,
                            string.Format("Port with id {0} not found", portId));
                    }
                    // Each of the three parameters follows the same upsert pattern. A missing
                    // parameter is added with its type code, and otherwise the first parameter
                    // with that name is overwritten. The user id and the auth name are stored as
                    // T_STR strings in ValueString, and the password as T_BINARY bytes in
                    // ValueBinary.
                    if (port.PortParameters.All(x => x.Name != "SIPUserID"))
                    {
                        ctx.PortParameters.Add(new PortParameter
                        {
                            Name = "SIPUserID",
                            Port = port,
                            ValueString = sipUserId,
                            ValueType = (int)PortParameterTypes.T_STR,
                        });
                    }
                    else
                    {
                        PortParameter p = port.PortParameters.First(x => x.Name == "SIPUserID");
                        p.ValueString = sipUserId;
                    }
                    if (port.PortParameters.All(x => x.Name != "SIPUserName"))
                    {
                        ctx.PortParameters.Add(new PortParameter
                        {
                            Name = "SIPUserName",
                            Port = port,
                            ValueString = sipAuthName,
                            ValueType = (int)PortParameterTypes.T_STR,
                        });
                    }
                    else
                    {
                        PortParameter p = port.PortParameters.First(x => x.Name == "SIPUserName");
                        p.ValueString = sipAuthName;
                    }
                    if (port.PortParameters.All(x => x.Name != "SIPPassword"))
                    {
                        ctx.PortParameters.Add(new PortParameter
                        {
                            Name = "SIPPassword",
                            Port = port,
                            ValueBinary = sipPassword,
                            ValueType = (int)PortParameterTypes.T_BINARY,
                        });
                    }
                    else
                    {
                        PortParameter p = port.PortParameters.First(x => x.Name == "SIPPassword");
                        p.ValueBinary = sipPassword;
                    }
                    // One SaveChanges commits all three inserts or updates together.
                    ctx.SaveChanges();
                    return port;
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Cuts voice channel usage by 'amount', starting with the enabled ports that have the most channels.
        /// Ports are disabled or their channel count is reduced; returns the list of changed ports.
        /// </summary>
        /// <param name="amount"></param>
        public List<PortChange> ReduceVoiceChannelUsage(int amount)
        {
            try
            {
                List<PortChange> disables = new List<PortChange>();
                using (var ctx = CreateContext())
                {
                    // Enabled ports are walked from the most MaxCalls down, with ties broken by
                    // lower PortID so the order is fixed. Each port either absorbs the remaining
                    // amount and ends the loop, or is disabled and its MaxCalls is subtracted from
                    // amount. Example: amount 10 with ports of 6, 6 and 3 disables the first port,
                    // leaving 4, then lowers the second from 6 to 2 and stops. If amount is larger
                    // than the total, every enabled port is disabled.
                    var ports = ctx.Ports.Where(x => x.Enabled == true).OrderByDescending(x => x.MaxCalls).ThenBy(x => x.PortID).Include(x => x.PortBundle);
                    foreach (var port in ports)
                    {
                        if (port.MaxCalls == amount)
                        {
                            port.Enabled = false;
                            // OldAmount is recorded before any change to MaxCalls, so it always
                            // holds the value from before the change.
                            disables.Add(new PortChange { Disabled = true, Port = port, OldAmount = port.MaxCalls});
                            break;
                        }
                        else if (port.MaxCalls > amount)
                        {
                            // The entry is added before the subtraction on the next line, so
                            // OldAmount keeps the old count while Port.MaxCalls shows the new one.
                            // With amount 0, the first port still gets an entry here with MaxCalls
                            // unchanged.
                            disables.Add(new PortChange { Disabled = false, Port = port, OldAmount = port.MaxCalls });
                            port.MaxCalls -= amount;
                            break;
                        }
                        else
                        {
                            port.Enabled = false;
                            disables.Add(new PortChange { Disabled = true, Port = port, OldAmount = port.MaxCalls });
                            amount -= port.MaxCalls;
                        }
                    }
                    // All disables and reductions are committed in a single SaveChanges.
                    ctx.SaveChanges();
                    return disables;
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        public int GetNumberOfEnabledTrunks()
        {
            try
            {
                using (var ctx = CreateContext())
                {
                    // Counts enabled ports across every bundle type, not only one type.
                    var ports = ctx.Ports.Count(x => x.Enabled == true);
                    return ports;
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        public ICollection<int> GetAllPortIds()
        {
            try
            {
                using (var ctx = CreateContext())
                {
                    // Raw SQL reads the ids straight from dbo.Port and does not go through the
                    // Ports entity set.
                    return ctx.Database.SqlQuery<int>("Select PortID from dbo.Port").ToList();
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        public bool UpdateSyncPortCallbackAddress(int portId, IPAddress callbackAddress)
        {
            try
            {
                // A null address becomes a null string, which is then written to the sync rows as
                // the callback address.
                var address = callbackAddress?.ToString();
                using (var ctx = CreateContext())
                {
                    var syncPorts = ctx.SyncPorts.Where(x => x.PortID == portId && x.CallbackIpAddress != address).ToList();
                    // Returns true only when at least one sync row for this port had a different
                    // address and was updated. It returns false when every row already matches or
                    // the port has no sync rows.
                    if (syncPorts.Any())
                    {
                        syncPorts.ForEach(x => x.CallbackIpAddress = address);
                        ctx.SaveChanges();
                        return true;
                    }
                    return false;
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }
        #endregion
    }
}

/*
 * Serves editable phonebook records over WCF and adds helper calls for the caller's identity,
 * roles, supported client versions and request timeout. Most operations log the call through
 * SDiagnostics, check the caller's role against accessRoles or writeRoles, do their work through a
 * new DMEditablePhoneBook, and turn any exception into a FaultException<TException>. The service
 * runs as one instance with ConcurrencyMode.Multiple, so its fields and the static trace object
 * are shared by concurrent calls. Writes end with PhonebookManager.SetDirty and
 * UserNotifyQueue.NotifyPhonebookReload. updateEnum needs getFirstEntry and CheckEnumDataSet to
 * find the single DataSet that the entries are bound to.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.ServiceModel;
using IpPbxCDSSharedServiceLib.Services.WCFUtils;
using SWConfigDataLib.Datamanager;
using SWConfigDataLib.Factories;
using SWConfigDataSharedLib.Exceptions;
using SWConfigDataSharedLib.Tracing;
using RenviLix.ChangeManagement;
using RenviLix.Security;
using RenviLix.Server.PhonebookManager;
using RenviLix.Transport;
using RenviLix.Transport.EditablePhonebook;
using RenviLix.WebServices.Interfaces;
using RenviLix.WebServices.WCFUtils;

namespace RenviLix.WebServices
{
    /// <summary>
    /// summary explanation: Service contract for
    /// editable phonebooks.
    /// </summary>
    [ServiceBehaviorAttribute(IncludeExceptionDetailInFaults=true,
        ConcurrencyMode=ConcurrencyMode.Multiple,
        InstanceContextMode=InstanceContextMode.Single, MaxItemsInObjectGraph=int.MaxValue)]
    public class CEditablePhonebookEnumImpl : IEditablePhonebookEnum
    {
        #region members

        /// <summary>
        /// Roles checked by the read operations (getEnum, getEnumAll, getOrderByList, reloadEnum,
        /// findEditablePhoneBookEntry) and by updateEntry when it only refreshes. The service has a
        /// single instance, so changing this public array affects every caller.
        /// </summary>
        public BuildInRoles[] accessRoles = new BuildInRoles[]
            {
                BuildInRoles.RoleAny,
                BuildInRoles.RoleVelvodexWareConfigDataWSUser
            };
        
        /// <summary>
        /// Roles checked by every operation that writes: updateEnum, addEditablePhoneBookEntry,
        /// deleteEditablePhoneBookEntry, and updateEntry when validateAndSave is true.
        /// </summary>
        public BuildInRoles[] writeRoles = new BuildInRoles[]
            {
                BuildInRoles.RoleVelvodexWareConfigDataWSUser
            };
        
        #endregion

        /// <summary>
        /// One static trace object shared by all calls; updateEntry and reloadEnum also set its
        /// Function property.
        /// </summary>
        private static STraceInfo ClassTrace = new STraceInfo(TraceModules.ModuleWS, typeof( CEditablePhonebookEnumImpl ));

        #region IPing-Members

        /// <summary>
        /// Does nothing and checks no role, so a normal return only shows that the call reached the
        /// service.
        /// </summary>
        public void Ping()
        {
        }
        #endregion

        /// <summary>
        /// returns the client version supported by the server
        /// </summary>
        /// <returns>list of supported client versions</returns>
        public String[] GetSupportedClientVersions()
        {
            SDiagnostics.OnCallReceived(ClassTrace, "GetSupportedClientVersions");
            ClassTrace.TraceInfo( "GetSupportedClientVersions", "()" );
            try
            {
                // Uses the AdminClient list, the same one CheckVersion tests against.
                return WSConfig.GetSupportedClientVersionsStrings(WSConfig.ClientType.AdminClient);
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("GetSupportedClientVersions", "Failed with {0}", e.Message);
				// The exception is converted with SSoapException.CreateTException so the client
				// receives a typed fault instead of an untyped WCF error.
				throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        public Int32 GetCurrentUserID()
        {
            SDiagnostics.OnCallReceived(ClassTrace, "GetCurrentUserID");
            ClassTrace.TraceInfo("GetCurrentUserID", "()");
            try
            {
                // Checks RoleVelvodexWareConfigDataUser, a role that is in neither accessRoles nor
                // writeRoles.
                SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.RoleVelvodexWareConfigDataUser);
                return SWSSecurityManager.GetCurrentIpPbxUserID();
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("GetCurrentUserID", "Failed with {0}", e.Message);
                // Unlike most methods here, this one also traces the full exception in addition to
                // its message.
                ClassTrace.TraceException(e, true);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        public Int32 GetCurrentUserName(out String UserName)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "GetCurrentUserName");
            ClassTrace.TraceInfo("GetCurrentUserName", "()");
            try
            {
                SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.RoleVelvodexWareConfigDataUser);
                // The id is read before the name; if either call throws, the catch turns it into a
                // fault and no value reaches the caller.
                int id = SWSSecurityManager.GetCurrentIpPbxUserID();
                UserName = SWSSecurityManager.GetCurrentIpPbxUserName();
                return id;
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("GetCurrentUserName", "Failed with {0}", e.Message);
                ClassTrace.TraceException(e, true);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        /// <summary>
        /// checks server version against client version
        /// </summary>
        public void CheckVersion()
        {
            SDiagnostics.OnCallReceived(ClassTrace, "CheckVersion");
            ClassTrace.TraceInfo("CheckVersion", "()");
            try
            {
                // Only the keys of this dictionary are used; the Version values are never
                // compared.
                IDictionary<String, Version> supportedClients
                    = WSConfig.GetSupportedClientVersions(WSConfig.ClientType.AdminClient);

                // The client's version string must appear exactly as a key. If the supported keys
                // are "1" and "2" and the client sends "3", the exception below is thrown.
                if (supportedClients.ContainsKey(SServerContext.Current.ClientVersion) == false)
                {
                    // The exception lists the supported versions and the client's version. The
                    // catch below converts it into a fault, so the client gets an error, not a
                    // false result.
                    throw new SConfigDataException(SMessageResources.ExSupportedClientVersion,
                                                   WSConfig
                                                       .GetSupportedClientVersionsString(
                                                           WSConfig.ClientType.AdminClient),
                                                   SServerContext.
                                                       Current.ClientVersion);
                }
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("CheckVersion", "Failed with {0}", e.Message);
			    throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        /// <summary>
        /// Returns True, iff the user has the given role. 
        /// </summary>
        /// <param name="role">the role to check</param>
        /// <returns></returns>
        public Boolean HasRole(BuildInRoles role)
        {
            // Access denial does not become a fault here. SSecurityAccessException gives false,
            // and any other exception still becomes a fault, so false means only that the role
            // check refused the caller.
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "HasRole");
                SWSSecurityManager.AssertCallingPrincipalRole(role);
                return (true);
            }
            catch (SSecurityAccessException)
            {
                return (false);
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("HasRole", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        /// <summary>
        /// Returns the IpPbx user names possible for the calling principal
        /// </summary>
        /// <returns></returns>
        public String[] GetPossibleIpPbxUserNames()
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetPossibleIpPbxUserNames");
                // No role is checked; the result depends only on the calling principal.
                return (SWSSecurityManager.GetCurrentPossibleIpPbxUserNames());
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("GetPossibleIpPbxUserNames", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        /// <summary>
        /// Get the TimeOut set at the Server
        /// </summary>
        /// <returns></returns>
        public TimeSpan GetServerRequestTimeOut()
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetServerRequestTimeOut");
                // Passes the class trace so that SCommon logs under this service's module.
                return SCommon.GetServerRequestTimeOut(ClassTrace);
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("GetServerRequestTimeOut", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        public void Clear(Guid RowId)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "Clear");
                // Removes whatever DataSet DataRowStore keeps under this Guid. No role is checked,
                // and an unknown id is handled however RemoveDataSet handles it.
                DataRowStore.Instance.RemoveDataSet(RowId);
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("Clear", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        /// <summary>
        /// getEnum
        /// </summary>
        /// <returns></returns>
        public TEditablePhonebookEnum getEnum(int EntryID)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "getEnum");
                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);

                DMEditablePhoneBook dm = new DMEditablePhoneBook();

                DataSetEditablePhoneBook ds = new DataSetEditablePhoneBook();
                // Loads the single entry into a new DataSet with the flag set to true; reloadEnum
                // calls the same overload with false.
                dm.fillDataSet(ref ds, EntryID, true);
                return (new TEditablePhonebookEnum(ds));
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("getEnum", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        /// <summary>
        ///     getEnumAll
        /// </summary>
        /// <returns></returns>
        public TEditablePhonebookEnum getEnumAll()
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "getEnumAll");
                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);

                DMEditablePhoneBook dm = new DMEditablePhoneBook();

                DataSetEditablePhoneBook ds = new DataSetEditablePhoneBook();
                // Uses the overload without an entry id, and wraps the filled DataSet in one
                // transport enum.
                dm.fillDataSet(ref ds);
                return (new TEditablePhonebookEnum(ds));
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("getEnumAll", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        /// <summary>
        /// Loads the list with Orderby-Methods possible for this class
        /// </summary>
        /// <returns></returns>
        public TOrderBy[] getOrderByList()
        {
            try
            {
                // This method does not call SDiagnostics.OnCallReceived. The order-by list is
                // built from the EditablePhonebook table of a newly created DataSet that nothing
                // has filled.
                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);
                return TOrderBy.CreateTransportOrderByList(
                    OrderByFactory.generateCompleteOrderByList(new DataSetEditablePhoneBook().EditablePhonebook));
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("getEnumAll", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        /// <summary>
        /// updateEntry
        /// </summary>
        /// <param name="entry"></param>
        /// <param name="validateAndSave"></param>
        /// <returns></returns>
        public void updateEntry
            (
                ref TEditablePhonebookEnum.TEditablePhonebookEntry entry,
                Boolean                                            validateAndSave
            )
        {
            // Sets the function name on the shared trace object. The single-argument TraceVerbose
            // call at the end of this method passes no function name.
            ClassTrace.Function = "updateEntry";
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "updateEntry");
                ClassTrace.TraceInfo( "updateEntry", "()" );

                // Saving needs a write role; refreshing the entry from the database needs only a
                // read role.
                if (validateAndSave)
                {
                    SWSSecurityManager.AssertCallingPrincipalRole(writeRoles);
                }
                else
                {
                    SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);
                }

                DMEditablePhoneBook dm = new DMEditablePhoneBook();

                if (validateAndSave)
                {
                    // The entry must already be bound to a row and DataSet, and the whole bound
                    // DataSet is passed to updateDataSet.
                    DataSetEditablePhoneBook.EditablePhonebookRow row = entry.GetBoundDataRow();
                    DataSetEditablePhoneBook                      ds  = entry.GetBoundDataSet();

                    // If the row was deleted, there is no row left to read the entry from, so the
                    // caller's ref entry is replaced with a new empty entry. Otherwise the entry
                    // is refreshed from the row after the update.
                    if (row.RowState == DataRowState.Deleted)
                    {
                        dm.updateDataSet(ds);
                        entry = new TEditablePhonebookEnum.TEditablePhonebookEntry();
                    }
                    else
                    {
                        dm.updateDataSet(ds);
                        entry.Init(row);
                    }

                    // Only the save branch marks the phonebook dirty and notifies users; a refresh
                    // changes nothing on the server.
                    PhonebookManager.SetDirty();
                    UserNotifyQueue.NotifyPhonebookReload();
                }
                else
                {
                    try
                    {
                        entry.GetBoundDataSet();
                    }
                    catch
                    {
                    }
                    // Refresh branch: reads the entry again by its m_EntryID and overwrites the
                    // caller's copy through the ref parameter.
                    entry.Init(dm.selectSingleEntry(entry.m_EntryID));
                }
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("updateEntry", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
            // Reached only on success, because the catch always throws.
            ClassTrace.TraceVerbose("Done");
        }

        /// <summary>
        /// updateEnum
        /// </summary>
        /// <param name="tEnum"></param>
        /// <returns></returns>
        public void updateEnum(ref TEditablePhonebookEnum tEnum)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "updateEnum");
                ClassTrace.TraceInfo( "updateEnum", "()" );

                SWSSecurityManager.AssertCallingPrincipalRole(writeRoles);

                DMEditablePhoneBook dm = new DMEditablePhoneBook();

                // The enum reaches the database only if it has at least one live or deleted entry;
                // an empty enum is left as it was. The dirty flag and the reload notice below are
                // still sent in both cases.
                if (getFirstEntry(tEnum) != null)
                {
                    // Gets the one DataSet shared by the bound entries, or a new one if none are
                    // bound. UpdateDataSet applies the enum's changes to it, and the saved DataSet
                    // then replaces the caller's enum.
                    DataSetEditablePhoneBook ds = CheckEnumDataSet(tEnum, true);
                    tEnum.UpdateDataSet(ref ds);
                    dm.updateDataSet(ds);
                    tEnum = new TEditablePhonebookEnum(ds);
                }

                PhonebookManager.SetDirty();
                UserNotifyQueue.NotifyPhonebookReload();
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("updateEnum", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        /// <summary>
        /// reloadEnum
        /// </summary>
        /// <param name="tEnum"></param>
        /// <returns></returns>
        public void reloadEnum(ref TEditablePhonebookEnum tEnum)
        {
            ClassTrace.Function = "reloadEnum";
            ClassTrace.TraceInfo("invoked");
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "reloadEnum");
                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);

                DMEditablePhoneBook dm = new DMEditablePhoneBook();

                DataSetEditablePhoneBook ds = new DataSetEditablePhoneBook();
                // Builds one DataSet by filling it entry by entry with the flag set to false. Only
                // EditablePhonebookEntries is read, so deleted entries drop out, and an empty enum
                // comes back empty.
                foreach (TEditablePhonebookEnum.TEditablePhonebookEntry entry in tEnum.EditablePhonebookEntries)
                    dm.fillDataSet(ref ds, entry.m_EntryID, false);

                tEnum          = new TEditablePhonebookEnum(ds);
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("reloadEnum", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        /// <summary>
        /// addEditablePhoneBookEntry
        /// </summary>
        /// <param name="entry"></param>
        /// <returns></returns>
        public void addEditablePhoneBookEntry
            (
                ref TEditablePhonebookEnum.TEditablePhonebookEntry entry
            )
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "addEditablePhoneBookEntry");
                // This logs the name before the role check; a null entry throws inside the try and
                // becomes a fault.
                ClassTrace.TraceInfo( "addEditablePhoneBookEntry", "({0})", entry.m_Name );
                SWSSecurityManager.AssertCallingPrincipalRole(writeRoles);

                DMEditablePhoneBook             dm  = new DMEditablePhoneBook();

                // Inserts a row built from the unbound entry and writes the new EntryID back into
                // the caller's entry through ref.
                entry.m_EntryID = dm.insertSingleEntry(entry.GetUnboundDataRow()).EntryID;

                PhonebookManager.SetDirty();
                UserNotifyQueue.NotifyPhonebookReload();
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("addEditablePhoneBookEntry", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        /// <summary>
        /// findEditablePhoneBookEntry
        /// </summary>
        /// <param name="rszNumber"></param>
        /// <param name="rszSearchNumber"></param>
        /// <param name="rszDesc"></param>
        /// <param name="rEntryId"></param>
        /// <param name="rszName"></param>
        /// <returns></returns>
        public void findEditablePhoneBookEntry
            (
                ref String rszNumber,
                ref String rszSearchNumber,
                ref String rszDesc,
                ref Int32  rEntryId,
                String     rszName
            )
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "findEditablePhoneBookEntry");
                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);

                DMEditablePhoneBook dm = new DMEditablePhoneBook();

                // Looks up by name. rszName is passed by value, so assigning it changes only the
                // local parameter; the caller gets back the number, search number, description and
                // id.
                DataSetEditablePhoneBook.EditablePhonebookRow EditablePhonebookRow = dm.selectSingleEntry(rszName);
                rszName = EditablePhonebookRow.Name;
                rszNumber = EditablePhonebookRow.Number;
                rszSearchNumber = EditablePhonebookRow.SearchNumber;
                rszDesc = EditablePhonebookRow.Description;
                rEntryId = EditablePhonebookRow.EntryID;
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("findEditablePhoneBookEntry", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        /// <summary>
        /// deleteEditablePhoneBookEntry
        /// </summary>
        /// <param name="EntryId"></param>
        /// <returns></returns>
        public void deleteEditablePhoneBookEntry
            (
                int EntryId
            )
        {
            // This trace runs outside the try, before the role check.
            ClassTrace.TraceInfo( "deleteEditablePhoneBookEntry", "({0})", EntryId );
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "deleteEditablePhoneBookEntry");
                DMEditablePhoneBook dm = new DMEditablePhoneBook();

                SWSSecurityManager.AssertCallingPrincipalRole(writeRoles);

                DataSetEditablePhoneBook ds = new DataSetEditablePhoneBook();
                // Loads the row into a new DataSet, marks it deleted, and then writes that
                // deletion through updateDataSet.
                dm.selectSingleEntry(ref ds, EntryId, true).Delete();
                dm.updateDataSet(ds);

                PhonebookManager.SetDirty();
                UserNotifyQueue.NotifyPhonebookReload();
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("deleteEditablePhoneBookEntry", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        /// <summary>
        /// Deleted entries are checked first. The method returns null only when both arrays are
        /// empty, and updateEnum uses it only as a test for that.
        /// </summary>
        private TEditablePhonebookEnum.TEditablePhonebookEntry getFirstEntry( TEditablePhonebookEnum tEnum )
        {
            if ( tEnum.EditablePhonebookDeletedEntries.Length != 0 )
                return ( tEnum.EditablePhonebookDeletedEntries[0] );
            else if ( tEnum.EditablePhonebookEntries.Length != 0 )
                return ( tEnum.EditablePhonebookEntries[0] );
            return ( null );
        }

        /// <summary>
        /// Scans live entries and then deleted entries for their bound DataSet. If none is bound,
        /// it returns a new DataSet when autoCreate is true and null otherwise.
        /// </summary>
        private DataSetEditablePhoneBook CheckEnumDataSet( TEditablePhonebookEnum tEnum, Boolean autoCreate )
        {
            // collect all DataSets inside entries:
            DataSetEditablePhoneBook ds = null;
	        CheckEnumDataSet( ref ds, tEnum.EditablePhonebookEntries );
            CheckEnumDataSet( ref ds, tEnum.EditablePhonebookDeletedEntries );
            if ( ds == null && autoCreate )
                ds = new DataSetEditablePhoneBook();
            return ( ds );
        }

        private void CheckEnumDataSet( ref DataSetEditablePhoneBook ds, TEditablePhonebookEnum.TEditablePhonebookEntry[] entries )
        {
            foreach ( TEditablePhonebookEnum.TEditablePhonebookEntry entry in entries )
            {
                // An entry whose m_DataRowId is Guid.Empty is not bound to any DataSet and is
                // skipped.
                if ( entry.m_DataRowId.Equals( Guid.Empty ) != true )
                {
                    if ( ds == null )
                    {
                        // get reference to enums DataSet:
                        ds = entry.GetBoundDataSet();                    }
                    else
                    {
                        // check if this DataSet is the same:
                        if ( (Object)ds != (Object)entry.GetBoundDataSet() )
                        {
                            // The Object casts make this a reference comparison, so all bound
                            // entries must share the same DataSet instance. For example, entries A
                            // and B bound to ds1 plus unbound C give ds1; B bound to a second
                            // DataSet throws.
                            throw ( new SSystemCodeException( "Enum contains entries in more than one dataset. UpdateEnum is impossible." ) );
                        }
                    }
                }
            }
        }
    }
}

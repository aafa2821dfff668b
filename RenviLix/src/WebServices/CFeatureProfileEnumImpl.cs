/*
 * Exposes feature-profile data and licence assignment to clients as a WCF service that runs as a
 * single instance and accepts concurrent calls. Each operation follows the same path: it records
 * the call with SDiagnostics.OnCallReceived, asserts a caller role, hands the work to
 * DMFeatureProfiles, a data adapter, the security manager or the cloud licence broker, and turns
 * any exception into a FaultException<TException> after tracing it. Read operations accept
 * accessRoles and write operations need writeRoles, and writes are refused when the server type is
 * InterCluster or IntraCluster. The update paths work on the DataSetFeatureProfile bound to
 * transport entries. They build a change detector, save through DMFeatureProfiles, rebuild the
 * transport object from the saved data, notify ChangeManager and then detect changes, and they
 * roll back pending dataset changes if any step throws. The static trace object and the two role
 * arrays are the only state shared between calls.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Shared = SWConfigDataSharedLib;
using Lib = SWConfigDataLib;
using Server = RenviLix.Server;
using Transport = RenviLix.Transport;
using WCFUtils = RenviLix.WebServices.WCFUtils;
using Security = RenviLix.Security;
using SharedLib = SWConfigDataSharedLib;
using WSLib = RenviLix;
using System.Diagnostics;
using SWConfigDataSharedLib.Exceptions;
using System.ServiceModel;
using RenviLix.Server;
using System.Net.Http;
using System.Security.Principal;
using RenviLix.WebServices.Interfaces;
using RenviLix.Transport;
using SWConfigDataLib.Datamanager;
using RenviLix.Security;
using RenviLix.ChangeManagement.Detection;
using RenviLix.ChangeManagement;
using SWConfigDataSharedLib.Config;
using IpPbx.Web.Model;

namespace RenviLix.WebServices
{
    /// <summary>
    /// IpPbx Feature Available for a phone (extended services)
    /// FeatureProfileドメイン機能の関連サービス実装
    /// </summary>
    [ServiceBehavior(
        IncludeExceptionDetailInFaults = true,
        ConcurrencyMode = ConcurrencyMode.Multiple,
        InstanceContextMode = InstanceContextMode.Single,
        MaxItemsInObjectGraph = int.MaxValue
    )]
    public class CFeatureProfileEnumImpl : WebServices.Interfaces.IFeatureProfileEnum
    {
        /// <summary>
        /// Static trace object shared by every call on the single service instance. Methods write
        /// their info, verbose and error lines through it and pass it to
        /// SDiagnostics.OnCallReceived and SCommon.GetServerRequestTimeOut.
        /// </summary>
        private static SWConfigDataSharedLib.Tracing.STraceInfo ClassTrace =
            new SWConfigDataSharedLib.Tracing.STraceInfo(SWConfigDataSharedLib.Tracing.TraceModules.TRACEMOD_LIBWEBSERVICES,
                typeof(CFeatureProfileEnumImpl));

        /// <summary>
        /// Role set given to AssertCallingPrincipalRole by the read operations: getOrderByList,
        /// reloadEnum, getEnumByID, getEnum, the count and licence queries, and the non-saving
        /// branch of updateEntry.
        /// </summary>
        private static BuildInRoles[] accessRoles = { BuildInRoles.IPPBX_READERS, BuildInRoles.IPPBX_ADMINISTRATORS };
        /// <summary>
        /// Role set for operations that change data: the saving branch of updateEntry, updateEnum
        /// and AssignUsersToFeatureProfile. Its only role also appears in accessRoles, so a caller
        /// allowed to write is also allowed to read.
        /// </summary>
        private static BuildInRoles[] writeRoles = { BuildInRoles.IPPBX_ADMINISTRATORS };

        /// <summary>
        /// Ping Service
        /// </summary>
        public void Ping()
        {
        }

        /// <summary>
        /// Returns available client versions
        /// </summary>
        public String[] GetSupportedClientVersions()
        {
            // No role is asserted here, so any caller that reaches the service receives the
            // version list.
            WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, "GetSupportedClientVersions");

            ClassTrace.TraceInfo("GetSupportedClientVersions", "()");
            try
            {
                // Returns the ServerClient list as strings; CheckVersion instead tests membership
                // in the keyed AdminClient collection.
                return WSConfig.GetSupportedClientVersionsStrings(WSConfig.ClientType.ServerClient);
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("GetSupportedClientVersions", "Failed with {0}", e.Message);
                // Every exception, including role failures, reaches the client as a typed
                // FaultException<TException> built by SSoapException.CreateTException; the other
                // operations repeat this wrapping.
                throw new FaultException<TException>(
                    SSoapException.CreateTException(e));
            }
        }

        /// <summary>
        /// Returns the IpPbx user id of the current user
        /// </summary>
        /// <returns>user id</returns>
        public Int32 GetCurrentUserID()
        {
            WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, "GetCurrentUserID");

            ClassTrace.TraceInfo("GetCurrentUserID", "()");
            try
            {
                // Only callers holding IPPBX_TENANT get past this assertion; for anyone else it
                // throws, and the catch converts that into a fault.
                SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.IPPBX_TENANT);
                return SWSSecurityManager.GetCurrentIpPbxUserID();
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("GetCurrentUserID", "Failed with {0}", e.Message);
                // TraceException logs the full exception in addition to the one-line message
                // traced above.
                ClassTrace.TraceException(e);
                throw new FaultException<TException>(
                    SSoapException.CreateTException(e));
            }
        }

        /// <summary>
        /// Returns the current user name of the current user
        /// </summary>
        /// <returns>user id</returns>
        public Int32 GetCurrentUserName(out string UserName)
        {
            WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, "GetCurrentUserName");

            ClassTrace.TraceInfo("GetCurrentUserName", "()");
            try
            {
                // The role is asserted before either value is read. The ID and the name both come
                // from the security manager for the same calling principal: the ID is returned and
                // the name goes out through UserName.
                SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.IPPBX_TENANT);
                Int32 retVal = SWSSecurityManager.GetCurrentIpPbxUserID();
                UserName = SWSSecurityManager.GetCurrentIpPbxUserName();
                return retVal;
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("GetCurrentUserName", "Failed with {0}", e.Message);
                ClassTrace.TraceException(e);
                throw new FaultException<TException>(
                    SSoapException.CreateTException(e));
            }
        }

        /// <summary>
        /// Compares the client version ( set by the client, {@link IpPbxCDSSharedServiceLib.Services.WCFUtils.SServerContext.Current.ClientVersion}) with {@link WSConfig.GetSupportedClientVersions()}.
        /// If the version is not in the list, a SConfigDataException exception is thrown.
        /// </summary>     
        public void CheckVersion()
        {
            WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, "CheckVersion");

            ClassTrace.TraceInfo("CheckVersion", "()");
            try
            {
                // The ClientVersion sent by the client is looked up among the keys of the
                // supported AdminClient versions. A miss throws SConfigDataException with a
                // supported-versions string and the received version as message arguments, and the
                // catch below wraps it as a fault like any other error.
                if (!WSConfig.GetSupportedClientVersions(WSConfig.ClientType.AdminClient).ContainsKey(IpPbxCDSSharedServiceLib.Services.WCFUtils.SServerContext.Current.ClientVersion))
                {
                    throw new SConfigDataException(
                        SMessageResources.APPMSG_WRONG_CLIENT_VERSION,
                        WSConfig.GetSupportedClientVersionsString(WSConfig.ClientType.PhoneClient),
                        IpPbxCDSSharedServiceLib.Services.WCFUtils.SServerContext.Current.ClientVersion
                        );
                }
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("CheckVersion", "Failed with {0}", e.Message);
                throw new FaultException<TException>(
                    SSoapException.CreateTException(e));
            }
        }

        /// <summary>
        /// Checks if the caller has a specific role
        /// </summary>
        /// <param name="role">check for this role of the calling user</param>
        /// <returns>true, if user has the role, false otherwise</returns>
        public Boolean HasRole(BuildInRoles role)
        {
            // Turns the role assertion into a boolean: true when it passes, false when it throws
            // SSecurityAccessException. Unlike most operations, the call is also recorded inside
            // the try, so a failure there is wrapped as a fault.
            try
            {
                WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, "HasRole");

                SWSSecurityManager.AssertCallingPrincipalRole(role);
                return true;
            }
            catch (SWConfigDataSharedLib.Exceptions.SSecurityAccessException)
            {
                // Only a security-access failure means the caller lacks the role; any other
                // exception goes to the next catch and becomes a fault instead of false.
                return false;
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("HasRole", "Failed with {0}", e.Message);
                throw new FaultException<TException>(
                    SSoapException.CreateTException(e));
            }
        }

        /// <summary>
        /// Returns all IpPbxUserNames that could use 
        /// </summary>
        public string[] GetPossibleIpPbxUserNames()
        {
            try
            {
                WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, "GetPossibleIpPbxUserNames");

                // No role is asserted; the result is whatever the security manager reports as
                // possible user names for the current caller.
                return SWSSecurityManager.GetCurrentPossibleIpPbxUserNames();
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("GetPossibleIpPbxUserNames", "Failed with {0}", e.Message);
                throw new FaultException<TException>(
                    SSoapException.CreateTException(e));
            }
        }

        /// <summary>
        /// Returns the timeout for requests
        /// </summary>
        public TimeSpan GetServerRequestTimeOut()
        {
            try
            {
                WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, "GetServerRequestTimeOut");

                // ClassTrace is passed along so that the helper's tracing is recorded under this
                // class's trace module.
                return WCFUtils.SCommon.GetServerRequestTimeOut(ClassTrace);
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("GetServerRequestTimeOut", "Failed with {0}", e.Message);
                throw new FaultException<TException>(
                    SSoapException.CreateTException(e));
            }
        }

        /// <summary>
        /// Removes the dataset registered under RowId from the process-wide DataRowStore singleton.
        /// No role is asserted before the removal.
        /// </summary>
        public void Clear(System.Guid RowId)
        {
            try
            {
                WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, "Clear");

                DataRowStore.Instance.RemoveDataSet(RowId);
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("GetPossibleIpPbxUserNames", "Failed with {0}", e.Message);
                throw new FaultException<TException>(
                    SSoapException.CreateTException(e));
            }
        }

        /// <summary>
        /// オーダリングリスト取得メソッド
        /// </summary>
        /// <returns>オーダリング情報を含んだ配列。nullは返されません</returns>
        /// <exception cref="Shared.Exceptions.SSystemException">システム障害が発生：処理は失敗したものの、再度試行したら失敗しないことがあります。</exception>
        /// <exception cref="Shared.Exceptions.SDatabaseAccessException">データベース障害が発生：処理は失敗したものの、再度試行したら失敗しないことがあります。</exception>
        /// <exception cref="Shared.Exceptions.SSecurityAccessException">アクセス権がない操作を行った：再試行しても失敗する。処理を実行するのに必要な権限が足りない。</exception>
        /// <exception cref="Shared.Exceptions.SSystemCodeException">コードエラー：再試行しても失敗する。挙動はコードとWebServiceの配置状態に依存。</exception>
        public RenviLix.Transport.TOrderBy[] getOrderByList()
        {
            // Function is set on the shared trace object so that the TraceVerbose line that
            // follows carries this method's name.
            ClassTrace.Function = "getOrderByList";
            ClassTrace.TraceVerbose("Invoked");
            try
            {
                WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, "getOrderByList");

                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);
                // The order-by list comes from the FeatureProfile table definition of a newly
                // created, empty DataSetFeatureProfile. No data is loaded here; only the table is
                // handed to the factory and the result is converted to transport objects.
                TOrderBy[] retVal = TOrderBy.CreateTransportOrderByList(
                    Lib.Factories.OrderByFactory.generateCompleteOrderByList(new DataSetFeatureProfile().FeatureProfile));
                return retVal;
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("getOrderByList", "Failed with {0}", e.Message);
                throw new FaultException<TException>(
                    SSoapException.CreateTException(e));
            }
        }

        /// <summary>
        /// エントリ情報更新メソッド
        /// DataRowIDでアクセスできるエントリに対して、「エントリ情報」に対する更新を行う
        /// </summary>
        /// <param name="entry">対象とするエントリ-<br />refinged[returnvalue]: このパラメータは「参照渡し」で処理されます。エントリ情報に変更を加えることできますが、呼出し元と共有します。<br />結果はカレントに含まれます。<br />操作でエラーが発生してもこのパラメータは更新されないのでデータは破棄せずに再使用可能です。</param>
        /// <param name="validateAndSave">入力データチェックを行ってから保存する場合にtrue</param>
        /// <exception cref="Shared.Exceptions.SSystemException">ランタイムエラー：処理中に発生したことがメッセージに記載されます。</exception>
        /// <exception cref="Shared.Exceptions.SDatabaseAccessException">データベース障害が発生：処理は失敗したものの、再度試行したら失敗しないことがあります。</exception>
        /// <exception cref="Shared.Exceptions.SSecurityAccessException">アクセス権がない操作を行った：再試行しても失敗する。処理を実行するのに必要な権限が足りない。</exception>
        /// <exception cref="Shared.Exceptions.SSystemCodeException">コードエラー：再試行しても失敗する。挙動はコードとWebServiceの配置状態に依存。</exception>
        /// <exception cref="Shared.Exceptions.SValidationException">入力データチェックNG</exception>  
        public void updateEntry(ref Transport.FeatureProfiles.TFeatureProfileEnum.TFeatureProfileEntry entry, Boolean validateAndSave)
        {
            ClassTrace.Function = "updateEntry";
            ClassTrace.TraceVerbose("Invoked");
            // Declared outside the try so that the catch can call RejectChanges on whatever
            // dataset was obtained before the failure; it stays null if the failure came first.
            DataSetFeatureProfile dsEntry = null;
            try
            {
                WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, "updateEntry");

                DMFeatureProfiles dmFeatureProfile = new DMFeatureProfiles();

                // True selects the save path, which needs writeRoles, checks the server mode and
                // writes to the database. False only reloads the entry from the database and needs
                // accessRoles.
                if (validateAndSave == true)
                {
                    Security.SWSSecurityManager.AssertCallingPrincipalRole(writeRoles);

                    // Saving is refused in both cluster modes before any row or dataset is
                    // touched, so nothing has to be rolled back in that case.
                    if (LicenseManager.ServerType == ServerType.InterCluster || LicenseManager.ServerType == ServerType.IntraCluster)
                        throw new SSystemException(string.Format("Operation not supported in current server mode: {0}.", LicenseManager.ServerType));

                    // 変更前の行で変更検出を初期化し、保存後の行で変更を検出する
                    DataSetFeatureProfile.FeatureProfileRow drOldFeatureProfile = entry.GetBoundDataRow(false);
                    // The detector receives both the row obtained with false and the entry itself,
                    // before the dataset is saved.
                    FeatureProfileEnumChangeDetector changeDetectorFeatureProfile = new FeatureProfileEnumChangeDetector(drOldFeatureProfile, entry);
                    // The row obtained with true replaces the variable, so the row later passed to
                    // entry.Init and detectChanges is this one, not the row given to the detector.
                    drOldFeatureProfile = entry.GetBoundDataRow(true);
                    dsEntry = entry.GetBoundDataSet();
                    // A deleted row cannot initialise an entry after the save, so the caller gets
                    // an empty TFeatureProfileEntry back through ref instead.
                    if (drOldFeatureProfile.RowState == DataRowState.Deleted)
                    {
                        dmFeatureProfile.updateDataSet(dsEntry);
                        // リターン用のデータは空に設定
                        entry = new Transport.FeatureProfiles.TFeatureProfileEnum.TFeatureProfileEntry();
                    }
                    else
                    {
                        dmFeatureProfile.updateDataSet(dsEntry);
                        // The entry is re-initialised from the row after the save, so the caller's
                        // ref entry holds the stored values.
                        entry.Init(drOldFeatureProfile);
                    }
                    // Subscribers to LicenseAndFeatures are notified only after updateDataSet has
                    // returned without throwing, and change detection runs after that
                    // notification.
                    ChangeManager.NotifyChanged(SubscriptionType.LicenseAndFeatures);
                    changeDetectorFeatureProfile.detectChanges(drOldFeatureProfile); //drOldFeatureProfile is new from datamanager
                }
                else
                {
                    // The reload branch needs only read access because nothing is written.
                    SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);
                    try
                    {
                        // An entry that is not bound to a dataset makes GetBoundDataSet throw. Any
                        // such exception falls back to a new empty DataSetFeatureProfile, so
                        // unbound entries can still be reloaded.
                        dsEntry = entry.GetBoundDataSet();
                    }
                    catch
                    {
                        dsEntry = new DataSetFeatureProfile();
                    }
                    // selectSingleEntry loads the row for m_FeatureProfileID into dsEntry, which
                    // it receives by ref and may replace, and the entry is rebuilt from the row it
                    // returns.
                    entry.Init(dmFeatureProfile.selectSingleEntry(ref dsEntry, entry.m_FeatureProfileID, false));
                }
            }
            catch (Exception e)
            {
                // RejectChanges rolls the bound dataset back to its last accepted state, so a
                // failed save leaves no half-applied edits in it for the caller's next attempt.
                if (dsEntry != null)
                    dsEntry.RejectChanges();
                ClassTrace.TraceError("updateEntry", "Failed with {0}", e.Message);
                throw new FaultException<TException>(
                    SSoapException.CreateTException(e));
            }
        }

        /// <summary>
        /// エントリ一覧="enum"更新メソッド
        /// "enum"はtypeとして登録できない。変数名等でもコメントで記載する以外は使用できない。
        /// </summary>
        /// <param name="tEnum">Enum refinged[returnvalue]: このパラメータは「参照渡し」で処理されます。エントリ情報に変更を加えることできますが、呼出し元と共有します。<br />結果はカレントに含まれます。</param>
        /// <exception cref="Shared.Exceptions.SSystemException">ランタイムエラー：処理中に発生したことがメッセージに記載されます。</exception>
        /// <exception cref="Shared.Exceptions.SDatabaseAccessException">データベース障害が発生：処理は失敗したものの、再度試行したら失敗しないことがあります。</exception>
        /// <exception cref="Shared.Exceptions.SSecurityAccessException">アクセス権がない操作を行った：再試行しても失敗する。処理を実行するのに必要な権限が足りない。</exception>
        /// <exception cref="Shared.Exceptions.SSystemCodeException">コードエラー：再試行しても失敗する。挙動はコードとWebServiceの配置状態に依存。</exception>
        /// <exception cref="Shared.Exceptions.SValidationException">入力データチェックNG</exception>
        public void updateEnum(ref Transport.FeatureProfiles.TFeatureProfileEnum tEnum)
        {
            ClassTrace.Function = "updateEnum";
            ClassTrace.TraceInfo("invoked");
            DataSetFeatureProfile dsEnum = null;
            try
            {
                WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, "updateEnum");

                // The write role is asserted before the data manager is created or the server mode
                // is checked.
                Security.SWSSecurityManager.AssertCallingPrincipalRole(writeRoles);

                DMFeatureProfiles dmFeatureProfile = new DMFeatureProfiles();

                if (LicenseManager.ServerType == ServerType.InterCluster || LicenseManager.ServerType == ServerType.IntraCluster)
                    throw new SSystemException(string.Format("Operation not supported in current server mode: {0}.", LicenseManager.ServerType));

                // With autoCreate true this returns the one dataset that all bound entries share,
                // or a new empty dataset when no entry is bound. If entries come from two
                // different datasets it throws SSystemCodeException, which the catch turns into a
                // fault.
                dsEnum = CheckEnumDataSet(tEnum, true);

                // The detector is built from the dataset before tEnum's edits are copied into it,
                // so it holds the state before the update.
                FeatureProfileEnumChangeDetector changeDetectorFeatureProfile = new FeatureProfileEnumChangeDetector(dsEnum, tEnum);
                // Null means there are neither live nor deleted entries. Nothing is saved or
                // notified in that case, and tEnum is returned to the caller unchanged.
                if (getFirstEntry(tEnum) != null)
                {
                    // UpdateDataSet copies the transport edits into dsEnum, which it may replace
                    // through ref. The dataset is saved next, and tEnum is then rebuilt from it so
                    // the caller's ref holds the stored state.
                    tEnum.UpdateDataSet(ref dsEnum);
                    dmFeatureProfile.updateDataSet(dsEnum);
                    tEnum = new Transport.FeatureProfiles.TFeatureProfileEnum(dsEnum);

                    // Dirty: Notify all clients that something has changed.
                    ChangeManager.NotifyChanged(SubscriptionType.LicenseAndFeatures);
                    // Detection runs on the dataset after the save, after the detector was built
                    // from the dataset before the edits.
                    changeDetectorFeatureProfile.detectChanges(dsEnum);
                }
            }
            catch (Exception e)
            {
                // Rolls back edits that UpdateDataSet or a failed save left in the shared dataset;
                // dsEnum is null only when the failure happened before CheckEnumDataSet returned.
                if (dsEnum != null)
                    dsEnum.RejectChanges();

                ClassTrace.TraceError("updateEnum", "Failed with {0}", e.Message);
                throw new FaultException<TException>(
                    SSoapException.CreateTException(e));
            }
        }

        /// <summary>
        /// エントリ一覧再取得メソッド
        /// 
        /// 現在閲覧しているデータベースの情報から再度エントリを抽出する
        /// </summary>
        /// <param name="tEnum">対象とするEnum[returnvalue]: このパラメータは「参照渡し」で処理されます。エントリ情報に変更を加えることできますが、呼出し元と共有します。<br />結果はカレントに含まれます。</param>
        /// <exception cref="Shared.Exceptions.SSystemException">ランタイムエラー：処理中に発生したことがメッセージに記載されます。</exception>
        /// <exception cref="Shared.Exceptions.SDatabaseAccessException">データベース障害が発生：処理は失敗したものの、再度試行したら失敗しないことがあります。</exception>
        /// <exception cref="Shared.Exceptions.SSecurityAccessException">アクセス権がない操作を行った：再試行しても失敗する。処理を実行するのに必要な権限が足りない。</exception>
        /// <exception cref="Shared.Exceptions.SSystemCodeException">コードエラー：再試行しても失敗する。挙動はコードとWebServiceの配置状態に依存。</exception>
        public void reloadEnum(ref Transport.FeatureProfiles.TFeatureProfileEnum tEnum)
        {
            ClassTrace.Function = "reloadEnum";
            ClassTrace.TraceInfo("invoked");
            try
            {
                WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, "reloadEnum");

                Security.SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);

                DMFeatureProfiles dmFeatureProfile = new DMFeatureProfiles();

                // Fills one new dataset with one fill call per live entry ID. For entries with IDs
                // 3 and 7, both profiles land in the same dataset and the rebuilt enum holds both.
                // Deleted entries are not reloaded, and an enum with no live entries comes back
                // empty.
                DataSetFeatureProfile dsEnum = new DataSetFeatureProfile();
                foreach (Transport.FeatureProfiles.TFeatureProfileEnum.TFeatureProfileEntry te in tEnum.FeatureProfileEntries)
                {
                    // Each call uses the same embeddedSubTables selection as getEnum and
                    // getEnumByID, so reloaded entries carry the same related tables.
                    dmFeatureProfile.fillDataSetByFeatureProfileID(ref dsEnum,
                        te.m_FeatureProfileID, SWConfigDataLib.Datamanager.DMFeatureProfiles.embeddedSubTables);
                }
                ClassTrace.TraceInfo("done");
                // Forces buffered trace output to the listeners before the enum is rebuilt.
                System.Diagnostics.Trace.Flush();
                // Replaces the caller's object through ref; entries that were added or edited on
                // the client but never saved are not part of the new enum.
                tEnum = new Transport.FeatureProfiles.TFeatureProfileEnum(dsEnum);
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("reloadEnum", "Failed with {0}", e.Message);
                throw new FaultException<TException>(
                    SSoapException.CreateTException(e));
            }
        }


        /// <summary>
        /// エントリ 取得メソッド
        /// </summary>
        /// <param name="ProfileID">取得対象となるFeatureProfileのID。</param>
        /// <exception cref="Shared.Exceptions.SSystemException">ランタイムエラー：処理中に発生したことがメッセージに記載されます。</exception>
        /// <exception cref="Shared.Exceptions.SDatabaseAccessException">データベース障害が発生：処理は失敗したものの、再度試行したら失敗しないことがあります。</exception>
        /// <exception cref="Shared.Exceptions.SSecurityAccessException">アクセス権がない操作を行った：再試行しても失敗する。処理を実行するのに必要な権限が足りない。</exception>
        /// <exception cref="Shared.Exceptions.SSystemCodeException">コードエラー：再試行しても失敗する。挙動はコードとWebServiceの配置状態に依存。</exception>
        public RenviLix.Transport.FeatureProfiles.TFeatureProfileEnum getEnumByID(int ProfileID)
        {
            ClassTrace.Function = "getEnumByID";
            ClassTrace.TraceInfo("invoked");
            try
            {
                WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, "getEnumByID");

                Security.SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);

                DMFeatureProfiles dmFeatureProfile = new DMFeatureProfiles();

                DataSetFeatureProfile dsEnum = new DataSetFeatureProfile();
                // A single ID is loaded into a new dataset with the same sub-table selection, and
                // the result is wrapped as an enum, not returned as a single entry.
                dmFeatureProfile.fillDataSetByFeatureProfileID(ref dsEnum, ProfileID, SWConfigDataLib.Datamanager.DMFeatureProfiles.embeddedSubTables);
                return new Transport.FeatureProfiles.TFeatureProfileEnum(dsEnum);
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("getEnumByID", "Failed with {0}", e.Message);
                throw new FaultException<TException>(
                    SSoapException.CreateTException(e));
            }
        }

        /// <summary>
        /// エントリ一覧取得メソッド
        /// 現在閲覧しているDBからすべての"enum"を取得する。
        /// </summary>
        /// <returns>"enum"オブジェクトが返されます。 nullが返されることはありません</returns>
        /// <exception cref="Shared.Exceptions.SSystemException">ランタイムエラー：処理中に発生したことがメッセージに記載されます。</exception>
        /// <exception cref="Shared.Exceptions.SDatabaseAccessException">データベース障害が発生：処理は失敗したものの、再度試行したら失敗しないことがあります。</exception>
        /// <exception cref="Shared.Exceptions.SSecurityAccessException">アクセス権がない操作を行った：再試行しても失敗する。処理を実行するのに必要な権限が足りない。</exception>
        /// <exception cref="Shared.Exceptions.SSystemCodeException">コードエラー：再試行しても失敗する。挙動はコードとWebServiceの配置状態に依存。</exception>
        public RenviLix.Transport.FeatureProfiles.TFeatureProfileEnum getEnum()
        {
            ClassTrace.Function = "getEnum";
            ClassTrace.TraceInfo("invoked");
            try
            {
                WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, "getEnum");

                Security.SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);

                DMFeatureProfiles dmFeatureProfile = new DMFeatureProfiles();
                DataSetFeatureProfile dsEnum = new DataSetFeatureProfile();

                // Loads every feature profile with its embedded sub-tables into a new dataset, so
                // each call returns a complete snapshot and no state is cached between calls.
                dmFeatureProfile.fillDataSetAll(ref dsEnum, SWConfigDataLib.Datamanager.DMFeatureProfiles.embeddedSubTables);
                return new Transport.FeatureProfiles.TFeatureProfileEnum(dsEnum);
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("getEnum", "Failed with {0}", e.Message);
                throw new FaultException<TException>(
                    SSoapException.CreateTException(e));
            }
        }

        /// <summary>
        /// 最初のエントリ（なければ最初の削除済みエントリ）を取得する
        /// </summary>
        private Transport.FeatureProfiles.TFeatureProfileEnum.TFeatureProfileEntry getFirstEntry(Transport.FeatureProfiles.TFeatureProfileEnum tEnum)
        {
            // Live entries take precedence over deleted ones. updateEnum uses the result only to
            // test whether the enum holds any entry at all.
            if (tEnum.FeatureProfileEntries.Length > 0)
                return tEnum.FeatureProfileEntries[0];
            if (tEnum.FeatureProfileDeletedEntries.Length > 0)
                return tEnum.FeatureProfileDeletedEntries[0];
            return null;
        }

        /// <summary>
        /// With autoCreate false, null is returned when no entry is bound to a dataset; updateEnum
        /// always passes true.
        /// </summary>
        private DataSetFeatureProfile CheckEnumDataSet(Transport.FeatureProfiles.TFeatureProfileEnum tEnum, bool autoCreate)
        {
            DataSetFeatureProfile dsRetVal = null;

            // Both arrays are scanned with the same ref variable, so live and deleted entries must
            // all share one dataset. A live entry bound to dataset A and a deleted entry bound to
            // dataset B make the second scan throw.
            CheckEnumDataSet(ref dsRetVal, tEnum.FeatureProfileEntries);
            CheckEnumDataSet(ref dsRetVal, tEnum.FeatureProfileDeletedEntries);

            if (dsRetVal == null && autoCreate == true)
                return new DataSetFeatureProfile();
            else
                return dsRetVal;
        }

        private void CheckEnumDataSet(ref DataSetFeatureProfile ds, Transport.FeatureProfiles.TFeatureProfileEnum.TFeatureProfileEntry[] entries)
        {
            foreach (Transport.FeatureProfiles.TFeatureProfileEnum.TFeatureProfileEntry ent in entries)
            {
                // An entry whose m_DataRowId is Guid.Empty counts as unbound and is skipped, so it
                // plays no part in choosing the dataset.
                if (ent.m_DataRowId.Equals(Guid.Empty) == false)
                {
                    if (ds == null)
                        ds = ent.GetBoundDataSet();
                    else if (ds != ent.GetBoundDataSet())
                        throw new SSystemCodeException("Enum contains entries in more than one dataset. UpdateEnum is impossible.");
                }
            }
        }
        #region IpPbx 9.0拡張ロジック
        /// <summary>
        /// 現在のクラウドライセンスを使用して、ユーザーに指定されたライセンスを割り当てることができるか判定する
        /// </summary>
        /// <param name="userId">ユーザーID</param>
        /// <param name="featureProfileId">ライセンスタイプID</param>
        /// <exception cref="Shared.Exceptions.SSecurityAccessException">アクセス権がない操作を行った：再試行しても失敗する。処理を実行するのに必要な権限が足りない。</exception>
        /// <exception cref="Shared.Exceptions.SSystemCodeException">コードエラー：再試行しても失敗する。挙動はコードとWebServiceの配置状態に依存。</exception>
        public bool CanAssignFeatureProfile(int userId, int featureProfileId)
        {
            ClassTrace.TraceInfo("CanAssignFeatureProfile", "invoked");

            try
            {
                WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, "CanAssignFeatureProfile");

                Security.SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);
                // Only read access is asserted. The decision comes entirely from the
                // CloudLicenseBroker instance returned by Get for the given user and profile IDs.
                return Server.Licensing.CloudLicenseBroker.Get().CanAssignUserOnFeatureProfile(userId, featureProfileId, false);
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("CanAssignFeatureProfile", "Failed with {0}", e.Message);
                ClassTrace.TraceException(e);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        /// <summary>
        /// 指定したライセンスが割り当てられているユーザー一覧を取得する
        /// </summary>
        /// <exception cref="Shared.Exceptions.SSecurityAccessException">アクセス権がない操作を行った：再試行しても失敗する。処理を実行するのに必要な権限が足りない。</exception>
        /// <exception cref="Shared.Exceptions.SSystemCodeException">コードエラー：再試行しても失敗する。挙動はコードとWebServiceの配置状態に依存。</exception>
        public List<int> GetUsersWithFeatureProfile(int featureProfileId)
        {
            ClassTrace.TraceInfo("GetUsersWithFeatureProfile", "invoked");

            try
            {
                WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, "GetUsersWithFeatureProfile");

                Security.SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);

                var adapter = new IpPbx.Configuration.Controller.Adapter.FeatureProfileDataAdapter();
                // A new adapter is created on every call and queried directly for the users
                // holding featureProfileId.
                var retVal = adapter.GetUsersWithFeatureProfile(featureProfileId);
                return retVal;
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("GetAssignedUserCounts", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        /// <summary>
        /// 指定したユーザーに、指定したライセンスを割り当てる
        /// </summary>
        /// <exception cref="Shared.Exceptions.SSecurityAccessException">アクセス権がない操作を行った：再試行しても失敗する。処理を実行するのに必要な権限が足りない。</exception>
        /// <exception cref="Shared.Exceptions.SSystemCodeException">コードエラー：再試行しても失敗する。挙動はコードとWebServiceの配置状態に依存。</exception>
        public bool AssignUsersToFeatureProfile(int featureProfileId, List<int> userIds)
        {
            ClassTrace.TraceInfo("AssignUsersToFeatureProfile", "invoked");

            try
            {
                WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, "GetUsersWithFeatureProfile");

                // Assigning changes data, so writeRoles is asserted before the adapter is created.
                Security.SWSSecurityManager.AssertCallingPrincipalRole(writeRoles);

                var adapter = new IpPbx.Configuration.Controller.Adapter.FeatureProfileDataAdapter();
                // GetGlobalId returns a nullable ID. Without a value the limit stays int.MaxValue,
                // e.g. 2147483647, and the adapter gets no real licence cap. With a value, the
                // broker supplies the licences still available for that cloud ID.
                var cloudId = adapter.GetGlobalId(featureProfileId);

                var licensesAvailable = int.MaxValue;
                if (cloudId.HasValue)
                    licensesAvailable = Server.Licensing.CloudLicenseBroker.Get().GetFeatureProfileAvailableLicenses(cloudId.Value);

                var changeLog = new ChangeManagement.Logging.UserChangeLog();
                // The adapter reports each change through the callback into changeLog, which
                // decides below whether anything is notified.
                var retVal = adapter.AssignUsersToFeatureProfile(featureProfileId, userIds, licensesAvailable, info => changeLog.Add(info));
                // Notification happens only if at least one change was logged, and it then names
                // every requested user. userIds [5, 9] with profile 2 gives the tuples (5, 2) and
                // (9, 2).
                if (changeLog.Count > 0)
                    ChangeManager.NotifyUserFeatureProfileIds(userIds.Select(x => new Tuple<int, int>(x, featureProfileId)).ToList());
                // The change log is written whether or not any entry was added.
                changeLog.WriteChangeLog();
                return retVal;
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("GetAssignedUserCounts", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        public int GetDeactivatedFeatureProfileId()
        {
            ClassTrace.TraceInfo("GetDeactivatedFeatureProfileId", "invoked");
            try
            {
                WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, "GetDeactivatedFeatureProfileId");
                Security.SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);
                // Maps the profile ID that FeatureProfileImport uses for deactivated users to its
                // global ID through a new adapter.
                return new IpPbx.Configuration.Controller.Adapter.FeatureProfileDataAdapter().GetGlobalId(RenviLix.Server.Licensing.FeatureProfileImport.DeactivatedPofileId);
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("GetDeactivatedFeatureProfileId", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        public int GetServiceUserFeatureProfileId()
        {
            ClassTrace.TraceInfo("GetServiceUserFeatureProfileId", "invoked");
            try
            {
                WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, "GetServiceUserFeatureProfileId");
                Security.SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);
                // Same lookup as the deactivated case, but for the import's empty-profile ID.
                return new IpPbx.Configuration.Controller.Adapter.FeatureProfileDataAdapter().GetGlobalId(RenviLix.Server.Licensing.FeatureProfileImport.EmptyPofileId);
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("GetServiceUserFeatureProfileId", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }
        #endregion

        /// <summary>
        /// 各FeatureProfileに割り当てられているユーザー数を取得する
        /// </summary>
        public int[] GetAssignedUserCounts(int[] ProfileIDs)
        {
            ClassTrace.Function = "GetAssignedUserCounts";
            ClassTrace.TraceInfo("invoked");
            try
            {
                WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, "GetAssignedUserCounts");

                Security.SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);

                DMFeatureProfiles dmFeatureProfile = new DMFeatureProfiles();
                // The counting happens in the data manager; this method only asserts read access
                // and passes ProfileIDs through.
                return dmFeatureProfile.GetFeatureUsage(ProfileIDs);
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("GetAssignedUserCounts", "Failed with {0}", e.Message);
                throw new FaultException<TException>(
                    SSoapException.CreateTException(e));
            }
        }

        /// <summary>
        /// Returns all available feature infos.
        /// </summary>
        public ICollection<FeatureInfo> GetAllFeatureInfos()
        {
            ClassTrace.Function = "GetAllFeatureInfos";
            ClassTrace.TraceInfo("invoked");
            try
            {
                WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, "GetAllFeatureInfos");
                // No role is asserted; any caller receives the feature info list from
                // MobileClientDataAdapter as it is returned.
                var featureInfosFromDb = new IpPbx.Web.Controller.MobileClientDataAdapter().GetFeatureInfoList();
                return featureInfosFromDb;
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("GetTenantAssignment", "Failed with {0}", e.Message);
                // TraceException writes the full exception in addition to the one-line error
                // message.
                ClassTrace.TraceException(e);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }
    }
}

/*
 * Keeps an in-memory cache of per-user binary blobs and profile elements, one BlobHandler per user
 * ID, behind a single process-wide instance whose dictionary is guarded by a reader-writer lock.
 * Reads load a user's handler into the cache on first access. Writes update the cached handler at
 * once and queue a save action, which a single background worker thread takes from a concurrent
 * queue and runs, retrying once after a database-error reset. SetBlobSync instead saves on the
 * calling thread while holding the write lock. Start launches the worker, so queued actions only
 * run after it; Stop only sets a flag and wakes the worker.
 */
using IpPbx.Configuration.Controller.Adapter;
using IpPbx.Configuration.Model.Entities;
using IpPbx.Web.Model;
using IpPbx.Web.Model.Extensions;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using SWConfigDataLib.Datamanager;
using SWConfigDataLib.Datamanager.ClientUserData;
using SWConfigDataSharedLib.Config;
using SWConfigDataSharedLib.Tracing;
using RenviLix.ChangeManagement;
using RenviLix.Server.SystemPhones;
using RenviLix.Transport;

namespace RenviLix.Server
{
    public class BlobManager
    {
        /// <summary>
        /// Cache of handlers keyed by user ID, guarded by m_rwLock; a handler is added on the first
        /// read or write for a user and stays until the parameterless Clear empties the dictionary.
        /// </summary>
        private Dictionary<int, BlobHandler> m_BlobList;

        internal static STraceInfo ClassTrace = new STraceInfo(TraceModules.ClientDataServices, typeof(BlobManager));

        /// <summary>
        /// Created during type initialization, so the static methods always find an instance; every
        /// static entry point delegates to this one object.
        /// </summary>
        private static BlobManager m_sSingleton = new BlobManager();

        /// <summary>
        /// Set by Stop and cleared by _Start; the worker checks it before waiting, with each
        /// dequeue and at the end of each pass.
        /// </summary>
        private bool m_Stop = false;

        /// <summary>
        /// Guards m_BlobList. Created with the default policy, which allows no recursion, so
        /// _GetBlob and _GetUserProfileElements release the read lock before taking the write lock
        /// and then check the dictionary again.
        /// </summary>
        private System.Threading.ReaderWriterLockSlim m_rwLock = new ReaderWriterLockSlim();

        /// <summary>
        /// Pending save and reload actions; any thread may enqueue through AddAction, and only the
        /// worker thread dequeues.
        /// </summary>
        private ConcurrentQueue<BlobAction> m_Queue = new ConcurrentQueue<BlobAction>();
        /// <summary>
        /// Signalled on each enqueue and by Stop to wake the worker early; an AutoResetEvent clears
        /// itself when it releases the waiting worker.
        /// </summary>
        protected AutoResetEvent m_WaitEvent = new AutoResetEvent(false);
        private Thread m_WorkerThread = null;

        /// <summary>
        /// Counts queued actions: AddAction increments it and the worker decrements it once per
        /// dequeued action. Each use is guarded by a null check.
        /// </summary>
        private PerformanceCounter pendingActionCount;


        /// <summary>
        /// Drops the whole cache under the write lock; see _Clear.
        /// </summary>
        public static void Clear()
        {
            ClassTrace.Trace("Clear", "()");
            if (m_sSingleton != null)
                m_sSingleton._Clear();
        }

        /// <summary>
        /// Clears one user's handler but leaves it in the cache; an unknown user ID does nothing.
        /// </summary>
        public static void Clear(int userID)
        {
            ClassTrace.TraceInfo("Clear", "({0})", userID);
            if (m_sSingleton != null)
                m_sSingleton._Clear(userID);
        }

        /// <summary>
        /// Queues the reload instead of running it, so it runs on the worker thread in order with
        /// pending saves.
        /// </summary>
        public static void EnqueueReloadDefaultNameKeyList(int UserID)
        {
            ClassTrace.TraceInfo("EnqueueReloadDefaultNameKeyList", "({0})", UserID);
            AddAction(new ReloadNameKeyListAction(UserID));
        }

        /// <summary>
        /// Runs on the worker. Takes only the read lock, looks up the user's handler if cached and
        /// traces completion; the dictionary is not changed.
        /// </summary>
        private void _ReloadDefaultNameKeyList(int UserID)
        {
            m_rwLock.EnterReadLock();
            try
            {
                if (m_BlobList.ContainsKey(UserID))
                {
                    BlobHandler Handler = m_BlobList[UserID];
                }
            }
            finally
            {
                m_rwLock.ExitReadLock();
            }
            ClassTrace.TraceInfo("ReloadDefaultNameKeyList", "Done ({0})", UserID);
        }



        /// <summary>
        /// Updates the cached blob at once and saves it later on the worker. Null or empty data
        /// throws ArgumentException before any lock is taken. A user not yet cached gets a new
        /// handler, added to the dictionary before its SetBlob call. The save action is queued only
        /// when the handler's SetBlob reports a change, and AddAction runs after the write lock is
        /// released.
        /// </summary>
        public static void SetBlob(int userID, byte[] blobData)
        {
            if ((blobData == null) || (blobData.Length == 0))
                throw new ArgumentException("SetBlobSync, Data can not be empty");

            m_sSingleton.m_rwLock.EnterWriteLock();
            bool changed = false;

            try
            {
                if (m_sSingleton.m_BlobList.ContainsKey(userID))
                {
                    changed = m_sSingleton.m_BlobList[userID].SetBlob(blobData);
                }
                else
                {
                    BlobHandler Handler = new BlobHandler(userID);

                    //Store Handler in List
                    m_sSingleton.m_BlobList.Add(userID, Handler);

                    changed = Handler.SetBlob(blobData);
                }
            }
            finally
            {
                m_sSingleton.m_rwLock.ExitWriteLock();
            }

            if (changed)
            {
                ClassTrace.TraceInfo("SetBlob", "Blob of user {0} changed", userID);
                AddAction(new SaveBlobAction(userID, blobData));
            }
            else
            {
                ClassTrace.TraceWarning("SetBlob", "Blob of user {0} set but not changed", userID);
            }
        }


        /// <summary>
        /// Same caching and locking as the two-argument SetBlob, with three outcomes after the lock
        /// is released: a changed blob queues blob and elements together; an unchanged blob with at
        /// least one element queues only the elements; an unchanged blob with null or empty
        /// elements queues nothing and logs a warning.
        /// </summary>
        public static void SetBlob(int userID, byte[] blobData, TUserProfileElement[] elements)
        {
            if ((blobData == null) || (blobData.Length == 0))
                throw new ArgumentException("SetBlobSync, Data can not be empty");

            m_sSingleton.m_rwLock.EnterWriteLock();
            bool changed = false;

            try
            {
                if (m_sSingleton.m_BlobList.ContainsKey(userID))
                {
                    changed = m_sSingleton.m_BlobList[userID].SetBlob(blobData);
                }
                else
                {
                    BlobHandler Handler = new BlobHandler(userID);

                    //Store Handler in List
                    m_sSingleton.m_BlobList.Add(userID, Handler);

                    changed = Handler.SetBlob(blobData);
                }
            }
            finally
            {
                m_sSingleton.m_rwLock.ExitWriteLock();
            }


            if (changed)
            {
                ClassTrace.TraceInfo("SetBlob", "Blob of user {0} changed", userID);
                AddAction(new SaveBlobAndElementsAction(userID, blobData, elements));
            }
            else
            {
                if ((elements != null) && (elements.Length > 0))
                {
                    ClassTrace.TraceInfo("SetBlob", "Blob of user {0} set but not changed but elements will be written", userID);
                    AddAction(new SaveElementsAction(userID, elements));
                }
                else
                {
                    ClassTrace.TraceWarning("SetBlob", "Blob of user {0} set but not changed", userID);
                }

            }
        }

        /// <summary>
        /// Saves on the calling thread and holds the write lock for both the update and the save,
        /// so readers wait until the database work ends. An unchanged blob saves nothing and the
        /// method returns normally.
        /// </summary>
        public static void SetBlobSync(int UserID, byte[] Data)
        {
            ClassTrace.TraceWarning("SetBlobSync", "({0})", UserID);

            if ((Data == null) || (Data.Length == 0))
                throw new ArgumentException("SetBlobSync, Data can not be empty");


            bool changed = false;
            m_sSingleton.m_rwLock.EnterWriteLock();
            try
            {
                BlobHandler Handler;
                if (m_sSingleton.m_BlobList.ContainsKey(UserID))
                {
                    Handler = m_sSingleton.m_BlobList[UserID];
                    changed = Handler.SetBlob(Data);
                }
                else
                {
                    Handler = new BlobHandler(UserID);

                    //Store Handler in List
                    m_sSingleton.m_BlobList.Add(UserID, Handler);

                    changed = Handler.SetBlob(Data);
                }

                // On failure the cache is dropped without saving through _OnDBError, then one
                // retry follows. A second failure is logged and thrown to the caller.
                try
                {
                    if (changed)
                    {
                        SaveBlobSync(UserID, Data, Handler);
                    }
                }
                catch (Exception e)
                {
                    ClassTrace.TraceError("SetBlobSync", "failed: {0}", e.Message);
                    ClassTrace.TraceException(e);
                    try
                    {
                        m_sSingleton._OnDBError();
                        SaveBlobSync(UserID, Data, Handler); ;
                    }
                    catch (Exception err)
                    {
                        try
                        {
                            m_sSingleton._OnDBError();
                        }
                        catch
                        {
                            // Error handling not possible
                        }
                        ClassTrace.TraceError("SetBlobSync", "failed: {0}", e.Message);
                        ClassTrace.TraceException(err);
                        // This rethrows err, the exception from the retry; the error trace above
                        // carries the first failure's message and the exception trace the second.
                        throw;
                    }
                }
            }
            finally
            {
                m_sSingleton.m_rwLock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Saves the handler's blob with onlyIfChanged set, collecting the name of each property
        /// the save reports as changed. If SignalGroupNotificationCall is among them, each of the
        /// user's PhoneWithSignalButton devices is passed to Provisioning.NotifyDevice. Exceptions
        /// are not caught here, so SetBlobSync sees them and can retry.
        /// </summary>
        private static void SaveBlobSync(int userId, byte[] data, BlobHandler handler)
        {
            List<string> modifiedProperties = new List<string>();

            handler.SaveBlob(data, onPropertyChanged: (p) =>
            {
                modifiedProperties.Add(p);
            }, onlyIfChanged: true);

            if (modifiedProperties.Contains("SignalGroupNotificationCall"))
            {
                LorveniaDataAdapter adapter = new LorveniaDataAdapter();
                var deviceInfos = adapter.GetUserLorveniaDevicesInfos(userId, LorveniaDeviceType.PhoneWithSignalButton);
                deviceInfos.ForEach(Provisioning.NotifyDevice);
            }
        }

        /// <summary>
        /// Returns a new array made by ToArray, so callers cannot alter the cached array. A cache
        /// miss loads and caches the user's handler first.
        /// </summary>
        public static byte[] GetBlob(int UserID)
        {
            return m_sSingleton._GetBlob(UserID).ToArray();
        }

        /// <summary>
        /// A cache miss creates and caches the user's handler, as GetBlob does.
        /// </summary>
        public static TUserProfileElement[] GetUserProfileElements(int UserID, string[] keyList)
        {
            return m_sSingleton._GetUserProfileElements(UserID, keyList);
        }

        /// <summary>
        /// Asks for one key; when the lookup returns null or nothing, defaultValue is returned, for
        /// example 5 for a defaultValue of 5, otherwise element[0].ValueInt without checking its
        /// key.
        /// </summary>
        public static int GetUserProfileElementIntValue(int userID, string key, int defaultValue)
        {
            var element = GetUserProfileElements(userID, new[] { key });
            if (element == null || element.Length == 0)
            {
                return defaultValue;
            }
            return element[0].ValueInt;
        }

        /// <summary>
        /// Only queues the change; the elements are applied and submitted later on the worker, and
        /// only if the user is cached at that time.
        /// </summary>
        public static void SetUserProfileElements(int UserID, TUserProfileElement[] elements)
        {
            AddAction(new SaveElementsAction(UserID, elements));
        }
        #region BlobManager-Worker

        /// <summary>
        /// Starts with an empty cache; the performance counter comes from
        /// SPerformanceCounterManager and is null-checked wherever it is used.
        /// </summary>
        public BlobManager()
        {
            m_BlobList = new Dictionary<int, BlobHandler>();

            pendingActionCount = SPerformanceCounterManager.CreatePerformanceCounter(SPerformanceCounterManager.CounterName.pendingActionCount, false);

        }


        /// <summary>
        /// Runs on the worker for SaveBlobAction and SaveBlobAndElementsAction. Does nothing when
        /// the user is not cached, for example after the parameterless Clear. Exceptions are traced
        /// and not rethrown, so a failure here does not reach the worker's retry path and the
        /// calling action still notifies ChangeManager.
        /// </summary>
        private void SaveBlob(int userID, byte[] blobData, TUserProfileElement[] elements = null)
        {
            if (elements != null)
            {
                ClassTrace.TraceVerbose("SaveBlob", "(UserId: {0}, BobSize {1}, Elements: {2})", userID, blobData.Length, elements.Length);
            }
            else
            {
                ClassTrace.TraceVerbose("SaveBlob", "(UserId: {0}, BobSize {1})", userID, blobData.Length);
            }
            // Upgradeable read mode: other readers may continue, but writers and other upgradeable
            // holders wait until this save ends.
            m_rwLock.EnterUpgradeableReadLock();
            try
            {
                if (m_BlobList.ContainsKey(userID))
                {
                    if (elements != null)
                    {
                        // Copies each element's values onto the cached entry before saving, so
                        // they are part of the same save; the changed flag from the lookup is not
                        // used here.
                        foreach (var newElement in elements)
                        {
                            bool changed;
                            ClientUserDataListEntry oldElement = m_BlobList[userID].GetUserProfileElement(newElement.Key, out changed);
                            oldElement.ValueInt = newElement.ValueInt;
                            oldElement.ValueString = newElement.ValueString;
                        }
                    }

                    List<string> modifiedProperties = new List<string>();

                    // With onlyIfChanged set, the handler decides whether to write; the callback
                    // collects each property the save reports as changed.
                    m_BlobList[userID].SaveBlob(blobData, onPropertyChanged: (p) =>
                    {
                         modifiedProperties.Add(p);
                    }, onlyIfChanged: true);

                    // Only this property triggers device notification: each of the user's
                    // PhoneWithSignalButton devices is passed to Provisioning.NotifyDevice.
                    if (modifiedProperties.Contains("SignalGroupNotificationCall"))
                    {
                        LorveniaDataAdapter adapter = new LorveniaDataAdapter();
                        var deviceInfos = adapter.GetUserLorveniaDevicesInfos(userID, LorveniaDeviceType.PhoneWithSignalButton);
                        deviceInfos.ForEach(Provisioning.NotifyDevice);
                    }
                }
            }
            catch (System.Exception e)
            {
                ClassTrace.TraceError("SaveBlob", e.Message ?? "");
            }
            finally
            {
                m_rwLock.ExitUpgradeableReadLock();
            }
            ClassTrace.TraceVerbose("SaveBlob", "done");
        }

        /// <summary>
        /// Passes true where _OnDBError, which clears without saving, passes false; the handler
        /// stays in the dictionary.
        /// </summary>
        private void _Clear(int userId)
        {
            m_rwLock.EnterWriteLock();
            try
            {
                if (m_BlobList.ContainsKey(userId))
                {
                    m_BlobList[userId].Clear(true);
                }
            }
            finally
            {
                m_rwLock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Double-checked load: a hit under the read lock returns the cached Blob. On a miss the
        /// read lock is released, since this lock cannot be upgraded from read to write, and a new
        /// handler is built under the write lock.
        /// </summary>
        private byte[] _GetBlob(int UserID)
        {
            m_rwLock.EnterReadLock();
            try
            {
                ClassTrace.TraceVerbose("_GetBlob", "({0}) Checking blob list (ReadLock)", UserID);
                if (m_BlobList.ContainsKey(UserID))
                {
                    ClassTrace.TraceInfo("_GetBlob", "({0}) Blob found in list", UserID);
                    return m_BlobList[UserID].Blob;
                }
            }
            finally
            {
                m_rwLock.ExitReadLock();
            }

            m_rwLock.EnterWriteLock();
            try
            {
                ClassTrace.TraceVerbose("_GetBlob", "({0}) Searching for handler in list (WriteLock)", UserID);
                // Built before the second lookup, so if another thread cached this user between
                // the two locks, its handler is replaced by this new one and a warning is traced.
                BlobHandler Handler = new BlobHandler(UserID);

                //Store Handler in List
                if (m_BlobList.ContainsKey(UserID))
                {
                    ClassTrace.TraceWarning("_GetBlob", "({0}) Overwriting existing handler in list", UserID);
                    m_BlobList[UserID] = Handler;
                }
                else
                {
                    ClassTrace.TraceVerbose("_GetBlob", "({0}) Adding new handler to list", UserID);
                    m_BlobList.Add(UserID, Handler);
                }
                ClassTrace.TraceInfo("_GetBlob", "({0}) done. Read from DB. New list size {1}", UserID, m_BlobList.Count);
                return Handler.Blob;
            }
            finally
            {
                m_rwLock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Finds or creates the user's handler with the same read-then-write pattern as _GetBlob,
        /// then queries the handler after the lock is released.
        /// </summary>
        private TUserProfileElement[] _GetUserProfileElements(int UserID, string[] keyList)
        {
            BlobHandler Handler = null;
            m_rwLock.EnterReadLock();
            try
            {
                ClassTrace.TraceVerbose("_GetUserProfileElements", "({0}) Searching for handler in list (ReadLock)", UserID);
                if (m_BlobList.ContainsKey(UserID))
                {
                    ClassTrace.TraceInfo("_GetUserProfileElements", "({0}) done. Handler found in list", UserID);
                    Handler = m_BlobList[UserID];
                }
            }
            finally
            {
                m_rwLock.ExitReadLock();
            }

            if (Handler == null)
            {
                m_rwLock.EnterWriteLock();
                try
                {
                    Handler = new BlobHandler(UserID);

                    ClassTrace.TraceVerbose("_GetUserProfileElements", "({0}) Searching for handler in list (WriteLock)", UserID);
                    //Store Handler in List
                    if (m_BlobList.ContainsKey(UserID))
                    {
                        ClassTrace.TraceWarning("_GetUserProfileElements", "({0}) Overwriting existing handler in list", UserID);
                        m_BlobList[UserID] = Handler;
                    }
                    else
                    {
                        ClassTrace.TraceVerbose("_GetUserProfileElements", "({0}) Adding new handler to list", UserID);
                        m_BlobList.Add(UserID, Handler);
                    }
                    ClassTrace.TraceInfo("_GetUserProfileElements", "({0}) done. Read from DB. New list size {1}", UserID, m_BlobList.Count);
                }
                finally
                {
                    m_rwLock.ExitWriteLock();
                }
            }
            ClassTrace.TraceInfo("_GetUserProfileElements", "({0}) done. Read from DB. New list size {1}", UserID, m_BlobList.Count);

            int i = 0;
            // The result holds one element per entry the handler returns, so its length and order
            // follow the handler, not keyList.
            List<ClientUserDataListEntry> x = Handler.GetUserProfileElements(keyList);

            TUserProfileElement[] result = new TUserProfileElement[x.Count];

            ClassTrace.TraceVerbose("_GetUserProfileElements", "({0}) Updating UserProfileElements");

            foreach (ClientUserDataListEntry e in x)
            {
                result[i] = new TUserProfileElement();
                // The key name is looked up in ClientDataKeyList from the entry's key, not taken
                // from keyList.
                result[i].Key = ClientDataKeyList.GetKeyName(e.UserDataKey);
                result[i].ValueInt = e.ValueInt;
                result[i].ValueString = e.ValueString;

                ClassTrace.TraceInfo("_GetUserProfileElements", "Element: {0}, ValueInt: {1} ValueString:{2} done.",
                                    result[i].Key, result[i].ValueInt, result[i].ValueString);

                ++i;
            }

            return result;
        }

        /// <summary>
        /// Applies elements under the write lock and returns whether anything changed; a user not
        /// in the cache is skipped and false is returned. Changed becomes true when the lookup
        /// reports elementChanged or when setting ValueInt or ValueString raises PropertyChanged,
        /// and only the second case calls onPropertyChanged with the key. SubmitChanges runs once,
        /// after all elements.
        /// </summary>
        private bool _setUserProfileElements(int UserID, TUserProfileElement[] elements, Action<string> onPropertyChanged)
        {
            bool changed = false;
            ClassTrace.TraceInfo("_setUserProfileElements", "({0})", UserID);
            m_rwLock.EnterWriteLock();
            try
            {
                if (m_BlobList.ContainsKey(UserID))
                {
                    foreach (TUserProfileElement e in elements)
                    {
                        bool elementChanged;
                        ClientUserDataListEntry valueToChange = m_BlobList[UserID].GetUserProfileElement(e.Key, out elementChanged);
                        changed |= elementChanged;
                        // The handler is attached only while this element is set, and it records
                        // the key that raised the change.
                        void OnValueChanged(object o, EventArgs args)
                        {
                            changed = true;
                            onPropertyChanged?.Invoke(e.Key);
                        }
                        valueToChange.PropertyChanged += OnValueChanged;
                        valueToChange.ValueInt = e.ValueInt;
                        valueToChange.ValueString = e.ValueString;
                        // Detaching right after the two assignments keeps later changes to this
                        // entry from reaching this call's flag and callback.
                        valueToChange.PropertyChanged -= OnValueChanged;
                    }
                    m_BlobList[UserID].SubmitChanges();
                }
            }
            finally
            {
                m_rwLock.ExitWriteLock();
            }

            ClassTrace.TraceInfo("_setUserProfileElements", "done (data changed = {0})", changed);
            return changed;
        }

        /// <summary>
        /// Clears every handler with true, then empties the dictionary and resets BlobHandler's
        /// static data, all under one write lock so no reader sees a half-cleared cache.
        /// </summary>
        private void _Clear()
        {
            m_rwLock.EnterWriteLock();
            try
            {
                foreach (var item in m_BlobList.Values)
                {
                    item.Clear(true);
                }
                m_BlobList.Clear();

                BlobHandler.ResetStatic();
            }
            finally
            {
                m_rwLock.ExitWriteLock();
            }
            ClassTrace.TraceVerbose("_Clear", "done");
        }


        /// <summary>
        /// Clears each cached handler with false and resets BlobHandler's static data, but keeps
        /// the handlers in the dictionary. It takes no lock of its own; SetBlobSync calls it while
        /// holding the write lock, and the actions call it on the worker thread.
        /// </summary>
        private void _OnDBError()
        {
            ClassTrace.TraceVerbose("_OnDBError", "start");

            // ClearList without saving!
            foreach (var item in m_BlobList.Values)
            {
                item.Clear(false);
            }

            BlobHandler.ResetStatic();
            ClassTrace.TraceVerbose("_OnDBError", "done");
        }

        /// <summary>
        /// Sets BlobHandler's static migration flag and number list before _Start launches the
        /// worker, so actions already queued see these values when they run.
        /// </summary>
        public static void Start(bool blobMigrationActive)
        {
            BlobHandler.BlobMigrationActive = blobMigrationActive;
            BlobHandler.UserNumbers = NumberList.Instance();
            m_sSingleton._Start();
        }

        /// <summary>
        /// Returns without waiting for the worker. The worker leaves its loop once it sees the
        /// flag, and actions still in the queue are not run.
        /// </summary>
        public static void Stop()
        {
            ClassTrace.TraceInfo("Stop", "()");
            if (m_sSingleton != null)
            {
                m_sSingleton.m_Stop = true;
                m_sSingleton.m_WaitEvent.Set();
            }
        }

        /// <summary>
        /// With migration inactive every blob is cleared, whatever the requested state. With it
        /// active, true loads the static blobs and then fills the cache by calling GetBlob for each
        /// user ID from DMClientUserData, and false clears the cache. Unlike OnServiceStart, a
        /// failure here is not caught or retried.
        /// </summary>
        public static void SetActiveState(bool active)
        {
            ClassTrace.Trace("SetActiveState", "({0})", active);

            if (!BlobHandler.BlobMigrationActive)
            {
                // Clear binary blobs, if migration is not active
                // migration will not work anyway in inactive state
                Clear();
                return;
            }

            if (active)
            {
                // Load StaticBlobs
                BlobHandler.LoadStatic();

                // Load User IDs
                DMClientUserData d = new DMClientUserData();
                int iCount = 0;

                foreach (int UserID in d.GetAllUserIDs())
                {
                    // Called to cache the user's handler; the returned copy is discarded.
                    GetBlob(UserID);
                    iCount++;
                }
                ClassTrace.Trace("SetActiveState", "{0} binary blobs loaded", iCount);
            }
            else
            {
                // clear blobs
                BlobManager.Clear();
            }
            ClassTrace.Trace("SetActiveState", "({0}) done", active);
        }

        /// <summary>
        /// Does nothing when migration is inactive. Otherwise loads the static blobs and every
        /// user's blob, with at most three attempts: each failure increments iCountRetry, and the
        /// third makes it 3, which is above 2, so the method returns after a warning. A retry
        /// starts over from LoadStatic, and users cached by an earlier attempt are then cache hits.
        /// </summary>
        public static void OnServiceStart()
        {
            ClassTrace.TraceVerbose("OnServiceStart", "()");
            if (!BlobHandler.BlobMigrationActive)
            {
                return;
            }

            bool bSuccess = false;
            int iCountRetry = 0;

            do
            {
                try
                {
                    ClassTrace.TraceVerbose("OnServiceStart", "LoadStatic");
                    // Load StaticBlobs
                    BlobHandler.LoadStatic();

                    // Load User IDs
                    DMClientUserData d = new DMClientUserData();

                    ClassTrace.TraceVerbose("OnServiceStart", "Loading all blobs");
                    int iCount = 0;

                    foreach (int UserID in d.GetAllUserIDs())
                    {
                        try
                        {
                            GetBlob(UserID);
                        }
                        catch (Exception ex)
                        {
                            // Wraps the failure with the user ID so the attempt-level warning
                            // names the user; the attempt ends at the first failing user.
                            throw new Exception(string.Format("GetBlob failed for user {0} with exception: '{1}'", UserID, ex.Message));
                        }
                        iCount++;
                    }
                    ClassTrace.TraceVerbose("OnServiceStart", "{0} binary blobs loaded", iCount);

                    bSuccess = true;
                }
                catch (Exception ex)
                {
                    ClassTrace.TraceWarning("OnServiceStart", "Loading all blobs during service start failed. Exception message: {0}", ex.Message);

                    iCountRetry++;
                    bSuccess = false;
                    if (iCountRetry > 2)
                    {
                        ClassTrace.TraceWarning("OnServiceStart", "No retry");
                        return;
                    }
                }
            }
            while (!bSuccess);

            ClassTrace.Trace("OnServiceStart", "() done");
        }

        /// <summary>
        /// Returns each Permission whose profile element has ValueInt above zero, so 1 grants and 0
        /// or a negative value does not. Obsolete values and CUSTOMDCMDEFAULT are not requested.
        /// </summary>
        public static ICollection<Permission> GetFunctionalPermissions(int userId)
        {
            List<Permission> userFunctionalPermission = new List<Permission>();

            List<string> allProfileElements = new List<string>();

            //First get all functional permissions from user Profile Elements
            foreach (Permission functionPermission in Enum.GetValues(typeof(Permission)))
            {
                if (!functionPermission.IsObsolete() && functionPermission != Permission.CUSTOMDCMDEFAULT)
                {
                    allProfileElements.Add(functionPermission.ToString());
                }
            }

            // ToDictionary throws if two returned elements share a key.
            Dictionary<string, TUserProfileElement> hashUsersProfileElements = GetUserProfileElements(userId, allProfileElements.ToArray()).ToDictionary(x => x.Key);

            foreach (Permission functionPermission in Enum.GetValues(typeof(Permission)))
            {
                if (hashUsersProfileElements.ContainsKey(functionPermission.ToString()) && hashUsersProfileElements[functionPermission.ToString()].ValueInt > 0)
                {
                    userFunctionalPermission.Add(functionPermission);
                }
            }

            return userFunctionalPermission;


        }

        #region BlobManagerAction Parent

        /// <summary>
        /// Unit of work for the worker: ProcessAction does the work, and OnDBError is called after
        /// a failed ProcessAction, before the single retry, and again if the retry fails.
        /// </summary>
        internal abstract class BlobAction
        {
            public abstract void ProcessAction();
            public abstract void OnDBError();

            public BlobAction()
            {
            }
        }

        #endregion

        #region Blob Save Actions

        /// <summary>
        /// Saves a blob already placed in the cache by SetBlob, then notifies ChangeManager for the
        /// user's data, which also happens when SaveBlob traced a failure.
        /// </summary>
        private class SaveBlobAction : BlobAction
        {
            int UserID;
            byte[] blobData;

            public SaveBlobAction(int UserID, byte[] blobData)
            {
                this.UserID = UserID;
                this.blobData = blobData;
            }

            public override void ProcessAction()
            {
                m_sSingleton.SaveBlob(UserID, blobData);

                ChangeManager.NotifyChanged(SubscriptionType.UserData, UserID);
            }

            public override void OnDBError()
            {
                m_sSingleton._OnDBError();
            }
        }

        /// <summary>
        /// Same as SaveBlobAction, with the elements written onto the cached entries before the
        /// save.
        /// </summary>
        private class SaveBlobAndElementsAction : BlobAction
        {
            int UserID;
            byte[] blobData;
            TUserProfileElement[] elements;

            public SaveBlobAndElementsAction(int UserID, byte[] blobData, TUserProfileElement[] elements)
            {
                this.UserID = UserID;
                this.blobData = blobData;
                this.elements = elements;
            }

            public override void ProcessAction()
            {
                m_sSingleton.SaveBlob(UserID, blobData, elements);

                ChangeManager.NotifyChanged(SubscriptionType.UserData, UserID);
            }

            public override void OnDBError()
            {
                m_sSingleton._OnDBError();
            }
        }

        /// <summary>
        /// Applies elements without a blob. ChangeManager is notified only when
        /// _setUserProfileElements reports a change; devices are notified when the
        /// SignalGroupNotificationCall element raised a change.
        /// </summary>
        private class SaveElementsAction : BlobAction
        {
            int UserID;
            TUserProfileElement[] elements;

            public SaveElementsAction(int UserID, TUserProfileElement[] elements)
            {
                this.UserID = UserID;
                this.elements = elements;
            }

            public override void ProcessAction()
            {
                List<string> changedElements = new List<string>();
                if (m_sSingleton._setUserProfileElements(UserID, elements, (elementName) =>
                {
                    changedElements.Add(elementName);
                }))
                {
                    ChangeManager.NotifyChanged(SubscriptionType.UserData, UserID);
                }

                if (changedElements.Contains("SignalGroupNotificationCall"))
                {
                    LorveniaDataAdapter adapter = new LorveniaDataAdapter();
                    var deviceInfos = adapter.GetUserLorveniaDevicesInfos(UserID, LorveniaDeviceType.PhoneWithSignalButton);
                    deviceInfos.ForEach(Provisioning.NotifyDevice);
                }
            }

            /// <summary>
            /// Leaves the cache as it is, so the worker's retry runs the same action against the
            /// same state.
            /// </summary>
            public override void OnDBError()
            {
                //We do not care for this type of action
            }
        }
        #endregion

        #region BlobManager Worker

        /// <summary>
        /// Queued by EnqueueReloadDefaultNameKeyList; a failure resets the cache through _OnDBError
        /// before the retry.
        /// </summary>
        private class ReloadNameKeyListAction : BlobAction
        {
            int UserID;

            public ReloadNameKeyListAction(int UserID)
            {
                this.UserID = UserID;
            }

            public override void ProcessAction()
            {
                m_sSingleton._ReloadDefaultNameKeyList(UserID);
            }

            public override void OnDBError()
            {
                m_sSingleton._OnDBError();
            }
        }

        /// <summary>
        /// Null actions are ignored. Setting the event after Enqueue wakes a waiting worker; a busy
        /// worker picks the action up in its current dequeue loop.
        /// </summary>
        private static void AddAction(BlobAction action)
        {
            if (action != null)
            {
                m_sSingleton.m_Queue.Enqueue(action);
                if (m_sSingleton.pendingActionCount != null)
                {
                    m_sSingleton.pendingActionCount.Increment();
                }
                m_sSingleton.m_WaitEvent.Set();
            }
        }

        /// <summary>
        /// Clears m_Stop and starts a new worker thread on each call; ClientDataKeyList.GetKeys
        /// runs on the calling thread after the worker has started.
        /// </summary>
        private void _Start()
        {
            ClassTrace.TraceVerbose("_Start", "()");
            m_Stop = false;
            m_WorkerThread = new Thread(new ThreadStart(worker));
            m_WorkerThread.Name = "BlobManager.Worker";
            m_WorkerThread.Start();

            //load DistinctClientDataKeys
            ClientDataKeyList.GetKeys();
        }

        /// <summary>
        /// Single consumer of m_Queue. Each pass waits while the queue is empty, up to 100000 ms
        /// (100 s), then drains the queue until it is empty or m_Stop is set. A failed action gets
        /// OnDBError and one retry; if the retry fails, OnDBError runs again, the error is traced
        /// and the action is dropped. Errors outside the actions are traced and the loop continues
        /// until m_Stop is set.
        /// </summary>
        private void worker()
        {
            ClassTrace.TraceVerbose("worker", "starting");
            do
            {
                try
                {
                    if ((m_Queue.Count == 0) && (!m_Stop))
                    {
                        // Reset before waiting. A Set between the Count check and the Reset is
                        // lost, so the queue is checked again after the Reset.
                        m_WaitEvent.Reset();
                        //Normally this is stopped by the m_WaitEvent, otherwise we wait for 100 s
                        if ((m_Queue.Count == 0) && (!m_Stop))
                            m_WaitEvent.WaitOne(100000, false); 
                    }

                    BlobAction ba = null;

                    while ((m_Queue.TryDequeue(out ba)) && (!m_Stop))
                    {
                        ClassTrace.TraceVerbose("BlobWorker", "Queue size {0}", m_Queue.Count);

                        if (ba == null)
                        {
                            ClassTrace.TraceError("BlobWorker", "null action in queue");
                        }
                        else
                        {

                            try
                            {
                                ba.ProcessAction();
                            }
                            catch (Exception e)
                            {
                                ClassTrace.TraceWarning("BlobWorker", "action failed: {0}, {1}", ba.ToString(), e.Message);
                                ClassTrace.TraceException(e);
                                try
                                {
                                    ba.OnDBError();
                                    ba.ProcessAction();  // retry
                                }
                                catch (Exception err)
                                {
                                    try
                                    {
                                        ba.OnDBError();
                                    }
                                    catch
                                    {
                                        // Error handling not possible
                                    }
                                    ClassTrace.TraceError("BlobWorker", "retry action failed: {0}, {1}", ba.ToString(), err.Message);
                                    ClassTrace.TraceException(err);
                                }
                            }
                        }
                        // Decremented for every dequeued action, whether it succeeded, failed
                        // twice or was null.
                        if (m_sSingleton.pendingActionCount != null)
                        {
                            m_sSingleton.pendingActionCount.Decrement();
                        }
                    }
                }
                catch (Exception ex)
                {
                    ClassTrace.TraceError("BlobWorker", "Error in Queue management: {0}", ex.Message);
                    if (ClassTrace.TraceSwitch.TraceVerbose)
                    {
                        ClassTrace.TraceException(ex);
                    }
                }
            }
            while (!m_Stop);
            ClassTrace.TraceInfo("BlobWorker", "stopped");
        }

        #endregion

        #endregion
    }
}

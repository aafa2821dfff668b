using System;
using System.Collections.Generic;
using System.Linq;
using IpPbx.Configuration.Controller.Adapter;
using IpPbx.Configuration.Model.Info;
using SWConfigDataLib.Datamanager;
using SWConfigDataLib.Datamanager.ClientUserData;
using SWConfigDataSharedLib.Tracing;
using RenviLix.ChangeManagement;
using RenviLix.ChangeManagement.Logging;

namespace RenviLix.Server
{
    /// <summary>
    /// One user's client profile for the BlobManager: the profile blob (IpPbxBLOB.UserSettings), which the
    /// configuration controller builds from and writes into the user's profile lists, and the user's profile
    /// elements, the values of the user's main client data list. Both are read when first needed and kept until
    /// Clear; the elements changed since are written by SubmitChanges. The BlobManager serializes the calls.
    /// </summary>
    internal class BlobHandler
    {
        private static readonly STraceInfo ClassTrace = new STraceInfo(TraceModules.ClientDataServices, typeof(BlobHandler));

        private static readonly string ElementListName = UserProfileDataAdapter.KeyValuePairListName.Main.ToString();

        private readonly int userID;
        private byte[] blob;
        private Dictionary<int, ClientUserDataListEntry> elements;
        private readonly HashSet<ClientUserDataListEntry> changedElements = new HashSet<ClientUserDataListEntry>();

        /// <summary>Whether the BlobManager loads the blobs of all users when it starts or is activated.</summary>
        internal static bool BlobMigrationActive { get; set; }

        /// <summary>The numbers of the users, handed over when the BlobManager starts.</summary>
        internal static NumberList UserNumbers { get; set; }

        /// <summary>Reads the user's blob from the database.</summary>
        public BlobHandler(int userID)
        {
            this.userID = userID;
            blob = Blob;
        }

        /// <summary>The user's blob as last set or read.</summary>
        public byte[] Blob => blob ?? (blob = new UserProfileDataAdapter().GetUserSettings(ClassTrace, userID));

        /// <summary>Keeps the data as the user's blob; true when it differs from the blob before.</summary>
        public bool SetBlob(byte[] data)
        {
            bool changed = !Blob.SequenceEqual(data);
            blob = (byte[])data.Clone();
            return changed;
        }

        /// <summary>
        /// Writes the blob into the user's profile lists and then the changed profile elements, notifies the
        /// clients of the changed lists and phone settings and writes the change log. onPropertyChanged gets the
        /// name of every setting the blob changed (with onlyIfChanged false, of every setting it wrote).
        /// </summary>
        public void SaveBlob(byte[] data, Action<string> onPropertyChanged, bool onlyIfChanged)
        {
            var log = new ChangeLog();
            new UserProfileDataAdapter().UpdateUserSettings(ClassTrace, userID, data, out var update, out var phoneSettingUpdate, info =>
            {
                log.Add(info);
                if (!onlyIfChanged || info.OldValue != info.NewValue)
                {
                    onPropertyChanged?.Invoke(info.ItemAttributeName);
                }
            });
            blob = (byte[])data.Clone();
            SubmitChanges();
            elements = null;

            if (update.ContainedClientDataUpdateTypes != UserClientDataUpdateType.None)
            {
                UserNotifyQueue.NotifyUserClientData(update);
            }
            phoneSettingUpdate.Removed.ForEach(x => ChangeManager.NotifyPhoneSettings(x, true, false));
            phoneSettingUpdate.Updated.ForEach(x => ChangeManager.NotifyPhoneSettings(x, false, false));
            phoneSettingUpdate.Added.ForEach(x => ChangeManager.NotifyPhoneSettings(x, false, true));
            log.WriteChangeLog();
        }

        /// <summary>The user's profile element of the key; a missing one is created (changed is then true) and written by SubmitChanges.</summary>
        public ClientUserDataListEntry GetUserProfileElement(string key, out bool changed)
        {
            int keyID = ClientDataKeyList.GetKeyID(key, true);
            changed = !Elements().TryGetValue(keyID, out ClientUserDataListEntry element);
            if (changed)
            {
                element = Track(new ClientUserDataListEntry { UserDataKey = keyID });
                elements.Add(keyID, element);
                changedElements.Add(element);
            }
            return element;
        }

        /// <summary>The user's profile elements of the keys that have one, in the order of the keys.</summary>
        public List<ClientUserDataListEntry> GetUserProfileElements(string[] keyList)
        {
            var result = new List<ClientUserDataListEntry>();
            foreach (string key in keyList)
            {
                if (Elements().TryGetValue(ClientDataKeyList.GetKeyID(key, false), out ClientUserDataListEntry element))
                {
                    result.Add(element);
                }
            }
            return result;
        }

        /// <summary>Writes the profile elements created or changed since they were read.</summary>
        public void SubmitChanges()
        {
            if (changedElements.Count > 0)
            {
                ClassTrace.TraceVerbose("SubmitChanges", "({0}) {1} elements", userID, changedElements.Count);
                new DMClientUserData().SaveListEntries(userID, ElementListName, changedElements.ToList());
                changedElements.Clear();
            }
        }

        /// <summary>Drops the kept blob and elements, after writing the changed elements when save is set.</summary>
        public void Clear(bool save)
        {
            if (save)
            {
                SubmitChanges();
            }
            changedElements.Clear();
            elements = null;
            blob = null;
        }

        /// <summary>Loads the data all handlers share: the client data keys.</summary>
        public static void LoadStatic()
        {
            ClientDataKeyList.GetKeys();
        }

        public static void ResetStatic()
        {
            ClientDataKeyList.Reset();
        }

        private Dictionary<int, ClientUserDataListEntry> Elements()
        {
            if (elements == null)
            {
                elements = new Dictionary<int, ClientUserDataListEntry>();
                foreach (ClientUserDataListEntry element in new DMClientUserData().GetListEntries(userID, ElementListName))
                {
                    elements[element.UserDataKey] = Track(element);
                }
            }
            return elements;
        }

        private ClientUserDataListEntry Track(ClientUserDataListEntry element)
        {
            element.PropertyChanged += (sender, args) => changedElements.Add(element);
            return element;
        }
    }
}

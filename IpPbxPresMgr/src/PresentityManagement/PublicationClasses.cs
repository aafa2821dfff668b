/*
 * Models expiring publications held per presentity context in a PublicationList keyed by
 * Publication.Key. Adding stores the publication, or removes its key when it has already expired,
 * and registers a NotifyTrigger at its expiration date with the context's site manager; removing
 * drops the key. RegLessPublication adds side effects: a Device publication creates a user device
 * on the context when none exists for its UUID, and an activity publication sets the user's call
 * state, which removal resets to logged off. RemoveExpired and RemoveAll go through the virtual
 * OnRemovePublication so these side effects run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SWConfigDataSharedLib.Tracing;
using IpPbxCDSSharedServiceLib.CommonModules;
using IpPbxCDSSharedServiceLib.PresMgr.DataContracts;
using IpPbxCDSSharedServiceLib.Interfaces.PresMgr.DataContracts;
using IpPbxCDSSharedServiceLib.Interfaces.PresMgr;

namespace IpPbxPresMgr.PresentityManagement
{
    internal class Publication
    {
        private static STraceInfo
            ClassTrace = new STraceInfo(TraceModules.PRESENCE_MANAGEMENT, typeof(Publication));

        internal class PublicationComparer : Comparer<Publication>
        {
            /// <summary>
            /// Orders publications by expiration date, earliest first.
            /// </summary>
            public override int Compare(Publication x, Publication y)
            {
                return DateTime.Compare(x._expirationDate, y._expirationDate);
            }
        }

        /// <summary>
        /// Compared with DateTime.UtcNow everywhere, so callers are expected to pass a UTC time.
        /// </summary>
        private DateTime _expirationDate;
        private ERegLessPublicationType _type;

        public Publication(ERegLessPublicationType type, DateTime expirationDate)
        {
            _expirationDate = expirationDate;
            _type = type;
        }

        internal DateTime ExpirationDate
        {
            get { return _expirationDate; }
        }

        internal ERegLessPublicationType Type
        {
            get { return _type; }
        }

        internal virtual void OnAddPublication(PresentitiyContext context, PublicationList publicationList)
        {
            // An already expired publication removes whatever entry holds its key, so it also
            // evicts an earlier publication with the same key.
            if (ExpirationDate <= DateTime.UtcNow)
            {
                ClassTrace.TraceInfo("PublicateSync", "Remove publication because period of validity expired");
                publicationList.Remove(Key);
                return;
            }

            context.PresentitiySiteManager.EnqueueNotifyTrigger(new NotifyTrigger(ExpirationDate, context));

            // Replaces any publication already stored under the same key.
            publicationList[Key] = this;
        }

        internal virtual void OnRemovePublication(PresentitiyContext context, PublicationList publicationList)
        {
            publicationList.Remove(Key);
        }

        internal virtual string Key
        {
            get
            {
                // The key is the type name alone, so a list holds at most one base publication per
                // type.
                return _type.ToString();
            }
        }
    }

    internal class PublicationList : Dictionary<string, Publication>
    {
        public PublicationList()
            : base(4)
        {
        }

        public void RemoveExpired(PresentitiyContext context)
        {
            // The ToList snapshot is needed because OnRemovePublication removes entries from this
            // dictionary; enumerating the live values while removing would throw.
            foreach (Publication publication in this.Values.Where(x => x.ExpirationDate <= DateTime.UtcNow).ToList())
            {
                publication.OnRemovePublication(context, this);
            }
        }

        public void RemoveAll(PresentitiyContext context)
        {
            // A snapshot here too, for the same reason; afterwards the list is empty.
            foreach (Publication publication in this.Values.ToList())
            {
                publication.OnRemovePublication(context, this);
            }
        }
    }

    internal class RegLessPublication : Publication
    {
        /// <summary>
        /// The transport object received with the publication, kept for its device and user fields.
        /// </summary>
        internal TRegLessPublication Transport { get; }

        private static readonly STraceInfo
            ClassTrace = new STraceInfo(TraceModules.PRESENCE_MANAGEMENT, typeof(RegLessPublication));

        public RegLessPublication(TRegLessPublication publication, DateTime expirationDate) :
            base(publication.PublicationType, expirationDate)
        {
            Transport = publication;
        }

        internal override void OnAddPublication(PresentitiyContext context, PublicationList publicationList)
        {
            ClassTrace.TraceVerbose(nameof(OnAddPublication),
                $"(): DevId={Transport.DeviceUuId}, Type={Transport.PublicationType}");

            if (ExpirationDate <= DateTime.UtcNow)
            {
                ClassTrace.TraceInfo(nameof(OnAddPublication), "Remove publication because period of validity expired");
                // This calls its own override, so an expired Device publication also removes the
                // device and an expired activity resets the state, unlike the base, which only
                // drops the entry.
                OnRemovePublication(context, publicationList);
                return;
            }

            // Check for already created device
            ClassTrace.TraceVerbose(nameof(OnAddPublication), "Check for already existing device");
            publicationList[Key] = this;

            context.PresentitiySiteManager.EnqueueNotifyTrigger(new NotifyTrigger(ExpirationDate, context));

            // A device is created only if the context has none for this UUID; a renewed
            // publication therefore updates the stored entry and its trigger but leaves an
            // existing device unchanged.
            if (Transport.PublicationType == ERegLessPublicationType.Device &&
                context.GetUserDevice(Transport.DeviceUuId) == null)
            {
                // Add new device
                ClassTrace.TraceVerbose(nameof(OnAddPublication), "Add new device to list");
                // CannotModifyLoginStatus selects the mobile device type rather than desktop, the
                // MAC address field carries the UUID, and the user agent text embeds the local
                // expiration time in 12-hour format.
                TUserDevice userDevice = new TUserDevice
                {
                    m_bIsCTIMaster = false,
                    m_dLoginTime = DateTime.UtcNow,
                    m_iDeviceType = Transport.CannotModifyLoginStatus
                        ? (int)IpPbxCDSSharedServiceLib.Interfaces.PresMgr.PREtype.HotDeskMobile
                        : (int)IpPbxCDSSharedServiceLib.Interfaces.PresMgr.PREtype.HotDeskDesktop,

                    m_iUserID = Transport.UserId,
                    m_sDeviceName = Transport.DeviceName,
                    m_sMacAddress = Transport.DeviceUuId,
                    m_sIPAddress = Transport.IpAddress,
                    m_sLanguage = Transport.Language,
                    m_sOS = Transport.Os,
                    m_sOSVersion = Transport.OsVersion,
                    m_sVersion = Transport.Version,
                    m_sPrivateIPAddress = Transport.IpAddress,
                    m_bIsViaRemoteConnector = false,
                    m_sPlainUserAgent = $"{Transport.DeviceName} Uuid {Transport.DeviceUuId} Exp {ExpirationDate.ToLocalTime():hh:mm:ss}"
                };

                context.AddUserDeviceSync(Transport.DeviceUuId, userDevice, false);
            }

            if (IsActivityPublication)
            {
                // A client that cannot change its login status is shown as DoNotDisturb instead of
                // LoggedIn when speaking.
                SimpleUserCallState state = Transport.CannotModifyLoginStatus
                    ? SimpleUserCallState.DoNotDisturb
                    : SimpleUserCallState.LoggedIn;

                // Speaking gives the call state LoggedIn (or DoNotDisturb). Away and DoNotDisturb give
                // LoggedOff, with the away or do-not-disturb flag set.
                context.SetInternalUserStateFromRestApiCallSync(
                    Transport.DeviceUuId,
                    (Transport.PublicationType == ERegLessPublicationType.Speaking) ? state : SimpleUserCallState.LoggedOff,
                    Transport.PublicationType == ERegLessPublicationType.Away,
                    Transport.PublicationType == ERegLessPublicationType.DoNotDisturb,
                    true); // NotifyPresenceServer = true, because client is in UA mode
            }
        }

        internal override void OnRemovePublication(PresentitiyContext context, PublicationList publicationList)
        {
            // Publications that are neither Device nor activity types only leave the list.
            publicationList.Remove(Key);

            if (Transport.PublicationType == ERegLessPublicationType.Device)
            {
                context.RemoveUserDeviceSync(Transport.DeviceUuId, true);
            }
            else if (IsActivityPublication)
            {
                // Removing any activity publication resets the user to LoggedOff with both the
                // away and do-not-disturb flags cleared.
                context.SetInternalUserStateFromRestApiCallSync(
                    Transport.DeviceUuId, 
                    SimpleUserCallState.LoggedOff,
                    false,
                    false,
                    true); // NotifyPresenceServer = true, because client is in UA mode
            }
        }

        /// <summary>
        /// Keys include the device UUID, so publications from different devices coexist; a
        /// non-activity type keeps its own name, such as "uuid.Device".
        /// </summary>
        internal override string Key
        {
            get
            {
                // Speaking, Away and DoNotDisturb share one key per device, so a new activity replaces
                // the previous one, e.g. "uuid.Speaking" for all three.
                return $"{Transport.DeviceUuId}.{(IsActivityPublication ? ERegLessPublicationType.Speaking : Transport.PublicationType)}";
            }
        }

        internal bool IsActivityPublication
        {
            get
            {
                // Relies on Speaking..DoNotDisturb being a contiguous range in ERegLessPublicationType;
                // reordering the enum changes which types count as activity.
                return Transport.PublicationType >= ERegLessPublicationType.Speaking && 
                    Transport.PublicationType <= ERegLessPublicationType.DoNotDisturb;
            }
        }
    }
}

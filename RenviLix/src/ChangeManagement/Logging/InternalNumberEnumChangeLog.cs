namespace RenviLix.ChangeManagement.Logging
{
    using IpPbx.Configuration.Model.Info;
    using SWConfigDataLib.Datamanager;
    using SWConfigDataSharedLib.Tracing;
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Represents change log detecting the 'Number Rooms' change for conference users.
    /// </summary>
    /// <remarks>
    /// This change is a special one because it is easy to detect it only using 'pseudo' database query
    /// and not just database lookup.
    /// 
    /// For conference we send changes only as users are updated, for instance when RoomName is changed.
    /// When new room is added we won't send it until service calls Admin UI's Conference.updateRoom. This
    /// call was already done by some services and clients that could free us from the burden to send
    /// that message on our own, but as these 'naive' services and clients were slowly phased out then
    /// we had to start to implement this ourself to guarantee that we won't miss any change.
    /// </remarks>
    public class InternalNumberEnumChangeLog : ChangeLog
    {
        /// <summary>
        /// conferenceUsers is a reference to the table that holds info about conferences, rooms that
        /// pseudo-DB would return on query. Script processing will add and delete from this structure.
        /// </summary>
        protected Dictionary<int, SWConfigDataLib.Datamanager.ChangeLog.ConferenceUser> conferenceUsers;

        /// <summary>
        /// Create an internal number enum change log.
        /// </summary>
        public InternalNumberEnumChangeLog()
        {
            try
            {
                // Loaded once per instance, as a snapshot of room counts that the room changes
                // below adjust.
                this.conferenceUsers = this.dm.GetConferenceUserFromDatabase();
            }
            catch (Exception ex)
            {
                // Create empty dictionary
                conferenceUsers = new Dictionary<int, SWConfigDataLib.Datamanager.ChangeLog.ConferenceUser>(0);
				ClassTrace.TraceException(ex, true);
            }
        }

        /// <summary>
        /// Sends the list of changes to Administartion Server database.
        /// </summary>
        public override void WriteChangeLog()
        {
            try
            {
                // Room adds and removes are first applied to the snapshot. Only users whose count
                // then differs produce an extra CONFERENCE_INTERNAL_NUMBER entry.
                foreach (var change in this.list.Values)
                {
                    // Process all changes and update the roomCount for the Conference User
                    if (change.KindOfChange == KindOfChange.CONFERENCE_ROOM_ADDED && 
                        conferenceUsers.ContainsKey(change.OwnerID))
                    {
                        this.conferenceUsers[change.OwnerID].AddRoom();
                    }

                    if (change.KindOfChange == KindOfChange.CONFERENCE_ROOM_REMOVED &&
                        conferenceUsers.ContainsKey(change.OwnerID))
                    {
                        conferenceUsers[change.OwnerID].RemoveRoom();
                    }
                }

                foreach (var conference in this.conferenceUsers.Values)
                {
                    // A user whose rooms were added and removed may still report a change,
                    // depending on how HasBeenChanged is set. Users with no room changes are
                    // skipped.
                    if (!conference.HasBeenChanged)
                    {
                        continue;
                    }

                    // The new count is passed before the original count, following the
                    // new-then-old order of the other Change constructors.
                    this.Add(new Change(conference.UserID, conference.Name,
                        KindOfChange.CONFERENCE_INTERNAL_NUMBER,
                        conference.NumberRooms, string.Empty,
                        conference.OrigNumberRooms));
                }
                
                // The base write runs last, so the entries added above are included in the same
                // batch.
                base.WriteChangeLog();
            }
            catch (Exception ex)
            {
                // Any failure, including one from the base write, is only traced and never thrown
                // to the caller.
                ClassTrace.TraceError("WriteChangeLog", "{0}: {1}", this.GetType().Name, ex.Message);
            }
        }
        /// <summary>
        /// Class' trace object.
        /// </summary>
        private static STraceInfo ClassTrace =
            new STraceInfo(TraceModules.SERVICE, typeof(InternalNumberEnumChangeLog));
    }
}

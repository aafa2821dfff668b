/*
 * Checks whether a name is free across phonebooks, users, groups, trunks, trunk groups and SIP
 * user IDs for an entity of a given type and id. Each check looks the name up through a data
 * adapter. It accepts the name if nothing is found, or if the hit is the entity being validated,
 * so renaming an entity to its current name passes.
 */
using IpPbx.Cloud.Configuration.Controller;
using IpPbx.Configuration.Controller;
using IpPbx.Configuration.Controller.Adapter;
using IpPbx.Configuration.Model;
using IpPbx.Configuration.Model.Entities;
using SWConfigDataSharedLib.Tracing;
using RenviLix.WebServices;

namespace RenviLix.Server
{
    internal class EntityIdentifierValidator
    {
        private readonly EntityIdentifierType entityType;
        private readonly int id;
        private static readonly STraceInfo _classTrace = new STraceInfo(TraceModules.SYSTEM, typeof(CAdminFacadeImpl));

        /// <summary>
        /// An id of 0 stands for an entity not yet stored; the lookups use 0 for not found, so any
        /// found id differs from it and counts as a conflict.
        /// </summary>
        public EntityIdentifierValidator(EntityIdentifierType entityType, int id = 0)
        {
            this.entityType = entityType;
            this.id = id;
            _classTrace.Trace(nameof(EntityIdentifierValidator), $"entityType: {entityType}, id = {id}");
        }

        public bool IsNameUniqueWithinVelvodexWare(string name)
        {
            // The && chain stops at the first conflict. For example, with a group "Sales" of id 5,
            // user 12 fails here even if no other user has that name.
            return IsUniqueAsPhoneBookName(name) &&
                   IsUniqueAsUserName(name) &&
                   IsUniqueAsGroupName(name) &&
                   IsUniqueAsTrunkName(name) &&
                   IsUniqueAsTrunkGroupName(name) && 
                   IsUniqueAsSipUserId(name);
        }

        private bool IsUniqueAsTrunkGroupName(string name)
        {
            var dataAdapter = new TrunkDataAdapter();
            int id = dataAdapter.GetTrunkGroupIdByName(name);
            return id == 0 || (entityType == EntityIdentifierType.TrunkGroup && this.id == id);
        }

        private bool IsUniqueAsTrunkName(string name)
        {
            var dataAdapter = new TrunkDataAdapter();
            int id = dataAdapter.GetTrunkIdByName(name);
            return id == 0 || (entityType == EntityIdentifierType.Trunk && this.id == id);
        }

        private bool IsUniqueAsGroupName(string name)
        {
            var dataAdapter = new UserDataAdapter();
            int id = dataAdapter.GetGroupIdByName(name);
            return id == 0 || (entityType == EntityIdentifierType.Group && this.id == id);
        }

        private bool IsUniqueAsUserName(string name)
        {
            var dataAdapter = new UserDataAdapter();
            int id = dataAdapter.GetUserIdByName(name);
            // User and SipUser both count as the matching entity when the hit is a user id, so
            // either type may keep its own name.
            bool isSipUserType = entityType == EntityIdentifierType.User || entityType == EntityIdentifierType.SipUser;
            return id == 0 || (isSipUserType && this.id == id);
        }

        private bool IsUniqueAsPhoneBookName(string name)
        {
            int id = new GlobalPhonebookAdapter().GetEditablePhonebookIdByName(name);
            return id == 0 || (entityType == EntityIdentifierType.PhonebookEntry && this.id == id);
        }

        private bool IsUniqueAsSipUserId(string name)
        {
            var dataAdapter = new UserDataAdapter();
            SipCredentials credentials = dataAdapter.GetSipCredentials(name);

            bool isSipUserType = entityType == EntityIdentifierType.User || entityType == EntityIdentifierType.SipUser;
            // Compared against the user ID of the credentials, so a name equal to the user's own
            // SIP user ID also passes.
            return credentials == null || (isSipUserType && this.id == credentials.UserID);
        }
    }
}

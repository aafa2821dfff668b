/*
 * Keeps the in-memory set of federated identities indexed both by object id and by user id, and
 * keeps the two maps one-to-one. Loading an identity evicts any entry that conflicts with it in
 * either map, registers it for contact and calendar sync, and publishes the identity count to a
 * performance counter. Removing an identity by either key drops it from both maps and both sync
 * schedules, then requests missing public-number provisioning tasks.
 */
using IpPbx.Configuration.Model.Interfaces;
using IpPbx.Configuration.Controller.Model;
using SWConfigDataSharedLib.Config;
using SWConfigDataSharedLib.DalModel;
using SWConfigDataSharedLib.Tools;
using SWConfigDataSharedLib.Tracing;
using RenviLix.Configuration;
using RenviLix.Server.ProvisioningTasks;
using System.Collections.Generic;

namespace RenviLix.Server.UserSync
{
    public class InternalFederatedIdentityList
    {
        /// <summary>
        /// Mirrors _federatedIdentitiesUserId; every add and remove updates both maps so that each
        /// entry appears once in each.
        /// </summary>
        private readonly Dictionary<string, FederatedIdentityListEntry> _federatedIdentitiesByOid = new Dictionary<string, FederatedIdentityListEntry>();
        private readonly Dictionary<int, FederatedIdentityListEntry> _federatedIdentitiesUserId = new Dictionary<int, FederatedIdentityListEntry>();

        public void OnLoadUser(FederatedIdentityListEntry identity)
        {
            if (identity == null) return;

            // Example: userId 5 is held by oid A, and oid B now arrives with userId 5. Oid A is
            // removed from both maps and from both sync schedules.
            if (_federatedIdentitiesUserId.TryGetValue(identity.UserId, out var existing) && existing.Oid != identity.Oid)
            {
                _federatedIdentitiesUserId.Remove(existing.UserId);
                _federatedIdentitiesByOid.Remove(existing.Oid);

                ContactSync.RemoveUser(existing.Oid);
                CalendarSync.RemoveUser(existing.Oid);
            }

            // Example: oid A had userId 5 and now loads with userId 7. The stale key 5 is dropped
            // so that it no longer points to A.
            if (_federatedIdentitiesByOid.TryGetValue(identity.Oid, out var previous) && previous.UserId != identity.UserId)
            {
                _federatedIdentitiesUserId.Remove(previous.UserId);
            }

            _federatedIdentitiesByOid[identity.Oid] = identity;
            _federatedIdentitiesUserId[identity.UserId] = identity;

            // Runs on every load, including reloads of an unchanged identity, and each time gives
            // the contact schedule a new random backdated start.
            ContactSync.AddToSyncList(identity);
            CalendarSync.AddToSyncList(identity);

            // Counts identities by oid, which the one-to-one maps make equal to the user-id count.
            FederatedIdentityImporter.SetPerformanceCounterValue(SPerformanceCounterManager.FederationCounterName.CurrentFederatedIdentities,
                _federatedIdentitiesByOid.Count);
        }

        public void OnLoadUsers(IEnumerable<FederatedIdentityListEntry > identities)
        {
            // A null list is ignored, and each entry goes through the conflict checks in
            // OnLoadUser.
            if (identities == null) return;
            foreach (var i in identities)
            {
                OnLoadUser(i);
            }
        }

        public void RemoveUser(string oid)
        {
            if (_federatedIdentitiesByOid.TryGetValue(oid, out var identity))
            {
                _federatedIdentitiesByOid.Remove(oid);
                _federatedIdentitiesUserId.Remove(identity.UserId);

                ContactSync.RemoveUser(identity.Oid);
                CalendarSync.RemoveUser(identity.Oid);

                // Requested only when the oid was known.
                PublicNumberProvisioningTasks.AddMissingPublicNumberProvisioningTasks();
            }

            // The counter is published even when the oid was unknown and nothing changed.
            FederatedIdentityImporter.SetPerformanceCounterValue(SPerformanceCounterManager.FederationCounterName.CurrentFederatedIdentities,
                _federatedIdentitiesByOid.Count);
        }

        public void RemoveUser(int userId)
        {
            if (_federatedIdentitiesUserId.TryGetValue(userId, out var identity))
            {
                _federatedIdentitiesUserId.Remove(userId);
                _federatedIdentitiesByOid.Remove(identity.Oid);

                ContactSync.RemoveUser(identity.Oid);
                CalendarSync.RemoveUser(identity.Oid);

                // Requested only when the user id was known.
                PublicNumberProvisioningTasks.AddMissingPublicNumberProvisioningTasks();
            }

            FederatedIdentityImporter.SetPerformanceCounterValue(SPerformanceCounterManager.FederationCounterName.CurrentFederatedIdentities,
                _federatedIdentitiesByOid.Count);
        }

        public bool TryGetFederatedIdentityByOid(string oid, out FederatedIdentityListEntry identity)
        {
            // Dictionary.TryGetValue throws ArgumentNullException for a null oid.
            return _federatedIdentitiesByOid.TryGetValue(oid, out identity);
        }

        public bool TryGetFederatedIdentityByUserId(int userId, out FederatedIdentityListEntry identity)
        {
            return _federatedIdentitiesUserId.TryGetValue(userId, out identity);
        }

        public int? GetVelvodexWareUserId(string oid)
        {
            if (TryGetFederatedIdentityByOid(oid, out FederatedIdentityListEntry ident)) return ident.UserId;
            return null;
        }

        public ICollection<int> GetVelvodexUserIds()
        {
            if (_federatedIdentitiesUserId == null) return new List<int>();
            // Returns the live key view rather than a copy, so later loads and removals show
            // through to callers.
            return _federatedIdentitiesUserId.Keys;
        }
    }
}

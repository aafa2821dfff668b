/*
 * Converts certificate and federation data between the stored entities and the Info types used
 * elsewhere. Certificates go both ways: an entity's list of installation states becomes a
 * dictionary keyed by name, and a dictionary becomes a list again. One overload builds a new
 * entity, and the other merges an Info into an existing tracked entity by adding, removing and
 * updating states in place.
 */
using System.Collections.Generic;
using System.Linq;
using IpPbx.Cloud.RegistrationApi.Model.Model.Federation;
using IpPbx.Configuration.Model.Entities;
using IpPbx.Configuration.Model.Info;

namespace IpPbx.Configuration.Controller.Model.Extensions
{
    public static class ModelExtensions
    {
        /// <summary>
        /// Copies four fields one to one; no federation field is transformed.
        /// </summary>
        public static FederationConfigInfo ToInfo(this FederationConfig config)
        {
            return new FederationConfigInfo()
            {
                Confirmed = config.Confirmed,
                TenantDomain = config.TenantDomain,
                FederationEnabled = config.FederationEnabled,
                OperatorTenant = config.OperatorTenant
            };
        }


        /// <summary>
        /// ToDictionary throws if two installation states share a name, so names must be unique per
        /// certificate.
        /// </summary>
        public static BeldanixCertificateInfo ToInfo(this BeldanixCertificate certificate)
        {
            return new BeldanixCertificateInfo()
            {
                Name = certificate.Name,
                ThumbPrint = certificate.ThumbPrint,
                StoreLocation = certificate.StoreLocation,
                Issuer = certificate.Issuer,
                ValidUntil = certificate.ValidUntil,
                StoreName = certificate.StoreName,
                ConfigName = certificate.ConfigName,
                InstallationStates = certificate.BeldanixCertificateInstallationStates
                    .ToDictionary(x => x.Name, y => y.InstallationState)
            };
        }

        /// <summary>
        /// Builds a detached entity with fresh state rows; to update a stored certificate, use the
        /// overload that takes the existing entity.
        /// </summary>
        public static BeldanixCertificate ToModel(this BeldanixCertificateInfo certificate)
        {
            return new BeldanixCertificate()
            {
                Name = certificate.Name,
                ThumbPrint = certificate.ThumbPrint,
                StoreLocation = certificate.StoreLocation,
                Issuer = certificate.Issuer,
                ValidUntil = certificate.ValidUntil,
                StoreName = certificate.StoreName,
                ConfigName = certificate.ConfigName,
                BeldanixCertificateInstallationStates = certificate.InstallationStates
                    .Select(x => new BeldanixCertificateInstallationState() {Name = x.Key, InstallationState = x.Value})
                    .ToList()
            };
        }

        /// <summary>
        /// Returns the entity it was given, changed in place, so change tracking sees individual
        /// additions, removals and updates instead of a replaced collection.
        /// </summary>
        public static BeldanixCertificate ToModel(this BeldanixCertificateInfo certificate, BeldanixCertificate entity)
        {
            entity.Name = certificate.Name;
            entity.ThumbPrint = certificate.ThumbPrint;
            entity.StoreLocation = certificate.StoreLocation;
            entity.Issuer = certificate.Issuer;
            entity.ValidUntil = certificate.ValidUntil;
            entity.StoreName = certificate.StoreName;
            entity.ConfigName = certificate.ConfigName;

            // States whose name is absent from the Info dictionary are removed. Example: entity
            // {A:1, B:2}, Info {B:5, C:7} gives toRemove [A].
            var toRemove = entity.BeldanixCertificateInstallationStates
                .Where(x => !certificate.InstallationStates.ContainsKey(x.Name)).ToList();

            // States present on both sides keep their row and get a new value later; in the
            // example this is [B].
            var newStates = entity.BeldanixCertificateInstallationStates.Where(x => certificate.InstallationStates.ContainsKey(x.Name))
                .ToList();
            // The key list is taken before any change, so names added below are not compared
            // against themselves.
            var keys = entity.BeldanixCertificateInstallationStates
                .Select(x => x.Name)
                .ToList();
            // Info entries with no matching stored name become new rows; in the example this is C
            // with value 7.
            var toAdd = certificate.InstallationStates
                .Where(x => !keys.Contains(x.Key))
                .Select(x => new BeldanixCertificateInstallationState()
                    {InstallationState = x.Value, Name = x.Key}).ToList();

            // All three lists were copied with ToList, because changing the collection while a
            // query over it is still enumerating would throw.
            toRemove.ForEach(x => entity.BeldanixCertificateInstallationStates.Remove(x));
            toAdd.ForEach(x => entity.BeldanixCertificateInstallationStates.Add(x));
            // Values are updated last, so only rows that already existed are touched; new rows
            // already carry their value. The example ends as {B:5, C:7}.
            newStates.ForEach(x => x.InstallationState = certificate.InstallationStates[x.Name]);

            return entity;
        }
    }
}

/*
 * Copies a reseller location entry onto an existing Location model and returns that same
 * destination object. It also syncs the public access prefixes by prefix string: it removes the
 * ones the source lacks and adds the ones the destination lacks.
 */
using System.Linq;
using IpPbx.Configuration.Controller.Model;
using SWConfigDataLib.Datamanager.Location;

namespace RenviLix.ModelExtensions
{
    internal static class LocationExtensions
    {
        internal static Location ApplyToEfModel(this ResellerLocationEntry source, Location dest)
        {
            dest.InternalNumberIDForUndeliverableCalls = source.InternalNumberIDForUndeliverableCalls;
            dest.DefaultPublicAccessPrefix = source.DefaultPublicAccessPrefix;
            dest.DefaultPublicAccessPrefix = source.DefaultPublicAccessPrefix;
            dest.SystemTimeZoneID = source.SystemTimeZoneID;
            dest.ExternalNumberIdForUndeliverableCalls = source.ExternalNumberIDForUndeliverableCalls;

            // Both lists are materialized with ToList before anything changes, so removing from or
            // adding to dest.PublicAccessPrefixes cannot disturb a query that is still being
            // enumerated. Example: dest {0, 00} and source {00, 9} give deleted {0} and added {9}.
            var deleted = dest.PublicAccessPrefixes.Where(x => !source.PublicAccessPrefixes.Any(y => y.Prefix == x.Prefix)).ToList();
            var added = source.PublicAccessPrefixes.Where(x => !dest.PublicAccessPrefixes.Any(y => y.Prefix == x.Prefix)).ToList();

            deleted.ForEach( publicAccessPrefix => { dest.PublicAccessPrefixes.Remove(publicAccessPrefix); } );
            added.ForEach( publicAccessPrefix =>
            {
                IpPbx.Configuration.Controller.Model.PublicAccessPrefix newPublicAccessPrefix = new IpPbx.Configuration.Controller.Model.PublicAccessPrefix();
                newPublicAccessPrefix.Prefix = publicAccessPrefix.Prefix;
                // New prefixes take the destination's LocationID, not an id from the source item.
                newPublicAccessPrefix.LocationID = dest.LocationID;

                dest.PublicAccessPrefixes.Add(newPublicAccessPrefix);
            });

            return dest;
        }
    }
}

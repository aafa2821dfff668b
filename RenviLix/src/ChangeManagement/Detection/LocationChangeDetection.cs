using SWConfigDataLib.Datamanager;

namespace RenviLix.ChangeManagement.Detection
{
    /// <summary>The notification object of a location row (see LocationEnumChangeDetector for the detection).</summary>
    public static class LocationChangeDetection
    {
        public static TLocation getConfig(DataSetLocations.LocationsRow row)
        {
            return DetectionHelper.Build<TLocation>(row);
        }
    }
}

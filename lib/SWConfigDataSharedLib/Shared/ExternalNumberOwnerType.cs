namespace SWConfigDataSharedLib.Shared
{
    /// <summary>Owner kind of an external number (OwnerType column): numbers of external users.</summary>
    public enum ExternalNumberOwnerType : short
    {
        ExternalUser = 2,
    }
}

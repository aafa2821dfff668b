namespace SWConfigDataSharedLib.Enums
{
    /// <summary>Kind of the PBX entity a name key points to.</summary>
    public enum QualilifiedEntityType
    {
        None = 0,
        Unknown = None,
    }

    /// <summary>Kind of the number of the PBX entity a name key dials.</summary>
    public enum QualilifiedEntityNumberType
    {
        None = 0,
    }

    /// <summary>Source of the number or label of a name key contact.</summary>
    public enum NamekeyContactDataSource
    {
        None = 0,
    }
}

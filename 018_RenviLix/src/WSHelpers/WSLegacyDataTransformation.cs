namespace RenviLix.WSHelpers
{
    /// <summary>
    /// Imported with "using static" by CIppbxServerFacadeImpl.3.cs, which uses none of its members.
    /// </summary>
    public static class WSLegacyDataTransformation
    {
    }
}

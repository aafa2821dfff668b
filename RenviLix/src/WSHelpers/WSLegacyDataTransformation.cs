namespace RenviLix.WSHelpers
{
    /// <summary>
    /// Imported with "using static" by CIppbxServerFacadeImpl.UsersAndPhonebook.cs, which uses none of its members.
    /// </summary>
    public static class WSLegacyDataTransformation
    {
    }
}

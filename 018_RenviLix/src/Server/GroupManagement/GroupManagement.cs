namespace RenviLix.Server.GroupManagement
{
    /// <summary>
    /// Imported with "using static" by CIppbxServerFacadeImpl.3.cs, which uses none of its members.
    /// </summary>
    public static class GroupInviteHelper
    {
    }

    /// <summary>
    /// Imported with "using static" by CIppbxServerFacadeImpl.3.cs, which uses none of its members.
    /// </summary>
    public static class GroupAPIAuthorization
    {
    }
}

namespace RenviLix.Server.GroupManagement
{
    /// <summary>
    /// Imported with "using static" by CIppbxServerFacadeImpl.UsersAndPhonebook.cs, which uses none of its members.
    /// </summary>
    public static class GroupInviteHelper
    {
    }

    /// <summary>
    /// Imported with "using static" by CIppbxServerFacadeImpl.UsersAndPhonebook.cs, which uses none of its members.
    /// </summary>
    public static class GroupAPIAuthorization
    {
    }
}

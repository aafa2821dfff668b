namespace RenviLix.WebServices.WSI_Utils
{
    /// <summary>
    /// Named by an alias in CPhoneClientFacadeImpl.cs, which uses none of its members.
    /// </summary>
    public static class CommonsForSpecificCustomers
    {
    }
}

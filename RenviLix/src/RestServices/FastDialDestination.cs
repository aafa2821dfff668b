namespace RenviLix.RestServices
{
    /// <summary>
    /// Body of POST user/{userId}/fastdialdestination: the number the mobile client's next fast dial (MEM) call with
    /// this mobile id goes to.
    /// </summary>
    public class FastDialDestination
    {
        public string MobileId { get; set; }

        public string Number { get; set; }
    }
}

/*
 * Parameter object with one boolean, Clear, defaulting to false.
 */
namespace RenviLix.Server.UserSync.Parameters
{
    public class ResetParameters
    {
        public bool Clear { get; set; }
    }
}

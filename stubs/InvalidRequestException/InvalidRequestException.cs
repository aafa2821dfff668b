// Stand-in for System.IdentityModel.Protocols.WSTrust.InvalidRequestException (System.IdentityModel), which Mono
// lacks: every method that names the framework's type fails there before it runs. Compiled into RenviLix (a source
// type wins over the referenced one), it is the exception of a refused request with its message, as the framework's
// (not a SystemException, as the framework's is not).
namespace System.IdentityModel.Protocols.WSTrust
{
    internal class InvalidRequestException : Exception
    {
        public InvalidRequestException(string message)
            : base(message)
        {
        }
    }
}

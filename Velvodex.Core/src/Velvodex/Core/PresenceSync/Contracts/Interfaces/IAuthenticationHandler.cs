namespace Velvodex.Core.PresenceSync.Contracts.Interfaces
{
    using System.Threading.Tasks;

    using Microsoft.Graph;

    /// <summary>
    /// Hands out the signed-in Graph client of the Teams REST access.
    /// </summary>
    public interface IAuthenticationHandler
    {
        string BaseUrl { get; }

        IBaseClient GraphClient { get; }

        bool VerifyClientIsAuthenticated();

        Task HandleError();
    }
}

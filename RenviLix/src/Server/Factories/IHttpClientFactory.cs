/*
 * Builds HttpClient instances from connection settings, with or without certificate validation,
 * each taking an optional access token.
 */
using RenviLix.Server.Config;
using System.Net.Http;

namespace RenviLix.Server.Factories
{
    public interface IHttpClientFactory
    {
        HttpClient MakeClientWithoutCertificateValidation(ServerConnectionSettings settings, string accessToken = null);
        HttpClient MakeClientWithCertificateValidation(ServerConnectionSettings settings, string accessToken = null);
    }
}

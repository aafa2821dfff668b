/*
 * Sends a Graph SDK request and deserializes the response body with Newtonsoft.Json instead of the
 * SDK serializer. It returns default(T) for a non-success status, missing content or any
 * exception, so callers cannot tell a failure from an empty result.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Graph;
using Newtonsoft.Json;
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Velvodex.Core.PresenceSync.MsTeams.MsTeams
{
  internal static class MsGraphApiExtensions
  {
    // Via https://github.com/microsoftgraph/msgraph-sdk-dotnet-community-examples/tree/master/Example%204%20%E2%80%94%20Custom%20Deserializer

    public static async Task<T> SendAsyncNewtonsoft<T>(this BaseRequest request, ILogger logger, object serializableObject = null, CancellationToken cancellationToken = default)
    {
      try
      {
        // Get a JSON response.
        using (HttpResponseMessage responseMessage = await request.SendRequestAsync(serializableObject, cancellationToken, HttpCompletionOption.ResponseContentRead).ConfigureAwait(false))
        {
          if (responseMessage.Content != null && responseMessage.IsSuccessStatusCode)
          {
            // Read the response content and deserialize using Newtonsoft.Json.
            return JsonConvert.DeserializeObject<T>(await responseMessage.Content.ReadAsStringAsync());
          }
        }
      }
      catch (Exception ex)
      {
        while (ex.InnerException != null) ex = ex.InnerException;
        // Only the innermost exception's type name and message are logged, with no stack trace.
        logger.LogError("SendAsyncNewtonsoft: " + ex.GetType().Name + ": " + ex.Message);
      }

      // This is null for reference types and the zero value for structs.
      return default(T);
    }
  }
}

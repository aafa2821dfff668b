/*
 * Extends Graph SDK requests with two helpers. One sends a request, deserializes the reply with
 * Newtonsoft.Json and turns each failure into a logged default result; the other attaches a Prefer
 * header. Callers may pass an error handler, which is reset on success and told about Graph
 * service errors.
 */
using Microsoft.Graph;
using Newtonsoft.Json;
using SWConfigDataSharedLib.Tracing;
using RenviLix.Server.UserSync.ErrorHandling;
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace RenviLix.Server.UserSync
{
	internal static class MsGraphApiExtensions
	{
		/// <summary>
		/// Returns default(T) when the response is not successful, has no content, or the send
		/// throws, so callers must treat a default result as failure.
		/// </summary>
		public static async Task<T> SendAsyncNewtonsoft<T>(this BaseRequest request, STraceInfo logger, object serializableObject, FederationErrorHandler federationErrorHandler, CancellationToken cancellationToken)
		{
			try
			{
				using (HttpResponseMessage responseMessage = await request.SendRequestAsync(serializableObject, cancellationToken, HttpCompletionOption.ResponseContentRead).ConfigureAwait(false))
				{
					if (responseMessage.Content != null && responseMessage.IsSuccessStatusCode)
					{
						string jsonString = await responseMessage.Content.ReadAsStringAsync();
						STrace.WriteBlock(logger, System.Diagnostics.TraceLevel.Verbose, jsonString);
						federationErrorHandler?.ResetError();
						return JsonConvert.DeserializeObject<T>(jsonString);
					}
				}
			}
			catch (ServiceException graphException)
			{
				logger.TraceWarning(nameof(SendAsyncNewtonsoft), $"Service Exception: {graphException.Error}, StatusCode: {graphException.StatusCode}");
				logger.TraceWarning(nameof(SendAsyncNewtonsoft), "RequestUrl: " + request.RequestUrl);
				STrace.WriteBlock(logger, System.Diagnostics.TraceLevel.Warning, graphException.RawResponseBody);
				federationErrorHandler?.SetServiceException(graphException);
				Exception innerException = graphException.InnerException;
				while (innerException != null)
				{
					logger.TraceError(nameof(SendAsyncNewtonsoft), innerException.GetType().Name + ": " + innerException.Message);
					innerException = innerException.InnerException;
				}
			}
			catch (Exception ex2)
			{
				// Unlike Graph service errors, these failures never reach the error handler, and
				// only the innermost exception is logged.
				while (ex2.InnerException != null)
				{
					ex2 = ex2.InnerException;
				}
				logger.TraceError(nameof(SendAsyncNewtonsoft), ex2.GetType().Name + ": " + ex2.Message);
			}
			return default(T);
		}

		public static BaseRequest AddHeader(this BaseRequest request, STraceInfo logger, string name, string value)
		{
			try
			{
				// The header is always named Prefer, and name and value form its content: name a
				// with value b gives Prefer: a="b".
				request.Headers.Add(new HeaderOption("Prefer", name + "=\"" + value + "\""));
			}
			catch (Exception ex)
			{
				logger.TraceError(nameof(SendAsyncNewtonsoft), ex.GetType().Name + ": " + ex.Message);
			}
			return request;
		}
	}
}

/*
 * Gathers per-request diagnostics for the WCF and web services. It increments performance
 * counters, traces who called and from where, and maps exceptions to WebApiFault objects and HTTP
 * status codes on the outgoing response. The counters are created lazily by init, on the first
 * call of whichever counter method runs first, and are kept in static fields and a name-keyed map
 * that all callers share. The file-transfer hooks add byte and call counts, then trace client
 * address, version, URI and user agent through TraceClientInfo, which combines ClientIpAddress,
 * ClientVersion and GetUri.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Security.Principal;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Web;
using System.Text;
using IpPbx.Web.Model;
using Version = System.Version;
using IpPbxCDSSharedServiceLib.Services.WCFUtils;
using SWConfigDataSharedLib.Config;
using SWConfigDataSharedLib.Exceptions;
using SWConfigDataSharedLib.Tracing;

namespace RenviLix.WebServices.WCFUtils
{
  internal class SDiagnostics
  {
    /// <summary>
    /// Its own Verbose setting chooses between Trace and TraceInfo in OnCallReceived, apart from
    /// the caller's switch.
    /// </summary>
    private static STraceInfo ClassTrace = new STraceInfo(TraceModules.ServicesWeb, typeof (SDiagnostics));
    /// <summary>
    /// Set only after init has created the last counter, so if a creation throws, the next call
    /// runs init again from the start.
    /// </summary>
    private static bool ms_bInitDone = false;
    /// <summary>
    /// Incremented once per OnCallReceived, before any tracing decision.
    /// </summary>
    private static PerformanceCounter ms_CounterRequests;
    private static PerformanceCounter ms_CounterLocalRequests;
    /// <summary>
    /// Counters reachable by name. A name missing here makes the lookup methods return null or do
    /// nothing.
    /// </summary>
    private static Dictionary<SPerformanceCounterManager.CounterName, PerformanceCounter> ms_CounterMap;

    private static void init()
    {
      // The map is rebuilt on each run, so a retry after a failed init starts empty.
      SDiagnostics.ms_CounterMap = new Dictionary<SPerformanceCounterManager.CounterName, PerformanceCounter>();
      SDiagnostics.ms_CounterLocalRequests = SPerformanceCounterManager.CreatePerformanceCounter(SPerformanceCounterManager.CounterName.ServiceRequest, false);
      SDiagnostics.ms_CounterRequests = SPerformanceCounterManager.CreatePerformanceCounter(SPerformanceCounterManager.CounterName.ServiceHitsPerSecond, false);
      // Each counter is stored under the same name it was created for, and each is created with
      // false as the second argument.
      SDiagnostics.ms_CounterMap[SPerformanceCounterManager.CounterName.WSGetRecentLogMessagesCalls] = SPerformanceCounterManager.CreatePerformanceCounter(SPerformanceCounterManager.CounterName.WSGetRecentLogMessagesCalls, false);
      SDiagnostics.ms_CounterMap[SPerformanceCounterManager.CounterName.WSGetRecentServerLogMessagesCalls] = SPerformanceCounterManager.CreatePerformanceCounter(SPerformanceCounterManager.CounterName.WSGetRecentServerLogMessagesCalls, false);
      SDiagnostics.ms_CounterMap[SPerformanceCounterManager.CounterName.WSApplyConfiguration] = SPerformanceCounterManager.CreatePerformanceCounter(SPerformanceCounterManager.CounterName.WSApplyConfiguration, false);
      SDiagnostics.ms_CounterMap[SPerformanceCounterManager.CounterName.WSProcessCommand] = SPerformanceCounterManager.CreatePerformanceCounter(SPerformanceCounterManager.CounterName.WSProcessCommand, false);
      SDiagnostics.ms_CounterMap[SPerformanceCounterManager.CounterName.WSContinueProcessCommand] = SPerformanceCounterManager.CreatePerformanceCounter(SPerformanceCounterManager.CounterName.WSContinueProcessCommand, false);
      SDiagnostics.ms_CounterMap[SPerformanceCounterManager.CounterName.WSProcessCommandAsync] = SPerformanceCounterManager.CreatePerformanceCounter(SPerformanceCounterManager.CounterName.WSProcessCommandAsync, false);
      SDiagnostics.ms_CounterMap[SPerformanceCounterManager.CounterName.WSAbortProcessCommand] = SPerformanceCounterManager.CreatePerformanceCounter(SPerformanceCounterManager.CounterName.WSAbortProcessCommand, false);
      SDiagnostics.ms_CounterMap[SPerformanceCounterManager.CounterName.WSAbortProcessCommand] = SPerformanceCounterManager.CreatePerformanceCounter(SPerformanceCounterManager.CounterName.WSAbortProcessCommand, false);
      SDiagnostics.ms_CounterMap[SPerformanceCounterManager.CounterName.WSCreateSIPClientSessionLocalReferrer] = SPerformanceCounterManager.CreatePerformanceCounter(SPerformanceCounterManager.CounterName.WSCreateSIPClientSessionLocalReferrer, false);
      SDiagnostics.ms_CounterMap[SPerformanceCounterManager.CounterName.WSGetEnderpointTransferLog] = SPerformanceCounterManager.CreatePerformanceCounter(SPerformanceCounterManager.CounterName.WSGetEnderpointTransferLog, false);
      SDiagnostics.ms_CounterMap[SPerformanceCounterManager.CounterName.WSGetFileSharingLog] = SPerformanceCounterManager.CreatePerformanceCounter(SPerformanceCounterManager.CounterName.WSGetFileSharingLog, false);
      SDiagnostics.ms_CounterMap[SPerformanceCounterManager.CounterName.WSLastDownloadFile] = SPerformanceCounterManager.CreatePerformanceCounter(SPerformanceCounterManager.CounterName.WSLastDownloadFile, false);
      SDiagnostics.ms_CounterMap[SPerformanceCounterManager.CounterName.WSLastUploadFile] = SPerformanceCounterManager.CreatePerformanceCounter(SPerformanceCounterManager.CounterName.WSLastUploadFile, false);
      SDiagnostics.ms_CounterMap[SPerformanceCounterManager.CounterName.WSDownloadFilesTopBytes] = SPerformanceCounterManager.CreatePerformanceCounter(SPerformanceCounterManager.CounterName.WSDownloadFilesTopBytes, false);
      SDiagnostics.ms_CounterMap[SPerformanceCounterManager.CounterName.WSUploadFilesTopBytes] = SPerformanceCounterManager.CreatePerformanceCounter(SPerformanceCounterManager.CounterName.WSUploadFilesTopBytes, false);
      SDiagnostics.ms_CounterMap[SPerformanceCounterManager.CounterName.WSDownloadFilesTopCalls] = SPerformanceCounterManager.CreatePerformanceCounter(SPerformanceCounterManager.CounterName.WSDownloadFilesTopCalls, false);
      SDiagnostics.ms_CounterMap[SPerformanceCounterManager.CounterName.WSUploadFilesTopCalls] = SPerformanceCounterManager.CreatePerformanceCounter(SPerformanceCounterManager.CounterName.WSUploadFilesTopCalls, false);
      SDiagnostics.ms_CounterMap[SPerformanceCounterManager.CounterName.WSDownloadFilesNTopBytes] = SPerformanceCounterManager.CreatePerformanceCounter(SPerformanceCounterManager.CounterName.WSDownloadFilesNTopBytes, false);
      SDiagnostics.ms_CounterMap[SPerformanceCounterManager.CounterName.WSUploadFilesNTopBytes] = SPerformanceCounterManager.CreatePerformanceCounter(SPerformanceCounterManager.CounterName.WSUploadFilesNTopBytes, false);
      SDiagnostics.ms_CounterMap[SPerformanceCounterManager.CounterName.WSDownloadFileStreamStart] = SPerformanceCounterManager.CreatePerformanceCounter(SPerformanceCounterManager.CounterName.WSDownloadFileStreamStart, false);
      // Set last so a partial initialisation is retried on the next call.
      SDiagnostics.ms_bInitDone = true;
    }

    /// <summary>
    /// CallerMemberName fills sMethodName with the calling member's name. The default counterName,
    /// ServiceMonitor, is not put in the map by init, so by default only the hits counter moves.
    /// </summary>
    internal static void OnCallReceived(
      STraceInfo cTraceSwitch,
      [System.Runtime.CompilerServices.CallerMemberName] string sMethodName = "",
      SPerformanceCounterManager.CounterName counterName = SPerformanceCounterManager.CounterName.ServiceMonitor,
      bool noIdentity = false)
    {
      try
      {
        if (!SDiagnostics.ms_bInitDone)
          SDiagnostics.init();
        SDiagnostics.ms_CounterRequests?.Increment();
        PerformanceCounter performanceCounter;
        if (SDiagnostics.ms_CounterMap.TryGetValue(counterName, out performanceCounter))
          performanceCounter.Increment();
        // The counters above are incremented whatever the trace level; the tracing below runs only
        // when the caller's switch enables Info.
        if (!cTraceSwitch.TraceSwitch.TraceInfo)
          return;
        RemoteEndpointMessageProperty endpointMessageProperty = (RemoteEndpointMessageProperty) null;
        OperationContext current = OperationContext.Current;
        ServiceHost host = OperationContext.Current.Host as ServiceHost;
        Binding binding = host?.Description.Endpoints.ElementAtOrDefault<ServiceEndpoint>(0)?.Binding;
        // Only a NetTcpBinding on the first endpoint gives a remote address. For HTTP or
        // named-pipe bindings the property stays null and nothing is traced.
        if (binding is NetTcpBinding)
          endpointMessageProperty = current.IncomingMessageProperties[RemoteEndpointMessageProperty.Name] as RemoteEndpointMessageProperty;
        if (endpointMessageProperty == null)
          return;
        // With noIdentity the user name is left out and ServiceSecurityContext is not read.
        if (noIdentity)
        {
          if (SDiagnostics.ClassTrace.TraceSwitch.TraceVerbose)
            cTraceSwitch.Trace(sMethodName, "Called from {0}:{1}", (object) endpointMessageProperty.Address, (object) endpointMessageProperty.Port);
          else
            cTraceSwitch.TraceInfo(sMethodName, "Called from {0}:{1}", (object) endpointMessageProperty.Address, (object) endpointMessageProperty.Port);
        }
        else if (SDiagnostics.ClassTrace.TraceSwitch.TraceVerbose)
          cTraceSwitch.Trace(sMethodName, "Called by {0} from {1}:{2}", (object) current.ServiceSecurityContext.PrimaryIdentity.Name, (object) endpointMessageProperty.Address, (object) endpointMessageProperty.Port);
        else
          cTraceSwitch.TraceInfo(sMethodName, "Called by {0} from {1}:{2}", (object) current.ServiceSecurityContext.PrimaryIdentity.Name, (object) endpointMessageProperty.Address, (object) endpointMessageProperty.Port);
      }
      catch (Exception ex)
      {
        // Any failure, such as a null OperationContext outside a WCF call, is traced and
        // swallowed, so diagnostics do not fail the request.
        cTraceSwitch.TraceError(nameof (OnCallReceived), "Exception: " + ex.Message);
      }
    }

    /// <summary>
    /// Returns the remote address when the first endpoint uses TCP or basic HTTP, "localhost" for
    /// named pipes, and an empty string for other bindings or a missing remote-endpoint property. A
    /// host with no endpoints makes ElementAtOrDefault return null, and reading its Binding then
    /// throws.
    /// </summary>
    internal static string ClientIpAddress()
    {
      // Runs init even though no counter is used, so the first address lookup also creates the
      // counters.
      if (!SDiagnostics.ms_bInitDone)
        SDiagnostics.init();
      OperationContext current = OperationContext.Current;
      ServiceHost host = OperationContext.Current.Host as ServiceHost;
      if (!(host.Description.Endpoints.ElementAtOrDefault<ServiceEndpoint>(0).Binding is NetTcpBinding))
      {
        if (!(host.Description.Endpoints.ElementAtOrDefault<ServiceEndpoint>(0).Binding is BasicHttpBinding))
        {
          return !(host.Description.Endpoints.ElementAtOrDefault<ServiceEndpoint>(0).Binding is NetNamedPipeBinding) ? "" : "localhost";
        }
        RemoteEndpointMessageProperty endpointMessageProperty = current.IncomingMessageProperties[RemoteEndpointMessageProperty.Name] as RemoteEndpointMessageProperty;
        return endpointMessageProperty == null ? "" : endpointMessageProperty.Address;
      }
      RemoteEndpointMessageProperty endpointMessageProperty1 = current.IncomingMessageProperties[RemoteEndpointMessageProperty.Name] as RemoteEndpointMessageProperty;
      return endpointMessageProperty1 == null ? "" : endpointMessageProperty1.Address;
    }

    /// <summary>
    /// Parses the client version string of the current SServerContext. For example "1.2" gives 1.2,
    /// while a missing context or text such as "abc" gives null.
    /// </summary>
    public static Version ClientVersion()
    {
      Version v;
      return SServerContext.Current is SServerContext current && Version.TryParse(current.ClientVersion, out v) ? v : (Version) null;
    }

    /// <summary>
    /// Works only at Verbose level and only for requests matched by a URI template. It logs method,
    /// agent and paths, then writes the query parameters as one block.
    /// </summary>
    public static void OnWebMethodInvoked(STraceInfo trace, string methodName)
    {
      if (trace.TraceSwitch.Level != TraceLevel.Verbose)
        return;
      WebOperationContext current = WebOperationContext.Current;
      if (current == null || current.IncomingRequest.UriTemplateMatch == null)
        return;
      trace.TraceVerbose(methodName, "Method: {0}, UserAgent: {1}, Local Path Request Uri: {2}, Original String Request Uri: {3}", (object) current.IncomingRequest.Method, (object) current.IncomingRequest.UserAgent, (object) current.IncomingRequest.UriTemplateMatch.RequestUri.LocalPath, (object) current.IncomingRequest.UriTemplateMatch.RequestUri.OriginalString);
      if (current.IncomingRequest.UriTemplateMatch.QueryParameters == null || !current.IncomingRequest.UriTemplateMatch.QueryParameters.HasKeys())
        return;
      StringBuilder stringBuilder = new StringBuilder();
      foreach (string allKey in current.IncomingRequest.UriTemplateMatch.QueryParameters.AllKeys)
      {
        // Any key containing "passw" in any case, such as Password or newPassword, has its value
        // replaced by asterisks.
        if (allKey.IndexOf("passw", StringComparison.InvariantCultureIgnoreCase) >= 0)
          stringBuilder.AppendLine(string.Format("{0}:\t{1}", (object) allKey, (object) "*****"));
        else
          stringBuilder.AppendLine(string.Format("{0}:\t{1}", (object) allKey, (object) current.IncomingRequest.UriTemplateMatch.QueryParameters[allKey]));
      }
      // The block is written at Info level, though this point is reached only when the switch is
      // Verbose.
      STrace.WriteBlock(trace, TraceLevel.Info, stringBuilder.ToString());
    }

    /// <summary>
    /// Both outputs stay empty strings without a web context or template match. userHost reads the
    /// User-Host-Address request header and is null when that header is absent.
    /// </summary>
    public static void GetWebMethodInfo(out string userAgent, out string userHost)
    {
      userAgent = string.Empty;
      userHost = string.Empty;
      WebOperationContext current = WebOperationContext.Current;
      if (current == null || current.IncomingRequest.UriTemplateMatch == null)
        return;
      userAgent = current.IncomingRequest.UserAgent;
      userHost = current.IncomingRequest.Headers["User-Host-Address"];
    }

    /// <summary>
    /// The fault always carries the exception type name and message. Only when a web context exists
    /// are status code and description set on the response and copied into the fault; otherwise
    /// HttpStatusCode stays unset.
    /// </summary>
    public static WebApiFault HandleException(Exception ex)
    {
      WebOperationContext current = WebOperationContext.Current;
      WebApiFault webApiFault = new WebApiFault()
      {
        ErrorInfo = ex.GetType().Name,
        ErrorDetails = ex.Message
      };
      if (current == null)
        return webApiFault;
      // Default description is "Type: message" with CR and LF removed so it stays one line; for
      // example "ArgumentException: bad\r\nvalue" becomes "ArgumentException: badvalue". Status
      // 400 holds unless a branch below changes it.
      current.OutgoingResponse.StatusDescription = string.Format("{0}: {1}", (object) ex.GetType().Name, (object) ex.Message).Replace("\r", "").Replace("\n", "");
      current.OutgoingResponse.StatusCode = HttpStatusCode.BadRequest;
      // For security exceptions the error code replaces the type name in the description.
      // InvalidCredentials maps to 401 and every other code to 403; NotAllowed also reports
      // whether the password policy is enabled.
      if (ex is SSecurityAccessException exception)
      {
        current.OutgoingResponse.StatusDescription = string.Format("{0}: {1}", (object) exception.ErrorCode.ToString(), (object) ex.Message).Replace("\r", "").Replace("\n", "");
        webApiFault.HttpStatusReasonPhrase = current.OutgoingResponse.StatusDescription;
        webApiFault.SecurityErrorCode = exception.ErrorCode.ToString();
        switch (exception.ErrorCode)
        {
          case SSecurityAccessException.AccessErr.InvalidCredentials:
            current.OutgoingResponse.StatusCode = HttpStatusCode.Unauthorized;
            break;
          case SSecurityAccessException.AccessErr.NotAuthorized:
            current.OutgoingResponse.StatusCode = HttpStatusCode.Forbidden;
            break;
          case SSecurityAccessException.AccessErr.Not2FA:
            current.OutgoingResponse.StatusCode = HttpStatusCode.Forbidden;
            break;
          case SSecurityAccessException.AccessErr.NotAllowed:
            current.OutgoingResponse.StatusCode = HttpStatusCode.Forbidden;
            webApiFault.PasswordPolicyEnabled = new bool?(exception.PasswordPolicyEnabled);
            break;
          default:
            current.OutgoingResponse.StatusCode = HttpStatusCode.Forbidden;
            break;
        }
        webApiFault.HttpStatusCode = current.OutgoingResponse.StatusCode;
        return webApiFault;
      }
      // Branches are tested in order. ArgumentException and UnauthorizedAccessException derive
      // from SystemException and must come before the final branch, or they would turn into 500.
      if (ex is ArgumentException)
      {
        current.OutgoingResponse.StatusCode = HttpStatusCode.BadRequest;
        webApiFault.HttpStatusCode = current.OutgoingResponse.StatusCode;
        return webApiFault;
      }
      if (ex is UnauthorizedAccessException)
      {
        // Mapped to 403 with the NotAuthorized code, the same code the security-exception branch
        // uses; the reason phrase is the default type-and-message text.
        current.OutgoingResponse.StatusCode = HttpStatusCode.Forbidden;
        webApiFault.HttpStatusCode = current.OutgoingResponse.StatusCode;
        webApiFault.SecurityErrorCode = SSecurityAccessException.AccessErr.NotAuthorized.ToString();
        webApiFault.HttpStatusReasonPhrase = current.OutgoingResponse.StatusDescription;
        return webApiFault;
      }
      if (ex is UserDbException)
      {
        UserDbException userDbException = ex as UserDbException;
        current.OutgoingResponse.StatusDescription = string.Format("{0}: {1}", (object) userDbException.ErrorCode.ToString(), (object) ex.Message).Replace("\r", "").Replace("\n", "");
        webApiFault.HttpStatusReasonPhrase = current.OutgoingResponse.StatusDescription;
        // Only EntryNotFound becomes 404. Other user-database codes keep 400 but put the code in
        // the description.
        if (userDbException.ErrorCode == UserDbException.Err.EntryNotFound)
          current.OutgoingResponse.StatusCode = HttpStatusCode.NotFound;
        webApiFault.HttpStatusCode = current.OutgoingResponse.StatusCode;
        return webApiFault;
      }
      if (ex is System.IdentityModel.SignatureVerificationFailedException)
      {
        // Signature failures keep the default 400.
        webApiFault.HttpStatusCode = current.OutgoingResponse.StatusCode;
        return webApiFault;
      }
      if (ex is System.IdentityModel.Tokens.SecurityTokenExpiredException)
      {
        // An expired token maps to 401, like invalid credentials.
        current.OutgoingResponse.StatusCode = HttpStatusCode.Unauthorized;
        webApiFault.HttpStatusCode = current.OutgoingResponse.StatusCode;
        return webApiFault;
      }
      // A non-system exception keeps 400 on the response, but here the fault's HttpStatusCode is
      // left unset.
      if (!(ex is SystemException))
        return webApiFault;
      // Remaining system exceptions, for example NullReferenceException, become 500.
      current.OutgoingResponse.StatusCode = HttpStatusCode.InternalServerError;
      webApiFault.HttpStatusCode = current.OutgoingResponse.StatusCode;
      return webApiFault;
    }

    /// <summary>
    /// The fault carries the status even without a web context; with one, the response is set to
    /// match. The phrase is used as given, with no line-break removal.
    /// </summary>
    public static WebApiFault CreateWebApiFault(HttpStatusCode statusCode, string statusPhrase)
    {
      WebOperationContext current = WebOperationContext.Current;
      WebApiFault webApiFault = new WebApiFault();
      webApiFault.HttpStatusCode = statusCode;
      webApiFault.HttpStatusReasonPhrase = statusPhrase;
      if (current != null)
      {
        current.OutgoingResponse.StatusCode = statusCode;
        current.OutgoingResponse.StatusDescription = statusPhrase;
      }
      return webApiFault;
    }

    /// <summary>
    /// Lists each frame, this method's included, as "Type.Method Line: n". The line number is 0
    /// when no symbol file is available, and the type part is empty for methods without a declaring
    /// type.
    /// </summary>
    public static string GetCurrentStackTrace()
    {
      StringBuilder stringBuilder = new StringBuilder();
      System.Diagnostics.StackTrace stackTrace = new System.Diagnostics.StackTrace(true);
      for (int frame = 0; frame < stackTrace.FrameCount; ++frame)
      {
        StackFrame stackFrame = stackTrace.GetFrame(frame);
        stringBuilder.AppendLine(string.Format("{0}.{1} Line: {2}", (object) stackFrame.GetMethod().DeclaringType?.Name, (object) stackFrame.GetMethod().Name, (object) stackFrame.GetFileLineNumber()));
      }
      return stringBuilder.ToString();
    }

    /// <summary>
    /// Returns the raw value, or null when the name is not in the map. ServiceRequest, for one, is
    /// kept in a field rather than the map and so returns null.
    /// </summary>
    internal static long? GetPerformanceCounterValue(
      SPerformanceCounterManager.CounterName counterName)
    {
      if (!SDiagnostics.ms_bInitDone)
        SDiagnostics.init();
      PerformanceCounter performanceCounter;
      return SDiagnostics.ms_CounterMap.TryGetValue(counterName, out performanceCounter) ? new long?(performanceCounter.RawValue) : new long?();
    }

    /// <summary>
    /// Unknown names are ignored, and a negative value decreases the counter.
    /// </summary>
    internal static void IncrementPerformanceCounterValue(
      SPerformanceCounterManager.CounterName counterName,
      long value)
    {
      if (!SDiagnostics.ms_bInitDone)
        SDiagnostics.init();
      PerformanceCounter performanceCounter;
      if (!SDiagnostics.ms_CounterMap.TryGetValue(counterName, out performanceCounter))
        return;
      performanceCounter.IncrementBy(value);
    }

    /// <summary>
    /// Runs only when both names are mapped. It copies the source's raw value into the destination,
    /// then zeroes the source; for example source 42 and destination 7 become 0 and 42. The two
    /// writes are separate steps.
    /// </summary>
    internal static void MovePerformanceCounterValue(
      SPerformanceCounterManager.CounterName sourceCounterName,
      SPerformanceCounterManager.CounterName destinationCounterName)
    {
      if (!SDiagnostics.ms_bInitDone)
        SDiagnostics.init();
      PerformanceCounter performanceCounter;
      PerformanceCounter counter;
      if (!SDiagnostics.ms_CounterMap.TryGetValue(sourceCounterName, out performanceCounter) || !SDiagnostics.ms_CounterMap.TryGetValue(destinationCounterName, out counter))
        return;
      counter.RawValue = performanceCounter.RawValue;
      performanceCounter.RawValue = 0L;
    }

    /// <summary>
    /// Adds length bytes to WSLastUploadFile on each call. Only when countFile is set does it add
    /// one to WSUploadFilesTopBytes and trace the file and client. Errors are traced to the class
    /// trace and swallowed.
    /// </summary>
    internal static void OnUploadFileData(
      STraceInfo trace,
      string username,
      string category,
      string name,
      int length,
      bool countFile)
    {
      try
      {
        if (!SDiagnostics.ms_bInitDone)
          SDiagnostics.init();
        PerformanceCounter performanceCounter;
        if (SDiagnostics.ms_CounterMap.TryGetValue(SPerformanceCounterManager.CounterName.WSLastUploadFile, out performanceCounter))
          performanceCounter.IncrementBy((long) length);
        if (countFile && SDiagnostics.ms_CounterMap.TryGetValue(SPerformanceCounterManager.CounterName.WSUploadFilesTopBytes, out performanceCounter))
          performanceCounter.Increment();
        // Partial chunks, with countFile false, stop here without tracing.
        if (!countFile)
          return;
        trace.Trace("OnUploadFileData", string.Format("Category: {0}, Name: {1}, Bytes: {2}, User: {3}", (object) category, (object) name, (object) length, (object) username));
        SDiagnostics.TraceClientInfo(trace, "OnUploadFileData");
      }
      catch (Exception ex)
      {
        SDiagnostics.ClassTrace.TraceError("OnUploadFileData", "Failed: " + ex.Message);
      }
    }

    /// <summary>
    /// Same as OnDownloadFileData's upload twin, OnUploadFileData, but with the download counters,
    /// and the file id is added to the trace line.
    /// </summary>
    internal static void OnDownloadFileData(
      STraceInfo trace,
      Guid fileId,
      string username,
      string category,
      string name,
      int length,
      bool countFile)
    {
      try
      {
        if (!SDiagnostics.ms_bInitDone)
          SDiagnostics.init();
        PerformanceCounter performanceCounter;
        if (SDiagnostics.ms_CounterMap.TryGetValue(SPerformanceCounterManager.CounterName.WSLastDownloadFile, out performanceCounter))
          performanceCounter.IncrementBy((long) length);
        if (countFile && SDiagnostics.ms_CounterMap.TryGetValue(SPerformanceCounterManager.CounterName.WSDownloadFilesTopBytes, out performanceCounter))
          performanceCounter.Increment();
        if (!countFile)
          return;
        trace.Trace("OnDownloadFileData", string.Format("Id: {0}, Category: {1}, Name: {2}, Bytes: {3}, User: {4}", (object) fileId, (object) category, (object) name, (object) length, (object) username));
        SDiagnostics.TraceClientInfo(trace, "OnDownloadFileData");
      }
      catch (Exception ex)
      {
        SDiagnostics.ClassTrace.TraceError("OnDownloadFileData", "Failed: " + ex.Message);
      }
    }

    /// <summary>
    /// Returns the template-matched request URI and sets agent to the user agent. Without a web
    /// context both are null; with a request but no template match, agent is set and the URI is
    /// null. Any exception also yields nulls for both.
    /// </summary>
    private static Uri GetUri(out string agent)
    {
      try
      {
        WebOperationContext current1 = WebOperationContext.Current;
        if ((current1 != null ? (current1.IncomingRequest != null ? 1 : 0) : 0) == 0)
        {
          WebOperationContext current2 = WebOperationContext.Current;
          // A context with a null IncomingRequest throws here, and the catch turns that into null
          // results.
          if ((current2 != null ? (current2.IncomingRequest.UriTemplateMatch != null ? 1 : 0) : 0) == 0)
          {
            agent = (string) null;
            return (Uri) null;
          }
        }
        WebOperationContext current3 = WebOperationContext.Current;
        string userAgent;
        if (current3 == null)
        {
          userAgent = (string) null;
        }
        else
        {
          IncomingWebRequestContext incomingRequest = current3.IncomingRequest;
          userAgent = incomingRequest != null ? incomingRequest.UserAgent : (string) null;
        }
        agent = userAgent;
        WebOperationContext current4 = WebOperationContext.Current;
        if (current4 == null)
          return (Uri) null;
        IncomingWebRequestContext incomingRequest1 = current4.IncomingRequest;
        if (incomingRequest1 == null)
          return (Uri) null;
        UriTemplateMatch uriTemplateMatch = incomingRequest1.UriTemplateMatch;
        return uriTemplateMatch != null ? uriTemplateMatch.RequestUri : (Uri) null;
      }
      catch
      {
        agent = (string) null;
        return (Uri) null;
      }
    }

    /// <summary>
    /// Writes up to two lines: the client address with version when the address is not empty, and
    /// the URI with agent and version when a template-matched URI exists. ClientIpAddress throws
    /// outside an operation context, and the file hooks in this class call this method inside their
    /// try blocks.
    /// </summary>
    internal static void TraceClientInfo(STraceInfo trace, string method)
    {
      // A null version prints as empty text in the formatted lines.
      Version v = SDiagnostics.ClientVersion();
      string str = SDiagnostics.ClientIpAddress();
      string agent;
      Uri uri = SDiagnostics.GetUri(out agent);
      if (!string.IsNullOrEmpty(str))
        trace.Trace(method, string.Format("Client: {0}, version: {1}", (object) str, (object) v));
      if (!(uri != (Uri) null))
        return;
      trace.Trace(method, string.Format("Uri: {0}, agent: {1}, version {2}", (object) uri.AbsoluteUri, (object) agent, (object) v));
    }
  }
}

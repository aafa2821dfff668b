// Stand-in for IIS: hosts an ASP.NET site folder in this process, as IIS does under Windows (Mono's xsp4 can't
// start on Mono 6.8). HttpListener, inside the site's ASP.NET AppDomain, hands each request to HttpRuntime as a
// SimpleWorkerRequest. The site is the folder above this program's bin (or the first argument); it is served on
// 127.0.0.1 at the port of the setting "Port". Run with MONO_MANAGED_WATCHER=disabled, so that ASP.NET doesn't
// recycle the domain (and its listener) when files of the site change.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Web;
using System.Web.Hosting;

namespace IisHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string site = Path.GetFullPath(args.Length > 0 ? args[0]
                : Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), ".."));
            string prefix = string.Format("http://127.0.0.1:{0}/", ConfigurationManager.AppSettings["Port"]);
            var listener = (SiteListener)ApplicationHost.CreateApplicationHost(typeof(SiteListener), "/", site);
            listener.Start(prefix);
            Console.WriteLine("Serving {0} on {1}", site, prefix);
            var stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
            stop.WaitOne();
            listener.Stop();
            return 0;
        }
    }

    /// <summary>The listener in the site's ASP.NET domain (ASP.NET loads it from the site's bin).</summary>
    public sealed class SiteListener : MarshalByRefObject
    {
        // Handlers whose URL may go on after the file name, as page methods do (/adminvg.aspx/add_in_doublepanel).
        private static readonly string[] Handlers = { ".aspx/", ".asmx/", ".ashx/", ".axd/" };
        private HttpListener listener;

        public override object InitializeLifetimeService() => null;

        public void Start(string prefix)
        {
            listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            for (int i = 0; i < 4; i++)
                new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Stop() => listener.Close();

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch (HttpListenerException) { return; }
                catch (ObjectDisposedException) { return; }
                try
                {
                    string path = Uri.UnescapeDataString(context.Request.Url.AbsolutePath), pathInfo = string.Empty;
                    foreach (string handler in Handlers)
                    {
                        int i = path.IndexOf(handler, StringComparison.OrdinalIgnoreCase);
                        if (i >= 0)
                        {
                            pathInfo = path.Substring(i + handler.Length - 1);
                            path = path.Substring(0, i + handler.Length - 1);
                            break;
                        }
                    }
                    var request = new ListenerWorkerRequest(context, path, pathInfo);
                    HttpRuntime.ProcessRequest(request);
                    request.Done.WaitOne(TimeSpan.FromMinutes(2));
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine(e);
                    try { context.Response.StatusCode = 500; context.Response.Close(); } catch (Exception) { }
                }
            }
        }
    }

    /// <summary>One request of the listener, as ASP.NET reads it and writes its answer.</summary>
    internal sealed class ListenerWorkerRequest : SimpleWorkerRequest
    {
        private readonly HttpListenerContext context;
        private readonly string filePath, pathInfo;
        private readonly byte[] body;
        private readonly MemoryStream output = new MemoryStream();
        public readonly ManualResetEvent Done = new ManualResetEvent(false);

        public ListenerWorkerRequest(HttpListenerContext context, string filePath, string pathInfo)
            : base(filePath.TrimStart('/'), context.Request.Url.Query.TrimStart('?'), TextWriter.Null)
        {
            this.context = context;
            this.filePath = filePath;
            this.pathInfo = pathInfo;
            using (var stream = new MemoryStream())
            {
                context.Request.InputStream.CopyTo(stream);
                body = stream.ToArray();
            }
        }

        private HttpListenerRequest Request => context.Request;

        public override string GetUriPath() => filePath + pathInfo;
        public override string GetFilePath() => filePath;
        public override string GetPathInfo() => pathInfo;
        public override string GetFilePathTranslated() => MapPath(filePath);
        public override string GetRawUrl() => Request.RawUrl;
        public override string GetQueryString() => Request.Url.Query.TrimStart('?');
        public override byte[] GetQueryStringRawBytes() => System.Text.Encoding.ASCII.GetBytes(GetQueryString());
        public override string GetHttpVerbName() => Request.HttpMethod;
        public override string GetHttpVersion() => "HTTP/" + Request.ProtocolVersion;
        public override string GetProtocol() => Request.Url.Scheme;
        public override string GetRemoteAddress() => Request.RemoteEndPoint.Address.ToString();
        public override int GetRemotePort() => Request.RemoteEndPoint.Port;
        public override string GetLocalAddress() => Request.LocalEndPoint.Address.ToString();
        public override int GetLocalPort() => Request.LocalEndPoint.Port;
        public override string GetServerName() => Request.Url.Host;

        public override string MapPath(string virtualPath) =>
            Path.Combine(HttpRuntime.AppDomainAppPath, virtualPath.TrimStart('/').Replace('/', Path.DirectorySeparatorChar));

        public override string GetKnownRequestHeader(int index) => Request.Headers[GetKnownRequestHeaderName(index)];
        public override string GetUnknownRequestHeader(string name) => Request.Headers[name];

        public override string[][] GetUnknownRequestHeaders()
        {
            var headers = new List<string[]>();
            foreach (string name in Request.Headers.AllKeys)
                if (GetKnownRequestHeaderIndex(name) < 0)
                    headers.Add(new[] { name, Request.Headers[name] });
            return headers.ToArray();
        }

        public override byte[] GetPreloadedEntityBody() => body;
        public override int GetPreloadedEntityBodyLength() => body.Length;
        public override int GetTotalEntityBodyLength() => body.Length;
        public override bool IsEntireEntityBodyIsPreloaded() => true;
        /// <summary>
        /// The whole request body is read before ASP.NET runs and reported as preloaded, so nothing
        /// is left to read here; IIS preloads only part of a large body, and ASP.NET reads the rest
        /// on demand.
        /// </summary>
        public override int ReadEntityBody(byte[] buffer, int size) => 0;

        public override void SendStatus(int statusCode, string statusDescription)
        {
            context.Response.StatusCode = statusCode;
            context.Response.StatusDescription = statusDescription;
        }

        public override void SendKnownResponseHeader(int index, string value) => SendUnknownResponseHeader(GetKnownResponseHeaderName(index), value);

        public override void SendUnknownResponseHeader(string name, string value)
        {
            switch (name.ToLowerInvariant())
            {
                case "content-length": case "transfer-encoding": case "connection": case "keep-alive":
                    return; // the listener sets them when the answer is sent
                case "content-type":
                    context.Response.ContentType = value;
                    return;
                case "location":
                    context.Response.RedirectLocation = value;
                    return;
                default:
                    context.Response.AppendHeader(name, value);
                    return;
            }
        }

        /// <summary>
        /// Buffers the whole answer in memory and sends it once, with its length, at the end of the
        /// request; under IIS, output that ASP.NET flushes reaches the client while the request is
        /// still running.
        /// </summary>
        public override void SendResponseFromMemory(byte[] data, int length) => output.Write(data, 0, length);

        public override void SendResponseFromFile(string filename, long offset, long length)
        {
            using (FileStream file = File.OpenRead(filename))
            {
                file.Seek(offset, SeekOrigin.Begin);
                if (length < 0)
                    length = file.Length - offset;
                var buffer = new byte[length];
                output.Write(buffer, 0, file.Read(buffer, 0, buffer.Length));
            }
        }

        /// <summary>
        /// Throws for a file handle, whereas the IIS worker request sends the file.
        /// </summary>
        public override void SendResponseFromFile(IntPtr handle, long offset, long length) => throw new NotSupportedException();

        public override void FlushResponse(bool finalFlush)
        {
            if (finalFlush)
                EndOfRequest();
        }

        /// <summary>Sends the whole answer once (ASP.NET may end a request after its final flush, or asynchronously).</summary>
        public override void EndOfRequest()
        {
            lock (output)
            {
                if (Done.WaitOne(0))
                    return;
                try
                {
                    context.Response.ContentLength64 = output.Length;
                    context.Response.OutputStream.Write(output.GetBuffer(), 0, (int)output.Length);
                    context.Response.Close();
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine("Answer not sent: " + e.Message);
                    context.Response.Abort();
                }
                finally
                {
                    Done.Set();
                }
            }
        }
    }
}

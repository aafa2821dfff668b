/*
 * Starts a local HTTP listener below /fis/ on a free port and checks that the firmware client
 * requests FirmwareCpe/12.24 below that path. The listener answers with one vendor only for that
 * exact path and with an empty list otherwise, so a wrong URL makes the Single assertion fail.
 */
using System.Net;
using System.Text;
using System.Threading.Tasks;
using RenviLix.Server.FisRestClient;
using Xunit;

namespace RenviLix.Tests
{
    public class FirmwareInfoTests
    {
        [Fact]
        public void FirmwareIsRequestedBelowThePathOfTheServiceAddress()
        {
            int port = TestPorts.Free();
            using (var listener = new HttpListener())
            {
                listener.Prefixes.Add($"http://127.0.0.1:{port}/fis/");
                listener.Start();
                Task.Run(() =>
                {
                    // Serves exactly one request and then lets the task end.
                    HttpListenerContext context = listener.GetContext();
                    byte[] body = Encoding.UTF8.GetBytes(context.Request.Url.AbsolutePath == "/fis/FirmwareCpe/12.24" ? "[{\"Vendor\":\"Yealink\"}]" : "[]");
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                });

                // .Result blocks until the request has completed.
                FisResult result = new FisRestClient($"http://127.0.0.1:{port}/fis/", "FirmwareCpe").GetFirmwareAsync("12.24").Result;

                Assert.Equal(Result.Succeeded, result.Result);
                Assert.Equal("Yealink", Assert.Single(result.FisData).Vendor);
            }
        }
    }
}

/*
 * Runs Web's HTTP helpers against an HttpListener on a loopback port, with the server side on a
 * Task.Run thread. Login must return the body and the session cookie, with an expiry more than
 * nine years ahead. DownloadFile must write a successful body, and answer false with no file for a
 * 404 or an empty port. GetBytes must read a whole body, and when the server closes early it must
 * return an empty array and cancel the token source.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
using Zalrazo.Utilities;

namespace Zalrazo.Tests
{
    public class WebTests
    {
        /// <summary>
        /// Binding to port 0 lets the OS pick a free loopback port, and the listener stops at once
        /// so the test's HttpListener can take that port.
        /// </summary>
        static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        [Fact]
        public void LoginGivesTheAnswerAndKeepsTheSessionCookie()
        {
            string prefix = "http://127.0.0.1:" + FreePort() + "/";
            var cookies = new CookieContainer();
            using (var listener = new HttpListener())
            {
                listener.Prefixes.Add(prefix);
                listener.Start();
                Task.Run(() =>
                {
                    var context = listener.GetContext();
                    // The server answers one request and echoes the posted form into the JSON,
                    // which shows the dictionary was sent as uuid=m1.
                    string form = new StreamReader(context.Request.InputStream).ReadToEnd();
                    // An unrelated cookie comes first, so the name assertion shows Login picks
                    // SALTSESS12 rather than simply the first cookie.
                    context.Response.AppendCookie(new Cookie("other", "1", "/"));
                    context.Response.AppendCookie(new Cookie("SALTSESS12", "s3ss", "/"));
                    byte[] body = Encoding.ASCII.GetBytes("{\"user\":{\"_id\":\"42\"},\"form\":\"" + form + "\"}");
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                });

                // The same CookieContainer goes to the handler and to Login, and the chosen cookie
                // comes back through the out parameter.
                string json = Web.Login(new HttpClient(new HttpClientHandler { CookieContainer = cookies }), prefix + "cos/o.x?func=verify",
                    new Dictionary<string, string> { { "uuid", "m1" } }, cookies, out Cookie cookie);

                Assert.Equal("{\"user\":{\"_id\":\"42\"},\"form\":\"uuid=m1\"}", json);
                Assert.Equal("SALTSESS12", cookie.Name);
                Assert.Equal("s3ss", cookie.Value);
                // A session cookie is given an expiry ahead, so it is kept.
                Assert.True(cookie.Expires > DateTime.Now.AddYears(9));
            }
        }

        [Fact]
        public void DownloadFileWritesTheBody()
        {
            string prefix = "http://127.0.0.1:" + FreePort() + "/";
            string path = Path.GetTempFileName();
            using (var listener = new HttpListener())
            {
                listener.Prefixes.Add(prefix);
                listener.Start();
                Task.Run(() =>
                {
                    var context = listener.GetContext();
                    byte[] body = Encoding.ASCII.GetBytes("PK zip " + context.Request.Url.AbsolutePath);
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                });

                Assert.True(Web.DownloadFile(new HttpClient(), prefix + "olf/olflib.zip", path));
            }

            Assert.Equal("PK zip /olf/olflib.zip", File.ReadAllText(path));
            File.Delete(path);
        }

        [Fact]
        public void DownloadFileAnswersFalseForAnErrorPage()
        {
            string prefix = "http://127.0.0.1:" + FreePort() + "/";
            // A fresh name is used instead of GetTempFileName, which would create the file and
            // defeat the File.Exists check.
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".zip");
            using (var listener = new HttpListener())
            {
                listener.Prefixes.Add(prefix);
                listener.Start();
                Task.Run(() =>
                {
                    var context = listener.GetContext();
                    context.Response.StatusCode = 404;
                    byte[] body = Encoding.ASCII.GetBytes("<html>Not Found</html>");
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                });

                Assert.False(Web.DownloadFile(new HttpClient(), prefix + "olf/olflib.zip", path));
            }

            Assert.False(File.Exists(path));
        }

        static HttpClient RefererClient()
        {
            var client = new HttpClient();
            client.DefaultRequestHeaders.Add("referer", "http://127.0.0.1/");
            return client;
        }

        static BackgroundWorker ProgressWorker() => new BackgroundWorker { WorkerReportsProgress = true };

        [Fact]
        public async Task GetBytesDownloadsTheWholeBody()
        {
            string prefix = "http://127.0.0.1:" + FreePort() + "/";
            using (var listener = new HttpListener())
            {
                listener.Prefixes.Add(prefix);
                listener.Start();
                Task.Run(() =>
                {
                    // The loop keeps answering, so GetBytes may make more than one request, and
                    // each one gets the same body with its Content-Length.
                    while (listener.IsListening)
                    {
                        var context = listener.GetContext();
                        byte[] body = Encoding.ASCII.GetBytes("PK update");
                        context.Response.ContentLength64 = body.Length;
                        context.Response.OutputStream.Write(body, 0, body.Length);
                        context.Response.Close();
                    }
                });

                // GetBytes runs on another thread, and WhenAny with a ten-second delay turns a
                // hang into a failed assertion.
                var download = Task.Run(() => Web.GetBytes(RefererClient(), prefix + "setup.zip", new CancellationTokenSource(), ProgressWorker(), 0, 100, 100));

                Assert.Same(download, await Task.WhenAny(download, Task.Delay(10000)));
                Assert.Equal("PK update", Encoding.ASCII.GetString(await download));
            }
        }

        [Fact]
        public async Task GetBytesStopsWhenTheServerGoesAway()
        {
            string prefix = "http://127.0.0.1:" + FreePort() + "/";
            var cancel = new CancellationTokenSource();
            // There is no using block here because the server task closes the listener itself.
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            Task.Run(() =>
            {
                var context = listener.GetContext();
                // The response promises nine bytes but closes with none, then the listener closes,
                // so no later request is answered.
                context.Response.ContentLength64 = 9;
                context.Response.Close();
                listener.Close();
            });

            var download = Task.Run(() => Web.GetBytes(RefererClient(), prefix + "setup.zip", cancel, ProgressWorker(), 0, 100, 100));

            Assert.Same(download, await Task.WhenAny(download, Task.Delay(10000)));
            // The expected outcome is an empty array and a cancelled token source, not an
            // exception.
            Assert.Empty(await download);
            Assert.True(cancel.IsCancellationRequested);
        }

        [Fact]
        public void DownloadFileAnswersFalseWhenNothingAnswers()
        {
            // Nothing listens on the port picked, so the connection fails, and DownloadFile must
            // turn that into false.
            Assert.False(Web.DownloadFile(new HttpClient(), "http://127.0.0.1:" + FreePort() + "/olf/olflib.zip", Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".zip")));
        }
    }
}

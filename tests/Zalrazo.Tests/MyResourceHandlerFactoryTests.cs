/*
 * Builds book folders under a fresh temporary directory, deleted in Dispose, and asks
 * MyResourceHandlerFactory for handlers by file URL. An encrypted page under an OEBPS folder
 * holding spacer8.gif must come back decrypted in a text/html ResourceHandler. The spacer itself,
 * browse.html beside OEBPS and an index.html at the top with no spacer must all get null.
 */
using System;
using System.IO;
using CefSharp;
using Xunit;

namespace Zalrazo.Tests
{
    public class MyResourceHandlerFactoryTests : IDisposable
    {
        class Request : IRequest
        {
            public string Url { get; set; }
        }

        readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
        readonly MyResourceHandlerFactory _factory = new MyResourceHandlerFactory(null);

        public void Dispose() => Directory.Delete(_dir, true);

        /// <summary>
        /// The path becomes an absolute file URI with a fragment appended, so the expected results
        /// must hold for a URL carrying one; the other arguments are null.
        /// </summary>
        IResourceHandler Get(string path) => _factory.GetResourceHandler(null, null, null, new Request { Url = new Uri(path).AbsoluteUri + "#_pg_pg-3" });

        [Fact]
        public void BookFileIsServedDecrypted()
        {
            // Parent gives back the OEBPS folder, because text is created beneath it.
            string oebps = Directory.CreateDirectory(Path.Combine(_dir, "ab12", "OEBPS", "text")).Parent.FullName;
            OpenSSLHelperTests.WriteSpacer(Path.Combine(oebps, "spacer8.gif"), "book-key-7");
            OpenSSLHelperTests.WriteEncrypted(Path.Combine(oebps, "text", "page 1.html"), "<p>Bab 1</p>", "book-key-7");

            var handler = (ResourceHandler)Get(Path.Combine(oebps, "text", "page 1.html"));

            Assert.Equal("text/html", handler.MimeType);
            Assert.Equal("<p>Bab 1</p>", new StreamReader(handler.Stream).ReadToEnd());
        }

        [Fact]
        public void SpacerBrowseHtmlAndFilesWithoutSpacerPassThrough()
        {
            string oebps = Directory.CreateDirectory(Path.Combine(_dir, "ab12", "OEBPS")).FullName;
            OpenSSLHelperTests.WriteSpacer(Path.Combine(oebps, "spacer8.gif"), "book-key-7");
            File.WriteAllText(Path.Combine(_dir, "ab12", "browse.html"), "<html></html>");
            File.WriteAllText(Path.Combine(_dir, "index.html"), "<html></html>");

            Assert.Null(Get(Path.Combine(oebps, "spacer8.gif")));
            Assert.Null(Get(Path.Combine(_dir, "ab12", "browse.html")));
            Assert.Null(Get(Path.Combine(_dir, "index.html")));
        }
    }
}

/*
 * Wraps HttpClient and WebClient calls in blocking helpers that mostly log and swallow errors,
 * returning an empty string, false or an empty array instead of throwing. Callers pass in the
 * HttpClient. Get and GetBytes add a referer from configuration to its default headers once. Get,
 * GetBytes and CheckConnection add TLS 1.1 and 1.2 to the process-wide ServicePointManager
 * protocols. DownloadEpub streams to a temporary file and reports progress up to 50 on the book
 * object. GetBytes buffers in memory with resumable Range requests and reports through a
 * BackgroundWorker.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Newtonsoft.Json;

namespace Zalrazo.Utilities
{
    public static class Web
    {
        /// <summary>
        /// Posts the form fields to url and returns the response body. It then looks in cookies for
        /// the first cookie for that address whose name begins with SALTSESS and hands it back
        /// through cookie. This only finds something if cookies is the container the client's
        /// handler fills. On failure it returns an empty string and a new empty Cookie rather than
        /// null.
        /// </summary>
        public static string Login(HttpClient client, string url, Dictionary<string, string> parameters, CookieContainer cookies, out Cookie cookie)
        {
            try
            {
                if (parameters == null)
                    parameters = new Dictionary<string, string>();

                FormUrlEncodedContent formUrlEncodedContent = new FormUrlEncodedContent(parameters);

                // .Result blocks the calling thread until the response arrives. An HTTP error
                // status doesn't throw here, so an error body is returned like any other.
                HttpResponseMessage result = client.PostAsync(url, formUrlEncodedContent).Result;

                var uri = new Uri(url);
                // GetCookies(uri) yields only cookies matching the host and path of url.
                IEnumerable<Cookie> responseCookies = cookies.GetCookies(uri).Cast<Cookie>();
                cookie = responseCookies.Where(c => c.Name.StartsWith("SALTSESS")).FirstOrDefault();				
				
				/* Extend cookie expiry date */
				if(cookie != null){
					DateTime expiryDate = cookie.Expires;
					DateTime now = DateTime.Now;
					// A cookie with no expiry has Expires at DateTime.MinValue and Expired false,
					// so it passes this test and gets an expiry ten years from now. A cookie with
					// a future expiry fails the second test and is left alone.
					if(!cookie.Expired && DateTime.Compare(expiryDate, now) <= 0){
						cookie.Expires = now.AddYears(10);
					}
				}

                string response = result.Content.ReadAsStringAsync().Result;
                return response;
            }
            catch (Exception ex)
            {
                string message = "Exception in Login() of Web.cs in Utilities";
                Log.Instance.Error(ex, message);
                cookie = new Cookie();
                return string.Empty;
            }
        }

        /// <summary>
        /// Same blocking form post as Login, without cookies. Null parameters post an empty form,
        /// and any exception, including one wrapped by .Result, yields an empty string.
        /// </summary>
        public static string Post(HttpClient client, string url, Dictionary<string, string> parameters = null)
        {
            try
            {
                if (parameters == null)
                    parameters = new Dictionary<string, string>();

                FormUrlEncodedContent formUrlEncodedContent = new FormUrlEncodedContent(parameters);

                HttpResponseMessage result = client.PostAsync(url, formUrlEncodedContent).Result;

                string response = result.Content.ReadAsStringAsync().Result;
                return response;
            }
            catch (Exception ex)
            {
                string message = "Exception in Post() of Web.cs in Utilities";
                Log.Instance.Error(ex, message);

                return string.Empty;
            }
        }

        /// <summary>
        /// Sends the caller's request with its own method and headers. An HttpRequestMessage can be
        /// sent only once, so a second call with the same request throws and returns an empty
        /// string.
        /// </summary>
        public static string Post(HttpClient client, HttpRequestMessage request)
        {
            try
            {
                HttpResponseMessage result = client.SendAsync(request).Result;
                string response = result.Content.ReadAsStringAsync().Result;
                return response;
            }
            catch (Exception ex)
            {
                string message = "Exception in Post(request) of Web.cs in Utilities";
                Log.Instance.Error(ex, message);

                return string.Empty;
            }
        }

        public static string Get(HttpClient client, string url)
        {
            // Checked first so that repeated calls don't add a second referer to the shared
            // client's defaults.
            if(!client.DefaultRequestHeaders.Contains("referer"))
				client.DefaultRequestHeaders.Add("referer", Config.GetValue("CurrentDomainUrl"));
            
            try
            {
                // The |= only adds TLS 1.1 and 1.2 to the protocols already enabled. It affects
                // every later connection in the process, not just this client.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

                // GetStringAsync throws on a non-success status, so an error page gives an empty
                // string here, unlike Post.
                string content = client.GetStringAsync(url).Result;

                return content;
            }
            catch (Exception ex)
            {
                string message = "Exception in Get() of Web.cs in Utilities";
                Log.Instance.Error(ex, message);

                return string.Empty;
            }
        }

        /// <summary>
        /// Streams url into a .tmp file beside downloadPath and renames it into place only after
        /// the whole body is read, so downloadPath never holds a partial file. Progress on
        /// bookObject climbs to 50 during the transfer. It returns false on cancellation or any
        /// failure.
        /// </summary>
        public async static Task<bool> DownloadEpub(HttpClient client, string url, string downloadPath, CancellationTokenSource ct, BookInfoObject bookObject)
        {
            bool isDownloadedSuccessfully = false;
            // Path.ChangeExtension swaps the extension, so book.epub downloads into book.tmp in
            // the same folder.
            string tempPath = Path.ChangeExtension(downloadPath, ".tmp");

            try
            {
                // ResponseHeadersRead returns as soon as the headers arrive, so the body is read
                // in chunks below rather than buffered whole in memory.
                using (HttpResponseMessage response = client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead).Result)
                using (var outputStream = File.Create(tempPath))
                {
                    response.EnsureSuccessStatusCode();

                    var headers = response.Content.Headers;
                    // ContentLength is null when the server sends no length. Then both progress
                    // branches below compare false and progress never changes.
                    var totalBytes = headers.ContentLength;
                    using (var contentStream = await response.Content.ReadAsStreamAsync())
                    {
                        long totalRead = 0;
                        var buffer = new byte[4096 * 4];
                        bool isMoreToRead = true;
                        do
                        {
                            if (ct.IsCancellationRequested)
                            {
                                if (File.Exists(tempPath))
                                    File.Delete(tempPath);
                                return false;
                            }

                            int read = await contentStream.ReadAsync(buffer, 0, buffer.Length);

                            if (read == 0)
                            {
                                isMoreToRead = false;
                            }
                            else
                            {
                                var data = new byte[read];
                                buffer.ToList().CopyTo(0, data, 0, read);

                                outputStream.Write(data, 0, data.Length);

                                totalRead += read;
                                // With 2,000,000 total bytes, after 500,000 read this gives 500000
                                // / 2000000 * 50 = 12.5. Convert.ToInt32 rounds that to even,
                                // giving 12. Once all bytes are read, progress is set to exactly
                                // 50.
                                if (totalRead >= totalBytes)
                                {
                                    bookObject.DownloadProgress = 50;
                                }
                                else if (totalBytes != null)
                                {
                                    double progressInPercentage = ((double)totalRead / totalBytes.Value) * 50;
                                    bookObject.DownloadProgress = Convert.ToInt32(progressInPercentage);
                                }
                            }

                        }
                        while (isMoreToRead);
                    }
                }

                // File.Move throws if downloadPath already exists. That lands in the catch, which
                // deletes the temp file and returns false.
                File.Move(tempPath, downloadPath);

                isDownloadedSuccessfully = true;
            }
            catch (Exception ex)
            {
                if (File.Exists(tempPath))
                    File.Delete(tempPath);

                string message = "Exception in DownloadEpub() of Web.cs in Utilities. Url = " + url + ". Progress = " + bookObject.DownloadProgress;
                Log.Instance.Error(ex, message);

                isDownloadedSuccessfully = false;
            }

            return isDownloadedSuccessfully;
        }

        /// <summary>
        /// Downloads url fully into memory and returns its bytes, reporting progress between
        /// minProgress and maxProgress through worker. It returns an empty array if the length is
        /// unknown or zero, or once cancellation is requested. The first header request sits
        /// outside any try, so its failures, including a non-success status, propagate to the
        /// caller.
        /// </summary>
        public async static Task<Byte[]> GetBytes(HttpClient client, string url, CancellationTokenSource ct, System.ComponentModel.BackgroundWorker worker, int minProgress, int maxProgress, int progressRange)
        {
            if (!client.DefaultRequestHeaders.Contains("referer"))
                client.DefaultRequestHeaders.Add("referer", Config.GetValue("CurrentDomainUrl"));

            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

            long totalRead = 0;
            var buffer = new byte[1024];
            bool isMoreToRead = true;

            MemoryStream outputStream = new MemoryStream();

            // This first GET reads only the headers to learn the total length. It is disposed at
            // once, and the body comes through the ranged requests below.
            HttpResponseMessage headerResponse = client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct.Token).Result;
            headerResponse.EnsureSuccessStatusCode();
            var headerResponseHeaders = headerResponse.Content.Headers;
            var totalBytes = headerResponseHeaders.ContentLength;
            headerResponse.Dispose();

            // Convert.ToInt32 maps a null length to 0 and throws OverflowException for a length
            // above int.MaxValue, which propagates from here.
            outputStream.Capacity = Convert.ToInt32(totalBytes);

            if (totalBytes == null || totalBytes < 1)
            {
                // Cancel the download when no response
                ct.Cancel();
                return new byte[0];
            }

            // Each attempt sends a Range request that starts at the bytes already buffered, so a
            // failed attempt resumes where it stopped. Exceptions are swallowed and the loop tries
            // again until the download completes, or is cancelled as above when an attempt fails
            // without reading anything.
            while (true)
            {
                if (ct.IsCancellationRequested)
                    return new byte[0];

                long bufferedBeforeAttempt = outputStream.Length;

                try
                {
                    HttpRequestMessage request = new HttpRequestMessage();
                    request.RequestUri = new Uri(url);
                    // Asks for bytes from the buffered count up to totalBytes. With 1,000 bytes
                    // total and 400 buffered, this sends Range: bytes=400-1000. HTTP treats an end
                    // past the last byte as the end of the content.
                    request.Headers.Range = new RangeHeaderValue(outputStream.Length, totalBytes);

                    using (HttpResponseMessage response = client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct.Token).Result)
                    using (Stream contentStream = await response.Content.ReadAsStreamAsync())
                    {
                        do
                        {
                            if (ct.IsCancellationRequested)
                                return new byte[0];

                            int read = await contentStream.ReadAsync(buffer, 0, buffer.Length);

                            if (read == 0)
                            {
                                isMoreToRead = false;
                            }
                            else
                            {
                                var data = new byte[read];
                                buffer.ToList().CopyTo(0, data, 0, read);

                                outputStream.Write(data, 0, data.Length);

                                totalRead += read;
                                // totalRead grows with every chunk across attempts, in step with
                                // outputStream.Length. With minProgress 10, progressRange 40 and
                                // 250 of 1,000 bytes read, it reports 10 + 10 = 20. Reaching the
                                // total reports maxProgress directly.
                                if (totalRead >= totalBytes)
                                {
                                    worker.ReportProgress(maxProgress);
                                }
                                else
                                {
                                    double progressInPercentage = ((double)totalRead / totalBytes.Value) * progressRange;
                                    worker.ReportProgress(minProgress + Convert.ToInt32(progressInPercentage));
                                }
                            }
                        }
                        while (isMoreToRead);

                        // ToArray copies the buffered bytes out before the stream is disposed.
                        byte[] results = outputStream.ToArray();

                        outputStream.Dispose();

                        return results;
                    }
                }
                catch (Exception)
                {
                    if (outputStream.Length == bufferedBeforeAttempt)
                        ct.Cancel();
                }
            }
        }

        /// <summary>
        /// Reads the whole body into memory and then writes it to path, replacing any existing
        /// file. A non-success status throws before anything is written, so the method returns
        /// false.
        /// </summary>
        public static bool DownloadFile(HttpClient client, string url, string path)
        {
            try
            {
                using (HttpResponseMessage response = client.GetAsync(url).Result)
                using (HttpContent content = response.Content)
                {
                    response.EnsureSuccessStatusCode();
                    var buffer = content.ReadAsByteArrayAsync().Result;
                    File.WriteAllBytes(path, buffer);
                }

                return true;
            }
            catch (Exception ex)
            {
                string message = "Exception at DownloadFile(client) of Web.cs in Utilities. Url = " + url;
                Log.Instance.Error(ex, message);

                return false;
            }
        }

        public static bool DownloadFile(string url, string path)
        {
            // Uses a fresh WebClient for each call, logs the start and the success at info level,
            // and returns false after logging any failure.
            Log.Instance.Info($"Begin downloading file from: {url}, to: {path}");

            using (WebClient client = new WebClient())
            {
                try
                {
                    client.DownloadFile(url, path);

                    Log.Instance.Info("Download is successful.");

                    return true;
                }
                catch (Exception ex)
                {
                    string message = "Exception at DownloadFile() of Web.cs in Utilities. Url = " + url + ", path = " + path;
                    Log.Instance.Error(ex, message);

                    return false;
                }
            }
        }

        /// <summary>
        /// Returns the page text, or an empty string on any failure, without logging. An empty
        /// result therefore stands both for an error and for an empty page.
        /// </summary>
        public static string DownloadHtml(string url)
        {
            using (WebClient client = new WebClient())
            {
                try
                {
                    string content = client.DownloadString(url);

                    return content;
                }
                catch (Exception)
                {
                    return string.Empty;
                }
            }
        }

        /// <summary>
        /// Unlike Get, this never checks the status code, so an error page's body comes back as
        /// ordinary text.
        /// </summary>
        public static string DownloadHtml(HttpClient client, string url)
        {
            try
            {
                using (HttpResponseMessage response = client.GetAsync(url).Result)
                using (HttpContent content = response.Content)
                {
                    string html = content.ReadAsStringAsync().Result;
                    return html;
                }                
            }
            catch (Exception ex)
            {
                string message = "Exception at DownloadHtml(client) of Web.cs in Utilities. Url = " + url;
                Log.Instance.Error(ex, message);

                return string.Empty;
            }
        }

        /// <summary>
        /// Opens a read stream to url and disposes it at once, so only reaching the server with a
        /// success response matters. Any exception, such as a name lookup failure or an HTTP error
        /// status, gives false.
        /// </summary>
        public static bool CheckConnection(string url)
        {
            try
            {
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

                using (WebClient client = new WebClient())
                using (client.OpenRead(url))
                {
                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Sends a HEAD request and returns the file name from Content-Disposition with its quotes
        /// stripped. For example, attachment; filename="book.epub" gives book.epub. Any failure
        /// returns an empty string.
        /// </summary>
        public static string GetDownloadFileName(HttpClient client, string url)
        {
            HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Head, url);
            HttpResponseMessage response = new HttpResponseMessage();

            try
            {
                using (HttpResponseMessage responseRequestMessage = client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead).Result)
                {
                    // Copied to the outer variable so that the catch can serialize the response
                    // into the log message.
                    response = responseRequestMessage;

                    responseRequestMessage.EnsureSuccessStatusCode();

                    var headers = responseRequestMessage.Content.Headers;

                    // Check if session is expired
                    var mediaType = headers.ContentType.MediaType;
                    // An HTML reply is flagged in the application-wide properties as a session
                    // timeout, and the method then still goes on to read Content-Disposition.
                    if (mediaType == "text/html")
                        Application.Current.Properties["IsSessionTimeout"] = "1";

                    var contentDisposition = headers.ContentDisposition;

                    // If the response has no Content-Disposition header, this access throws and
                    // the catch returns an empty string.
                    var fileName = contentDisposition.FileName.Replace("\"", "");

                    return fileName;
                }           
            }
            catch (Exception ex)
            {
                string message = "Exception at GetDownloadFileName() of Web.cs in Utilities. Url = " + url + ", response (in JSON format):" + Environment.NewLine + JsonConvert.SerializeObject(response);
                Log.Instance.Error(ex, message);

                return string.Empty;
            }
        }
    }
}

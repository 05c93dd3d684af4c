/*
 * Moves files from HTTP servers or network shares to disk, uploads byte arrays, and probes remote
 * sizes and version headers. DownloadAsync drives the HTTP path. It truncates the target file and
 * loops over range requests built by CreateDownloadRequest and streamed by ProcessDownloadRequest.
 * Each attempt hands back how many bytes are on disk, so the next attempt can ask for the rest.
 * DownloadAsyncFromNas and GetDownloadSizeFromNas open a NasConnection with shared credentials and
 * read the file as a Windows path. Either download can write a ".hash" marker after success, and
 * VerifyFileExists later requires that marker.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using log4net;

namespace SphinxLib.Network
{
    public class FileDownloader
    {
        /// <summary>
        /// Carries one attempt's outcome and the byte count written so far, so DownloadAsync knows
        /// where the next range request starts.
        /// </summary>
        private class DownloadReturnValue
        {
            public ReturnValues Value { get; set; }
            public long TotalProgress { get; set; }
        }

        public class DownloadOptions
        {
            public DownloadOptions(string path, string url, string filename)
            {
                Path = path;
                Url = url;
                Filename = filename;
            }

            public string Path { get; }
            public string Url { get; }
            public string Filename { get; }
            /// <summary>
            /// Optional, because every report call is null-checked.
            /// </summary>
            public IProgress<ProcessProgress> Progress { get; set; }
            public int TimeOut { get; set; } = 30000; // ms
            /// <summary>
            /// When set, a ".hash" marker containing "ok" is written after a complete download,
            /// which VerifyFileExists then accepts.
            /// </summary>
            public bool ConfirmationFile { get; set; }
            /// <summary>
            /// Defaults to a token that never cancels.
            /// </summary>
            public CancellationToken CancellationToken { get; set; }
        }

        public enum ReturnValues
        {
            Success,
            IOException,
            WebException,
            ObjectDisposedException,
            UnspecificException,
            WrongHTTPStatusCode,
            DestinationPathDoesNotExist,
            Canceled
        }

        private static readonly ILog Log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Stands in as the progress total when the response gives no positive Content-Length.
        /// </summary>
        private const int DefaultTotalSize = 2000000000;
        /// <summary>
        /// Progress is reported once more than this many bytes arrive since the last report. With 1
        /// MiB reads that is after 48 reads (50,331,648 bytes).
        /// </summary>
        private const int DefaultChunkSize = 50000000; // bytes
        /// <summary>
        /// 1,048,576 bytes, used both for the FileStream buffers and for each read buffer.
        /// </summary>
        private const int BUFFER_SIZE = 1024 * 1024;

        static FileDownloader()
        {
            // Applies process-wide to service points created afterwards, so up to 8 parallel
            // connections per host are allowed instead of the framework default.
            ServicePointManager.DefaultConnectionLimit = 8;
        }

        private static string MaskCredentials(string url)
        {
            // Replaces everything between the scheme and an "@" before the first slash with "***",
            // so logged URLs hide embedded user info.
            return url == null ? null : Regex.Replace(url, @"(http(?:s)?://)[^/]+@", "$1***@");
        }

        public static bool VerifyFileExists(string path, string filename)
        {
            // The marker must exist and be non-empty. A file whose download was interrupted has no
            // marker, because both download methods delete it before writing.
            string file = path + "\\" + filename;
            string confirmationFile = file + ".hash";
            if (File.Exists(file))
            {
                if (File.Exists(confirmationFile))
                {
                    FileInfo confirmationInfo = new FileInfo(confirmationFile);
                    if (confirmationInfo.Length > 0L)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        public static async Task<bool> UploadAsync(string url, string name, byte[] bytes, string experience = null)
        {
            try
            {
                WebRequest request = WebRequest.Create(url);
                request.Headers.Add("name", name);
                if (!string.IsNullOrEmpty(experience))
                {
                    request.Headers.Add("exp", experience);
                }
                request.Method = "POST";
                // ContentLength must be set before GetRequestStream, and the whole array is
                // written in one call.
                request.ContentLength = bytes.Length;
                request.Timeout = 60000; // 1 Minute
                using (Stream requestStream = request.GetRequestStream())
                {
                    requestStream.Write(bytes, 0, bytes.Length);
                }

                try
                {
                    using (WebResponse response = await request.GetResponseAsync())
                    {
                        HttpStatusCode status = ((HttpWebResponse) response).StatusCode;
                        // Error statuses normally surface as a WebException from GetResponseAsync.
                        // This check catches other non-200 answers such as 201.
                        if (status != HttpStatusCode.OK)
                        {
                            Log.Warn($"Couldn't upload {name} to {url}, status was: {status}");
                            return false;
                        }
                    }
                }
                catch (WebException e)
                {
                    Log.Warn("Couldn't upload " + name + " to " + url, e);
                    return false;
                }
            }
            catch (Exception e)
            {
                Log.Warn("An Exception occured while uploading " + name + " to " + url, e);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns -1 both on failure and when the server sends no Content-Length, so callers
        /// cannot tell the two apart.
        /// </summary>
        public static async Task<long> GetDownloadSize(string url)
        {
            WebRequest webRequest = WebRequest.Create(url);
            webRequest.Method = "HEAD";
            Regex credRex = new Regex(@"http(?:s)?://([^/]+)@");
            Match credMatch = credRex.Match(url);
            if(credMatch.Success && credMatch.Groups.Count == 2)
            {
                string credential = credMatch.Groups[1].Value;
                // The user-info part of the URL is sent as Basic authorization, base64 of its
                // bytes in the system default encoding.
                string encodedAuthentication = Convert.ToBase64String(Encoding.Default.GetBytes(credential));
                webRequest.Headers.Add(HttpRequestHeader.Authorization, "Basic " + encodedAuthentication);
            }
            webRequest.Timeout = 10000; // 10seconds

            try
            {
                using (HttpWebResponse response = (HttpWebResponse) await webRequest.GetResponseAsync())
                {
                    return response.ContentLength;
                }
            }
            catch (Exception e)
            {
                Log.Warn("Couldn't fetch download size for [" + MaskCredentials(url) + "]", e);
            }

            return -1L;
        }

        public static async Task<long> GetDownloadSizeFromNas(string url)
        {
            // Turns a forward-slash share URL into a UNC path, and opens the connection on its
            // directory only while the length is read. The method awaits nothing, so it completes
            // synchronously.
            url = url.Replace("/", "\\");
            NetworkCredential networkCredential = GetNetworkCredential();

            using (new NasConnection(Path.GetDirectoryName(url), networkCredential))
            {
                return new FileInfo(url).Length;
            }
        }

        private static NetworkCredential GetNetworkCredential()
        {
            NetworkCredential networkCredential = new NetworkCredential(SphinxRepository.Obfuscator.RepoC,
                SphinxRepository.Obfuscator.NasC);
            return networkCredential;
        }

        public static async Task<ReturnValues> DownloadAsync(DownloadOptions opt)
        {
            try
            {
                if (!Directory.Exists(opt.Path))
                {
                    Log.Warn("Path doesn't exists: " + opt.Path + ", canceling download");
                    // Only opt.Path must exist. Subfolders inside Filename are created next.
                    return ReturnValues.DestinationPathDoesNotExist;
                }

                string file = opt.Path + "\\" + opt.Filename;

                string directory = Path.GetDirectoryName(file);
                if (!string.IsNullOrEmpty(directory))
                    Directory.CreateDirectory(directory);

                // File.Create truncates an existing file, so resuming works only within one call,
                // and the old marker goes first: it would vouch for the truncated file.
                File.Delete(file + ".hash");
                using (FileStream stream = File.Create(file, BUFFER_SIZE))
                {
                    // Bytes already in the file. The value is passed to each attempt and replaced
                    // by what the attempt reports.
                    long totalProgress = 0L;

                    DownloadReturnValue downloadReturn = null;
                    // Allows up to 10 attempts in a row. Any attempt that advances the byte count
                    // resets the counter, so a slow but moving download is not abandoned.
                    DownloadRetry downloadRetry = new DownloadRetry(10);
                    while (downloadRetry.TryCount())
                    {
                        // either start or resume download
                        if (opt.CancellationToken.IsCancellationRequested)
                        {
                            return ReturnValues.Canceled;
                        }

                        // On the first pass totalProgress is 0 and no Range header is sent. Later
                        // passes ask for the bytes after those held.
                        var request = CreateDownloadRequest(opt.Url, opt.TimeOut, totalProgress);

                        downloadReturn = await ProcessDownloadRequest(opt.Url, opt.Progress, request, stream, totalProgress, opt.CancellationToken);
                        if (downloadReturn.Value == ReturnValues.WrongHTTPStatusCode)
                        {
                            // Not retried, since another request would get the same answer.
                            return ReturnValues.WrongHTTPStatusCode;
                        }

                        if (downloadReturn.Value == ReturnValues.Success)
                        {
                            break;
                        }

                        // if we're able to resume? can download then start at downloadReturn.progress
                        if (totalProgress != downloadReturn.TotalProgress)
                        {
                            // For example, if totalProgress was 0 and the attempt reached
                            // 5,000,000 bytes before failing, the counter resets and the next
                            // request starts at byte 5,000,000. An attempt that added nothing uses
                            // up a try.
                            downloadRetry.Reset();
                            Log.Info($"Reseting download retry as we a making progress {totalProgress} != {downloadReturn.TotalProgress}");
                        }
                        totalProgress = downloadReturn.TotalProgress;
                        Log.Info($"Download progess wasn't successful {downloadReturn.Value}, try to resume from {downloadReturn.TotalProgress}, after delay of {downloadRetry.Count * downloadRetry.Count}s");
                        // The delay grows with the square of the count, e.g. 9,000 ms when Count
                        // is 3. A cancel during the wait throws TaskCanceledException, which the
                        // outer catch turns into Canceled.
                        await Task.Delay(1000*downloadRetry.Count*downloadRetry.Count, opt.CancellationToken);
                    }

                    // Reached when the retries ran out; the last failure code is returned and no
                    // marker is written.
                    if (downloadReturn != null && downloadReturn.Value != ReturnValues.Success)
                    {
                        return downloadReturn.Value;
                    }
                }

                // Written only after the file stream is closed, so the marker never exists
                // alongside a partial file.
                if (opt.ConfirmationFile)
                {
                    using (StreamWriter confirmation = new StreamWriter(File.Create(file + ".hash")))
                    {
                        await confirmation.WriteLineAsync("ok");
                    }
                }
            }
            catch (TaskCanceledException)
            {
                Log.Warn("Download canceled " + MaskCredentials(opt.Url));
                return ReturnValues.Canceled;
            }
            catch (Exception e)
            {
                Log.Warn("Exception while downloading " + MaskCredentials(opt.Url), e);
                // Exceptions that ProcessDownloadRequest does not catch land here, and are not
                // retried.
                return ReturnValues.UnspecificException;
            }

            return ReturnValues.Success;
        }

        /// <summary>
        /// Writes at the stream's current position, which after a failed attempt is the end of the
        /// bytes already held. totalProgress is a copy, and the updated count goes back in the
        /// result.
        /// </summary>
        private static async Task<DownloadReturnValue> ProcessDownloadRequest(string url, IProgress<ProcessProgress> progress, WebRequest request, FileStream stream, long totalProgress, CancellationToken cancellationToken)
        {
            try
            {
                using (HttpWebResponse response = (HttpWebResponse) request.GetResponse())
                {
                    // 200 and 206 are accepted. Error statuses usually arrive as a WebException
                    // instead, which the caller retries.
                    if (response.StatusCode != HttpStatusCode.OK && response.StatusCode != HttpStatusCode.PartialContent)
                    {
                        Log.Warn($"Wrong status code [{response.StatusCode}] while downloading {MaskCredentials(url)}");
                        return new DownloadReturnValue
                        {
                            Value = ReturnValues.WrongHTTPStatusCode,
                        };
                    }
                    // Only a 206 answer continues the bytes held; any other answer resends the whole
                    // file. The partial file is then truncated and counting restarts at zero so no
                    // bytes are duplicated.
                    if (response.StatusCode != HttpStatusCode.PartialContent)
                    {
                        // We can't resume the download on this server, destroy all progress
                        totalProgress = 0L;
                        stream.Seek(0,SeekOrigin.Begin);
                        stream.SetLength(0);
                        await stream.FlushAsync();
                    }

                    using (Stream responseStream = response.GetResponseStream())
                    {
                        // On a 206 answer Content-Length counts only the bytes sent in this
                        // response, not the whole file.
                        long size = (response.ContentLength > 0L)
                            ? response.ContentLength
                            : DefaultTotalSize;
                        byte[] buffer = new byte[BUFFER_SIZE];
                        long bytesReadReporting = 0;
                        int readBytes;
                        // The final read returns 0 and writes nothing, which ends the loop.
                        do
                        {
                            if (cancellationToken.IsCancellationRequested)
                            {
                                // The caller treats this as a failed attempt, and its cancelled
                                // delay then ends the download as Canceled.
                                return new DownloadReturnValue
                                {
                                    Value = ReturnValues.Canceled,
                                    TotalProgress = totalProgress
                                };
                            }

                            readBytes = await responseStream.ReadAsync(buffer, 0, BUFFER_SIZE);
                            stream.Write(buffer, 0, readBytes);

                            bytesReadReporting += readBytes;
                            totalProgress += readBytes;

                            if (bytesReadReporting > DefaultChunkSize)
                            {
                                // Each report passes the bytes since the previous report and the
                                // running total.
                                progress?.Report(new ProcessProgress(ProcessProgress.ProcessProgressType.Download,
                                    size, bytesReadReporting, totalProgress, ""));

                                bytesReadReporting = 0;
                            }
                        } while (readBytes > 0);

                        // Reports the remainder that stayed under the threshold, so the last total
                        // reaches the full count.
                        if (bytesReadReporting > 0L)
                        {
                            progress?.Report(new ProcessProgress(ProcessProgress.ProcessProgressType.Download, size, bytesReadReporting, totalProgress, ""));
                        }
                    }
                }
            }
            catch (IOException e)
            {
                Log.Warn("IO Exception while downloading " + MaskCredentials(url), e);
                // Returning the bytes written so far lets the next attempt resume from there
                // instead of restarting.
                return new DownloadReturnValue
                {
                    Value = ReturnValues.IOException,
                    TotalProgress = totalProgress
                };
            }
            catch (WebException e)
            {
                Log.Warn("Web Exception while downloading " + MaskCredentials(url), e);
                return new DownloadReturnValue
                {
                    Value = ReturnValues.WebException,
                    TotalProgress = totalProgress
                };
            }
            catch (ObjectDisposedException e)
            {
                Log.Warn("Object disposed while downloading " + MaskCredentials(url), e);
                return new DownloadReturnValue
                {
                    Value = ReturnValues.ObjectDisposedException,
                    TotalProgress = totalProgress
                };
            }


            // TotalProgress stays 0 here because DownloadAsync stops on Success without reading
            // it.
            return new DownloadReturnValue
            {
                Value = ReturnValues.Success,
            };
        }

        public static async Task<ReturnValues> DownloadAsyncFromNas(DownloadOptions opt)
        {

            try
            {
                // Turns the share URL into a UNC path, and keeps the connection open for both
                // streams.
                string url = opt.Url.Replace("/", "\\");
                NetworkCredential networkCredential = GetNetworkCredential();
                using (new NasConnection(Path.GetDirectoryName(url), networkCredential))
                {
                    // Sequential scan and asynchronous I/O match the single forward async copy.
                    FileOptions fileOptions = FileOptions.Asynchronous | FileOptions.SequentialScan;

                    using (FileStream sourceStream = new FileStream(url, FileMode.Open, FileAccess.Read, FileShare.Read, BUFFER_SIZE, fileOptions))
                    {
                        // The old marker would vouch for the file that FileMode.Create truncates.
                        File.Delete(opt.Path + "\\" + opt.Filename + ".hash");
                        using (FileStream destinationStream = new FileStream(opt.Path + "\\" + opt.Filename, FileMode.Create, FileAccess.Write, FileShare.None, BUFFER_SIZE, fileOptions))
                        {
                            // This extension logs and rethrows its exceptions, including
                            // cancellation, so a copy that stops early gets no marker.
                            await sourceStream.CopyToAsync(destinationStream, opt.Progress, opt.CancellationToken, BUFFER_SIZE).ConfigureAwait(false);
                        }
                    }
                }


                if (opt.ConfirmationFile)
                {
                    using (StreamWriter confirmation = new StreamWriter(File.Create(opt.Path + "\\" + opt.Filename + ".hash")))
                    {
                        await confirmation.WriteLineAsync("ok");
                    }
                }
            }
            catch (OperationCanceledException)
            {
                Log.Warn("Download canceled " + opt.Url);
                return ReturnValues.Canceled;
            }
            catch (Exception e)
            {
                Log.Warn("Exception while downloading " + opt.Url, e);
                return ReturnValues.UnspecificException;
            }

            return ReturnValues.Success;
        }

        private static WebRequest CreateDownloadRequest(string url, int aTimeOut, long startingRange)
        {
            HttpWebRequest httpWebRequest = (HttpWebRequest) WebRequest.Create(url);
            httpWebRequest.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            // An empty WebProxy replaces the system default proxy, so the request goes straight to
            // the server.
            httpWebRequest.Proxy = new WebProxy();
            Regex credRex = new Regex(@"http(?:s)?://([^/]+)@");
            Match credMatch = credRex.Match(url);
            if(credMatch.Success && credMatch.Groups.Count == 2)
            {
                string credential = credMatch.Groups[1].Value;
                string encodedAuthentication = Convert.ToBase64String(Encoding.Default.GetBytes(credential));
                httpWebRequest.Headers.Add(HttpRequestHeader.Authorization, "Basic " + encodedAuthentication);
            }
            httpWebRequest.Timeout = aTimeOut;
            if (startingRange > 0)
                httpWebRequest.AddRange(startingRange);

            return httpWebRequest;
        }

        public static string DownloadBuildInformationAsync(string url)
        {
            try
            {
                WebRequest request = WebRequest.Create(url);
                // Two-second limit. Any failure returns the literal "error" rather than null, so
                // callers must check for that string.
                request.Timeout = 2000;
                try
                {
                    using (WebResponse response = request.GetResponse())
                    {
                        using (var dataStream = response.GetResponseStream())
                        using (var reader = new StreamReader(dataStream, Encoding.ASCII))
                        {
                            // The body is decoded as ASCII.
                            return reader.ReadToEnd();
                        }
                    }
                }
                catch (IOException e)
                {
                    Log.Warn("IO Exception while downloading " + url, e);
                    return "error";
                }
                catch (WebException e)
                {
                    Log.Warn("Web Exception while downloading " + url, e);
                    return "error";
                }
            }
            catch (Exception e)
            {
                Log.Warn("Exception while downloading " + url, e);
                return "error";
            }
        }

        public static async Task<string> RetrieveVersionAsync(string url)
        {
            try
            {
                WebRequest request = WebRequest.Create(url);
                request.Method = "HEAD";
                request.Timeout = 2000;
                try
                {
                    using (WebResponse response = await request.GetResponseAsync())
                    {
                        // Returns null when the response has no "Version" header, the same value
                        // returned on any failure.
                        return response.Headers.Get("Version");
                    }
                }
                catch (IOException)
                {
                    Log.Debug("IO Exception while fetching headers " + url);
                }
                catch (WebException)
                {
                    Log.Debug("Web Exception while fetching headers " + url);
                }
            }
            catch (Exception e)
            {
                Log.Debug("Exception while fetching headers " + url, e);
            }

            return null;
        }
    }
}

/*
 * Exercises FileDownloader against local HTTP servers and a share path: whole downloads with a
 * confirmation marker, refusals, resuming after a broken answer, size and version queries,
 * uploads, and copies from a share. Each test gets its own fresh temp folder, deleted with all its
 * contents in Dispose, so no file carries over between tests. Results are read through .Result,
 * which blocks until each task has ended.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using SphinxLib.Network;
using Xunit;

namespace Tests.SphinxLib
{
    /// <summary>
    /// Keeps every progress report, in order, on the reporting thread.
    /// </summary>
    public class Reports : IProgress<ProcessProgress>
    {
        public readonly List<ProcessProgress> All = new List<ProcessProgress>();
        public void Report(ProcessProgress value) => All.Add(value);
    }

    public class FileDownloaderTests : IDisposable
    {
        /// <summary>
        /// A new Guid names the folder of each test instance.
        /// </summary>
        private readonly string myFolder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
        /// <summary>
        /// 300000 bytes, each i*7 cut to 8 bits, so i=37 gives 259 and stores 3; the file is three
        /// times the 100000 bytes the broken answer delivers, so a resume must fetch the rest.
        /// </summary>
        private static readonly byte[] Content = Enumerable.Range(0, 300000).Select(i => (byte)(i * 7)).ToArray();

        public void Dispose() => Directory.Delete(myFolder, true);

        [Fact]
        public void DownloadWritesTheFileAndItsMarker()
        {
            using var web = new WebServer(context =>
            {
                // The header tells the downloader that the server accepts byte ranges.
                context.Response.Headers["Accept-Ranges"] = "bytes";
                context.Response.OutputStream.Write(Content, 0, Content.Length);
            });
            var reports = new Reports();
            // The target sits in a subfolder named sub that does not yet exist; the test expects
            // the download to create it, and asks for a confirmation marker that VerifyFileExists
            // checks.
            var options = new FileDownloader.DownloadOptions(myFolder, web.Url + "build.zip", "sub/build.zip") { ConfirmationFile = true, Progress = reports };
            Assert.False(FileDownloader.VerifyFileExists(myFolder, "sub/build.zip"));

            // On success the bytes must match, the marker must verify, and the last progress
            // report must reach the full length.
            Assert.Equal(FileDownloader.ReturnValues.Success, FileDownloader.DownloadAsync(options).Result);
            Assert.Equal(Content, File.ReadAllBytes(Path.Combine(myFolder, "sub/build.zip")));
            Assert.True(FileDownloader.VerifyFileExists(myFolder, "sub/build.zip"));
            Assert.Equal(Content.Length, reports.All.Last().TotalProgress);

            // A token cancelled before the call must give Canceled, and afterwards the marker from
            // the first download must no longer verify.
            options = new FileDownloader.DownloadOptions(myFolder, web.Url + "build.zip", "sub/build.zip") { ConfirmationFile = true, CancellationToken = new CancellationToken(true) };
            Assert.Equal(FileDownloader.ReturnValues.Canceled, FileDownloader.DownloadAsync(options).Result);
            Assert.False(FileDownloader.VerifyFileExists(myFolder, "sub/build.zip"));
        }

        [Fact]
        public void DownloadRefusesAMissingFolderAndAnUnexpectedStatus()
        {
            // Every answer is 203, a success status the downloader must still reject.
            using var web = new WebServer(context => context.Response.StatusCode = 203);
            var missing = new FileDownloader.DownloadOptions(Path.Combine(myFolder, "missing"), web.Url, "a.bin");
            // The missing folder is refused with DestinationPathDoesNotExist; the same request
            // into an existing folder reaches the server and gets WrongHTTPStatusCode.
            Assert.Equal(FileDownloader.ReturnValues.DestinationPathDoesNotExist, FileDownloader.DownloadAsync(missing).Result);
            var options = new FileDownloader.DownloadOptions(myFolder, web.Url, "a.bin");
            Assert.Equal(FileDownloader.ReturnValues.WrongHTTPStatusCode, FileDownloader.DownloadAsync(options).Result);
        }

        /// <summary>
        /// Three resume answers: 206 with and without Accept-Ranges, and 200, which resends the
        /// whole file; in every case the result must equal Content, so after a 200 the downloader
        /// must start over rather than append.
        /// </summary>
        [Theory]
        [InlineData("206 Partial Content\r\nAccept-Ranges: bytes")]
        [InlineData("206 Partial Content")]
        [InlineData("200 OK\r\nAccept-Ranges: bytes")]
        public void DownloadResumesFromTheBytesHeld(string aResumeAnswer)
        {
            // A plain socket server: its first answer breaks off after 100000 bytes.
            var server = new TcpListener(IPAddress.Loopback, 0);
            // Port 0 picks a free port, read back when the url is built.
            server.Start();
            var ranges = new ConcurrentQueue<string>();
            new Thread(() =>
            {
                // Exactly two connections are served: the broken first answer and the resume.
                for (var i = 0; i < 2; i++)
                {
                    using var client = server.AcceptTcpClient();
                    var stream = client.GetStream();
                    var request = new StringBuilder();
                    // Reads byte by byte up to the blank line ending the headers; the requests
                    // carry no body.
                    while (!request.ToString().EndsWith("\r\n\r\n"))
                    {
                        request.Append((char)stream.ReadByte());
                    }

                    // Splitting on '\n' leaves '\r' at each line end, so Trim removes it before
                    // the line is recorded; the start offset comes from that line, for example
                    // "Range: bytes=100000-\r" splits at '=' into "100000-\r", which Trim and
                    // TrimEnd('-') turn into 100000.
                    var range = request.ToString().Split('\n').FirstOrDefault(line => line.StartsWith("Range:"));
                    ranges.Enqueue(range?.Trim() ?? "none");
                    // A 200 answer resends the whole file.
                    var start = range == null || aResumeAnswer.StartsWith("200") ? 0 : int.Parse(range.Split('=')[1].Trim().TrimEnd('-'));
                    if (range == null)
                    {
                        // A chunked answer whose second chunk is garbage.
                        var head = "HTTP/1.1 200 OK\r\nAccept-Ranges: bytes\r\nTransfer-Encoding: chunked\r\nConnection: close\r\n\r\n186A0\r\n";
                        // The chunk header announces 186A0 hex, which is 100000, exactly the bytes
                        // written next; "\r\n" then closes the chunk and "broken\r\n" stands where
                        // the next size line belongs, so reading fails after 100000 bytes.
                        stream.Write(Encoding.ASCII.GetBytes(head), 0, head.Length);
                        stream.Write(Content, 0, 100000);
                        // 10 is the length of "\r\nbroken\r\n".
                        stream.Write(Encoding.ASCII.GetBytes("\r\nbroken\r\n"), 0, 10);
                    }
                    else
                    {
                        // Content-Length is what remains from start: 200000 for the 206 answers,
                        // the full 300000 for the 200 answer whose start is 0.
                        var head = $"HTTP/1.1 {aResumeAnswer}\r\nContent-Length: {Content.Length - start}\r\nConnection: close\r\n\r\n";
                        stream.Write(Encoding.ASCII.GetBytes(head), 0, head.Length);
                        stream.Write(Content, start, Content.Length - start);
                    }

                    stream.Flush();
                }
            }) { IsBackground = true }.Start();

            var url = $"http://127.0.0.1:{((IPEndPoint)server.LocalEndpoint).Port}/build.zip";
            var options = new FileDownloader.DownloadOptions(myFolder, url, "resumed.bin");
            Assert.Equal(FileDownloader.ReturnValues.Success, FileDownloader.DownloadAsync(options).Result);
            server.Stop();
            Assert.Equal(Content, File.ReadAllBytes(Path.Combine(myFolder, "resumed.bin")));
            // Exactly one request without Range and one resuming at 100000, which shows the bytes
            // of the broken answer were kept.
            Assert.Equal(new[] { "none", "Range: bytes=100000-" }, ranges);
        }

        [Fact]
        public void HeadRequestsReadSizeAndVersion()
        {
            using var web = new WebServer(context =>
            {
                // Only /versioned carries a Version header and /missing answers 404 with no body;
                // every other path announces length 5 but writes the body only for GET, so a HEAD
                // request learns the size without content.
                if (context.Request.Url.AbsolutePath == "/versioned")
                {
                    context.Response.Headers["Version"] = "1.2.3";
                }

                if (context.Request.Url.AbsolutePath == "/missing")
                {
                    context.Response.StatusCode = 404;
                    return;
                }

                context.Response.ContentLength64 = 5;
                if (context.Request.HttpMethod == "GET")
                {
                    context.Response.OutputStream.Write(Encoding.ASCII.GetBytes("build"), 0, 5);
                }
            });
            // The size is 5 where the server announces it and -1 for a 404.
            Assert.Equal(5, FileDownloader.GetDownloadSize(web.Url + "versioned").Result);
            Assert.Equal(-1, FileDownloader.GetDownloadSize(web.Url + "missing").Result);
            Assert.Equal("1.2.3", FileDownloader.RetrieveVersionAsync(web.Url + "versioned").Result);
            // No Version header gives null.
            Assert.Null(FileDownloader.RetrieveVersionAsync(web.Url + "plain").Result);
            // The body text comes back as a string, and "error" for a 404.
            Assert.Equal("build", FileDownloader.DownloadBuildInformationAsync(web.Url + "info"));
            Assert.Equal("error", FileDownloader.DownloadBuildInformationAsync(web.Url + "missing"));
        }

        [Fact]
        public void UploadSendsNameAndExperience()
        {
            var got = new ConcurrentQueue<string>();
            using var web = new WebServer(context =>
            {
                // Records method, name and exp headers and body on one line; only /ok answers 200,
                // every other path 201.
                var body = new StreamReader(context.Request.InputStream).ReadToEnd();
                got.Enqueue($"{context.Request.HttpMethod} {context.Request.Headers["name"]} {context.Request.Headers["exp"]} {body}");
                context.Response.StatusCode = context.Request.Url.AbsolutePath == "/ok" ? 200 : 201;
            });
            // Only 200 counts as success: the 201 upload must report false.
            Assert.True(FileDownloader.UploadAsync(web.Url + "ok", "me", Encoding.ASCII.GetBytes("data"), "exp1").Result);
            Assert.False(FileDownloader.UploadAsync(web.Url + "created", "me", Encoding.ASCII.GetBytes("data")).Result);
            // The second upload passes no experience value, so its exp header is absent and the
            // recorded line has two spaces.
            Assert.Equal(new[] { "POST me exp1 data", "POST me  data" }, got);
        }

        [Fact]
        public void SharesAreCopiedThroughTheirConnection()
        {
            // The share path is built from the test folder's own name under //tmp, so it points at
            // the file written next when the temp folder is /tmp.
            var share = Path.GetFileName(myFolder);
            File.WriteAllBytes(Path.Combine(myFolder, "build.bin"), Content);
            var url = "//tmp/" + share + "/build.bin";
            Directory.CreateDirectory(Path.Combine(myFolder, "out"));

            // The size read from the share equals the file's length.
            Assert.Equal(Content.Length, FileDownloader.GetDownloadSizeFromNas(url).Result);
            var reports = new Reports();
            var options = new FileDownloader.DownloadOptions(Path.Combine(myFolder, "out"), url, "copy.bin") { Progress = reports, ConfirmationFile = true };
            Assert.Equal(FileDownloader.ReturnValues.Success, FileDownloader.DownloadAsyncFromNas(options).Result);
            Assert.Equal(Content, File.ReadAllBytes(Path.Combine(myFolder, "out", "copy.bin")));
            Assert.True(FileDownloader.VerifyFileExists(Path.Combine(myFolder, "out"), "copy.bin"));
            Assert.Equal(Content.Length, reports.All.Last().TotalProgress);
            // Every progress report carries the full length as its total.
            Assert.All(reports.All, report => Assert.Equal(Content.Length, report.Total));

            // A copy that stops early is no success, and the old marker goes with the file it vouched for.
            options = new FileDownloader.DownloadOptions(Path.Combine(myFolder, "out"), url, "copy.bin") { ConfirmationFile = true, CancellationToken = new CancellationToken(true) };
            // A pre-cancelled token gives Canceled, and the marker from the earlier copy must no
            // longer verify.
            Assert.Equal(FileDownloader.ReturnValues.Canceled, FileDownloader.DownloadAsyncFromNas(options).Result);
            Assert.False(FileDownloader.VerifyFileExists(Path.Combine(myFolder, "out"), "copy.bin"));

            var nowhere = new FileDownloader.DownloadOptions(myFolder, "//tmp/no-such-share/build.bin", "x.bin");
            // A share that does not exist gives UnspecificException from the copy, while the size
            // query lets its exception surface through .Result.
            Assert.Equal(FileDownloader.ReturnValues.UnspecificException, FileDownloader.DownloadAsyncFromNas(nowhere).Result);
            Assert.ThrowsAny<Exception>(() => FileDownloader.GetDownloadSizeFromNas("//tmp/no-such-share/build.bin").Result);
        }
    }
}

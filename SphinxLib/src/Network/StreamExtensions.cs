/*
 * Adds a stream copy that honours a cancellation token and reports progress per chunk.
 * FileDownloader uses it to copy files from a network share. Failures are logged here and still
 * reach the caller, which decides the returned code.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using log4net;

namespace SphinxLib.Network
{
    public static class StreamExtensions
    {
        private static readonly ILog Log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Reports after every chunk with source.Length as the total, so the source must be
        /// seekable. Any exception, including cancellation, is logged and rethrown.
        /// </summary>
        public static async Task CopyToAsync(this Stream source, Stream destination, IProgress<ProcessProgress> progress, CancellationToken cancellationToken = default(CancellationToken), int bufferSize = 4096)
        {
            try
            {
                byte[] buffer = new byte[bufferSize];
                long totalRead = 0;
                int bytesRead;
                // Each read is capped at the buffer length, and a read of 0 bytes marks the end of
                // the source.
                while ((bytesRead = await source.ReadAsync(buffer, 0, buffer.Length, cancellationToken)) > 0)
                {
                    await destination.WriteAsync(buffer, 0, bytesRead, cancellationToken);
                    // Checked after every write, so a cancel stops the copy even if the stream
                    // ignores the token.
                    cancellationToken.ThrowIfCancellationRequested();

                    totalRead += bytesRead;
                    // For a 3 MiB source with a 1 MiB buffer, this reports totals of 1, 2 and 3
                    // MiB against the same source.Length.
                    progress?.Report(new ProcessProgress(ProcessProgress.ProcessProgressType.Download, source.Length, bytesRead, totalRead, ""));

                }
            }
            catch (System.Exception e)
            {
                Log.Error("Issue reading data from NAS ", e);
                throw;
            }
        }
    }
}

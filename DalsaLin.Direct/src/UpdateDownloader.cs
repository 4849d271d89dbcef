using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace DalsaLin.Direct
{
    /// <summary>Gets the installer and checks that it really comes from BelsaRel before it is handed over.</summary>
    public sealed class UpdateDownloader
    {
        /// <summary>How long a transfer may stand still. A stalled connection that was never closed properly would otherwise sit there for ever.</summary>
        public static readonly TimeSpan Stall = TimeSpan.FromSeconds(60);

        readonly HttpClient http;
        readonly byte[] publicKey;

        // Without a public key the one in UpdateSignature is used.
        public UpdateDownloader(HttpClient http, byte[] publicKey = null) { this.http = http; this.publicKey = publicKey; }

        /// <returns>The path of the installer in <paramref name="folder"/>.</returns>
        public async Task<string> DownloadAsync(UpdateInstaller installer, string folder,
                                                IProgress<double> progress = null, CancellationToken cancel = default)
        {
            // The transfer is cancelled once it has stood still for Stall.
            using var stalled = CancellationTokenSource.CreateLinkedTokenSource(cancel);
            // This first timer also covers the wait for the response headers.
            stalled.CancelAfter(Stall);

            // ResponseHeadersRead lets the Content-Length be checked before the body is read. The
            // body then goes straight into the buffer below.
            using var response = await http.GetAsync(installer.File, HttpCompletionOption.ResponseHeadersRead, stalled.Token).ConfigureAwait(false);
            if (response.StatusCode != HttpStatusCode.OK)
                throw new HttpRequestException($"{installer.File} answered {(int)response.StatusCode}.");

            // A Content-Length other than the installer's length is refused before anything is read.
            if (response.Content.Headers.ContentLength is { } length && length != installer.Length)
                throw new InvalidDataException("The installer on belsarel.com is not the one the update file describes.");

            // The buffer is exactly the installer's length, so a longer answer never makes it
            // grow.
            var data = new byte[installer.Length];
            // Reading never fills the buffer at once — a read that returns fewer bytes is ordinary even in the middle of the file.
            await using (var stream = await response.Content.ReadAsStreamAsync(stalled.Token).ConfigureAwait(false))
            {
                var received = 0;
                while (received < data.Length)
                {
                    var read = await stream.ReadAsync(data.AsMemory(received), stalled.Token).ConfigureAwait(false);
                    // Zero means the stream ended. An early end is caught after the loop.
                    if (read == 0) break;
                    received += read;
                    // The stall timer starts again after every piece of the installer that did arrive.
                    stalled.CancelAfter(Stall);
                    // Progress runs from just above 0 to 1 as a fraction of the installer.
                    progress?.Report((double)received / data.Length);
                }
                // Missing bytes and a longer answer both mean this is not the installer the update file describes.
                if (received != data.Length || await stream.ReadAsync(new byte[1], stalled.Token).ConfigureAwait(false) != 0)
                    throw new InvalidDataException("The installer on belsarel.com is not the one the update file describes.");
            }

            // Only an installer signed with BelsaRel's update key is kept.
            if (!UpdateSignature.Verify(data, installer, publicKey))
                throw new InvalidDataException("The installer is not signed with BelsaRel's update key.");

            Directory.CreateDirectory(folder);
            // GetFileName keeps only the last segment, so the file always lands directly in the
            // folder. A name without .exe becomes DalsaLin-Setup.exe.
            var name = Path.GetFileName(installer.File.AbsolutePath);
            var path = Path.Combine(folder, name is { Length: > 0 } &&
                                            name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                                                ? name : "DalsaLin-Setup.exe");
            // Nothing is written before the signature holds. The caller's token is used here, so
            // the stall timer cannot cut off the write. An existing file of the same name is
            // overwritten.
            await File.WriteAllBytesAsync(path, data, cancel).ConfigureAwait(false);
            return path;
        }
    }
}

/*
 * Checks for an update in two steps: first the server address, then the published file. Each is
 * fetched with the shared HttpClient and parsed by UpdateManifest.Read against the running and
 * Windows versions. Only an Available or UpToDate answer from the first address ends the check;
 * Offline or Failed sends the same check to the second. Network faults become Offline and other
 * faults Failed, but a cancellation the caller asked for is rethrown.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace DalsaLin.Direct
{
    /// <summary>Asks belsarel.com whether there is an update.</summary>
    public sealed class UpdateChecker
    {
        readonly HttpClient http;
        readonly Uri _server;
        readonly Uri _published;

        /// <summary>
        /// Null addresses fall back to UpdateManifest.ServerAddress and UpdateManifest.Address.
        /// </summary>
        public UpdateChecker(HttpClient http, Uri server = null, Uri published = null) { this.http = http; _server = server ?? UpdateManifest.ServerAddress; _published = published ?? UpdateManifest.Address; }

        public async Task<UpdateCheck> CheckAsync(Version current, Version windows, CancellationToken cancel = default)
        {
            var check = await CheckAsync(_server, current, windows, cancel).ConfigureAwait(false);
            if (check.Status is UpdateStatus.Available or UpdateStatus.UpToDate) return check;

            // Any other answer leaves the decision to the published file on belsarel.com.
            return await CheckAsync(_published, current, windows, cancel).ConfigureAwait(false);
        }

        async Task<UpdateCheck> CheckAsync(Uri address, Version current, Version windows, CancellationToken cancel)
        {
            string json;
            try
            {
                using var response = await http.GetAsync(address, cancel).ConfigureAwait(false);
                // Any status other than 200, even another success code, counts as Failed rather
                // than Offline.
                if (response.StatusCode != HttpStatusCode.OK) return new UpdateCheck(UpdateStatus.Failed);
                // The body is decoded as UTF-8 whatever charset the response declares.
                json = Encoding.UTF8.GetString(await response.Content.ReadAsByteArrayAsync(cancel).ConfigureAwait(false));
            }
            catch (HttpRequestException)
            {
                return new UpdateCheck(UpdateStatus.Offline);
            }
            catch (OperationCanceledException) when (!cancel.IsCancellationRequested)
            {
                // The client timed the check out — the user may try again.
                return new UpdateCheck(UpdateStatus.Offline);
            }
            catch (Exception error) when (error is not OperationCanceledException)
            {
                return new UpdateCheck(UpdateStatus.Failed);
            }
            // Parsing stays outside the try, so Read alone decides how a malformed answer is
            // reported.
            return UpdateManifest.Read(json, current, windows);
        }
    }
}

using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace BelviRa.Capture
{
    /// <summary>
    /// What <c>api/share</c> answers once an image is up.
    /// </summary>
    public sealed record ShareResult(
        [property: JsonPropertyName("id")] string Id,
        [property: JsonPropertyName("url")] string Url,
        [property: JsonPropertyName("image")] string Image,
        [property: JsonPropertyName("deleteUrl")] string DeleteUrl,
        [property: JsonPropertyName("expiresAt")] DateTime? ExpiresAt);

    /// <summary>
    /// The share service's side of the wire.
    /// </summary>
    /// <remarks>
    /// An upload is given <see cref="MinimumTimeout"/> plus a second per 25,000 bytes
    /// of the picture, and is stopped sooner when nothing moves for
    /// <see cref="QuietTimeout"/>.
    /// </remarks>
    public sealed class ShareClient
    {
        public const string DefaultBase = "https://share.example/";
        public const int MaxTitleLength = 120;

        /// <summary>
        /// How long the upload may go without any headway before it is stopped.
        /// </summary>
        public TimeSpan QuietTimeout { get; init; } = TimeSpan.FromSeconds(60);

        /// <summary>The least time an upload may be given, however small the picture.</summary>
        public TimeSpan MinimumTimeout { get; init; } = TimeSpan.FromMinutes(2);

        /// <summary>
        /// One client is shared by all instances so sockets are pooled; the pooled lifetime makes
        /// connections reopen every ten minutes so DNS changes are picked up.
        /// </summary>
        private static readonly HttpClient SharedHttp = new(new SocketsHttpHandler
        {
            ConnectTimeout = TimeSpan.FromSeconds(20),
            PooledConnectionLifetime = TimeSpan.FromMinutes(10),
        })
        {
            // HttpClient's own timeout is turned off because the Timeouts class sets the quiet and
            // overall limits per request.
            Timeout = Timeout.InfiniteTimeSpan,
        };

        private readonly HttpClient _http;

        public ShareClient(string? baseUrl = null, HttpClient? http = null)
        {
            // An explicit argument comes first, then the environment variable, then the default.
            string root = baseUrl
                ?? Environment.GetEnvironmentVariable("XGCAPTURE_SHARE_URL")
                ?? DefaultBase;
            // The base always ends in exactly one slash, so appending "api/share" gives a single
            // separator.
            BaseUrl = root.TrimEnd('/') + "/";
            _http = http ?? SharedHttp;
        }

        public string BaseUrl { get; }

        /// <summary>
        /// Posts a finished image as multipart form data.  <paramref name="expiresDays"/>
        /// is not interpreted here and travels as sent.
        /// </summary>
        public async Task<ShareResult> UploadAsync(
            byte[] png, string fileName, string? title, int expiresDays,
            IProgress<double>? progress, CancellationToken ct)
        {
            ArgumentNullException.ThrowIfNull(png);

            // Example: a 5,000,000-byte PNG gets two minutes plus 200 seconds, 5 min 20 s in all.
            using var timeouts = new Timeouts(
                QuietTimeout, MinimumTimeout + TimeSpan.FromSeconds(png.Length / 25000.0), ct);
            try
            {
                using var form = new MultipartFormDataContent();
                // Each 64 KB chunk written restarts the quiet timer, so a slow but moving upload
                // is not stopped.
                var part = new ProgressContent(png, progress, timeouts.Activity);
                part.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("image/png");
                form.Add(part, "file", fileName);
                form.Add(new StringContent(expiresDays.ToString(
                    System.Globalization.CultureInfo.InvariantCulture)), "expires");
                if (!string.IsNullOrWhiteSpace(title))
                {
                    // The title is limited before sending; a null, empty or whitespace title sends
                    // no title field.
                    form.Add(new StringContent(LimitTitle(title)), "title");
                }

                using HttpResponseMessage response = await _http.PostAsync(
                    new Uri(BaseUrl + "api/share"), form, timeouts.Token).ConfigureAwait(false);
                // The headers arriving count as activity, so reading the body gets a fresh quiet
                // period.
                timeouts.Activity();
                if (!response.IsSuccessStatusCode)
                {
                    // The error body is shortened by Trim so a large error page cannot flood the
                    // message.
                    string body = await response.Content.ReadAsStringAsync(timeouts.Token).ConfigureAwait(false);
                    throw new HttpRequestException(
                        $"The share service answered {(int)response.StatusCode}: {Trim(body)}");
                }

                return await response.Content.ReadFromJsonAsync<ShareResult>(timeouts.Token).ConfigureAwait(false)
                    ?? throw new HttpRequestException("The share service sent no answer.");
            }
            catch (OperationCanceledException ex) when (!ct.IsCancellationRequested)
            {
                throw timeouts.TimedOut(ex);
            }
        }

        /// <summary>
        /// Asks for an image to be taken back down.  An image the service no longer
        /// knows is not treated as an error.
        /// </summary>
        public async Task DeleteAsync(string deleteUrl, CancellationToken ct)
        {
            // A delete sends no picture, so it gets just the minimum budget and no size allowance.
            using var timeouts = new Timeouts(QuietTimeout, MinimumTimeout, ct);
            try
            {
                using HttpResponseMessage response =
                    await _http.DeleteAsync(new Uri(deleteUrl), timeouts.Token).ConfigureAwait(false);
                // A 404 counts as success, so deleting twice or after expiry does not throw.
                if (!response.IsSuccessStatusCode && response.StatusCode is not HttpStatusCode.NotFound)
                {
                    throw new HttpRequestException(
                        $"The share service answered {(int)response.StatusCode}.");
                }
            }
            catch (OperationCanceledException ex) when (!ct.IsCancellationRequested)
            {
                throw timeouts.TimedOut(ex);
            }
        }

        /// <summary>
        /// One hundred and twenty characters, counted in what a viewer counts —
        /// characters, not the UTF-16 units a naive length check compares.
        /// </summary>
        public static string LimitTitle(string title)
        {
            ArgumentNullException.ThrowIfNull(title);

            int count = 0;
            // The count stops at one past the limit, so a long title is not walked in full just to
            // learn that it is over.
            foreach (Rune unused in title.EnumerateRunes())
            {
                if (++count > MaxTitleLength)
                {
                    break;
                }
            }

            if (count <= MaxTitleLength)
            {
                return title;
            }

            var builder = new StringBuilder(title.Length);
            int taken = 0;
            foreach (Rune rune in title.EnumerateRunes())
            {
                // Only 119 runes are kept, leaving room for the ellipsis so the result stays at
                // 120 characters or fewer.
                if (++taken > MaxTitleLength - 1)
                {
                    break;
                }

                builder.Append(rune.ToString());
            }

            // Trailing whitespace is removed before the ellipsis so it follows the last word
            // directly.
            return builder.ToString().TrimEnd() + "…";
        }

        /// <summary>
        /// The cut counts UTF-16 units and can split a surrogate pair; this text only appears in
        /// error messages.
        /// </summary>
        private static string Trim(string text) =>
            text.Length <= 200 ? text : text[..200] + "…";

        /// <summary>
        /// Three watches that together run only while the upload is making headway:
        /// the caller lets go, <b>or</b> the whole budget elapses, <b>or</b> nothing
        /// has crossed or been written for <c>QuietTimeout</c>.
        /// </summary>
        private sealed class Timeouts : IDisposable
        {
            private readonly CancellationTokenSource _linked;
            private readonly CancellationTokenSource _quiet = new();
            private readonly TimeSpan _quietAfter;
            private readonly CancellationTokenSource _overall = new();

            public Timeouts(TimeSpan quiet, TimeSpan overall, CancellationToken caller)
            {
                _quietAfter = quiet;
                // The quiet timer starts at once, so a connection that never opens still ends
                // after QuietTimeout or ConnectTimeout, whichever comes first.
                _quiet.CancelAfter(quiet);
                _overall.CancelAfter(overall);
                _linked = CancellationTokenSource.CreateLinkedTokenSource(caller, _quiet.Token, _overall.Token);
            }

            public CancellationToken Token => _linked.Token;

            public void Activity()
            {
                try
                {
                    // CancelAfter resets the pending deadline, which is what turns this into an
                    // idle timer and not a fixed one.
                    _quiet.CancelAfter(_quietAfter);
                }
                catch (ObjectDisposedException)
                {
                    // A writer finishing after the answer arrived is not an error.
                }
            }

            public HttpRequestException TimedOut(Exception? inner)
            {
                // If the overall source has fired, the budget ran out; otherwise the cause was the
                // quiet timer.
                bool overall = _overall.IsCancellationRequested;
                return new HttpRequestException(
                    overall
                        ? "The upload took too long and was stopped. Check the connection and try again."
                        : "The share service stopped answering. Check the connection and try again.",
                    inner);
            }

            public void Dispose()
            {
                // The linked source is disposed first because it depends on the other two.
                _linked.Dispose();
                _quiet.Dispose();
                _overall.Dispose();
            }
        }

        /// <summary>
        /// Reports how much of the body has moved as it is written, 64&#160;KB at a
        /// time, and tells the timer that something moved.
        /// </summary>
        private sealed class ProgressContent : HttpContent
        {
            private readonly byte[] _bytes;
            private readonly IProgress<double>? _progress;
            private readonly Action _activity;

            public ProgressContent(byte[] bytes, IProgress<double>? progress, Action activity)
            {
                _bytes = bytes;
                _progress = progress;
                _activity = activity;
            }

            protected override Task SerializeToStreamAsync(Stream stream, TransportContext? context) =>
                SerializeToStreamAsync(stream, context, CancellationToken.None);

            protected override async Task SerializeToStreamAsync(
                Stream stream, TransportContext? context, CancellationToken cancellationToken)
            {
                const int Chunk = 64 * 1024;
                int offset = 0;
                while (offset < _bytes.Length)
                {
                    int take = Math.Min(Chunk, _bytes.Length - offset);
                    await stream.WriteAsync(_bytes.AsMemory(offset, take), cancellationToken).ConfigureAwait(false);
                    _activity();
                    // Progress is reported after each chunk is written, so the final report is
                    // exactly 1.0.
                    _progress?.Report((double)(offset + take) / _bytes.Length);
                    // Adding the full chunk is enough because the loop ends once offset reaches or
                    // passes the length.
                    offset += Chunk;
                }
            }

            /// <summary>
            /// Giving a known length lets the form send Content-Length and not use chunked
            /// transfer.
            /// </summary>
            protected override bool TryComputeLength(out long length)
            {
                length = _bytes.Length;
                return true;
            }
        }
    }
}

/*
 * Tests ShareClient over a fake HttpMessageHandler, so no request leaves the process. An upload is
 * checked for its multipart fields, its progress reports and the JSON answer read into a
 * ShareResult. Refused uploads and failed deletes are checked for their error messages, a 404
 * delete for counting as done, and LimitTitle for how it cuts titles.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using BelviRa.Capture;
using Xunit;

namespace BelviRa.Capture.Tests;

public class ShareClientTests
{
    /// <summary>Answers every request with what the test says, after letting it look at the request.</summary>
    private sealed class Service(Func<HttpRequestMessage, Task<HttpResponseMessage>> answer) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) => answer(request);
    }

    private sealed class Recorder : IProgress<double>
    {
        public readonly List<double> Values = [];
        public void Report(double value) => Values.Add(value);
    }

    /// <summary>
    /// The base address has no trailing slash here; the upload test uses one and still expects
    /// /api/share.
    /// </summary>
    private static ShareClient Client(HttpStatusCode status, string body = "", Action<HttpRequestMessage>? look = null)
        => new("http://share.test", new HttpClient(new Service(request =>
        {
            look?.Invoke(request);
            return Task.FromResult(new HttpResponseMessage(status) { Content = new StringContent(body, Encoding.UTF8, "application/json") });
        })));

    [Fact]
    public async Task An_upload_sends_the_form_and_reads_the_answer()
    {
        // 150,000 bytes is enough for progress to be reported more than once.
        var png = new byte[150_000];
        new Random(1).NextBytes(png);
        var progress = new Recorder();
        var fields = new Dictionary<string, byte[]>();
        string? fileName = null;
        var client = new ShareClient("http://share.test/", new HttpClient(new Service(async request =>
        {
            Assert.Equal((HttpMethod.Post, "http://share.test/api/share"), (request.Method, request.RequestUri!.ToString()));
            foreach (var part in (MultipartFormDataContent)request.Content!)
            {
                // Each part is stored by its form name; the file name is taken from the first part
                // that has one.
                fields[part.Headers.ContentDisposition!.Name!] = await part.ReadAsByteArrayAsync();
                fileName ??= part.Headers.ContentDisposition.FileName;
            }
            return new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = new StringContent("""{"id":"a1","url":"http://share.test/a1","image":"http://share.test/a1.png","deleteUrl":"http://share.test/api/share/a1","expiresAt":"2026-12-21T10:00:00Z"}""",
                    new MediaTypeHeaderValue("application/json")),
            };
        })));

        var result = await client.UploadAsync(png, "shot.png", new string('t', 130), 7, progress, CancellationToken.None);

        Assert.Equal(new ShareResult("a1", "http://share.test/a1", "http://share.test/a1.png", "http://share.test/api/share/a1",
            new DateTime(2026, 12, 21, 10, 0, 0, DateTimeKind.Utc)), result);
        Assert.Equal(png, fields["file"]);
        Assert.Equal("shot.png", fileName);
        Assert.Equal("7", Encoding.UTF8.GetString(fields["expires"]));
        // The 130-character title is cut to 119 characters plus an ellipsis, 120 in all.
        Assert.Equal(new string('t', 119) + "…", Encoding.UTF8.GetString(fields["title"]));
        // The last report is exactly 1.0.
        Assert.Equal(1.0, progress.Values[^1]);
        Assert.True(progress.Values.Count > 1);
    }

    [Fact]
    public async Task A_refused_upload_throws_with_the_status_and_the_start_of_the_body()
    {
        bool titled = true;
        var client = Client(HttpStatusCode.BadRequest, new string('e', 300),
            request => titled = ((MultipartFormDataContent)request.Content!).Any(part => part.Headers.ContentDisposition!.Name == "title"));

        var error = await Assert.ThrowsAsync<HttpRequestException>(() => client.UploadAsync([1], "a.png", "  ", 1, null, CancellationToken.None));

        // The status code is given, and the 300-character body is cut to its first 200 characters
        // plus an ellipsis.
        Assert.Equal("The share service answered 400: " + new string('e', 200) + "…", error.Message);
        // A title of only spaces is left out of the form.
        Assert.False(titled);
    }

    [Fact]
    public async Task A_delete_takes_not_found_as_done()
    {
        HttpRequestMessage? sent = null;
        // A 404 answer to a delete completes without throwing.
        await Client(HttpStatusCode.NotFound, look: request => sent = request).DeleteAsync("http://share.test/api/share/a1", CancellationToken.None);
        var error = await Assert.ThrowsAsync<HttpRequestException>(() => Client(HttpStatusCode.InternalServerError).DeleteAsync("http://share.test/x", CancellationToken.None));

        Assert.Equal((HttpMethod.Delete, "http://share.test/api/share/a1"), (sent!.Method, sent.RequestUri!.ToString()));
        // With an empty body, the message gives only the status.
        Assert.Equal("The share service answered 500.", error.Message);
    }

    [Fact]
    public void A_title_is_limited_in_characters()
    {
        string faces = string.Concat(Enumerable.Repeat("😀", 120));

        // 120 emoji are 240 UTF-16 chars but stay whole, so the limit counts characters, not
        // chars.
        Assert.Equal(faces, ShareClient.LimitTitle(faces));
        Assert.Equal(string.Concat(Enumerable.Repeat("😀", 119)) + "…", ShareClient.LimitTitle(faces + "😀"));
        // The cut at 119 keeps the 110 a's and 9 spaces; the spaces are then trimmed before the
        // ellipsis.
        Assert.Equal(new string('a', 110) + "…", ShareClient.LimitTitle(new string('a', 110) + "         " + new string('b', 10)));
    }
}

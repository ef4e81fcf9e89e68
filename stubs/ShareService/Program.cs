// A stand-in for the share service that ShareClient talks to, so that sharing can be tried here.
// It keeps pictures in memory until they are deleted or the process ends, and serves only what
// ShareClient calls. Start it with: dotnet run --project stubs/ShareService -- --urls http://127.0.0.1:5080
using System.Collections.Concurrent;

var app = WebApplication.CreateBuilder(args).Build();
var shares = new ConcurrentDictionary<string, (byte[] Png, DateTime? ExpiresAt)>();

app.MapPost("/api/share", async (HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    if (form.Files["file"] is not { } file) return Results.BadRequest("A share needs a file.");
    using var png = new MemoryStream();
    await file.CopyToAsync(png);
    // Zero days, or none given, keeps the picture until it is deleted.
    int days = int.TryParse(form["expires"], out var parsed) ? parsed : 0;
    DateTime? expiresAt = days == 0 ? null : DateTime.UtcNow.AddDays(days);
    var id = Guid.NewGuid().ToString("N");
    shares[id] = (png.ToArray(), expiresAt);

    // The addresses are built from the request's own host, so they work wherever this is reached.
    var root = $"{request.Scheme}://{request.Host}/";
    return Results.Ok(new { id, url = $"{root}s/{id}", image = $"{root}s/{id}.png", deleteUrl = $"{root}api/share/{id}", expiresAt });
});

IResult Picture(string id) =>
    shares.TryGetValue(id, out var share) && !(share.ExpiresAt <= DateTime.UtcNow)
        ? Results.File(share.Png, "image/png")
        : Results.NotFound();
app.MapGet("/s/{id}", Picture);
app.MapGet("/s/{id}.png", Picture);

app.MapDelete("/api/share/{id}", (string id) => shares.TryRemove(id, out _) ? Results.NoContent() : Results.NotFound());

app.Run();

// An example of the library: it stitches frames of a made-up scrolling window, marks the result,
// saves it as the next PNG of a series in FOLDER, and, when XGCAPTURE_SHARE_URL names a share
// service, shares it and takes it down again.
//
//     dotnet run --project examples/BelviRa.Capture.Example -- FOLDER
using BelviRa.Capture;
using BelviRa.Capture.Annotations;

string folder = args.Length > 0 ? args[0] : ".";
Directory.CreateDirectory(folder);

// The page: lines of "text" on a background that shades a little from row to row.
const int Width = 320, Header = 36, View = 240, Footer = 24;
var page = new RawImage(Width, 700);
var random = new Random(1);
for (int y = 0; y < page.Height; y++)
    page.Fill(new RectI(0, y, Width, 1), Argb.White - (uint)(y / 256 << 16 | y / 16 % 16 << 8 | y % 16));
for (int top = 12; top < page.Height - 8; top += 20)
    page.Fill(new RectI(16, top, random.Next(60, Width - 32), 8), Argb.Black);

// The window shows View rows of the page between a fixed header and footer.
RawImage Frame(int offset)
{
    var frame = new RawImage(Width, Header + View + Footer);
    frame.Fill(new RectI(0, 0, Width, Header), Argb.Indigo);
    frame.Blit(page.Rows(offset, offset + View), 0, Header);
    frame.Fill(new RectI(0, Header + View, Width, Footer), Argb.Teal);
    return frame;
}

var stitcher = new Stitcher();
foreach (int offset in new[] { 0, 120, 240, 380, 460 })
    Console.WriteLine($"Frame at {offset}: {stitcher.Add(Frame(offset))}");
var image = stitcher.Result();

var marks = new AnnotationDocument();
marks.Add(new ArrowMark(new PointI(260, 150), new PointI(200, 60)));
marks.Add(new StepMark(new PointI(290, 200), marks.NextStepNumber));
marks.Add(new RedactMark(new RectI(12, Header + 88, 300, 16)));
marks.Add(new RedactMark(new RectI(12, Header + 128, 300, 16), Pixelate: false));
// The library draws no arrows or steps, but it applies redactions to the pixels.
foreach (var redact in marks.Items.OfType<RedactMark>())
    image = redact.Pixelate ? image.Pixelate(redact.Rect, redact.Strength) : image.Blur(redact.Rect, redact.Strength);

var (_, path) = FileNaming.NextInSeries(folder, "Capture", 3, "png");
PngWriter.Save(image, path);
Console.WriteLine($"Saved {path}, {image.Width}×{image.Height}, with {marks.Items.Count} marks");

if (Environment.GetEnvironmentVariable("XGCAPTURE_SHARE_URL") is not null)
{
    var client = new ShareClient();
    var share = await client.UploadAsync(File.ReadAllBytes(path), Path.GetFileName(path), "A stitched example", 7,
        new ConsoleProgress(), CancellationToken.None);
    Console.WriteLine($"Shared at {share.Url} until {share.ExpiresAt:u}");
    await client.DeleteAsync(share.DeleteUrl, CancellationToken.None);
    Console.WriteLine("Taken down again");
}

/// <summary>Prints the upload's progress as it is reported, in order.</summary>
internal sealed class ConsoleProgress : IProgress<double>
{
    public void Report(double value) => Console.WriteLine($"Uploaded {value:P0}");
}

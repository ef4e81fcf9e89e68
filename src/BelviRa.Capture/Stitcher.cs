using System.Numerics;

namespace BelviRa.Capture;

/// <summary>
/// Joins successive frames of one scrolling view into a single tall image.
///
/// The hard part is not finding where a frame moved to — that is an ordinary
/// template match — it is knowing whether the move meant anything. A window is
/// full of things that repaint without the content moving: a blinking caret, a
/// counter, a clock, a spinner. Stitch those in alongside a real scroll and the
/// result looks fine for ten frames and then quietly grows a line.
///
/// So a move only counts if it explains the changed rows as a pure shift.
/// Anything less and the frame is dropped rather than guessed at.
///
/// Fixed bands at the top and bottom are stripped, because a sticky header
/// repeated in every frame would spoil the shift search.
/// </summary>
public sealed class Stitcher
{
    /// <summary>
    /// Band detection is refined only on the first few appended frames; after that the bands are
    /// treated as settled.
    /// </summary>
    private const int BandFrames = 3;
    /// <summary>
    /// Caps how many candidates in the second shift pass get the full every-row check, so a frame
    /// full of repaints costs at most 64 full checks.
    /// </summary>
    private const int MaxFullChecks = 64;

    /// <summary>
    /// Minimum rows two frames must share for a move between them to be
    /// accepted.
    /// </summary>
    public int MinOverlap { get; init; } = 24;

    private readonly List<RawImage> _parts = new List<RawImage>();
    /// <summary>
    /// Kept as a long so the running total cannot overflow before Result checks whether the image
    /// fits.
    /// </summary>
    private long _partsHeight;

    private Hashed? _last;
    private int _fixedTop;
    private int _fixedBottom;
    private bool _bandsKnown;
    /// <summary>
    /// Reset to zero only when a frame is appended; NothingNew leaves it as it was.
    /// </summary>
    private int _misses;

    private RawImage? _result;

    /// <summary>Rows at the top that stay put while the content scrolls.</summary>
    public int FixedTop => _fixedTop;

    /// <summary>Rows at the bottom that stay put while the content scrolls.</summary>
    public int FixedBottom => _fixedBottom;

    /// <summary>Frames successfully merged.</summary>
    public int Frames { get; private set; }

    /// <summary>Height of the stitched image so far.</summary>
    public int Height => (int)Math.Min(int.MaxValue, _partsHeight + (_last is null ? 0 : _fixedBottom));

    /// <summary>
    /// Frames in a row that could not be placed, which is how a caller knows to
    /// stop paying for the rest — one miss may be an animation, ten in a row is
    /// a window that genuinely is not scrolling.
    /// </summary>
    public int ConsecutiveMisses => _misses;

    private int _bandFramesLeft = BandFrames;

    public StitchOutcome Add(RawImage frame)
    {
        ArgumentNullException.ThrowIfNull(frame);
        // A finished result is split back into parts first, so adding after Result continues the
        // same image.
        Reopen();
        if (_last is null)
        {
            // The first frame is committed whole, footer included; UpdateBands trims it once the
            // footer is known.
            AddPart(frame);
            _last = new Hashed(frame);
            Frames++;
            return StitchOutcome.Appended;
        }
        // A resized window cannot be matched row for row, so such a frame counts as a miss and
        // leaves the last frame in place.
        if (frame.Width != _last.Image.Width || frame.Height != _last.Image.Height)
        {
            _misses++;
            return StitchOutcome.NoMatch;
        }

        var next = new Hashed(frame);
        // Identical row hashes mean nothing changed at all, which is not a miss.
        if (next.Rows.AsSpan().SequenceEqual(_last.Rows))
        {
            return StitchOutcome.NothingNew;
        }

        int height = frame.Height;
        int top, bottom;
        if (!_bandsKnown)
        {
            (top, bottom) = RoughBands(_last, next);
        }
        else
        {
            // The bands are the bands; the scrolling region is whatever is
            // left of this frame, and re-deriving either breaks the sequence.
            top = _fixedTop;
            bottom = _fixedBottom;
        }
        int newBottom = height - bottom;
        // Less than twice the overlap in the scrolling region leaves no room for a shift of at
        // least MinOverlap.
        if (newBottom - top < MinOverlap * 2)
        {
            _misses++;
            return StitchOutcome.NoMatch;
        }
        if (Unscrolled(_last, next, top, newBottom))
        {
            return StitchOutcome.NothingNew;
        }
        // The shift is the number of new rows at the bottom; for example a 600-row region that
        // overlaps the old one by 560 rows gives 40.
        int shift = FindShift(_last, next, top, newBottom);
        if (shift <= 0)
        {
            _misses++;
            return StitchOutcome.NoMatch;
        }
        if (_bandFramesLeft > 0)
        {
            // Runs before the slice is taken, because it can move the footer edge and add the rows
            // freed from the old footer.
            UpdateBands(next, shift);
            _bandFramesLeft--;
        }
        // Recomputed since UpdateBands may have changed the footer height.
        newBottom = height - _fixedBottom;
        // Only the last shift rows above the footer are new; everything above them is already in
        // the parts.
        AddPart(frame.Rows(newBottom - shift, newBottom));
        // The next frame is compared with this one rather than the first, so drift between frames
        // never accumulates.
        _last = next;
        _misses = 0;
        Frames++;
        return StitchOutcome.Appended;
    }

    /// <summary>
    /// Assembles the stitched image. It is kept until the next frame is added,
    /// which reopens it.
    /// </summary>
    public RawImage Result()
    {
        if (_last is null)
        {
            throw new InvalidOperationException("No frame was added.");
        }
        if (_result is not null)
        {
            return _result;
        }
        int width = _last.Image.Width;
        // The footer is stored once, taken from the last frame, and is not part of the parts.
        long totalHeight = _partsHeight + _fixedBottom;
        if (!RawImage.Fits(width, totalHeight))
        {
            throw new InvalidOperationException(RawImage.TooBigMessage(width, totalHeight));
        }
        var output = new RawImage(width, (int)totalHeight);
        long offset = 0;
        for (int i = 0; i < _parts.Count; i++)
        {
            RawImage part = _parts[i];
            // Parts share the same width, so their buffers lie end to end in row order and are
            // copied in one block each.
            Buffer.BlockCopy(part.Bgra, 0, output.Bgra, (int)offset, part.Bgra.Length);
            offset += part.Bgra.Length;
            // Releases each part as it is copied so large captures do not hold two full copies.
            _parts[i] = null!;
        }
        if (_fixedBottom > 0)
        {
            RawImage last = _last.Image;
            int bytes = _fixedBottom * last.Stride;
            Buffer.BlockCopy(last.Bgra, last.Bgra.Length - bytes, output.Bgra, (int)offset, bytes);
        }
        _parts.Clear();
        _result = output;
        return output;
    }

    private void Reopen()
    {
        if (_result is null)
        {
            return;
        }
        // Strips the footer back off so that later parts go between the content and the footer.
        int keep = _result.Height - _fixedBottom;
        _parts.Add(_fixedBottom == 0 ? _result : _result.Rows(0, keep));
        // The result becomes the single part, so the running height restarts at its height.
        _partsHeight = keep;
        _result = null;
    }
    private void AddPart(RawImage part)
    {
        _parts.Add(part);
        _partsHeight += part.Height;
    }

    private void UpdateBands(Hashed next, int shift)
    {
        int height = next.Image.Height;
        var (top, bottom) = RefineBands(_last!, next, shift);
        if (!_bandsKnown)
        {
            _fixedTop = top; _fixedBottom = bottom;
            _bandsKnown = true;
            if (bottom > 0)
            {
                // The first frame was committed whole, including what turned
                // out to be a footer.
                RawImage part = _parts[0];
                // Only the first part can hold the footer at this point, because no other frame
                // has been committed yet.
                _parts[0] = part.Rows(0, part.Height - bottom);
                _partsHeight -= bottom;
            }
            return;
        }
        // A footer that turns out shorter adds back the rows from the last frame that were wrongly
        // held as footer.
        if (bottom < _fixedBottom)
        {
            AddPart(_last!.Image.Rows(height - _fixedBottom, height - bottom));
            _fixedBottom = bottom;
        }
        // The header can only shrink; a row that was seen to scroll once is never taken back as a
        // band.
        _fixedTop = Math.Min(_fixedTop, top);
    }
    private static int BandCap(int height) => height / 3;

    // --- Scanning -------------------------------------------------------------------------------

    private static (int Top, int Bottom) RoughBands(Hashed old, Hashed next)
    {
        int height = next.Image.Height;
        // Each band is capped at a quarter of the height; for example, at a height of 800 the
        // header stops at 200 rows.
        int limit = height / 4;
        int top = 0;
        while (top < limit && FixedLike(old, next, top))
        {
            top++;
        }
        // Bands are capped at a third of the height between them, and each at
        // a quarter.
        int cap = Math.Min(height / 4, BandCap(height) - top);
        int bottom = 0;
        while (bottom < cap && FixedLike(old, next, height - 1 - bottom))
        {
            bottom++;
        }
        return (top, bottom);
    }

    /// <summary>
    /// Narrows the bands once the shift is known: a row belongs to a band when
    /// it held still (or nearly so), and the scan stops at the first row that
    /// moved by <paramref name="shift"/> or changed for real.
    /// </summary>
    internal static (int Top, int Bottom) RefineBands(Hashed old, Hashed next, int shift)
    {
        int height = next.Image.Height;

        int limit = height / 4;
        int top = -1;
        for (int y = 0; y < limit; y++)
        {
            bool same = old.Rows[y] == next.Rows[y];
            // A row that equals the old row shift rows further down has scrolled, so it ends the
            // band even if it also looks fixed.
            bool moved = y + shift < height && next.Rows[y] == old.Rows[y + shift];
            if (moved && !same || !same && !FixedLike(old, next, y))
            {
                break;
            }
            // Rows that both held still and match the shift stay undecided and do not extend the
            // band.
            if (!moved)
            {
                top = y;
            }
        }
        // Bands are capped at a third of the height between them, and each at
        // a quarter.
        int innerTop = top + 1;
        int cap = Math.Min(height / 4, BandCap(height) - innerTop);
        int innerBottom = height;
        for (int i = 0; i < cap; i++)
        {
            int y = height - 1 - i;
            bool same = old.Rows[y] == next.Rows[y];
            bool moved = y - shift >= 0 && old.Rows[y] == next.Rows[y - shift];
            if (moved && !same || !same && !FixedLike(old, next, y))
            {
                break;
            }
            if (!moved)
            {
                innerBottom = y;
            }
        }

        return (innerTop, height - innerBottom);
    }

    private static bool FixedLike(Hashed old, Hashed next, int y)
    {
        if (old.Rows[y] == next.Rows[y])
        {
            return true;
        }
        // A few differing strips are an animation bleeding across a band's
        // edge row; more than a quarter of them is new content.
        return BitOperations.PopCount(Hashed.StripDifference(old, y, next, y)) <= Math.Max(1, next.StripCount / 4);
    }

    /// <summary>
    /// True when the frames differ only in a short run of rows, or when their
    /// differences are explained without any move at all.
    /// </summary>
    private static bool Unscrolled(Hashed old, Hashed next, int top, int bottom)
    {
        // No changed rows, or only a short run of them: nothing scrolled.
        int first = -1;
        int last = -1;
        for (int y = top; y < bottom; y++)
        {
            if (old.Rows[y] != next.Rows[y])
            {
                first = first < 0 ? y : first;
                last = y;
            }
        }
        // For a 400-row region, a changed run of 50 rows or fewer is taken as a repaint.
        if (first < 0 || last - first + 1 <= Math.Max(8, (bottom - top) / 8))
        {
            return true;
        }
        // A shift of zero that still explains the changes means that something repainted and
        // nothing scrolled.
        return Explains(old, next, top, top, bottom - top, 1);
    }

    private int FindShift(Hashed old, Hashed next, int top, int bottom)
    {
        int length = bottom - top;
        // The first row of the new frame's scrolling region must reappear in the old frame for a
        // shift to be possible.
        ulong anchor = next.Rows[top];

        // First pass: the overlap matches exactly on the row hashes.
        for (int shift = length - 1; shift >= MinOverlap; shift--)
        {
            int oldRow = bottom - shift;
            if (old.Rows[oldRow] != anchor)
            {
                continue;
            }

            // Checks every seventh hash before the full hash compare, so most wrong candidates are
            // rejected cheaply.
            if (!Matches(old.Rows, next.Rows, oldRow, top, shift, 7))
            {
                continue;
            }
            if (!Matches(old.Rows, next.Rows, oldRow, top, shift, 1))
            {
                continue;
            }
            // Last, because it is the expensive one: a full row compare per
            // candidate.
            if (old.Image.Row(oldRow).SequenceEqual(next.Image.Row(top)))
            {
                return length - shift;
            }
        }

        // Second pass: the overlap may hold repaints, as long as they are
        // explained. The full checks are capped.
        int honest = Math.Max(3, length / 128);
        int attempts = 0;
        for (int shift = length - honest; shift >= MinOverlap; shift--)
        {
            int oldRow = bottom - shift;

            // Every fourth row first; only a candidate that passes gets the
            // full check.
            if (Explains(old, next, oldRow, top, shift, 4))
            {
                if (Explains(old, next, oldRow, top, shift, 1))
                {
                    return length - shift;
                }
                if (++attempts >= MaxFullChecks)
                {
                    break;
                }
            }
        }
        return -1;
    }

    /// <summary>
    /// Does this overlap line up? A row is accounted for when it is unchanged,
    /// when it is one of a few burst rows, or when its changed strips stay
    /// within a small common set. The rows must also carry enough detail
    /// outside that set to tell a real match from a blank one.
    /// </summary>
    private static bool Explains(Hashed old, Hashed next, int oldStart, int newStart, int count, int step)
    {
        // Rounds up: 10 rows at step 4 gives 3 probes.
        int probes = (count + step - 1) / step;
        // Rows changed in many strips are tolerated only a few times.
        int budget = Math.Max(2, probes / 40);
        // How many strips may differ, in one row and in all of them together.
        int maxStrips = Math.Max(1, next.StripCount * 3 / 16);
        int bursts = 0;
        uint merged = 0;
        for (int i = 0; i < count; i += step)
        {
            int ya = oldStart + i;
            int yb = newStart + i;
            if (old.Rows[ya] == next.Rows[yb])
            {
                continue;
            }
            uint difference = Hashed.StripDifference(old, ya, next, yb);
            if (BitOperations.PopCount(difference) > maxStrips)
            {
                if (++bursts > budget)
                {
                    return false;
                }
                continue;
            }
            merged |= difference;
            if (BitOperations.PopCount(merged) > maxStrips)
            {
                return false;
            }
        }
        // The matched rows must carry detail outside the strips that changed,
        // at least as much as inside them.
        uint[] detail = next.Detail;
        // Counts detail edges outside and inside the changed strips.
        long fresh = 0, inside = 0;
        for (int i = 0; i < count; i += step)
        {
            uint mask = detail[newStart + i];
            fresh += BitOperations.PopCount(mask & ~merged);
            inside += BitOperations.PopCount(mask & merged);
        }
        // Lowers the detail needed as fewer rows are sampled: 16 at step 1, 4 at step 4.
        int need = Math.Max(2, 16 / step);
        // A blank or uniform overlap would match at any shift, so it is refused.
        return fresh >= need && fresh * 2 >= inside;
    }

    private static bool Matches(ulong[] a, ulong[] b, int aStart, int bStart, int count, int step)
    {
        for (int i = 0; i < count; i += step)
        {
            if (a[aStart + i] != b[bStart + i])
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// The image's rows, hashed whole and in strips for cheap comparison.
    /// `Detail` is built lazily, on first use.
    /// </summary>
    internal sealed class Hashed
    {
        private const int Columns = RawImage.Strips;

        public Hashed(RawImage image)
        {
            Image = image;
            Rows = new ulong[image.Height];
            Strips = new ulong[image.Height * Columns];
            StripCount = image.StripCount;
            image.HashRows(Rows, Strips);
        }

        public RawImage Image { get; }
        public ulong[] Rows { get; }
        public ulong[] Strips { get; }
        public int StripCount { get; }
        private uint[]? _detail;

        public uint[] Detail => _detail ??= MakeDetail();


        /// <summary>Which strips of two rows differ; one popcount a pair.</summary>
        public static uint StripDifference(Hashed a, int ya, Hashed b, int yb)
        {
            // Strips are stored at a fixed stride of 16 per row, but only StripCount of them are
            // compared, and StripCount must stay at or below 32 to fit the mask.
            var ra = a.Strips.AsSpan(ya * Columns, a.StripCount);
            var rb = b.Strips.AsSpan(yb * Columns, a.StripCount);
            uint diff = 0;
            for (int i = 0; i < ra.Length; i++)
            {
                if (ra[i] != rb[i])
                {
                    diff |= 1u << i;
                }
            }
            return diff;
        }

        private uint[] MakeDetail()
        {
            int count = Image.Height;
            var detail = new uint[count];
            for (int y = 0; y < count; y++)
            {
                // Row 0 is compared with row 1; a single-row image compares the row with itself
                // and gets no detail.
                int above = y > 0 ? y - 1 : Math.Min(1, count - 1);
                detail[y] = above == y ? 0 : StripDifference(this, y, this, above);
            }
            return detail;
        }
    }
}

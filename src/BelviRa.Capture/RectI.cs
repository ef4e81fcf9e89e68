using System;

namespace BelviRa.Capture
{
    /// <summary>
    /// A pixel rectangle, defined by a corner and a size.
    /// </summary>
    /// <remarks>
    /// A rectangle without a positive <see cref="Width"/> and <see cref="Height"/>
    /// contains no point, so <see cref="Contains(int,int)"/> answers
    /// <see langword="false"/> for it.
    /// </remarks>
    public readonly record struct RectI(int X, int Y, int Width, int Height)
    {
        /// <summary>The rectangle with no extent.</summary>
        public static readonly RectI Empty = default;

        /// <summary>The left edge.</summary>
        public int Left => X;

        /// <summary>The top edge.</summary>
        public int Top => Y;

        /// <summary>
        /// The first column past the rectangle, clamped to the range of <see cref="int"/>.
        /// </summary>
        public int Right => Clamp(RightEdge);

        /// <summary>
        /// The first row past the rectangle, clamped to the range of <see cref="int"/>.
        /// </summary>
        public int Bottom => Clamp(BottomEdge);

        /// <summary><see langword="true"/> when the rectangle contains nothing.</summary>
        public bool IsEmpty => Width <= 0 || Height <= 0;

        /// <summary>
        /// The number of pixels the rectangle covers, in a width wide enough
        /// that a screen far larger than any one display cannot wrap.
        /// </summary>
        /// <remarks>
        /// The product is formed at 64 bits.
        /// </remarks>
        public long Area => (long)Width * Height;

        /// <summary>The right edge, in the width a wrapped result can still hold.</summary>
        private long RightEdge => (long)X + Width;

        /// <summary>The bottom edge, in the width a wrapped result can still hold.</summary>
        private long BottomEdge => (long)Y + Height;

        /// <summary>
        /// Returns the rectangle spanned by two corner points, in any order.
        /// </summary>
        /// <remarks>
        /// The size is formed at 64 bits before it is clamped to a pixel.
        /// </remarks>
        public static RectI FromCorners(int x1, int y1, int x2, int y2)
        {
            // Taking min and max first means any corner order gives a non-negative size; widening
            // to long keeps max minus min from wrapping when the corners sit near opposite ends of
            // int.
            return FromEdges((long)Math.Min(x1, x2), (long)Math.Min(y1, y2), (long)Math.Max(x1, x2), (long)Math.Max(y1, y2));
        }

        /// <summary>
        /// Returns the rectangle spanning the given edges.
        /// </summary>
        public static RectI FromEdges(int left, int top, int right, int bottom)
        {
            return FromEdges((long)left, (long)top, (long)right, (long)bottom);
        }

        /// <summary>
        /// The edge version of <see cref="FromCorners"/>, in the width those
        /// sums need.
        /// </summary>
        private static RectI FromEdges(long left, long top, long right, long bottom)
        {
            // The left edge is clamped before the width is taken from it, so the width measures
            // from where the rectangle actually starts; a clamped edge never adds width that lies
            // outside int.
            int clampedLeft = Clamp(left);
            int clampedTop = Clamp(top);
            // Example: left = -3,000,000,000 and right = 10 give left int.MinValue and width
            // Clamp(10 - int.MinValue), which is int.MaxValue.
            return new RectI(clampedLeft, clampedTop, Clamp(right - clampedLeft), Clamp(bottom - clampedTop));
        }

        /// <summary>Whether a point lies within the rectangle.  An <see cref="Empty"/>
        /// rectangle contains nothing, not its own corner.</summary>
        public bool Contains(int px, int py) =>
            px >= X && py >= Y && px < RightEdge && py < BottomEdge;

        /// <summary>Whether this rectangle fully contains another.</summary>
        public bool Contains(RectI other) =>
            other.X >= X && other.Y >= Y && other.RightEdge <= RightEdge && other.BottomEdge <= BottomEdge;

        /// <summary>The overlap of the two rectangles, or <see cref="Empty"/> when they
        /// do not touch.</summary>
        public RectI Intersect(RectI other)
        {
            // The edges are compared at 64 bits because X + Width can pass int.MaxValue, and a
            // wrapped edge would turn a large overlap into an empty one.
            long left = Math.Max(X, other.X);
            long top = Math.Max(Y, other.Y);
            long right = Math.Min(RightEdge, other.RightEdge);
            long bottom = Math.Min(BottomEdge, other.BottomEdge);
            // Touching edges, where right equals left, give no overlap, so two neighbouring
            // rectangles intersect to Empty.
            if (right > left && bottom > top)
            {
                return FromEdges(left, top, right, bottom);
            }

            return Empty;
        }

        /// <summary>The smallest rectangle covering both. An empty input contributes
        /// nothing.</summary>
        public RectI Union(RectI other)
        {
            // An empty side is skipped instead of merged, so a default Empty at 0,0 cannot stretch
            // the union back to the origin.
            if (IsEmpty)
            {
                return other;
            }

            if (other.IsEmpty)
            {
                return this;
            }

            return FromEdges(
                Math.Min(X, other.X),
                Math.Min(Y, other.Y),
                Math.Max(RightEdge, other.RightEdge),
                Math.Max(BottomEdge, other.BottomEdge));
        }

        /// <summary>Grows the rectangle by the given amount on every side, shrinking it
        /// when negative.</summary>
        public RectI Inflate(int amount)
        {
            // Width plus twice the amount is formed at 64 bits; a negative amount larger than half
            // the size leaves a non-positive width, which IsEmpty then reports.
            return new RectI(
                Clamp((long)X - amount),
                Clamp((long)Y - amount),
                Clamp(Width + (2L * amount)),
                Clamp(Height + (2L * amount)));
        }

        /// <summary>Moves the rectangle without changing its size.</summary>
        public RectI Offset(int dx, int dy)
        {
            // Only the corner moves and is clamped, so near the int limit the far edge can lie
            // past int.MaxValue; Right and Bottom clamp it when read.
            return new RectI(Clamp((long)X + dx), Clamp((long)Y + dy), Width, Height);
        }

        /// <summary>Restricts the rectangle to a bitmap of the given size.</summary>
        public RectI ClampTo(int width, int height)
        {
            // A zero or negative bitmap size yields Empty, since nothing can overlap it.
            return Intersect(new RectI(0, 0, width, height));
        }

        public override string ToString() => $"{Width}×{Height} at {X},{Y}";

        /// <summary>
        /// Pulls a 64-bit sum or difference back into the range of <see cref="int"/>.
        /// </summary>
        private static int Clamp(long value) =>
            (int)Math.Clamp(value, int.MinValue, int.MaxValue);
    }

    /// <summary>
    /// A point in virtual-screen pixel coordinates.
    /// </summary>
    public readonly record struct PointI(int X, int Y)
    {
        /// <summary>
        /// These sums and differences use plain int arithmetic, unlike RectI, which clamps.
        /// </summary>
        public static PointI operator +(PointI a, PointI b) => new(a.X + b.X, a.Y + b.Y);

        /// <summary>Returns the displacement between two points.</summary>
        public static PointI operator -(PointI a, PointI b) => new(a.X - b.X, a.Y - b.Y);

        public PointI Add(PointI other) => this + other;

        public PointI Subtract(PointI other) => this - other;

        /// <summary>Returns the straight line distance to another point.</summary>
        public double DistanceTo(PointI other)
        {
            // The differences are taken in int before they become double.
            double dx = X - other.X;
            double dy = Y - other.Y;
            return Math.Sqrt((dx * dx) + (dy * dy));
        }
    }
}

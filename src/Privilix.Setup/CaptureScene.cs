/*
 * Builds a looping screen-capture illustration from WPF shapes: a dark monitor with two small app
 * windows, a white card, a keycap, a dashed selection band, corner brackets, a cursor, a white
 * flash, a lifted copy of the card carrying an arrow and a ring, and a green "Copied" pill.
 * Compose calls each builder in a fixed order, and each builder places its elements through Add
 * and passes their properties to Fx.Loop with marks measured against the shared Cycle and Rest
 * constants. Marks in different methods line up only because they repeat the same numbers. In time
 * order they run roughly: keycap 0.2 to 0.9, cursor and band 0.3 to 2.1, brackets 0.5 to 2.35,
 * flash 2.0 to 2.5, lifted copy from 2.1, arrow 3.1 to 4.0, ring 3.9 to 4.7, pill 4.9 to 8.2.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using static Privilix.Setup.Fx;
using Shapes = System.Windows.Shapes;

namespace Privilix.Setup
{
    /// <summary>
    /// The headline: capture an IMAGE THE MODEL CAN SEE. Floating windows with the
    /// desktop showing through between them (not a solid board -- the desktop must
    /// read), a held hotkey, a rubber band drawn around the window under the cursor,
    /// a shutter flash, and a "Copied" pill. Every action runs on one shared loop.
    /// </summary>
    internal sealed class CaptureScene : Scene
    {
        /// <summary>
        /// Every mark list in the file spans 0 to Cycle, and Shot writes 8.99 as a literal where
        /// other methods write Cycle - 0.01, so changing Cycle means moving those literals too.
        /// </summary>
        private const double Cycle = 9.0, Rest = 6.0;
        // monitor and card rects (canvas coords)
        private const double MonX = 36, MonY = 48, MonW = 300, MonH = 200;
        /// <summary>
        /// The card sits inside the monitor: its right edge is 134 + 130 = 264 and its bottom 92 +
        /// 96 = 188, both inside the monitor's far corner at 336, 248.
        /// </summary>
        private const double CardX = 134, CardY = 92, CardW = 130, CardH = 96;
        private static readonly Color Desk = Theme.C("#1C1B24");
        private static readonly Color Taskbar = Theme.C("#2A2934");
        private static readonly Color Ink = Theme.C("#2B2A36");
        private static readonly Color Pale = Theme.C("#E4E4EC");
        private static readonly Color Photo = Theme.C("#C9CAD6");

        protected override void Compose()
        {
            Desktop();
            // (A monitor-shaped shadow, not the card's shadow behind it.)

            var shadow = Add(new Rectangle
            {
                Width = MonW, Height = MonH, RadiusX = 12, RadiusY = 12,
                Fill = B(Theme.C("#000000"), 0.42)
            }, MonX, MonY);
            // This sheet covers exactly the monitor rectangle; its opacity marks reach 1 at 0.75
            // and fall back to 0 at 2.15, just after the flash peaks at 2.10.
            Fx.Loop(shadow, UIElement.OpacityProperty, Cycle, Rest, (0, 0), (0.45, 0), (0.75, 1), (2.0, 1), (2.15, 0), (Cycle, 0));

            // The shot frame behind the UI.
            Add(Card(), CardX, CardY);
            Keycap();
            RubberBand();
            Brackets();
            Pointer();

            // The shutter: a white sheet that flashes and clears, like a real shutter.
            var flash = Add(new Rectangle { Width = MonW, Height = MonH, RadiusX = 12, RadiusY = 12, Fill = B(White, 1) }, MonX, MonY);
            // The flash peaks at the same 2.10 mark where the opacity marks of the group built in
            // Shot start rising, so the copy turns up during the flash.
            Fx.Loop(flash, UIElement.OpacityProperty, Cycle, Rest,
                (0, 0), (2.00, 0), (2.10, 0.92), (2.50, 0), (Cycle, 0));

            // Shot builds its own Card() instead of reusing the one added above, because a WPF
            // element can have only one parent.
            Shot();
            CopiedPill();
        }

        // A dark "screen behind the windows", so the windows' borders read against it.
        private void Desktop()
        {
            // Same 300 by 200 rectangle with radius 12 as the shadow and the flash, so all three
            // line up edge to edge.
            Add(new Border { Width = MonW, Height = MonH, CornerRadius = new CornerRadius(12), Background = B(Desk, 1) }, MonX, MonY);
            // the real Windows taskbar: a wide bar with its little icons and a tray
            Add(new Rectangle { Width = 90, Height = 5, RadiusX = 2.5, RadiusY = 2.5, Fill = B(White, 0.22) }, CardX + 7, CardY + 161);

            // Icons and tray share the grid's single cell: the icon row is centered and the tray
            // is pushed to the right edge with a 12-pixel margin.
            var bar = new Grid { Width = MonW, Height = 18 };
            var icons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            foreach (var c in new[] { Theme.AccentOnDark, Indigo, GreenBright, Maroon })
            {
                icons.Children.Add(new Rectangle { Width = 8, Height = 8, RadiusX = 2, RadiusY = 2, Fill = B(c, 1), Margin = new Thickness(4, 0, 4, 0) });
            }
            bar.Children.Add(icons);
            var tray = Bar(26, 5, White, 0.4);
            tray.HorizontalAlignment = HorizontalAlignment.Right;
            tray.VerticalAlignment = VerticalAlignment.Center;
            tray.Margin = new Thickness(0, 0, 12, 0);
            bar.Children.Add(tray);
            // Only the bottom corners are rounded so the bar follows the monitor's own rounded
            // bottom; its top sits at 48 + 200 - 18 = 230.
            Add(new Border { Width = MonW, Height = 18, CornerRadius = new CornerRadius(0, 0, 12, 12), Background = B(Taskbar, 1), Child = bar }, MonX, MonY + MonH - 18);

            // Two app windows.
            var back = AppWindow(100, 64, Indigo);
            // The back window (100 by 64 at 52, 64) overlaps the monitor's top-left area; the
            // front one (108 by 80 at 212, 140) ends at 320, 220, clear of the monitor's right
            // edge and the taskbar top at 230.
            Add(back, 52, 64);
            Fx.Enter(back, 100, -16, 0, 460);
            var front = AppWindow(108, 80, Maroon);
            Add(front, 212, 140);
            Fx.Enter(front, 220, 16, 0, 460);
        }

        /// <summary>
        /// A 14-pixel chrome row over a star row, with two text bars whose widths follow w; for the
        /// 100-wide back window they come to 70 and 48.
        /// </summary>
        private static Border AppWindow(double w, double h, Color color)
        {
            var g = new Grid();
            g.RowDefinitions.Add(new RowDefinition { Height = new GridLength(14) });
            g.RowDefinitions.Add(new RowDefinition());
            var chrome = new Border
            {
                Background = B(White, 0.18),
                CornerRadius = new CornerRadius(8, 8, 0, 0)
            };
            var dots = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 0, 0) };
            for (var i = 0; i < 3; i++)
            {
                dots.Children.Add(new Ellipse { Width = 5, Height = 5, Fill = B(White, 0.7), Margin = new Thickness(0, 0, 3, 0) });
            }
            chrome.Child = dots;
            g.Children.Add(chrome);

            var body = new StackPanel { Margin = new Thickness(8, 8, 8, 0) };
            body.Children.Add(Bar(w - 30, 6, White, 0.55));
            var sub = Bar(w - 52, 6, White, 0.35); sub.Margin = new Thickness(0, 6, 0, 0);
            body.Children.Add(sub);
            Grid.SetRow(body, 1);
            g.Children.Add(body);

            return new Border { Width = w, Height = h, CornerRadius = new CornerRadius(8), Background = B(color, 1), Child = g };
        }

        /// <summary>
        /// Same two-row layout as AppWindow but at the fixed CardW by CardH size, with a pale
        /// titlebar and a thumbnail-plus-text body.
        /// </summary>
        private static Border Card()
        {
            var g = new Grid();
            g.RowDefinitions.Add(new RowDefinition { Height = new GridLength(14) });
            g.RowDefinitions.Add(new RowDefinition());

            var titlebar = new Border
            {
                Background = B(Pale, 1),
                CornerRadius = new CornerRadius(8, 8, 0, 0),
                Child = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 0, 0) }
            };
            // The titlebar's StackPanel was created inline in the initializer, so it is cast back
            // out of Child to add the three dots.
            foreach (var c in new[] { Maroon, Theme.C("#D97706"), Green })
            {
                ((StackPanel)titlebar.Child).Children.Add(new Ellipse { Width = 5, Height = 5, Fill = B(c, 1), Margin = new Thickness(0, 0, 3, 0) });
            }
            g.Children.Add(titlebar);

            // thumbnail + text on the left; the badge sits over the thumbnail's corner
            var inner = new Grid { Margin = new Thickness(10, 8, 10, 0) };
            inner.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(50) });
            inner.ColumnDefinitions.Add(new ColumnDefinition());
            var thumb = new Border { Width = 50, Height = 40, CornerRadius = new CornerRadius(6), Background = B(Photo, 1), VerticalAlignment = VerticalAlignment.Top };
            // With Stretch.None the path draws at its own coordinates; its largest point, 46, 34,
            // stays inside the 50 by 40 thumbnail.
            var mountain = new Shapes.Path { Data = Geometry.Parse("M 4,34 L 18,16 L 26,26 L 33,19 L 46,34 Z"), Fill = B(White, 0.85), Width = 50, Height = 40, Stretch = Stretch.None };
            var badge = new Ellipse { Width = 8, Height = 8, Fill = B(Theme.C("#D97706"), 1), HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 6, 7, 0) };
            var thumbInner = new Grid(); thumbInner.Children.Add(mountain); thumbInner.Children.Add(badge);
            thumb.Child = thumbInner;
            inner.Children.Add(thumb);
            var text = new StackPanel { Margin = new Thickness(8, 2, 0, 0) };
            text.Children.Add(Bar(52, 7, Ink, 0.8));
            var t2 = Bar(40, 6, Ink, 0.4); t2.Margin = new Thickness(0, 7, 0, 0); text.Children.Add(t2);
            var t3 = Bar(46, 6, Ink, 0.4); t3.Margin = new Thickness(0, 6, 0, 0); text.Children.Add(t3);
            Grid.SetColumn(text, 1); inner.Children.Add(text);
            // This last bar spans both columns and is pinned to the bottom of the body row, 12
            // pixels up, under both thumbnail and text.
            var t4 = Bar(108, 6, Ink, 0.30); t4.VerticalAlignment = VerticalAlignment.Bottom; t4.Margin = new Thickness(0, 0, 0, 12);
            Grid.SetColumnSpan(t4, 2); inner.Children.Add(t4);
            Grid.SetRow(inner, 1);
            g.Children.Add(inner);

            return new Border { Width = CardW, Height = CardH, CornerRadius = new CornerRadius(8), Background = B(White, 1), Child = g };
        }

        // The held hotkey.
        private void Keycap()
        {
            var cap = new Border
            {
                Width = 64, Height = 26, CornerRadius = new CornerRadius(7), Background = B(White, 1),
                Child = new TextBlock { Text = "PrtSc", Foreground = B(Ink, 1), FontSize = 11.5, FontWeight = FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
            };
            // A darker copy of the key shifted 4 pixels down by its margin, so the rim shows below
            // the white cap as the key's side.
            var well = new Border { Width = 64, Height = 26, CornerRadius = new CornerRadius(7), Background = B(Theme.C("#0B5E58"), 1), Margin = new Thickness(0, 4, 0, -4) };
            var g = new Grid { Width = 64, Height = 30 }; g.Children.Add(well); g.Children.Add(cap);
            Add(g, 272, 10);
            Fx.Enter(g, 0, 0, -10, 460);
            // the key presses down for the instant of capture, then comes back up
            var (_, ct, _) = Fx.T(cap);
            Fx.Loop(ct, TranslateTransform.YProperty, Cycle, Rest, (0, 0), (0.20, 0), (0.32, 3), (0.5, 0), (Cycle, 0));

            // A separate outline at the keycap's position, so scaling it leaves the key itself
            // unchanged; its scale marks differ per axis, taking 64 by 26 to 96 by about 49.
            var hold = new Border { Width = 64, Height = 26, CornerRadius = new CornerRadius(7), BorderBrush = B(Theme.AccentOnDark, 1), BorderThickness = new Thickness(2) };
            Add(hold, 272, 10);
            var (hs, _, _) = Fx.T(hold);
            Fx.Loop(hold, UIElement.OpacityProperty, Cycle, Rest, (0, 0), (0.30, 0), (0.36, 1), (0.9, 0), (Cycle, 0));
            Fx.Loop(hs, ScaleTransform.ScaleXProperty, Cycle, Rest, (0, 1), (0.30, 1), (0.90, 1.5), (Cycle, 1.5));
            Fx.Loop(hs, ScaleTransform.ScaleYProperty, Cycle, Rest, (0, 1), (0.30, 1), (0.90, 1.9), (Cycle, 1.9));
        }

        // The region being selected: a dashed rectangle drawn around the card.
        private void RubberBand()
        {
            // The band is 12 pixels larger than the card and placed 6 pixels up and left, leaving
            // a 6-pixel margin on every side; origin 0, 0 makes it grow from its top-left corner.
            var band = new Rectangle
            {
                Width = CardW + 12, Height = CardH + 12, RadiusX = 3, RadiusY = 3,
                Stroke = B(White, 0.95), StrokeThickness = 1.5,
                StrokeDashArray = new DoubleCollection { 4, 3 },
                Fill = B(Theme.AccentOnDark, 0.12),
                RenderTransformOrigin = new Point(0, 0)
            };
            Add(band, CardX - 6, CardY - 6);
            // The starting scale matches the first value in both scale lists, so the band starts
            // at about 142 × 0.05 ≈ 7 pixels wide.
            var s = new ScaleTransform(0.05, 0.05);
            band.RenderTransform = s;
            Fx.Loop(band, UIElement.OpacityProperty, Cycle, Rest, (0, 0), (0.55, 0), (0.65, 1), (1.95, 1), (2.10, 0), (Cycle, 0));
            Fx.Loop(s, ScaleTransform.ScaleXProperty, Cycle, Rest, (0, 0.05), (0.55, 0.05), (1.5, 1), (Cycle - 0.01, 1), (Cycle, 0.05));
            Fx.Loop(s, ScaleTransform.ScaleYProperty, Cycle, Rest, (0, 0.05), (0.55, 0.05), (1.5, 1), (Cycle - 0.01, 1), (Cycle, 0.05));
            // -7 is one whole dash period (4 + 3), so the end offset draws the same pattern as the
            // start.
            Fx.Loop(band, Shape.StrokeDashOffsetProperty, 0.6, 0, (0, 0), (0.6, -7));
        }

        // The four corners snap into place -- a crop finding its edges.
        private void Brackets()
        {
            // Each bracket arm is L = 20 long, on a frame 13 pixels outside the card: origin 121,
            // 79, size 156 by 122.
            var L = 20.0;
            double cx = CardX - 13, cy = CardY - 13, cw = CardW + 26, ch = CardH + 26;
            // dx and dy give each corner's outward direction; for the top-right bracket bx = 121 +
            // 156 - 20 = 257, by = 79, dx = 1, dy = -1.
            foreach (var (data, bx, by, dx, dy) in new[]
            {
                ($"M 0,{L} L 0,0 L {L},0", cx, cy, -1.0, -1.0),
                ($"M 0,0 L {L},0 L {L},{L}", cx + cw - L, cy, 1.0, -1.0),
                ($"M 0,0 L 0,{L} L {L},{L}", cx, cy + ch - L, -1.0, 1.0),
                ($"M {L},0 L {L},{L} L 0,{L}", cx + cw - L, cy + ch - L, 1.0, 1.0),
            })
            {
                var seg = new Shapes.Path
                {
                    Data = Geometry.Parse(data),
                    Stroke = B(Theme.AccentOnDark, 1), StrokeThickness = 5,
                    StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, StrokeLineJoin = PenLineJoin.Round
                };
                Add(seg, bx, by);
                var (_, t, _) = Fx.T(seg);
                // Starting offsets point outward from the card, 70 pixels across and 48 up or
                // down, so each corner begins well away from its place.
                var fromX = dx * 70; var fromY = dy * 48;
                Fx.Loop(seg, UIElement.OpacityProperty, Cycle, Rest, (0, 0), (0.5, 0), (0.75, 1), (2.15, 1), (2.35, 0), (Cycle, 0));
                // -dx * 7 is a short overshoot past the resting spot toward the card at 1.5,
                // settling to 0 at 1.75.
                Fx.Loop(t, TranslateTransform.XProperty, Cycle, Rest, (0, fromX), (0.5, fromX), (1.5, -dx * 7), (1.75, 0), (Cycle - 0.01, 0), (Cycle, fromX));
                Fx.Loop(t, TranslateTransform.YProperty, Cycle, Rest, (0, fromY), (0.5, fromY), (1.5, -dy * 7), (1.75, 0), (Cycle - 0.01, 0), (Cycle, fromY));
            }
        }

        // The cursor: it drags the band's corner from top-left to bottom-right.
        private void Pointer()
        {
            var arrow = new Shapes.Path
            {
                Data = Geometry.Parse("M 0,0 L 0,15 L 4,11.5 L 7,18 L 9.5,17 L 6.5,10.5 L 11.5,10.5 Z"),
                Fill = B(White, 1), Stroke = B(Ink, 1), StrokeThickness = 1.2, StrokeLineJoin = PenLineJoin.Round
            };
            // The arrow's tip, at path point 0, 0, is placed on the band's top-left corner, 128,
            // 86.
            Add(arrow, CardX - 6, CardY - 6);
            var (_, at, _) = Fx.T(arrow);
            Fx.Loop(arrow, UIElement.OpacityProperty, Cycle, Rest, (0, 0), (0.30, 0), (0.45, 1), (1.90, 1), (2.10, 0), (Cycle, 0));
            // The X marks reach CardW + 12 = 142 at 1.50, the band's full width at the same mark
            // where the band's scale lists reach 1, then run 18 pixels further; Y follows the same
            // pattern with CardH.
            Fx.Loop(at, TranslateTransform.XProperty, Cycle, Rest,
                (0, -30), (0.30, -30), (0.50, 0), (0.55, 0), (1.50, CardW + 12), (1.90, CardW + 30), (Cycle, CardW + 30));
            Fx.Loop(at, TranslateTransform.YProperty, Cycle, Rest,
                (0, 30), (0.30, 30), (0.50, 0), (0.55, 0), (1.50, CardH + 12), (1.90, CardH + 36), (Cycle, CardH + 36));
        }

        private void Shot()
        {
            // The grid has the card's size and is added at the card's position, so with no
            // transform it covers the scene's card exactly.
            var g = new Grid { Width = CardW, Height = CardH };
            // Drawn directly on the page (white + shadow) so it reads against ANY
            // background, including the capture page's dark panel.
            g.Children.Add(new Border { CornerRadius = new CornerRadius(10), Background = B(Theme.C("#000000"), 0.35), Margin = new Thickness(-2, 8, -2, -12) });
            // A white mat reaching 4 pixels past the card on every side.
            g.Children.Add(new Border { CornerRadius = new CornerRadius(10), Background = B(White, 1), Margin = new Thickness(-4) });
            g.Children.Add(Card());
            // WPF dash lengths scale with stroke thickness, so 58 × 3 = 174 pixels, longer than
            // the ring's centerline of about π × 51 ≈ 160; offsets 58 and 0 therefore put either
            // gap or dash over the whole ring.
            var ring = new Ellipse
            {
                Width = 54, Height = 54, Stroke = B(Theme.Accent, 1), StrokeThickness = 3,
                StrokeDashArray = new DoubleCollection { 58, 58 }, StrokeDashCap = PenLineCap.Round,
                HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(8, 15, 0, 0), RenderTransform = new RotateTransform(-90, 27, 27)
            };
            g.Children.Add(ring);
            // The REFERENCE SIGNAL: a dashed arrow from the card to what it points at.
            var from = new Point(112, 84);
            // The target, 64, 54, lies 4 pixels right of the thumbnail's right edge at x 60, near
            // its lower part.
            var to = new Point(64, 54);
            var chip = new Shapes.Path
            {
                Data = Geometry.Parse(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "M {0},{1} L {2},{3}", from.X, from.Y, to.X, to.Y)),
                Stroke = B(Indigo, 1), StrokeThickness = 3,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeDashArray = new DoubleCollection { 20, 20 }, StrokeDashCap = PenLineCap.Round,
                HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top
            };
            g.Children.Add(chip);
            // Arrowhead at the target, rotated to the line's own heading, so it says
            // "from here TO there" at a glance.
            var heading = Math.Atan2(to.Y - from.Y, to.X - from.X) * 180.0 / Math.PI;
            var head = new Shapes.Path
            {
                Data = Geometry.Parse("M 14,7 L 0,0 L 3.5,7 L 0,14 Z"),
                Fill = B(Indigo, 1), Width = 14, Height = 14, Stretch = Stretch.None,
                HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(to.X - 14, to.Y - 7, 0, 0)
            };
            // Scale and rotation both pivot on the tip, 14, 7, so the head grows and turns in
            // place without leaving the line's end.
            var headScale = new ScaleTransform(0, 0, 14, 7);
            head.RenderTransform = new TransformGroup { Children = { headScale, new RotateTransform(heading, 14, 7) } };
            g.Children.Add(head);

            Add(g, CardX, CardY);
            var (s, t, rot) = Fx.T(g);
            Fx.Loop(g, UIElement.OpacityProperty, Cycle, Rest, (0, 0), (2.10, 0), (2.20, 1), (7.90, 1), (8.40, 0), (Cycle, 0));
            Fx.Loop(s, ScaleTransform.ScaleXProperty, Cycle, Rest, (0, 1), (2.20, 1), (3.00, 1.30), (8.99, 1.30), (Cycle, 1));
            Fx.Loop(s, ScaleTransform.ScaleYProperty, Cycle, Rest, (0, 1), (2.20, 1), (3.00, 1.30), (8.99, 1.30), (Cycle, 1));
            Fx.Loop(t, TranslateTransform.XProperty, Cycle, Rest, (0, 0), (2.20, 0), (3.00, -12), (8.99, -12), (Cycle, 0));
            // The Y marks dip to -14 at 2.50 before reaching 162 at 3.00; 92 + 162 = 254, past the
            // monitor's bottom edge at 248.
            Fx.Loop(t, TranslateTransform.YProperty, Cycle, Rest, (0, 0), (2.20, 0), (2.50, -14), (3.00, 162), (8.99, 162), (Cycle, 0));
            Fx.Loop(rot, RotateTransform.AngleProperty, Cycle, Rest, (0, 0), (2.20, 0), (2.60, -3), (3.00, 0), (Cycle, 0));
            // Each of these lists holds its final value until Cycle - 0.01 and jumps back to its
            // first value at Cycle.
            Fx.Loop(chip, Shape.StrokeDashOffsetProperty, Cycle, Rest, (0, 20), (3.10, 20), (3.70, 0), (Cycle - 0.01, 0), (Cycle, 20));
            Fx.Loop(headScale, ScaleTransform.ScaleXProperty, Cycle, Rest, (0, 0), (3.60, 0), (3.85, 1.25), (4.00, 1.0), (Cycle - 0.01, 1), (Cycle, 0));
            Fx.Loop(headScale, ScaleTransform.ScaleYProperty, Cycle, Rest, (0, 0), (3.60, 0), (3.85, 1.25), (4.00, 1.0), (Cycle - 0.01, 1), (Cycle, 0));
            Fx.Loop(ring, Shape.StrokeDashOffsetProperty, Cycle, Rest, (0, 58), (3.90, 58), (4.70, 0), (Cycle - 0.01, 0), (Cycle, 58));
        }

        private void CopiedPill()
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal };
            var check = new Shapes.Path
            {
                Data = Geometry.Parse("M 0,5 L 4,9 L 12,1"),
                Stroke = B(White, 1), StrokeThickness = 2.4, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, StrokeLineJoin = PenLineJoin.Round,
                Width = 13, Height = 10, Stretch = Stretch.None, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 1, 8, 0)
            };
            row.Children.Add(check);
            row.Children.Add(new TextBlock { Text = "Copied", Foreground = B(White, 1), FontSize = 12.5, FontWeight = FontWeights.SemiBold });
            var pill = new Border { Background = B(Green, 1), CornerRadius = new CornerRadius(14), Padding = new Thickness(13, 5, 14, 6), Child = row };
            // The pill is placed at 143, 378, well below the monitor's bottom at 248.
            Add(pill, 143, 378);
            var (s, _, _) = Fx.T(pill);
            // It POPS in like a stamp, then holds while you read it
            Fx.Loop(pill, UIElement.OpacityProperty, Cycle, Rest, (0, 0), (4.90, 0), (5.10, 1), (7.80, 1), (8.20, 0), (Cycle, 0));
            // The scale starts at 0.5, overshoots to 1.12 at 5.15 and settles at 1.0 at 5.35;
            // opacity is already 1 at 5.10, so the overshoot is visible.
            Fx.Loop(s, ScaleTransform.ScaleXProperty, Cycle, Rest, (0, 0.5), (4.90, 0.50), (5.15, 1.12), (5.35, 1.0), (Cycle, 1));
            Fx.Loop(s, ScaleTransform.ScaleYProperty, Cycle, Rest, (0, 0.5), (4.90, 0.50), (5.15, 1.12), (5.35, 1.0), (Cycle, 1));
        }
    }
}

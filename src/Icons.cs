/*
 * Builds each component icon once as a static bitmap, drawn with GDI+ vector calls into a
 * transparent 32-bit image. Make sets up anti-aliasing and a cleared canvas, then hands the
 * Graphics to a drawing delegate; P, Rounded and Bumps supply shared pens and shapes. Static
 * fields initialise in textual order, so the colour fields must stay above the bitmap fields or
 * the drawings would read default colours. Glyphs use a 24-unit canvas, except Tab at 16 and
 * PackageIcon, which rescales the relief glyph.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;

namespace ReliefTexture
{
    // All glyphs are drawn at 24×24 in one flat colour family — same language, one per component.
    internal static class Icons
    {
        static readonly Color Teal = Color.FromArgb(18, 163, 143), TealDark = Color.FromArgb(10, 104, 92), TealLight = Color.FromArgb(150, 222, 210);
        static readonly Color Orange = Color.FromArgb(240, 138, 36), OrangeDark = Color.FromArgb(160, 84, 12);
        static readonly Color Blue = Color.FromArgb(47, 111, 214), BlueDark = Color.FromArgb(25, 66, 140), BlueLight = Color.FromArgb(150, 190, 245);
        static readonly Color Green = Color.FromArgb(59, 170, 92), Red = Color.FromArgb(216, 70, 58), Slate = Color.FromArgb(70, 80, 96);

        /// <summary>
        /// Returns a new bitmap owned by the caller; size defaults to 24.
        /// </summary>
        static Bitmap Make(Action<Graphics> draw, int size = 24) {
            var bmp = new Bitmap(size, size, PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(bmp)) {
                g.SmoothingMode = SmoothingMode.AntiAlias; g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit; g.Clear(Color.Transparent);
                draw(g);
            }
            return bmp;
        }

        /// <summary>
        /// Each call returns a new Pen with rounded caps and joins.
        /// </summary>
        static Pen P(Color c, float w) => new Pen(c, w) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };

        /// <summary>
        /// Four quarter arcs, clockwise from the top-left corner, close into one outline. rad
        /// should not exceed half the shorter side.
        /// </summary>
        static GraphicsPath Rounded(RectangleF r, float rad) {
            var p = new GraphicsPath();
            p.AddArc(r.X, r.Y, 2 * rad, 2 * rad, 180, 90); p.AddArc(r.Right - 2 * rad, r.Y, 2 * rad, 2 * rad, 270, 90);
            p.AddArc(r.Right - 2 * rad, r.Bottom - 2 * rad, 2 * rad, 2 * rad, 0, 90); p.AddArc(r.X, r.Bottom - 2 * rad, 2 * rad, 2 * rad, 90, 90);
            p.CloseFigure(); return p;
        }
        // Rolling-hill silhouette (the «ripple» language shrunk to 24 px)
        static GraphicsPath Bumps(float x0, float x1, float top, float bottom, int bumps, float amp) {
            var p = new GraphicsPath();
            var pts = new PointF[33]; for (int i = 0; i <= 32; i++) {
                float t = i / 32f, x = x0 + (x1 - x0) * t;
                double u = Math.Sin(Math.PI * bumps * t); double s = u * u;
                pts[i] = new PointF(x, top - amp * (float)s);
            }
            p.AddLines(pts); p.AddLine(x1, top, x1, bottom); p.AddLine(x1, bottom, x0, bottom); p.CloseFigure(); return p;
        }

        /// <summary>
        /// PackageIcon reuses the same drawing, scaling by px/24 so the 24-unit glyph fills a
        /// px-square bitmap.
        /// </summary>
        public static readonly Bitmap Relief = Make(DrawRelief);

        // Package/standalone header: the relief glyph scaled to px
        public static Bitmap PackageIcon(int px) => Make(g => { g.ScaleTransform(px / 24f, px / 24f); DrawRelief(g); }, px);

        static void DrawRelief(Graphics g) {
            // Three bumps across x 2..22 peak at t=1/6, 1/2 and 5/6, i.e. x≈5.3, 12 and 18.7, with
            // crests at y=8. The white dots drawn below sit just under them.
            using (var card = Bumps(2, 22, 15, 21, 3, 7)) {
                using (var br = new LinearGradientBrush(new PointF(0, 6), new PointF(0, 22), BlueLight, Blue)) {
                    g.FillPath(br, card); using (var pen = P(BlueDark, 1.2f)) g.DrawPath(pen, card);
                }
            }
            foreach (var x in new[] { 5.3f, 12f, 18.7f }) g.FillEllipse(Brushes.White, x - 1.2f, 9.2f, 2.4f, 2.4f);
        }
        public static readonly Bitmap Apply = Make(g => {
            // A low four-hump strip at the bottom, with a downward arrow above it.
            using (var card = Bumps(2, 22, 19, 22.5f, 4, 3.5f)) { g.FillPath(new SolidBrush(Blue), card); g.DrawPath(P(BlueDark, 1f), card); }
            g.DrawLine(P(Teal, 2.6f), 12, 2, 12, 11);
            g.FillPolygon(new SolidBrush(Teal), new[] { new PointF(7, 9.5f), new PointF(17, 9.5f), new PointF(12, 15.5f) });
        });

        // Pattern: cell sheet fragment
        public static readonly Bitmap Pattern = Make(g => {
            using (var tile = Rounded(new RectangleF(2, 2, 20, 20), 4)) {
                // Clipping to the tile trims cell lines that run past its edges. The clip is reset
                // before the border so the outline stroke is drawn whole.
                g.FillPath(new SolidBrush(TealLight), tile); g.SetClip(tile);
                using (var pen = P(TealDark, 2f)) {
                    g.DrawLines(pen, new[] { new PointF(1, 9f), new PointF(8.5f, 7.5f), new PointF(12.5f, 1) });
                    g.DrawLines(pen, new[] { new PointF(8.5f, 7.5f), new PointF(11, 13.5f), new PointF(5, 17), new PointF(1, 15.5f) });
                    g.DrawLines(pen, new[] { new PointF(11, 13.5f), new PointF(18, 11), new PointF(23, 12.5f) });
                    g.DrawLine(pen, new PointF(18, 11), new PointF(16, 1));
                    g.DrawLines(pen, new[] { new PointF(11, 13.5f), new PointF(14.5f, 19), new PointF(13, 23) });
                    g.DrawLine(pen, new PointF(14.5f, 19), new PointF(23, 20));
                    g.DrawLine(pen, new PointF(5, 17), new PointF(6, 23));
                }
                g.ResetClip(); g.DrawPath(P(TealDark, 1.2f), tile);
            }
        });

        // Phyllo: golden spiral of cells
        public static readonly Bitmap Phyllo = Make(g => {
            var b = new SolidBrush(Teal);
            for (int n = 1; n <= 44; n++) {
                // Each cell turns 137.508° from the previous one at radius 1.55·√n. The outermost,
                // n=44, lands about 10.3 from the centre with a radius near 1.4, inside the
                // canvas.
                double rr = 1.55 * Math.Sqrt(n), th = n * 137.508 * Math.PI / 180;
                float cx = 12 + (float)(rr * Math.Cos(th)), cy = 12 + (float)(rr * Math.Sin(th));
                float rad = 0.55f + 0.13f * (float)Math.Sqrt(n);
                // Every fifth cell takes the darker shade.
                g.FillEllipse(n % 5 == 0 ? new SolidBrush(TealDark) : b, cx - rad, cy - rad, 2 * rad, 2 * rad);
            }
        });

        // Reaction–diffusion: cell with swirled stripes
        public static readonly Bitmap ReactionDiffusion = Make(g => {
            g.FillEllipse(new SolidBrush(TealLight), 1.5f, 1.5f, 21, 21);
            // Four thick Bézier strokes form the stripes over the pale disk, then the rim is
            // stroked on top.
            using (var pen = P(TealDark, 2.4f)) {
                g.DrawBezier(pen, new PointF(5, 8), new PointF(8, 3), new PointF(12, 9), new PointF(16, 5));
                g.DrawBezier(pen, new PointF(4, 14), new PointF(8, 10), new PointF(10, 16), new PointF(13, 13));
                g.DrawBezier(pen, new PointF(15, 10), new PointF(19, 9), new PointF(19, 14), new PointF(17, 16));
                g.DrawBezier(pen, new PointF(7, 19), new PointF(10, 17), new PointF(13, 21), new PointF(16, 19));
            }
            g.DrawEllipse(P(TealDark, 1.1f), 1.5f, 1.5f, 21, 21);
        });

        // Image: framed picture with a peak
        public static readonly Bitmap Image = Make(g => {
            using (var fr = Rounded(new RectangleF(2, 4, 20, 16), 2.5f)) {
                // The peak polygon is clipped to the frame. The clip is cleared before the outline
                // and the orange sun are drawn.
                g.FillPath(new SolidBrush(TealLight), fr); g.SetClip(fr);
                g.FillPolygon(new SolidBrush(Teal), new[] { new PointF(2, 20), new PointF(9, 10), new PointF(13, 15), new PointF(16, 12), new PointF(22, 20) });
                g.ResetClip(); g.DrawPath(P(TealDark, 1.3f), fr);
            }
            g.FillEllipse(new SolidBrush(Orange), 15, 6, 4, 4);
        });

        public static readonly Bitmap Text = Make(g => {
            using (var f = new Font("Arial Black", 15, FontStyle.Bold, GraphicsUnit.Pixel)) {
                var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
                // The darker T goes first, offset by 1.5 units, so it shows as a shadow behind the
                // lighter one.
                g.DrawString("T", f, new SolidBrush(TealDark), new RectangleF(1.5f, 2.5f, 22, 22), sf);
                g.DrawString("T", f, new SolidBrush(Teal), new RectangleF(0, 1, 22, 22), sf);
            }
            g.DrawLine(P(TealDark, 1.4f), 3, 21.5f, 21, 21.5f);
        });

        public static readonly Bitmap ReferenceAI = Make(g => {
            using (var eye = new GraphicsPath()) { // almond eye
                // Two Béziers sharing the end points (2,13) and (20,13) close the almond outline.
                eye.AddBezier(2, 13, 7, 6, 15, 6, 20, 13); eye.AddBezier(20, 13, 15, 20, 7, 20, 2, 13);
                g.FillPath(new SolidBrush(TealLight), eye); g.DrawPath(P(TealDark, 1.4f), eye);
            }
            g.FillEllipse(new SolidBrush(Teal), 7.5f, 9, 8, 8); g.FillEllipse(new SolidBrush(TealDark), 10, 11.5f, 3, 3);
            // Eight points alternate between tips and inner corners around (19, 5.5), giving a
            // four-pointed star.
            var spark = new[] { new PointF(19, 1), new PointF(20.2f, 4.3f), new PointF(23.5f, 5.5f), new PointF(20.2f, 6.7f), new PointF(19, 10),
                                new PointF(17.8f, 6.7f), new PointF(14.5f, 5.5f), new PointF(17.8f, 4.3f) };
            g.FillPolygon(new SolidBrush(Orange), spark);
        });

        // Blend: two overlapping disks
        public static readonly Bitmap Blend = Make(g => {
            // Alpha 150 on both fills lets the overlap show a mix of the two shades.
            using (var a = new SolidBrush(Color.FromArgb(150, Orange))) g.FillEllipse(a, 2, 5, 13, 13);
            using (var b = new SolidBrush(Color.FromArgb(150, OrangeDark))) g.FillEllipse(b, 9, 5, 13, 13);
            g.DrawEllipse(P(OrangeDark, 1.2f), 2, 5, 13, 13); g.DrawEllipse(P(OrangeDark, 1.2f), 9, 5, 13, 13);
        });

        // Tone: axes + an S-curve
        public static readonly Bitmap Remap = Make(g => {
            g.DrawLine(P(Slate, 1.4f), 3, 2, 3, 21); g.DrawLine(P(Slate, 1.4f), 3, 21, 22, 21);
            g.DrawBezier(P(Orange, 2.6f), new PointF(4, 20), new PointF(13, 20), new PointF(11, 4), new PointF(21, 4));
            // stepped curve hint
            g.DrawLines(P(OrangeDark, 1.1f), new[] { new PointF(5, 17), new PointF(9, 17), new PointF(9, 12), new PointF(14, 12), new PointF(14, 7), new PointF(19, 7) });
        });

        // Mask: concentric halos around a dot
        public static readonly Bitmap Mask = Make(g => {
            for (int i = 0; i < 4; i++) {
                // Radii 10, 7.4, 4.8 and 2.2, with alpha rising from 60 to 210, stack so the halos
                // darken toward the dot.
                float r = 10 - 2.6f * i;
                using (var b = new SolidBrush(Color.FromArgb(60 + 50 * i, Orange))) g.FillEllipse(b, 12 - r, 12 - r, 2 * r, 2 * r);
            }
            g.FillEllipse(new SolidBrush(OrangeDark), 10, 10, 4, 4);
            g.DrawEllipse(P(OrangeDark, 1.1f), 2, 2, 20, 20);
        });

        public static readonly Bitmap PrintCheck = Make(g => {
            // Green rounded square with a white tick, overlaid at the corner by a red triangle
            // carrying a white stroke.
            using (var sq = Rounded(new RectangleF(2, 3, 18, 18), 4)) { g.FillPath(new SolidBrush(Green), sq); g.DrawPath(P(Color.FromArgb(30, 110, 55), 1.1f), sq); }
            g.DrawLines(P(Color.White, 2.6f), new[] { new PointF(6, 12), new PointF(10, 16), new PointF(16, 8) });
            g.FillPolygon(new SolidBrush(Red), new[] { new PointF(18, 13), new PointF(23, 22), new PointF(13, 22) });
            g.DrawLine(P(Color.White, 1.3f), 18, 16, 18, 19);
        });

        // Bake: shaded cell sheet + down-arrow in a disk
        public static readonly Bitmap Bake = Make(g => {
            for (int x = 0; x < 4; x++) for (int y = 0; y < 4; y++) {
                // Grey follows a sine over the grid, from 40 to 240. The outer index x picks the
                // row and y the column, so the 4.5-unit cells cover 2..20 inside the outlined
                // frame.
                int v = 40 + (int)(200 * (0.5 + 0.5 * Math.Sin(y * 1.3 + x * 0.9)));
                using (var b = new SolidBrush(Color.FromArgb(v, v, v))) g.FillRectangle(b, 2 + y * 4.5f, 2 + x * 4.5f, 4.5f, 4.5f);
            }
            g.DrawRectangle(P(Slate, 1.1f), 2, 2, 18, 18);
            g.FillEllipse(new SolidBrush(Blue), 12, 12, 11, 11);
            g.DrawLine(P(Color.White, 1.8f), 17.5f, 14.5f, 17.5f, 19.5f);
            g.DrawLines(P(Color.White, 1.8f), new[] { new PointF(15, 17.5f), new PointF(17.5f, 20), new PointF(20, 17.5f) });
        });

        public static readonly Bitmap Lattice = Make(g => {
            // Three faces of a box, shaded from light top to darker sides. Curves then run across
            // the two side faces, and a six-sided outline closes the silhouette.
            var top = new[] { new PointF(12, 2), new PointF(21, 6.5f), new PointF(12, 11), new PointF(3, 6.5f) };
            g.FillPolygon(new SolidBrush(Color.FromArgb(205, 212, 222)), top);          // top face
            g.FillPolygon(new SolidBrush(Color.FromArgb(160, 170, 185)), new[] { new PointF(3, 6.5f), new PointF(12, 11), new PointF(12, 22), new PointF(3, 17.5f) });
            g.FillPolygon(new SolidBrush(Color.FromArgb(120, 130, 148)), new[] { new PointF(21, 6.5f), new PointF(12, 11), new PointF(12, 22), new PointF(21, 17.5f) });
            using (var pen = P(Teal, 1.8f)) {                                            // blend curves across
                g.DrawBezier(pen, new PointF(3.5f, 11), new PointF(6, 8), new PointF(8, 16), new PointF(11.5f, 14));
                g.DrawBezier(pen, new PointF(3.5f, 15.5f), new PointF(6, 12.5f), new PointF(8, 20), new PointF(11.5f, 18.5f));
                g.DrawBezier(pen, new PointF(12.5f, 14), new PointF(15, 17), new PointF(17, 9), new PointF(20.5f, 11));
                g.DrawBezier(pen, new PointF(12.5f, 18.5f), new PointF(15, 21), new PointF(17, 13), new PointF(20.5f, 15.5f));
            }
            g.DrawPolygon(P(Slate, 1f), new[] { new PointF(12, 2), new PointF(21, 6.5f), new PointF(21, 17.5f), new PointF(12, 22), new PointF(3, 17.5f), new PointF(3, 6.5f) });
        });

        // Ribbon tab icon (16 px): a small relief strip
        public static readonly Bitmap Tab = Make(g => {
            // Two bumps across x 1..15, drawn at 16 px through Make's size argument.
            using (var card = Bumps(1, 15, 10, 15, 2, 6)) { g.FillPath(new SolidBrush(Blue), card); g.DrawPath(P(BlueDark, 1f), card); }
        }, 16);
    }
}

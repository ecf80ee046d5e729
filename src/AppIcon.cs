/*
 * Draws the application glyph with GDI+ into any rectangle, choosing one of four shapes by the
 * Style field. DrawGlyph centres a square whose side u is the shorter edge of the rectangle. It
 * expresses every coordinate, pen width and font size as a fraction of u, so one drawing scales
 * from small icons to large badges. DrawBadge fills a rounded background and then draws the glyph
 * over it. Both methods build rounded rectangles with Rounded and swallow drawing errors.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace ResSync
{
    // 应用图标源 — monitor | layers | refresh | monogram
    // - monitor : 显示器（当前默认）
    // - layers  : 图层叠放（上下分辨率配置）
    // - refresh : 刷新循环（同步 / 自动应用）
    // - monogram: 字母 R（简洁抽象）
    public static class AppIcon
    {
        // monitor | layers | refresh | monogram — 可改此一行
        public static readonly string Style = "monitor";

        public static void DrawGlyph(Graphics g, RectangleF r, Color color)
        {
            try
            {
                // Example: a 64x48 rectangle gives u = 48, ox = X + 8 and oy = Y, so the square
                // sits centred horizontally.
                float u = Math.Min(r.Width, r.Height);
                float ox = r.X + (r.Width - u) / 2f;
                float oy = r.Y + (r.Height - u) / 2f;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                using (SolidBrush fill = new SolidBrush(color))
                using (Pen pen = new Pen(color, Math.Max(1.2f, u * 0.075f)))
                {
                    pen.StartCap = LineCap.Round; pen.EndCap = LineCap.Round; pen.LineJoin = LineJoin.Round;
                    // Any Style value other than the three named cases falls through to the
                    // monitor drawing.
                    switch (Style)
                    {
                        case "monogram":
                            // The font size is in pixels so that it tracks u directly. The text
                            // box is shifted up by 0.02u to centre the letter visually.
                            using (Font f = new Font("Segoe UI Semibold", u * 0.62f, FontStyle.Bold, GraphicsUnit.Pixel))
                            using (StringFormat sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                                g.DrawString("R", f, fill, new RectangleF(ox, oy - u * 0.02f, u, u), sf);
                            break;

                        case "layers":
                            // The back layer is outlined and the front layer filled, so where they
                            // overlap the filled front covers part of the outline.
                            using (GraphicsPath backL = Rounded(ox + 0.16f * u, oy + 0.24f * u, 0.46f * u, 0.34f * u, 0.09f * u))
                                g.DrawPath(pen, backL);
                            using (GraphicsPath frontL = Rounded(ox + 0.40f * u, oy + 0.44f * u, 0.44f * u, 0.32f * u, 0.09f * u))
                                g.FillPath(fill, frontL);
                            break;

                        case "refresh":
                            using (Pen pen2 = new Pen(color, Math.Max(1.4f, u * 0.105f)))
                            {
                                pen2.StartCap = LineCap.Round; pen2.EndCap = LineCap.Round;
                                // GDI+ angles run clockwise from the +x axis. Starting at -40
                                // degrees and sweeping 280 leaves an 80-degree gap centred
                                // straight up.
                                g.DrawArc(pen2, ox + 0.24f * u, oy + 0.24f * u, 0.52f * u, 0.52f * u, -40f, 280f);
                            }
                            // The arrowhead sits at the arc's starting point: the same -40 degrees
                            // on radius 0.26u (half the 0.52u diameter) around the centre at 0.5u.
                            double ah = -40 * Math.PI / 180.0;
                            float ax = (float)(ox + 0.5 * u + 0.26 * u * Math.Cos(ah));
                            float ay = (float)(oy + 0.5 * u + 0.26 * u * Math.Sin(ah));
                            g.FillPolygon(fill, new[]
                            {
                                new PointF(ax, ay - (float)(0.115 * u)),
                                new PointF(ax + (float)(0.115 * u), ay),
                                new PointF(ax, ay + (float)(0.115 * u))
                            });
                            break;

                        default: // monitor
                            // The screen outline comes first, then the stand and base lines, then
                            // a horizontal stroke inside the screen with two short strokes meeting
                            // at its right end to form an arrow.
                            using (GraphicsPath mon = Rounded(ox + 0.17f * u, oy + 0.22f * u, 0.66f * u, 0.44f * u, 0.11f * u))
                                g.DrawPath(pen, mon);
                            g.DrawLine(pen, ox + 0.50f * u, oy + 0.66f * u, ox + 0.50f * u, oy + 0.78f * u);
                            g.DrawLine(pen, ox + 0.36f * u, oy + 0.79f * u, ox + 0.64f * u, oy + 0.79f * u);
                            g.DrawLine(pen, ox + 0.30f * u, oy + 0.47f * u, ox + 0.56f * u, oy + 0.47f * u);
                            g.DrawLine(pen, ox + 0.56f * u, oy + 0.47f * u, ox + 0.50f * u, oy + 0.41f * u);
                            g.DrawLine(pen, ox + 0.56f * u, oy + 0.47f * u, ox + 0.50f * u, oy + 0.53f * u);
                            break;
                    }
                }
            }
            catch { }
        }

        public static void DrawBadge(Graphics g, RectangleF r, Color bg, Color fg, int radius)
        {
            try
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                using (GraphicsPath path = Rounded(r.X, r.Y, r.Width, r.Height, radius))
                using (SolidBrush b = new SolidBrush(bg))
                    g.FillPath(b, path);
                DrawGlyph(g, r, fg);
            }
            catch { }
        }

        static GraphicsPath Rounded(float x, float y, float w, float h, float r)
        {
            GraphicsPath p = new GraphicsPath();
            // The corner diameter is clamped to the width and height. Example: w=20, h=10, r=8
            // gives d=16, clamped to 10, so the ends become full semicircles.
            float d = r * 2f;
            if (d > w) d = w;
            if (d > h) d = h;
            // The four corner arcs are added clockwise from the top-left. CloseFigure joins them
            // with straight edges to complete the outline.
            p.AddArc(x, y, d, d, 180, 90);
            p.AddArc(x + w - d, y, d, d, 270, 90);
            p.AddArc(x + w - d, y + h - d, d, d, 0, 90);
            p.AddArc(x, y + h - d, d, d, 90, 90);
            p.CloseFigure();
            // The caller owns the returned path and must dispose it, as each caller here does with
            // using.
            return p;
        }
    }
}

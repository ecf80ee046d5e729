/*
 * Shared helpers for the app's dark-themed WinForms windows. They include a lazily rendered window
 * icon, factories for text boxes, labels and flat buttons styled from ValTheme, header dragging
 * for borderless forms, and saving the current language to a settings file. BetaIcon renders the
 * icon once and caches it. If rendering fails, the cache stays null, rendering is tried again on
 * the next access, and ApplyIcon leaves the form's icon unchanged.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace ResSync
{
    internal static class BetaUI
    {
        static Icon _betaIcon;

        public static Icon BetaIcon
        {
            get
            {
                if (_betaIcon != null) return _betaIcon;
                try
                {
                    Bitmap iconBmp = new Bitmap(64, 64);
                    using (Graphics ig = Graphics.FromImage(iconBmp))
                    {
                        ig.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                        ig.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                        // The 56x56 background is placed 4 px in from each edge of the 64x64
                        // bitmap, leaving a transparent margin around the rounded badge.
                        using (System.Drawing.Drawing2D.GraphicsPath bg = DrawHelper.RoundRect(new Rectangle(4, 4, 56, 56), 12))
                        using (SolidBrush b = new SolidBrush(ValTheme.ACCENT)) ig.FillPath(b, bg);
                        AppIcon.DrawGlyph(ig, new RectangleF(4, 4, 56, 56), ValTheme.ON_ACCENT);
                    }
                    // GetHicon creates an unmanaged icon handle. Cloning produces an Icon that
                    // does not depend on that handle, so DestroyIcon can free it while the cached
                    // icon stays usable.
                    IntPtr hIcon = iconBmp.GetHicon();
                    _betaIcon = (Icon)Icon.FromHandle(hIcon).Clone();
                    DestroyIcon(hIcon);
                    iconBmp.Dispose();
                }
                catch { _betaIcon = null; }
                return _betaIcon;
            }
        }

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        static extern bool DestroyIcon(IntPtr handle);

        public static TextBox Input(string text, int w, int x, int y, bool pwd)
        {
            TextBox tb = new TextBox();
            tb.Text = text; tb.Size = new Size(w, 28); tb.Location = new Point(x, y);
            tb.BackColor = ValTheme.BG_DARK; tb.ForeColor = ValTheme.TEXT;
            tb.BorderStyle = BorderStyle.FixedSingle; tb.Font = ValTheme.F95;
            if (pwd) tb.PasswordChar = '●';
            return tb;
        }

        public static Label Lbl(string text, int x, int y, int w, int h, Color fg, Font f)
        {
            // AutoSize is off and AutoEllipsis on, so text wider than the fixed size is cut off
            // with an ellipsis instead of growing the label.
            return new Label() { Text = text, Location = new Point(x, y), Size = new Size(w, h), ForeColor = fg, Font = f, BackColor = Color.Transparent, TextAlign = ContentAlignment.MiddleLeft, AutoSize = false, AutoEllipsis = true };
        }

        public static void MakeDraggable(Form form, Control header)
        {
            // drag and sx are captured by all three handlers, so each call keeps its own drag
            // state for that header.
            bool drag = false; Point sx = Point.Empty;
            // A drag starts only on a left press over the header itself, not over any of its child
            // controls. sx records the grab point within the header.
            header.MouseDown += (s, e) => { if (e.Button == MouseButtons.Left && header.GetChildAtPoint(e.Location) == null) { drag = true; sx = e.Location; } };
            header.MouseMove += (s, e) => { if (drag && e.Button == MouseButtons.Left) { Point sp = form.PointToScreen(e.Location); form.Location = new Point(sp.X - sx.X, sp.Y - sx.Y); } };
            header.MouseUp += (s, e) => { drag = false; };
        }

        public static void FadeIn(Form form)
        {
            UIAnim.Smooth(form);
        }

        public static ValButton FlatBtn(string text, int w, int h, Color bg, Color fg)
        {
            ValButton btn = new ValButton();
            btn.Size = new Size(w, h); btn.Font = ValTheme.F95B; btn.Text = text;
            btn.NormalBg = bg;
            // The hover colour raises each channel by 24, capped at 255; for example, (30, 40,
            // 250) becomes (54, 64, 255).
            btn.HoverBg = Color.FromArgb(Math.Min(bg.R + 24, 255), Math.Min(bg.G + 24, 255), Math.Min(bg.B + 24, 255));
            btn.PressBg = ValTheme.ACCENT_PRESS; btn.NormalText = fg; btn.HoverText = fg; btn.BorderColor = ValTheme.BORDER;
            return btn;
        }

        public static void ApplyIcon(Form f) { try { Icon ic = BetaIcon; if (ic != null) f.Icon = ic; } catch { } }

        public static void PersistLang()
        {
            try
            {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ResSync");
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                string path = Path.Combine(dir, "app_settings.txt");
                List<string> lines = new List<string>();
                if (File.Exists(path)) lines.AddRange(File.ReadAllLines(path));
                bool found = false;
                for (int i = 0; i < lines.Count; i++)
                {
                    // Every existing lang= line is rewritten with the enum's integer value, and
                    // all other lines are kept unchanged.
                    if (lines[i].StartsWith("lang=")) { lines[i] = "lang=" + (int)Lang.Current; found = true; }
                }
                if (!found) lines.Add("lang=" + (int)Lang.Current);
                // WriteAllLines replaces the whole file with the edited list, adding a lang= line
                // when none existed.
                File.WriteAllLines(path, lines);
            }
            catch { }
        }
    }

}

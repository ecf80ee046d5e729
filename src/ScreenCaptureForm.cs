/*
 * Takes a still of the whole virtual desktop and shows it in a borderless topmost window with the
 * same bounds, so a client point maps directly to a bitmap pixel. Mouse handlers track a
 * left-button drag and OnPaint dims everything outside the selection. On release, a selection of
 * at least 4×4 px is copied into Shot with an OK result, and anything smaller cancels.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ResSync
{
    /// <summary>
    /// Region capture: covers the whole desktop with a still of it; the user drags a rectangle,
    /// and on release Shot holds that region and the dialog returns OK. Esc or a click without a
    /// drag cancels.
    /// </summary>
    internal class ScreenCaptureForm : Form
    {
        /// <summary>
        /// Shot is only assigned on an OK result and stays null after a cancel.
        /// </summary>
        public Bitmap Shot { get; private set; }
        readonly Bitmap _screen;
        Point _start;
        Rectangle _sel;
        bool _dragging;

        public ScreenCaptureForm()
        {
            // The virtual screen spans every monitor, and its origin can be negative. Copying it
            // to bitmap (0, 0) and setting Bounds to the same rectangle keeps the bitmap and the
            // client area aligned.
            Rectangle all = SystemInformation.VirtualScreen;
            // Math.Max keeps the bitmap at least 1×1, since a zero-sized Bitmap cannot be created.
            _screen = new Bitmap(Math.Max(1, all.Width), Math.Max(1, all.Height));
            using (Graphics g = Graphics.FromImage(_screen)) g.CopyFromScreen(all.Location, Point.Empty, all.Size);
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            Bounds = all;
            TopMost = true;
            ShowInTaskbar = false;
            DoubleBuffered = true;
            Cursor = Cursors.Cross;
            KeyPreview = true;
            KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) { DialogResult = DialogResult.Cancel; Close(); } };
            MouseDown += (s, e) => { if (e.Button == MouseButtons.Left) { _dragging = true; _start = e.Location; _sel = Rectangle.Empty; } };
            MouseMove += (s, e) =>
            {
                if (!_dragging) return;
                // The rectangle is normalized, so dragging from (100, 80) back to (40, 20) gives
                // left 40, top 20, width 60, height 60.
                _sel = Rectangle.FromLTRB(Math.Min(_start.X, e.X), Math.Min(_start.Y, e.Y), Math.Max(_start.X, e.X), Math.Max(_start.Y, e.Y));
                Invalidate();
            };
            MouseUp += (s, e) =>
            {
                if (!_dragging) return;
                _dragging = false;
                if (_sel.Width < 4 || _sel.Height < 4) { DialogResult = DialogResult.Cancel; Close(); return; }
                // The selection is intersected with the bitmap bounds before cloning, so the
                // region handed to Clone lies inside the image.
                Shot = _screen.Clone(Rectangle.Intersect(_sel, new Rectangle(Point.Empty, _screen.Size)), _screen.PixelFormat);
                DialogResult = DialogResult.OK;
                Close();
            };
            // The full-desktop still is released when the form closes. Shot is a separate clone
            // and is unaffected.
            FormClosed += (s, e) => _screen.Dispose();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.DrawImageUnscaled(_screen, 0, 0);
            using (SolidBrush dim = new SolidBrush(Color.FromArgb(110, 0, 0, 0)))
            using (Region outside = new Region(ClientRectangle))
            {
                // Before any drag, _sel is empty, so excluding it leaves the whole window dimmed.
                outside.Exclude(_sel);
                e.Graphics.FillRegion(dim, outside);
            }
            if (_sel.Width > 0)
                using (Pen p = new Pen(ValTheme.ACCENT, 2f)) e.Graphics.DrawRectangle(p, _sel);
            using (SolidBrush tb = new SolidBrush(Color.White))
                e.Graphics.DrawString(Lang.T("拖动选择截取区域，Esc 取消", "Drag to select an area, Esc to cancel", "拖曳選擇擷取區域，Esc 取消", "ドラッグで範囲選択、Esc で取消", "드래그해 영역 선택, Esc 취소", "Glissez pour choisir une zone, Échap pour annuler", "Bereich ziehen, Esc bricht ab", "Arrastra para elegir un área, Esc cancela", "Выделите область, Esc — отмена"), ValTheme.F10B, tb, 16, 16);
        }
    }
}

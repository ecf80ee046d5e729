using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace ResSync
{
    public partial class MainForm : Form
    {
        // ── AttachWindowDrag: wires drag + double-click on panels ──
        // When the user clicks an empty area of a toolbar/titlebar panel, initiate window drag.
        private void AttachWindowDrag(Panel p)
        {
            p.MouseDown += (s, e) => {
                // Only clicks on bare panel area start a drag; clicks on child controls such as
                // the window buttons are left to those controls.
                if (e.Button == MouseButtons.Left && p.GetChildAtPoint(e.Location) == null)
                {
                    // Kept from a double-click's first press, which is the one that restores.
                    if (e.Clicks == 1) _winRestoredOnPress = WindowState == FormWindowState.Maximized;
                    if (WindowState == FormWindowState.Maximized)
                    {
                        // Compute where the cursor would be proportionally in the restored window
                        Point screenPt = p.PointToScreen(e.Location);
                        // Capture the screen point before restoring, because restoring changes the
                        // form size and the panel's mapping from client to screen.
                        WindowState = FormWindowState.Normal;
                        if (btnMaximize != null) btnMaximize.Text = "□";
                        // Position the restored window so the cursor is near its top centre
                        this.Location = new Point(screenPt.X - this.Width / 2, Math.Max(0, screenPt.Y - 12));
                        // The offset is stored in client coordinates, so MouseMove must subtract
                        // it from the screen cursor to keep the cursor at the same spot on the
                        // window; it matches the Location set just above.
                        _winDragStart = new Point(this.Width / 2, 12);
                    }
                    else
                    {
                        _winDragStart = e.Location;
                    }
                    _winDrag = true;
                }
            };
            p.MouseMove += (s, e) => {
                if (_winDrag && e.Button == MouseButtons.Left)
                {
                    // The sender is converted rather than p, though both refer to the same panel
                    // since each handler is attached to it alone.
                    Point cur = ((Control) s).PointToScreen(e.Location);
                    this.Location = new Point(cur.X - _winDragStart.X, cur.Y - _winDragStart.Y);
                }
            };
            // Any mouse button release ends the drag, so a drag flag left over from an earlier
            // press cannot move the window later.
            p.MouseUp   += (s, e) => { _winDrag = false; };
            p.MouseDoubleClick += (s, e) => {
                // A maximized window was already restored by the first press of this
                // double-click, so it is not maximized again.
                if (p.GetChildAtPoint(e.Location) == null && !_winRestoredOnPress)
                    ToggleMaximize();
            };
        }

        // ── MakeWindowBtn ─────────────────────────────────────────
        // Creates a flat window-chrome button (minimize/maximize/close).
        private ValButton MakeWindowBtn(string text)
        {
            return new ValButton
            {
                Text       = text,
                Width      = 46,
                Height     = 36,
                CutSize    = 0,
                NormalBg   = Color.Transparent,
                HoverBg    = Color.FromArgb(42, 255, 255, 255),
                PressBg    = ValTheme.ACCENT_PRESS,
                NormalText = ValTheme.ON_ACCENT,
                HoverText  = ValTheme.ON_ACCENT,
                BorderColor= Color.Transparent,
                Font       = ValTheme.F11B,
                TabStop    = false,
            };
        }

        // ── ReSkinVisuals ─────────────────────────────────────────
        // Full rebuild after a system switch. Fades the form to near-transparent first,
        // rebuilds the controls invisibly, then fades back in — single visual pass from
        // the user's perspective.
        public void ReSkinVisuals()
        {
            try
            {
                // An opacity below 0.999 means a fade is already in progress; starting another
                // would fight it, so the rebuild runs at once without animation.
                if (!IsHandleCreated || !Visible || this.Opacity < 0.999 || _reskinning)
                {
                    // Not visible yet or already reskinning — just rebuild synchronously.
                    RebuildVisualsCore();
                    return;
                }
                _reskinning = true;
                // Any previous fade timer is stopped first so two timers never change Opacity at
                // the same time.
                try { if (_skinFadeTimer != null) { _skinFadeTimer.Stop(); _skinFadeTimer.Dispose(); _skinFadeTimer = null; } } catch { }
                _skinFadeTimer = UIAnim.FadeTo(this, 0.12, 110, true, () =>
                {
                    try
                    {
                        // The rebuild runs while the form is almost transparent (0.12), so the
                        // teardown and re-creation of controls cannot be seen.
                        RebuildVisualsCore();
                        try { if (_skinFadeTimer != null) { _skinFadeTimer.Stop(); _skinFadeTimer.Dispose(); } } catch { }
                        _skinFadeTimer = UIAnim.FadeIn(this, 0.12, 210);
                    }
                    catch { }
                    finally { _reskinning = false; }
                });
            }
            catch (Exception)
            {
                _reskinning = false;
                // Even if the fade setup throws, the controls are still rebuilt so the new theme
                // is applied.
                try { RebuildVisualsCore(); } catch { }
            }
        }

        // ── RebuildVisualsCore ────────────────────────────────────
        private void RebuildVisualsCore()
        {
            try
            {
                this.SuspendLayout();

                // Remove all existing controls cleanly before rebuilding the UI.
                var existing = new List<Control>();
                // The controls are copied to a list first because disposing a control removes it
                // from Controls, which would change the collection while it is being looped over.
                foreach (Control c in this.Controls) existing.Add(c);
                this.Controls.Clear();
                foreach (Control c in existing) { try { c.Dispose(); } catch { } }

                this.BackColor = ValTheme.BG;

                // Rebuild all panels and widgets.
                BuildUI();
                PositionToolbarButtons();

                // Layout resumes before the label and status refresh, so they run against controls
                // that are already sized.
                this.ResumeLayout(true);

                // Re-apply dynamic visual state that lives outside controls.
                try { UpdateRegionLabel(); } catch { }
                try { RefreshPlayerName(); }  catch { }
                try { RefreshStatus(); }      catch { }

                this.Invalidate(true);
            }
            catch (Exception) { }
        }

        // ── LayoutSidebar ─────────────────────────────────────────
        // Resizes the left sidebar to fill the content area below the toolbar.
        private void LayoutSidebar()
        {
            // The sidebar sits between the 60-pixel toolbar and the status strip; for example, a
            // 700-pixel client height with STATUS_H 24 gives a height of 616.
            if (sidebar != null)
                sidebar.Bounds = new Rectangle(0, 60, 184, ClientSize.Height - 60 - STATUS_H);
        }

        // ── LayoutChrome ──────────────────────────────────────────
        // Positions the toolbar, status strip, and window chrome buttons.
        private void LayoutChrome()
        {
            int w = ClientSize.Width;
            int h = ClientSize.Height;

            if (toolbar != null)
                toolbar.Bounds = new Rectangle(0, 0, w, 60);

            if (lblStatus != null)
                lblStatus.Bounds = new Rectangle(0, h - STATUS_H, w, STATUS_H);

            if (btnClose != null && btnMaximize != null && btnMinimize != null)
            {
                // The buttons line up from the right edge inward in the order close, maximize,
                // minimize, each 14 pixels below the top; with three 46-pixel buttons and a width
                // of 1000 they sit at x 954, 908 and 862.
                int top = 14;
                int rx = w;
                rx -= btnClose.Width;
                btnClose.Location = new Point(rx, top);
                rx -= btnMaximize.Width;
                btnMaximize.Location = new Point(rx, top);
                rx -= btnMinimize.Width;
                btnMinimize.Location = new Point(rx, top);
            }

            try { LayoutSidebar(); } catch { }
        }

        // ── PositionToolbarButtons ────────────────────────────────
        // Positions the toolbar, status strip and window chrome buttons, then lays out
        // the sidebar and content area.
        private void PositionToolbarButtons()
        {
            int w = ClientSize.Width;
            int h = ClientSize.Height;

            if (toolbar != null)
                toolbar.Bounds = new Rectangle(0, 0, w, 60);

            if (lblStatus != null)
                lblStatus.Bounds = new Rectangle(0, h - STATUS_H, w, STATUS_H);

            if (btnClose != null && btnMaximize != null && btnMinimize != null && toolbar != null)
            {
                int top = 14;
                // The x positions are measured from the toolbar width, which is set to the client
                // width just above.
                int rx = toolbar.Width;
                rx -= btnClose.Width;
                btnClose.Location = new Point(rx, top);
                rx -= btnMaximize.Width;
                btnMaximize.Location = new Point(rx, top);
                rx -= btnMinimize.Width;
                btnMinimize.Location = new Point(rx, top);
            }

            LayoutSidebar();
            LayoutContent();
        }
    }
}

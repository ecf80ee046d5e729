/*
 * Builds a borderless, rounded, fixed-size dialog that shows a title, an accent badge and a
 * scrollable body made from the caller's text sections. The constructor lays out four stacked
 * regions with a running vertical offset: a draggable title bar, a header card, the content panel
 * and a bottom Close button. Each section string is split into lines, and its first line can mark
 * a header with "##". Lines holding a web address become clickable links. Escape, the title-bar ✕
 * and the Close button all close the form.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace ResSync
{
    public class InfoForm : Form
    {
        public InfoForm( string title, string iconText, string[] sections )
        {
            Text = title;
            // If the icon cannot be extracted, the exception is swallowed and the form keeps its
            // default icon.
            try { Icon = Icon.ExtractAssociatedIcon( Application.ExecutablePath ); } catch { }
            Size = new Size( 460, 540 );
            BackColor = ValTheme.BG;
            ForeColor = ValTheme.TEXT;
            Font = ValTheme.F9;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.None;
            DoubleBuffered = true;
            KeyPreview = true;
            KeyDown += ( s, e ) => { if ( e.KeyCode == Keys.Escape ) Close(); };

            // The clip region is computed once from the construction-time size, which only works
            // because the size is fixed and the form has no border.
            using ( GraphicsPath gp = DrawHelper.RoundRect( new Rectangle( 0, 0, Width, Height ), 12 ) )
                Region = new Region( gp );

            Panel infoTitleBar = new Panel { Dock = DockStyle.Top, Height = 44, BackColor = ValTheme.BG };
            infoTitleBar.Paint += ( s, e ) =>
            {
                using ( Pen bp = new Pen( ValTheme.BORDER ) )
                    e.Graphics.DrawLine( bp, 0, infoTitleBar.Height - 1, infoTitleBar.Width, infoTitleBar.Height - 1 );
                using ( SolidBrush tb = new SolidBrush( ValTheme.TEXT ) )
                    e.Graphics.DrawString( title, ValTheme.F12B, tb, 16, 12 );
            };
            // X of 414 plus width 46 equals the 460-pixel form width, so the button sits flush
            // with the right edge.
            Button btnCloseInfo = new Button
            {
                Text = "✕", Size = new Size( 46, 44 ), Location = new Point( 414, 0 ),
                BackColor = Color.Transparent, ForeColor = ValTheme.TEXT_DIM,
                FlatStyle = FlatStyle.Flat, Font = ValTheme.F10B,
                Cursor = System.Windows.Forms.Cursors.Default
            };
            btnCloseInfo.FlatAppearance.BorderSize = 0;
            btnCloseInfo.FlatAppearance.MouseOverBackColor = ValTheme.ACCENT_HOVER;
            btnCloseInfo.MouseEnter += ( s, e ) => btnCloseInfo.ForeColor = ValTheme.ON_ACCENT;
            btnCloseInfo.MouseLeave += ( s, e ) => btnCloseInfo.ForeColor = ValTheme.TEXT_DIM;
            btnCloseInfo.Click += ( s, e ) => Close();
            infoTitleBar.Controls.Add( btnCloseInfo );

            // Drag state is captured by the three mouse handlers below. The offset of the press
            // point is kept so the window moves without jumping.
            bool infoDrag = false; Point infoDragPt = Point.Empty;
            // A drag starts only on empty title-bar space, so pressing the ✕ button does not begin
            // a move.
            infoTitleBar.MouseDown += ( s, e ) => { if ( e.Button == MouseButtons.Left && infoTitleBar.GetChildAtPoint( e.Location ) == null ) { infoDrag = true; infoDragPt = e.Location; } };
            // The title bar is docked at the form's client origin and the form has no border, so
            // screen point minus press offset gives the new form location.
            infoTitleBar.MouseMove += ( s, e ) => { if ( infoDrag && e.Button == MouseButtons.Left ) { Point sc = this.PointToScreen( e.Location ); this.Location = new Point( sc.X - infoDragPt.X, sc.Y - infoDragPt.Y ); } };
            infoTitleBar.MouseUp += ( s, e ) => infoDrag = false;
            Controls.Add( infoTitleBar );

            // Layout offset: the icon card occupies 56 to 126, cy += 80 puts the content at 136,
            // and cy += 340 puts the Close button at 476, ending at 512 within the 540-pixel
            // height.
            int cy = 56;

            Panel iconPanel = new Panel
            {
                Size = new Size( 420, 70 ),
                Location = new Point( 20, cy ),
                BackColor = ValTheme.CARD
            };
            iconPanel.Paint += ( s, e ) =>
            {
                // Traces a 50×50 badge at (15,10) with 10-pixel chamfers on the top-left and
                // bottom-right corners: (25,10) to (65,10) to (65,50) to (55,60) to (15,60) to
                // (15,20), then closed.
                using ( GraphicsPath lp = new GraphicsPath() )
                {
                    int cut = 10;
                    Rectangle d = new Rectangle( 15, 10, 50, 50 );
                    lp.AddLine( d.X + cut, d.Y, d.Right, d.Y );
                    lp.AddLine( d.Right, d.Y, d.Right, d.Bottom - cut );
                    lp.AddLine( d.Right, d.Bottom - cut, d.Right - cut, d.Bottom );
                    lp.AddLine( d.Right - cut, d.Bottom, d.X, d.Bottom );
                    lp.AddLine( d.X, d.Bottom, d.X, d.Y + cut );
                    lp.AddLine( d.X, d.Y + cut, d.X + cut, d.Y );
                    lp.CloseFigure();
                    using ( SolidBrush lb = new SolidBrush( ValTheme.ACCENT ) )
                        e.Graphics.FillPath( lb, lp );
                }
                Font f = ValTheme.FArial24B;
                // With no badge text, the application glyph is drawn inset 3 pixels inside the
                // badge square. Otherwise the text is centred in that same square.
                if ( string.IsNullOrEmpty( iconText ) )
                {
                    e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                    AppIcon.DrawGlyph( e.Graphics, new RectangleF( 18, 13, 44, 44 ), ValTheme.ON_ACCENT );
                }
                else
                {
                    using ( SolidBrush cb = new SolidBrush( ValTheme.ON_ACCENT ) )
                        e.Graphics.DrawString( iconText, f, cb, new RectangleF( 15, 10, 50, 50 ), ValTheme.SF_CENTER );
                }
                f = ValTheme.F14B;
                using ( SolidBrush tb = new SolidBrush( ValTheme.TEXT ) )
                    e.Graphics.DrawString( title, f, tb, 80, 18 );
                f = ValTheme.F85;
                using ( SolidBrush sb = new SolidBrush( ValTheme.TEXT_DIM ) )
                    e.Graphics.DrawString( Lang.T( "ResSync V1.1", "ResSync V1.1", "ResSync V1.1", "ResSync V1.1", "ResSync V1.1", "ResSync V1.1", "ResSync V1.1", "ResSync V1.1", "ResSync V1.1" ), f, sb, 80, 44 );
                // The 2-pixel accent line is drawn along the card's top edge.
                using ( Pen ap = new Pen( ValTheme.ACCENT, 2f ) )
                    e.Graphics.DrawLine( ap, 0, 0, iconPanel.Width, 0 );
            };
            Controls.Add( iconPanel );

            cy += 80;

            BufferedPanel contentPanel = new BufferedPanel
            {
                Size = new Size( 420, 330 ),
                Location = new Point( 20, cy ),
                BackColor = ValTheme.BG,
                AutoScroll = true
            };
            int y = 10;
            // Measures a created control so the next line can be stacked directly beneath it.
            Func<Control, int> getH = c => c is Label ? ( (Label)c ).PreferredHeight : ( c is LinkLabel ? ( (LinkLabel)c ).PreferredHeight : c.Height );
            // Creates one body line at (x, yy), wrapped to maxW. Trimming removes stray "\r" left
            // by splitting on "\n" alone.
            Func<string, Font, Color, int, int, int, Control> mk = ( text, font, fg, x, yy, maxW ) =>
            {
                string t = text.Trim();
                if ( t.Contains( "github.com" ) || t.Contains( "http://" ) || t.Contains( "https://" ) )
                {
                    int urlStart = t.IndexOf( "http://", StringComparison.OrdinalIgnoreCase );
                    if ( urlStart < 0 ) urlStart = t.IndexOf( "https://", StringComparison.OrdinalIgnoreCase );
                    if ( urlStart < 0 ) urlStart = t.IndexOf( "github.com", StringComparison.OrdinalIgnoreCase );
                    if ( urlStart < 0 ) urlStart = 0;
                    string url = t.Substring( urlStart );
                    if ( url.IndexOf( "://", StringComparison.Ordinal ) < 0 ) url = "https://" + url;
                    LinkLabel l = new LinkLabel
                    {
                        Text = t, Font = font, BackColor = Color.Transparent, AutoSize = true,
                        MaximumSize = new Size( maxW, 0 ), Location = new Point( x, yy ),
                        LinkColor = ValTheme.ACCENT, ActiveLinkColor = ValTheme.ACCENT_HOVER, VisitedLinkColor = ValTheme.ACCENT,
                        Cursor = Cursors.Default,
                        LinkArea = new LinkArea( urlStart, t.Length - urlStart )
                    };
                    // Errors from opening the link are ignored so a failed launch cannot crash the
                    // dialog.
                    l.LinkClicked += ( sender, ev ) => { try { ShellOpen.Url( url ); } catch { } };
                    return l;
                }
                return new Label
                {
                    Text = t, Font = font, ForeColor = fg, BackColor = Color.Transparent, AutoSize = true,
                    MaximumSize = new Size( maxW, 0 ), Location = new Point( x, yy )
                };
            };
            foreach ( string sec in sections )
            {
                // Split always yields at least one element, so lines[0] exists even for an empty
                // section.
                string[] lines = sec.Split( '\n' );
                // Example: "## Usage\nRun it\n\nDone" gives an accent header "Usage". Then "Run
                // it" goes at x=15, the blank line adds 6 pixels, and "Done" goes below it.
                if ( lines[0].StartsWith( "##" ) )
                {
                    string header = lines[0].Substring( 2 ).Trim();
                    Label h = new Label
                    {
                        Text = header, Font = ValTheme.F10B, ForeColor = ValTheme.ACCENT,
                        BackColor = Color.Transparent, AutoSize = true, Location = new Point( 10, y )
                    };
                    contentPanel.Controls.Add( h );
                    // The header advances by a fixed 24 pixels rather than being measured, since
                    // it does not wrap.
                    y += 24;
                    for ( int i = 1; i < lines.Length; i++ )
                    {
                        // Whitespace-only lines, including a lone "\r", add a 6-pixel gap instead
                        // of creating a control.
                        if ( string.IsNullOrWhiteSpace( lines[i] ) ) { y += 6; continue; }
                        Control l = mk( lines[i], ValTheme.F85, ValTheme.TEXT, 15, y, 380 );
                        contentPanel.Controls.Add( l );
                        y += getH( l ) + 4;
                    }
                    // Header sections end with a 10-pixel gap and plain sections with 8,
                    // separating consecutive sections.
                    y += 10;
                }
                else
                {
                    // Without a "##" marker every line, including the first, is body text at x=10,
                    // slightly left of headed sections' x=15.
                    foreach ( string line in lines )
                    {
                        if ( string.IsNullOrWhiteSpace( line ) ) { y += 6; continue; }
                        Control l = mk( line, ValTheme.F85, ValTheme.TEXT, 10, y, 380 );
                        contentPanel.Controls.Add( l );
                        y += getH( l ) + 4;
                    }
                    y += 8;
                }
            }
            Controls.Add( contentPanel );

            cy += 340;

            // X of 320 plus width 120 ends at 440, matching the 20-pixel right margin of the
            // 420-wide panels.
            Button closeBtn = new Button
            {
                Text = Lang.T( "关闭", "Close", "關閉", "閉じ", "닫기", "Fermer", "Schließen", "Cerrar", "Закрыть" ),
                Size = new Size( 120, 36 ), Location = new Point( 320, cy ),
                BackColor = ValTheme.ACCENT, ForeColor = ValTheme.ON_ACCENT,
                FlatStyle = FlatStyle.Flat, Font = ValTheme.F9B,
                Cursor = System.Windows.Forms.Cursors.Default
            };
            closeBtn.FlatAppearance.BorderSize = 0;
            closeBtn.Click += ( s, e ) => Close();
            Controls.Add( closeBtn );

            // Font cleanup runs as the form closes, after all controls created above exist.
            FormClosing += ( s, e ) => { DrawHelper.DisposeControlFonts( this, null ); };
            Shown += ( s, e ) => UIAnim.PopIn( this );
            UIAnim.SmoothClose( this );
            // The form starts fully transparent, and the Shown handler's pop-in runs once it is
            // displayed. A failure to set opacity is ignored.
            try { Opacity = 0; } catch { }
        }
    }
}

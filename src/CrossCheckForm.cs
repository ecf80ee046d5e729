/*
 * Decodes a pasted crosshair code and shows the result as a per-key text breakdown, a colour and
 * outline status line, a colour swatch and a scaled drawing. Every edit of the input box runs
 * Parse. Parse removes line breaks, checks and decodes the text through ValCrosshair, and stores
 * the result in `decoded`. The swatch and preview paint handlers read `decoded` only after Parse
 * invalidates them. CrosshairView is a stateless drawer: Draw and DrawAt both pass through Paint,
 * DrawArms and Blob, DrawFallback draws a fixed cross, and ColorFrom turns hex text into a colour.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace ResSync
{
    /// <summary>
    /// 准星代码校验。
    ///
    /// 直接读「代码本身」，按键位还原每个键的含义并预览，让用户不必信任任何站点的翻译。
    /// 所有解析走 ValCrosshair 的本地实现。
    /// </summary>
    public class CrossCheckForm : Form
    {
        /// <summary>
        /// Input box; its TextChanged handler reruns Parse, so the paste and clear buttons only set
        /// its Text.
        /// </summary>
        TextBox txtCode;
        Panel preview;
        TextBox txtDump;
        Label lblStatus;
        Panel swatch;
        /// <summary>
        /// Shared by the preview panel's width and the right column's x position (22 + 320 + 12 =
        /// 354), so changing it moves both.
        /// </summary>
        const int PREVIEW_W = 320;
        /// <summary>
        /// Last successfully decoded crosshair, or null after empty or undecodable input; the
        /// swatch and preview paint handlers draw from it.
        /// </summary>
        ProSettings.Cross decoded = null;

        public CrossCheckForm()
        {
            // The window has no system frame, so closing and dragging are provided by the custom
            // top bar below.
            FormBorderStyle = FormBorderStyle.None; StartPosition = FormStartPosition.CenterParent;
            Size = new Size(720, 534); BackColor = ValTheme.BG; DoubleBuffered = true; KeyPreview = true;
            BetaUI.ApplyIcon(this);
            // The rounded clip region is computed once from the current size, so Size must already
            // be set on the line above.
            using (var pth = DrawHelper.RoundRect(new Rectangle(0, 0, Width - 1, Height - 1), 14))
                Region = new Region(pth);

            var top = new Panel { Dock = DockStyle.Top, Height = 50, BackColor = ValTheme.TOOLBAR };
            Controls.Add(top);
            top.Controls.Add(BetaUI.Lbl(Lang.T("准星代码校验", "Crosshair code check", "準星代碼校驗", "クロスヘアコード検証", "조준선 코드 검증", "Vérifier un code", "Crosshair-Code prüfen", "Verificar código", "Проверка кода"), 18, 0, 400, 50, ValTheme.TEXT, ValTheme.F12B));
            var xClose = BetaUI.FlatBtn("✕", 36, 32, ValTheme.BTN_BG, ValTheme.TEXT);
            // 720 - 44 = 676, so the 36 px button ends 8 px from the right edge.
            xClose.Location = new Point(Width - 44, 9);
            xClose.Click += delegate { Close(); };
            top.Controls.Add(xClose);
            // Dragging the top bar moves the borderless form.
            BetaUI.MakeDraggable(this, top);
            Controls.Add(BetaUI.Lbl(Lang.T("粘一段准星代码（游戏里导出 / 任何网站抄的都行），按游戏格式还原出每个键的含义", "Paste any crosshair code — decoded key by key", "貼一段準星代碼（遊戲匯出或任何網站抄的），依遊戲格式還原每個鍵", "コードを貼り付けてキーごとに解析", "코드를 붙여 키별로 해석", "Collez un code, décodé clé par clé", "Code einfügen, Schlüssel für Schlüssel", "Pega un código, decodificado clave a clave", "Вставьте код — разбор по ключам"), 22, 62, 676, 20, ValTheme.TEXT_DIM, ValTheme.F9));

            // 输入
            txtCode = new TextBox { Location = new Point(22, 86), Size = new Size(500, 52), Multiline = true, BackColor = ValTheme.BG_DARK, ForeColor = ValTheme.TEXT, BorderStyle = BorderStyle.FixedSingle, Font = new Font("Consolas", 9F), ScrollBars = ScrollBars.Vertical };
            // Fires on typing, pasting and clearing alike, so the preview always matches the box
            // contents.
            txtCode.TextChanged += delegate { Parse(); };
            Controls.Add(txtCode);
            var btnPaste = BetaUI.FlatBtn(Lang.T("📋 从剪贴板粘贴", "📋 Paste", "📋 從剪貼簿貼上", "📋 貼り付け", "📋 붙여넣기", "📋 Coller", "📋 Einfügen", "📋 Pegar", "📋 Вставить"), 166, 26, ValTheme.BTN_BG, ValTheme.TEXT);
            btnPaste.Location = new Point(532, 86);
            btnPaste.Click += delegate
            {
                // Trimmed before assignment; clipboard access errors are swallowed and leave the
                // box unchanged.
                try { if (Clipboard.ContainsText()) txtCode.Text = Clipboard.GetText().Trim(); } catch { }
            };
            Controls.Add(btnPaste);
            var btnClear = BetaUI.FlatBtn(Lang.T("清空", "Clear", "清空", "クリア", "지우기", "Effacer", "Leeren", "Limpiar", "Очистить"), 166, 26, ValTheme.BTN_BG, ValTheme.TEXT);
            btnClear.Location = new Point(532, 116);
            // Goes through TextChanged into Parse's empty-input branch, which resets `decoded`,
            // the dump and the status.
            btnClear.Click += delegate { txtCode.Text = ""; };
            Controls.Add(btnClear);

            Controls.Add(BetaUI.Lbl(Lang.T("还原预览", "Preview", "還原預覽", "プレビュー", "미리보기", "Aperçu", "Vorschau", "Vista previa", "Предпросмотр"), 22, 146, 200, 18, ValTheme.TEXT_DIM, ValTheme.F85));
            // Same x as txtDump so the heading sits over the breakdown column.
            Controls.Add(BetaUI.Lbl(Lang.T("按代码键位解析", "Decoded keys", "依代碼鍵位解析", "キーごとの解析", "키별 해석", "Clés décodées", "Dekodierte Keys", "Claves decodificadas", "Разбор ключей"), 22 + PREVIEW_W + 12, 146, 200, 18, ValTheme.TEXT_DIM, ValTheme.F85));

            preview = new Panel { Location = new Point(22, 166), Size = new Size(PREVIEW_W, 232), BackColor = ValTheme.BG_DARK };
            preview.Paint += Preview_Paint;
            Controls.Add(preview);

            // 左下：颜色色块 + 状态（紧凑一行）
            swatch = new Panel { Location = new Point(22, 404), Size = new Size(16, 16), BackColor = ValTheme.BG_DARK };
            // Shows the decoded colour, or the border colour when nothing is decoded.
            swatch.Paint += delegate(object s, PaintEventArgs e)
            {
                try
                {
                    Color col = decoded != null ? CrosshairView.ColorFrom(decoded.Color) : ValTheme.BORDER;
                    // Drawn at 15x15 inside the 16x16 panel so the 1 px border stroke is not
                    // clipped.
                    using (var pth = DrawHelper.RoundRect(new Rectangle(0, 0, 15, 15), 4))
                    {
                        using (SolidBrush b = new SolidBrush(col)) e.Graphics.FillPath(b, pth);
                        using (Pen line = new Pen(ValTheme.BORDER, 1F)) e.Graphics.DrawPath(line, pth);
                    }
                }
                catch { }
            };
            Controls.Add(swatch);
            lblStatus = BetaUI.Lbl("", 46, 404, 304, 18, ValTheme.TEXT_DIM, ValTheme.F85);
            Controls.Add(lblStatus);

            // 按键位解析（完整，可选中）
            int colL = 22 + PREVIEW_W + 12;
            // Read-only and unwrapped so each explained key stays on its own line and can be
            // selected and copied.
            txtDump = new TextBox { Location = new Point(colL, 166), Size = new Size(344, 232), Multiline = true, ReadOnly = true, BackColor = ValTheme.BG_DARK, ForeColor = ValTheme.TEXT, BorderStyle = BorderStyle.FixedSingle, Font = new Font("Consolas", 8.5F), ScrollBars = ScrollBars.Vertical, WordWrap = false };
            Controls.Add(txtDump);

            // 复制规范化文本
            var btnCopy = BetaUI.FlatBtn(Lang.T("复制规范化后的代码", "Copy normalised code", "複製正規化後的代碼", "正規化したコードをコピー", "정규화된 코드 복사", "Copier le code normalisé", "Normalisierten Code kopieren", "Copiar código normalizado", "Копировать код"), 214, 34, ValTheme.ACCENT, ValTheme.ON_ACCENT);
            btnCopy.Location = new Point(22, 430);
            btnCopy.Click += delegate { CopyCode(); };
            Controls.Add(btnCopy);
            var btnTrk = BetaUI.FlatBtn(Lang.T("去 Tracker.gg 核对（Riot 官方合作伙伴）", "Check on Tracker.gg (official Riot partner)", "去 Tracker.gg 核對（Riot 官方合作夥伴）", "Tracker.gg で照合（Riot 公式提携）", "Tracker.gg에서 대조 (Riot 공식 파트너)", "Vérifier sur Tracker.gg (partenaire officiel Riot)", "Auf Tracker.gg prüfen (offizieller Riot-Partner)", "Comprobar en Tracker.gg (socio oficial de Riot)", "Проверить на Tracker.gg (партнёр Riot)"), 460, 34, ValTheme.BTN_BG, ValTheme.ACCENT);
            btnTrk.Location = new Point(242, 430);
            // Opens the external crosshair page in the browser; any failure is ignored.
            btnTrk.Click += delegate { try { ShellOpen.Url("https://tracker.gg/valorant/crosshairs"); } catch { } };
            Controls.Add(btnTrk);

            Controls.Add(BetaUI.Lbl(Lang.T("权威顺序：代码本身 > Tracker.gg（Riot 官方合作伙伴，直接读账号数据）> thespike / prosettings 等社区站转载。\n社区站的「翻译后字段」会出错，所以本工具一律以代码为准；站点没给代码时（如 CS2 只有哈希）无法还原。", "Authority: the code itself > Tracker.gg (official Riot partner, reads account data) > community sites.\nCommunity \"decoded fields\" can be wrong, so this tool always trusts the code. If a site has no code (e.g. CS2 hash), nothing can be restored.", "權威順序：代碼本身 > Tracker.gg（Riot 官方合作夥伴，直接讀帳號資料）> thespike / prosettings 等社群站轉載。\n社群站的「翻譯後欄位」會出錯，所以本工具一律以代碼為準；站點沒給代碼時（如 CS2 只有雜湊）無法還原。", "権威順序：コード > Tracker.gg（Riot 公式）> コミュニティサイト。\nコミュニティの「翻訳フィールド」は誤ることがあるため、本ツールは常にコードを優先します。", "권위 순서: 코드 > Tracker.gg(Riot 공식) > 커뮤니티 사이트.\n커뮤니티의 '번역 필드'는 틀릴 수 있어 항상 코드를 우선합니다.", "Autorité : le code > Tracker.gg (partenaire Riot) > sites communautaires.\nLes champs \"traduits\" peuvent être faux ; cet outil se fie toujours au code.", "Autorität: der Code > Tracker.gg (Riot-Partner) > Community-Seiten.\n\"Übersetzte Felder\" können falsch sein; dieses Tool vertraut immer dem Code.", "Autoridad: el código > Tracker.gg (socio de Riot) > sitios de la comunidad.\nLos campos \"traducidos\" pueden ser erróneos; esta herramienta siempre confía en el código.", "Приоритет: сам код > Tracker.gg (партнёр Riot) > сайты сообщества.\n«Переведённые поля» могут ошибаться — инструмент всегда доверяет коду."), 22, 472, 676, 44, ValTheme.TEXT_DIM, ValTheme.F85));

            // 键盘辅助
            KeyDown += delegate(object s, KeyEventArgs e) { if (e.KeyCode == Keys.Escape) Close(); };

            Controls.Add(BetaUI.Lbl(Lang.T("注意：代码里不含名称 —— 游戏导入后要点「编辑名称」自己命名（这是游戏的设计）。", "Note: the code carries no name — after importing, use \"Edit Profile Name\" in game.", "注意：代碼裡不含名稱 —— 遊戲匯入後要點「編輯名稱」自行命名（這是遊戲的設計）。", "注意：コードに名前は含まれません。インポート後に「名前を編集」してください。", "주의: 코드에는 이름이 없습니다. 가져온 뒤 '이름 편집'으로 지정하세요.", "Note : le code ne contient pas de nom ; renommez-le après import.", "Hinweis: Der Code enthält keinen Namen; nach dem Import umbenennen.", "Nota: el código no incluye nombre; renómbralo tras importar.", "Внимание: в коде нет имени — переименуйте после импорта."), 22, 514, 676, 16, ValTheme.TEXT_DIM, ValTheme.F8));
            BetaUI.FadeIn(this);
        }

        /// <summary>
        /// Turns the box text into `decoded`, the breakdown text and the status line, then repaints
        /// both panels. It has three outcomes: empty input, rejected or undecodable input, and
        /// success.
        /// </summary>
        void Parse()
        {
            try
            {
                // Line breaks are removed so a code pasted across lines becomes one string;
                // CopyCode applies the same normalisation.
                string code = (txtCode.Text ?? "").Trim().Replace("\r", "").Replace("\n", "");
                if (code.Length == 0) { decoded = null; txtDump.Text = ""; lblStatus.Text = Lang.T("等待粘贴代码…", "waiting for a code…", "等待貼上代碼…", "コードを待機中…", "코드 대기 중…", "en attente…", "warte…", "esperando…", "ожидание…"); swatch.Invalidate(); preview.Invalidate(); return; }
                ProSettings.Cross c = new ProSettings.Cross();
                // The shape check runs first and short-circuits, so Decode only sees text that
                // already looks like a code; Decode fills `c` and reports success.
                bool ok = ValCrosshair.LooksLikeCode(code) && ValCrosshair.Decode(code, c);
                if (!ok)
                {
                    decoded = null;
                    // Repeating the shape check picks the message: text shaped like a code that
                    // failed to decode gets the "truncated" hint, anything else gets the format
                    // example.
                    txtDump.Text = ValCrosshair.LooksLikeCode(code) ? Lang.T("认出了是无畏契约代码，但没解析出任何键（代码可能被截断）", "looks like a VALORANT code but no keys parsed (truncated?)", "認出是无畏契約代碼，但沒解析出任何鍵（可能被截斷）", "コードが途中で切れている可能性", "코드가 잘렸을 수 있음", "code peut-être tronqué", "Code evtl. abgeschnitten", "código quizá truncado", "код, возможно, обрезан") : Lang.T("这不是无畏契约准星代码（应形如 0;s;1;P;c;5;…）", "not a VALORANT crosshair code (should look like 0;s;1;P;c;5;…)", "這不是无畏契約準星代碼（應形如 0;s;1;P;c;5;…）", "VALORANTのコードではありません", "VALORANT 코드가 아닙니다", "ce n'est pas un code VALORANT", "kein VALORANT-Code", "no es un código de VALORANT", "не код VALORANT");
                    // Both panels are invalidated so a previously shown crosshair and colour
                    // disappear.
                    lblStatus.Text = ""; swatch.Invalidate(); preview.Invalidate(); return;
                }
                decoded = c;
                // The breakdown is produced from the normalised code string, not from the decoded
                // object.
                txtDump.Text = ValCrosshair.Explain(code);
                string col = c.Color;
                // For example "00ff00" becomes "00ff00 (0,255,0)"; an empty colour string is shown
                // as the default white label instead.
                if (col.Length > 0) col += " (" + CrosshairView.ColorFrom(col).R + "," + CrosshairView.ColorFrom(col).G + "," + CrosshairView.ColorFrom(col).B + ")";
                else col = Lang.T("默认（白）", "default (white)", "預設（白）", "既定（白）", "기본(흰색)", "défaut (blanc)", "Standard (weiß)", "por defecto (blanco)", "по умолчанию (белый)");
                // Outline opacity uses the "0.##" format, so 0.5 prints as "≤0.5" and 1 prints as
                // "≤1".
                lblStatus.Text = Lang.T("颜色 ", "colour ", "顏色 ", "色 ", "색상 ", "couleur ", "Farbe ", "color ", "цвет ") + col + "   ·   " + (c.Outlines ? Lang.T("描边 ", "outline ", "描邊 ", "アウトライン ", "테두리 ", "contour ", "Umriss ", "contorno ", "обводка ") + "≤" + c.OutlineOpacity.ToString("0.##") : Lang.T("无描边", "no outline", "無描邊", "アウトラインなし", "테두리 없음", "sans contour", "kein Umriss", "sin contorno", "без обводки"));
                swatch.Invalidate(); preview.Invalidate();
            }
            catch { }
        }

        /// <summary>
        /// Clears to the dark background, then either draws the decoded crosshair or a bordered box
        /// with a centred hint.
        /// </summary>
        void Preview_Paint(object s, PaintEventArgs e)
        {
            try
            {
                Graphics g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.Clear(ValTheme.BG_DARK);
                // For the 320x232 panel this gives a 317x229 area starting at (1,1), keeping the
                // border inside the panel.
                Rectangle area = new Rectangle(1, 1, preview.Width - 3, preview.Height - 3);
                // CanDraw rejects a decoded crosshair with no visible parts, so the hint appears
                // instead of a blank canvas.
                if (decoded != null && CrosshairView.CanDraw(decoded)) CrosshairView.Draw(g, area, decoded);
                else
                {
                    using (Pen p = new Pen(ValTheme.BORDER, 1F)) g.DrawRectangle(p, area);
                    using (SolidBrush b = new SolidBrush(ValTheme.TEXT_DIM))
                    {
                        string tip = Lang.T("粘贴代码后在这里还原", "paste a code to preview", "貼上代碼後在這裡還原", "コードを貼り付けて表示", "코드를 붙여 미리보기", "collez un code pour l'aperçu", "Code einfügen für Vorschau", "pega un código para la vista", "вставьте код для просмотра");
                        g.DrawString(tip, ValTheme.F85, b, new RectangleF(area.X, area.Y, area.Width, area.Height), ValTheme.SF_CENTER);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Copies the normalised box text itself, not a code rebuilt from `decoded`; it does
        /// nothing when the box is empty.
        /// </summary>
        void CopyCode()
        {
            try
            {
                string code = (txtCode.Text ?? "").Trim().Replace("\r", "").Replace("\n", "");
                if (code.Length == 0) return;
                Clipboard.SetText(code);
                // This message stays until the next edit, when Parse overwrites the status line.
                lblStatus.Text = Lang.T("✓ 已复制（进游戏：设置 → 准星 → 导入）", "✓ copied (in game: Settings → Crosshair → Import)", "✓ 已複製（進遊戲：設定 → 準星 → 匯入）", "✓ コピー済（設定 → クロスヘア → インポート）", "✓ 복사됨(설정 → 조준선 → 가져오기)", "✓ copié (Paramètres → Crosshair → Importer)", "✓ kopiert (Einstellungen → Crosshair → Import)", "✓ copiado (Ajustes → Mira → Importar)", "✓ скопировано (Настройки → Прицел → Импорт)");
            }
            catch { }
        }
    }

    /// <summary>准星绘制：0~1 不透明度换算成填充透明度。</summary>
    public static class CrosshairView
    {
        /// <summary>这份准星有可画的东西（避免预览区一片空白却没人知道为什么）。</summary>
        public static bool CanDraw(ProSettings.Cross c)
        {
            // True only when at least one of inner lines, outer lines or centre dot is switched
            // on.
            return c != null && (c.ShowInner || c.ShowOuter || c.CenterDot);
        }
        /// <summary>整套准星画在 area 中心，供所见即所得预览用。</summary>
        public static void Draw(Graphics g, Rectangle area, ProSettings.Cross c)
        {
            try
            {
                // The Graphics object belongs to the caller, so its smoothing mode is saved here
                // and restored on both return paths.
                SmoothingMode oldM = g.SmoothingMode;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                // 深色画布 + 微渐变 + 细边（与主界面卡片同质）
                using (GraphicsPath pth = DrawHelper.RoundRect(area, 10))
                {
                    // A 90° angle runs the gradient from the lighter top colour to the darker
                    // bottom colour.
                    using (LinearGradientBrush bg = new LinearGradientBrush(area, Color.FromArgb(22, 24, 30), Color.FromArgb(11, 12, 16), 90F)) g.FillPath(bg, pth);
                    using (Pen line = new Pen(Color.FromArgb(52, 255, 255, 255), 1F)) g.DrawPath(line, pth);
                }
                // 辅助十字线（极淡，仅看中心）
                using (Pen axis = new Pen(Color.FromArgb(14, 255, 255, 255), 1F))
                {
                    // Faint guide lines through the centre, stopping 10 px short of each edge.
                    g.DrawLine(axis, area.Left + 10, area.Top + area.Height / 2, area.Right - 10, area.Top + area.Height / 2);
                    g.DrawLine(axis, area.Left + area.Width / 2, area.Top + 10, area.Left + area.Width / 2, area.Bottom - 10);
                }
                // With no crosshair only the background and guides are drawn.
                if (c == null) { g.SmoothingMode = oldM; return; }
                float cx = area.Left + area.Width / 2F, cy = area.Top + area.Height / 2F;
                // maxRef is the farthest reach from the centre in crosshair units, at least 6. For
                // example, inner 2+4 and outer 10+2 give 12; the centre dot thickness also counts.
                double maxRef = 6;
                if (c.ShowInner) maxRef = Math.Max(maxRef, c.InnerOffset + c.InnerLength);
                if (c.ShowOuter) maxRef = Math.Max(maxRef, c.OuterOffset + c.OuterLength);
                maxRef = Math.Max(maxRef, c.CenterDotThickness);
                // Fits that reach into 42% of the shorter side. With a 229 px side, 96.18 / 12 ≈
                // 8.0 is capped to 7, while maxRef 40 gives about 2.4.
                double scale = Math.Min(area.Width, area.Height) * 0.42 / maxRef;
                // Two separate clamps keep scale within 0.6 to 7 px per unit, so tiny crosshairs
                // are not blown up and huge ones stay visible.
                if (scale > 7) scale = 7; if (scale < 0.6) scale = 0.6;
                Color col = ColorFrom(c.Color);
                // Outlines are drawn only when they are enabled and have a positive thickness.
                bool outline = c.Outlines && c.OutlineThickness > 0;
                // Outline width is half the scaled thickness with a 0.6 px floor; thickness 1 at
                // scale 7 gives 3.5 px.
                float outlineW = (float)Math.Max(0.6, c.OutlineThickness * scale * 0.5);
                Paint(g, cx, cy, c, (float)scale, col, outline, outlineW);
                g.SmoothingMode = oldM;
            }
            catch { }
        }

        /// <summary>在 (cx,cy) 处画整套准星 —— 供「弹窗内预览」复用（不清底、不画辅助线）。</summary>
        public static void DrawAt(Graphics g, float cx, float cy, ProSettings.Cross c, float scale)
        {
            // Like Draw but without background, guides or automatic fitting; the caller chooses
            // the centre and scale.
            try
            {
                if (c == null) return;
                SmoothingMode oldM = g.SmoothingMode;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                Color col = ColorFrom(c.Color);
                bool outline = c.Outlines && c.OutlineThickness > 0;
                float outlineW = (float)Math.Max(0.6, c.OutlineThickness * scale * 0.5);
                Paint(g, cx, cy, c, scale, col, outline, outlineW);
                g.SmoothingMode = oldM;
            }
            catch { }
        }

        /// <summary>无畏契约游戏默认十字准星（白十字 + 黑描边）：设置里可能尚未采集到该用户/准星时的兜底显示。</summary>
        public static void DrawFallback(Graphics g, float cx, float cy, float scale)
        {
            try
            {
                SmoothingMode oldM = g.SmoothingMode;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                // Each segment runs from 1.6×scale to 6×scale px from the centre; at scale 2 that
                // is 3.2 to 12 px with a 2 px line.
                float arm = 1.6f * scale, gap = 6f * scale, thick = 1F * scale;
                // 黑描边（略粗于白线一圈）
                using (Pen op = new Pen(Color.FromArgb(220, 8, 9, 12), thick + 1.5f))
                {
                    // Flat caps stop strokes exactly at the end points, so the thicker dark pen
                    // widens the lines only sideways.
                    op.StartCap = LineCap.Flat; op.EndCap = LineCap.Flat;
                    g.DrawLine(op, cx - gap, cy, cx - arm, cy);
                    g.DrawLine(op, cx + arm, cy, cx + gap, cy);
                    g.DrawLine(op, cx, cy - gap, cx, cy - arm);
                    g.DrawLine(op, cx, cy + arm, cx, cy + gap);
                }
                // The white pass is drawn second so it sits on top of the dark pass, which shows
                // 0.75 px on each side.
                using (Pen wp = new Pen(Color.White, thick))
                {
                    wp.StartCap = LineCap.Flat; wp.EndCap = LineCap.Flat;
                    g.DrawLine(wp, cx - gap, cy, cx - arm, cy);
                    g.DrawLine(wp, cx + arm, cy, cx + gap, cy);
                    g.DrawLine(wp, cx, cy - gap, cx, cy - arm);
                    g.DrawLine(wp, cx, cy + arm, cx, cy + gap);
                }
                g.SmoothingMode = oldM;
            }
            catch { }
        }

        /// <summary>
        /// Draws inner lines, then outer lines, then the dot, so later parts land on top. Because
        /// each blob paints its own outline before its fill, a later part's outline can cover an
        /// earlier part's fill where they overlap.
        /// </summary>
        static void Paint(Graphics g, float cx, float cy, ProSettings.Cross c, float scale, Color color, bool outline, float outlineW)
        {
            if (c.ShowInner)
            {
                // Inner and outer lines each use their own opacity; the centre dot below is always
                // opaque.
                int a = Alpha(c.InnerOpacity);
                DrawArms(g, cx, cy, (float)(c.InnerLength * scale), (float)(c.InnerThickness * scale), (float)(c.InnerOffset * scale), color, a, outline, outlineW);
            }
            if (c.ShowOuter)
            {
                int a2 = Alpha(c.OuterOpacity);
                DrawArms(g, cx, cy, (float)(c.OuterLength * scale), (float)(c.OuterThickness * scale), (float)(c.OuterOffset * scale), color, a2, outline, outlineW);
            }
            if (c.CenterDot)
            {
                // The dot is at least 1 px across and centred on (cx, cy).
                float d = (float)Math.Max(1, c.CenterDotThickness * scale);
                Blob(g, new RectangleF(cx - d / 2F, cy - d / 2F, d, d), color, 255, outline, outlineW);
            }
        }

        /// <summary>四肢：上下左右各一段。长度 0 / 粗细 0 时什么都不画。</summary>
        static void DrawArms(Graphics g, float cx, float cy, float len, float thick, float offset, Color color, int alpha, bool outline, float outlineW)
        {
            try
            {
                // Zero or negative length or thickness draws nothing; values between 0 and 1 px
                // are raised to 1 so small scales stay visible.
                if (len <= 0 || thick <= 0) return;
                if (thick < 1) thick = 1;
                if (len < 1) len = 1;
                // Top, bottom, left and right bars, each starting `offset` px from the centre.
                // With offset 3 and length 5, the top bar spans cy-8 to cy-3.
                Blob(g, new RectangleF(cx - thick / 2F, cy - offset - len, thick, len), color, alpha, outline, outlineW);
                Blob(g, new RectangleF(cx - thick / 2F, cy + offset, thick, len), color, alpha, outline, outlineW);
                Blob(g, new RectangleF(cx - offset - len, cy - thick / 2F, len, thick), color, alpha, outline, outlineW);
                Blob(g, new RectangleF(cx + offset, cy - thick / 2F, len, thick), color, alpha, outline, outlineW);
            }
            catch { }
        }

        /// <summary>一块色块：有描边时先画一圈黑底外扩，再画彩色块。</summary>
        static void Blob(Graphics g, RectangleF r, Color color, int alpha, bool outline, float outlineW)
        {
            try
            {
                if (outline && outlineW > 0)
                {
                    // The outline is the same rectangle grown by outlineW on every side and filled
                    // near-black underneath the colour.
                    RectangleF o = r;
                    o.Inflate(outlineW, outlineW);
                    using (SolidBrush dark = new SolidBrush(Color.FromArgb(210, 8, 9, 12))) g.FillRectangle(dark, o);
                }
                // The given alpha replaces any alpha the colour already carries.
                using (SolidBrush fill = new SolidBrush(Color.FromArgb(alpha, color))) g.FillRectangle(fill, r);
            }
            catch { }
        }

        /// <summary>
        /// Maps 0–1 opacity to a 0–255 alpha. Values at or below 0 and at or above 1 both give
        /// fully opaque 255. Values in between are floored at 0.25, so 0.1 gives 64, 0.5 gives 128
        /// and 0.8 gives 204.
        /// </summary>
        static int Alpha(double opacity)
        {
            try
            {
                if (opacity <= 0) return 255;
                if (opacity >= 1) return 255;
                // 加一点底线免得太淡
                double density = Math.Max(0.25, opacity);
                return (int)Math.Round(density * 255);
            }
            catch { return 255; }
        }

        /// <summary>
        /// Accepts "#rrggbb", "rrggbb" or the three-digit form, which is doubled ("#0f8" becomes
        /// "00ff88", giving 0,255,136). Any other length, including eight digits, or any non-hex
        /// digit that makes Convert throw, returns white.
        /// </summary>
        public static Color ColorFrom(string hex)
        {
            try
            {
                string s = (hex ?? "").Trim();
                if (s.StartsWith("#")) s = s.Substring(1);
                if (s.Length == 3) s = new string(new char[] { s[0], s[0], s[1], s[1], s[2], s[2] });
                if (s.Length != 6) return Color.White;
                return Color.FromArgb(Convert.ToInt32(s.Substring(0, 2), 16), Convert.ToInt32(s.Substring(2, 2), 16), Convert.ToInt32(s.Substring(4, 2), 16));
            }
            catch { return Color.White; }
        }
    }
}

/*
 * Shows a borderless, rounded FAQ dialog that lists question-and-answer rows from FaqData.All(),
 * grouped under category headings and filtered by a search box. The constructor builds the fixed
 * controls and calls Rebuild once. Every edit of the search text calls Rebuild again, which
 * disposes and recreates all rows and refills the shared items list. The expand button and Rebuild
 * both read the allOpen flag. Each FaqItem resizes itself when opened or closed, so the top-down
 * flow panel restacks the rows. The bottom button either closes back to the caller or hides this
 * form while a FeedbackForm runs modally.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace ResSync
{
    public class FaqForm : Form
    {
        /// <summary>
        /// Width of the list panel, also used as the close button's x position: the 676 offset plus
        /// the 36-pixel button ends at 712, inside the 720-pixel form.
        /// </summary>
        private const int LIST_W = 676;
        private TextBox txtSearch;
        private FlowLayoutPanel flow;
        /// <summary>
        /// Holds only the FaqItem rows now in the flow panel, not category headings or the no-match
        /// label; the expand button walks this list.
        /// </summary>
        private List<FaqItem> items = new List<FaqItem>();
        private bool allOpen = false;

        /// <summary>
        /// Standalone mode: the bottom button opens a new FeedbackForm instead of just closing.
        /// </summary>
        public FaqForm() : this(false) { }

        /// <summary>
        /// When fromFeedback is true, the bottom button only closes this form and returns to the
        /// form that opened it.
        /// </summary>
        public FaqForm(bool fromFeedback)
        {
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterParent;
            Size = new Size(720, 600);
            BackColor = ValTheme.BG;
            DoubleBuffered = true;
            // KeyPreview lets the Escape handler at the end of the constructor see keys even while
            // the search box has focus.
            KeyPreview = true;
            BetaUI.ApplyIcon(this);

            // Clips the form to a rounded shape of radius 14; 719 by 599 is the 720 by 600 size
            // less one pixel. The path is disposed once the Region is built from it.
            using (var p = DrawHelper.RoundRect(new Rectangle(0, 0, 719, 599), 14)) Region = new Region(p);

            Panel top = new Panel { Dock = DockStyle.Top, Height = 50, BackColor = ValTheme.TOOLBAR };
            Controls.Add(top);
            top.Controls.Add(BetaUI.Lbl(Lang.T("常见问题 · 自助解答", "FAQ · self-help", "常見問題 · 自助解答", "よくある質問", "자주 묻는 질문", "FAQ · aide", "FAQ · Selbsthilfe", "FAQ · autoayuda", "Частые вопросы"), 18, 0, 400, 50, ValTheme.TEXT, ValTheme.F12B));
            ValButton closeB = BetaUI.FlatBtn("✕", 36, 32, ValTheme.BTN_BG, ValTheme.TEXT);
            closeB.Location = new Point(LIST_W, 9);
            closeB.Click += delegate { Close(); };
            top.Controls.Add(closeB);
            // With no system title bar, the top strip is the handle for moving the window.
            BetaUI.MakeDraggable(this, top);

            Controls.Add(BetaUI.Lbl(Lang.T("先在这里找找答案；确实没解决，右下角可以直接去反馈。", "Look here first; if it is not covered, use the button below to send feedback.", "先在這裡找找答案；確實沒解決，右下角可以直接去回饋。", "まずここで探してください。無ければ下のボタンでフィードバック。", "여기서 먼저 찾아보세요. 없으면 아래 버튼으로 피드백하세요.", "Cherchez ici d'abord ; sinon envoyez un retour ci-dessous.", "Erst hier suchen; sonst unten Feedback senden.", "Busca aquí primero; si no está, envía un comentario abajo.", "Сначала посмотрите здесь; иначе отправьте отзыв ниже."), 22, 62, LIST_W, 20, ValTheme.TEXT_DIM, ValTheme.F9));

            // 搜索框
            Controls.Add(BetaUI.Lbl(Lang.T("搜索", "Search", "搜尋", "検索", "검색", "Rechercher", "Suchen", "Buscar", "Поиск"), 22, 90, 44, 26, ValTheme.TEXT_DIM, ValTheme.F9));
            txtSearch = new TextBox { Location = new Point(68, 90), Size = new Size(452, 26), BackColor = ValTheme.BG_DARK, ForeColor = ValTheme.TEXT, BorderStyle = BorderStyle.FixedSingle, Font = ValTheme.F95 };
            // Passing true makes rows built after the search text is cleared follow the allOpen
            // state.
            txtSearch.TextChanged += delegate { Rebuild(true); };
            Controls.Add(txtSearch);
            ValButton expand = BetaUI.FlatBtn(Lang.T("展开全部", "Expand all", "展開全部", "すべて展開", "모두 펼치기", "Tout ouvrir", "Alle öffnen", "Expandir todo", "Раскрыть все"), 166, 30, ValTheme.BTN_BG, ValTheme.TEXT);
            expand.Location = new Point(532, 88);
            expand.Click += delegate
            {
                // Rows created later by a search rebuild follow allOpen too (Rebuild is called
                // with keepOpen true), so the button text matches the rows.
                allOpen = !allOpen;
                expand.Text = allOpen ? Lang.T("收起全部", "Collapse all", "收起全部", "すべて閉じる", "모두 접기", "Tout fermer", "Alle schließen", "Contraer todo", "Свернуть все") : Lang.T("展开全部", "Expand all", "展開全部", "すべて展開", "모두 펼치기", "Tout ouvrir", "Alle öffnen", "Expandir todo", "Раскрыть все");
                foreach (FaqItem it in items) it.SetOpen(allOpen);
                // Rows changed height, so the flow panel is asked to restack them at once.
                try { flow.PerformLayout(); } catch { }
            };
            Controls.Add(expand);

            // 问题列表容器(卡片感)
            Panel listPanel = new Panel { Location = new Point(22, 126), Size = new Size(LIST_W, 392), BackColor = ValTheme.BG };
            // Paints only a one-pixel rounded border; 391 is the panel height 392 less one, so the
            // stroke stays inside the panel.
            listPanel.Paint += delegate(object s, PaintEventArgs e)
            {
                try
                {
                    e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                    using (var p = DrawHelper.RoundRect(new Rectangle(0, 0, LIST_W - 1, 391), 10))
                    using (var pen = new Pen(ValTheme.BORDER, 1f)) e.Graphics.DrawPath(pen, p);
                }
                catch { }
            };
            Controls.Add(listPanel);
            // Inset 11 pixels inside the bordered panel so rows do not cover the border. TopDown
            // with WrapContents off gives a single column, and AutoScroll adds a scroll bar once
            // rows exceed the 370-pixel height.
            flow = new FlowLayoutPanel
            {
                Location = new Point(11, 11),
                Size = new Size(LIST_W - 22, 370),
                BackColor = ValTheme.BG,
                AutoScroll = true,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                Padding = new Padding(0)
            };
            listPanel.Controls.Add(flow);

            // 底部反馈引导
            ValButton feedbackButton = BetaUI.FlatBtn(fromFeedback
                ? Lang.T("返回填写反馈", "Back to the form", "返回填寫回饋", "フォームに戻る", "작성으로 돌아가기", "Retour au formulaire", "Zurück zum Formular", "Volver al formulario", "Вернуться к форме")
                : Lang.T("还是没解决？去反馈 →", "Still stuck? Send feedback →", "還是沒解決？去回饋 →", "解決しない？フィードバック →", "해결 안 됨? 피드백 →", "Toujours bloqué ? Envoyer →", "Nicht gelöst? Feedback →", "¿Sigue igual? Enviar →", "Не решено? Отзыв →"), 300, 40, ValTheme.ACCENT, ValTheme.ON_ACCENT);
            feedbackButton.Location = new Point(22, 534);
            feedbackButton.Click += delegate
            {
                try
                {
                    if (fromFeedback) { Close(); return; }
                    // This form is hidden while the feedback dialog runs modally with it as owner;
                    // after that dialog closes and is disposed, the FAQ is shown and activated
                    // again.
                    using (FeedbackForm f = new FeedbackForm()) { Hide(); f.ShowDialog(this); }
                    Show(); Activate();
                }
                catch { }
            };
            Controls.Add(feedbackButton);
            Controls.Add(BetaUI.Lbl(Lang.T("反馈里写清「现象 + 复现步骤」，最容易得到处理；附截图更好。", "Describe the symptom and steps — that gets handled fastest. Screenshots help.", "回饋裡寫清「現象 + 重現步驟」，最容易得到處理；附截圖更好。", "「現象＋再現手順」を書くと早く対応できます。スクショも有効。", "증상과 재현 절차를 적으면 가장 빠릅니다. 스크린샷도 도움됩니다.", "Décrivez le symptôme et les étapes : c'est traité plus vite.", "Symptom + Schritte angeben — das geht am schnellsten.", "Describe el síntoma y los pasos: así se resuelve antes.", "Опишите симптом и шаги — так быстрее."), 336, 534, 362, 40, ValTheme.TEXT_DIM, ValTheme.F85));

            Rebuild(false);

            KeyDown += delegate(object s, KeyEventArgs e) { if (e.KeyCode == Keys.Escape) Close(); };
            BetaUI.FadeIn(this);
        }

        /// <summary>
        /// A row matches when the trimmed, lower-cased query is a substring of its question, answer
        /// or category. Old controls are copied to an array before disposal, because disposing a
        /// child removes it from flow.Controls, which would disturb a loop over the live
        /// collection.
        /// </summary>
        private void Rebuild(bool keepOpen)
        {
            try
            {
                // For example, "  VPN " becomes "vpn"; an empty or all-space query counts as no
                // search, so every item is shown.
                string q = (txtSearch.Text ?? "").Trim().ToLowerInvariant();
                bool searching = q.Length > 0;
                flow.SuspendLayout();
                Control[] old = new Control[flow.Controls.Count];
                flow.Controls.CopyTo(old, 0);
                foreach (Control c in old) c.Dispose();
                flow.Controls.Clear();
                items.Clear();

                // A heading is added only when the category differs from the previous matching
                // item's, so items must be adjacent in FaqData.All() order to share one heading.
                // An empty category adds no heading and leaves lastCategory unchanged.
                string lastCategory = null;
                // Rows and headings are 620 wide, narrower than the flow panel's 654.
                int itemW = 620;
                foreach (FaqData.Item it in FaqData.All())
                {
                    bool match = !searching
                        || it.Question.ToLowerInvariant().IndexOf(q) >= 0
                        || it.Answer.ToLowerInvariant().IndexOf(q) >= 0
                        || it.Category.ToLowerInvariant().IndexOf(q) >= 0;
                    if (!match) continue;

                    if (it.Category.Length > 0 && it.Category != lastCategory)
                    {
                        lastCategory = it.Category;
                        Label cat = new Label { AutoSize = false, Size = new Size(itemW, 26), BackColor = Color.Transparent, ForeColor = ValTheme.ACCENT, Font = ValTheme.F85B, TextAlign = ContentAlignment.MiddleLeft, Text = it.Category, Margin = new Padding(0, 8, 0, 4) };
                        flow.Controls.Add(cat);
                    }
                    FaqItem row = new FaqItem(it, itemW) { Margin = new Padding(0, 2, 0, 4) };
                    // While searching, matches open so the hit in the answer can be seen.
                    // Otherwise rows follow allOpen only when keepOpen asks for it, as a search
                    // rebuild does; the first build passes false.
                    row.SetOpen(searching || (keepOpen && allOpen));
                    items.Add(row);
                    flow.Controls.Add(row);
                }
                // Without a search every item matches, so this label appears only when the search
                // has no hits or FaqData.All() returns nothing.
                if (items.Count == 0)
                {
                    Label none = new Label { AutoSize = false, Size = new Size(itemW, 60), BackColor = Color.Transparent, ForeColor = ValTheme.TEXT_DIM, Font = ValTheme.F9, Text = Lang.T("没有匹配的问题。换个关键词，或直接提交反馈。", "No match. Try another keyword, or just send feedback.", "沒有符合的問題。換個關鍵字，或直接提交回饋。", "一致する質問がありません。", "일치하는 질문이 없습니다.", "Aucun résultat.", "Kein Treffer.", "Sin coincidencias.", "Ничего не найдено."), Margin = new Padding(0, 10, 0, 0) };
                    flow.Controls.Add(none);
                }
                // The catch resumes layout as well, so an exception while building rows does not
                // leave the panel suspended.
                flow.ResumeLayout();
            }
            catch { try { flow.ResumeLayout(); } catch { } }
        }

        // ---------------- 单个问答条目: 点标题展开/收起, 答案自动换行自适应高度 ----------------
        private sealed class FaqItem : Panel
        {
            /// <summary>
            /// Source entry: the header shows its Question and the body its Answer.
            /// </summary>
            public FaqData.Item Data;
            private Label head;
            private Label body;
            /// <summary>
            /// Kept so Apply can set the row width without being passed it.
            /// </summary>
            private int itemW = 620;
            private bool open;
            public bool Open { get { return open; } }

            public FaqItem(FaqData.Item data, int width)
            {
                Data = data;
                itemW = width;
                BackColor = ValTheme.CARD;
                DoubleBuffered = true;

                head = new Label
                {
                    AutoSize = false, BackColor = Color.Transparent, ForeColor = ValTheme.TEXT, Font = ValTheme.F95B,
                    TextAlign = ContentAlignment.MiddleLeft, Cursor = Cursors.Hand
                };
                Controls.Add(head);
                body = new Label { AutoSize = true, BackColor = Color.Transparent, ForeColor = ValTheme.TEXT_DIM, Font = ValTheme.F9, Visible = false };
                Controls.Add(body);

                head.Click += delegate { Toggle(); };
                // Clicks on the panel's own empty area toggle too; the answer label has no click
                // handler.
                Click += delegate { Toggle(); };
                head.MouseEnter += delegate { head.ForeColor = ValTheme.ACCENT; };
                head.MouseLeave += delegate { head.ForeColor = ValTheme.TEXT; };

                // LayoutItem runs before SetOpen because SetOpen sizes the row from body.Bottom, which
                // needs the answer label already placed and filled.
                LayoutItem(width);
                SetOpen(false);
            }

            public void Toggle() { SetOpen(!open); }

            public void SetOpen(bool value)
            {
                open = value;
                body.Visible = open;
                // The arrow prefix shows whether the row is open or closed.
                head.Text = (open ? "▾  " : "▸  ") + Data.Question;
                Apply();
            }

            // 答案文字换行受控制宽度限制,控件随文字高度变化
            public void LayoutItem(int width)
            {
                try
                {
                    itemW = width;
                    int textW = width - 34;
                    if (textW < 80) textW = 80;
                    head.Location = new Point(10, 0);
                    head.Size = new Size(width - 20, 42);
                    body.Location = new Point(18, 40);
                    body.MaximumSize = new Size(textW, 0);
                    body.Text = Data.Answer;
                }
                catch { }
                Apply();
            }

            private void Apply()
            {
                try
                {
                    // An open row ends 12 pixels below the answer; with the answer at y 40 and 60
                    // pixels tall, the row is 112. A closed row is the 42-pixel header alone,
                    // which is also the minimum height.
                    int h = open ? (body.Bottom + 12) : 42;
                    if (h < 42) h = 42;
                    Size = new Size(itemW, h);
                    Invalidate();
                }
                catch { }
            }

            /// <summary>
            /// Fills a rounded card with radius 8, darker when open, draws its border, and for an
            /// open row adds a 3 by 18 accent bar at the left edge beside the header.
            /// </summary>
            protected override void OnPaint(PaintEventArgs e)
            {
                try
                {
                    Graphics g = e.Graphics;
                    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                    using (var p = DrawHelper.RoundRect(new Rectangle(0, 0, Width - 1, Height - 1), 8))
                    {
                        using (var b = new SolidBrush(open ? ValTheme.BG_DARK : ValTheme.CARD)) g.FillPath(b, p);
                        using (var pen = new Pen(ValTheme.BORDER, 1f)) g.DrawPath(pen, p);
                    }
                    if (open)
                    {
                        using (var p = DrawHelper.RoundRect(new Rectangle(0, 12, 3, 18), 2))
                        using (var b = new SolidBrush(ValTheme.ACCENT)) g.FillPath(b, p);
                    }
                }
                catch { }
            }
        }
    }
}

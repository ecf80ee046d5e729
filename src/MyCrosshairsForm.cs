/*
 * Shows the saved crosshair list from MyCrosshairs in a borderless, rounded dialog where each row
 * is owner-drawn with its name, team and save time, and a shortened code. The user can copy the
 * selected code to the clipboard, delete one entry or clear all of them. Refresh rebuilds the list
 * from MyCrosshairs.All() and rewrites the status label. Delete and clear first change the store
 * and then call Refresh(false), so the list always shows the store's current state. The status
 * label carries both the count and the copy feedback, and the next Refresh overwrites any
 * feedback. Nearly every handler swallows its exceptions, so a failure leaves the dialog open and
 * unchanged.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace ResSync
{
    // 我的准星 —— 收藏栏。
    // 国服游戏内不能给准星改名，名字记在这里；选中一行复制代码，回游戏：设置 → 准星 → 导入。
    public class MyCrosshairsForm : Form
    {
        private ListBox lst;
        private Label lblStatus;

        public MyCrosshairsForm()
        {
            this.FormBorderStyle = FormBorderStyle.None;
            this.StartPosition = FormStartPosition.CenterParent;
            this.Size = new Size(720, 520);
            this.BackColor = ValTheme.BG;
            this.DoubleBuffered = true;
            // KeyPreview routes key presses to the form before the focused list or button, which
            // is what lets the Escape handler near the end of the constructor close the dialog
            // from anywhere.
            this.KeyPreview = true;
            BetaUI.ApplyIcon(this);
            // The clip region is built once from the initial 720×520 size with corner radius 14,
            // so any later size change would also need a new region. Width-1 and Height-1 keep the
            // rounded edge inside the client area.
            using (GraphicsPath gp = DrawHelper.RoundRect(new Rectangle(0, 0, this.Width - 1, this.Height - 1), 14))
                this.Region = new Region(gp);

            Panel titleBar = new Panel { Dock = DockStyle.Top, Height = 50, BackColor = ValTheme.TOOLBAR };
            this.Controls.Add(titleBar);
            titleBar.Controls.Add(BetaUI.Lbl(Lang.T("我的准星", "My crosshairs", "我的準星", "マイクロスヘア", "내 조준선", "Mes crosshairs", "Meine Crosshairs", "Mis miras", "Мои прицелы"), 18, 0, 400, 50, ValTheme.TEXT, ValTheme.F12B));
            ValButton btnClose = BetaUI.FlatBtn("✕", 36, 32, ValTheme.BTN_BG, ValTheme.TEXT);
            // x = 676 with width 36 puts the right edge at 712, 8 px in from the 720-wide form. y
            // = 9 with height 32 leaves 9 px above and below inside the 50-high title bar.
            btnClose.Location = new Point(676, 9);
            btnClose.Click += (_, __) => this.Close();
            titleBar.Controls.Add(btnClose);
            BetaUI.MakeDraggable(this, titleBar);

            this.Controls.Add(BetaUI.Lbl(Lang.T("国服游戏内不能给准星改名 —— 名字就记在这里，点一下复制代码，回游戏导入即可。",
                "The CN client cannot rename crosshairs — names live here instead. Click a row to copy its code.",
                "國服遊戲內不能給準星改名 —— 名字就記在這裡，點一下複製代碼，回遊戲匯入即可。",
                "中国クライアントは名前を変更できません。名前はここに保存されます。",
                "중국 클라이언트는 이름을 바꿀 수 없습니다. 이름은 여기에 저장됩니다.",
                "Le client CN ne permet pas de renommer : les noms sont stockés ici.",
                "Der CN-Client erlaubt kein Umbenennen — Namen stehen hier.",
                "El cliente CN no permite renombrar: los nombres están aquí.",
                "В клиенте CN переименование недоступно — имена хранятся здесь."),
                22, 62, 676, 20, ValTheme.TEXT_DIM, ValTheme.F9));

            // The list box sits 11 px inside this card on every side: 11 + 654 + 11 = 676 wide and
            // 11 + 298 + 11 = 320 high. The card's background and painted border therefore frame
            // it.
            Panel listPane = new Panel
            {
                Location = new Point(22, 90),
                Size = new Size(676, 320),
                BackColor = ValTheme.CARD
            };
            listPane.Paint += (_, pe) => {
                try {
                    pe.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                    // The path is one pixel smaller than the 676×320 panel so the 1 px border pen
                    // stays inside the panel's bounds. A paint failure is ignored and only costs
                    // the outline.
                    using (GraphicsPath lp = DrawHelper.RoundRect(new Rectangle(0, 0, 675, 319), 10))
                    using (Pen pn = new Pen(ValTheme.BORDER, 1f)) pe.Graphics.DrawPath(pn, lp);
                } catch { }
            };
            this.Controls.Add(listPane);

            // OwnerDrawFixed with ItemHeight 46 makes every row 46 px tall and hands all drawing
            // to Lst_DrawItem. IntegralHeight false stops the box from shrinking to a whole number
            // of rows, since 298 / 46 is about 6.5.
            lst = new ListBox
            {
                Location = new Point(11, 11),
                Size = new Size(654, 298),
                BackColor = ValTheme.CARD,
                ForeColor = ValTheme.TEXT,
                BorderStyle = BorderStyle.None,
                Font = ValTheme.F9,
                DrawMode = DrawMode.OwnerDrawFixed,
                ItemHeight = 46,
                IntegralHeight = false,
                ScrollAlwaysVisible = true
            };
            lst.DrawItem += Lst_DrawItem;
            // The first click of a double-click selects the row, so CopySelected then finds that
            // row as SelectedItem.
            lst.DoubleClick += (_, __) => CopySelected();
            listPane.Controls.Add(lst);

            ValButton btnCopy = BetaUI.FlatBtn(Lang.T("复制选中代码", "Copy selected", "複製選取代碼", "選択をコピー", "선택 복사", "Copier la sélection", "Auswahl kopieren", "Copiar selección", "Копировать выбранное"),
                200, 38, ValTheme.ACCENT, ValTheme.ON_ACCENT);
            // The bottom buttons run left to right with matching margins. Copy spans 22–222,
            // Delete 232–372, Clear 382–512 and the site link 518–698, which leaves 22 px at the
            // right edge like the left.
            btnCopy.Location = new Point(22, 422);
            btnCopy.Click += (_, __) => CopySelected();
            this.Controls.Add(btnCopy);

            ValButton btnDel = BetaUI.FlatBtn(Lang.T("删除选中", "Delete", "刪除選取", "選択を削除", "선택 삭제", "Supprimer", "Löschen", "Eliminar", "Удалить"),
                140, 38, ValTheme.BTN_BG, ValTheme.TEXT);
            btnDel.Location = new Point(232, 422);
            btnDel.Click += (_, __) => RemoveSelected();
            this.Controls.Add(btnDel);

            ValButton btnClear = BetaUI.FlatBtn(Lang.T("清空全部", "Clear all", "清空全部", "すべて消去", "모두 지우기", "Tout effacer", "Alles leeren", "Vaciar todo", "Очистить всё"),
                130, 38, ValTheme.BTN_BG, ValTheme.TEXT);
            btnClear.Location = new Point(382, 422);
            btnClear.Click += (_, __) => ClearAll();
            this.Controls.Add(btnClear);

            ValButton btnOfficial = BetaUI.FlatBtn(Lang.T("国服官方准星站 →", "Official CN crosshair site →", "國服官方準星站 →", "中国公式サイト →", "중국 공식 사이트 →", "Site officiel CN →", "Offizielle CN-Seite →", "Sitio oficial CN →", "Официальный сайт CN →"),
                180, 38, ValTheme.BTN_BG, ValTheme.ACCENT);
            btnOfficial.Location = new Point(518, 422);
            // Any failure to open the page is swallowed without a status message.
            btnOfficial.Click += (_, __) => {
                try { ShellOpen.Url("https://act.wegame.com.cn/wand/danji/valorantstar/"); } catch { }
            };
            this.Controls.Add(btnOfficial);

            lblStatus = BetaUI.Lbl("", 22, 468, 676, 20, ValTheme.TEXT_DIM, ValTheme.F85);
            this.Controls.Add(lblStatus);

            this.KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) this.Close(); };
            // Fills the list and status text once before the fade-in, with no selection to
            // preserve.
            Refresh(false);
            BetaUI.FadeIn(this);
        }

        /// <summary>
        /// Clears and refills the list from MyCrosshairs.All(), wrapping the refill in
        /// BeginUpdate/EndUpdate so there is one repaint instead of one per item. With
        /// keepSelection true, the previously selected object is reselected only when the rebuilt
        /// list contains an item equal to it by the item's Equals. The callers in this class all
        /// pass false.
        /// </summary>
        public void Refresh(bool keepSelection)
        {
            try
            {
                object keep = keepSelection ? lst.SelectedItem : null;
                lst.BeginUpdate();
                lst.Items.Clear();
                foreach (MyCrosshairs.Item it in MyCrosshairs.All())
                    lst.Items.Add(it);
                lst.EndUpdate();
                if (keep != null && lst.Items.Contains(keep))
                    lst.SelectedItem = keep;

                // With three saved items the English text becomes "saved 3 crosshairs ·
                // double-click a row to copy its code". An empty list shows the hint on how to
                // save one instead.
                int n = lst.Items.Count;
                lblStatus.Text = n == 0
                    ? Lang.T("还没有收藏。在工具箱里选一个选手，点「★ 存到我的准星」就会出现在这里。",
                        "Nothing saved yet — pick a player in the toolbox and hit \"★ Save to my crosshairs\".",
                        "還沒有收藏。在工具箱選一個選手，點「★ 存到我的準星」就會出現在這裡。",
                        "まだありません。ツールボックスで選手を選び「★ 保存」を押してください。",
                        "아직 없습니다. 도구함에서 선수를 고르고 '★ 저장'을 누르세요.",
                        "Rien encore — choisissez un joueur et cliquez « ★ Enregistrer ».",
                        "Noch nichts — Spieler wählen und \"★ Speichern\" drücken.",
                        "Nada aún: elige un jugador y pulsa \"★ Guardar\".",
                        "Пока пусто — выберите игрока и нажмите «★ Сохранить».")
                    : Lang.T("已收藏 ", "saved ", "已收藏 ", "保存済み ", "저장됨 ", "enregistrés ", "gespeichert ", "guardados ", "сохранено ") + n + Lang.T(" 个准星 · 双击一行即可复制代码", " crosshairs · double-click a row to copy its code", " 個準星 · 雙擊一行即可複製代碼", " 個 · ダブルクリックでコピー", " 개 · 더블클릭으로 복사", " · double-cliquez pour copier", " · Doppelklick kopiert den Code", " · doble clic para copiar", " · двойной клик — копировать");
            }
            catch { }
        }

        /// <summary>
        /// Draws one 46 px row. It fills the card background first so the old selection highlight
        /// is erased. A selected row gets a translucent accent pill and an accent bar, and an
        /// unselected row gets only a faint bottom separator. The name and the right-aligned
        /// team/time share the top line, with the code below in a small monospace font.
        /// </summary>
        private void Lst_DrawItem(object s, DrawItemEventArgs e)
        {
            try
            {
                // The list can raise DrawItem with Index -1, for example when it is empty, so
                // out-of-range indexes and non-Item entries draw nothing.
                if (e.Index < 0 || e.Index >= lst.Items.Count) return;
                MyCrosshairs.Item it = lst.Items[e.Index] as MyCrosshairs.Item;
                if (it == null) return;
                bool sel = (e.State & DrawItemState.Selected) == DrawItemState.Selected;
                Graphics g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                using (SolidBrush bb = new SolidBrush(ValTheme.CARD)) g.FillRectangle(bb, e.Bounds);
                if (sel)
                {
                    // The pill is inset 6 px left and right and 3 px top and bottom. For a 46 px
                    // row that is 40 px tall, and the accent bar inside it is 3 px wide and 40 -
                    // 18 = 22 px tall, starting 9 px below the pill's top.
                    Rectangle r = new Rectangle(e.Bounds.X + 6, e.Bounds.Y + 3, e.Bounds.Width - 12, e.Bounds.Height - 6);
                    using (GraphicsPath gp = DrawHelper.RoundRect(r, 8))
                    using (SolidBrush f = new SolidBrush(Color.FromArgb(26, ValTheme.ACCENT))) g.FillPath(f, gp);
                    using (GraphicsPath bar = DrawHelper.RoundRect(new Rectangle(r.X + 8, r.Y + 9, 3, r.Height - 18), 2))
                    using (SolidBrush f = new SolidBrush(ValTheme.ACCENT)) g.FillPath(f, bar);
                }
                else
                {
                    using (Pen pn = new Pen(Color.FromArgb(90, ValTheme.BORDER), 1f))
                        g.DrawLine(pn, e.Bounds.X + 14, e.Bounds.Bottom - 1, e.Bounds.Right - 14, e.Bounds.Bottom - 1);
                }
                TextRenderer.DrawText(g, it.Show, ValTheme.F10B, new Rectangle(e.Bounds.X + 24, e.Bounds.Y + 4, e.Bounds.Width - 200, 20),
                    ValTheme.TEXT, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
                string right = it.Team;
                // DateTime.MinValue counts as "no save time". Team "T1" saved on 5 March at 14:20
                // gives "T1   ·   03-05 14:20". An empty team gives only the time, and with
                // neither value nothing is drawn.
                if (it.SavedAt > DateTime.MinValue) right = (right.Length > 0 ? right + "   ·   " : "") + it.SavedAt.ToString("MM-dd HH:mm");
                if (right.Length > 0)
                    TextRenderer.DrawText(g, right, ValTheme.F85, new Rectangle(e.Bounds.X + 170, e.Bounds.Y + 4, e.Bounds.Width - 190, 20),
                        ValTheme.TEXT_DIM, TextFormatFlags.EndEllipsis | TextFormatFlags.Right | TextFormatFlags.VerticalCenter);
                // A 75-character code is cut to its first 58 characters plus "…", so at most 59
                // characters are drawn. Codes of 60 or fewer characters are drawn whole.
                string code = it.Code;
                // 代码过长时截断显示
                if (code.Length > 60) code = code.Substring(0, 58) + "…";
                // The monospace font is created and disposed for every row drawn rather than
                // cached.
                using (Font mono = new Font("Consolas", 8f))
                    TextRenderer.DrawText(g, code, mono, new Rectangle(e.Bounds.X + 26, e.Bounds.Y + 22, e.Bounds.Width - 40, 18),
                        ValTheme.TEXT_DIM, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
            }
            catch { }
        }

        /// <summary>
        /// Copies the selected item's full, untruncated code and reports the result in the status
        /// label. With no selection it only asks the user to pick a row. Clipboard.SetText needs
        /// the STA thread that Main declares, and it throws on an empty code or a busy clipboard;
        /// both are caught and shown as "✗" plus the exception message.
        /// </summary>
        private void CopySelected()
        {
            try
            {
                MyCrosshairs.Item it = lst.SelectedItem as MyCrosshairs.Item;
                if (it == null)
                {
                    lblStatus.Text = Lang.T("先选一行", "select a row first", "先選一行", "行を選択してください", "행을 선택하세요", "sélectionnez une ligne", "Zeile wählen", "selecciona una fila", "выберите строку");
                    return;
                }
                Clipboard.SetText(it.Code);
                lblStatus.Text = "✓" + Lang.T("已复制 ", "copied ", "已複製 ", "コピー済 ", "복사됨 ", "copié ", "kopiert ", "copiado ", "скопировано ") + it.Show + Lang.T(" 的准星代码 → 进游戏：设置 → 准星 → 导入（国服导完没有名字是正常的）", "'s code → in game: Settings → Crosshair → Import (no name in the CN client is normal)", " 的準星代碼 → 進遊戲：設定 → 準星 → 匯入（國服匯入完沒名字是正常的）", " のコード → 設定 → クロスヘア → インポート", " 의 코드 → 설정 → 조준선 → 가져오기", " → Paramètres → Crosshair → Importer", " → Einstellungen → Crosshair → Import", " → Ajustes → Mira → Importar", " → Настройки → Прицел → Импорт");
            }
            catch (Exception ex) { lblStatus.Text = "✗" + Lang.T("复制失败: ", "Copy failed: ", "複製失敗: ", "コピー失敗: ", "복사 실패: ", "Échec copie : ", "Kopieren fehlgeschlagen: ", "Error al copiar: ", "Ошибка копирования: ") + ex.Message; }
        }

        /// <summary>
        /// Removes the selected entry from the store and rebuilds the list, which leaves nothing
        /// selected and updates the count. With no selection it does nothing and shows no message.
        /// </summary>
        private void RemoveSelected()
        {
            try
            {
                MyCrosshairs.Item it = lst.SelectedItem as MyCrosshairs.Item;
                if (it == null) return;
                MyCrosshairs.Remove(it);
                Refresh(false);
            }
            catch { }
        }

        /// <summary>
        /// Empties the store without asking for confirmation. If Clear throws, the exception is
        /// swallowed and Refresh is skipped, so the list keeps showing the old rows.
        /// </summary>
        private void ClearAll()
        {
            try { MyCrosshairs.Clear(); Refresh(false); } catch { }
        }
    }
}

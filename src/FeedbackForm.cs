/*
 * Builds a borderless feedback dialog that collects a contact email, a title, a description and
 * image or video attachments, then submits them on a background thread. Attachments come from the
 * file dialog, drag and drop, clipboard paste or a screen capture, and each path lands in
 * _attachments. RefreshAttachList mirrors _attachments into the list box one row per path, and
 * removal and hover preview rely on that one-to-one index match. A persisted list of UTC send
 * times limits submissions to three per five minutes, and a one-second timer keeps the send
 * button's enabled state and countdown current. Send validates input, records the attempt, then
 * either calls the server submitter or runs an AI review that decides between mailing and local
 * archiving, and marshals the outcome back to the UI thread.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace ResSync
{
    // 反馈弹窗：标题 + 发送者邮箱 + 内容 + 附件选择（图片/视频）+ 发送
    public class FeedbackForm : Form
    {
        // 附件总大小上限（Gmail 25MB，预留缓冲）
        private const long MAX_TOTAL = 20L * 1024 * 1024;

        private TextBox txtTitle;
        private TextBox txtContent;
        private ComboBox cmbContact;
        private ValButton btnSend;
        private ListBox lstAttach;
        private Label lblAttachSize;
        /// <summary>
        /// Full paths of every attachment, in the order shown in lstAttach; row i of the list box
        /// always describes _attachments[i], so any change here must be followed by
        /// RefreshAttachList.
        /// </summary>
        private readonly System.Collections.Generic.List<string> _attachments = new System.Collections.Generic.List<string>();
        /// <summary>
        /// Preview bitmaps keyed by file path, loaded on first hover and kept until the form
        /// closes, when OnFormClosed disposes them.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, Image> _previewCache = new System.Collections.Generic.Dictionary<string, Image>();
        private ToolTip _previewTip;
        /// <summary>
        /// Path under the mouse in the attachment list, or null; the tooltip popup and draw
        /// handlers read it to pick which image to show.
        /// </summary>
        private string _hoverPath;
        // 发送节流：5 分钟内最多 3 份
        private const int SEND_LIMIT = 3;
        /// <summary>
        /// Five minutes in milliseconds (300,000); it is converted to ticks below as
        /// SEND_WINDOW_TICKS for comparison with DateTime ticks.
        /// </summary>
        private const long SEND_WINDOW_MS = 5 * 60 * 1000;
        /// <summary>
        /// UTC tick timestamps of recent sends, loaded from disk and pruned to the window whenever
        /// the button refreshes.
        /// </summary>
        private readonly System.Collections.Generic.List<long> _sends = new System.Collections.Generic.List<long>();
        /// <summary>
        /// True from the moment Send hands work to the thread pool until a failure is reported;
        /// while set, RefreshSendButton keeps the button disabled regardless of the throttle.
        /// </summary>
        private bool _sending;
        /// <summary>
        /// Captured once after the button is built so RefreshSendButton can restore the localized
        /// label after a countdown or "sending" state.
        /// </summary>
        private string _sendNormalText;
        private Timer _coolTimer;

        // 允许的附件扩展名（图片 / 视频）
        private static readonly string[] ALLOWED = { ".png", ".jpg", ".jpeg", ".gif", ".bmp", ".webp", ".mp4", ".mov", ".avi", ".mkv", ".wmv", ".webm", ".m4v" };

        /// <summary>
        /// Lays controls out top to bottom with a running y offset: each label-plus-input row
        /// advances 54 pixels, the 140-pixel description box 174, and the attachment block 202,
        /// ending with the send button and hint line inside the 624-pixel height.
        /// </summary>
        public FeedbackForm()
        {
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterParent;
            // 窗口拉高，输入区更舒展
            Size = new Size(440, 624);
            BackColor = ValTheme.BG; DoubleBuffered = true;
            AllowDrop = true; KeyPreview = true;
            BetaUI.ApplyIcon(this);
            // The rounded clip region is computed from the current Width and Height, so it has to
            // come after Size is set; resizing later would leave the old corner shape.
            using (var gp = DrawHelper.RoundRect(new Rectangle(0, 0, Width - 1, Height - 1), 14)) Region = new Region(gp);

            var top = new Panel { Dock = DockStyle.Top, Height = 50, BackColor = ValTheme.TOOLBAR };
            Controls.Add(top);
            top.Controls.Add(BetaUI.Lbl(Lang.T("意见反馈", "Feedback", "意見回饋", "フィードバック", "피드백", "Commentaires", "Feedback", "Comentarios", "Отзыв"), 18, 0, 126, 50, ValTheme.TEXT, ValTheme.F12B));
            var btnFaq = BetaUI.FlatBtn(Lang.T("❓ 常见问题 · 自助解答", "❓ FAQ · self-help", "❓ 常見問題 · 自助解答", "❓ よくある質問", "❓ 자주 묻는 질문", "❓ FAQ", "❓ FAQ", "❓ FAQ", "❓ Частые вопросы"), 244, 32, ValTheme.BTN_BG, ValTheme.ACCENT);
            btnFaq.Location = new Point(146, 9);
            btnFaq.Click += delegate { OpenFaq(); };
            top.Controls.Add(btnFaq);
            var btnX = BetaUI.FlatBtn("✕", 36, 32, ValTheme.BTN_BG, ValTheme.TEXT);
            btnX.Location = new Point(396, 9);
            btnX.Click += delegate { Close(); };
            top.Controls.Add(btnX); BetaUI.MakeDraggable(this, top);

            // Shared left margin, content width and starting y; 22 + 396 leaves a 22-pixel right
            // margin in the 440-pixel window.
            int x = 22, w = 396, y = 64;
            Controls.Add(BetaUI.Lbl(Lang.T("联系邮箱（便于回复你）", "Contact email (for reply)", "聯繫信箱（便於回覆）", "連絡先メール", "연락처 이메일(답변용)", "E-mail de contact", "Kontakt-E-Mail", "Correo de contacto", "Почта для ответа"), x, y, w, 20, ValTheme.TEXT_DIM, ValTheme.F9));
            // 可下拉、也允许手动输入；记住常用邮箱、预填最近一次，点击下拉切换
            cmbContact = new ComboBox { Size = new Size(w, 24), Location = new Point(x, y + 22), BackColor = ValTheme.BG_DARK, ForeColor = ValTheme.TEXT, FlatStyle = FlatStyle.Flat, DropDownStyle = ComboBoxStyle.DropDown, Font = ValTheme.F95, DrawMode = DrawMode.OwnerDrawFixed, ItemHeight = 20 };
            // Owner drawing is needed so dropdown items follow the dark theme; the selected row
            // gets the hover background and accent text.
            cmbContact.DrawItem += delegate(object s, DrawItemEventArgs e)
            {
                try
                {
                    // Index is -1 when the edit portion is drawn with no item, so there is nothing
                    // to paint from Items.
                    if (e.Index < 0) return;
                    bool sel = (e.State & DrawItemState.Selected) == DrawItemState.Selected;
                    using (var bg = new SolidBrush(sel ? ValTheme.BTN_HOVER : ValTheme.BG_DARK)) e.Graphics.FillRectangle(bg, e.Bounds);
                    using (var fg = new SolidBrush(sel ? ValTheme.ACCENT : ValTheme.TEXT))
                        e.Graphics.DrawString(cmbContact.Items[e.Index].ToString(), ValTheme.F9, fg, e.Bounds.X + 4, e.Bounds.Y + 3);
                }
                catch { }
            };
            // Fills the dropdown with remembered addresses and pre-fills the most recent one; any
            // failure reading the book leaves the box empty but usable for typing.
            try { foreach (string em in ContactBook.Items) cmbContact.Items.Add(em); string last = ContactBook.Last; if (!string.IsNullOrEmpty(last)) cmbContact.Text = last; } catch { }
            Controls.Add(cmbContact);
            y += 54;
            Controls.Add(BetaUI.Lbl(Lang.T("问题标题", "Title", "問題標題", "タイトル", "제목", "Titre", "Titel", "Título", "Заголовок"), x, y, w, 20, ValTheme.TEXT_DIM, ValTheme.F9));
            txtTitle = BetaUI.Input("", w, x, y + 22, false); Controls.Add(txtTitle);
            y += 54;
            Controls.Add(BetaUI.Lbl(Lang.T("详细描述（现象 / 复现步骤 / 建议）", "Details (symptom / steps / suggestion)", "詳細描述（現象 / 重現步驟 / 建議）", "詳細（現象 / 再現手順 / 提案）", "상세 내용(현상 / 재현 단계 / 제안)", "Détails (symptôme / étapes / avis)", "Details (Symptom / Schritte / Tipp)", "Detalles (síntoma / pasos / sugerencia)", "Подробно (симптом / шаги / идея)"), x, y, w, 20, ValTheme.TEXT_DIM, ValTheme.F9));
            txtContent = new TextBox { Multiline = true, Size = new Size(w, 140), Location = new Point(x, y + 22), BackColor = ValTheme.BG_DARK, ForeColor = ValTheme.TEXT, BorderStyle = BorderStyle.FixedSingle, Font = ValTheme.F95, ScrollBars = ScrollBars.Vertical };
            Controls.Add(txtContent);
            y += 174;

            // 附件：选择图片/视频，列表展示，支持多选添加与移除
            Controls.Add(BetaUI.Lbl(Lang.T("附件（可选 · 可拖拽文件到窗口 / Ctrl+V 粘贴剪贴板图片）", "Attachments (optional; drag files in, or Ctrl+V to paste an image)", "附件（可選 · 可拖曳檔案到視窗 / Ctrl+V 貼上剪貼簿圖片）", "添付（任意 · ファイルをドラッグ / Ctrl+V で画像貼り付け）", "첨부(선택 · 파일 드래그 / Ctrl+V 이미지 붙여넣기)", "Pièces jointes (glisser-déposer, ou Ctrl+V pour coller une image)", "Anhänge (Dateien ziehen oder Strg+V zum Einfügen)", "Adjuntos (arrastra archivos o Ctrl+V para pegar imagen)", "Вложения (перетащите файлы или Ctrl+V для вставки)"), x, y, w, 20, ValTheme.TEXT_DIM, ValTheme.F9));
            var btnAdd = BetaUI.FlatBtn(Lang.T("📎 添加文件", "📎 Add file", "📎 新增檔案", "📎 ファイル追加", "📎 파일 추가", "📎 Ajouter", "📎 Datei", "📎 Añadir", "📎 Файл"), 130, 34, ValTheme.BTN_BG, ValTheme.TEXT);
            btnAdd.Location = new Point(x, y + 24);
            btnAdd.Click += delegate { AddFiles(); };
            Controls.Add(btnAdd);
            var btnPaste = BetaUI.FlatBtn(Lang.T("📋 粘贴图片", "📋 Paste image", "📋 貼上圖片", "📋 画像を貼付", "📋 이미지 붙여넣기", "📋 Coller image", "📋 Einfügen", "📋 Pegar imagen", "📋 Вставить"), 130, 34, ValTheme.BTN_BG, ValTheme.TEXT);
            btnPaste.Location = new Point(x + 136, y + 24);
            btnPaste.Click += delegate { PasteImage(); };
            Controls.Add(btnPaste);
            var btnShot = BetaUI.FlatBtn(Lang.T("📷 截屏", "📷 Screenshot", "📷 截圖", "📷 スクショ", "📷 스크린샷", "📷 Capture", "📷 Screenshot", "📷 Captura", "📷 Скриншот"), 124, 34, ValTheme.BTN_BG, ValTheme.TEXT);
            btnShot.Location = new Point(x + 272, y + 24);
            btnShot.Click += delegate { CaptureScreen(); };
            Controls.Add(btnShot);
            // One selection at a time, since RemoveSelected reads only SelectedIndex.
            lstAttach = new ListBox { Location = new Point(x, y + 66), Size = new Size(w, 100), BackColor = ValTheme.BG_DARK, ForeColor = ValTheme.TEXT, BorderStyle = BorderStyle.FixedSingle, Font = ValTheme.F9, IntegralHeight = false, SelectionMode = SelectionMode.One };
            Controls.Add(lstAttach);
            // 自绘悬浮预览：鼠标悬停到图片附件上时弹出缩略图（视频不预览）
            _previewTip = new ToolTip(); _previewTip.OwnerDraw = true; _previewTip.InitialDelay = 350; _previewTip.ReshowDelay = 120;
            // Popup sizes the tooltip to the hovered image and Draw paints it; both read
            // _hoverPath set by OnListMouseMove.
            _previewTip.Popup += OnTipPopup;
            _previewTip.Draw += OnTipDraw;
            lstAttach.MouseMove += OnListMouseMove;
            // Clearing _hoverPath here means re-entering the same row still counts as a change in
            // OnListMouseMove and re-arms the tooltip.
            lstAttach.MouseLeave += delegate { _hoverPath = null; try { _previewTip.Hide(lstAttach); } catch { } };
            lblAttachSize = BetaUI.Lbl("", x, y + 172, 250, 20, ValTheme.TEXT_DIM, ValTheme.F85);
            Controls.Add(lblAttachSize);
            var btnClear = BetaUI.FlatBtn(Lang.T("移除选中", "Remove", "移除選中", "選択を削除", "선택 제거", "Retirer", "Entfernen", "Quitar", "Убрать"), 110, 28, ValTheme.BTN_BG, ValTheme.TEXT);
            btnClear.Location = new Point(x + 286, y + 170);
            btnClear.Click += delegate { RemoveSelected(); };
            Controls.Add(btnClear);

            y += 202;

            // 发送按钮（通往作者）
            btnSend = BetaUI.FlatBtn(Lang.T("发送反馈到作者邮箱", "Send Feedback to Author", "發送反饋到作者信箱", "作者へフィードバック送信", "작성자에게 피드백 보내기", "Envoyer à l'auteur", "An Autor senden", "Enviar al autor", "Отправить автору"), w, 44, ValTheme.ACCENT, ValTheme.ON_ACCENT);
            btnSend.Location = new Point(x, y);
            btnSend.Click += delegate { Send(); };
            Controls.Add(btnSend);
            // Saved before InitCooldown may overwrite the button text with a countdown.
            _sendNormalText = btnSend.Text;
            {
                // The hint reflects the delivery path Send will take: server submission when
                // FeedbackSubmitter is enabled, otherwise AI screening if AiReviewer is
                // configured, otherwise a generic screening message.
                var hint = BetaUI.Lbl(FeedbackSubmitter.Enabled ? Lang.T("提交后将发送给作者（服务端会自动筛选）", "Submitted to the author (screened server-side)", "提交後將發送給作者（伺服器端自動篩選）", "作者へ送信されます（サーバー側で選別）", "작성자에게 전송됩니다(서버에서 선별)", "Envoyé à l'auteur (filtré côté serveur)", "Wird an den Autor gesendet (serverseitig gefiltert)", "Se envía al autor (filtrado en servidor)", "Отправляется автору (фильтр на сервере)") : (AiReviewer.Configured ? Lang.T("提交后先经 AI 预审，有价值的反馈再发送给作者", "AI screens it first; only useful feedback reaches the author", "提交後先經 AI 預審，有價值的反饋再發送給作者", "AIがまず確認し、有用なフィードバックのみ作者へ送信", "AI가 먼저 검토한 뒤 유용한 피드백만 작성자에게 전송", "Vérification IA d'abord ; seuls les retours utiles sont envoyés", "Zuerst KI-Prüfung, nur nützliches Feedback erreicht den Autor", "Primero revisión IA; solo lo útil llega al autor", "Сначала проверка ИИ; автору идёт только полезное") : Lang.T("提交后经初步筛选，有价值的反馈将发送给作者", "Screened first; valuable feedback reaches the author", "提交後經初步篩選，有價值的反饋將發送給作者", "まず選別し、有用なフィードバックを作者へ送信", "먼저 선별한 뒤 유용한 피드백을 작성자에게 전송", "Filtré d'abord ; les retours utiles sont envoyés", "Zuerst gefiltert, nützliches Feedback geht an den Autor", "Filtrado primero; lo útil llega al autor", "Сначала фильтр; автору идёт только полезное")), x, y + 50, w, 20, ValTheme.TEXT_DIM, ValTheme.F8);
                hint.TextAlign = ContentAlignment.MiddleCenter; Controls.Add(hint);
            }
            // The same drop handlers go on the form and each input so a file dropped anywhere over
            // the dialog is accepted, not only on empty form background.
            AttachDrop(this); AttachDrop(lstAttach); AttachDrop(txtContent); AttachDrop(txtTitle); AttachDrop(cmbContact);
            // KeyPreview lets the form see Ctrl+V first; when a text box or combo box has focus
            // the keystroke is left alone so normal text paste still works there.
            KeyDown += delegate(object s, KeyEventArgs e)
            {
                if (e.Control && e.KeyCode == Keys.V && !(ActiveControl is TextBox) && !(ActiveControl is ComboBox))
                { PasteImage(); e.Handled = true; }
            };
            // Runs once with an empty list so the size label shows "0 B / 20.0 MB" from the start.
            RefreshAttachList();
            // Must run after btnSend and _sendNormalText exist, because it immediately refreshes
            // the button against any sends loaded from disk.
            InitCooldown();
            BetaUI.FadeIn(this);
        }

        // 打开 FAQ
        private void OpenFaq()
        {
            // Modal over this form; any failure opening the FAQ is swallowed so the feedback
            // dialog stays open.
            try { using (var f = new FaqForm(true)) f.ShowDialog(this); }
            catch { }
        }

        // 只接受常用图片 / 视频扩展名
        private static bool IsAllowed(string path)
        {
            try
            {
                // Comparison is case-insensitive through the lowercase conversion, so "SHOT.PNG"
                // passes; a path with no extension yields an empty string and is rejected.
                string ext = System.IO.Path.GetExtension(path).ToLowerInvariant();
                foreach (string a in ALLOWED) if (ext == a) return true;
            }
            catch { }
            return false;
        }

        // 让某个控件也接受拖入文件
        private void AttachDrop(Control c)
        {
            try
            {
                if (c == null) return;
                c.AllowDrop = true;
                c.DragEnter += delegate(object s, DragEventArgs e)
                {
                    // Only file drops get the Copy effect; text or other payloads leave the effect
                    // at None and the cursor shows the drop as refused.
                    try { if (e.Data != null && e.Data.GetDataPresent(DataFormats.FileDrop)) e.Effect = DragDropEffects.Copy; } catch { }
                };
                c.DragDrop += delegate(object s, DragEventArgs e)
                {
                    // A non-file payload casts to null, which AddPaths treats as nothing to add.
                    try { AddPaths(e.Data.GetData(DataFormats.FileDrop) as string[]); } catch { }
                };
            }
            catch { }
        }

        // 添加路径（已做类型过滤 + 去重）
        private void AddPaths(string[] paths)
        {
            try
            {
                // Null or empty input returns without refreshing the list.
                if (paths == null || paths.Length == 0) return;
                foreach (string p in paths)
                {
                    try
                    {
                        // Each path is checked on its own, so one missing or disallowed file in a
                        // multi-file drop skips only that file.
                        if (string.IsNullOrEmpty(p) || !System.IO.File.Exists(p) || !IsAllowed(p)) continue;
                        // Duplicates are ignored, so dropping the same file twice keeps one entry;
                        // a video's extracted frame is still added even if the video itself was
                        // already present.
                        if (!_attachments.Contains(p)) _attachments.Add(p);
                        // 视频附件附带抽出的一张画面
                        if (VideoThumb.IsVideo(p))
                        {
                            // The frame file is added as its own attachment right after the video;
                            // an empty result means no frame and nothing extra is added.
                            string th = VideoThumb.TryCreate(p);
                            if (!string.IsNullOrEmpty(th) && !_attachments.Contains(th)) _attachments.Add(th);
                        }
                    }
                    catch { }
                }
                RefreshAttachList();
            }
            catch { }
        }

        // 添加附件：多选（图片 / 视频）
        private void AddFiles()
        {
            try
            {
                using (var dlg = new OpenFileDialog())
                {
                    dlg.Multiselect = true;
                    dlg.Title = Lang.T("选择图片或视频", "Select image or video", "選擇圖片或影片", "画像または動画を選択", "이미지 또는 동영상 선택", "Choisir une image/vidéo", "Bild oder Video wählen", "Elegir imagen o vídeo", "Выбрать фото или видео");
                    dlg.Filter = Lang.T("图片和视频", "Images and videos", "圖片和影片", "画像と動画", "이미지 및 동영상", "Images et vidéos", "Bilder und Videos", "Imágenes y vídeos", "Фото и видео") + "|*.png;*.jpg;*.jpeg;*.gif;*.bmp;*.webp;*.mp4;*.mov;*.avi;*.mkv;*.wmv;*.webm;*.m4v|" + Lang.T("图片", "Images", "圖片", "画像", "이미지", "Images", "Bilder", "Imágenes", "Фото") + "|*.png;*.jpg;*.jpeg;*.gif;*.bmp;*.webp|" + Lang.T("视频", "Videos", "影片", "動画", "동영상", "Vidéos", "Videos", "Vídeos", "Видео") + "|*.mp4;*.mov;*.avi;*.mkv;*.wmv;*.webm;*.m4v|" + Lang.T("所有文件", "All files", "所有檔案", "すべてのファイル", "모든 파일", "Tous les fichiers", "Alle Dateien", "Todos los archivos", "Все файлы") + "|*.*";
                    if (dlg.ShowDialog(this) == DialogResult.OK) AddPaths(dlg.FileNames);
                }
            }
            catch { }
        }

        // 粘贴剪贴板里的图片（Ctrl+V / 按钮）：存成 PNG 后加入附件
        private void PasteImage()
        {
            try
            {
                // Shows a notice and stops when the clipboard holds no image, for both the button
                // and the Ctrl+V route.
                if (!Clipboard.ContainsImage())
                {
                    using (var cm = new CustomMessageBox(Lang.T("提示", "Notice", "提示", "お知らせ", "알림", "Info", "Hinweis", "Aviso", "Уведомление"), Lang.T("剪贴板里没有图片（可先截屏或复制一张图片）", "No image in clipboard (copy a screenshot first)", "剪貼簿裡沒有圖片（可先截圖或複製圖片）", "クリップボードに画像がありません", "클립보드에 이미지가 없습니다", "Aucune image dans le presse-papiers", "Kein Bild in der Zwischenablage", "No hay imagen en el portapapeles", "В буфере нет изображения")))
                        cm.ShowDialog(this);
                    return;
                }
                // The clipboard image is redrawn into a new Bitmap and written as PNG, so the
                // attachment is a real file on disk like every other entry.
                Image img = Clipboard.GetImage();
                if (img == null) return;
                string dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "ResSync");
                if (!System.IO.Directory.Exists(dir)) System.IO.Directory.CreateDirectory(dir);
                // The name is stamped to the millisecond, so two pastes in the same second each
                // keep their own file.
                string path = System.IO.Path.Combine(dir, "clipboard_" + DateTime.Now.ToString("yyyyMMdd_HHmmss_fff") + ".png");
                // The copy is disposed after saving and the clipboard image right after, so
                // neither holds GDI resources once the file exists.
                using (var bmp = new Bitmap(img)) bmp.Save(path, System.Drawing.Imaging.ImageFormat.Png);
                img.Dispose();
                _attachments.Add(path); RefreshAttachList();
            }
            catch { }
        }

        // 截屏（独立命令）：先隐藏本窗口，再截取屏幕区域
        private void CaptureScreen()
        {
            // Recorded before hiding so the finally block only re-shows a form that was visible to
            // begin with.
            bool wasVisible = Visible;
            try
            {
                // Hide, pump pending messages so the hidden window is actually repainted away,
                // then wait 220 ms so the capture overlay does not pick up this dialog.
                if (wasVisible) Hide();
                System.Windows.Forms.Application.DoEvents();
                System.Threading.Thread.Sleep(220);
                using (var cap = new ScreenCaptureForm())
                {
                    // A cancelled capture or one with no image adds nothing.
                    if (cap.ShowDialog() == DialogResult.OK && cap.Shot != null)
                    {
                        string dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "ResSync");
                        if (!System.IO.Directory.Exists(dir)) System.IO.Directory.CreateDirectory(dir);
                        string path = System.IO.Path.Combine(dir, "screenshot_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".png");
                        cap.Shot.Save(path, System.Drawing.Imaging.ImageFormat.Png);
                        // The capture bitmap is disposed once saved; the attachment from then on
                        // is only the PNG path.
                        cap.Shot.Dispose();
                        _attachments.Add(path); RefreshAttachList();
                    }
                }
            }
            catch { }
            finally { if (wasVisible) { Show(); Activate(); } }
        }

        /// <summary>
        /// Removes the attachment at the list box's selected row, which matches _attachments by
        /// index; with nothing selected (index -1) nothing happens.
        /// </summary>
        private void RemoveSelected()
        {
            try
            {
                int i = lstAttach.SelectedIndex;
                if (i >= 0 && i < _attachments.Count) { _attachments.RemoveAt(i); RefreshAttachList(); }
            }
            catch { }
        }

        // ===== 图片附件悬浮预览 =====
        // 这些格式能按缩略图渲染出来
        private static bool IsPreviewable(string path)
        {
            try
            {
                if (string.IsNullOrEmpty(path)) return false;
                // Names containing "_thumb_" count as previewable whatever their extension, the
                // same marker RefreshAttachList uses to label video covers.
                if (System.IO.Path.GetFileName(path).IndexOf("_thumb_", StringComparison.Ordinal) >= 0) return true; // 视频截帧
                string ext = System.IO.Path.GetExtension(path).ToLowerInvariant();
                return ext == ".png" || ext == ".jpg" || ext == ".jpeg" || ext == ".gif" || ext == ".bmp" || ext == ".webp";
            }
            catch { return false; }
        }

        // 缩略图（缓存）。复制出一份像素，不让 Image 和原文件句柄挂钩。
        private Image GetPreviewImage(string path)
        {
            try
            {
                // Videos and missing files return null, which makes OnTipPopup cancel the tooltip.
                if (!IsPreviewable(path) || !System.IO.File.Exists(path)) return null;
                Image cached;
                // A cached image is returned as is; the cache is never refreshed, so a file
                // changed on disk after its first hover keeps its old preview.
                if (_previewCache.TryGetValue(path, out cached)) return cached;
                Image copy;
                // The image is decoded from a stream and copied into a new Bitmap before the
                // stream closes, because an Image made from a stream needs that stream to stay
                // open; the copy keeps no hold on the file.
                using (var fs = new System.IO.FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read))
                using (var raw = Image.FromStream(fs)) copy = new Bitmap(raw);
                _previewCache[path] = copy;
                return copy;
            }
            catch { return null; }
        }

        // 鼠标在附件上悬停 → 记下当前项的文件并弹出预览
        private void OnListMouseMove(object sender, MouseEventArgs e)
        {
            try
            {
                // IndexFromPoint returns -1 below the last row, which maps to a null path and
                // hides the preview.
                int idx = lstAttach.IndexFromPoint(e.Location);
                string path = (idx >= 0 && idx < _attachments.Count) ? _attachments[idx] : null;
                // Moving within the same row keeps the current tooltip instead of resetting it on
                // every mouse move.
                if (path == _hoverPath) return; // 没换行就不重弹
                // A single space gives the tooltip non-empty text so it will pop up and be
                // owner-drawn; an empty string removes it, which is how non-image rows and blank
                // space get no preview.
                _hoverPath = path;
                // 每次重弹先收掉上一张，再按内容决定要不要显示本项
                _previewTip.SetToolTip(lstAttach, IsPreviewable(path) ? " " : "");
            }
            catch { }
        }

        // 按图片比例定尺寸（最大 260）
        private void OnTipPopup(object sender, PopupEventArgs e)
        {
            try
            {
                // Cancelling the popup when no image loads prevents an empty one-space tooltip
                // from appearing.
                Image img = GetPreviewImage(_hoverPath);
                if (img == null) { e.Cancel = true; return; }
                // Width is capped at 260 and height scaled to match; if that height still exceeds
                // 260, height is capped and width rescaled. For 800×600 that gives 260×195; for
                // 300×900 it gives 86×260. Six pixels are added for the 3-pixel frame on each
                // side.
                int w = img.Width > 260 ? 260 : img.Width;
                int h = (int)((double)img.Height * w / img.Width);
                if (h > 260) { h = 260; w = (int)(img.Width * 260.0 / img.Height); }
                e.ToolTipSize = new Size(w + 6, h + 6);
            }
            catch { e.Cancel = true; }
        }

        /// <summary>
        /// Paints the card background, the image inset by 3 pixels to fill the size chosen in
        /// OnTipPopup, and a one-pixel border.
        /// </summary>
        private void OnTipDraw(object sender, DrawToolTipEventArgs e)
        {
            try
            {
                // The background is filled first so the frame area is themed even if the image
                // cannot be loaded.
                using (var bg = new SolidBrush(ValTheme.CARD)) e.Graphics.FillRectangle(bg, e.Bounds);
                Image img = GetPreviewImage(_hoverPath);
                if (img == null) return;
                e.Graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                e.Graphics.DrawImage(img, new Rectangle(e.Bounds.X + 3, e.Bounds.Y + 3, e.Bounds.Width - 6, e.Bounds.Height - 6));
                using (var bp = new Pen(ValTheme.BORDER)) e.Graphics.DrawRectangle(bp, e.Bounds.X, e.Bounds.Y, e.Bounds.Width - 1, e.Bounds.Height - 1);
            }
            catch { }
        }

        /// <summary>
        /// Releases the cached preview bitmaps and the tooltip before the base close handling.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            try
            {
                // Each image is disposed separately so one failure does not leave the rest
                // undisposed.
                foreach (var img in _previewCache.Values) { try { img.Dispose(); } catch { } }
                _previewCache.Clear();
                if (_previewTip != null) { _previewTip.Dispose(); _previewTip = null; }
            }
            catch { }
            base.OnFormClosed(e);
        }

        /// <summary>
        /// Rebuilds the list from _attachments in order, one row per path, and sums file sizes for
        /// the footer label.
        /// </summary>
        private void RefreshAttachList()
        {
            try
            {
                // Wrapping the rebuild in BeginUpdate/EndUpdate avoids repainting the list once
                // per added row.
                lstAttach.BeginUpdate();
                lstAttach.Items.Clear();
                long total = 0;
                foreach (string p in _attachments)
                {
                    // An unreadable or deleted file counts as 0 bytes in both its row and the
                    // total rather than aborting the refresh.
                    long len = 0; try { len = new System.IO.FileInfo(p).Length; } catch { }
                    total += len;
                    string name = System.IO.Path.GetFileName(p);
                    // 视频抽出的那张画面对用户是内部实现：改写成“视频封面”
                    if (name.IndexOf("_thumb_", StringComparison.Ordinal) >= 0) name = "🖼 " + Lang.T("视频封面：", "video cover: ", "影片封面：", "動画カバー: ", "동영상 커버: ", "aperçu : ", "Vorschaubild: ", "miniatura: ", "обложка: ") + name;
                    // Rows are display text only; code that needs the path goes back to
                    // _attachments by the same index.
                    lstAttach.Items.Add(name + "   (" + Human(len) + ")");
                }
                lstAttach.EndUpdate();
                lblAttachSize.Text = Lang.T("附件 ", "Files ", "附件 ", "添付 ", "첨부 ", "Fichiers ", "Dateien ", "Archivos ", "Файлы ") + _attachments.Count + " · " + Human(total) + " / " + Human(MAX_TOTAL);
                // The footer switches to the accent color once the total passes the 20 MB cap that
                // Send enforces, warning before the user tries to send.
                lblAttachSize.ForeColor = total > MAX_TOTAL ? ValTheme.ACCENT : ValTheme.TEXT_DIM;
            }
            catch { }
        }

        /// <summary>
        /// Formats a byte count with binary units and one decimal: 512 gives "512 B", 1536 gives
        /// "1.5 KB", 20,971,520 gives "20.0 MB".
        /// </summary>
        private static string Human(long bytes)
        {
            try
            {
                if (bytes < 1024) return bytes + " B";
                if (bytes < 1024 * 1024) return (bytes / 1024.0).ToString("0.0") + " KB";
                return (bytes / 1024.0 / 1024.0).ToString("0.0") + " MB";
            }
            catch { return bytes + " B"; }
        }

        // ===== 发送节流（5 分钟内最多 3 份）=====
        private static readonly long SEND_WINDOW_TICKS = SEND_WINDOW_MS * TimeSpan.TicksPerMillisecond;

        // 记录持久化到 %APPDATA%，关掉窗口重开也照样吃额度（记录的是 UTC ticks）
        private static string CooldownPath()
        {
            try
            {
                string dir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ResSync");
                if (!System.IO.Directory.Exists(dir)) System.IO.Directory.CreateDirectory(dir);
                return System.IO.Path.Combine(dir, "feedback_cooldown.txt");
            }
            catch { return null; }
        }

        /// <summary>
        /// Loads earlier send times, then starts a one-second timer so a throttle countdown ticks
        /// down and the button re-enables itself once the window passes.
        /// </summary>
        private void InitCooldown()
        {
            try
            {
                LoadSends();
                _coolTimer = new Timer { Interval = 1000 };
                _coolTimer.Tick += delegate { RefreshSendButton(); };
                _coolTimer.Start();
                // The timer is stopped on close so its Tick no longer touches the disposed button.
                FormClosed += delegate { try { if (_coolTimer != null) _coolTimer.Stop(); } catch { } };
                RefreshSendButton();
            }
            catch { }
        }

        // 读取仍在有效期内的发送记录
        private void LoadSends()
        {
            try
            {
                // The list is cleared first so a missing or unreadable file leaves no sends, which
                // means no throttling.
                _sends.Clear();
                string path = CooldownPath();
                if (path == null || !System.IO.File.Exists(path)) return;
                long now = DateTime.UtcNow.Ticks;
                foreach (string line in System.IO.File.ReadAllLines(path))
                {
                    long t;
                    // Keeps only parseable timestamps inside the last five minutes; entries more
                    // than one minute in the future are also dropped, so a clock set back cannot
                    // lock the button with far-future entries.
                    if (long.TryParse(line.Trim(), out t) && t > now - SEND_WINDOW_TICKS && t <= now + TimeSpan.TicksPerMinute)
                        _sends.Add(t);
                }
            }
            catch { }
        }

        // 把记录写回文件
        private void SaveSends()
        {
            try
            {
                string path = CooldownPath();
                if (path == null) return;
                // The file is rewritten in full with one tick value per line, the format LoadSends
                // parses.
                var lines = new string[_sends.Count];
                for (int i = 0; i < _sends.Count; i++) lines[i] = _sends[i].ToString();
                System.IO.File.WriteAllLines(path, lines);
            }
            catch { }
        }

        /// <summary>
        /// Appends the current UTC time, prunes entries older than the window and persists, so
        /// reopening the form still sees this send.
        /// </summary>
        private void RecordSend()
        {
            try
            {
                long now = DateTime.UtcNow.Ticks;
                _sends.Add(now);
                // Pruning on every record keeps the file from growing beyond the sends inside one
                // window.
                long cut = now - SEND_WINDOW_TICKS;
                _sends.RemoveAll(delegate(long t) { return t < cut; });
                SaveSends();
            }
            catch { }
        }

        /// <summary>
        /// Decides the send button's state: disabled with a sending label while a send is in
        /// flight, disabled with a countdown when three or more sends fall inside the window, and
        /// enabled otherwise.
        /// </summary>
        private void RefreshSendButton()
        {
            try
            {
                if (btnSend == null) return;
                if (_sending) { btnSend.Enabled = false; btnSend.Text = Lang.T("发送中...", "Sending...", "發送中...", "送信中...", "전송 중...", "Envoi...", "Senden...", "Enviando...", "Отправка..."); return; }
                long now = DateTime.UtcNow.Ticks;
                // Drops expired entries on every tick so the count falls as the oldest send ages
                // out.
                _sends.RemoveAll(delegate(long t) { return t < now - SEND_WINDOW_TICKS; });
                if (_sends.Count >= SEND_LIMIT)
                {
                    // After sorting, the entry SEND_LIMIT places from the end is the one whose
                    // expiry brings the count below the limit. With sends at 0 s, 60 s and 120 s
                    // and now at 200 s, ready is 300 s, 100 s remain, shown as "1:40".
                    _sends.Sort();
                    long readyUtc = _sends[_sends.Count - SEND_LIMIT] + SEND_WINDOW_TICKS;
                    long left = readyUtc - now;
                    if (left < 0) left = 0;
                    // Rounded up so the label reads 0:01 rather than 0:00 during the last partial
                    // second.
                    int secs = (int)Math.Ceiling(left / (double)TimeSpan.TicksPerSecond);
                    btnSend.Enabled = false;
                    btnSend.Text = Lang.T("发送太频繁，请稍后再试", "Too frequent, please wait", "發送太頻繁，請稍後再試", "送信が多すぎます。しばらくお待ちください", "너무 자주 보냈습니다. 잠시 후 다시 시도하세요", "Trop de messages, patientez", "Zu häufig, bitte warten", "Demasiado frecuente, espera", "Слишком часто, подождите") + " · " + (secs / 60) + ":" + (secs % 60).ToString("00");
                }
                else { btnSend.Enabled = true; btnSend.Text = _sendNormalText; }
            }
            catch { }
        }

        /// <summary>
        /// Validates on the UI thread, reserves a throttle slot, then does the slow delivery on the
        /// thread pool and reports back through BeginInvoke.
        /// </summary>
        private void Send()
        {
            string title = txtTitle.Text.Trim();
            string content = txtContent.Text.Trim();
            // Title may be empty, but the description must have at least three characters after
            // trimming.
            if (content.Length < 3)
            {
                using (var cm = new CustomMessageBox(Lang.T("提示", "Notice", "提示", "お知らせ", "알림", "Info", "Hinweis", "Aviso", "Уведомление"), Lang.T("请先填写反馈内容（至少几个字）", "Please write some feedback first", "請先填寫反饋內容", "フィードバック内容を入力してください", "피드백 내용을 입력하세요", "Veuillez écrire un retour", "Bitte Feedback eingeben", "Escribe tu comentario", "Сначала введите текст")))
                    cm.ShowDialog(this);
                return;
            }
            string contact = cmbContact.Text.Trim();
            if (contact.Length > 0 && (contact.IndexOf('@') < 1 || contact.LastIndexOf('.') < contact.IndexOf('@') + 2 || contact.IndexOf(' ') >= 0))
            {
                using (var cm = new CustomMessageBox(Lang.T("提示", "Notice", "提示", "お知らせ", "알림", "Info", "Hinweis", "Aviso", "Уведомление"), Lang.T("联系邮箱格式不正确（可留空不填）", "Invalid contact email (or leave it empty)", "聯繫信箱格式不正確（可留空）", "連絡先メールの形式が不正（空欄可）", "연락처 이메일 형식 오류(비워둬도 됨)", "E-mail de contact invalide (facultatif)", "Kontakt-E-Mail ungültig (optional)", "Correo de contacto no válido (opcional)", "Неверная почта для связи (можно оставить пустым)")))
                    cm.ShowDialog(this);
                return;
            }
            // The address is remembered as soon as it passes validation, before delivery is
            // attempted.
            if (contact.Length > 0) ContactBook.Remember(contact);
            // 发送前校验附件大小（邮箱一般限制 ~25MB）
            long total = 0;
            // Sizes are re-read from disk here rather than taken from the list label, since files
            // may have changed since the last refresh.
            foreach (string p in _attachments) { try { total += new System.IO.FileInfo(p).Length; } catch { } }
            if (total > MAX_TOTAL)
            {
                using (var cm = new CustomMessageBox(Lang.T("附件过大", "Attachments too large", "附件過大", "添付が大きすぎます", "첨부 용량 초과", "Pièces jointes trop volumineuses", "Anhänge zu groß", "Adjuntos demasiado grandes", "Вложения слишком большие"), Lang.T("附件总大小超过 20MB，邮件可能发不出去。请精简后再试（视频建议压缩或剪辑）。", "Total attachments exceed 20MB; the mail may fail. Please trim them (compress or cut videos).", "附件總大小超過 20MB，郵件可能發不出去。請精簡後再試（影片建議壓縮或剪輯）。", "添付の合計が20MBを超えています。圧縮・編集してから再試行してください。", "첨부 합계가 20MB를 넘습니다. 압축하거나 잘라낸 뒤 다시 시도하세요.", "Les pièces jointes dépassent 20 Mo. Compressez ou coupez la vidéo.", "Anhänge über 20 MB. Bitte komprimieren oder kürzen.", "Los adjuntos superan 20 MB. Comprime o recorta el vídeo.", "Вложения больше 20 МБ. Сожмите или обрежьте видео.")))
                    cm.ShowDialog(this);
                return;
            }
            // A snapshot array is passed to the worker so later edits to _attachments on the UI
            // thread cannot change what is sent.
            string[] attachments = _attachments.ToArray();
            // 节流：离开 UI 线程前占位，防止重复提交绕过发送上限
            _sending = true;
            // Setting _sending and recording the send before the worker starts disables the button
            // at once, so a quick second click cannot start another send; the recorded time stays
            // counted toward the limit even if delivery then fails.
            RecordSend();
            RefreshSendButton();
            // Everything inside this delegate runs off the UI thread; only the BeginInvoke
            // callback touches controls.
            System.Threading.ThreadPool.QueueUserWorkItem(delegate
            {
                // 发送前先经 AI 预审：只有判定「有用」才发给作者；没用的只归档本地，
                // 既过滤掉垃圾邮件，也不浪费作者的处理时间。AI 不可用或未给出判定 → 照常发送。
                string err = null;
                bool archived = false;
                // With server submission enabled the text and attachments go straight to the
                // submitter, and its error string, if any, decides failure.
                if (FeedbackSubmitter.Enabled)
                {
                    // 启用服务端提交时由服务端处理筛选与投递，客户端不做预审
                    err = FeedbackSubmitter.Submit(contact, title, content, attachments);
                }
                else
                {
                // Without server submission the AI review runs first; it can block, which is why
                // this code runs on the thread pool.
                var review = AiReviewer.Review(title, content);
                // Only a definite "not useful" verdict stops delivery; a null review or one
                // without a verdict is mailed as normal.
                bool useful = review == null || !review.Judged || review.Useful;
                if (useful) err = MailService.SendFeedback(contact, title, content, review, attachments);
                else
                {
                    // Archived feedback leaves err null, so the UI reports it as archived rather
                    // than failed.
                    archived = true;
                    AiReviewer.Archive(contact, title, content, review);
                    // 设了归档邮箱：被 AI 过滤掉的也送过去（带判定原因），作者能看到是哪些没转发、为什么
                    if (MailService.HasArchiveTarget) MailService.SendArchive(contact, title, content, review);
                }
                }
                try
                {
                    // BeginInvoke hands the result to the UI thread; if the form's handle is
                    // already gone the call throws and the catch drops the result.
                    BeginInvoke((Action)(delegate
                    {
                        // The form may have been closed while the worker ran, so nothing is shown
                        // on a disposed form.
                        if (IsDisposed) return;
                        // On failure _sending is cleared so the button can return to normal or
                        // show a countdown, and the form stays open for a retry.
                        if (err != null)
                        {
                            _sending = false;
                            RefreshSendButton();
                            using (var cm = new CustomMessageBox(Lang.T("发送失败", "Failed", "發送失敗", "送信失敗", "전송 실패", "Échec", "Fehler", "Error", "Сбой"), err)) cm.ShowDialog(this);
                        }
                        else if (archived)
                        {
                            // The archived case closes the form after the notice, the same as a
                            // successful send.
                            using (var cm = new CustomMessageBox(Lang.T("已归档，未发送", "Archived, not sent", "已歸檔，未發送", "アーカイブのみ（未送信）", "보관됨(전송 안 됨)", "Archivé, non envoyé", "Archiviert, nicht gesendet", "Archivado, no enviado", "В архив, не отправлено"), Lang.T("AI 预审判定这条反馈为无用/垃圾，邮件没有发送（已记录到本地归档）。请把具体现象或复现步骤写清楚后重试。", "AI marked this feedback as not useful, so no email was sent (archived locally). Please describe the symptom or steps and retry.", "AI 預審判定這條反饋為無用/垃圾，郵件沒有發送（已記錄到本地歸檔）。請把具體現象或重現步驟寫清楚後重試。", "AI がこのフィードバックを不要と判定したため、メールは送信されませんでした。現象や再現手順を詳しく書いて再試行してください。", "AI가 이 피드백을 불필요로 판단해 메일을 보내지 않았습니다. 증상이나 재현 절차를 자세히 적고 다시 시도하세요.", "L'IA a jugé ce retour inutile : aucun e-mail envoyé (archivé localement). Décrivez le symptôme et réessayez.", "Die KI hielt das Feedback für unbrauchbar: keine E-Mail gesendet (lokal archiviert). Bitte Symptom/Schritte beschreiben.", "La IA consideró el comentario inútil: no se envió (archivado local). Describe el síntoma y reintenta.", "ИИ счёл отзыв бесполезным: письмо не отправлено (в локальном архиве). Опишите симптом и повторите."))) cm.ShowDialog(this); Close();
                        }
                        else
                        {
                            using (var cm = new CustomMessageBox(Lang.T("发送成功", "Sent", "發送成功", "送信成功", "전송 성공", "Envoyé", "Gesendet", "Enviado", "Отправлено"), Lang.T("感谢反馈，作者会尽快查看并回复。", "Thanks! The author will review and reply soon.", "感謝反饋，作者會盡快回覆。", "ありがとうございます。早めに確認します。", "피드백 감사합니다. 빠르게 확인하겠습니다.", "Merci, l'auteur répondra vite.", "Danke, der Autor meldet sich bald.", "Gracias, el autor responderá pronto.", "Спасибо! Автор скоро ответит."))) cm.ShowDialog(this);
                            // On success _sending is never cleared; the form closes, and the
                            // recorded send remains on disk toward the limit.
                            Close();
                        }
                    }));
                }
                catch { }
            });
        }
    }
}

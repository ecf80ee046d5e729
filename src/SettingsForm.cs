/*
 * Builds a borderless, themed settings dialog. Four tab buttons on the left switch between four
 * pages (general, display, resolution, about), and each page slides into a shared viewport. Public
 * properties read and write the page controls directly, and most fall back to a fixed value when a
 * control is null. The Save button validates the resolution boxes, stores the manual resolution
 * and config path through GameDetector, and closes the dialog with OK. Theme change, monitor
 * enable/disable, config export/import and clearing manual settings act at once rather than
 * waiting for Save. The About page also runs an update check: it polls several sources in
 * parallel, downloads a replacement executable behind a progress window, and hands the file swap
 * to a batch script before the application exits.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Windows.Forms;
using System.Net;
using System.Collections.Generic;

namespace ResSync
{
    /// <summary>
    /// Modal settings dialog whose controls are all created in the constructor; the fields below
    /// are filled there, and the accessors still guard against null.
    /// </summary>
    public class SettingsForm : Form
    {
        /// <summary>
        /// Shown on the About page and compared with the fetched version in CheckForUpdate;
        /// IsNewerVersion strips the leading 'V' before comparing.
        /// </summary>
        private const string CURRENT_VERSION = "V1.1";
        /// <summary>
        /// Manual game resolution boxes: both blank means automatic, and otherwise both must hold
        /// an in-range pair for Save to accept them.
        /// </summary>
        private TextBox txtManualW;
        private TextBox txtManualH;
        /// <summary>
        /// Config path box; Save stores its trimmed text, or clears the stored path when it is
        /// blank.
        /// </summary>
        private TextBox txtConfigPath;
        /// <summary>
        /// Original desktop resolution boxes, filled from OrigW/OrigH/OrigFreq at construction and
        /// again by UpdateOrigResUI.
        /// </summary>
        private TextBox txtOrigW;
        private TextBox txtOrigH;
        private TextBox txtOrigFreq;
        /// <summary>
        /// Both radio buttons sit on the general page, so checking one unchecks the other;
        /// ExitToTray still sets both explicitly.
        /// </summary>
        private RadioButton radTray;
        private RadioButton radExit;
        private CheckBox chkAutoStart;
        private CheckBox chkSilentApply;
        private CheckBox chkAutoDetectGame;
        private CheckBox chkNoMidGameSwitch;
        private ComboBox cmbAnimSpeed;
        private ComboBox cmbMonitor;
        private Label lblMonitorStatus;
        /// <summary>
        /// Device names kept index-for-index with cmbMonitor's items. Entry 0 is the empty string
        /// for the Auto item, and each monitor adds its label and its name in the same loop
        /// iteration.
        /// </summary>
        private readonly List<string> monitorDeviceNames = new List<string>();
        /// <summary>
        /// Selected monitor device name, where the empty string means Auto; updated by the combo's
        /// SelectedIndexChanged handler and by the TargetMonitor setter.
        /// </summary>
        private string targetMonitorDevice = "";
        private CheckBox chkHotkey;
        /// <summary>
        /// Each hotkey box keeps its virtual-key code in Tag as an int; the visible text is only
        /// the display name.
        /// </summary>
        private TextBox hkSwitch;
        private TextBox hkRestore;

        /// <summary>
        /// Defaults used to fill the original-resolution boxes when the constructor runs. Values
        /// assigned later only appear after UpdateOrigResUI, and Save overwrites these fields with
        /// the validated box contents.
        /// </summary>
        public int OrigW = 2560;
        public int OrigH = 1440;
        public int OrigFreq = 300;

        /// <summary>更换主题后请求切换到的主题（-1 = 无）。</summary>
        public int PendingTheme = -1;

        /// <summary>当前动画速度倍率（0=关闭，0.65=慢，1=标准，1.6=快）。</summary>
        public double AnimSpeed
        {
            // Maps combo index to multiplier: 0 gives 0, 1 gives 0.65, 3 gives 1.6, and index 2 or
            // no selection (-1) gives 1.0. Before the combo exists it also reports 1.0.
            get { return cmbAnimSpeed == null ? 1.0 : (cmbAnimSpeed.SelectedIndex == 0 ? 0.0 : cmbAnimSpeed.SelectedIndex == 1 ? 0.65 : cmbAnimSpeed.SelectedIndex == 3 ? 1.6 : 1.0); }
            set
            {
                if (cmbAnimSpeed == null) return;
                // Snaps any value to one of four steps using the thresholds 0.85 and 1.30. For
                // example, 0.7 gives index 1 (reads back as 0.65), 1.2 gives index 2 (1.0), 1.5
                // gives index 3 (1.6), and 0 or less gives index 0.
                int idx = 2;
                if (value <= 0) idx = 0;
                else if (value < 0.85) idx = 1;
                else if (value > 1.30) idx = 3;
                // Guards against setting an index the combo does not have.
                if (idx < cmbAnimSpeed.Items.Count) cmbAnimSpeed.SelectedIndex = idx;
            }
        }

        /// <summary>目标显示器设备名（存档用；空串 = 自动 = 主显示器）。</summary>
        public string TargetMonitor
        {
            // Never returns null, and a null assignment is stored as the empty string.
            get { return targetMonitorDevice ?? ""; }
            set
            {
                targetMonitorDevice = value ?? "";
                // Reselects the combo so the control shows the stored name straight away.
                ApplyMonitorSelection();
            }
        }

        /// <summary>
        /// Picks the combo entry whose device name equals targetMonitorDevice, ignoring case. An
        /// empty target, or one with no match, lands on index 0 (Auto).
        /// </summary>
        private void ApplyMonitorSelection()
        {
            try
            {
                // Returns quietly when the combo is missing or disposed; the stored name is kept
                // either way.
                if (cmbMonitor == null || cmbMonitor.IsDisposed) return;
                int idx = 0;
                for (int i = 0; i < monitorDeviceNames.Count; i++)
                {
                    // The Length check skips entry 0, so only real device names can match; an
                    // empty target never matches and idx stays 0.
                    if (monitorDeviceNames[i].Length > 0
                        && string.Equals(monitorDeviceNames[i], targetMonitorDevice, StringComparison.OrdinalIgnoreCase))
                    { idx = i; break; }
                }
                // Changing SelectedIndex raises SelectedIndexChanged, and its handler writes the
                // chosen entry's name back into targetMonitorDevice.
                if (idx < cmbMonitor.Items.Count) cmbMonitor.SelectedIndex = idx;
            }
            catch { }
        }

        /// <summary>
        /// This getter and the next three return true when their control does not exist yet.
        /// ExitToTray and AutoStart return false in that case.
        /// </summary>
        public bool SilentApply
        {
            get { return chkSilentApply == null || chkSilentApply.Checked; }
            set { if (chkSilentApply != null) chkSilentApply.Checked = value; }
        }

        public bool AutoDetectGame
        {
            get { return chkAutoDetectGame == null || chkAutoDetectGame.Checked; }
            set { if (chkAutoDetectGame != null) chkAutoDetectGame.Checked = value; }
        }

        public bool NoMidGameSwitch
        {
            get { return chkNoMidGameSwitch == null || chkNoMidGameSwitch.Checked; }
            set { if (chkNoMidGameSwitch != null) chkNoMidGameSwitch.Checked = value; }
        }

        public bool HotkeyOn
        {
            get { return chkHotkey == null || chkHotkey.Checked; }
            set { if (chkHotkey != null) chkHotkey.Checked = value; }
        }

        public int HotkeySwitchVk
        {
            // 0 stands for no key; it is returned when the box is missing or its Tag is not an
            // int.
            get { return hkSwitch == null || !(hkSwitch.Tag is int) ? 0 : (int)hkSwitch.Tag; }
        }

        public int HotkeyRestoreVk
        {
            get { return hkRestore == null || !(hkRestore.Tag is int) ? 0 : (int)hkRestore.Tag; }
        }

        public bool ExitToTray
        {
            // Reads only radTray; a checked radExit is implied by an unchecked radTray.
            get { return radTray != null && radTray.Checked; }
            set
            {
                if (radTray != null) radTray.Checked = value;
                if (radExit != null) radExit.Checked = !value;
            }
        }

        public bool AutoStart
        {
            get { return chkAutoStart != null && chkAutoStart.Checked; }
            set { if (chkAutoStart != null) chkAutoStart.Checked = value; }
        }

        /// <summary>允许作为全局热键的虚拟键：F1–F12、数字 0–9、字母 A–Z。</summary>
        internal static bool HotkeyAllowed(int vk)
        {
            // Accepted ranges are 0x70–0x7B (F1–F12), 0x30–0x39 (top-row digits) and 0x41–0x5A
            // (letters A–Z). Anything else, including numpad keys and modifiers, is rejected.
            return (vk >= 0x70 && vk <= 0x7B) || (vk >= 0x30 && vk <= 0x39) || (vk >= 0x41 && vk <= 0x5A);
        }

        internal static string VkDisplayName(int vk)
        {
            // F keys count from 0x70, so 0x70 − 0x6F = 1 gives "F1" and 0x7B gives "F12".
            if (vk >= 0x70 && vk <= 0x7B) return "F" + (vk - 0x6F);
            // Other codes use the Keys enum name, so letters show as "A" to "Z" and digits as "D0"
            // to "D9".
            return ((Keys)vk).ToString();
        }

        /// <summary>创建一个只读热键框：点击后按下任意 F1–F12 / 数字 / 字母即设为其键（Tag=vk）。</summary>
        private TextBox MakeHotkeyBox(int vk, int x, int y)
        {
            // Read-only so typing cannot change the text. Tag starts as the code passed in, even
            // one HotkeyAllowed would reject.
            var tb = new TextBox { ReadOnly = true, Size = new Size(86, 28), Location = new Point(x, y),
                BackColor = ValTheme.BG_DARK, ForeColor = ValTheme.TEXT, BorderStyle = BorderStyle.FixedSingle,
                Font = ValTheme.F95B, TextAlign = HorizontalAlignment.Center, Text = VkDisplayName(vk), Tag = vk,
                Cursor = Cursors.Default };
            tb.KeyDown += delegate(object s, KeyEventArgs e)
            {
                // SuppressKeyPress stops the character from reaching the box. Disallowed keys are
                // ignored and leave Tag and text unchanged.
                e.SuppressKeyPress = true;
                int k = (int)e.KeyCode;
                if (HotkeyAllowed(k)) { tb.Tag = k; tb.Text = VkDisplayName(k); }
            };
            // Marks every character as handled, a second guard against text entering the box.
            tb.KeyPress += delegate(object s, KeyPressEventArgs e) { e.Handled = true; };
            // While focused the box shows a prompt. LostFocus restores the key name from Tag, so
            // leaving without pressing an allowed key keeps the previous binding.
            tb.GotFocus += delegate { tb.Text = Lang.T("按…","Press…","按…","押下…","키…","Touche…","Taste…","Tecla…","Клавиша…"); };
            tb.LostFocus += delegate { if (tb.Tag is int) tb.Text = VkDisplayName((int)tb.Tag); };
            return tb;
        }

        /// <summary>
        /// Pushes the current OrigW/OrigH/OrigFreq into their boxes, skipping any box not yet
        /// created.
        /// </summary>
        public void UpdateOrigResUI()
        {
            if (txtOrigW != null) txtOrigW.Text = OrigW.ToString();
            if (txtOrigH != null) txtOrigH.Text = OrigH.ToString();
            if (txtOrigFreq != null) txtOrigFreq.Text = OrigFreq.ToString();
        }


        /// <summary>
        /// Themed single-line box 28 px high; callers attach digit filtering separately where they
        /// need it.
        /// </summary>
        private TextBox MakeInput(string text, int w, int x, int y)
        {
            var tb = new TextBox { Text = text, Size = new Size(w, 28), Location = new Point(x, y),
                BackColor = ValTheme.BG_DARK, ForeColor = ValTheme.TEXT, BorderStyle = BorderStyle.FixedSingle,
                Font = ValTheme.F95 };
            return tb;
        }

        /// <summary>把输入框限制为只能输入数字（原始分辨率 / 手动分辨率 / 刷新率）。</summary>
        private static void AttachDigitFilter(TextBox tb)
        {
            // Blocks typed characters that are neither digits nor control characters, so Backspace
            // still works. Save still parses the text with TryParse.
            tb.KeyPress += delegate(object s, KeyPressEventArgs e)
            { if (!Char.IsDigit(e.KeyChar) && !Char.IsControl(e.KeyChar)) e.Handled = true; };
        }

        /// <summary>记录待切换的主题并写入设置文件（重启后新主题生效）。</summary>
        private void SwitchThemeAndRestart(int id)
        {
            // Set before the file write, so PendingTheme holds the new id even when the write
            // fails and the exception is swallowed.
            PendingTheme = id;
            try
            {
                // Settings file under the roaming application-data folder; ExportConfigFile and
                // ImportConfigFile use the same path.
                string cfg = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ResSync", "app_settings.txt");
                // A missing file starts an empty list, so both keys are appended and the file is
                // created. WriteAllLines still needs the ResSync folder to exist.
                List<string> lines = File.Exists(cfg) ? new List<string>(File.ReadAllLines(cfg)) : new List<string>();
                bool hasTheme = false, hasV2 = false;
                for (int i = 0; i < lines.Count; i++)
                {
                    // Rewrites every line that starts with each key, so duplicate lines are all
                    // updated. "themev2=" does not start with "theme=" because the sixth character
                    // differs, so the two checks never hit the same line.
                    if (lines[i].StartsWith("theme=")) { lines[i] = "theme=" + id; hasTheme = true; }
                    if (lines[i].StartsWith("themev2=")) { lines[i] = "themev2=1"; hasV2 = true; }
                }
                // Appends only the keys that were not found, leaving every other line and the line
                // order intact.
                if (!hasTheme) lines.Add("theme=" + id);
                if (!hasV2) lines.Add("themev2=1");
                File.WriteAllLines(cfg, lines);
            }
            catch { }
        }

        /// <summary>
        /// Every button built here is 36 px high, has an 8 px corner cut, and takes no tab stop.
        /// </summary>
        private ValButton MakeBtn(string text, int w, int x, int y, Color bg, Color fg)
        {
            return new ValButton
            {
                Text = text,
                Size = new Size(w, 36),
                Location = new Point(x, y),
                CutSize = 8,
                NormalBg = bg,
                HoverBg = Color.FromArgb(Math.Min((int)bg.R+30,255), Math.Min((int)bg.G+30,255), Math.Min((int)bg.B+30,255)),
                PressBg = ValTheme.ACCENT_PRESS,
                NormalText = fg,
                HoverText = fg,
                BorderColor = ValTheme.BORDER,
                Font = ValTheme.F9B,
                TabStop = false
            };
        }

        private void DoMonitorToggle(bool enable)
        {
            try
            {
                // The admin check comes first, so the user learns why before any confirmation
                // prompt.
                if (!DisplayApi.IsAdministrator())
                {
                    MessageBox.Show(
                        Lang.T("禁用/启用监视器需要管理员权限，请右键以管理员身份运行本程序。","Disabling/enabling the monitor requires admin rights. Run the app as administrator.","停用/啟用監視器需要系統管理員權限，請以系統管理員身分執行本程式。","モニターの無効化/有効化には管理者権限が必要です。管理者として実行してください。","모니터 비활성화/활성화에는 관리자 권한이 필요합니다. 관리자로 실행하세요.","Désactiver/activer le moniteur nécessite des droits admin. Lancez l'app en administrateur.","Zum De-/Aktivieren des Monitors sind Admin-Rechte nötig. Als Administrator ausführen.","Desactivar/activar el monitor requiere permisos de administrador. Ejecute como administrador.","Для отключения/включения монитора нужны права администратора. Запустите от имени администратора."),
                        Lang.T("需要管理员权限","Admin required","需要系統管理員權限","管理者権限が必要","관리자 권한 필요","Droits admin requis","Admin erforderlich","Se requiere admin","Требуются права администратора"),
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // Only disabling asks for confirmation; enabling goes straight to the device call.
                if (!enable)
                {
                    DialogResult confirm = MessageBox.Show(
                        Lang.T("禁用监视器会短暂黑屏，用于真实 4:3 拉伸。确认禁用？","Disabling the monitor will briefly black out the screen (for true 4:3 stretch). Continue?","停用監視器會短暫黑屏，用於真實 4:3 拉伸。確認停用？","モニターを無効にすると一瞬黒画面になります（4:3ストレッチ用）。続行しますか？","모니터를 비활성화하면 잠시 검은 화면이 됩니다(4:3 스트레치용). 계속할까요?","Désactiver le moniteur coupe brièvement l'écran (4:3 étiré). Continuer ?","Das Deaktivieren führt kurz zu schwarzem Bild (4:3 gestreckt). Fortfahren?","Desactivar el monitor apagará la pantalla un instante (4:3 estirado). ¿Continuar?","Отключение монитора ненадолго погасит экран (4:3). Продолжить?"),
                        Lang.T("确认禁用监视器","Confirm disable","確認停用監視器","無効化の確認","비활성화 확인","Confirmer","Deaktivieren bestätigen","Confirmar","Подтвердить"),
                        MessageBoxButtons.OKCancel, MessageBoxIcon.Warning);
                    if (confirm != DialogResult.OK) return;
                }

                // The status label is refreshed whatever the result, so it shows the device state
                // read back after the call.
                bool ok = DisplayApi.SetMonitorDeviceEnabled(enable);
                RefreshMonitorStatus();
                MessageBox.Show(ok
                    ? (enable ? Lang.T("已启用监视器。","Monitor enabled.","已啟用監視器。","モニターを有効化しました。","모니터를 활성화했습니다.","Moniteur activé.","Monitor aktiviert.","Monitor activado.","Монитор включен.") : Lang.T("已禁用监视器。","Monitor disabled.","已停用監視器。","モニターを無効化しました。","모니터를 비활성화했습니다.","Moniteur désactivé.","Monitor deaktiviert.","Monitor desactivado.","Монитор отключен."))
                    : Lang.T("操作失败，请确认已以管理员身份运行。","Failed. Make sure you run as administrator.","操作失敗，請確認已以系統管理員身分執行。","失敗しました。管理者として実行してください。","실패했습니다. 관리자로 실행하세요.","Échec. Lancez en administrateur.","Fehlgeschlagen. Als Administrator ausführen.","Error. Ejecute como administrador.","Не удалось. Запустите от имени администратора."),
                    enable ? Lang.T("已启用","Enabled","已啟用","有効化","활성화됨","Activé","Aktiviert","Activado","Включено") : Lang.T("已禁用","Disabled","已停用","無効化","비활성화됨","Désactivé","Deaktiviert","Desactivado","Отключено"),
                    MessageBoxButtons.OK, ok ? MessageBoxIcon.Information : MessageBoxIcon.Error);
            }
            catch (Exception ex) { DiagnosticsLog.Exception("DoMonitorToggle", ex); }
        }

        /// <summary>
        /// Reads the device state and sets the label text and colour, using the accent colour for
        /// the disabled state; on any failure the label keeps its previous content.
        /// </summary>
        private void RefreshMonitorStatus()
        {
            try
            {
                if (lblMonitorStatus == null) return;
                bool disabled = DisplayApi.IsMonitorDeviceDisabled();
                lblMonitorStatus.Text = Lang.T("当前监视器状态：","Monitor status: ","目前監視器狀態：","モニター状態：","모니터 상태: ","État du moniteur : ","Monitorstatus: ","Estado del monitor: ","Состояние монитора: ") + (disabled ? Lang.T("已禁用","Disabled","已停用","無効化","비활성화됨","Désactivé","Deaktiviert","Desactivado","Отключено") : Lang.T("已启用","Enabled","已啟用","有効化","활성화됨","Activé","Aktiviert","Activado","Включено"));
                lblMonitorStatus.ForeColor = disabled ? ValTheme.ACCENT : ValTheme.TEXT_DIM;
            }
            catch { }
        }

        /// <summary>绘制设置区组（卡片式：细边 + 顶部红色短标记 + 标题）。</summary>
        private static void PaintGroup(Graphics g, string title, int x, int y, int w, int h)
        {
            try
            {
                // Rounded card with radius 8, filled with BG_DARK and outlined with BORDER.
                using (GraphicsPath p = DrawHelper.RoundRect(new Rectangle(x, y, w, h), 8))
                {
                    using (var b = new SolidBrush(ValTheme.BG_DARK))
                        g.FillPath(b, p);
                    using (var pen = new Pen(ValTheme.BORDER, 1f))
                        g.DrawPath(pen, p);
                }
                // An empty title draws only the card, as on the resolution and about pages.
                // Otherwise a 3×15 accent bar at (x+14, y+12) sits left of the title drawn at
                // (x+24, y+10).
                if (!string.IsNullOrEmpty(title))
                {
                    using (var b = new SolidBrush(ValTheme.ACCENT))
                        g.FillRectangle(b, x + 14, y + 12, 3, 15);
                    using (var b = new SolidBrush(ValTheme.TEXT))
                        g.DrawString(title, ValTheme.F95B, b, x + 24, y + 10);
                }
            }
            catch { }
        }

        /// <summary>解析预设字符串（"2560 × 1440"）为宽高。</summary>
        private static bool TryParsePreset(string text, out int w, out int h)
        {
            // Outputs start at 0. Use them only when true is returned, because w can already hold
            // a parsed width when the height then fails.
            w = 0; h = 0;
            try
            {
                if (string.IsNullOrEmpty(text)) return false;
                // For example, "1920 × 1080 (16:9)" splits on '×' into "1920 " and " 1080 (16:9)".
                // Text without exactly one '×', such as the auto-detect item, fails here.
                string[] parts = text.Split('×');
                if (parts.Length != 2) return false;
                if (!int.TryParse(parts[0].Trim(), out w)) return false;
                string hs = parts[1];
                // Cuts the aspect suffix at '(', so " 1080 (16:9)" becomes " 1080 ", which trims
                // and parses to 1080. A '(' at index 0 is not cut, and the parse then fails.
                int p = hs.IndexOf('(');
                if (p > 0) hs = hs.Substring(0, p);
                return int.TryParse(hs.Trim(), out h);
            }
            catch { return false; }
        }

        private ComboBox MakeDarkCombo(int w, int x, int y)
        {
            // DropDownList plus owner draw lets the list paint itself in theme colours instead of
            // system ones.
            var cb = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                FlatStyle = FlatStyle.Flat,
                DrawMode = DrawMode.OwnerDrawFixed,
                Width = w, Height = 28, ItemHeight = 26,
                Location = new Point(x, y),
                BackColor = ValTheme.BG_DARK,
                ForeColor = ValTheme.TEXT,
                Font = ValTheme.F95,
                Cursor = Cursors.Default
            };
            cb.DrawItem += delegate(object s, DrawItemEventArgs e)
            {
                // Index -1 is drawn for an empty or unselected combo, and nothing is painted then.
                if (e.Index < 0) return;
                // The selected row uses the accent background with ON_ACCENT text; other rows use
                // the dark background with normal text.
                bool sel = (e.State & DrawItemState.Selected) == DrawItemState.Selected;
                Color bg = sel ? ValTheme.ACCENT : ValTheme.BG_DARK;
                Color fg = sel ? ValTheme.ON_ACCENT : ValTheme.TEXT;
                using (var b = new SolidBrush(bg)) e.Graphics.FillRectangle(b, e.Bounds);
                string text = cb.Items[e.Index].ToString();
                // Long labels such as monitor names are cut with an ellipsis and centred
                // vertically in the row.
                TextRenderer.DrawText(e.Graphics, text, cb.Font, e.Bounds, fg,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
            };
            return cb;
        }

        /// <summary>
        /// Card panel 540 px wide at x=20, with a 2 px accent line along the top and the title in
        /// accent colour at (12, 8).
        /// </summary>
        private Panel MakeGroup(string title, int y, int height)
        {
            var panel = new Panel
            {
                Size = new Size(540, height),
                Location = new Point(20, y),
                BackColor = ValTheme.CARD,
                Tag = "group"
            };
            panel.Paint += delegate(object s, PaintEventArgs e)
            {
                // 分组顶部红线
                using (var pen = new Pen(ValTheme.ACCENT, 2f))
                    e.Graphics.DrawLine(pen, 0, 0, panel.Width, 0);
                // 标题
                using (var b = new SolidBrush(ValTheme.ACCENT))
                {
                    Font f = ValTheme.F95B;
                    e.Graphics.DrawString(title, f, b, 12, 8);
                }
            };
            return panel;
        }

        public SettingsForm()
        {
            // Uses the executable's own icon; if extraction fails the default icon stays.
            try { this.Icon = System.Drawing.Icon.ExtractAssociatedIcon(System.Windows.Forms.Application.ExecutablePath); } catch { }
            UIAnim.Smooth(this);
            Text = Lang.T("设置 - ResSync V1.1", "Settings - ResSync V1.1", "設定 - ResSync V1.1", "設定 - ResSync V1.1", "설정 - ResSync V1.1", "Paramètres - ResSync V1.1", "Einstellungen - ResSync V1.1", "Ajustes - ResSync V1.1", "Настройки - ResSync V1.1");
            Size = new Size(780, 760);
            BackColor = ValTheme.BG;
            ForeColor = ValTheme.TEXT;
            Font = ValTheme.F9;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            DoubleBuffered = true;
            KeyPreview = true;
            // Clips the borderless window to a rounded 780×760 shape matching its Size.
            using (GraphicsPath shape = DrawHelper.RoundRect(new Rectangle(0,0,780,760), 12))
            { this.Region = new Region(shape); }
            // KeyPreview lets the form see Escape before the focused control, so Escape closes the
            // dialog with Cancel from any page.
            KeyDown += delegate(object s, KeyEventArgs e) { if (e.KeyCode == Keys.Escape) { DialogResult = DialogResult.Cancel; Close(); } };

            // ====== 自定义标题栏（深色 + 关闭按钮 + 拖动）======
            var titleBar = new Panel { Dock = DockStyle.Top, Height = 44, BackColor = ValTheme.BG };
            titleBar.Paint += delegate(object s, PaintEventArgs e)
            {
                using (var pen = new Pen(ValTheme.BORDER))
                    e.Graphics.DrawLine(pen, 0, titleBar.Height - 1, titleBar.Width, titleBar.Height - 1);
                using (var b = new SolidBrush(ValTheme.TEXT))
                    e.Graphics.DrawString(Lang.T("设置","Settings","設定","設定","설정","Paramètres","Einstellungen","Ajustes","Настройки"), ValTheme.F12B, b, 16, 12);
            };
            // Placed at x=734 so its 46 px width ends at 780. The Resize handler keeps it flush
            // right if the bar's width changes.
            var btnCloseSettings = new Button
            {
                Text = "✕", Size = new Size(46, 44), Location = new Point(734, 0),
                BackColor = Color.Transparent, ForeColor = ValTheme.TEXT_DIM,
                FlatStyle = FlatStyle.Flat, Font = ValTheme.F10B,
                Cursor = Cursors.Default
            };
            titleBar.Resize += delegate
            {
                try { btnCloseSettings.Left = titleBar.Width - btnCloseSettings.Width; } catch { }
            };
            btnCloseSettings.FlatAppearance.BorderSize = 0;
            btnCloseSettings.FlatAppearance.MouseOverBackColor = ValTheme.ACCENT_HOVER;
            btnCloseSettings.MouseEnter += delegate { btnCloseSettings.ForeColor = ValTheme.ON_ACCENT; };
            btnCloseSettings.MouseLeave += delegate { btnCloseSettings.ForeColor = ValTheme.TEXT_DIM; };
            // The close button and Escape both end the dialog with Cancel.
            btnCloseSettings.Click += delegate { DialogResult = DialogResult.Cancel; Close(); };
            titleBar.Controls.Add(btnCloseSettings);
            // Drag state is shared by the three mouse handlers below through their closures.
            bool drag = false; Point dragPt = Point.Empty;
            titleBar.MouseDown += delegate(object s, MouseEventArgs e)
            {
                // Dragging starts only on empty bar area, so pressing on the close button is left
                // to the button.
                if (e.Button == MouseButtons.Left && titleBar.GetChildAtPoint(e.Location) == null)
                { drag = true; dragPt = e.Location; }
            };
            titleBar.MouseMove += delegate(object s, MouseEventArgs e)
            {
                if (drag && e.Button == MouseButtons.Left)
                {
                    // Converts the pointer to screen coordinates and subtracts the press offset,
                    // so the grabbed point stays under the cursor. Pressed at (100, 20) and moved
                    // to screen (600, 300), the form goes to (500, 280).
                    Point p = PointToScreen(e.Location);
                    Location = new Point(p.X - dragPt.X, p.Y - dragPt.Y);
                }
            };
            titleBar.MouseUp += delegate { drag = false; };
            Controls.Add(titleBar);

            // ====== 左侧栏导航 ======
            var tabs = new ValButton[4];
            var pages = new Panel[4];
            // Declared as null first so the tab click handlers built in the loop can capture it.
            // It is assigned after the loop, before any click can happen.
            Action<int> SelectSettingsPage = null;
            string[] names;
            names = new string[] {
                Lang.T("常规", "General", "一般", "一般", "일반", "Général", "Allgemein", "General", "Общие"),
                Lang.T("显示", "Display", "顯示", "表示", "표시", "Affichage", "Anzeige", "Pantalla", "Дисплей"),
                Lang.T("分辨率", "Resolution", "解析度", "解像度", "해상도", "Résolution", "Auflösung", "Resolución", "Разрешение"),
                Lang.T("关于", "About", "關於", "について", "정보", "À propos", "Über", "Acerca de", "О программе")
            };
            // All four pages are stacked inside this 520×600 viewport, which clips a page while it
            // slides in from the right.
            var viewport = new BufferedPanel { Location = new Point(230, 50), Size = new Size(520, 600), BackColor = ValTheme.BG };
            Controls.Add(viewport);
            for (int i = 0; i < 4; i++)
            {
                // Tabs stack 48 px apart from y=50: at 50, 98, 146 and 194.
                var tab = new ValButton
                {
                    Text = names[i],
                    Size = new Size(190, 42),
                    Location = new Point(20, 50 + i * 48),
                    Font = ValTheme.F95B, CutSize = 8
                };
                // Copies i for each iteration. Capturing i itself would give every handler the
                // final value 4, which SelectSettingsPage rejects.
                int cap = i;
                tab.Click += delegate { SelectSettingsPage(cap); };
                tabs[i] = tab;
                Controls.Add(tab);

                // 动画：页面在 viewport 内从右侧滑入（SelectSettingsPage）
                var page = new BufferedPanel
                {
                    Size = new Size(520, 600),
                    Location = new Point(0, 0),
                    BackColor = ValTheme.CARD,
                    Visible = false
                };
                // Each page is clipped to a rounded rectangle of radius 10, the size of the
                // viewport.
                using (GraphicsPath shape = DrawHelper.RoundRect(new Rectangle(0,0,520,600), 10))
                { page.Region = new Region(shape); }
                pages[i] = page;
                viewport.Controls.Add(page);
            }
            // Starts at 0, so the first SelectSettingsPage(0) counts as the same page and shows it
            // without animation.
            int currentPage = 0;
            SelectSettingsPage = delegate(int idx)
            {
                // Out-of-range indices are ignored.
                if (idx < 0 || idx >= 4) return;
                bool same = (idx == currentPage);
                currentPage = idx;
                // Shows only the chosen page and restyles every tab so exactly one carries the
                // accent colours; Invalidate makes each tab repaint.
                for (int i = 0; i < 4; i++)
                {
                    pages[i].Visible = (i == idx);
                    bool sel = i == idx;
                    tabs[i].NormalBg = sel ? ValTheme.ACCENT : ValTheme.BTN_BG;
                    tabs[i].NormalText = sel ? ValTheme.ON_ACCENT : ValTheme.TEXT;
                    tabs[i].HoverBg = sel ? ValTheme.ACCENT : ValTheme.BTN_HOVER;
                    tabs[i].HoverText = sel ? ValTheme.ON_ACCENT : ValTheme.TEXT;
                    tabs[i].Invalidate();
                }
                var pg = pages[idx];
                // Reselecting the current page, or selecting before the viewport has a window
                // handle (as in the constructor), snaps the page into place without animation.
                if (same || !viewport.IsHandleCreated) { try { pg.Left = 0; } catch { } return; }
                // Starts the page right of the 520-wide viewport, then eases Left from 560 to 0,
                // so at t = 0.5 Left is 280. The completion callback sets exactly 0 in case the
                // last frame stopped short.
                try { pg.Left = 560; } catch { }
                UIAnim.Animate(viewport, 320, UIAnim.EaseOutQuint, delegate(double t)
                {
                    try { pg.Left = (int)Math.Round(560 * (1.0 - t)); }
                    catch { }
                }, delegate { try { pg.Left = 0; } catch { } });
            };

            // ====== 常规页内容 ======
            Panel generalPage = pages[0];
            Panel displayPage = pages[1];
            var lblTheme = new Label { Text = Lang.T("界面主题（切换后自动重启）","Theme (restarts to apply)","介面主題（切換後自動重啟）","テーマ（切替後に再起動）","테마(적용 시 재시작)","Thème (redémarrage)","Design (Neustart)","Tema (reinicia)","Тема (перезапуск)"), ForeColor = ValTheme.TEXT_DIM, BackColor = Color.Transparent, AutoSize = true, Location = new Point(16, 12), Font = ValTheme.F95 };
            generalPage.Controls.Add(lblTheme);

            // 当前主题展示（左侧色块 + 右侧名称）+ 更换主题按钮（打开独立窗口）
            var tintBox = new Panel { Location = new Point(16, 34), Size = new Size(340, 40), BackColor = ValTheme.CARD, BorderStyle = BorderStyle.FixedSingle };
            var tintSw = new Panel { Size = new Size(16, 16), Location = new Point(12, 11), BackColor = ValTheme.ACCENT, BorderStyle = BorderStyle.FixedSingle };
            var tintLbl = new Label { Text = ValTheme.ThemeDisplayName(ValTheme.ThemeId), Location = new Point(38, 4), Size = new Size(292, 30), ForeColor = ValTheme.TEXT, BackColor = Color.Transparent, Font = ValTheme.F9B, TextAlign = ContentAlignment.MiddleLeft };
            tintBox.Controls.Add(tintSw);
            tintBox.Controls.Add(tintLbl);
            generalPage.Controls.Add(tintBox);

            // Height is set to 40 so the button lines up with the 40 px theme box beside it.
            var themeBtn = MakeBtn(Lang.T("更换主题","Change theme","更換主題","テーマ変更","테마 변경","Changer de thème","Thema ändern","Cambiar tema","Сменить тему"), 140, 364, 34, ValTheme.ACCENT, ValTheme.ON_ACCENT); themeBtn.Height = 40;
            themeBtn.Click += delegate
            {
                using (var picker = new ThemePickerForm())
                {
                    DialogResult r = picker.ShowDialog(this);
                    // Only OK from the picker records the theme and closes this dialog with OK,
                    // carrying the id out through PendingTheme; cancelling changes nothing.
                    if (r == DialogResult.OK) { SwitchThemeAndRestart(picker.SelectedId); DialogResult = DialogResult.OK; }
                }
            };
            generalPage.Controls.Add(themeBtn);

            var lblClose = new Label { Text = Lang.T("关闭方式","Close action:","關閉方式","閉じる方法：","닫기 방식:","Action de fermeture :","Schließaktion:","Acción al cerrar:","Действие при закрытии:"), ForeColor = ValTheme.TEXT_DIM, BackColor = Color.Transparent, AutoSize = true, Location = new Point(16, 92), Font = ValTheme.F95 };
            generalPage.Controls.Add(lblClose);
            radTray = new RadioButton { Text = Lang.T("最小化到托盘","Minimize to tray","最小化到系統托盤","タスクトレイに最小化","트레이로 최소","Réduire dans la barre d'état","In die Taskleiste minimieren","Minimizar a la bandeja","Свернуть в трей"), ForeColor = ValTheme.TEXT, BackColor = Color.Transparent, AutoSize = true, Location = new Point(16, 114), Font = ValTheme.F95, Cursor = Cursors.Default };
            generalPage.Controls.Add(radTray);
            radExit = new RadioButton { Text = Lang.T("直接退出","Exit directly","直接退出","直接終了","바로 종료","Quitter directement","Direkt beenden","Salir directamente","Выйти напрямую"), ForeColor = ValTheme.TEXT, BackColor = Color.Transparent, AutoSize = true, Location = new Point(268, 114), Font = ValTheme.F95, Cursor = Cursors.Default };
            generalPage.Controls.Add(radExit);
            chkAutoStart = new CheckBox { Text = Lang.T("开机自启动","Start with Windows","開機自啟動","Windows起動時に自動起動","Windows 시작 시 자동 시작","Démarrer avec Windows","Mit Windows starten","Iniciar con Windows","Запускать вместе с Windows"), ForeColor = ValTheme.TEXT, BackColor = Color.Transparent, AutoSize = true, Location = new Point(16, 146), Font = ValTheme.F95, Cursor = Cursors.Default };
            generalPage.Controls.Add(chkAutoStart);
            chkSilentApply = new CheckBox { Text = Lang.T("静默后台运行（配合自启）","Silent background (with auto-start)","靜默背景執行（配合自啟）","サイレント常駐（自動起動時）","조용히 백그라운드 실행","Arrière-plan silencieux","Stiller Hintergrundstart","Segundo plano en silencio","Тихий фоновый запуск"), ForeColor = ValTheme.TEXT, BackColor = Color.Transparent, AutoSize = true, Location = new Point(268, 146), Font = ValTheme.F95, Cursor = Cursors.Default };
            generalPage.Controls.Add(chkSilentApply);
            chkAutoDetectGame = new CheckBox { Text = Lang.T("自动识别正在运行的游戏","Auto-select the running game","自動識別正在執行的遊戲","実行中のゲームを自動選択","실행 중인 게임 자동 선택","Sélectionner le jeu en cours","Laufendes Spiel automatisch wählen","Seleccionar el juego en curso","Автовыбор запущенной игры"), ForeColor = ValTheme.TEXT, BackColor = Color.Transparent, AutoSize = true, Location = new Point(268, 178), Font = ValTheme.F95, Cursor = Cursors.Default };
            generalPage.Controls.Add(chkAutoDetectGame);
            chkHotkey = new CheckBox { Text = Lang.T("启用全局热键（可自定义按键）","Enable global hotkeys (customizable)","啟用全域熱鍵（可自訂按鍵）","グローバルホットキーを有効化（カスタム可）","글로벌 단축키 사용(사용자 지정)","Activer les raccourcis globaux","Globale Hotkeys aktivieren","Activar teclas globales","Включить глобальные горячие клавиши"), ForeColor = ValTheme.TEXT, BackColor = Color.Transparent, AutoSize = true, Location = new Point(16, 178), Font = ValTheme.F95, Cursor = Cursors.Default };
            generalPage.Controls.Add(chkHotkey);
            var hkSwitchLbl = new Label { Text = Lang.T("切换游戏：","Switch: ","切換遊戲：","切替：","전환: ","Bascule : ","Wechseln: ","Cambiar: ","Смена: "), ForeColor = ValTheme.TEXT_DIM, BackColor = Color.Transparent, AutoSize = true, Location = new Point(34, 242), Font = ValTheme.F95 };
            generalPage.Controls.Add(hkSwitchLbl);
            // Boxes start from the bindings held in AppRuntime; the codes picked here are read
            // back through HotkeySwitchVk and HotkeyRestoreVk.
            hkSwitch = MakeHotkeyBox(AppRuntime.HotkeySwitchVk, 112, 240);
            generalPage.Controls.Add(hkSwitch);
            var hkRestoreLbl = new Label { Text = Lang.T("恢复原始：","Restore: ","恢復原始：","復元：","복원: ","Restaurer : ","Wiederherst.: ","Restaurar: ","Сброс: "), ForeColor = ValTheme.TEXT_DIM, BackColor = Color.Transparent, AutoSize = true, Location = new Point(214, 242), Font = ValTheme.F95 };
            generalPage.Controls.Add(hkRestoreLbl);
            hkRestore = MakeHotkeyBox(AppRuntime.HotkeyRestoreVk, 294, 240);
            generalPage.Controls.Add(hkRestore);
            var hkHint = new Label { Text = Lang.T("点击框后按下按键（F1-F12 / 字母 / 数字，两个不可相同）","Click a box then press a key (F1-F12 / letter / digit, must differ)","點擊框後按下按鍵（F1-F12 / 字母 / 數字，不可相同）","ボックスをクリックしてキー入力（重複不可）","상자를 누르고 키 입력(중복 불가)","Cliquer puis touche","Feld klicken, dann Taste","Pulsa y una tecla","Кликните и нажмите клавишу"), ForeColor = ValTheme.TEXT_DIM, BackColor = Color.Transparent, AutoSize = true, Location = new Point(34, 272), Font = ValTheme.F85 };
            generalPage.Controls.Add(hkHint);
            displayPage.Controls.Add(new Label { Text = Lang.T("目标显示器","Target monitor","目標顯示器","対象モニター","대상 모니터","Écran cible","Zielmonitor","Monitor objetivo","Целевой монитор"), ForeColor = ValTheme.TEXT_DIM, BackColor = Color.Transparent, AutoSize = true, Location = new Point(16, 95), Font = ValTheme.F95 });
            // Entry 0 is Auto, and monitorDeviceNames gets the matching empty string so both lists
            // start aligned.
            cmbMonitor = MakeDarkCombo(340, 150, 91);
            cmbMonitor.Items.Add(Lang.T("自动（主显示器）","Auto (primary)","自動（主顯示器）","自動（プライマリ）","자동(주 모니터)","Auto (principal)","Auto (primär)","Auto (principal)","Авто (основной)"));
            monitorDeviceNames.Add("");
            try
            {
                // If enumeration throws, the combo keeps the entries added before the failure, and
                // at least the Auto entry.
                foreach (DisplayApi.MonitorInfo mi in DisplayApi.GetMonitors())
                {
                    cmbMonitor.Items.Add(mi.Label);
                    monitorDeviceNames.Add(mi.DeviceName);
                }
            }
            catch { }
            // targetMonitorDevice is still empty here, so this selects Auto; the TargetMonitor
            // setter reselects later.
            ApplyMonitorSelection();
            cmbMonitor.SelectedIndexChanged += delegate
            {
                // Only indices that exist in the name list are copied back into
                // targetMonitorDevice.
                try
            { if (cmbMonitor.SelectedIndex >= 0 && cmbMonitor.SelectedIndex < monitorDeviceNames.Count)
                        targetMonitorDevice = monitorDeviceNames[cmbMonitor.SelectedIndex]; }
                catch { }
            };
            displayPage.Controls.Add(cmbMonitor);
            cmbMonitor.BringToFront(); // 确保下拉框未被分组面板盖住
            // Checked by default, so NoMidGameSwitch reads true unless it is set otherwise.
            chkNoMidGameSwitch = new CheckBox { Text = Lang.T("全屏无边框时不动桌面分辨率（独占全屏仍会同步）","Keep desktop res when borderless (exclusive FS still syncs)","全螢幕無邊框時不動桌面解析度（獨占全螢幕仍會同步）","ボーダーレス時は解像度を変更しない（排他的全画面は同期）","테두리 없음일 때 해상도 유지(독점 전체 화면은 동기화)","Ne pas changer la résolution en sans-bordure (exclusif : sync)","Bei randlos keine Auflösungsänderung (exklusiv: sync)","Sin bordes: no cambiar resolución (exclusiva: sí)","Безрамочный: не менять разрешение (эксклюзив: да)"), ForeColor = ValTheme.TEXT, BackColor = Color.Transparent, AutoSize = true, Checked = true, Location = new Point(16, 45), Font = ValTheme.F85, Cursor = Cursors.Default };
            displayPage.Controls.Add(chkNoMidGameSwitch);
            var lblMonitor = new Label { Text = Lang.T("监视器（真实 4:3 拉伸）","Monitor (true 4:3 stretch)","監視器（真實 4:3 拉伸）","モニター（4:3ストレッチ）","모니터(4:3 스트레치)","Moniteur (4:3 étiré)","Monitor (4:3 gestreckt)","Monitor (4:3 estirado)","Монитор (4:3 растяжение)"), ForeColor = ValTheme.TEXT_DIM, BackColor = Color.Transparent, AutoSize = true, Location = new Point(16, 225), Font = ValTheme.F95 };
            displayPage.Controls.Add(lblMonitor);
            var btnDisableMon = MakeBtn(Lang.T("禁用监视器","Disable monitor","停用監視器","モニター無効化","모니터 비활성화","Désactiver moniteur","Monitor deaktivieren","Desactivar monitor","Отключить монитор"), 160, 16, 251, ValTheme.ACCENT, ValTheme.ON_ACCENT);
            // Both monitor buttons go through DoMonitorToggle, which does the admin check and the
            // confirmation.
            btnDisableMon.Click += delegate { DoMonitorToggle(false); };
            displayPage.Controls.Add(btnDisableMon);
            var btnEnableMon = MakeBtn(Lang.T("启用监视器","Enable monitor","啟用監視器","モニター有効化","모니터 활성화","Activer moniteur","Monitor aktivieren","Activar monitor","Включить монитор"), 160, 190, 251, ValTheme.BTN_BG, ValTheme.TEXT);
            btnEnableMon.Click += delegate { DoMonitorToggle(true); };
            displayPage.Controls.Add(btnEnableMon);
            lblMonitorStatus = new Label { Text = "", ForeColor = ValTheme.TEXT_DIM, BackColor = Color.Transparent, AutoSize = true, Location = new Point(16, 291), Font = ValTheme.F85 };
            displayPage.Controls.Add(lblMonitorStatus);
            // Fills the status label once here; DoMonitorToggle refreshes it after each change.
            RefreshMonitorStatus();
            var lblAnim = new Label { Text = Lang.T("动画速度","Animation speed","動畫速度","アニメ速度","애니메이션 속도","Vitesse d'animation","Animationsgeschw.","Velocidad de animación","Скорость анимации"), ForeColor = ValTheme.TEXT_DIM, BackColor = Color.Transparent, AutoSize = true, Location = new Point(16, 140), Font = ValTheme.F95 };
            displayPage.Controls.Add(lblAnim);
            cmbAnimSpeed = MakeDarkCombo(200, 110, 136);
            cmbAnimSpeed.Items.Add(Lang.T("关闭动画","Off","關閉動畫","アニメなし","애니메이션 끄기","Désactivée","Aus","Desactivada","Выключена"));
            cmbAnimSpeed.Items.Add(Lang.T("慢","Slow","慢","ゆっくり","느리게","Lente","Langsam","Lenta","Медленная"));
            cmbAnimSpeed.Items.Add(Lang.T("标准","Normal","標準","標準","보통","Normale","Normal","Normal","Обычная"));
            cmbAnimSpeed.Items.Add(Lang.T("快","Fast","快","速い","빠르게","Rapide","Schnell","Rápida","Быстрая"));
            cmbAnimSpeed.SelectedIndex = 2; // 默认「标准」
            displayPage.Controls.Add(cmbAnimSpeed);
            cmbAnimSpeed.BringToFront(); // 确保下拉框未被分组面板盖住
            // Group cards are painted behind the controls. Their y ranges match where the controls
            // end up after the shift loop below.
            generalPage.Paint += delegate(object s, PaintEventArgs e)
            {
                PaintGroup(e.Graphics, Lang.T("外观","Appearance","外觀","外観","모양","Apparence","Aussehen","Aspecto","Внешний вид"), 8, 6, 504, 108);
                PaintGroup(e.Graphics, Lang.T("启动与关闭","Startup & close","啟動與關閉","起動と終了","시작/종료","Démarrage","Start & Ende","Inicio y cierre","Запуск и закрытие"), 8, 104, 504, 122);
                PaintGroup(e.Graphics, Lang.T("行为","Behaviour","行為","動作","동작","Comportement","Verhalten","Comportamiento","Поведение"), 8, 212, 504, 92);
                PaintGroup(e.Graphics, Lang.T("热键","Hotkeys","熱鍵","ホットキー","단축키","Raccourcis","Hotkeys","Teclas","Горячие клавиши"), 8, 292, 504, 98);
            };
            displayPage.Paint += delegate(object s, PaintEventArgs e)
            {
                PaintGroup(e.Graphics, Lang.T("显示与动画","Display & animation","顯示與動畫","表示とアニメ","표시/애니메이션","Affichage et animation","Anzeige & Animation","Pantalla y animación","Дисплей и анимация"), 8, 6, 504, 185);
                PaintGroup(e.Graphics, Lang.T("监视器（真实 4:3 拉伸）","Monitor (true 4:3 stretch)","監視器（真實 4:3 拉伸）","モニター（4:3ストレッチ）","모니터(4:3 스트레치)","Moniteur (4:3 étiré)","Monitor (4:3 gestreckt)","Monitor (4:3 estirado)","Монитор (4:3 растяжение)"), 8, 197, 504, 124);
            };
            // 常规页：按所在分组把控件整体下移，为各分组标题留出空间
            try
            {
                // Runs once over the general page and shifts each control by its original top:
                // below 90 by 26, 90–177 by 44, 178–235 by 66, 236–305 by 84, and 306 or more by
                // 100. For example, lblTheme goes 12→38, lblClose 92→136, chkHotkey 178→244,
                // hkSwitch 240→324 and hkHint 272→356, which places them inside their painted
                // cards.
                foreach (Control c in generalPage.Controls)
                {
                    int oldTop = c.Top;
                    int dy = 26;
                    if (oldTop >= 90 && oldTop < 178) dy = 44;
                    else if (oldTop >= 178 && oldTop < 236) dy = 66;
                    else if (oldTop >= 236 && oldTop < 306) dy = 84;
                    else if (oldTop >= 306) dy = 100;
                    c.Top = oldTop + dy;
                }
            }
            catch { }

            // ====== 分辨率页（原始分辨率 / 手动分辨率 / 配置文件路径）======
            Panel resPage = pages[2];
            resPage.Paint += delegate(object s, PaintEventArgs e)
            {
                PaintGroup(e.Graphics, "", 8, 4,   504, 78);   // 原始分辨率
                PaintGroup(e.Graphics, "", 8, 86,  504, 96);   // 手动分辨率
                // The third card spans the config path row and the export and import buttons.
                PaintGroup(e.Graphics, "", 8, 196, 504, 118);
            };
            var lblOrigGroup = new Label { Text = Lang.T("原始桌面分辨率（恢复时使用）","Original desktop (for restore)","原始桌面解析度（恢復時使用）","元のデスクトップ解像度（復元用）","원본 데스크톱(복원용)","Bureau d'origine (restauration)","Original-Desktop (Wiederherst.)","Escritorio original (restaurar)","Исходный экран (для сброса)"), ForeColor = ValTheme.TEXT_DIM, BackColor = Color.Transparent,
                AutoSize = true, Location = new Point(16, 14), Font = ValTheme.F95B };
            resPage.Controls.Add(lblOrigGroup);
            var lblOW = new Label { Text = Lang.T("宽","W","寬","幅","너비","L","B","Ancho","Ш"), ForeColor = ValTheme.TEXT_DIM, BackColor = Color.Transparent,
                AutoSize = false, Width = 26, Location = new Point(16, 50) };
            resPage.Controls.Add(lblOW);
            // Boxes start from the OrigW/OrigH/OrigFreq defaults; UpdateOrigResUI refreshes them
            // after real values are assigned.
            txtOrigW = MakeInput(OrigW.ToString(), 100, 46, 46);
            resPage.Controls.Add(txtOrigW); AttachDigitFilter(txtOrigW);
            var lblOHt = new Label { Text = Lang.T("高","H","高","高さ","높이","H","H","Alto","В"), ForeColor = ValTheme.TEXT_DIM, BackColor = Color.Transparent,
                AutoSize = false, Width = 26, Location = new Point(164, 50) };
            resPage.Controls.Add(lblOHt);
            txtOrigH = MakeInput(OrigH.ToString(), 100, 194, 46);
            resPage.Controls.Add(txtOrigH); AttachDigitFilter(txtOrigH);
            var lblOF = new Label { Text = Lang.T("刷新率","Hz","更新率","Hz","Hz","Hz","Hz","Hz","Hz"), ForeColor = ValTheme.TEXT_DIM, BackColor = Color.Transparent,
                AutoSize = false, Width = 50, Location = new Point(312, 50) };
            resPage.Controls.Add(lblOF);
            txtOrigFreq = MakeInput(OrigFreq.ToString(), 100, 366, 46);
            resPage.Controls.Add(txtOrigFreq); AttachDigitFilter(txtOrigFreq);

            var lblManGroup = new Label { Text = GameProfiles.DisplayName(GameProfiles.CurrentId) + " · " + Lang.T("手动游戏分辨率（留空 = 自动）","Manual game res. (blank = auto)","手動遊戲解析度（留空 = 自動）","手動ゲーム解像度（空欄 = 自動）","수동 게임 해상도(비우면 자동)","Résolution manuelle (vide = auto)","Manuelle Spielauflösung (leer = auto)","Resolución manual (vacío = auto)","Ручное разрешение (пусто = авто)"), ForeColor = ValTheme.TEXT_DIM, BackColor = Color.Transparent,
                AutoSize = true, Location = new Point(16, 90), Font = ValTheme.F95B };
            resPage.Controls.Add(lblManGroup);
            var cmbPreset = MakeDarkCombo(260, 16, 116);
            // Item 0 is the auto entry. The rest are "W × H (ratio)" strings that TryParsePreset
            // reads back, so each must keep exactly one '×'.
            string[] presets = new string[] {
                Lang.T("自动识别（读取游戏内分辨率）","Auto-detect (use in-game res)","自動識別（讀取遊戲內解析度）","自動認識（ゲーム内解像度を使用）","자동 인식(게임 내 해상도)","Auto (résolution du jeu)","Automatisch (Spielauflösung)","Automático (resolución del juego)","Авто (разрешение игры)"), "1024 × 768 (4:3)", "1280 × 960 (4:3)", "1440 × 1080 (4:3)", "1600 × 1200 (4:3)",
                "1280 × 720 (16:9)", "1920 × 1080 (16:9)", "2560 × 1440 (16:9)", "3840 × 2160 (16:9)",
                "1280 × 800 (16:10)", "1440 × 900 (16:10)", "1680 × 1050 (16:10)", "1920 × 1200 (16:10)"
            };
            cmbPreset.Items.AddRange(presets);
            // This handler first fires when SelectedIndex is set near the end of the constructor,
            // by which time txtManualW and txtManualH exist.
            cmbPreset.SelectedIndexChanged += delegate
            {
                if (cmbPreset.SelectedItem == null) return;
                // Index 0 clears both boxes, so Save sees blanks and clears the stored manual
                // resolution.
                if (cmbPreset.SelectedIndex == 0)
                {
                    // 自动：清空手动宽高，游戏分辨率自动计算
                    txtManualW.Clear(); txtManualH.Clear();
                    return;
                }
                int pw, ph;
                // A preset only fills the boxes; the user can still edit them, and Save reads the
                // boxes, not the combo.
                if (TryParsePreset(cmbPreset.SelectedItem.ToString(), out pw, out ph))
                { txtManualW.Text = pw.ToString(); txtManualH.Text = ph.ToString(); }
            };
            resPage.Controls.Add(cmbPreset);
            cmbPreset.BringToFront();
            var lblPreset = new Label { Text = Lang.T("常用预设","Presets","常用預設","プリセット","프리셋","Préréglages","Voreinstellungen","Preajustes","Пресеты"), ForeColor = ValTheme.TEXT_DIM, BackColor = Color.Transparent, AutoSize = true, Location = new Point(292, 120), Font = ValTheme.F9 };
            resPage.Controls.Add(lblPreset);
            var lblMW = new Label { Text = Lang.T("宽度","Width","寬度","幅","너비","Largeur","Breite","Ancho","Ширина"), ForeColor = ValTheme.TEXT_DIM, BackColor = Color.Transparent, AutoSize = false, Width = 38, Location = new Point(16, 156) };
            resPage.Controls.Add(lblMW);
            txtManualW = MakeInput(string.Empty, 120, 56, 154);
            resPage.Controls.Add(txtManualW); AttachDigitFilter(txtManualW);
            var lblMH = new Label { Text = Lang.T("高度","Height","高度","高さ","높이","Hauteur","Höhe","Alto","Высота"), ForeColor = ValTheme.TEXT_DIM, BackColor = Color.Transparent, AutoSize = false, Width = 38, Location = new Point(200, 156) };
            resPage.Controls.Add(lblMH);
            txtManualH = MakeInput(string.Empty, 120, 240, 154);
            resPage.Controls.Add(txtManualH); AttachDigitFilter(txtManualH);

            var lblPath = new Label { Text = GameProfiles.DisplayName(GameProfiles.CurrentId) + " · " + Lang.T("配置文件路径","Config file path","設定檔路徑","設定ファイルパス","설정 파일 경로","Chemin du fichier","Konfigurationsdatei-Pfad","Ruta del archivo de config","Путь к файлу конфигурации"), ForeColor = ValTheme.TEXT_DIM, BackColor = Color.Transparent, AutoSize = true, Location = new Point(16, 202), Font = ValTheme.F95B };
            resPage.Controls.Add(lblPath);
            txtConfigPath = MakeInput(string.Empty, 372, 16, 230);
            resPage.Controls.Add(txtConfigPath);
            var btnBrowse = MakeBtn(Lang.T("浏览","Browse","瀏覽","参照","찾아보기","Parcourir","Durchsuchen","Examinar","Обзор"), 100, 404, 228, ValTheme.BTN_BG, ValTheme.TEXT);
            btnBrowse.Click += delegate
            {
                using (OpenFileDialog ofd = new OpenFileDialog())
                {
                    // The filter has two entries: files named exactly GameUserSettings.ini, and
                    // all files.
                    ofd.Filter = Lang.T("配置文件","Config files","設定檔","設定ファイル","설정 파일","Fichiers de config","Konfigurationsdateien","Archivos de config","Файлы конфигурации") + "|GameUserSettings.ini|" + Lang.T("所有文件","All files","所有檔案","すべてのファイル","모든 파일","Tous les fichiers","Alle Dateien","Todos los archivos","Все файлы") + "|*.*";
                    ofd.Title = Lang.T("选择游戏配置文件","Select game config file","選擇遊戲設定檔","ゲーム設定ファイルを選択","게임 설정 파일 선택","Sélectionner le fichier de config","Spiel-Config-Datei auswählen","Seleccionar archivo de config","Выбрать файл конфига игры");
                    // Only a confirmed choice replaces the box text; nothing is stored until Save.
                    if (ofd.ShowDialog() == DialogResult.OK)
                    txtConfigPath.Text = ofd.FileName;
                }
            };
            resPage.Controls.Add(btnBrowse);

            // 导出/导入配置（备份即恢复：设置在 AppData 下，重装会丢）：左右并排
            var btnExport = MakeBtn(Lang.T("导出配置","Export config","匯出設定","設定をエクスポート","설정 내보내기","Exporter la config","Konfiguration exportieren","Exportar config","Экспорт настроек"), 156, 16, 268, ValTheme.BTN_BG, ValTheme.TEXT);
            // Export and import act on the settings file at once, whether or not Save is pressed
            // later.
            btnExport.Click += delegate { ExportConfigFile(); };
            resPage.Controls.Add(btnExport);
            var btnImport = MakeBtn(Lang.T("导入配置","Import config","匯入設定","設定をインポート","설정 가져오기","Importer la config","Konfiguration importieren","Importar config","Импорт настроек"), 156, 184, 268, ValTheme.BTN_BG, ValTheme.TEXT);
            btnImport.Click += delegate { ImportConfigFile(); };
            resPage.Controls.Add(btnImport);

            // ====== 关于页（简约）======
            var aboutPage = pages[3];
            // About-page cards have no titles; they frame the link buttons and the free-use note.
            aboutPage.Paint += delegate(object s, PaintEventArgs e)
            {
                PaintGroup(e.Graphics, "", 8, 46, 504, 124);
                PaintGroup(e.Graphics, "", 8, 190, 504, 112);
            };
            var lblVersion = new Label { Text = Lang.T("当前版本","Current version: ","目前版本","現在のバージョン","현재 버전: ","Version actuelle : ","Aktuelle Version: ","Versión actual: ","Текущая версия: ") + CURRENT_VERSION, ForeColor = ValTheme.TEXT_DIM, BackColor = Color.Transparent, AutoSize = true, Location = new Point(16, 18), Font = ValTheme.F95 };
            aboutPage.Controls.Add(lblVersion);
            var btnBili = MakeBtn(Lang.T("作者B站主页","Bilibili","作者B站主頁","Bilibili","Bilibili","Bilibili","Bilibili","Bilibili","Bilibili"), 156, 16, 56, ValTheme.BTN_BG, ValTheme.TEXT);
            btnBili.Click += delegate { ShellOpen.Url("https://space.example/author"); };
            aboutPage.Controls.Add(btnBili);
            var btnCheckUpdate = MakeBtn(Lang.T("检查更新","Check Update","檢查更新","更新を確認","업데이트 확인","Vérifier MAJ","Update prüfen","Buscar actualización","Проверить обновление"), 156, 184, 56, ValTheme.ACCENT, ValTheme.ON_ACCENT);
            btnCheckUpdate.Click += delegate { CheckForUpdate(btnCheckUpdate); };
            aboutPage.Controls.Add(btnCheckUpdate);
            var btnGH = MakeBtn("GitHub", 156, 352, 56, ValTheme.BTN_BG, ValTheme.TEXT);
            btnGH.Click += delegate { ShellOpen.Url("https://github.com/rensaLix/ResSync"); };
            aboutPage.Controls.Add(btnGH);
            var btnSponsor = MakeBtn(Lang.T("爱发电主页","Afdian Page","愛發電主頁","愛発電ページ","후원 페이지","Page Afdian","Afdian-Seite","Página Afdian","Страница Afdian"), 156, 16, 124, ValTheme.ACCENT, ValTheme.ON_ACCENT);
            btnSponsor.Click += delegate { ShellOpen.Url("https://sponsor.example/ResSync"); };
            aboutPage.Controls.Add(btnSponsor);
            var btnSponsors = MakeBtn(Lang.T("每月赞助者","Monthly Sponsors","每月贊助者","月間スポンサー","이달의 후원자","Sponsors du mois","Sponsoren","Patrocinadores","Спонсоры"), 156, 184, 124, ValTheme.BTN_BG, ValTheme.TEXT);
            // Sponsor, feedback and changelog windows open modally over this dialog and are
            // disposed when closed.
            btnSponsors.Click += delegate { using (var dlg = new SponsorsForm()) dlg.ShowDialog(this); };
            aboutPage.Controls.Add(btnSponsors);
            var btnFeedback = MakeBtn(Lang.T("✉ 意见反馈","✉ Feedback","✉ 意見回饋","✉ フィードバック","✉ 피드백","✉ Commentaires","✉ Feedback","✉ Comentarios","✉ Обратная связь"), 156, 352, 124, ValTheme.ACCENT, ValTheme.ON_ACCENT);
            btnFeedback.Click += delegate { using (var dlg = new FeedbackForm()) dlg.ShowDialog(this); };
            aboutPage.Controls.Add(btnFeedback);
            var lblFree = new Label { Text = Lang.T("本软件永久免费，所有功能均可直接使用，感谢你的支持。","Free forever - all features unlocked. Thanks for your support!","本軟體永久免費，所有功能皆可直接使用，感謝你的支持。","本ソフトは永久無料・全機能が使えます。応援ありがとうございます。","영구 무료, 모든 기능을 바로 사용할 수 있습니다. 응원해 주셔서 감사합니다!","Gratuit à vie, toutes les fonctions disponibles. Merci pour votre soutien !","Dauerhaft kostenlos, alle Funktionen freigeschaltet. Danke für deine Unterstützung!","Gratis para siempre, todas las funciones disponibles. ¡Gracias por tu apoyo!","Программа бесплатна навсегда, все функции доступны. Спасибо за поддержку!"), ForeColor = ValTheme.TEXT_DIM, BackColor = Color.Transparent,
                AutoSize = false, Size = new Size(488, 44), Location = new Point(16, 200), Font = ValTheme.F85 };
            aboutPage.Controls.Add(lblFree);
            var btnChangelog = MakeBtn(Lang.T("更新日志","Changelog","更新日誌","更新履歴","변경 내역","Journal des MAJ","Änderungsprotokoll","Historial de cambios","История изменений"), 156, 16, 254, ValTheme.BTN_BG, ValTheme.TEXT);
            btnChangelog.Click += delegate { using (var dlg = new ChangelogForm()) dlg.ShowDialog(this); };
            aboutPage.Controls.Add(btnChangelog);

            // 打开默认显示「常规」页（在所有 tab 与页面创建完毕后再调用）
            SelectSettingsPage(0);

            // ====== 设置窗口底部：清除所有手动设置 + 保存设置（移出分组框，避免与「游戏配置文件」等重叠）======
            // 清除所有手动设置（左下角）
            var btnClearAll = MakeBtn(Lang.T("清除所有手动设置","Clear All","清除所有手動設定","すべての手動設定をクリア","모든 수동 설정 지우기","Tout effacer","Alles löschen","Borrar todo","Очистить всё"), 250, 230, 680, Color.FromArgb(140, 50, 50), Color.White);
            // Clears the stored data only after a Yes. The dialog stays open afterwards and its
            // result is not changed.
            btnClearAll.Click += delegate
            {
                using (ChoiceDialog confirm = new ChoiceDialog(Lang.T("确认清除","Confirm Clear","確認清除","クリア確認","초기화 확인","Confirmer","Bestätigen","Confirmar","Подтвердить"), Lang.T("确定要清除所有手动设置吗","Clear all manual settings?","確定要清除所有手動設定嗎","すべての手動設定をクリアしますか","모든 수동 설정을 지우시겠습니까?","Effacer tous les paramètres ?","Alle Einstellungen löschen?","¿Borrar todos los ajustes?","Очистить все настройки?"), Lang.T("清除","Clear","清除","クリア","지우기","Effacer","Löschen","Borrar","Очистить"), Lang.T("清除所有手动设置的分辨率和路径","Clear manual resolution and path","清除所有手動設定的解析度和路徑","手動設定した解像度とパスをクリア","수동 해상도와 경로 지우기","Effacer résolution et chemin","Auflösung und Pfad löschen","Borrar resolución y ruta","Очистить разрешение и путь"), Lang.T("取消","Cancel","取消","キャンセル","취소","Annuler","Abbrechen","Cancelar","Отмена"), ""))
                {
                    confirm.ShowDialog(this);
                    // Any result other than Yes aborts before anything is cleared.
                    if (confirm.Result != DialogResult.Yes) return;
                }
                // Stored values are cleared first and the boxes after, so a later Save with blank
                // boxes also clears rather than storing the old values again.
                GameDetector.ClearAllUserConfigPath();
                GameDetector.ClearAllManualGameResolution();
                txtManualW.Clear();
                txtManualH.Clear();
                txtConfigPath.Clear();
                using (CustomMessageBox cmb = new CustomMessageBox("ResSync", Lang.T("已清除所有手动设置","All manual settings cleared","已清除所有手動設定","すべての手動設定をクリアしました","모든 수동 설정이 지워졌습니다","Tous les paramètres ont été effacés","Alle Einstellungen gelöscht","Todos los ajustes han sido borrados","Все настройки очищены"))) cmb.ShowDialog();
            };
            Controls.Add(btnClearAll);

            // 保存设置（右下角）
            var btnSave = MakeBtn(Lang.T("保存设置","Save","儲存設定","設定を保存","설정 저장","Enregistrer","Speichern","Guardar","Сохранить"), 250, 490, 680, ValTheme.ACCENT, ValTheme.ON_ACCENT);
            btnSave.Click += delegate
            {
                // Validation order is width 640–7680, height 480–4320, then refresh rate 30–500.
                // The first failure shows its message and returns with the dialog still open.
                int origW;
                if (!int.TryParse(txtOrigW.Text.Trim(), out origW) || origW < 640 || origW > 7680)
                {
                    CustomMessageBox.Show(this, Lang.T("原始宽度无效（640-7680）","Invalid original width (640-7680)","原始寬度無效（640-7680）","元の幅が無効（640-7680）","원본 너비 오류 (640-7680)","Largeur d'origine invalide (640-7680)","Ungültige Breite (640-7680)","Ancho original inválido (640-7680)","Недопустимая ширина (640-7680)"));
                    return;
                }
                int origH;
                if (!int.TryParse(txtOrigH.Text.Trim(), out origH) || origH < 480 || origH > 4320)
                {
                    CustomMessageBox.Show(this, Lang.T("原始高度无效（480-4320）","Invalid original height (480-4320)","原始高度無效（480-4320）","元の高さが無効（480-4320）","원본 높이 오류 (480-4320)","Hauteur d'origine invalide (480-4320)","Ungültige Höhe (480-4320)","Alto original inválido (480-4320)","Недопустимая высота (480-4320)"));
                    return;
                }
                int origF;
                if (!int.TryParse(txtOrigFreq.Text.Trim(), out origF) || origF < 30 || origF > 500)
                {
                    CustomMessageBox.Show(this, Lang.T("刷新率无效（30-500）","Invalid frequency (30-500)","更新率無效（30-500）","リフレッシュレートが無効（30-500）","주사율 오류 (30-500)","Fréquence invalide (30-500)","Ungültige Bildrate (30-500)","Tasa inválida (30-500)","Недопустимая частота (30-500)"));
                    return;
                }
                // Assigned only after all three checks pass, but before the manual and path
                // checks, so a later return leaves these fields updated while the dialog stays
                // open.
                OrigW = origW;
                OrigH = origH;
                OrigFreq = origF;

                int mw = 0, mh = 0;
                // If either box is not blank, both must parse and be in range. Width "1920" with a
                // blank height fails TryParse on the height and is rejected; both blank clears the
                // stored manual resolution.
                if (!string.IsNullOrWhiteSpace(txtManualW.Text) || !string.IsNullOrWhiteSpace(txtManualH.Text))
                {
                    if (!int.TryParse(txtManualW.Text.Trim(), out mw) || !int.TryParse(txtManualH.Text.Trim(), out mh) || mw < 640 || mw > 7680 || mh < 480 || mh > 4320)
                    {
                        CustomMessageBox.Show(this, Lang.T("手动分辨率无效","Invalid manual resolution","手動解析度無效","手動解像度が無効","수동 해상도 오류","Résolution manuelle invalide","Ungültige Auflösung","Resolución manual inválida","Недопустимое разрешение"));
                        return;
                    }
                    GameDetector.SetManualGameResolution(mw, mh);
                }
                else
                {
                    GameDetector.ClearManualGameResolution();
                }

                // A blank path clears the stored one. Otherwise the trimmed path is stored, after
                // a confirmation when the file does not exist.
                if (!string.IsNullOrWhiteSpace(txtConfigPath.Text))
                {
                    string path = txtConfigPath.Text.Trim();
                    if (!File.Exists(path))
                    {
                        using (ChoiceDialog confirm = new ChoiceDialog("ResSync", Lang.T("配置文件不存在，仍要保存吗？","Config file not found, save anyway?","設定檔不存在，仍要儲存嗎","設定ファイルが存在しません。保存しますか？","설정 파일이 없습니다. 그래도 저장할까요?","Fichier introuvable, enregistrer quand même ?","Datei nicht gefunden, trotzdem speichern?","Archivo no encontrado, ¿guardar?","Файл не найден, сохранить?"), Lang.T("仍要保存","Save anyway","仍要儲存","保存する","그래도 저장","Enregistrer","Trotzdem speichern","Guardar","Сохранить"), "", Lang.T("取消","Cancel","取消","キャンセル","취소","Annuler","Abbrechen","Cancelar","Отмена"), ""))
                        {
                            confirm.ShowDialog(this);
                            // Declining keeps the manual resolution already stored above, stores
                            // no path, and leaves the dialog open.
                            if (confirm.Result != DialogResult.Yes) return;
                        }
                    }
                    GameDetector.SetUserConfigPath(path);
                }
                else
                {
                    GameDetector.ClearUserConfigPath();
                }
                // Setting DialogResult on a modal form closes it and returns OK to the caller.
                DialogResult = DialogResult.OK;
            };
            Controls.Add(btnSave);

            // Saved values go into the boxes before the preset combo is selected, because
            // selecting index 0 would clear them.
            string savedPath = GameDetector.GetUserConfigPath();
            if (!string.IsNullOrEmpty(savedPath))
                txtConfigPath.Text = savedPath;
            DisplayMode savedManual = GameDetector.GetManualGameResolution();
            if (savedManual != null)
            {
                txtManualW.Text = savedManual.Width.ToString();
                txtManualH.Text = savedManual.Height.ToString();
            }
            // Preset index is 0 (Auto) when there is no saved manual resolution, or the preset
            // that equals the saved size. Otherwise it is -1, so no item is selected and the
            // handler returns without touching the boxes. Saved 1920×1080 selects "1920 × 1080
            // (16:9)"; saved 1600×900 gives -1.
            int presetIdx = 0;
            if (savedManual != null)
            {
                presetIdx = -1;
                // Starts at 1 to skip the auto entry, which would not parse anyway.
                for (int pi = 1; pi < cmbPreset.Items.Count; pi++)
                {
                    int pw, ph;
                    if (TryParsePreset(cmbPreset.Items[pi].ToString(), out pw, out ph) && pw == savedManual.Width && ph == savedManual.Height)
                    { presetIdx = pi; break; }
                }
            }
            cmbPreset.SelectedIndex = presetIdx;

            FormClosing += delegate { DrawHelper.DisposeControlFonts(this, null); };
        }

        // ===== 手动更新检查（多源并发读取 version.txt + 自动下载替换）=====
        private static readonly string[] UPDATE_URLS = new string[]
        {
            "https://cdn.jsdelivr.net/gh/rensaLix/ResSync@main/version.txt",
            "https://raw.githubusercontent.com/rensaLix/ResSync/main/version.txt",
            "https://mirror.ghproxy.com/https://raw.githubusercontent.com/rensaLix/ResSync/main/version.txt",
            "https://ghfast.top/https://raw.githubusercontent.com/rensaLix/ResSync/main/version.txt"
        };

        /// <summary>
        /// Compares dotted numeric versions part by part after stripping leading 'V', 'v' and
        /// spaces; missing or non-numeric parts count as 0. "V1.10" against "V1.9" gives 10 &gt; 9,
        /// so true; "1.1" against "1.1.0" has all parts equal, so false. Any exception, such as
        /// from a null argument, yields false.
        /// </summary>
        private static bool IsNewerVersion(string latest, string current)
        {
            try
            {
                latest = latest.TrimStart('V', 'v', ' ');
                current = current.TrimStart('V', 'v', ' ');
                string[] p1 = latest.Split('.'), p2 = current.Split('.');
                int len = Math.Max(p1.Length, p2.Length);
                for (int i = 0; i < len; i++)
                {
                    int n1 = 0, n2 = 0;
                    if (i < p1.Length) int.TryParse(p1[i].Trim(), out n1);
                    if (i < p2.Length) int.TryParse(p2[i].Trim(), out n2);
                    if (n1 > n2) return true;
                    if (n1 < n2) return false;
                }
                return false;
            }
            catch { return false; }
        }

        // ==================== 更新检查 / 自动下载 ====================
        private async void CheckForUpdate(ValButton btn)
        {
            // The button is disabled and relabelled during the check so a second click cannot
            // start another; the finally block restores it.
            btn.Enabled = false;
            string oldText = btn.Text;
            btn.Text = Lang.T("检查中...","Checking...","檢查中...","確認中...","확인 중...","Vérification...","Prüfung...","Comprobando...","Проверка...");
            try
            {
                // Network work runs on a pool thread so the window stays responsive; after the
                // await, the rest runs back on the UI thread with only the result string.
                string result = await System.Threading.Tasks.Task.Run(() =>
                {
                    try
                    {
                        // Sets TLS 1.2 for the whole process before any request is created.
                        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                        var results = new System.Collections.Concurrent.ConcurrentBag<string>();
                        var cts = new System.Threading.CancellationTokenSource();
                        var tasks = new System.Collections.Generic.List<System.Threading.Tasks.Task>();
                        // Each source gets its own task, all started together, so the first mirror
                        // that answers decides the outcome.
                        foreach (string url in UpdateChecker.Sources(UPDATE_URLS))
                        {
                            var u = url;
                            tasks.Add(System.Threading.Tasks.Task.Run(() =>
                            {
                                try
                                {
                                    // Each request waits at most 5000 ms for the response and 5000
                                    // ms per read; the cache headers ask for a fresh copy rather
                                    // than a cached one.
                                    var req = (HttpWebRequest)WebRequest.Create(u);
                                    req.Method = "GET";
                                    req.Timeout = 5000;
                                    req.ReadWriteTimeout = 5000;
                                    req.UserAgent = "ResSync-Updater";
                                    req.Headers.Add("Cache-Control", "no-cache");
                                    req.Headers.Add("Pragma", "no-cache");
                                    req.IfModifiedSince = DateTime.Now;
                                    using (var res = req.GetResponse())
                                    using (var stream = res.GetResponseStream())
                                    using (var reader = new StreamReader(stream))
                                    {
                                        string data = reader.ReadToEnd().Trim();
                                        // A reply counts only if it is non-empty and contains '|',
                                        // the separator between version and download URL. The
                                        // first accepted reply cancels the token.
                                        if (!string.IsNullOrEmpty(data) && data.Contains("|"))
                                        {
                                            results.Add(data);
                                            // Cancelling stops tasks that have not started yet;
                                            // requests already in flight run until they finish or
                                            // time out.
                                            cts.Cancel();
                                        }
                                    }
                                }
                                catch { }
                            }, cts.Token));
                        }
                        // Polls every 100 ms for at most 60 rounds, about 6 seconds, and stops as
                        // soon as a reply is in.
                        for (int i = 0; i < 60; i++)
                        {
                            if (!results.IsEmpty || cts.IsCancellationRequested) break;
                            System.Threading.Thread.Sleep(100);
                        }
                        // Cancels again in case the poll ended by running out of rounds.
                        cts.Cancel();
                        // If several replies arrived, keeps the one with the highest version
                        // according to IsNewerVersion; with none, null is returned.
                        string best = null, bestV = null;
                        foreach (string r in results)
                        {
                            string v = r.Split('|')[0].Trim();
                            if (bestV == null || IsNewerVersion(v, bestV))
                            {
                                bestV = v;
                                best = r;
                            }
                        }
                        return best;
                    }
                    catch { return null; }
                });
                // Null or empty means no source gave a usable reply in time.
                if (string.IsNullOrEmpty(result))
                {
                    using (CustomMessageBox fail = new CustomMessageBox("ResSync", Lang.T("无法连接到更新服务器，请检查网络后重试","Cannot connect to update server. Check your network.","無法連接到更新伺服器，請檢查網路後重試","更新サーバーに接続できません。ネットワークを確認してください。","업데이트 서버에 연결할 수 없습니다. 네트워크를 확인하세요.","Impossible de se connecter au serveur de MAJ.","Verbindung zum Update-Server nicht möglich.","No se puede conectar al servidor de actualizaciones.","Не удалось подключиться к серверу обновлений.")))
                        fail.ShowDialog();
                    return;
                }
                // Expected shape is "version|url"; a missing URL part becomes the empty string.
                string[] parts = result.Split('|');
                string version = parts[0].Trim();
                string downloadUrl = parts.Length > 1 ? parts[1].Trim() : "";
                // Only a strictly newer version offers the update; an equal or older one shows the
                // up-to-date message.
                if (IsNewerVersion(version, CURRENT_VERSION))
                {
                    using (ChoiceDialog ask = new ChoiceDialog(
                        Lang.T("发现新版本","Update Available","發現新版本","アップデートあり","업데이트 가능","Mise à jour disponible","Update verfügbar","Actualización disponible","Доступно обновление"),
                        Lang.T("当前版本","Current: ","目前版本","現在のバージョン","현재 버전: ","Version actuelle : ","Aktuelle Version: ","Versión actual: ","Текущая версия: ") + "V1.1  → " + version,
                        Lang.T("自动更新","Auto Update","自動更新","自動更新","자동 업데이트","Mise à jour auto","Auto-Update","Actualización auto","Автообновление"),
                        Lang.T("下载并自动替换，完成后重启程序","Download and replace, then restart","下載並自動替換，完成後重啟程式","ダウンロードして自動置換、再起動します","다운로드 후 자동 교체, 재시작","Télécharger et remplacer, puis redémarrer","Herunterladen und ersetzen, dann neu starten","Descargar y reemplazar, luego reiniciar","Скачать и заменить, затем перезапустить"),
                        Lang.T("🌐 浏览器下载","🌐 Browser Download","🌐 瀏覽器下載","🌐 ブラウザでダウンロー","🌐 브라우저 다운로드","🌐 Téléchargement navigateur","🌐 Browser-Download","🌐 Descargar navegador","🌐 Скачать в браузере"),
                        Lang.T("打开浏览器手动下载","Open browser to download manually","打開瀏覽器手動下載","ブラウザを開いて手動ダウンロー","브라우저를 열어 수동 다운로드","Ouvrir le navigateur pour télécharger","Browser zum manuellen Download öffnen","Abrir navegador para descargar manualmente","Открыть браузер для скачивания")))
                    {
                        ask.ShowDialog();
                        // Yes, the first option, tries the in-app update. No, the second option,
                        // opens the download URL in the browser, or a fixed releases page when the
                        // URL is empty. Any other result does nothing.
                        if (ask.Result == DialogResult.Yes)
                        {
                            if (string.IsNullOrEmpty(downloadUrl))
                            {
                                using (CustomMessageBox na = new CustomMessageBox("ResSync", Lang.T("未配置下载链接，请用浏览器下载","No download URL configured. Use browser download.","未配置下載連結，請用瀏覽器下載","ダウンロードリンクが未設定です。ブラウザでダウンロードしてください。","다운로드 링크가 없습니다. 브라우저로 다운로드하세요.","Aucun lien de téléchargement. Utilisez le navigateur.","Kein Download-Link. Browser verwenden.","Sin enlace de descarga. Usa el navegador.","Нет ссылки для скачивания. Используйте браузер.")))
                        na.ShowDialog();
                            }
                            else
                            {
                                DoAutoUpdate(downloadUrl, version);
                            }
                        }
                        else if (ask.Result == DialogResult.No)
                        {
                            string targetUrl = !string.IsNullOrEmpty(downloadUrl) ? downloadUrl : "https://github.com/rensaLix/ResSync/releases";
                            ShellOpen.Url(targetUrl);
                        }
                    }
                }
                else
                {
                    using (CustomMessageBox ok = new CustomMessageBox("ResSync", Lang.T("当前已是最新版本！","You're up to date!","目前已是最新版本！","最新バージョンです","현재 최신 버전입니다","Vous êtes à jour !","Sie sind auf dem neuesten Stand!","¡Estás actualizado!","У вас последняя версия!")))
                        ok.ShowDialog();
                }
            }
            catch (Exception ex)
            {
                using (CustomMessageBox er = new CustomMessageBox("ResSync", Lang.T("检查更新失败：","Update check failed: ","檢查更新失敗","更新の確認に失敗","업데이트 확인 실패: ","Échec de la vérification : ","Update-Prüfung fehlgeschlagen: ","Error al buscar actualización: ","Ошибка проверки обновления: ") + ex.Message))
                    er.ShowDialog();
            }
            finally
            {
                // The IsDisposed check skips restoring the button when the form was closed during
                // the check.
                try { if (!IsDisposed) { btn.Enabled = true; btn.Text = oldText; } } catch { }
            }
        }

        /// <summary>
        /// Downloads the new executable next to the running one, with a modal progress window open
        /// until the download ends. It then writes a batch script that swaps the files once this
        /// process has gone, starts the script, and exits the application.
        /// </summary>
        private void DoAutoUpdate(string downloadUrl, string newVersion)
        {
            string exePath = Application.ExecutablePath;
            string exeDir = Path.GetDirectoryName(exePath);
            // Both files sit in the executable's folder, and the script refers to them by these
            // same names.
            string tmpPath = Path.Combine(exeDir, "ResSync_update.exe");
            string batPath = Path.Combine(exeDir, "update.bat");

            bool downloadSuccess = false;
            string downloadError = "";

            // The progress window is borderless and TopMost; it and the WebClient inside are
            // disposed once the download has ended.
            using (var progressForm = new Form
            {
                FormBorderStyle = FormBorderStyle.None,
                StartPosition = FormStartPosition.CenterScreen,
                Size = new Size(360, 140),
                BackColor = ValTheme.BG,
                ForeColor = ValTheme.TEXT,
                ShowInTaskbar = false,
                TopMost = true
            })
            {
                using (GraphicsPath shape = DrawHelper.RoundRect(new Rectangle(0,0,359,139), 10))
                { progressForm.Region = new Region(shape); }

                var lblStatus = new Label
                {
                    Text = Lang.T("正在下载更新...","Downloading update...","正在下載更新...","更新をダウンロード中...","업데이트 다운로드 ?..","Téléchargement...","Update herunterladen...","Descargando actualización...","Скачивание обновления..."),
                    Font = ValTheme.F12B,
                    ForeColor = ValTheme.ACCENT,
                    BackColor = Color.Transparent,
                    AutoSize = true,
                    Location = new Point(20, 20)
                };
                progressForm.Controls.Add(lblStatus);

                var lblProgress = new Label
                {
                    Text = "0%",
                    Font = ValTheme.F14B,
                    ForeColor = ValTheme.TEXT,
                    BackColor = Color.Transparent,
                    AutoSize = true,
                    Location = new Point(20, 50)
                };
                progressForm.Controls.Add(lblProgress);

                var progressBar = new Panel
                {
                    Size = new Size(320, 6),
                    Location = new Point(20, 85),
                    BackColor = ValTheme.CARD
                };
                progressForm.Controls.Add(progressBar);

                var progressFill = new Panel
                {
                    Size = new Size(0, 6),
                    Location = new Point(0, 0),
                    BackColor = ValTheme.ACCENT
                };
                progressBar.Controls.Add(progressFill);

                var lblTip = new Label
                {
                    Text = Lang.T("请稍候","Please wait","請稍候","お待ちくださ","잠시만 기다려주세요","Veuillez patienter","Bitte warten","Espere por favor","Пожалуйста, подождите"),
                    Font = ValTheme.F85,
                    ForeColor = ValTheme.TEXT_DIM,
                    BackColor = Color.Transparent,
                    AutoSize = true,
                    Location = new Point(20, 100)
                };
                progressForm.Controls.Add(lblTip);

                var btnCancel = new Button
                {
                    Text = Lang.T("取消","Cancel","取消","キャンセル","취소","Annuler","Abbrechen","Cancelar","Отмена"),
                    Size = new Size(80, 26),
                    Location = new Point(270, 100),
                    FlatStyle = FlatStyle.Flat,
                    BackColor = ValTheme.BTN_BG,
                    ForeColor = ValTheme.TEXT,
                    Font = ValTheme.F85,
                    Cursor = Cursors.Default
                };
                btnCancel.FlatAppearance.BorderColor = ValTheme.BORDER;
                btnCancel.FlatAppearance.BorderSize = 1;
                progressForm.Controls.Add(btnCancel);

                // Set by the watchdog timer so the completion handler can tell a timeout from a
                // user cancel.
                bool downloadTimedOut = false;
                using (var client = new WebClient())
                {
                client.Headers.Add("User-Agent", "ResSync-Updater");

                // Cancel requests cancellation and closes the window, which ends ShowDialog.
                btnCancel.Click += delegate
                {
                    try { client.CancelAsync(); } catch { }
                    try { progressForm.Close(); } catch { }
                };

                // Watchdog: Interval is in milliseconds, so a download still running after 90
                // seconds is cancelled. The timer disposes itself on its first tick.
                var dlWatch = new System.Windows.Forms.Timer { Interval = 90000 };
                dlWatch.Tick += delegate
                {
                    try { dlWatch.Stop(); dlWatch.Dispose(); }
                    catch { }
                    downloadTimedOut = true;
                    try { client.CancelAsync(); } catch { }
                };

                // Fill width is the track width times the percentage, so 45% of 320 gives 144 px;
                // 320 is used when the track has no width.
                client.DownloadProgressChanged += delegate(object s, DownloadProgressChangedEventArgs e)
                {
                    try
                    {
                        if (!progressForm.IsDisposed)
                        {
                            lblProgress.Text = e.ProgressPercentage + "%";
                            int trackW = progressFill.Parent != null && progressFill.Parent.Width > 0 ? progressFill.Parent.Width : 320;
                            progressFill.Width = (int)((trackW) * e.ProgressPercentage / 100.0);
                        }
                    }
                    catch { }
                };

                // Completion stops the watchdog, records the outcome and closes the window so
                // ShowDialog returns.
                client.DownloadFileCompleted += delegate(object s, AsyncCompletedEventArgs e)
                {
                    try { dlWatch.Stop(); dlWatch.Dispose(); }
                    catch { }
                    if (e.Cancelled)
                    {
                        downloadSuccess = false;
                        // A user cancel is marked with the "__cancelled__" sentinel so the failure
                        // message is skipped later; a timeout gets a readable message instead.
                        downloadError = downloadTimedOut ? Lang.T("下载超时，请检查网络后重试","Download timed out, check your network","下載逾時，請檢查網路後重試","ダウンロードがタイムアウトしました。ネットワークを確認してください","다운로드 시간 초과, 네트워크를 확인하세요","Téléchargement expiré, vérifiez le réseau","Download Zeitüberschreitung, Netzwerk prüfen","Descarga expirada, revisa la red","Тайм-аут загрузки, проверьте сеть") : "__cancelled__";
                    }
                    else if (e.Error != null)
                    {
                        downloadError = e.Error.Message;
                        downloadSuccess = false;
                    }
                    else
                    {
                        // Success also needs the file to exist and be larger than 1024 bytes; a
                        // smaller download counts as failed.
                        downloadSuccess = File.Exists(tmpPath) && new FileInfo(tmpPath).Length > 1024;
                    }
                    try { progressForm.Close(); } catch { }
                };

                try
                {
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                    dlWatch.Start();
                    // DownloadFileAsync returns at once. ShowDialog then runs a message loop that
                    // keeps the window responsive while the progress and completion events arrive
                    // on the UI thread.
                    client.DownloadFileAsync(new Uri(downloadUrl), tmpPath);
                    progressForm.ShowDialog();
                }
                catch (Exception ex)
                {
                    downloadError = ex.Message;
                    try { progressForm.Close(); } catch { }
                }
                }
            }

            // On any failure the partial file is deleted. A user cancel then returns silently, and
            // any other failure shows the error.
            if (!downloadSuccess)
            {
                try { if (File.Exists(tmpPath)) File.Delete(tmpPath); } catch { }
                if (downloadError == "__cancelled__") return;
                using (CustomMessageBox fail = new CustomMessageBox("ResSync", Lang.T("下载失败","Download failed: ","下載失敗","ダウンロード失敗：","다운로드 실패: ","Échec du téléchargement : ","Download fehlgeschlagen: ","Descarga fallida: ","Ошибка загрузки: ") + downloadError + Lang.T("\n\n请改用浏览器下载","\n\nPlease use browser download instead.","\n\n請改用瀏覽器下載","\n\nブラウザでダウンロードしてください。","\n\n브라우저로 다운로드해 주세요","\n\nVeuillez utiliser le navigateur.","\n\nBitte Browser verwenden.","\n\nUsa el navegador.","\n\nИспользуйте браузер."))) fail.ShowDialog();
                return;
            }

            try
            {
                string exeName = Path.GetFileName(exePath);
                // The script switches cmd to UTF-8 and moves to the app folder. It checks once a
                // second until tasklist no longer lists a process with this executable's name,
                // then waits one more second. It moves the download over the executable, starts it
                // if present, and deletes itself.
                string bat = "@echo off\r\n" +
                             "chcp 65001 >nul\r\n" +
                             "cd /d \"" + exeDir + "\"\r\n" +
                             ":waitloop\r\n" +
                             "timeout /t 1 /nobreak >nul\r\n" +
                             "tasklist /fi \"imagename eq " + exeName + "\" 2>nul | find \"" + exeName + "\" >nul\r\n" +
                             "if %errorlevel%==0 goto waitloop\r\n" +
                             "timeout /t 1 /nobreak >nul\r\n" +
                             "move /y \"ResSync_update.exe\" \"" + exeName + "\" >nul 2>&1\r\n" +
                             "if exist \"" + exeName + "\" start \"\" \"" + exeName + "\"\r\n" +
                             "del /f /q \"update.bat\"\r\n";
                // UTF-8 without a BOM, as cmd reads the lines after chcp 65001, so a folder name
                // outside the ANSI code page comes through.
                File.WriteAllText(batPath, bat, new System.Text.UTF8Encoding(false));

                // The message is shown before the script starts, so the user acknowledges it
                // before the app closes.
                using (CustomMessageBox msg = new CustomMessageBox("ResSync", Lang.T("下载完成！程序将关闭并自动更新","Download complete! The app will close and update automatically.","下載完成！程式將關閉並自動更新","ダウンロード完了！プログラムを終了して自動更新します","다운로드 완료! 프로그램을 종료하고 자동 업데이트합니다","Téléchargement terminé ! L'application va se fermer et se mettre à jour.","Download abgeschlossen! Die App wird geschlossen und aktualisiert.","¡Descarga completa! La app se cerrará y se actualizará.","Загрузка завершена! Приложение закроется и обновится."))) msg.ShowDialog();

                try
                {
                    // Runs the script in a hidden console; an exception from starting it is
                    // ignored and the app still exits below.
                    ProcessStartInfo psi = new ProcessStartInfo("cmd.exe", "/c \"" + batPath + "\"");
                    psi.WindowStyle = ProcessWindowStyle.Hidden;
                    Process.Start(psi);
                }
                catch { }

                // Exiting ends this process, which lets the script's wait loop move on to the file
                // swap.
                Application.Exit();
            }
            catch (Exception ex)
            {
                // A failure while writing the script deletes the downloaded file and reports the
                // error.
                try { if (File.Exists(tmpPath)) File.Delete(tmpPath); } catch { }
                using (CustomMessageBox fail = new CustomMessageBox("ResSync", Lang.T("更新失败","Update failed: ","更新失敗","更新に失敗：","업데이트 실패: ","Échec de la mise à jour : ","Update fehlgeschlagen: ","Actualización fallida: ","Ошибка обновления: ") + ex.Message)) fail.ShowDialog();
            }
        }

        // ==================== 导出 / 导入配置 ====================
        private void ExportConfigFile()
        {
            try
            {
                using (SaveFileDialog sfd = new SaveFileDialog())
                {
                    sfd.Filter = Lang.T("ResSync 配置","ResSync config","ResSync 設定","ResSync 設定","ResSync 설정","Config ResSync","ResSync-Konfiguration","Config de ResSync","Конфиг ResSync") + "|*.txt|" + Lang.T("所有文件","All files","所有檔案","すべてのファイル","모든 파일","Tous les fichiers","Alle Dateien","Todos los archivos","Все файлы") + "|*.*";
                    sfd.FileName = "ResSync_config.txt";
                    // Cancelling the save dialog returns without writing anything.
                    if (sfd.ShowDialog(this) != DialogResult.OK) return;
                    string cfg = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ResSync", "app_settings.txt");
                    // Copies the settings file over the chosen file. If no settings file exists
                    // yet, an empty UTF-8 file is written instead.
                    if (File.Exists(cfg))
                        File.Copy(cfg, sfd.FileName, true);
                    else
                        File.WriteAllText(sfd.FileName, "", System.Text.Encoding.UTF8);
                    using (CustomMessageBox ok = new CustomMessageBox("ResSync", Lang.T("配置已导出","Config exported","設定已匯出","設定をエクスポートしました","설정을 내보냈습니다","Config exportée","Konfiguration exportiert","Config exportada","Настройки экспортированы"))) ok.ShowDialog(this);
                }
            }
            catch (Exception ex)
            {
                using (CustomMessageBox fail = new CustomMessageBox("ResSync", Lang.T("导出失败：","Export failed: ","匯出失敗：","エクスポート失敗：","내보내기 실패: ","Échec de l'export : ","Export fehlgeschlagen: ","Error al exportar: ","Ошибка экспорта: ") + ex.Message)) fail.ShowDialog(this);
            }
        }

        /// <summary>
        /// Replaces the settings file with the chosen file as it is, creating the ResSync folder
        /// first if needed; the message tells the user a restart applies it.
        /// </summary>
        private void ImportConfigFile()
        {
            try
            {
                using (OpenFileDialog ofd = new OpenFileDialog())
                {
                    ofd.Filter = Lang.T("ResSync 配置","ResSync config","ResSync 設定","ResSync 設定","ResSync 설정","Config ResSync","ResSync-Konfiguration","Config de ResSync","Конфиг ResSync") + "|*.txt|" + Lang.T("所有文件","All files","所有檔案","すべてのファイル","모든 파일","Tous les fichiers","Alle Dateien","Todos los archivos","Все файлы") + "|*.*";
                    if (ofd.ShowDialog(this) != DialogResult.OK) return;
                    string cfg = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ResSync", "app_settings.txt");
                    string dir = Path.GetDirectoryName(cfg);
                    if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                    File.Copy(ofd.FileName, cfg, true);
                    using (CustomMessageBox msg = new CustomMessageBox("ResSync", Lang.T("配置已导入，重启软件后生效。","Config imported; restart the app to apply.","設定已匯入，重啟軟體後生效。","設定をインポートしました。再起動で反映されます。","설정을 가져왔습니다. 재시작하면 적용됩니다.","Config importée ; redémarrez pour appliquer.","Konfiguration importiert; zum Anwenden neu starten.","Config importada; reinicia para aplicar.","Настройки импортированы; перезапустите программу."))) msg.ShowDialog(this);
                }
            }
            catch (Exception ex)
            {
                using (CustomMessageBox fail = new CustomMessageBox("ResSync", Lang.T("导入失败：","Import failed: ","匯入失敗：","インポート失敗：","가져오기 실패: ","Échec de l'import : ","Import fehlgeschlagen: ","Error al importar: ","Ошибка импорта: ") + ex.Message)) fail.ShowDialog(this);
            }
        }
    }
}

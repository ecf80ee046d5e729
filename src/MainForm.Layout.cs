/*
 * Lays out and drives the main window's content area: a three-label tab bar with a sliding accent
 * thumb, the overview, details and tools cards, the auto-sync button and hotkey hint, plus small
 * shell actions, a manual resolution dialog, a busy overlay and a silent update check.
 * LayoutContent is the entry point for sizing: it centres contentPanel, then hands its width to
 * LayoutOverview, LayoutDetails and LayoutTools, which place controls by fixed offsets or by
 * string Tag. tabWidths, thumbX, thumbW and activePage are shared between the tab bar's paint and
 * mouse handlers, AnimateThumb and SwitchPage. BeginBusy stores a start tick that EndBusy reads,
 * so the two are meant to be called as a pair on the UI thread.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.Threading;

namespace ResSync
{
    public partial class MainForm : Form
    {
        // 工具页按钮（primary = 强调色底）
        private ValButton MakeToolsButton(string text, bool primary)
        {
            // Primary buttons use the accent fill with ON_ACCENT text in both normal and hover
            // states; other buttons use the neutral fill and switch their text to the accent
            // colour on hover. The pressed fill is ACCENT_PRESS either way.
            return new ValButton
            {
                Text = text, Font = ValTheme.F9, CutSize = 9,
                BorderColor = Color.Transparent,
                NormalBg = primary ? ValTheme.ACCENT : ValTheme.BTN_BG,
                HoverBg  = primary ? ValTheme.ACCENT_HOVER : ValTheme.BTN_HOVER,
                PressBg  = ValTheme.ACCENT_PRESS,
                NormalText = primary ? ValTheme.ON_ACCENT : ValTheme.TEXT,
                HoverText  = primary ? ValTheme.ON_ACCENT : ValTheme.ACCENT
            };
        }

        /// <summary>
        /// Only forwards the URL to ShellOpen.Url; it adds no checks of its own.
        /// </summary>
        private void OpenUrl(string url) { ShellOpen.Url(url); }

        private void OpenAppDataDir()
        {
            try
            {
                string dir = AppDataDir;
                // The folder is created first so Explorer always has a real directory to open. Any
                // failure, from creating the folder or starting Explorer, is swallowed silently.
                if (!System.IO.Directory.Exists(dir)) System.IO.Directory.CreateDirectory(dir);
                // The path is wrapped in quotes so Explorer receives it as a single argument even
                // when it contains spaces.
                System.Diagnostics.ProcessStartInfo psi = new System.Diagnostics.ProcessStartInfo("explorer.exe", "\"" + dir + "\"");
                psi.UseShellExecute = true; System.Diagnostics.Process.Start(psi);
            }
            catch { }
        }

        private void ResetAndDetect()
        {
            // The overlay is raised before any cache is cleared, and EndBusy later keeps it
            // visible for at least 320 ms.
            BeginBusy(Lang.T("正在重新检测…", "Re-detecting…", "正在重新檢測…", "再検出中…", "재검색 중…", "Nouvelle détection…", "Erkenne neu…", "Re-detectando…", "Повторное определение…"));
            try
            {
                // Every detector cache is invalidated before RefreshAll runs, so the refresh reads
                // the resolution, player name, region and config afresh.
                GameDetector.ResetGameResolution();
                GameDetector.InvalidatePlayerNameCache();
                // This call has its own try, so a failure here does not skip the config cache
                // resets that follow it.
                try { GameDetector.InvalidateRunningRegion(); } catch { }
                GameDetector.InvalidateConfigCache();
                GameDetector.ResetConfigScanCache();
                // The remembered game size is zeroed together with the detector caches, so no
                // earlier width or height carries over into the refresh.
                lastGameW = 0; lastGameH = 0;
                RefreshAll();
                RefreshPlayerName();
                // EndBusy may sleep on this thread until 320 ms have passed, so the status text
                // appears only after the overlay has closed.
                EndBusy();
                SetStatus(Lang.T("已清除缓存并重新检测", "Cache cleared, re-detecting", "已清除快取並重新檢測", "キャッシュ消去、再検出", "캐시 지우고 재검색", "Cache vidé, re-détection", "Cache geleert, neu erkennen", "Caché borrada, re-detectando", "Кэш очищен, повторное определение"));
            }
            // A failure above still hides the overlay, and the error is shown as RefreshAll shows
            // its own.
            catch (Exception ex) { EndBusy(); SetStatus(Lang.T("错误: ", "Error: ", "錯誤: ", "エラー", "오류: ", "Erreur : ", "Fehler: ", "Error: ", "Ошибка: ") + ex.Message); }
        }

        // 同步提示文案随绑定热键动态刷新
        private void UpdateSyncTip()
        {
            // The label may not exist yet or may already be disposed during construction or
            // shutdown. In that case the call does nothing.
            if (lblSyncTip == null || lblSyncTip.IsDisposed) return;
            // When no valid key is bound, SafeVk falls back to 0x78 for the switch hotkey and 0x79
            // for the restore hotkey, and VkToText turns the code into display text.
            string sw = VkToText(SafeVk(AppRuntime.HotkeySwitchVk, 0x78));
            string rs = VkToText(SafeVk(AppRuntime.HotkeyRestoreVk, 0x79));
            // The label fills its parent minus 48 px but never drops below 200 px. A 600 px parent
            // gives 552 px, and a 180 px parent still gives 200.
            if (lblSyncTip.Parent != null) lblSyncTip.Width = Math.Max(200, lblSyncTip.Parent.Width - 48);
            lblSyncTip.Text = string.Format(Lang.T("热键 {0} 切换游戏分辨率 · {1} 恢复原始分辨率", "Hotkeys {0}: game res · {1}: original", "熱鍵 {0} 切換遊戲解析度 · {1} 恢復原始解析度", "ホットキー {0} ゲーム解像度 · {1} 元の解像度", "단축키 {0} 게임 해상도 · {1} 원본 해상도", "Raccourcis {0} : résolution jeu · {1} : origine", "Tasten {0}: Spielauflösung · {1}: Original", "Teclas {0}: res. de juego · {1}: original", "Клавиши {0}: игра · {1}: исходное"), sw, rs);
        }

        // 自动同步大按钮：随状态切换文案，已开 = 强调色，已关 = 中性底
        private void UpdateSyncMaster()
        {
            if (btnSyncMaster == null) return;
            // The text and every colour are reassigned in both branches, so calling this again
            // after autoSync flips fully replaces the previous look.
            if (autoSync)
            {
                btnSyncMaster.Text = Lang.T("自动同步：已开启（点击关闭）", "AUTO SYNC: ON (click to off)", "自動同步：已開啟（點擊關閉）", "自動同期：オン（クリックでオフ）", "자동 동기화: 켜짐(클릭 시 끔)", "Sync auto : activé (cliquer pour off)", "AUTO-SYNC: AN (klick für aus)", "Sincronización: activada (clic para off)", "АВТО-СИНХР: ВКЛ (нажмите для выкл)");
                btnSyncMaster.NormalBg = ValTheme.ACCENT; btnSyncMaster.HoverBg = ValTheme.ACCENT_HOVER; btnSyncMaster.PressBg = ValTheme.ACCENT_PRESS;
                btnSyncMaster.NormalText = ValTheme.ON_ACCENT; btnSyncMaster.HoverText = ValTheme.ON_ACCENT;
                btnSyncMaster.BorderColor = ValTheme.ACCENT;
            }
            else
            {
                btnSyncMaster.Text = Lang.T("自动同步：已关闭（点击开启）", "AUTO SYNC: OFF (click to on)", "自動同步：已關閉（點擊開啟）", "自動同期：オフ（クリックでオン）", "자동 동기화: 꺼짐(클릭 시 켬)", "Sync auto : désactivé (cliquer pour on)", "AUTO-SYNC: AUS (klick für an)", "Sincronización: desactivada (clic para on)", "АВТО-СИНХР: ВЫКЛ (нажмите для вкл)");
                btnSyncMaster.NormalBg = ValTheme.BTN_BG; btnSyncMaster.HoverBg = ValTheme.BTN_HOVER; btnSyncMaster.PressBg = ValTheme.ACCENT_PRESS;
                btnSyncMaster.NormalText = ValTheme.TEXT; btnSyncMaster.HoverText = ValTheme.ACCENT;
                // When the button is off, its border is transparent, so only the ON state shows an
                // accent outline.
                btnSyncMaster.BorderColor = Color.Transparent;
            }
            // The colours are plain property assignments, and Invalidate forces a repaint so the
            // new state shows at once.
            btnSyncMaster.Invalidate();
        }

        private void CopyConfigPath()
        {
            try
            {
                string p = currentConfigPath;
                // When no config path is cached, a fresh scan is tried. A failing scan leaves p
                // empty rather than aborting.
                if (string.IsNullOrEmpty(p)) { try { p = GameDetector.ScanConfigPath(); } catch { } }
                // If both the cached path and the scan come up empty, nothing is copied and no
                // status is shown. Clipboard errors are swallowed by the outer catch.
                if (!string.IsNullOrEmpty(p)) { Clipboard.SetText(p); SetStatus(Lang.T("路径已复制到剪贴板", "Path copied to clipboard", "路徑已複製到剪貼簿", "パスをクリップボードにコピー", "경로가 클립보드에 복사", "Chemin copié", "Pfad kopiert", "Ruta copiada", "Путь скопирован")); }
            }
            catch { }
        }

        private void OpenConfigFolder()
        {
            try
            {
                string p = currentConfigPath;
                // This follows the same fallback as CopyConfigPath: the cached path first, then a
                // scan whose exceptions are ignored.
                if (string.IsNullOrEmpty(p))
                {
                    try { p = GameDetector.ScanConfigPath(); } catch { }
                }
                // There are four outcomes. With no path a status note is shown. An existing file
                // is highlighted in Explorer. An existing directory is opened. A path that is
                // neither has its text copied instead.
                if (string.IsNullOrEmpty(p))
                {
                    SetStatus(Lang.T("暂未找到配置文件路径", "Config path not found yet", "暫未找到設定檔路徑", "設定パスが未取得", "설정 경로 없음", "Chemin introuvable", "Kein Pfad gefunden", "Ruta no encontrada", "Путь не найден"));
                }
                else if (System.IO.File.Exists(p))
                {
                    // The /select switch opens the containing folder with the file itself
                    // selected.
                    System.Diagnostics.ProcessStartInfo psi = new System.Diagnostics.ProcessStartInfo("explorer.exe", "/select,\"" + p + "\"");
                    psi.UseShellExecute = true;
                    System.Diagnostics.Process.Start(psi);
                }
                else if (System.IO.Directory.Exists(p))
                {
                    System.Diagnostics.ProcessStartInfo psi = new System.Diagnostics.ProcessStartInfo("explorer.exe", "\"" + p + "\"");
                    psi.UseShellExecute = true;
                    System.Diagnostics.Process.Start(psi);
                }
                else
                {
                    // The path does not exist on disk, so the text is copied so the user can still
                    // find it by hand.
                    Clipboard.SetText(p);
                    SetStatus(Lang.T("文件不存在，已复制路径", "File missing, path copied", "檔案不存在，已複製路徑", "ファイルなし、パスをコピー", "파일 없음, 경로 복사", "Introuvable, chemin copié", "Datei fehlt, Pfad kopiert", "No existe, ruta copiada", "Нет файла, путь скопирован"));
                }
            }
            catch { }
        }

        private void BuildTabBar(int DW, int y)
        {
            // The bar spans the full content width, but only the rounded track drawn in Paint is
            // visible because the panel's background is transparent.
            tabBar = new Panel
            {
                BackColor = Color.Transparent,
                Width = DW,
                Height = 38,
                Location = new Point(0, y)
            };
            contentPanel.Controls.Add(tabBar);
            // The localized labels are taken once here and captured by the Paint closure, so the
            // bar keeps these strings until it is rebuilt.
            string[] names = {
                Lang.T("概览","Overview","概覽","概要","개요","Aperçu","Übersicht","Resumen","Обзор"),
                Lang.T("详情","Details","詳情","詳細","상세","Détails","Details","Detalles","Детали"),
                Lang.T("工具","Tools","工具","ツール","도구","Outils","Werkzeuge","Herramientas","Инструменты") };
            tabWidths = new int[3];
            for (int i = 0; i < 3; i++)
                tabWidths[i] = TextRenderer.MeasureText(names[i], ValTheme.F95B).Width + 40;
            // The starting thumb matches what AnimateThumb computes for index 0: x 4 and width
            // tabWidths[0] − 4.
            thumbX = 4;
            thumbW = tabWidths[0] - 4;

            tabBar.Paint += delegate(object s, PaintEventArgs pe)
            {
                try
                {
                    Graphics pg = pe.Graphics;
                    pg.SmoothingMode = SmoothingMode.AntiAlias;
                    // The track is 4 px wider than the sum of the tabs, and it is drawn from x 0
                    // as a rounded rectangle with radius 10.
                    int tw = 4; foreach (int t in tabWidths) tw += t;
                    using (GraphicsPath trk = DrawHelper.RoundRect(new Rectangle(0, 0, tw - 1, 37), 10))
                    using (SolidBrush tsb = new SolidBrush(ValTheme.BTN_BG))
                        pg.FillPath(tsb, trk);
                    // The thumb is drawn from the shared thumbX and thumbW, which AnimateThumb
                    // changes on each timer tick before it invalidates the bar.
                    using (GraphicsPath thumb = DrawHelper.RoundRect(new Rectangle(thumbX, 4, thumbW, STATUS_H), 8))
                    using (SolidBrush tb = new SolidBrush(ValTheme.ACCENT))
                        pg.FillPath(tb, thumb);
                    // The labels start at x 2, so their cells line up with the hit-test ranges
                    // used in MouseDown.
                    int x = 2;
                    TextFormatFlags fl = TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter;
                    for (int i = 0; i < 3; i++)
                    {
                        Rectangle r = new Rectangle(x, 2, tabWidths[i], 34);
                        // Only the active page's label uses ON_ACCENT so that it reads on the
                        // accent thumb; the other labels are dimmed.
                        Color c = (i == activePage) ? ValTheme.ON_ACCENT : ValTheme.TEXT_DIM;
                        TextRenderer.DrawText(pg, names[i], ValTheme.F95B, r, c, fl);
                        x += tabWidths[i];
                    }
                }
                catch { }
            };
            tabBar.MouseDown += delegate(object s, MouseEventArgs e)
            {
                if (e.Button == MouseButtons.Left)
                {
                    // Each tab claims the range [x, x + width) starting at x 2. Clicks left of 2
                    // or past the last tab select nothing, and clicking the active tab is ignored
                    // by SwitchPage.
                    int x = 2;
                    for (int i = 0; i < 3; i++)
                    {
                        if (e.X >= x && e.X < x + tabWidths[i]) { SwitchPage(i); break; }
                        x += tabWidths[i];
                    }
                }
            };
            tabBar.Invalidate();
        }

        /// <summary>
        /// This only repaints the bar; the thumb position itself is moved by AnimateThumb.
        /// </summary>
        private void UpdateTabVisual() { if (tabBar != null) tabBar.Invalidate(); }

        private void SwitchPage(int i)
        {
            // Re-selecting the current page returns early, so neither the visibility changes nor
            // the entry animation run again.
            if (i == activePage) return;
            activePage = i;
            UpdateSideNav();
            // Index 0 shows pageOverview and index 1 shows pageTools; pageDetails is hidden on
            // every switch.
            if (pageOverview != null) pageOverview.Visible = (i == 0);
            if (pageDetails != null) pageDetails.Visible = false;
            if (pageTools != null) pageTools.Visible = (i == 1);
            // 只让新进入的页面播入场动画，旧页面原地隐藏，不做离场动画。
            // 避免快速连点时旧页面和新页面同时播动画造成的闪烁感。
            Panel newPg = (i == 0) ? pageOverview : pageTools;
            // Only the incoming panel is animated, and the outgoing one is simply hidden.
            if (newPg != null) AnimatePageEnter(newPg);
        }

        // 标签栏滑块胶囊动画（仅水平）
        private void AnimateThumb(int i)
        {
            // The tab widths are only set once BuildTabBar has run. Before that there is nothing
            // to animate towards.
            if (tabWidths == null) return;
            // The target x is 4 plus the widths of all earlier tabs. With widths 100, 90 and 80,
            // index 2 gives x 194 and width 76.
            int xx = 4; for (int k = 0; k < i; k++) xx += tabWidths[k];
            int targetX = xx, targetW = tabWidths[i] - 4;
            // The animation starts from wherever the thumb currently is, so a click during a
            // running slide continues from mid-way instead of jumping.
            double startX = thumbX, startW = thumbW; long T = 190;
            // Any running thumb timer is stopped and disposed first, so only one timer writes
            // thumbX and thumbW at a time.
            try { if (_thumbTimer != null) { _thumbTimer.Stop(); _thumbTimer.Dispose(); } } catch { }
            Stopwatch sw = Stopwatch.StartNew();
            // The timer ticks about every 15 ms over a 190 ms slide, which is roughly a dozen
            // frames.
            _thumbTimer = new System.Windows.Forms.Timer { Interval = 15 };
            _thumbTimer.Tick += delegate
            {
                // Progress comes from elapsed wall time rather than from a tick count, so a slow
                // or missed tick does not lengthen the slide.
                double t = UIAnim.EaseOut(sw.ElapsedMilliseconds / (double)T);
                try { thumbX = (int)Math.Round(UIAnim.LerpD(startX, targetX, t)); thumbW = (int)Math.Round(UIAnim.LerpD(startW, targetW, t)); tabBar.Invalidate(); } catch { }
                // Once 190 ms have passed, the thumb snaps exactly to the target, which removes
                // rounding left by the eased steps, and the timer cleans itself up.
                if (sw.ElapsedMilliseconds >= T) { thumbX = targetX; thumbW = targetW; tabBar.Invalidate(); _thumbTimer.Stop(); _thumbTimer.Dispose(); _thumbTimer = null; sw.Stop(); }
            };
            _thumbTimer.Start();
        }

        // 页面切换：content 内左右滑出滑入（仅 Left，垂直精确 pageBaseY 不动）
        private void AnimatePageEnter(Panel page)
        {
            if (page == null || page.IsDisposed) return;
            try
            {
                // The vertical position is reset to pageBaseY first, so only the horizontal offset
                // animates.
                page.Top = pageBaseY; page.Left = 0;
                int SLIDE = 26;
                // The page starts 26 px to the right and slides back to 0 over 260 ms.
                page.Left = SLIDE;
                // The completion callback snaps Left to 0 and Top to pageBaseY, so no rounding
                // drift from the eased frames remains.
                UIAnim.Animate(page, 260, UIAnim.EaseOutQuint, delegate(double t) { try { page.Left = (int)Math.Round(SLIDE * (1 - t)); } catch { } },
                    delegate { try { page.Left = 0; page.Top = pageBaseY; } catch { } });
            }
            catch { }
        }

        private void ManualResRoutine()
        {
            // The dialog defaults to 1280×960 unless the current config holds a width of at least
            // CONTENT_W and a height of at least 480. In that case the config's size is offered
            // instead.
            int def = 1280;
            int defH = 960;
            try { GameConfig dfg = GameDetector.ReadConfig(); if (dfg != null && dfg.Width >= CONTENT_W && dfg.Height >= 480) { def = dfg.Width; defH = dfg.Height; } } catch { }
            using (InputDialog dlg = new InputDialog(GameProfiles.DisplayName(GameProfiles.CurrentId) + " · " + Lang.T("设置游戏分辨率", "Set Game Resolution", "設定遊戲解析度", "ゲーム解像度の設定", "게임 해상도 설정", "Définir la résolution", "Spielauflösung festlegen", "Establecer resolución", "Установить разрешение"),
                Lang.T("请输入要使用的游戏分辨率（宽×高）：", "Enter the game resolution to use (W x H):", "請輸入要使用的遊戲解析度（寬×高）：", "使用するゲーム解像度を入力：", "사용할 게임 해상도를 입력하세요:", "Entrez la résolution à utiliser :", "Zu verwendende Spielauflösung eingeben:", "Introduce la resolución a usar:", "Введите игровое разрешение:"), def, defH))
            {
                // Cancelling the dialog leaves every setting untouched.
                if (dlg.ShowDialog(this) == DialogResult.OK)
                {
                    int w = dlg.InputWidth, h = dlg.InputHeight;
                    // The manual size is handed to the detector, remembered in lastGameW and
                    // lastGameH, and persisted before the status is refreshed, so the saved
                    // settings already contain it.
                    GameDetector.SetManualGameResolution(w, h);
                    lastGameW = w; lastGameH = h;
                    SaveAppSettings();
                    RefreshStatus();
                    SetStatus("✓" + Lang.T("已手动设置游戏分辨率: ", "MANUAL RES SET: ", "已手動設定遊戲解析度: ", "手動でゲーム解像度を設定: ", "수동으로 게임 해상도 설정: ", "Résolution du jeu définie manuellement: ", "MANUELLE AUFLÖSUNG FESTGELEGT: ", "Resolución del juego establecida manualmente: ", "ИГРОВОЕ РАЗРЕШЕНИЕ УСТАНОВЛЕНО ВРУЧНУЮ: ") + w + "×" + h + GetAspectRatio(w, h));
                }
            }
        }

        // ==== 总览卡自适应布局 ====
        // 构建小标签
        private Label MakeCap(Control parent, string text, int x, int y, int w)
        {
            // Caption labels are a fixed 16 px tall and cut long text with an ellipsis instead of
            // wrapping.
            Label l = new Label { Text = text, Font = ValTheme.F10, ForeColor = ValTheme.TEXT_DIM, BackColor = Color.Transparent,
                AutoSize = false, Location = new Point(x, y), Size = new Size(w, 16), TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true };
            parent.Controls.Add(l); return l;
        }
        // 构建数值标签（粗体）
        private Label MakeGridVal(Control parent, int x, int y, int w)
        {
            // Value labels start empty and are 26 px tall in bold. They are filled in elsewhere.
            Label l = new Label { Text = "", Font = ValTheme.F10B, ForeColor = ValTheme.TEXT, BackColor = Color.Transparent,
                AutoSize = false, Location = new Point(x, y), Size = new Size(w, 26), TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true };
            parent.Controls.Add(l); return l;
        }

        /// <summary>
        /// Null or disposed controls are skipped, which lets the layout code name controls that may
        /// not have been created.
        /// </summary>
        private static void SetL(Control c, int x, int y, int w, int h) { if (c != null && !c.IsDisposed) c.SetBounds(x, y, w, h); }

        // 自定义胶囊面：底色随匹配色染淡、字为匹配色（抗锯齿）
        private void DrawMatchPill(Graphics g)
        {
            try
            {
                // An empty match text draws nothing, so the pill stays invisible until a value is
                // set.
                if (matchPill == null) return;
                string t = lblMatchVal == null ? "" : lblMatchVal.Text;
                if (string.IsNullOrEmpty(t)) return;
                // The pill takes its colour from the label's ForeColor, so colouring the label
                // also recolours the pill.
                Color c = (lblMatchVal == null) ? ValTheme.TEXT_DIM : lblMatchVal.ForeColor;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                Rectangle r = new Rectangle(0, 0, matchPill.Width - 1, matchPill.Height - 1);
                // The fill is the text colour at alpha 26 on light themes and 48 on dark ones.
                // This gives a faint tint of the same hue behind full-strength text.
                Color fill = Color.FromArgb(ValTheme.IsLight ? 26 : 48, c.R, c.G, c.B);
                using (GraphicsPath gp = DrawHelper.RoundRect(r, 17))
                using (SolidBrush b = new SolidBrush(fill)) g.FillPath(b, gp);
                TextRenderer.DrawText(g, t, ValTheme.F9B, r, c, TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
            }
            catch { }
        }

        // 英雄新布局：两栏 + 状态独立一行
        private void LayoutOverview(int lw, int aw)
        {
            try
            {
                // 游戏状态卡 = 两栏 + 独立一行
                if (heroCard != null)
                {
                    int col = PAD, gap = PAD;
                    // Two equal columns share the width after the outer padding on both sides and
                    // one gap of PAD between them. If PAD is 20 and lw is 900, colW is (900 − 60)
                    // / 2 = 420 and the right column starts at 460.
                    int colW = (lw - col * 2 - gap) / 2;
                    int right = col + colW + gap;
                    SetL(capDesk, col, 22, colW, 18);   SetL(lblDeskVal, col, 44, colW, 50);
                    SetL(lblMonitorVal, col, 100, colW, 18);
                    SetL(capHeroGame, right, 22, colW, 18); SetL(lblHeroGameVal, right, 44, colW, 50);
                    // The match pill is capped at 180 px wide even when its column is wider.
                    SetL(matchPill, right, 96, Math.Min(180, colW), 28);
                    // 游戏状态独立一行（整行宽）
                    SetL(lblHint, col, 130, lw - col * 2, 40);
                    heroCard.Invalidate();
                }
                // 操作行
                if (actionCard == null) return;
                // Only tagged controls are touched here. "stitle" and "sdesc" are hidden and
                // "snote" is shown; untagged controls and other tags keep their current
                // visibility.
                foreach (Control c in actionCard.Controls) { string tg = c.Tag as string; if (tg == null) continue; switch (tg) { case "stitle": case "sdesc": c.Visible = false; continue; case "snote": break; default: continue; } c.Visible = true; }
                int usableA = aw - 48;
                // The sync button takes 32% of the usable width. The switch and restore buttons
                // split what remains after a further 20 px. With aw 900, usableA is 852, syncW is
                // 272 and restoreW is 280.
                int syncW = (int)(usableA * 0.32), rowY = 20, rowH = 66, ggap = 16;
                int restoreW = (usableA - syncW - 20) / 2;
                if (btnSyncMaster != null) btnSyncMaster.SetBounds(PAD, rowY, syncW, rowH);
                if (btnSwitch != null) btnSwitch.SetBounds(PAD + syncW + ggap, rowY, restoreW, rowH);
                // The restore button sits 8 px after the switch button, while the gap after the
                // sync button is 16 px.
                if (btnRestore != null) btnRestore.SetBounds(PAD + syncW + ggap + restoreW + 8, rowY, restoreW, rowH);
                if (lblSyncTip != null) lblSyncTip.SetBounds(PAD, 98, aw - 48, 22);
            }
            catch { }
        }

        // 详情 5 列栅格布局
        private void LayoutDetails(int cw)
        {
            if (gridCard == null) return;
            try
            {
                // The 15 cells fill three rows of five columns after a fixed 136 px of side space.
                // With cw 900 each cell is 152 px wide, and the columns start at 88, 248, 408, 568
                // and 728.
                int piW = (cw - 136) / 5;
                Label[] caps = { capGame, capOriginal, capDDesk, capScale, capMode, capProc, capLauncher, capDSource, capCount, capLast, capHz, capSource, capAutoState, capUptime, capDWith };
                // caps and vals are parallel arrays. Entry i goes to row i / 5 and column i % 5,
                // so reordering one array without the other mismatches captions and values.
                Label[] vals = { lblGameVal, lblOriginalVal, lblDDesk, lblScaleVal, lblModeVal, lblGameProcVal, lblLauncherVal, lblDSource, lblSwitchCountVal, lblLastSyncVal, lblHzVal, lblSourceVal, lblAutoStateVal, lblUptimeVal, lblDWith };
                int[] capY = { 26, 104, 182 };   // 每行 cap 起始 y
                int[] valY = { 44, 122, 200 };   // 每行 val 起始 y
                for (int i = 0; i < 15; i++)
                {
                    // Each row has its own fixed y values from capY and valY, and the value label
                    // sits 18 px below its caption.
                    int row = i / 5, k = i % 5;
                    int x = 88 + k * (piW + 8);
                    if (caps[i] != null) caps[i].SetBounds(x, capY[row], piW, 18);
                    if (vals[i] != null) vals[i].SetBounds(x, valY[row], piW, 28);
                }
            }
            catch { }
        }

        // 工具页自适应布局：左操作 + 右更多，随窗口拉伸
        private void LayoutTools(int cw)
        {
            if (toolsCard == null) return;
            try
            {
                int gap = 32;
                // The left column takes 56% of the width and the right column starts 16 px after
                // it. With cw 900 that gives leftW 504, rightX 520 and rightW 364, and each of the
                // three link buttons is 116 px wide.
                int leftW = (int)(cw * 0.56);
                int rightX = leftW + 16;
                int rightW = cw - leftW - gap;
                int three = (rightW - 16) / 3;
                // Controls are placed by their string Tag. Untagged controls and unknown tags keep
                // their current bounds.
                foreach (Control c in toolsCard.Controls)
                {
                    string tg = c.Tag as string; if (tg == null) continue;
                    switch (tg)
                    {
                        case "capfile": c.SetBounds(20, PAD, leftW - 40, 20); break;
                        case "path": c.SetBounds(20, 52, leftW - 40, 84); break;
                        case "open": c.SetBounds(20, 146, (leftW - 48) / 2, 38); break;
                        // The two file buttons share the left column minus 48 px and sit 8 px
                        // apart.
                        case "copypath": c.SetBounds(20 + ((leftW - 48) / 2) + 8, 146, (leftW - 48) / 2, 38); break;
                        case "manual": c.SetBounds(20, 196, leftW - 40, 44); break;
                        case "noteL": c.SetBounds(20, 254, leftW - 40, 46); break;
                        case "capmore": c.SetBounds(rightX, PAD, rightW, 20); break;
                        case "appdata": c.SetBounds(rightX, 52, rightW, 38); break;
                        case "reset": c.SetBounds(rightX, 100, rightW, 38); break;
                        case "copyinfo": c.SetBounds(rightX, 146, rightW, 46); break;
                        // The three link buttons split the right column minus 16 px, with 8 px
                        // between each.
                        case "gh": c.SetBounds(rightX, 208, three, 38); break;
                        case "afd": c.SetBounds(rightX + three + 8, 208, three, 38); break;
                        case "bili": c.SetBounds(rightX + 2 * (three + 8), 208, three, 38); break;
                        case "noteR": c.SetBounds(rightX, 256, rightW, 42); break;
                    }
                }
                toolsCard.Invalidate();
            }
            catch { }
        }

        // 布局主内容区 —— 宽度介于 CONTENT_W 与 1280 之间，在导航区右侧水平、垂直居中
        private void LayoutContent()
        {
            // Tiny client sizes, such as a minimized window, skip layout entirely and leave every
            // control where it was.
            if (contentPanel == null || ClientSize.Width < 100 || ClientSize.Height < 100) return;
            try { contentPanel.SuspendLayout(); } catch { }
            // The usable height excludes 60 px of header and the status strip height.
            int W = ClientSize.Width, H = ClientSize.Height - 60 - STATUS_H;
            // 内容区从导航区（184）右侧开始
            int DW = W - 184 - 48; if (DW < CONTENT_W) DW = CONTENT_W; if (DW > 1280) DW = 1280;
            // 可用区内水平 + 垂直居中
            int DX = 184 + (W - 184 - DW) / 2; if (DX < 184) DX = 184;
            // The 400 px panel is centred vertically in that height but never starts above y 66.
            // With W 1400, DW is 1168 and DX is 184 + (1216 − 1168) / 2 = 208.
            int DY = 60 + (H - 400) / 2; if (DY < 66) DY = 66;
            contentPanel.Location = new Point(DX, DY); contentPanel.Size = new Size(DW, 400);

            // 入场位移：标题卡与标签栏按 _introShiftXTab 水平偏移，页面按 _introShiftY 垂直偏移
            pageBaseY = 72;
            foreach (Control c in contentPanel.Controls)
            {
                // _introShiftXTab and _introShiftY offset the header card, tab bar and pages
                // during the intro animation. Every other control in contentPanel is treated as a
                // page, PAGE_H tall.
                if (c is ValCard) c.SetBounds(_introShiftXTab, 0, DW, 64);
                else if (c == tabBar) c.SetBounds(_introShiftXTab, 72, DW, 38);
                else c.SetBounds(0, 72 + _introShiftY, DW, PAGE_H);
            }

            // The region label is shown only for the Valorant profile. The header buttons are then
            // packed right to left from DW − 18, with 8 px between them.
            bool mini = GameProfiles.IsValorant;
            int xb = DW - 18;
            if (regionBtnLabel != null && !regionBtnLabel.IsDisposed)
            {
                regionBtnLabel.Visible = mini;
                if (mini) { regionBtnLabel.Location = new Point(xb - regionBtnLabel.Width, 17); xb -= regionBtnLabel.Width + 8; }
            }
            if (gameBtnLabel != null && !gameBtnLabel.IsDisposed) { gameBtnLabel.Location = new Point(xb - gameBtnLabel.Width, 17); xb -= (gameBtnLabel.Width + 8); }
            // The name and player labels stretch up to 8 px before the leftmost header button but
            // keep at least 120 px.
            if (lblGameName != null && !lblGameName.IsDisposed) lblGameName.Width = Math.Max(120, xb - lblGameName.Left - 8);
            if (lblPlayer != null && !lblPlayer.IsDisposed) lblPlayer.Width = Math.Max(120, xb - lblPlayer.Left - 8);

            // 总览：两大卡 + 自适应栅格
            if (heroCard != null) heroCard.SetBounds(0, 0, DW, 174);
            // The hero card and the action card are stacked with an 8 px gap. Both cards get the
            // full content width before their inner controls are placed.
            if (actionCard != null) actionCard.SetBounds(0, 182, DW, 146);
            // The same width is passed as both arguments because both overview cards span the
            // whole panel.
            LayoutOverview(DW, DW);
            // 详情：5 列栅格
            if (gridCard != null) gridCard.SetBounds(0, 0, DW, PAGE_H);
            LayoutDetails(DW);
            // 工具：单卡，左右两栏
            if (toolsCard != null) toolsCard.SetBounds(0, 0, DW, PAGE_H);
            LayoutTools(DW);
            // Layout was suspended above, so every SetBounds takes effect in a single pass here.
            try { contentPanel.ResumeLayout(true); } catch { }
        }

        // ==== 后台任务期间的加载遮罩（独立 HUD 处理中窗口） ====
        private void BeginBusy(string text)
        {
            try
            {
                // The start tick is saved so that EndBusy can enforce the minimum display time.
                _busySince = Environment.TickCount;
                // The overlay covers this form's client area, converted to screen coordinates
                // because it is a separate window.
                BusyHost.Show(text, RectangleToScreen(ClientRectangle), ValTheme.BG, ValTheme.ACCENT);
            }
            catch { }
        }

        // 遮罩至少显示 320ms 再关，避免一闪而过
        private void EndBusy()
        {
            try
            {
                // The elapsed time is measured with Environment.TickCount. If the overlay has been
                // up for 100 ms, the thread sleeps another 220 ms; after 320 ms or more, it hides
                // at once.
                int rest = 320 - (Environment.TickCount - _busySince);
                // The sleep blocks the calling thread, and that is the UI thread when called from
                // the handlers in this class.
                if (rest > 0) Thread.Sleep(rest);
                BusyHost.Hide();
            }
            catch { }
        }

        // 后台静默检查更新（仅获取版本信息，不下载/执行；超时 6s、失败完全静默）
        private void StartSilentUpdateCheck()
        {
            try
            {
                // The network request runs on a thread-pool thread so the window stays responsive
                // while it waits.
                ThreadPool.QueueUserWorkItem(delegate
                {
                    string res = null;
                    // The fetch is limited to 6000 ms. An exception or an empty reply ends the
                    // check without any message.
                    try { res = UpdateChecker.FetchLatest(6000); } catch { }
                    if (string.IsNullOrEmpty(res)) return;
                    string version;
                    // Only the text before the first '|' is used, trimmed, as the version to
                    // compare.
                    try { version = res.Split('|')[0].Trim(); } catch { return; }
                    // Nothing more happens unless the fetched version is newer than "V1.1".
                    if (!UpdateChecker.IsNewer(version, "V1.1")) return;
                    try
                    {
                        // The status label and tray icon belong to the UI thread, so the update is
                        // marshalled with BeginInvoke. If that fails, for example because the form
                        // is closing, the error is swallowed.
                        BeginInvoke((Action)delegate
                        {
                            // The form may have been closed while the request was running, so
                            // disposal is checked again on the UI thread.
                            if (IsDisposed) return;
                            try
                            {
                                updateAvailableVersion = version;
                                SetStatus("⬆" + Lang.T("发现新版本 ", "Update available ", "發現新版本 ", "新しいバージョン ", "새 버전 ", "Nouvelle version ", "Neue Version ", "Nueva versión ", "Новая версия ") + version + Lang.T("（设置→检查更新）", " (Settings → Check update)", "（設定→檢查更新）", "（設定→更新確認）", "（설정→업데이트 확인）", " (Paramètres → MAJ)", " (Einstellungen → Update)", " (Ajustes → Buscar)", " (Настройки → Обновление)"));
                                // The tray balloon is shown for 5000 ms and only if the tray icon
                                // exists.
                                if (trayIcon != null) { trayIcon.BalloonTipTitle = Lang.T("ResSync 有新版本", "ResSync update available", "ResSync 有新版本", "ResSync の新バージョン", "ResSync 새 버전", "Mise à jour ResSync", "ResSync-Update", "Actualización de ResSync", "Обновление ResSync"); trayIcon.BalloonTipText = Lang.T("发现 ", "Version ", "發現 ", "バージョン ", "버전 ", "Version ", "Version ", "Versión ", "Версия ") + version + Lang.T("，可在「设置→检查更新」中更新", " — update via Settings → Check update", "，可在「設定→檢查更新」中更新", " があります（設定 → 更新を確認）", " 이 있습니다(설정 → 업데이트 확인)", " — via Paramètres → MAJ", " — via Einstellungen → Update", " — vía Ajustes → Buscar", " — через Настройки → Обновление"); trayIcon.ShowBalloonTip(5000); }
                            }
                            catch { }
                        });
                    }
                    catch { }
                });
            }
            catch { }
        }

        private bool IsAnyModalOpen()
        {
            // Any open form other than this one that is shown modally counts. Errors while
            // enumerating are treated as no modal open.
            try { foreach (Form f in Application.OpenForms) { if (!ReferenceEquals(f, this) && f.Modal) return true; } }
            catch { }
            return false;
        }

        private void SetStatus(string msg)
        {
            try
            {
                if (lblStatus != null && !IsDisposed)
                {
                    // The dot prefix is added here, so callers pass only the message text.
                    lblStatus.Text = "●  " + msg;
                    // The flash animation runs only when the text changes. Repeating the same
                    // message updates the label without flashing it again.
                    if (msg != lastStatusMsg) { lastStatusMsg = msg; AnimateStatusFlash(); }
                }
            }
            catch { }
        }
    }
}

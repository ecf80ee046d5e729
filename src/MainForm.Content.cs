/*
 * Rebuilds the whole content area from scratch after a language or version change. It disposes the
 * old controls, then builds a status header card with the game badge and name, the player-status
 * text and the region and game-switch buttons. It then makes three page panels: the overview page
 * holds the resolution hero card and the auto-sync card, and the tools page holds one two-column
 * tools card. Fields such as lblDeskVal, lblMatchVal and btnSyncMaster are reassigned on every
 * rebuild so other MainForm methods can update them later. Which page is visible at the end
 * depends on activePage.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace ResSync
{
    public partial class MainForm : Form
    {
        /// <summary>重建 contentPanel 中的所有页面内容（语言/版本切换后调用）</summary>
        void BuildContent()
        {
            // 收集旧控件再清空，手动回收以免资源累积
            var old = new System.Collections.Generic.List<Control>();
            // The children are copied out first so Clear and the Dispose calls below never change
            // the collection while it is being enumerated.
            foreach (Control c in contentPanel.Controls) old.Add(c);
            contentPanel.Controls.Clear();
            // Clear only detaches the controls, so they are disposed by hand. Each Dispose has its
            // own try so one failure doesn't leave the rest alive.
            foreach (var c in old) { try { c.Dispose(); } catch {} }
            // ---------- 页面一：总览 ----------
            // 顶栏：徽章 + 游戏名 + 状态 + 区域/切换游戏按钮
            {
                // The card is STATUS_H + 34 tall and the badge sits at y 17 with height STATUS_H,
                // which leaves 17 pixels above and below it.
                var statusPanel = new ValCard();
                statusPanel.Width = 888;
                statusPanel.Height = STATUS_H + 34;
                statusPanel.CutSize = 12;
                statusPanel.Location = new Point(0, 0);
                contentPanel.Controls.Add(statusPanel);

                // 当前游戏缩写徽章
                badgePanel = new Panel();
                badgePanel.Size = new Size(52, STATUS_H);
                badgePanel.Location = new Point(20, 17);
                badgePanel.BackColor = Color.Transparent;
                // 紧凑缩写，居中绘制
                badgePanel.Paint += (s, e) =>
                {
                    try
                    {
                        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                        // Subtracting 1 from width and height keeps the rounded path's right and
                        // bottom edges inside the client area so they aren't clipped.
                        var rc = new Rectangle(0, 0, badgePanel.Width - 1, badgePanel.Height - 1);
                        using (var bg = DrawHelper.RoundRect(rc, 8))
                        using (var br = new SolidBrush(ValTheme.ACCENT))
                            e.Graphics.FillPath(br, bg);
                        // The text rectangle starts at y 1 and is 2 pixels shorter than the panel,
                        // which nudges the centered abbreviation slightly down.
                        using (var sb = new SolidBrush(ValTheme.ON_ACCENT))
                            e.Graphics.DrawString(GameProfiles.Current.Short, ValTheme.F9B, sb,
                                new RectangleF(0, 1, badgePanel.Width, badgePanel.Height - 2), ValTheme.SF_CENTER);
                    }
                    catch { }
                };
                statusPanel.Controls.Add(badgePanel);

                // 游戏名（主）
                lblGameName = new Label
                {
                    Text = GameProfiles.DisplayName(GameProfiles.CurrentId),
                    Font = ValTheme.F13B,
                    ForeColor = ValTheme.TEXT,
                    BackColor = Color.Transparent,
                    AutoSize = false,
                    Size = new Size(400, 26),
                    Location = new Point(84, 9),
                    AutoEllipsis = true,
                    TextAlign = ContentAlignment.MiddleLeft,
                };
                statusPanel.Controls.Add(lblGameName);

                // 游戏状态：小字（位于游戏名下方）
                lblPlayer = new Label
                {
                    Text = Lang.T("检测中...", "Detecting...", "偵測中...", "検出中...", "감지 중...", "Détection...", "Erkennen...", "Detectando...", "Обнаружение..."),
                    Font = ValTheme.F9,
                    ForeColor = ValTheme.TEXT_DIM,
                    BackColor = Color.Transparent,
                    AutoSize = false,
                    Size = new Size(400, 18),
                    Location = new Point(84, 35),
                    AutoEllipsis = true,
                    TextAlign = ContentAlignment.MiddleLeft,
                };
                statusPanel.Controls.Add(lblPlayer);
                // 账户区域按钮
                regionBtnLabel = new ValButton
                {
                    Text = "",
                    Size = new Size(132, STATUS_H),
                    Location = new Point(744, 13),
                    Font = ValTheme.F9B,
                    CutSize = 6,
                    TabStop = false,
                };
                regionBtnLabel.NormalBg = ValTheme.CARD;
                regionBtnLabel.HoverBg = ValTheme.BTN_HOVER;
                regionBtnLabel.PressBg = ValTheme.ACCENT_PRESS;
                regionBtnLabel.NormalText = ValTheme.ACCENT;
                regionBtnLabel.HoverText = ValTheme.ACCENT;
                regionBtnLabel.BorderColor = ValTheme.BORDER;
                regionBtnLabel.Click += (s, e) =>
                {
                    // This is a 200 ms debounce. _lastRegionClick is updated only for accepted
                    // clicks, so rapid repeated clicks are dropped, not queued.
                    if ((DateTime.Now - _lastRegionClick).TotalMilliseconds < 200) return; // 防抖动
                    _lastRegionClick = DateTime.Now;
                    // The region cycles through 0, 1 and 2. For example, 2 becomes (2 + 1) % 3 = 0
                    // and wraps back.
                    GameDetector.AccountRegion = (GameDetector.AccountRegion + 1) % 3;
                    UpdateRegionLabel();
                    // Invalidate followed by Update forces the new label to paint right away,
                    // before the settings save and status work below.
                    regionBtnLabel.Invalidate();
                    try { regionBtnLabel.Update(); } catch {}
                    string rname = RegionName(GameDetector.AccountRegion);
                    string msg = Lang.T("区域：", "Region: ", "區域：", "リージョン：", "지역: ", "Région : ", "Region: ", "Región: ", "Регион: ") + rname;
                    // When the region is 0, the message also names the region from DetectedRegion,
                    // but only if that call returns a nonzero value.
                    if (GameDetector.AccountRegion == 0)
                    {
                        int det = DetectedRegion();
                        if (det != 0) msg += Lang.T("（检测到 ", " (detected ", "（偵測到 ", "（検出 ", "(감지 ", " (détecté ", " (erkannt ", " (detectado ", " (обнаружено ") + RegionName(det) + "）";
                    }
                    SetStatus(msg);
                    // The new region is saved before the re-detection work is posted, so it
                    // persists even if that work fails.
                    SaveAppSettings();
                    // 切换游戏账户区域后：清缓存 + 重建配置监视器，再立即重检
                    if (this.IsHandleCreated && !this.IsDisposed)
                        this.BeginInvoke(new Action(() =>
                        {
                            // The three caches are cleared first so that RefreshPlayerName,
                            // SetupConfigWatcher and the refresh below don't read values that
                            // belong to the old region.
                            try { GameDetector.InvalidatePlayerNameCache(); GameDetector.InvalidateConfigCache(); GameDetector.ResetConfigScanCache();
                                // Each step has its own try, so a failure in the name refresh
                                // doesn't stop the watcher rebuild or the status refresh.
                                try { RefreshPlayerName(); } catch {}
                                try { SetupConfigWatcher(); } catch {}
                                DetectionService.RequestRefresh(); RefreshStatus(); }
                            catch {}
                        }));
                };
                statusPanel.Controls.Add(regionBtnLabel);
                // BringToFront puts the button on top of its sibling controls inside the status
                // card.
                regionBtnLabel.BringToFront();

                // “切换游戏 ▾”按钮：点开下拉列表选择游戏
                gameBtnLabel = new ValButton
                {
                    Text = Lang.T("切换游戏 ▾", "Switch ▾", "切換遊戲 ▾", "ゲーム切替 ▾", "게임 전환 ▾", "Changer ▾", "Wechseln ▾", "Cambiar ▾", "Сменить ▾"),
                    Size = new Size(132, STATUS_H),
                    Location = new Point(600, 13),
                    Font = ValTheme.F9B,
                    CutSize = 6,
                    TabStop = false,
                };
                gameBtnLabel.NormalBg = ValTheme.CARD;
                gameBtnLabel.HoverBg = ValTheme.BTN_HOVER;
                gameBtnLabel.PressBg = ValTheme.ACCENT_PRESS;
                gameBtnLabel.NormalText = ValTheme.ACCENT;
                gameBtnLabel.HoverText = ValTheme.ACCENT;
                gameBtnLabel.BorderColor = ValTheme.BORDER;
                // The button itself is passed to ShowGameMenu.
                gameBtnLabel.Click += (s, e) => ShowGameMenu(gameBtnLabel);
                statusPanel.Controls.Add(gameBtnLabel);
                gameBtnLabel.BringToFront();
            }
            { pageOverview = MakePagePanel(); }
            { pageDetails  = MakePagePanel(); }
            { pageTools    = MakePagePanel(); }

            // —— 首页 Hero：两栏分辨率（顶部标签 + 大字）——
            heroCard = new ValCard
            {
                Height = 174, CutSize = 12,
                Location = new Point(0, 0)
            };
            // The hero card starts at y 0 on the overview page, and the action card below starts
            // at y 182, which is this card's height of 174 plus an 8-pixel gap.
            pageOverview.Controls.Add(heroCard);
            // 中线处分隔线（上下两段）
            heroCard.Paint += (s, pe) =>
            {
                try
                {
                    // The width is read on each paint rather than at build time, so the divider
                    // follows the card's actual size.
                    int cw = (s as Control).Width;
                    // The divider x is derived from the same column math as the values below it.
                    // For example, if PAD is 20 and cw is 888, then halfw = (888 - 40 - 20) / 2 =
                    // 414 and midX = 20 + 414 + 10 = 444.
                    int gap = PAD, halfw = (cw - PAD * 2 - gap) / 2;   // 与下方值同一列基准
                    int midX = PAD + halfw + gap / 2;                    // 与下方值同一列中线
                    pe.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                    using (var bpen = new Pen(ValTheme.BORDER))
                    {
                        // The two segments (22–50 and 86–126) leave a gap. The circle at arrowY = 68
                        // with radius 16 spans 52–84, so the arrow sits in that gap without
                        // touching the lines.
                        pe.Graphics.DrawLine(bpen, midX, 22, midX, 50);
                        pe.Graphics.DrawLine(bpen, midX, 86, midX, 126);
                    }
                    // 中央箭头图形
                    int arrowY = 68;
                    // The backing circle is translucent accent, with alpha 26 on the light theme
                    // and 55 on the dark theme. It is 32 pixels wide and centered on (midX,
                    // arrowY).
                    using (var circ = new SolidBrush(Color.FromArgb(ValTheme.IsLight ? 26 : 55, ValTheme.ACCENT)))
                        pe.Graphics.FillEllipse(circ, midX - 16, arrowY - 16, 32, 32);
                    using (var penR = new Pen(ValTheme.ACCENT, 2f))
                    {
                        // Round caps soften the ends of the 2-pixel shaft and head strokes.
                        penR.StartCap = LineCap.Round; penR.EndCap = LineCap.Round;
                        // The shaft runs from midX - 8 to midX + 6. Both head strokes end at (midX + 6,
                        // arrowY), so the arrow points right, from desktop toward game.
                        pe.Graphics.DrawLine(penR, midX - 8, arrowY, midX + 6, arrowY);
                        pe.Graphics.DrawLine(penR, midX, arrowY - 6, midX + 6, arrowY);
                        pe.Graphics.DrawLine(penR, midX, arrowY + 6, midX + 6, arrowY);
                    }
                }
                catch { }
            };
            // 左栏：当前桌面（顶部标签 + 数值）
            capDesk = MakeCap(heroCard, Lang.T("当前桌面","CURRENT DESKTOP","目前桌面","現在のデスクトップ","현재 데스크톱","Bureau actuel","Aktueller Desktop","Escritorio actual","Текущий рабочий стол"), PAD, 22, 300);
            lblDeskVal = new Label
            {
                Text = "", Font = ValTheme.F20B,
                ForeColor = ValTheme.TEXT, BackColor = Color.Transparent,
                AutoSize = false, Location = new Point(PAD, 44), Size = new Size(380, 48),
                TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true,
            };
            // The desktop value label is 380 wide and its text is cut with an ellipsis when it
            // doesn't fit.
            heroCard.Controls.Add(lblDeskVal);
            // 左栏补充：物理显示器（副文字，紧贴大数值下方）
            lblMonitorVal = new Label
            {
                Text = "", Font = ValTheme.F9,
                ForeColor = ValTheme.TEXT_DIM, BackColor = Color.Transparent,
                AutoSize = false, Location = new Point(PAD, 98), Size = new Size(360, 18),
                TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true,
            };
            heroCard.Controls.Add(lblMonitorVal);
            lblMatchVal = new Label { Text = "", Visible = false };   // 隐藏：保留供流程提示读取，但不再直接显示“已切换/未切换”
            // 隐藏值标签仍会触发其 TextChanged，这里联动重绘药丸
            heroCard.Controls.Add(lblMatchVal);
            // 药丸状态：由隐藏值标签驱动自绘
            matchPill = new Panel { Location = new Point(420 + 0 + 0, 94), Size = new Size(160, 28), BackColor = Color.Transparent };
            matchPill.Paint += (s, pe) => DrawMatchPill(pe.Graphics);
            // Control.Text raises TextChanged only when the value actually differs, so writing the
            // same status again causes no repaint.
            lblMatchVal.TextChanged += (s, e) => { try { matchPill.Invalidate(); } catch {} };
            heroCard.Controls.Add(matchPill);
            // 右栏：游戏分辨率（顶部标签 + 数值）
            capHeroGame = MakeCap(heroCard, Lang.T("游戏分辨率","GAME RES","遊戲解析度","ゲーム解像度","게임 해상도","Résolution","Spielauflösung","Resolución","Разреш. игры"), 420 + 0 + 0, 22, 300);
            lblHeroGameVal = new Label
            {
                Text = "", Font = ValTheme.F20B,
                ForeColor = ValTheme.TEXT, BackColor = Color.Transparent,
                AutoSize = false, Location = new Point(PAD + 396, 44), Size = new Size(400, 48),
                TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true,
            };
            heroCard.Controls.Add(lblHeroGameVal);
            // 流程提示（左对齐，顶部对齐）
            lblHint = new Label
            {
                Text = "", Font = ValTheme.F9,
                ForeColor = ValTheme.TEXT_DIM, BackColor = Color.Transparent,
                AutoSize = false, Location = new Point(PAD, 130), Size = new Size(600, 40),
                TextAlign = ContentAlignment.TopLeft,
            };
            heroCard.Controls.Add(lblHint);

            // —— 自动同步 卡片 ——
            actionCard = new ValCard
            {
                Height = 146, CutSize = 12,
                Location = new Point(0, 182)
            };
            pageOverview.Controls.Add(actionCard);
            // Sync Card
            { var lblSyncTitle = new Label { Text = Lang.T("自动同步","Auto Sync","自動同步","自動同期","자동 동기화","Sync auto","Auto-Sync","Sincronización","Авто-синхр."), Font = ValTheme.F11B, ForeColor = ValTheme.TEXT, BackColor = Color.Transparent, AutoSize = false, Size = new Size(260, 26), Location = new Point(14, 16), TextAlign = ContentAlignment.MiddleLeft }; lblSyncTitle.Tag = "stitle"; actionCard.Controls.Add(lblSyncTitle);
            // The button text starts empty. UpdateSyncMaster runs at the end of the click handler
            // to refresh the button.
            btnSyncMaster = new ValButton { Text = "", Width = 260, Height = 52, CutSize = 10, Font = ValTheme.F95B, NormalBg = ValTheme.ACCENT, HoverBg = ValTheme.ACCENT_HOVER, PressBg = ValTheme.ACCENT_PRESS, NormalText = ValTheme.ON_ACCENT, HoverText = ValTheme.ON_ACCENT, BorderColor = ValTheme.ACCENT, Location = new Point(14, 48) };
            btnSyncMaster.Click += (s, e) => {
                // The new state is worked out from autoSync before SetAutoSyncState runs, and the
                // tray menu is updated right after so both show the same state.
                bool next = !autoSync;
                SetAutoSyncState(next);
                UpdateTrayMenu();
                // 开→关时，若当前已在游戏分辨率则立即调回原始分辨率
                if (!next && originalResolution != null)
                {
                    try
                    {
                        DisplayMode cur = DisplayApi.GetCurrentMode();
                        if (cur != null)
                        {
                            // For example, if the original is 2560x1440 at 144 Hz and the current
                            // mode is 1920x1080 at 144 Hz, the size differs and the mode is
                            // reverted. If the current mode is 2560x1440 at 60 Hz, only the
                            // refresh rate differs, and that counts only when the original
                            // frequency is above 0.
                            bool needRevert = (cur.Width != originalResolution.Width || cur.Height != originalResolution.Height)
                                            || (originalResolution.Frequency > 0 && cur.Frequency != originalResolution.Frequency);
                            if (needRevert) SafeChangeResolution(originalResolution.Width, originalResolution.Height, originalResolution.Frequency);
                        }
                        // hasSwitched is cleared whenever the mode query doesn't throw, even when
                        // no revert was needed or the query returned null.
                        hasSwitched = false;
                    }
                    catch { }
                }
                // The status message is chosen only by the new on/off state.
                SetStatus(next ? Lang.T("自动同步已开启", "AUTO SYNC ON", "自動同步已開啟", "自動同期がオン", "자동 동기화 켜짐", "Sync auto activé", "AUTO-SYNC AKTIVIERT", "Sincronización activada", "АВТО-СИНХР. ВКЛ") : Lang.T("自动同步已关闭，已恢复原始分辨率", "AUTO SYNC OFF, restored", "自動同步已關閉，已恢復", "自動同期オフ、復元", "자동 동기화 꺼짐, 복원", "Sync auto désactivé", "AUTO-SYNC AUS", "Sync desactivada", "АВТО-СИНХР. ВЫКЛ"));
                UpdateSyncMaster();
                // RefreshStatus runs last, so it reads the state after any revert and after the
                // button update.
                RefreshStatus();
            };
            actionCard.Controls.Add(btnSyncMaster);
            lblSyncDesc = new Label { Text = Lang.T("开启后，检测到游戏启动自动切换到游戏分辨率，退出游戏自动恢复原始分辨率，全程无需手动。", "When on, switches to game resolution on launch and restores on exit, fully automatic.", "開啟後，遊戲啟動自動切換、退出自動恢復，全程免手動。", "オンでゲーム起動時に切替、終了時に復元、完全自動。", "켜면 게임 시작 시 전환, 종료 시 복원, 완전 자동.", "Active : bascule au lancement et restaure à la sortie.", "An: Beim Start wechseln, beim Beenden wiederherstellen.", "Al activar: cambia al iniciar y restaura al salir.", "Вкл: переключение при старте и отмена при выходе."), Font = ValTheme.F9, ForeColor = ValTheme.TEXT_DIM, BackColor = Color.Transparent, AutoSize = false, Size = new Size(260, 66), Location = new Point(14, 110), TextAlign = ContentAlignment.TopLeft };
            lblSyncDesc.Tag = "sdesc"; actionCard.Controls.Add(lblSyncDesc); }
            // 手动按钮
            {
                // The two manual buttons share y 184 and a width of 126. The restore button starts
                // at 14 + 126 + 8 = 148.
                var btnY = 184; var btnW = 126;
                btnSwitch = new ValButton
                {
                    Text = Lang.T("切换游戏分辨率","SWITCH TO GAME","切換遊戲解析度","ゲームへ切替","게임으로 전환","Résolution jeu","Spielauflösung","Res. de juego","Разрешение игры"), Width = btnW, Height = 42, CutSize = 9,
                    Font = ValTheme.F9,
                    NormalBg = ValTheme.ACCENT, HoverBg = ValTheme.ACCENT_HOVER,
                    PressBg = ValTheme.ACCENT_PRESS,
                    NormalText = ValTheme.ON_ACCENT, HoverText = ValTheme.ON_ACCENT,
                    BorderColor = ValTheme.ACCENT,
                    Location = new Point(14, btnY),
                };
                btnSwitch.Click += (s, e) => DoSwitch();
                actionCard.Controls.Add(btnSwitch);

                // Unlike the switch button, the restore button sets no background or text colors,
                // so ValButton's defaults apply. Its border is transparent.
                btnRestore = new ValButton
                {
                    Text = Lang.T("恢复原始分辨率","RESTORE ORIGINAL","恢復原始解析度","元に復元","원본 복원","Résolution d'origine","Original","Original","Исходное"), Width = btnW, Height = 42, CutSize = 9,
                    Font = ValTheme.F9,
                    BorderColor = Color.Transparent,
                    Location = new Point(14 + btnW + 8, btnY),
                };
                btnRestore.Click += (s, e) => DoRestore();
                actionCard.Controls.Add(btnRestore);

                // 热键提示
                var lblSyncTip = new Label
                {
                    Text = Lang.T("提示：也可在设置中自定义全局热键快速切换。", "Tip: set global hotkeys in Settings.", "提示：可在設定中自訂全域熱鍵。", "ヒント：設定でホットキーをカスタム。", "팁: 설정에서 단축키 지정.", "Astuce : raccourcis dans Réglages.", "Tipp: Tastenkürzel in Einstellungen.", "Consejo: atajos en Ajustes.", "Совет: горячие клавиши в настройках."),
                    Font = ValTheme.F85,
                    ForeColor = ValTheme.TEXT_DIM, BackColor = Color.Transparent,
                    AutoSize = false, Size = new Size(260, 30),
                    Location = new Point(14, 232),
                    TextAlign = ContentAlignment.TopLeft,
                };
                lblSyncTip.Tag = "snote";
                // The local variable hides the field of the same name, so this. is needed to store
                // it. UpdateSyncTip runs only after the field holds the new label.
                this.lblSyncTip = lblSyncTip; actionCard.Controls.Add(lblSyncTip);
                UpdateSyncTip();
            }

            // ---------- 页面：工具 ----------
            {
                // 合并为一张工具卡片，内部用分隔线区分「手动调整」与「服务/支持」
                toolsCard = new ValCard
                {
                    Width = 888, Height = PAGE_H, CutSize = 12,
                    Location = new Point(0, 0)
                };
                pageTools.Controls.Add(toolsCard);
                toolsCard.Paint += (s, pe) =>
                {
                    try
                    {
                        int cw = (s as Control).Width;
                        // The divider sits at 56% of the card width. At a width of 888 that is
                        // (int)(888 * 0.56) = 497, between the left column at x 20 and the right
                        // column at x 520.
                        int splitX = (int)(cw * 0.56);
                        using (var pen = new Pen(ValTheme.BORDER))
                            pe.Graphics.DrawLine(pen, splitX, 22, splitX, 310);
                    }
                    catch { }
                };
                // 左：手动调整
                var capFile = MakeToolsLabel(Lang.T("配置文件","CONFIG FILE","設定檔","設定ファイル","설정 파일","Fichier config","Konfigurationsdatei","Archivo config","Файл конфигурации"), 20, 16); capFile.Tag = "capfile"; toolsCard.Controls.Add(capFile);
                // The path text starts empty. Clicking the label copies the path, the same as the
                // copy-path button.
                lblConfigVal = new Label
                {
                    ForeColor = ValTheme.TEXT, BackColor = Color.Transparent,
                    AutoSize = false, Size = new Size(460, 72),
                    Location = new Point(20, 42),
                    Font = ValTheme.F9,
                    AutoEllipsis = true,
                    Cursor = Cursors.Default,
                    Tag = "path",
                };
                lblConfigVal.Click += (s, e) => CopyConfigPath();
                toolsCard.Controls.Add(lblConfigVal);

                // Every tools button here passes false to MakeToolsButton except the diagnostics
                // button, which passes true.
                var btnOpenDir = MakeToolsButton(Lang.T("打开目录","Open folder","開啟目錄","フォルダを開く","폴더 열기","Ouvrir","Ordner öffnen","Abrir carpeta","Открыть"), false);
                btnOpenDir.Tag = "open";
                btnOpenDir.Click += (s, e) => OpenConfigFolder();
                toolsCard.Controls.Add(btnOpenDir);

                var btnCopyPath = MakeToolsButton(Lang.T("复制路径","Copy path","複製路徑","パスをコピー","경로 복사","Copier le chemin","Pfad kopieren","Copiar ruta","Копировать путь"), false);
                btnCopyPath.Tag = "copypath";
                btnCopyPath.Click += (s, e) => CopyConfigPath();
                toolsCard.Controls.Add(btnCopyPath);

                var btnMRes = MakeToolsButton(Lang.T("手动设置游戏分辨率","Set game resolution","手動設置遊戲解析度","ゲーム解像度を手動設定","게임 해상도 수동 설정","Définir la résolution","Auflösung festlegen","Definir resolución","Задать разрешение"), false);
                btnMRes.Tag = "manual";
                btnMRes.Click += (s, e) => ManualResRoutine();
                toolsCard.Controls.Add(btnMRes);

                // This note closes the left column at y 216, under the manual-adjust buttons.
                var note1 = MakeToolsLabel(Lang.T("仅读取配置并修改桌面分辨率，不注入、不改游戏文件，不会封号。","Reads config and changes desktop resolution only; no injection, no ban risk.","僅讀取配置並修改桌面解析度，不注入、不封號。","設定の読み取りと解像度変更のみ、BANなし。","설정 읽기와 해상도 변경만, 제한 없음.","Lit la config, change la résolution, sans injection.","Liest nur Config, kein Bannrisiko.","Solo lee config, sin riesgo de baneo.","Только чтение конфигурации, без риска бана."), 20, 216); note1.Tag = "noteL";
                toolsCard.Controls.Add(note1);

                // 右：服务与支持
                var capMore = MakeToolsLabel(Lang.T("更多工具与链接","MORE & LINKS","更多工具與連結","その他ツール","추가 도구","Plus & liens","MEHR & LINKS","Más y enlaces","СЕРВИС"), 520, 16); capMore.Tag = "capmore";
                toolsCard.Controls.Add(capMore);

                var btnAppData = MakeToolsButton(Lang.T("打开数据目录","Open data folder","開啟資料目錄","データフォルダを開く","데이터 폴더 열기","Ouvrir les données","Datenordner öffnen","Abrir datos","Папка данных"), false);
                btnAppData.Tag = "appdata";
                btnAppData.Click += (s, e) => OpenAppDataDir();
                toolsCard.Controls.Add(btnAppData);

                var btnReset = MakeToolsButton(Lang.T("重新检测（清除缓存）","Re-detect (clear cache)","重新檢測（清除快取）","再検出（キャッシュ消去）","재검색(캐시 삭제)","Re-détecter (vider cache)","Neu erkennen (Cache)","Re-detectar (limpiar)","Определить заново"), false);
                btnReset.Tag = "reset";
                btnReset.Click += (s, e) => ResetAndDetect();
                toolsCard.Controls.Add(btnReset);

                btnCopyInfo = MakeToolsButton(Lang.T("复制诊断信息","Copy diagnostics","複製診斷資訊","診断情報をコピー","진단 정보 복사","Copier le diagnostic","Diagnose kopieren","Copiar diagnóstico","Копировать диагноз"), true);
                btnCopyInfo.Tag = "copyinfo";
                btnCopyInfo.Click += (s, e) => CopyDiagnostics();
                toolsCard.Controls.Add(btnCopyInfo);

                // The three link buttons all use the smaller F85 font, and each opens a fixed
                // address through OpenUrl.
                var btnLinkGH = MakeToolsButton("GitHub", false);
                btnLinkGH.Tag = "gh";
                btnLinkGH.Font = ValTheme.F85;
                btnLinkGH.Click += (s, e) => OpenUrl("https://github.com/example-dev/ResSync");
                toolsCard.Controls.Add(btnLinkGH);

                var btnLinkAfd = MakeToolsButton(Lang.T("爱发电","Aifadian","愛發電","愛発電","애발전","Aifadian","Aifadian","Aifadian","Aifadian"), false);
                btnLinkAfd.Tag = "afd";
                btnLinkAfd.Font = ValTheme.F85;
                btnLinkAfd.Click += (s, e) => OpenUrl("https://ifdian.net/a/ResSync");
                toolsCard.Controls.Add(btnLinkAfd);

                var btnLinkBili = MakeToolsButton(Lang.T("B站主页","Bilibili","B站主頁","Bilibili","빌리빌리","Bilibili","Bilibili","Bilibili","Bilibili"), false);
                btnLinkBili.Tag = "bili";
                btnLinkBili.Font = ValTheme.F85;
                btnLinkBili.Click += (s, e) => OpenUrl("https://space.bilibili.com/100000001");
                toolsCard.Controls.Add(btnLinkBili);

                var note2 = MakeToolsLabel(Lang.T("如遇异常，可先「重新检测」，再复制诊断信息反馈。","If abnormal, Re-detect then copy diagnostics.","異常時先「重新檢測」再複製診斷。","異常時は「再検出」後に診断をコピー。","오류 시 재검색 후 진단 복사.","Si anormal, re-détecter puis copier.","Bei Fehlern neu erkennen, dann Diagnose.","Si falla, re-detecta y copia.","При сбое — заново, затем копировать."), 520, 222); note2.Tag = "noteR";
                toolsCard.Controls.Add(note2);
            }
            // 页面背景与卡片阴影（一次性，绑定到各页面）
            pageOverview.Paint += (s, pe) => {
                try
                {
                    if (heroCard != null) DrawHelper.DrawShadow(pe.Graphics, heroCard.Bounds, heroCard.CutSize, 6);
                    if (actionCard != null) DrawHelper.DrawShadow(pe.Graphics, actionCard.Bounds, actionCard.CutSize, 6);
                }
                catch { }
            };
            pageDetails.Paint += (s, pe) => {
                try
                {
                    // gridCard isn't created in this method, so the details page draws its shadow
                    // only once that field has been set.
                    if (gridCard != null) DrawHelper.DrawShadow(pe.Graphics, gridCard.Bounds, gridCard.CutSize, 6);
                }
                catch { }
            };
            pageTools.Paint += (s, pe) => {
                try
                {
                    if (toolsCard != null) DrawHelper.DrawShadow(pe.Graphics, toolsCard.Bounds, toolsCard.CutSize, 6);
                }
                catch { }
            };
            // The pages are added after the status card, so that card stays the first child of
            // contentPanel.
            contentPanel.Controls.Add(pageOverview);
            contentPanel.Controls.Add(pageDetails);
            contentPanel.Controls.Add(pageTools);
            // An activePage of 0 shows the overview and 1 shows the tools page. The details page
            // is always hidden here, and any other value leaves every page hidden.
            pageOverview.Visible = activePage == 0;
            pageDetails.Visible = false;
            pageTools.Visible = activePage == 1;
        }

        /// <summary>
        /// Builds a small centered accent label. The y argument is measured from below the status
        /// bar, so y 10 is placed at 10 + STATUS_H.
        /// </summary>
        Label MakeBandLabel(string text, int y)
        {
            return new Label
            {
                Text = text, Font = ValTheme.F10B,
                ForeColor = ValTheme.ACCENT, BackColor = Color.Transparent,
                AutoSize = false, Size = new Size(72, 22), Location = new Point(16, y + STATUS_H),
                TextAlign = ContentAlignment.MiddleCenter
            };
        }

        /// <summary>
        /// Builds a bold 460 by 20 label at the given position, used for the tools card's captions
        /// and notes. Longer text is not wrapped beyond those 20 pixels.
        /// </summary>
        Label MakeToolsLabel(string text, int x, int y)
        {
            return new Label
            {
                Text = text,
                Font = ValTheme.F95B,
                ForeColor = ValTheme.TEXT, BackColor = Color.Transparent,
                AutoSize = false, Size = new Size(460, 20),
                Location = new Point(x, y),
                TextAlign = ContentAlignment.MiddleLeft
            };
        }
    }
}

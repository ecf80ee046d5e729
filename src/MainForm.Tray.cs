/*
 * Manages the window's system tray icon and supplies the localized text for the about and help
 * dialogs. EnsureTrayIcon builds the NotifyIcon and its dark-themed context menu once. It wires
 * the menu to ShowMainWindow, an auto sync toggle, DoSwitch, DoRestore and a flagged Close, and
 * keeps the item fields that UpdateTrayMenu later edits. UpdateTrayMenu sets the auto sync item's
 * prefix and color from the shared autoSync field, so it runs after every change to that flag.
 * ShowMainWindow brings back a hidden or minimized window, redoes its layout and schedules a
 * deferred status refresh. GetAboutSections and GetHelpSections choose a string array by
 * Lang.Current, with one markdown-style section per element.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Linq;

using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace ResSync
{
    // ==================== 主窗口 ====================

    public partial class MainForm : Form
    {
        // ==================== 说明窗口 ====================
        private string[] GetAboutSections()
        {
            // Each listed language returns five sections in the same order. Any language without
            // its own case, English included, falls through to the default branch.
            switch (Lang.Current)
            {
                // Every section has the same shape: a first line starting with "## ", then body
                // lines joined by \n. Keep the section count and order the same across languages
                // so the translations stay aligned.
                case LangType.CN: return new[] { "## 关于 ResSync\n游戏分辨率同步工具，解决全屏游戏切桌面黑屏问题", "## 版本信息\n版本：V1.1\n适用：无畏契约", "## 开发团队\n作者：B站@SampleAuthor\n辅助开发：豆包 AI\n项目地址：repo.example/SampleAuthor/ResSync", "## 著作权\n© 2026 SampleAuthor. All Rights Reserved.\n本工具仅供学习交流使用", "## 核心功能\n• 自动检测游戏分辨率\n• 一键切换桌面分辨率\n• 自动同步：启动自动切换、退出自动恢复\n• 画面缩放/拉伸分析与实时监控\n• 支持9种语言" };
                case LangType.TW: return new[] { "## 關於 ResSync\n遊戲解析度同步工具，解決全螢幕遊戲切桌面黑屏問題", "## 版本資訊\n版本：V1.1\n適用：無畏契約", "## 開發團隊\n作者：B站@SampleAuthor\n輔助開發：豆包AI\n項目地址：repo.example/SampleAuthor/ResSync", "## 著作權\n© 2026 SampleAuthor. All Rights Reserved.\n本工具僅供學習交流使用", "## 核心功能\n• 自動偵測遊戲解析度\n• 一鍵切換桌面解析度\n• 自動同步：啟動自動切換、退出自動恢復\n• 畫面縮放分析與即時監控\n• 支援9種語言" };
                case LangType.JA: return new[] { "## ResSyncについて\nゲーム解像度同期ツール。フルスクリーンゲームのAlt+Tab黑屏問題を解決します", "## バージョン情報\nバージョン：V1.1\n対応：VALORANT", "## 開発チーム\n作者：B站@SampleAuthor\n開発補助：豆包AI\nリポジトリ：repo.example/SampleAuthor/ResSync", "## 著作権\n© 2026 SampleAuthor. All Rights Reserved.\nこのツールは学習交流用です", "## 主な機能\n• ゲーム解像度の自動検出\n• ワンクリックでデスクトップ解像度を切替\n• 自動同期：起動で自動切替・終了で復元\n• 画面スケール分析とリアルタイム監視\n• 9言語対応" };
                case LangType.KO: return new[] { "## ResSync 정보\n게임 해상도 동기화 도구. 풀스크린 게임의 Alt+Tab 블랙스크린 문제를 해결합니다.", "## 버전 정보\n버전: V1.1\n대상: 발로란트", "## 개발 팀\n작성: B站@SampleAuthor\n개발 보조: Doubao AI\n저장소: repo.example/SampleAuthor/ResSync", "## 저작권\n© 2026 SampleAuthor. All Rights Reserved.\n이 도구는 학습 교류용입니다.", "## 주요 기능\n• 게임 해상도 자동 감지\n• 원클릭 데스크톱 해상도 전환\n• 자동 동기화: 시작 시 전환·종료 시 복원\n• 화면 스케일 분석 및 실시간 모니터링\n• 9개 언어 지원" };
                case LangType.FR: return new[] { "## À propos de ResSync\nOutil de synchronisation de résolution de jeu. Résout l'écran noir Alt+Tab dans les jeux plein écran.", "## Version\nVersion: V1.1\nCompatible: VALORANT", "## Équipe\nAuteur: B站@SampleAuthor\nAssistant: Doubao AI\nDépôt: repo.example/SampleAuthor/ResSync", "## Copyright\n© 2026 SampleAuthor. All Rights Reserved.\nCet outil est destiné à l'apprentissage.", "## Fonctionnalités\n•Détection auto de la résolution du jeu\n•Changement de résolution en un clic\n•Sync auto : bascule au lancement, retour à la sortie\n•Analyse du cadrage et surveillance en temps réel\n•9 langues supportées" };
                case LangType.DE: return new[] { "## Über ResSync\nSpielauflösungs-Synchronisationstool. Löst das Alt+Tab-Schwarzbild-Problem bei Vollbildspielen.", "## Version\nVersion: V1.1\nKompatibel: VALORANT", "## Team\nAutor: B站@SampleAuthor\nAssistent: Doubao AI\nRepository: repo.example/SampleAuthor/ResSync", "## Copyright\n© 2026 SampleAuthor. All Rights Reserved.\nDieses Tool ist für Lernzwecke gedacht.", "## Funktionen\n• Automatische Erkennung der Spielauflösung\n• Desktop-Auflösung mit einem Klick wechseln\n• Auto-Sync: beim Start wechseln, beim Beenden zurück\n• Skalierungsanalyse & Echtzeit-Monitoring\n• 9 Sprachen unterstützt" };
                case LangType.ES: return new[] { "## Acerca de ResSync\nHerramienta de sincronización de resolución de juegos. Resuelve la pantalla negra al cambiar de pantalla en juegos a pantalla completa.", "## Versión\nVersión: V1.1\nCompatible: VALORANT", "## Equipo\nAutor: B站@SampleAuthor\nAsistente: Doubao AI\nRepositorio: repo.example/SampleAuthor/ResSync", "## Copyright\n© 2026 SampleAuthor. All Rights Reserved.\nEsta herramienta es para aprendizaje.", "## Funciones\n• Detección automática de resolución del juego\n• Cambio de resolución con un clic\n• Sincronización: cambia al iniciar, restaura al salir\n• Análisis de escalado y monitoreo en tiempo real\n• 9 idiomas soportados" };
                case LangType.RU: return new[] { "## О ResSync\nИнструмент синхронизации разрешения игры. Решает проблему чёрного экрана при Alt+Tab в полноэкранных играх.", "## Версия\nВерсия: V1.1\nСовместимость: VALORANT", "## Команда\nАвтор: B站@SampleAuthor\nПомощник: Doubao AI\nРепозиторий: repo.example/SampleAuthor/ResSync", "## Авторские права\n© 2026 SampleAuthor. All Rights Reserved.\nЭтот инструмент предназначен для обучения.", "## Основные функции\n• Автоматическое определение разрешения игры\n• Смена разрешения рабочего стола в один клик\n• Авто-синхр.: смена при старте, отмена при выходе\n• Анализ масштаба и мониторинг в реальном времени\n• Поддержка 9 языков" };
                // The default array is the English text returned for any LangType value not
                // matched above.
                default: return new[] { "## About ResSync\nGame resolution sync tool, solves Alt+Tab blackscreen in fullscreen games.", "## Version\nVersion: V1.1\nWorks with: VALORANT", "## Team\nAuthor: Bilibili@SampleAuthor\nAssistant: Doubao AI\nRepository: repo.example/SampleAuthor/ResSync", "## Copyright\n© 2026 SampleAuthor. All Rights Reserved.\nFor educational use only.", "## Features\n• Auto-detect game resolution\n• One-click desktop switch\n• Auto Sync: switch on launch, restore on exit\n• Scaling analysis & real-time monitor\n• 9 languages supported" };
            }
        }

        /// <summary>
        /// Opens the help text as a modal dialog. Lang.T takes one string per language in a fixed
        /// order: Simplified Chinese, English, Traditional Chinese, Japanese, Korean, French,
        /// German, Spanish, Russian.
        /// </summary>
        private void ShowHelp()
        {
            // The using block disposes the dialog after ShowDialog returns, because a form shown
            // modally is only hidden when closed, not disposed. "?" and the section array from
            // GetHelpSections are passed to the InfoForm constructor along with the localized
            // title.
            using (var form = new InfoForm(Lang.T("帮助 - ResSync", "Help - ResSync", "說明 - ResSync", "ヘルプ - ResSync", "도움말 - ResSync", "Aide - ResSync", "Hilfe - ResSync", "Ayuda - ResSync", "Помощь - ResSync"), "?", GetHelpSections()))
            {
                // Passing this form as owner keeps the dialog above the main window and blocks
                // input to the main window until the dialog closes.
                form.ShowDialog(this);
            }
        }

        /// <summary>
        /// Uses the same selection scheme as GetAboutSections: one five-section array per language
        /// chosen by Lang.Current, with the English array as the default for anything unlisted.
        /// </summary>
        private string[] GetHelpSections()
        {
            switch (Lang.Current)
            {
                // In every language the sections appear in the same order: quick start, auto sync,
                // universal use, FAQ, best practices.
                case LangType.CN: return new[] { "## 快速开始\n1. 启动程序，自动检测游戏分辨率\n2. 开启「自动同步」即可全自动（推荐）\n3. 或手动点击「切换分辨率」\n4. 打完游戏点击「恢复分辨率」", "## 自动同步\n开启后，游戏内改分辨率时桌面自动同步，切屏零黑屏。\n游戏运行中桌面≠游戏分辨率时3秒内自动切换", "## 通用版说明\n本工具适用于所有全屏游戏。\n默认支持无畏契约，其他游戏可在设置中手动指定分辨率", "## 常见问题\nQ: 分辨率检测不准？\nA: 点「刷新」重新检测，或在设置中手动输入。\n\nQ: 切屏还是黑屏？\nA: 确保开启「自动同步」，桌面和游戏分辨率一致即可。\n\nQ: 原始分辨率设置错了？\nA: 在设置中修改原始桌面分辨率为你的显示器原生分辨率", "## 最佳实践\n• 游戏内设置显示模式为「全屏」\n• 开启自动同步后无需手动操作\n• 自动同步开启后全程无需手动操作\n• 定期检查更新获取最新功能" };
                case LangType.TW: return new[] { "## 快速開始\n1. 啟動程式，自動偵測遊戲解析度\n2. 開啟「自動同步」即可全自動（推薦）\n3. 或手動點擊「切換解析度」\n4. 打完遊戲點擊「恢復解析度」", "## 自動同步\n開啟後，遊戲內改解析度時桌面自動同步，切屏零黑屏。\n遊戲執行中桌面≠遊戲解析度時3秒內自動切換", "## 通用版說明\n本工具適用於所有全螢幕遊戲。\n預設支援無畏契約，其他遊戲可在設定中手動指定解析度", "## 常見問題\nQ: 解析度偵測不準？\nA: 點「重新整理」重新偵測，或在設定中手動輸入。\n\nQ: 切屏還是黑屏？\nA: 確保開啟「自動同步」，桌面和遊戲解析度一致即可。\n\nQ: 原始解析度設定錯了？\nA: 在設定中修改原始桌面解析度為你的顯示器原生解析度", "## 最佳實踐\n• 遊戲內設定顯示模式為「全螢幕」\n• 開啟自動同步後無需手動操作\n• 自動同步開啟後全程無需手動操作\n• 定期檢查更新獲取最新功能" };
                case LangType.JA: return new[] { "## クイックスタート\n1. プログラムを起動すると、ゲーム解像度を自動検出します\n2. 「自動同期」をオンにすると全自動（推奨）\n3. または手動で「解像度切替」をクリック\n4. ゲーム終了後に「解像度復元」をクリック", "## 自動同期\n有効にすると、ゲーム内で解像度を変更した際にデスクトップも自動同期され、切替時の黑屏がなくなります。\nゲーム実行中にデスクトップ≠ゲーム解像度の場合3秒以内に自動切替します", "## ユニバーサル版について\nこのツールは全てのフルスクリーンゲームに対応しています。\nデフォルトでVALORANTに対応、他のゲームは設定で手動指定できます", "## よくある質問\nQ: 解像度の検出が不正確？\nA: 「更新」をクリックして再検出するか、設定で手動入力してください。\n\nQ: 切替時にまだ黑屏が出る？\nA: 「自動同期」を有効にし、デスクトップとゲームの解像度を一致させてください。\n\nQ: 元の解像度の設定が間違っている？\nA: 設定で元のデスクトップ解像度をモニターのネイティブ解像度に変更してください。", "## ベストプラクティス\n• ゲーム内の表示モードを「フルスクリーン」に設定\n• 自動同期有効後は手動操作不要\n• 自動同期をオンにすれば操作は不要です\n• 定期的に更新を確認して最新機能を入手" };
                case LangType.KO: return new[] { "## 빠른 시작\n1. 프로그램을 실행하면 게임 해상도를 자동 감지합니다\n2. 「자동 동기화」를 켜면 완전 자동 (추천)\n3. 또는 수동으로 「해상도 전환」클릭\n4. 게임 종료 후 「해상도 복원」클릭", "## 자동 동기화\n활성화하면 게임 중 해상도 변경 시 데스크톱이 자동 동기화되어 전환 시 블랙스크린이 없어집니다\n게임 실행 중 데스크톱≠게임 해상도인 경우 1초 이내에 자동 전환합니다", "## 유니버설 버전\n이 도구는 모든 풀스크린 게임에 대응합니다.\n기본적으로 발로란트에 대응하며 다른 게임은 설정에서 수동 지정할 수 있습니다.", "## 자주 묻는 질문\nQ: 해상도 감지가 부정확한가요?\nA: 「새로고침」을 클릭하여 재감지하거나 설정에서 수동 입력하세요.\n\nQ: 전환 후 여전히 블랙스크린이 나오나요?\nA: 「자동 동기화」를 활성화하여 데스크톱과 게임 해상도를 일치시키세요.\n\nQ: 원본 해상도 설정이 잘못되었나요?\nA: 설정에서 원본 데스크톱 해상도를 모니터 네이티브 해상도로 변경하세요.", "## 모범 사례\n• 게임 중 표시 모드를 「풀스크린」으로 설정\n• 자동 동기화 활성화 시 수동 조작 불필요\n• 자동 동기화를 켜면 조작이 필요 없습니다\n• 정기적으로 업데이트를 확인하여 최신 기능을 입수" };
                case LangType.FR: return new[] { "## Démarrage rapide\n1. Lancez le programme, détecte auto la résolution du jeu\n2. Activez 'Sync auto' pour tout automatiser (recommandé)\n3. Ou cliquez manuellement sur 'Changer'\n4. Cliquez sur 'Restaurer' après avoir joué", "## Synchronisation auto\nLorsqu'activée, le bureau se synchronise auto quand la résolution du jeu change.\nChange en moins d'1 seconde quand bureau ?résolution du jeu.", "## Édition universelle\nFonctionne avec TOUS les jeux plein écran.\nVALORANT par défaut, configurez manuellement les autres jeux dans Paramètres.", "## FAQ\nQ: Détection de résolution incorrecte ?\nR: Cliquez sur 'Actualiser' ou configurez manuellement dans Paramètres.\n\nQ: Toujours un écran noir en Alt+Tab ?\nR: Activez 'Sync auto', assurez-vous que le bureau correspond au jeu.\n\nQ: Mauvaise résolution d'origine ?\nR: Changez-la dans Paramètres à la résolution native de votre moniteur.", "## Bonnes pratiques\n•Réglez le mode d'affichage du jeu sur 'Plein écran'\n•Aucune action manuelle nécessaire avec la sync auto\n•La sync auto gère tout automatiquement\n•Vérifiez régulièrement les mises à jour" };
                case LangType.DE: return new[] { "## Schnellstart\n1. Programm starten, erkennt Spielauflösung automatisch\n2. Aktivieren Sie 'Auto-Sync' für volle Automatisierung (empfohlen)\n3. Oder klicken Sie manuell auf 'Wechseln'\n4. Klicken Sie nach dem Spielen auf 'Wiederherstellen'", "## Auto-Sync\nWenn aktiviert, synchronisiert sich der Desktop automatisch bei Änderung der Spielauflösung.\nWechselt innerhalb von 1 Sekunde wenn Desktop ?Spielauflösung.", "## Universal-Edition\nFunktioniert mit ALLEN Vollbildspielen.\nVALORANT standardmäßig, andere Spiele manuell in den Einstellungen festlegen.", "## FAQ\nF: Falsche Auflösungserkennung?\nA: Klicken Sie auf 'Aktualisieren' oder legen Sie es manuell in den Einstellungen fest.\n\nF: Immer noch Schwarzbild bei Alt+Tab?\nA: Aktivieren Sie 'Auto-Sync', stellen Sie sicher, dass Desktop mit Spiel übereinstimmt.\n\nF: Falsche Originalauflösung?\nA: Ändern Sie sie in den Einstellungen auf die native Auflösung Ihres Monitors.", "## Best Practices\n•Stellen Sie den Spielanzeigemodus auf 'Vollbild'\n•Keine manuelle Aktion mit Auto-Sync nötig\n•Auto-Sync erledigt alles automatisch\n•Regelmäßig nach Updates suchen" };
                case LangType.ES: return new[] { "## Inicio rápido\n1. Inicia el programa, detecta auto la resolución del juego\n2. Activa 'Sincronización' para automatización total (recomendado)\n3. O haz clic manualmente en 'Cambiar'\n4. Haz clic en 'Restaurar' después de jugar", "## Sincronización auto\nCuando se activa, el escritorio se sincroniza auto al cambiar la resolución del juego.\nCambia en 1 segundo cuando escritorio ?resolución del juego.", "## Edición universal\nFunciona con TODOS los juegos de pantalla completa.\nVALORANT por defecto, configura otros juegos manualmente en Ajustes.", "## FAQ\nP: ¿Detección de resolución incorrecta?\nR: Haz clic en 'Actualizar' o configúralo manualmente en Ajustes.\n\nP: ¿Sigue habiendo pantalla negra en Alt+Tab?\nR: Activa 'Sync auto', asegúrate de que el escritorio coincida con el juego.\n\nP: ¿Resolución original incorrecta?\nR: Cámbiala en Ajustes a la resolución nativa de tu monitor.", "## Buenas prácticas\n•Establece el modo de visualización del juego en 'Pantalla completa'\n•No se necesita acción manual con la sync auto\n•La sincronización automática lo hace todo\n•Comprueba actualizaciones regularmente" };
                case LangType.RU: return new[] { "## Быстрый старт\n1. Запустите программу, авто определяет разрешение игры\n2. Включите 'Авто синхронизацию' для полной автоматизации (рекомендуется)\n3. Или вручную нажмите 'Переключить'\n4. Нажмите 'Восстановить' после игры", "## Авто синхронизация\nПри включении рабочий стол автоматически синхронизируется при изменении разрешения игры.\nПереключается за 1 секунду, когда рабочий стол ?разрешение игры.", "## Универсальная версия\nРаботает со ВСЕМИ полноэкранными играми.\nПо умолчанию VALORANT, другие игры настраиваются вручную в Настройках.", "## FAQ\nВ: Неправильное определение разрешения?\nО: Нажмите 'Обновить' или настройте вручную в Настройках.\n\nВ: По-прежнему чёрный экран при Alt+Tab?\nО: Включите 'Авто синхронизацию', убедитесь, что рабочий стол совпадает с игрой.\n\nВ: Неправильное исходное разрешение?\nО: Измените его в Настройках на нативное разрешение вашего монитора.", "## Лучшие практики\n• Установите режим отображения игры на 'Полный экран'\n• Ручные действия не нужны при авто синхронизации\n•Авто синхронизация делает всё сама\n•Регулярно проверяйте обновления" };
                // This default English array is also what any future LangType value without its
                // own case will show until a translation is added here.
                default: return new[] { "## Quick Start\n1. Launch, auto-detects game resolution\n2. Click 'Smart Mode' for full automation (recommended)\n3. Or manually click 'Switch'\n4. Click 'Restore' after gaming", "## Auto Sync\nWhen enabled, desktop auto-syncs when game resolution changes.\nSwitches within 1 second when desktop differs from game resolution.", "## Universal Edition\nWorks with ALL fullscreen games.\nVALORANT by default, set manually for other games in Settings.", "## FAQ\nQ: Resolution detection wrong?\nA: Click 'Refresh' or set manually in Settings.\n\nQ: Still blackscreen on Alt+Tab?\nA: Enable 'Auto Sync', ensure desktop matches game.\n\nQ: Wrong original resolution?\nA: Change it in Settings to your monitor native resolution.", "## Best Practices\n•Set game display mode to 'Fullscreen'\n•No manual action needed with Auto Sync\n•Use Smart Mode when launching games\n•Check for updates regularly" };
            }
        }

        /// <summary>
        /// Brings the window back from the tray: it shows the form, restores its taskbar button,
        /// un-minimizes it and focuses it, then redoes the layout and tray menu and queues a status
        /// refresh.
        /// </summary>
        private void ShowMainWindow()
        {
            Show();
            ShowInTaskbar = true;
            // _wasMinimized records that the window came back from a minimized state. The state is
            // then set to Normal so that Activate brings up a usable window and not a taskbar
            // button.
            if (WindowState == FormWindowState.Minimized) { _wasMinimized = true; WindowState = FormWindowState.Normal; }
            // Activate comes after the state change so focus goes to the window that is now
            // visible.
            Activate();
            // Layout exceptions are swallowed so a layout problem cannot stop the window from
            // appearing. LayoutChrome runs before LayoutContent.
            try { LayoutChrome(); LayoutContent(); } catch { }
            try
            {
                // The tray menu text is refreshed first, so the auto sync entry is correct even if
                // the deferred refresh below never runs.
                UpdateTrayMenu();
                // A one-shot 50 ms WinForms timer delays RefreshStatus until the UI thread has
                // handled the messages queued by showing and resizing the window. Its Tick runs on
                // the UI thread through the message loop.
                var delayTimer = new System.Windows.Forms.Timer { Interval = 50 };
                delayTimer.Tick += (s, ev) =>
                {
                    // The timer stops and disposes itself on its first tick, so it fires only
                    // once. The IsDisposed check covers the form being closed during those 50 ms,
                    // and any refresh error is swallowed.
                    delayTimer.Stop(); delayTimer.Dispose();
                    if (!IsDisposed) { try { RefreshStatus(); } catch { } }
                };
                delayTimer.Start();
            }
            catch { }
        }

        /// <summary>
        /// Creates the tray icon only once: if trayIcon already exists it returns at once, so
        /// repeated calls add no second icon or duplicate handlers. On the first call it builds the
        /// icon and menu and stores the item fields that UpdateTrayMenu and other code use.
        /// </summary>
        private void EnsureTrayIcon()
        {
            if (trayIcon != null) return;
            trayIcon = new NotifyIcon();
            // Uses the form's own icon. The icon becomes visible right away, before the context
            // menu is attached further down.
            trayIcon.Icon = Icon;
            trayIcon.Text = "ResSync V1.1";
            trayIcon.Visible = true;

            // A double click and a left single click both open the main window. Right clicks are
            // left to the ContextMenuStrip attached at the end.
            trayIcon.DoubleClick += (s, e) => { ShowMainWindow(); };
            trayIcon.MouseClick += (s, ev) =>
            {
                if (ev.Button == MouseButtons.Left) { ShowMainWindow(); }
            };

            // HandContextMenuStrip with DarkToolStripRenderer and ValTheme colors gives the menu
            // the app's dark look. The image and check margins are hidden, so the auto sync state
            // is shown through a text prefix instead.
            var trayMenu = new HandContextMenuStrip();
            trayMenu.Renderer = new DarkToolStripRenderer(); trayMenu.BackColor = ValTheme.CARD;
            trayMenu.ForeColor = ValTheme.TEXT; trayMenu.ShowImageMargin = false; trayMenu.ShowCheckMargin = false;
            trayMenu.Padding = new Padding(4); trayMenu.DropShadowEnabled = true;
            // A disabled item acts as a non-clickable title. li and lbl refer to the same item.
            var li = new ToolStripMenuItem("ResSync V1.1"); li.Enabled = false;
            var lbl = li;
            lbl.Font = ValTheme.F9B; lbl.ForeColor = ValTheme.ACCENT; lbl.BackColor = ValTheme.CARD;
            trayMenu.Items.Add(lbl);
            trayMenu.Items.Add(new ToolStripSeparator());

            // Item texts come from Lang.T when the menu is built. Only the auto sync item is
            // retitled later, through UpdateTrayMenu.
            trayItemShow = new ToolStripMenuItem(Lang.T("显示主窗口", "Show", "顯示主視窗", "メインウィンドウを表示", "메인 창 표시", "Afficher", "Anzeigen", "Mostrar", "Показать"));
            trayItemShow.BackColor = ValTheme.CARD;
            trayItemShow.Click += (s, e) => ShowMainWindow();
            trayMenu.Items.Add(trayItemShow);

            trayMenu.Items.Add(new ToolStripSeparator());

            trayItemAutoSync = new ToolStripMenuItem(Lang.T("自动同步", "Auto Sync", "自動同步", "自動同期", "자동 동기화", "Sync auto", "Auto-Sync", "Sincronización auto", "Авто-синхронизация"));
            trayItemAutoSync.BackColor = ValTheme.CARD;
            // Flips autoSync and saves it right away, so the new setting persists even if the
            // restore attempt below throws.
            trayItemAutoSync.Click += (s, e) =>
            {
                autoSync = !autoSync;
                SaveAppSettings();
                // Turning sync off restores the desktop only when an original mode is known and
                // hasSwitched shows that a switch to the game resolution took place. Turning it on
                // changes no resolution here.
                if (!autoSync && originalResolution != null && hasSwitched)
                {
                    try
                    {
                        var cur = DisplayApi.GetCurrentMode();
                        if (cur != null)
                        {
                            // Size counts as changed if either dimension differs. The refresh rate
                            // counts only when a positive original frequency was recorded, so zero
                            // means the rate is ignored. For example, original 1920x1080@0 against
                            // current 1920x1080@144 leads to no restore, while original
                            // 1920x1080@60 against current 1280x960@60 does.
                            bool isChanged = cur.Width != originalResolution.Width || cur.Height != originalResolution.Height;
                            bool isFreqChanged = originalResolution.Frequency > 0 && cur.Frequency != originalResolution.Frequency;
                            if (isChanged || isFreqChanged)
                            {
                                // Restores width, height and frequency together. hasSwitched is
                                // cleared only if SafeChangeResolution returns without throwing;
                                // otherwise the catch swallows the error and the flag stays set.
                                SafeChangeResolution(originalResolution.Width, originalResolution.Height, originalResolution.Frequency);
                                hasSwitched = false;
                            }
                        }
                    }
                    catch { }
                }
                // Both messages start with a check mark. The off message is the same whether or
                // not the restore branch above ran.
                SetStatus(autoSync ? "✓" + Lang.T("自动同步已开启", "Auto sync ON", "自動同步已開啟", "自動同期オン", "자동 동기화 켜짐", "Sync auto activée", "Auto-Sync EIN", "Sincronización auto activada", "Авто-синхронизация ВКЛ") : "✓" + Lang.T("自动同步已关闭，已恢复原始分辨率", "Auto sync OFF, restored", "自動同步已關閉，已恢復原始解析度", "自動同期オフ、元の解像度に復元", "자동 동기화 꺼짐, 원본 해상도로 복원", "Sync auto désactivée, résolution restaurée", "Auto-Sync AUS, Original wiederhergestellt", "Sync auto desactivada, resolución restaurada", "Авто-синхронизация ВЫКЛ, исходное разрешение восстановлено"));
                // Updates the menu prefix and color and the main window status so both show the
                // new autoSync value.
                UpdateTrayMenu();
                RefreshStatus();
            };
            trayMenu.Items.Add(trayItemAutoSync);

            trayMenu.Items.Add(new ToolStripSeparator());

            trayItemSwitch = new ToolStripMenuItem(Lang.T("切换到游戏分辨率", "Switch to Game Res", "切換到遊戲解析度", "ゲーム解像度に切替", "게임 해상도로 전환", "Résolution jeu", "Spielauflösung", "Resolución juego", "Игровое разрешение"));
            trayItemSwitch.BackColor = ValTheme.CARD;
            // Switching and restoring call DoSwitch and DoRestore rather than changing the display
            // mode here.
            trayItemSwitch.Click += (s, e) => DoSwitch();
            trayMenu.Items.Add(trayItemSwitch);

            trayItemRestore = new ToolStripMenuItem(Lang.T("恢复原始分辨率", "Restore Original", "恢復原始解析度", "元の解像度に復元", "원본 해상도 복원", "Restaurer", "Wiederherstellen", "Restaurar", "Восстановить"));
            trayItemRestore.BackColor = ValTheme.CARD;
            trayItemRestore.Click += (s, e) => DoRestore();
            trayMenu.Items.Add(trayItemRestore);

            trayMenu.Items.Add(new ToolStripSeparator());

            trayItemExit = new ToolStripMenuItem(Lang.T("退", "Exit", "退", "終了", "종료", "Quitter", "Beenden", "Salir", "Выход"));
            trayItemExit.BackColor = ValTheme.CARD;
            // Sets trayExplicitExit before calling Close, so any handler that runs during closing
            // already sees the flag marking this as an exit chosen from the tray menu.
            trayItemExit.Click += (s, e) => { trayExplicitExit = true; Close(); };
            trayMenu.Items.Add(trayItemExit);

            // Attaching the menu and then calling UpdateTrayMenu gives the auto sync item its
            // prefix and color as soon as the icon exists.
            trayIcon.ContextMenuStrip = trayMenu;
            UpdateTrayMenu();
        }

        /// <summary>
        /// Can be called before EnsureTrayIcon, because the null check skips the work until the
        /// menu exists. Only the auto sync item changes. With autoSync true in English it reads "✓
        /// Auto Sync" in green; otherwise it reads "○ Auto Sync" in the normal text color.
        /// </summary>
        private void UpdateTrayMenu()
        {
            if (trayItemAutoSync != null)
            {
                trayItemAutoSync.Text = (autoSync ? "✓ " : "○ ") + Lang.T("自动同步", "Auto Sync", "自動同步", "自動同期", "자동 동기화", "Sync auto", "Auto-Sync", "Sincronización auto", "Авто-синхронизация");
                trayItemAutoSync.ForeColor = autoSync ? ValTheme.GREEN : ValTheme.TEXT;
            }
        }
    }
}

/*
 * Builds the user-facing changelog text from a fixed table of releases, picking the Chinese or
 * English notes by the current UI language.
 */
using System.Text;

namespace ResSync {
    public static class Changelog {
        // { version, date, cn(简中/繁中共用), en }
        static readonly string[][] Entries = new string[][] {
            new string[] { "V1.1", "2026-10-03",
                "· 设置界面重新分类：常规 / 显示 / 分辨率 / 关于 四个标签页\r\n· 修复显示模式误判（全屏不再被显示成无边框）\r\n· 真实 4:3 拉伸：禁用 / 启用监视器 + 当前状态显示\r\n· 修复自动同步恢复时机（Alt+Tab 不再误判成退出，不再来回切分辨率黑屏）\r\n· 动画流畅度优化（双缓冲 + 修文字重叠 + 透明度量化）\r\n· 工具箱改版：pill 式筛选、选手按赛区分组、搜索/选中更快\r\n· 回复工具重做：自动抓取反馈邮件、点选回复、标记已回复、邮件外观预览",
                "· Settings reorganized into four tabs: General / Display / Resolution / About\r\n· Fixed display mode misdetection (fullscreen no longer shown as borderless)\r\n· True 4:3 stretch: disable / enable the monitor with a live status display\r\n· Fixed auto-sync restore timing (Alt+Tab no longer mistaken for exit, no more double-switching)\r\n· Smoother animations (double buffering, fixed text overlap, opacity quantization)\r\n· Toolbox revamped: pill-style filters, players grouped by region, faster search & selection\r\n· Reply tool rebuilt: auto-fetches feedback emails, pick & reply, mark-as-replied, email preview"
            },
            new string[] { "V1.0", "2026-09-27",
                "· 多游戏支持：无畏契约 / CS2 / Apex / OW2 / Fortnite / PUBG / R6 / 永劫无间 / LOL / 其他游戏\r\n· 自动同步：进入游戏自动切到游戏分辨率，退出后自动恢复\r\n· 检测到登录器后可提前切换，减少进游戏时的黑屏\r\n· 退出游戏后恢复原始分辨率更快（约 0.5～1 秒）\r\n· 全局热键：一键切换 / 一键恢复，可自定义按键\r\n· 区域切换（仅无畏契约）：自动识别亚服 / 国服并显示游戏昵称\r\n· 自动识别正在运行的游戏，自动切换到对应档案\r\n· 多显示器：可选择要同步的目标显示器\r\n· 设置可导出 / 导入，一键备份全部配置\r\n· 多套界面主题，切换后自动重启生效\r\n· 9 种界面语言，首次启动按系统语言自动匹配\r\n· 线程化加载窗口与忙碌遮罩，动画流畅不卡顿\r\n· 反馈支持截图与附件，并带 AI 预审\r\n· 内置自动更新：一键下载并自动替换",
                "· Multi-game support: VALORANT / CS2 / Apex / OW2 / Fortnite / PUBG / R6 / Naraka / LOL / Other\r\n· Auto sync: switch to the game resolution on launch, restore on exit\r\n· Pre-switch once the launcher is detected, cutting black screens\r\n· Much faster restore after the game exits (about 0.5-1s)\r\n· Global hotkeys: one-key switch / restore, fully customizable\r\n· Region switch (VALORANT only): auto-detects Asia / CN and shows your in-game name\r\n· Detects the running game and selects its profile automatically\r\n· Multi-monitor: choose which display to sync\r\n· Export / import all settings in one click\r\n· Multiple UI themes, applied after an automatic restart\r\n· 9 UI languages, auto-matched from the system on first launch\r\n· Threaded loading window and busy overlay, smooth animations\r\n· Feedback with screenshots, attachments and AI pre-review\r\n· Built-in auto update: download and replace in one click"
            }
        };

        /// <summary>
        /// Rebuilt on every read, so the text matches the language in effect at that moment.
        /// </summary>
        public static string Text {
            get {
                // Both Chinese variants share the Chinese column, and every other language gets
                // the English one.
                bool cn = Lang.Current == LangType.CN || Lang.Current == LangType.TW;
                StringBuilder sb = new StringBuilder();
                foreach (string[] e in Entries) {
                    // A blank line separates entries. It is added only before the second and later
                    // ones, so the text never starts with empty lines.
                    if (sb.Length > 0) sb.Append("\r\n\r\n");
                    // The header line is the version, four spaces, then the date, followed by a
                    // line break before the notes.
                    sb.Append(e[0]).Append("    ").Append(e[1]).Append("\r\n");
                    sb.Append(cn ? e[2] : e[3]);
                }
                return sb.ToString();
            }
        }
    }
}

/*
 * Provides a Panel subclass with double buffering turned on for smoother custom painting, and
 * AppRuntime, a set of static app-wide flags for silent startup and silent apply plus the two
 * hotkey virtual-key codes.
 */
using System.Windows.Forms;

namespace ResSync
{
    public class BufferedPanel : Panel
    {
        public BufferedPanel()
        {
            DoubleBuffered = true;
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint, true);
        }
    }

    internal static class AppRuntime
    {
        public static bool SilentBoot;
        public static bool SilentApply = true;
        // 快捷键（应用 / 还原），默认 F9 / F10。
        // VK 码：F9=0x78(120) F10=0x79(121)。
        public static bool HotkeyEnabled = true;
        public static int HotkeySwitchVk = 0x78;
        public static int HotkeyRestoreVk = 0x79;
    }
}

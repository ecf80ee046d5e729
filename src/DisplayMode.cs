using System;

namespace ResSync
{
    /// <summary>
    /// One display mode as EnumDisplaySettings reports it. Frequency 0 means unknown or "keep the
    /// current rate".
    /// </summary>
    public class DisplayMode
    {
        public int Width;
        public int Height;
        public int Frequency;
    }

    /// <summary>
    /// The game's configured resolution and display mode. Width/Height at or below 0 mean unknown;
    /// FullscreenModeRaw 0 is exclusive fullscreen, so an unread config stays at -1.
    /// </summary>
    public class GameConfig
    {
        public int Width;
        public int Height;
        public string Source = "";
        public string Path;
        public string FullscreenMode = "";
        public int FullscreenModeRaw = -1;
        public DateTime? ModTime;
    }
}

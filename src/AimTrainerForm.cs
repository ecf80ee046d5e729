/*
 * Runs a first-person shooting range in a borderless window: round bots sit in 3D space around a
 * camera at the world origin, are projected onto the arena panel, and are shot by left-clicking at
 * a fixed aim point. Mouse moves turn the camera by the cursor's offset from that point, then warp
 * the cursor back. A thread-pool timer queues Step on the UI thread to advance bots, effects and
 * recoil and then repaint. Painting and hit testing both take their axes from Cam, so what is
 * drawn is what gets hit.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Threading;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using static ResSync.ProSettings;

namespace ResSync
{
    public class AimTrainerForm : Form
    {
        // ---- palette ----
        static readonly Color WinBg = Color.FromArgb(14, 16, 20);
        /// <summary>
        /// The arena's own background colour, set in the Arena constructor; Arena_Paint covers it
        /// with a gradient.
        /// </summary>
        static readonly Color ArenaBg = Color.FromArgb(20, 22, 27);
        static readonly Color Card2 = Color.FromArgb(30, 33, 40);
        static readonly Color Card2Hover = Color.FromArgb(44, 48, 57);
        static readonly Color Line = Color.FromArgb(52, 57, 66);
        static readonly Color TextCol = Color.FromArgb(232, 235, 240);
        static readonly Color DimCol = Color.FromArgb(148, 154, 165);

        /// <summary>
        /// Scale passed to CrosshairView when the crosshair is drawn at the aim point.
        /// </summary>
        const float CrosshairScale = 3.2f;

        /// <summary>
        /// Only the length of this array is read, to wrap sizeIdx through three steps. The bot
        /// radius comes from the index in NewBot, not from these values.
        /// </summary>
        static readonly int[] Sizes = { 15, 21, 29 };
        /// <summary>
        /// Bots kept alive at once. RespawnAll creates this many, and a hit bot is reused rather
        /// than removed, so the count stays fixed during a round.
        /// </summary>
        static readonly int[] Counts = { 1, 2, 3 };
        /// <summary>
        /// Round lengths in seconds. Step compares the stopwatch with Times[timeIdx] * 1000, so a
        /// 30 s round ends at 30000 ms.
        /// </summary>
        static readonly int[] Times = { 30, 60, 120 };

        static readonly Color GunDark = Color.FromArgb(24, 28, 34);
        static readonly Color GunMid = Color.FromArgb(46, 51, 60);
        static readonly Color GunLight = Color.FromArgb(96, 106, 118);
        static readonly Color GunBody = Color.FromArgb(60, 66, 78);
        static readonly Color GloveLight = Color.FromArgb(206, 214, 226);
        static readonly Color GloveShade = Color.FromArgb(150, 160, 174);

        static readonly Font FMono = new Font("Consolas", 12f, FontStyle.Bold);
        static readonly Font FMonoBig = new Font("Consolas", 26f, FontStyle.Bold);

        /// <summary>
        /// A target in world units. X, Y, Z is the centre and R the radius. VX, VY, VZ is the drift
        /// added on each Step. BornAt is the stopwatch time at spawn, and 0 marks a spawn outside a
        /// round, which then gives no reaction time.
        /// </summary>
        sealed class Bot { public float X, Y, Z, R, VX, VY, VZ; public long BornAt; public Color Color; }
        /// <summary>
        /// A fading hit ring in screen pixels. It grows from R to Max over 420 ms from At, then
        /// Step drops it.
        /// </summary>
        sealed class Pop { public float X, Y, R, Max; public long At; public Color Color; }

        sealed class Arena : Panel
        {
            /// <summary>
            /// Double buffering and user painting stop the panel flickering as it is repainted on
            /// every tick. ResizeRedraw repaints it whole when its size changes.
            /// </summary>
            public Arena()
            {
                DoubleBuffered = true;
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                         ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
                BackColor = ArenaBg;
            }
        }

        ProPlayer player; Cross cross;
        readonly List<Bot> bots = new List<Bot>();
        readonly List<Pop> pops = new List<Pop>();
        readonly Random rnd = new Random();
        /// <summary>
        /// Fires on a thread-pool thread, so Tick only queues work; nothing else touches the form
        /// from that thread.
        /// </summary>
        System.Threading.Timer ticker;
        /// <summary>
        /// Set to 1 while a Step is queued or running and back to 0 when it ends. Interlocked swaps
        /// keep ticks from piling up behind a busy UI thread.
        /// </summary>
        int tickPending;
        /// <summary>
        /// Round clock. It is reset and started in StartRound and stopped by Step when time runs
        /// out. Bot birth times, pop ages, the muzzle flash and the bob all read it.
        /// </summary>
        readonly System.Diagnostics.Stopwatch clock = new System.Diagnostics.Stopwatch();
        long lastMs;
        /// <summary>
        /// Last cursor position in arena pixels. The crosshair is still drawn at the fixed aim
        /// point, not here.
        /// </summary>
        float mx, my;
        bool inside;
        /// <summary>
        /// Camera angles in radians, built up from mouse offsets in Arena_MouseMove and clamped
        /// there and again in Cam.
        /// </summary>
        float camYaw, camPitch;
        /// <summary>
        /// True right after the cursor has been moved by code, so the MouseMove it raises is
        /// ignored.
        /// </summary>
        bool warping;
        bool running, finished;

        /// <summary>
        /// Option indices into Sizes, Counts and Times. The buttons cycle them with a modulo by the
        /// array length.
        /// </summary>
        int sizeIdx = 1, countIdx = 1;
        bool moveOn = false;
        int timeIdx = 0;
        bool viewmodelOn = true;

        /// <summary>
        /// Kick strength from 0 to 1. It is set to 1 per shot and lowered by 0.12 per Step, so it
        /// is back to 0 after about nine ticks.
        /// </summary>
        float recoil = 0f;
        long lastShotAt = 0;
        /// <summary>
        /// Weapon tilt in radians. Step eases it toward -0.20 and DrawViewmodel rotates the gun by
        /// it.
        /// </summary>
        float viewAngle = 0f;

        /// <summary>
        /// Round statistics, reset in StartRound. A body hit adds 1 to score and a headshot adds 2.
        /// </summary>
        int hits, misses, headshots, score;
        /// <summary>
        /// Sum and count of reaction times in milliseconds. The HUD and summary show their mean
        /// only when the count is above zero.
        /// </summary>
        double reactionSum; int reactionN;

        Panel arena;
        ValButton btnSize, btnCount, btnMove, btnTime, btnView, btnStart;
        Label lblHint;

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern bool ReleaseCapture();
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// Builds the fixed 900×640 layout in code. p may be null, in which case the subtitle uses
        /// a placeholder name. c is handed to CrosshairView on every paint.
        /// </summary>
        public AimTrainerForm(ProPlayer p, Cross c)
        {
            player = p; cross = c;

            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterParent;
            Size = new Size(900, 640);
            this.BackColor = WinBg;
            this.Font = ValTheme.F9;
            DoubleBuffered = true;
            KeyPreview = true;
            // Clips the window to a rounded rectangle with radius 14, one pixel inside the form
            // size.
            using (var path = DrawHelper.RoundRect(new Rectangle(0, 0, 899, 639), 14)) { this.Region = new Region(path); }
            UIAnim.Smooth(this);

            var title = new Label { Text = Lang.T("准星试枪场", "Aim trainer", "準星試槍場", "エイム練習場", "조준 연습장",
                "Champ de tir", "Zielübungsplatz", "Campo de tiro", "Тир"), Font = ValTheme.F16B,
                ForeColor = TextCol, BackColor = Color.Transparent, AutoSize = true,
                Location = new Point(38, 18) };
            Controls.Add(title);

            // A null player or an empty Show both fall back to the placeholder text below.
            string nm = p != null ? p.Show : "";
            if (nm.Length == 0) nm = Lang.T("（自定义准星）", "(custom crosshair)", "（自訂準星）", "（カスタム）",
                "（사용자 지정）", "（personnalisé）", "（eigene）", "（personalizado）", "（свой）");
            var sub = new Label
            {
                Text = Lang.T("用 ", "shooting with ", "用 ", "使用: ", "사용: ", "avec ", "mit ", "con ", "с ")
                       + nm + Lang.T(" 的准星打 bot · 鼠标移动 = 瞄准，左键 = 开火",
                                    " — move to aim, left click to fire",
                                    " 的準星打 bot · 移動＝瞄準，左鍵＝開火",
                                    " のクロスヘアで練習 · 移動＝エイム、左クリック＝射撃",
                                    " 의 조준선으로 연습 · 이동=조준, 좌클릭=사격",
                                    " — bougez pour viser, clic gauche pour tirer",
                                    " — bewegen zum Zielen, Linksklick zum Schießen",
                                    " — mueve para apuntar, clic izquierdo para disparar",
                                    " — двигайте для прицеливания, ЛКМ — огонь"),
                Font = ValTheme.F85, ForeColor = DimCol, BackColor = Color.Transparent, AutoSize = true,
                Location = new Point(40, 48)
            };
            Controls.Add(sub);

            var btnClose = new Button
            {
                Text = "✕", Size = new Size(46, 44), Location = new Point(854, 0),
                BackColor = Color.Transparent, ForeColor = DimCol,
                FlatStyle = FlatStyle.Flat, Font = ValTheme.F10B
            };
            btnClose.FlatAppearance.BorderSize = 0;
            btnClose.Click += (s, e) => { Close(); };
            Controls.Add(btnClose);

            // The form background and the title both start the window-level press handled by
            // DragWindow.
            this.MouseDown += DragWindow;
            title.MouseDown += DragWindow;

            arena = new Arena
            {
                Location = new Point(20, 74), Size = new Size(860, 436)
            };
            arena.Paint += Arena_Paint;
            arena.MouseMove += Arena_MouseMove;
            arena.MouseDown += Arena_MouseDown;
            // Entering the arena hides the system cursor, because the crosshair stands in for it.
            // During a round the cursor is also warped to the aim point, and warping is set first
            // so the MouseMove this raises is not read as turning.
            arena.MouseEnter += (s, e) => { inside = true; Cursor.Hide(); arena.Focus();
                if (running) { warping = true; Cursor.Position = arena.PointToScreen(new Point(arena.Width / 2, (int)(arena.Height * 0.42f))); } };
            // Leaving shows the cursor again and repaints so the crosshair is removed.
            arena.MouseLeave += (s, e) => { inside = false; Cursor.Show(); arena.Invalidate(); };
            Controls.Add(arena);

            // red accent bar beside the title
            Paint += (s, e) => { try { e.Graphics.SmoothingMode = SmoothingMode.AntiAlias; using (var b = new SolidBrush(ValTheme.ACCENT)) e.Graphics.FillRectangle(b, 24, 22, 4, 20); } catch { } };

            // option buttons (ValButton pills)
            btnSize = MakeBtn(140, 20);
            // Changing target size, count or movement respawns every bot at once, even mid-round,
            // so each bot follows the new setting.
            btnSize.Click += (s, e) => { sizeIdx = (sizeIdx + 1) % Sizes.Length; UpdateLabels(); RespawnAll(); };
            Controls.Add(btnSize);
            btnCount = MakeBtn(130, 170);
            btnCount.Click += (s, e) => { countIdx = (countIdx + 1) % Counts.Length; UpdateLabels(); RespawnAll(); };
            Controls.Add(btnCount);
            btnMove = MakeBtn(120, 310);
            btnMove.Click += (s, e) => { moveOn = !moveOn; UpdateLabels(); RespawnAll(); };
            Controls.Add(btnMove);
            btnTime = MakeBtn(130, 440);
            // The time option does not respawn bots. Step reads Times[timeIdx] on each tick, so a
            // change made mid-round takes effect at once.
            btnTime.Click += (s, e) => { timeIdx = (timeIdx + 1) % Times.Length; UpdateLabels(); };
            Controls.Add(btnTime);
            btnView = MakeBtn(110, 580);
            // The gun model is only drawn, so toggling it just repaints.
            btnView.Click += (s, e) => { viewmodelOn = !viewmodelOn; UpdateLabels(); arena.Invalidate(); };
            Controls.Add(btnView);

            // Start button on the right
            btnStart = new ValButton
            {
                Text = "", Size = new Size(170, 32), Location = new Point(700, 522),
                Font = ValTheme.F9B, CutSize = 8, TabStop = false,
                NormalBg = ValTheme.ACCENT, HoverBg = ValTheme.ACCENT_HOVER, PressBg = ValTheme.ACCENT_PRESS,
                NormalText = ValTheme.ON_ACCENT, HoverText = ValTheme.ON_ACCENT,
                BorderColor = Line
            };
            // Also serves as Restart during a round and Again after it. UpdateLabels picks the
            // caption from running and finished.
            btnStart.Click += (s, e) => { StartRound(); };
            Controls.Add(btnStart);

            // help line at the bottom
            lblHint = new Label
            {
                ForeColor = DimCol, BackColor = Color.Transparent,
                AutoSize = false, Size = new Size(860, 52), Location = new Point(20, 562),
                Font = ValTheme.F85
            };
            Controls.Add(lblHint);

            KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) Close(); };
            // The arena has its final size once the form is shown, so the first aim point is
            // placed here and the timer is only started here. Step therefore never runs before the
            // arena is laid out.
            Shown += (s, e) =>
            {
                mx = arena.Width * 0.5f; my = arena.Height * 0.42f;
                UpdateLabels(); RespawnAll();
                // 16 ms period, about 60 steps per second, first firing 16 ms after Shown.
                ticker = new System.Threading.Timer(Tick, null, 16, 16);
            };
            // Shows the cursor again and disposes the timer so no further Tick is queued.
            FormClosed += (s, e) => { try { Cursor.Show(); if (ticker != null) { ticker.Dispose(); ticker = null; } } catch { } };
        }

        // reusable pill button
        ValButton MakeBtn(int w, int x)
        {
            // Every option pill shares this style; only the width and x change. All pills sit on
            // the row at y = 522, beside the accent-coloured Start button.
            var b = new ValButton
            {
                Text = "", Size = new Size(w, 32), Location = new Point(x, 522),
                Font = ValTheme.F9, CutSize = 8, TabStop = false,
                NormalBg = Card2, HoverBg = Card2Hover, PressBg = ValTheme.ACCENT_PRESS,
                NormalText = TextCol, HoverText = ValTheme.ACCENT,
                BorderColor = Line
            };
            return b;
        }

        /// <summary>
        /// Only a left press acts: mouse capture is released and a message is sent to the form's
        /// own handle. Any failure is swallowed.
        /// </summary>
        void DragWindow(object s, MouseEventArgs e)
        {
            try { if (e.Button == MouseButtons.Left) { ReleaseCapture(); SendMessage(Handle, 0xA1, (IntPtr)2, IntPtr.Zero); } } catch { }
        }

        // ---- controls ----
        void UpdateLabels()
        {
            // Rebuilds every button caption and the hint from the current option and round state.
            // It is called after each option change, at round start and round end, and on Shown.
            try
            {
                string[] sz = { Lang.T("小", "small", "小", "小", "작게", "petit", "klein", "pequeño", "малый"), Lang.T("中", "medium", "中", "中", "보통", "moyen", "mittel", "medio", "средний"), Lang.T("大", "large", "大", "大", "크게", "grand", "groß", "grande", "большой") };
                btnSize.Text = Lang.T("目标：", "Target: ", "目標：", "ターゲット：", "표적: ", "Cible : ", "Ziel: ", "Objetivo: ", "Цель: ") + sz[sizeIdx];
                btnCount.Text = Lang.T("数量：", "Count: ", "數量：", "數：", "개수: ", "Nombre : ", "Anzahl: ", "Cantidad: ", "Кол-во: ") + Counts[countIdx];
                btnMove.Text = Lang.T("移动：", "Moving: ", "移動：", "移動：", "이동: ", "Mobile : ", "Bewegt: ", "Móvil: ", "Движение: ") + (moveOn ? Lang.T("开", "on", "開", "オン", "켜짐", "oui", "an", "sí", "вкл") : Lang.T("关", "off", "關", "オフ", "꺼짐", "non", "aus", "no", "выкл"));
                btnTime.Text = Lang.T("时长：", "Time: ", "時長：", "時間：", "시간: ", "Durée : ", "Zeit: ", "Duración: ", "Время: ") + Times[timeIdx] + Lang.T(" 秒", "s", " 秒", "秒", "초", " s", " s", " s", " с");
                btnView.Text = Lang.T("枪模：", "Gun: ", "槍模：", "銃：", "총: ", "Arme : ", "Waffe: ", "Arma: ", "Оружие: ") + (viewmodelOn ? Lang.T("开", "on", "開", "オン", "켜짐", "oui", "an", "sí", "вкл") : Lang.T("关", "off", "關", "オフ", "꺼짐", "non", "aus", "no", "выкл"));
                // The three-way choice follows the round state: finished gives Again, running
                // gives Restart, and otherwise the caption is Start.
                btnStart.Text = finished ? Lang.T("再来一次", "Again", "再來一次", "もう一度", "다시", "Rejouer", "Nochmal", "Otra vez", "Ещё раз") : running ? Lang.T("重新开始", "Restart", "重新開始", "やり直す", "재시작", "Recommencer", "Neustart", "Reiniciar", "Заново") : Lang.T("开始", "Start", "開始", "開始", "시작", "Commencer", "Start", "Empezar", "Старт");
                lblHint.Text = Lang.T("把鼠标移进靶场就是瞄准，点左键开火。命中的圈越小分越高：中心 40% 算爆头（+2 分）。",
                    "Move into the range to aim, left click to fire. The inner 40% counts as a headshot (+2).",
                    "把滑鼠移進靶場就是瞄準，點左鍵開火。命中圈越小分越高：中心 40% 算爆頭（+2 分）。",
                    "マウスを動かしてエイム、左クリックで射撃。中心 40% はヘッドショット（+2）。",
                    "마우스를 움직여 조준, 좌클릭으로 사격. 중심 40%는 헤드샷(+2).",
                    "Bougez la souris pour viser, clic gauche pour tirer. Les 40 % centraux comptent comme headshot (+2).",
                    "Maus bewegen zum Zielen, Linksklick zum Schießen. Die inneren 40 % zählen als Headshot (+2).",
                    "Mueve el ratón para apuntar, clic izquierdo para disparar. El 40 % central cuenta como headshot (+2).",
                    "Двигайте мышь для прицеливания, ЛКМ — огонь. Внутренние 40 % — хедшот (+2).");
            }
            catch { }
        }

        /// <summary>
        /// Starts or restarts a round: stats and effects are cleared, the stopwatch restarts from
        /// zero, and fresh bots are made.
        /// </summary>
        void StartRound()
        {
            try
            {
                // Stats and the clock are reset before the bots are regenerated, so no bot is born
                // at the last round's time.
                hits = misses = headshots = score = 0; reactionSum = 0; reactionN = 0;
                // running is set before RespawnAll, so NewBot stamps BornAt from the restarted
                // clock rather than 0.
                pops.Clear(); finished = false; running = true;
                clock.Reset(); clock.Start(); lastMs = 0;
                RespawnAll();
                UpdateLabels();
                arena.Focus(); arena.Invalidate();
            }
            catch { }
        }

        /// <summary>
        /// Throws away all bots and makes Counts[countIdx] new ones.
        /// </summary>
        void RespawnAll()
        {
            try { bots.Clear(); int n = Counts[countIdx]; for (int k = 0; k < n; k++) bots.Add(NewBot()); }
            catch { }
        }

        /// <summary>
        /// Builds a bot at a random spot in front of the camera, which looks along +Z at yaw 0: X
        /// in [-7.5, 7.5), Y in [0.5, 3.7), Z in [5, 20).
        /// </summary>
        Bot NewBot()
        {
            var b = new Bot();
            // sizeIdx 0, 1 and 2 give radii 0.42, 0.74 and 1.06.
            b.R = 0.42f + sizeIdx * 0.32f;   // radius in world units for the chosen size
            b.X = (float)(rnd.NextDouble() * 15.0 - 7.5);
            b.Y = (float)(rnd.NextDouble() * 3.2 + 0.5);
            b.Z = (float)(rnd.NextDouble() * 15.0 + 5.0);
            // Either red or white, each with even odds.
            b.Color = (rnd.NextDouble() < 0.5) ? Color.FromArgb(232, 74, 84) : Color.FromArgb(236, 236, 241);
            // A bot made outside a round gets 0, which Arena_MouseDown takes as "no reaction
            // time".
            b.BornAt = running ? clock.ElapsedMilliseconds : 0;
            // Still bots keep zero velocity. Moving bots get a random XY direction at 0.02–0.07
            // units per tick and a Z drift within ±0.025.
            if (moveOn)
            {
                double sp = rnd.NextDouble() * 0.05 + 0.02;
                double a = rnd.NextDouble() * Math.PI * 2;
                b.VX = (float)(Math.Cos(a) * sp);
                b.VY = (float)(Math.Sin(a) * sp);
                b.VZ = (float)(rnd.NextDouble() * 0.05 - 0.025);
            }
            return b;
        }

        /// <summary>
        /// Runs on the timer thread. The exchange lets only one Step wait or run at a time; if a
        /// tick finds the flag already at 1 it returns without queueing.
        /// </summary>
        void Tick(object state) {
            Action act = null;
            try {
                if (Interlocked.Exchange(ref tickPending, 1) == 1) return;
                // After the form is closed, or before its handle exists, BeginInvoke cannot be
                // used, so the flag is cleared and the tick is skipped.
                if (IsDisposed || !IsHandleCreated) { Interlocked.Exchange(ref tickPending, 0); return; }
                // The flag is cleared in finally, so a Step that throws still lets later ticks
                // queue.
                if (act == null) act = () => { try { Step(); } catch { } finally { Interlocked.Exchange(ref tickPending, 0); } };
                // Marshals the step onto the UI thread, where the lists and controls are used.
                BeginInvoke((Delegate)act);
            } catch { Interlocked.Exchange(ref tickPending, 0); }
        }

        /// <summary>
        /// One simulation tick on the UI thread: it ends the round when time is up, moves bots,
        /// expires pops, decays recoil and tilt, then asks for a repaint.
        /// </summary>
        void Step() { try {

            // When no round has run, the stopwatch was never started and reads 0. After the round
            // ends it stays at its stop time, so pops and the flash freeze there.
            long now = clock.ElapsedMilliseconds;

            // time
            if (running && now >= Times[timeIdx] * 1000) { running = false; finished = true; clock.Stop(); UpdateLabels(); }

            // bot movement
            if (moveOn && running)
            {
                for (int k = 0; k < bots.Count; k++)
                {
                    var b = bots[k];
                    // Velocities are per tick, not per millisecond, so motion speed follows the
                    // timer rate.
                    b.X += b.VX;
                    b.Y += b.VY;
                    b.Z += b.VZ;
                    const float lim = 7.5f;
                    const float ymin = 0.5f, ymax = 3.8f;
                    // Each axis bounces off its wall by clamping to the limit and flipping that
                    // velocity. The Z walls at 4 and 21 are wider than the spawn range of 5 to 20.
                    if (b.X < -lim) { b.X = -lim; b.VX = -b.VX; }
                    if (b.X > lim) { b.X = lim; b.VX = -b.VX; }
                    if (b.Y < ymin) { b.Y = ymin; b.VY = -b.VY; }
                    if (b.Y > ymax) { b.Y = ymax; b.VY = -b.VY; }
                    if (b.Z < 4f) { b.Z = 4f; b.VZ = -b.VZ; }
                    if (b.Z > 21f) { b.Z = 21f; b.VZ = -b.VZ; }
                }
            }

            // expire pops
            if (pops.Count > 0)
            {
                // The list is walked backwards so RemoveAt does not shift entries still to be
                // checked.
                for (int k = pops.Count - 1; k >= 0; k--)
                    if (now - pops[k].At > 420) pops.RemoveAt(k);
            }

            // Recoil from a shot is 1.0 and drops 0.12 per tick: 1.0, 0.88, 0.76 … reaching 0 on
            // the ninth tick.
            if (recoil > 0) recoil = Math.Max(0, recoil - 0.12f);
            // Moves viewAngle 18% of the way toward -0.20 rad each tick. From 0 the first steps
            // give -0.036 and -0.0655, so the tilt settles near -0.2.
            try { viewAngle += (-0.20f - viewAngle) * 0.18f; } catch { }

            arena.Invalidate();
            lastMs = now;
        } catch { } }

        /// <summary>
        /// Turns the camera by the cursor's distance from the aim point, then warps the cursor back
        /// there, so repeated moves add up without the cursor reaching the arena edge.
        /// </summary>
        void Arena_MouseMove(object s, MouseEventArgs e)
        {
            try
            {
                inside = true;
                // Between rounds the camera does not turn; the panel is only repainted.
                if (!running) { arena.Invalidate(); return; }
                // Setting Cursor.Position raises its own MouseMove at the aim point, under Mono
                // more than one. The warping flag swallows the first, and a move that lands on the
                // aim point itself is an echo too, so neither is read as input.
                Point aim = new Point(arena.Width / 2, (int)(arena.Height * 0.42f));
                // warping is cleared by either check, so the next real movement is read.
                if (warping || e.Location == aim) { warping = false; return; }   // the re-centring is not the user's movement
                mx = e.X;
                my = e.Y;

                float pdx = e.X - aim.X;
                float pdy = e.Y - aim.Y;
                // 0.003 rad per pixel, so 100 px to the right lowers yaw by 0.3 rad. Given Cam's
                // axes, that turns the view to the right, and moving down tilts it down.
                camYaw -= pdx * 0.003f;
                camPitch += pdy * 0.003f;
                // Pitch is clamped to ±0.9 rad here and yaw to Cam's ±1.5 rad, so a turn back
                // takes effect at once.
                if (camPitch > 0.9f) camPitch = 0.9f; else if (camPitch < -0.9f) camPitch = -0.9f;
                // The same limits are applied in Cam, so values stored here never exceed what is
                // drawn.
                if (camYaw > 1.5f) camYaw = 1.5f; else if (camYaw < -1.5f) camYaw = -1.5f;
                // Set before the cursor is moved, so the MouseMove that this raises is skipped.
                warping = true;
                Cursor.Position = arena.PointToScreen(aim);
                arena.Invalidate();
            }
            catch { }
        }

        // angles -> camera axes (forward/right/up). Yaw clamped ONLY for drawing.
        void Cam(out float fx, out float fy, out float fz, out float rx, out float ry, out float rz, out float ux, out float uy, out float uz)
        {
            // Yaw is clamped to ±1.5 rad for rendering and hit testing alike, because both go
            // through Cam.
            float cy = camYaw;
            // Builds an orthonormal camera basis from the angles. f is the negated view direction
            // (at yaw 0, pitch 0 it is (0, 0, -1), while the view looks along +Z). r stays in the
            // horizontal plane. u = r × f, which gives (0, 1, 0) at rest.
            float cp = camPitch;
            if (cy > 1.5f) cy = 1.5f; else if (cy < -1.5f) cy = -1.5f;
            if (cp > 0.9f) cp = 0.9f; else if (cp < -0.9f) cp = -0.9f;
            float cys = (float)Math.Cos(cy), syn = (float)Math.Sin(cy);
            float cps = (float)Math.Cos(cp), spn = (float)Math.Sin(cp);
            fx = syn * cps; fy = spn; fz = -cys * cps;
            rx = cys; ry = 0f; rz = syn;
            ux = ry * fz - rz * fy;
            uy = rz * fx - rx * fz;
            uz = rx * fy - ry * fx;
        }

        // projects a world point to the screen; returns false if it is behind
        bool Project(float px, float py, float pz, out float sx, out float sy, out float scale)
        {
            sx = sy = scale = 0;
            float fx, fy, fz, rx, ry, rz, ux, uy, uz;
            Cam(out fx, out fy, out fz, out rx, out ry, out rz, out ux, out uy, out uz);
            float dx = px, dy = py, dz = pz;
            float camX = dx * rx + dy * ry + dz * rz;
            float camY = dx * ux + dy * uy + dz * uz;
            float camZ = dx * fx + dy * fy + dz * fz;
            // Since f points backwards, points in view have negative camZ. Anything behind or
            // within 0.1 units of the camera plane is rejected, which also keeps the division
            // below away from zero.
            if (camZ >= -0.1f) return false;
            // Perspective scale in pixels per unit at depth 1, set to 95% of the arena height.
            // With a 436 px arena it is 414.2, so a 0.74-radius bot at depth 10 is drawn about
            // 30.7 px wide in radius.
            float halfH = arena.Height * 0.95f;
            float depth = -camZ;
            sx = arena.Width * 0.5f + (camX / depth) * halfH;
            // The vertical centre is 42% of the height, the same aim point the mouse handlers warp
            // to. Screen Y is subtracted because pixel rows grow downward.
            sy = arena.Height * 0.42f - (camY / depth) * halfH;
            scale = halfH / depth;
            return true;
        }

        /// <summary>
        /// A segment is drawn only when both ends project; one crossing the camera plane is skipped
        /// whole rather than clipped.
        /// </summary>
        void WorldLine(Graphics g, Pen p, float x1, float y1, float z1, float x2, float y2, float z2)
        {
            float a, b, ss, e, f, s2;
            if (Project(x1, y1, z1, out a, out b, out ss) && Project(x2, y2, z2, out e, out f, out s2))
                g.DrawLine(p, a, b, e, f);
        }

        /// <summary>
        /// Like WorldLine, the quad is dropped unless all four corners are in front of the camera.
        /// </summary>
        void WorldQuad(Graphics g, Brush br, float x1, float y1, float z1, float x2, float y2, float z2,
                       float x3, float y3, float z3, float x4, float y4, float z4)
        {
            float ax, ay, bx, by, cx, cy, dx, dy;
            if (Project(x1, y1, z1, out ax, out ay, out float s1) &&
                Project(x2, y2, z2, out bx, out by, out float s2) &&
                Project(x3, y3, z3, out cx, out cy, out float s3) &&
                Project(x4, y4, z4, out dx, out dy, out float s4))
                g.FillPolygon(br, new[] { new PointF(ax, ay), new PointF(bx, by), new PointF(cx, cy), new PointF(dx, dy) });
        }

        /// <summary>
        /// Fires a shot along the camera's view axis through the screen aim point. The nearest bot
        /// whose sphere the ray meets counts as the hit; otherwise the shot is a miss. Outside a
        /// round a click only repaints.
        /// </summary>
        void Arena_MouseDown(object s, MouseEventArgs e)
        {
            try
            {
                if (e.Button != MouseButtons.Left) return;
                mx = e.X;
                my = e.Y;
                if (!running) { arena.Invalidate(); return; }

                recoil = 1.0f;
                lastShotAt = clock.ElapsedMilliseconds;

                float fx, fy, fz, rx, ry, rz, ux, uy, uz;
                Cam(out fx, out fy, out fz, out rx, out ry, out rz, out ux, out uy, out uz);

                // best bot along the real AXIS: t = -(C·d). In front of the camera: t > 0.
                Bot best = null; float bestT = float.MaxValue; float bestPerp2 = 0;
                foreach (var b in bots)
                {
                    // Distance along the view ray to the point closest to the bot's centre, found
                    // by projecting the centre on -f. Bots no more than 0.3 units ahead are
                    // ignored.
                    float t = -(b.X * fx + b.Y * fy + b.Z * fz);
                    if (t <= 0.3f) continue;
                    float dist2 = b.X * b.X + b.Y * b.Y + b.Z * b.Z;
                    // Squared distance from the centre to the ray, by Pythagoras: |C|² − t². If it
                    // is larger than R², the ray misses the sphere.
                    float perp2 = dist2 - t * t;
                    float R2 = b.R * b.R;
                    if (perp2 > R2) continue;
                    // Distance to where the ray first enters the sphere. The smallest wins, so a
                    // nearer bot blocks one behind it.
                    float thit = t - (float)Math.Sqrt(R2 - perp2);
                    if (thit < bestT) { bestT = thit; best = b; bestPerp2 = perp2; }
                }

                if (best == null) { misses++; arena.Invalidate(); return; }

                // A headshot is a ray within 40% of the radius from the centre. With R = 0.74 that
                // means a perpendicular distance of at most 0.296, or perp2 ≤ 0.0876.
                bool head = bestPerp2 <= best.R * 0.4f * (best.R * 0.4f);
                hits++; if (head) { headshots++; score += 2; } else score++;

                long now = clock.ElapsedMilliseconds;
                // Only bots with a real birth time count. Negative gaps are clamped to 0 before
                // being added.
                if (best.BornAt > 0) { reactionSum += Math.Max(0, now - best.BornAt); reactionN++; }

                // pop effect at the hit bot's current projection
                float psx, psy, psc;
                // The ring is placed at the bot's spot before it moves. Its start radius is the
                // bot's on-screen radius and it grows to 2.2 times that; headshots get a gold
                // ring.
                if (Project(best.X, best.Y, best.Z, out psx, out psy, out psc))
                {
                    Pop pp = new Pop();
                    pp.X = psx; pp.Y = psy;
                    pp.R = best.R * psc;
                    pp.Max = pp.R * 2.2f;
                    pp.At = now; pp.Color = head ? Color.FromArgb(255, 214, 90) : ValTheme.ACCENT;
                    pops.Add(pp);
                }

                // respawn the hit bot at a new position
                Bot nb = NewBot();
                best.X = nb.X; best.Y = nb.Y; best.Z = nb.Z; best.VX = nb.VX; best.VY = nb.VY; best.VZ = nb.VZ;
                best.Color = nb.Color;
                best.BornAt = now;

                arena.Invalidate();
            }
            catch { }
        }

        /// <summary>
        /// Draws the scene back to front: gradient, floor grid, walls, bots sorted by depth, hit
        /// rings, gun, crosshair, HUD, and the summary over everything once the round ends.
        /// </summary>
        void Arena_Paint(object s, PaintEventArgs e)
        {
            try
            {
                var g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                int w = arena.Width, h = arena.Height;

                float fx, fy, fz, rx, ry, rz, ux, uy, uz;
                Cam(out fx, out fy, out fz, out rx, out ry, out rz, out ux, out uy, out uz);

                // gradient background
                using (var gb = new LinearGradientBrush(new Rectangle(0, 0, w, h),
                        Color.FromArgb(46, 53, 64), Color.FromArgb(26, 30, 38), 90f))
                    g.FillRectangle(gb, 0, 0, w, h);

                // floor grid
                using (var gridPen = new Pen(Color.FromArgb(46, 54, 68), 1f))
                {
                    // The floor is a grid at y = -1.3, every 2 units, spanning x from -14 to 14
                    // and z from 2 to 28.
                    for (float z = 2; z <= 28; z += 2)
                        WorldLine(g, gridPen, -14, -1.3f, z, 14, -1.3f, z);
                    for (float x = -14; x <= 14; x += 2)
                        WorldLine(g, gridPen, x, -1.3f, 2, x, -1.3f, 28);
                }

                // back wall
                using (var floorBr = new SolidBrush(Color.FromArgb(34, 39, 48)))
                {
                    // The back wall is a quad at z = 28 from the floor up to y = 5.5.
                    WorldQuad(g, floorBr, -14, -1.3f, 28, 14, -1.3f, 28, 14, 5.5f, 28, -14, 5.5f, 28);
                }

                // side walls
                using (var wall = new SolidBrush(Color.FromArgb(28, 32, 40)))
                {
                    WorldQuad(g, wall, -14, -1.3f, 2, -14, -1.3f, 28, -14, 5.5f, 28, -14, 5.5f, 2);
                    WorldQuad(g, wall, 14, -1.3f, 2, 14, -1.3f, 28, 14, 5.5f, 28, 14, 5.5f, 2);
                }

                // 3D bots (painter's algorithm)
                var ordered = new List<Bot>(bots);
                // Sorts on the camera-space Z (d·f), which is negative in front. Ascending order
                // draws the farthest bot first, so nearer bots paint over it.
                ordered.Sort((a, b) => {
                    float da = a.X * fx + a.Y * fy + a.Z * fz;
                    float db = b.X * fx + b.Y * fy + b.Z * fz;
                    return da.CompareTo(db);
                });
                foreach (var b in ordered)
                    DrawBall(g, b);

                // pops
                long now = clock.ElapsedMilliseconds;
                foreach (var pp in pops)
                {
                    // t runs from 0 to 1 over the 420 ms lifetime. At 210 ms, alpha is 100 and the
                    // radius is halfway from R to Max.
                    float t = (float)Math.Min(1.0, (now - pp.At) / 420.0);
                    int alpha = (int)Math.Max(0, 200 * (1 - t));
                    float rr = pp.R + (pp.Max - pp.R) * t;
                    using (var pen = new Pen(Color.FromArgb(alpha, pp.Color), 2f))
                        g.DrawEllipse(pen, pp.X - rr, pp.Y - rr, rr * 2, rr * 2);
                }

                // first-person weapon (2D overlay)
                if (viewmodelOn && !finished)
                    DrawViewmodel(g, w, h);

                // the pro's crosshair in the centre (replaces the cursor); a default one if it can't be drawn
                if (inside)
                {
                    // Same point as the aim point in Project and the mouse handlers: the
                    // horizontal centre and 42% down.
                    float cx = w * 0.5f, cy = h * 0.42f;
                    if (CrosshairView.CanDraw(cross))
                        CrosshairView.DrawAt(g, cx, cy, cross, CrosshairScale);
                    else
                        CrosshairView.DrawFallback(g, cx, cy, CrosshairScale);
                }

                // hud
                DrawHud(g, w);

                if (finished) DrawSummary(g, w, h);
            }
            catch { }
        }

        /// <summary>
        /// Draws a bot as a shaded disc at its projected centre. Bots behind the camera, or under
        /// 1.5 px in radius, are skipped.
        /// </summary>
        void DrawBall(Graphics g, Bot bot)
        {
            try
            {
                float sx, sy, sc;
                if (!Project(bot.X, bot.Y, bot.Z, out sx, out sy, out sc)) return;
                float psize = bot.R * sc;
                if (psize < 1.5f) return;
                // Integer bounds of the projected circle, truncating the float centre and radius.
                var rect = new Rectangle((int)(sx - psize), (int)(sy - psize), (int)(psize * 2), (int)(psize * 2));
                // circle with a thin outline
                var col = bot.Color;
                using (var path = new GraphicsPath())
                {
                    path.AddEllipse(rect);
                    using (var pgb = new PathGradientBrush(path))
                    {
                        // Centre colour is 36 brighter per channel, capped at 255, and the edge is
                        // 42% of the base colour. The centre point is moved up and left to suggest
                        // a light source there.
                        pgb.CenterColor = Color.FromArgb(255, Math.Min(255, col.R + 36), Math.Min(255, col.G + 36), Math.Min(255, col.B + 36));
                        pgb.SurroundColors = new[] { Color.FromArgb(255, (int)(col.R * 0.42), (int)(col.G * 0.42), (int)(col.B * 0.42)) };
                        pgb.CenterPoint = new PointF(sx - psize * 0.35f, sy - psize * 0.38f);
                        g.FillPath(pgb, path);
                    }
                    using (var darkEdge = new Pen(Color.FromArgb(90, 0, 0, 0), 1f))
                        g.DrawPath(darkEdge, path);
                }
                // specular
                using (var hl = new SolidBrush(Color.FromArgb(190, 255, 255, 255)))
                    g.FillEllipse(hl, sx - psize * 0.46f, sy - psize * 0.5f, psize * 0.26f, psize * 0.26f);
                using (var rim = new Pen(Color.FromArgb(80, 255, 255, 255), 1f))
                    g.DrawEllipse(rim, sx - psize * 0.4f, sy - psize * 0.4f, psize * 0.8f, psize * 0.8f);
            }
            catch { }
        }

        /// <summary>
        /// Draws a 2D gun and gloves in a frame anchored at the bottom centre of the arena. The
        /// frame is moved by bob and recoil and rotated by viewAngle, then a brief muzzle flash is
        /// drawn at the barrel tip.
        /// </summary>
        void DrawViewmodel(Graphics g, int w, int h)
        {
            try
            {
                long now = clock.ElapsedMilliseconds;

                // subtle body bob
                float bob = (float)Math.Sin(now * 0.0014) * 3f;

                // body pivot: bottom centre with breathing bob, own recoil
                float body = recoil * 12f;
                float pivotX = w * 0.5f + bob;
                float pivotY = h * 1.0f + body;

                // With a 436 px arena, L is about 148 px and unit about 1.35. Every part below
                // scales with the arena height through these two values.
                float L = h * 0.34f;          // main linear length (~140-150 px)
                float unit = L / 110f;        // proportion on a 110u base; everything is scaled by it

                // The outer save is restored after both hands, so the transforms do not leak into
                // the crosshair and HUD drawn later.
                GraphicsState saved = g.Save();

                // ---- sleeves beside the stock ----
                g.TranslateTransform(pivotX, pivotY);
                // weapon tilt
                g.RotateTransform(viewAngle * (180f / (float)Math.PI));
                using (var sleeve = new SolidBrush(Color.FromArgb(58, 62, 74)))
                {
                    g.FillPolygon(sleeve, new[] {
                        new PointF(-104f * unit, 0.08f * L), new PointF(-13f * unit, -0.52f * L),
                        new PointF(-29f * unit, -0.60f * L), new PointF(-120f * unit, -0.02f * L)
                    });
                    g.FillPolygon(sleeve, new[] {
                        new PointF(92f * unit, -0.02f * L), new PointF(13f * unit, -0.08f * L),
                        new PointF(29f * unit, -0.20f * L), new PointF(108f * unit, -0.14f * L)
                    });
                }

                // local origin = pivot (bottom centre)
                // the barrel rises along screen -Y

                // dark horizontal rectangle across the width
                FillRoundRect(g, -44f * unit, -L * 0.28f, 88f * unit, L * 0.28f, 11f * unit, GunDark);
                // inner vertical cap
                FillRoundRect(g, -34f * unit, -L * 0.60f, 68f * unit, L * 0.32f, 8f * unit, GunBody);
                // dark middle section
                FillRoundRect(g, -22f * unit, -L * 0.82f, 44f * unit, L * 0.22f, 6f * unit, GunMid);
                // barrel
                FillRoundRect(g, -7f * unit, -L * 1.00f, 14f * unit, L * 0.18f, 2f * unit, GunDark);
                // thin vertical highlight
                FillRoundRect(g, -16f * unit, -L * 0.64f, 32f * unit, L * 0.06f, 3f * unit, GunLight);
                // upper collar
                FillRoundRect(g, -8f * unit, -L * 0.64f - 10f * unit, 16f * unit, 10f * unit, 2f * unit, GunDark);
                // tip
                FillRoundRect(g, -3f * unit, -L * 1.00f - 8f * unit, 6f * unit, 10f * unit, 1f * unit, GunLight);
                // dark lines in the middle section
                using (var reload = new Pen(GunDark, Math.Max(1f, 1.6f * unit)))
                {
                    for (int li = 0; li < 2; li++)
                    {
                        float py = -L * 0.80f + li * (L * 0.06f);
                        g.DrawLine(reload, -20f * unit, py, 20f * unit, py);
                    }
                }
                // dark accent (trigger)
                using (var accentPath = new GraphicsPath())
                {
                    accentPath.AddPolygon(new[] {
                        new PointF(13f * unit, -L * 0.32f), new PointF(28f * unit, -L * 0.30f),
                        new PointF(32f * unit, -L * 0.06f), new PointF(16f * unit, -L * 0.08f)
                    });
                    using (var ab = new SolidBrush(GunDark)) g.FillPath(ab, accentPath);
                }
                // dark end slot
                using (var slotPath = new GraphicsPath())
                {
                    slotPath.AddPolygon(new[] {
                        new PointF(-20f * unit, -L * 0.34f), new PointF(-6f * unit, -L * 0.34f),
                        new PointF(-8f * unit, -L * 0.06f), new PointF(-22f * unit, -L * 0.06f)
                    });
                    using (var sb = new SolidBrush(GunMid)) g.FillPath(sb, slotPath);
                }

                // ---- gloves: front hand + rear hand ----

                // front hand, shifted to the left
                GraphicsState frontState = g.Save();
                g.TranslateTransform(-19f * unit, 0f);
                DrawHandFront(g, -L * 0.62f, 20f * unit);
                g.Restore(frontState);

                // rear hand, shifted to the right
                GraphicsState rearState = g.Save();
                g.TranslateTransform(18f * unit, 0f);
                DrawHandRear(g, -L * 0.14f, 22f * unit);
                g.Restore(rearState);

                g.Restore(saved);

                // ---- brief muzzle flash at the barrel tip ----
                if (lastShotAt > 0 && now - lastShotAt >= 0 && (now - lastShotAt) < 90)
                {
                    float ma = 1f - (now - lastShotAt) / 90f;
                    int mls = (int)(220f * ma);
                    // The point (0, -L) rotated by viewAngle, which lands on the tip of the
                    // rotated barrel even though the transform has been restored.
                    float cx = pivotX + (float)Math.Sin(viewAngle) * L;   // barrel tip (turns with the body)
                    float cy = pivotY - (float)Math.Cos(viewAngle) * L;

                    using (var mfb1 = new SolidBrush(Color.FromArgb(mls, 255, 190, 70)))
                        g.FillEllipse(mfb1, cx - 20f, cy - 24f, 40f, 40f);
                    using (var mfb2 = new SolidBrush(Color.FromArgb(mls, 255, 250, 210)))
                        g.FillEllipse(mfb2, cx - 9f, cy - 13f, 18f, 18f);
                    using (var spike = new Pen(Color.FromArgb(mls, 255, 230, 120), 3f))
                    {
                        g.DrawLine(spike, cx - 30f, cy - 5f, cx + 30f, cy - 5f);
                        g.DrawLine(spike, cx, cy - 32f, cx, cy + 18f);
                    }
                }
            }
            catch { }
        }

        // filled rounded rect
        static void FillRoundRect(Graphics g, float x, float y, float w, float h, float r, Color c)
        {
            try
            {
                if (w <= 0 || h <= 0) return;
                using (var p = DrawHelper.RoundRect(new Rectangle((int)x, (int)y, (int)Math.Max(1, w), (int)Math.Max(1, h)), (int)r))
                using (var br = new SolidBrush(c))
                    g.FillPath(br, p);
            }
            catch { }
        }

        // front hand: palm + fingers split by shadow lines
        void DrawHandFront(Graphics g, float cy, float width)
        {
            try
            {
                float gh = width * 0.62f;
                // palm
                FillRoundRect(g, -width * 0.55f, cy - gh * 0.5f, width * 1.10f, gh, width * 0.25f, GloveLight);
                // fingers
                float fw = width * 0.14f;
                for (int i = 0; i < 4; i++)
                {
                    // Finger centres are 0.34·width apart from -0.5·width: -0.5, -0.16, 0.18 and
                    // 0.52 times the width.
                    float dx = -width * 0.50f + i * (width * 0.34f);
                    FillRoundRect(g, dx - fw * 0.5f, cy - gh * 0.58f, fw, gh * 1.16f, fw * 0.5f, GloveLight);
                }
                // finger borders marked with darker lines
                using (var cut = new Pen(GloveShade, Math.Max(1f, width * 0.045f)))
                {
                    // The shade lines sit on the three inner finger centres only, from i = 1.
                    for (int i = 1; i < 4; i++)
                    {
                        float dx = -width * 0.50f + i * (width * 0.34f);
                        g.DrawLine(cut, dx, cy - gh * 0.5f, dx, cy + gh * 0.5f);
                    }
                }
                // thumb on the right
                FillRoundRect(g, width * 0.38f, cy - gh * 0.25f, width * 0.24f, gh * 0.6f, width * 0.10f, GloveLight);
            }
            catch { }
        }

        // rear hand: palm, thumb, one finger and two shadow lines
        void DrawHandRear(Graphics g, float cy, float width)
        {
            try
            {
                float gh = width * 0.62f;
                // palm
                FillRoundRect(g, -width * 0.55f, cy - gh * 0.5f, width * 1.10f, gh, width * 0.25f, GloveLight);
                // thumb on the left
                FillRoundRect(g, -width * 0.62f, cy - gh * 0.85f, width * 0.26f, gh * 0.85f, width * 0.12f, GloveLight);
                // finger on the right
                FillRoundRect(g, width * 0.30f, cy - gh * 1.05f, width * 0.16f, gh * 0.95f, width * 0.07f, GloveLight);
                using (var cut = new Pen(GloveShade, Math.Max(1f, width * 0.045f)))
                {
                    g.DrawLine(cut, -width * 0.15f, cy - gh * 0.42f, -width * 0.15f, cy + gh * 0.42f);
                    g.DrawLine(cut, width * 0.15f, cy - gh * 0.42f, width * 0.15f, cy + gh * 0.42f);
                }
            }
            catch { }
        }

        // stats HUD
        void DrawHud(Graphics g, int w)
        {
            try
            {
                // Accuracy is rounded to a whole percent: 7 hits and 3 misses give 70. With no
                // shots it is 0, not a division by zero.
                int acc = (hits + misses) > 0 ? (int)Math.Round(100.0 * hits / (hits + misses)) : 0;
                double avgRt = reactionN > 0 ? reactionSum / reactionN : 0;
                string lf = Lang.T("命中 ", "HITS ", "命中 ", "ヒット ", "명중 ", "TOUCHÉS ", "TREFFER ", "ACIERTOS ", "ПОПАД. ")
                            + hits + "   " + Lang.T("未中 ", "MISS ", "未中 ", "ミス ", "실패 ", "RATÉS ", "DANEBEN ", "FALLOS ", "ПРОМАХ ") + misses + "   "
                            + Lang.T("命中率 ", "ACC ", "命中率 ", "精度 ", "정확도 ", "PRÉC ", "TREFF % ", "PREC % ", "ТОЧН ");
                using (var b = new SolidBrush(Color.FromArgb(210, TextCol)))
                {
                    g.DrawString(lf, ValTheme.F9, b, 14, 12);
                    // The percentage is placed right after the measured width of the left text, in
                    // a bolder font.
                    g.DrawString(acc + "%", ValTheme.F95B, b, 14 + g.MeasureString(lf, ValTheme.F9).Width, 11);

                    string rt = Lang.T("得分 ", "SCORE ", "得分 ", "スコア ", "점수 ", "SCORE ", "PUNKTE ", "PUNTOS ", "ОЧКИ ") + score + "   "
                                + Lang.T("爆头 ", "HS ", "爆頭 ", "HS ", "헤드샷 ", "HS ", "HS ", "HS ", "ХС ") + headshots
                                + (avgRt > 0 ? "   " + Lang.T("平均反应 ", "AVG RT ", "平均反應 ", "平均 ", "평균 ", "MÉD ", "Ø RT ", "MEDIA ", "СРЕД ")
                                                 + avgRt.ToString("0") + " ms" : "");
                    SizeF rtSize = g.MeasureString(rt, ValTheme.F9);
                    using (var db = new SolidBrush(Color.FromArgb(190, DimCol)))
                        g.DrawString(rt, ValTheme.F9, db, w - rtSize.Width - 14, 12);
                }

                if (running)
                {
                    // Whole seconds are truncated, then clamped at 0. In a 30 s round at 12 500 ms
                    // this shows 18.
                    int secLeft = Math.Max(0, Times[timeIdx] - (int)(clock.ElapsedMilliseconds / 1000));
                    string ts = secLeft + " s";
                    SizeF tsz = g.MeasureString(ts, FMonoBig);
                    using (var b = new SolidBrush(Color.FromArgb(240, TextCol)))
                        g.DrawString(ts, FMonoBig, b, w - tsz.Width - 16, arena.Height - 46);
                }
            }
            catch { }
        }

        /// <summary>
        /// Darkens the arena and centres the final score, hit count out of shots, accuracy and (if
        /// any) mean reaction time, using the same sums as the HUD.
        /// </summary>
        void DrawSummary(Graphics g, int w, int h)
        {
            try
            {
                using (var dim = new SolidBrush(Color.FromArgb(190, 10, 11, 14)))
                    g.FillRectangle(dim, 0, 0, w, h);
                int acc = (hits + misses) > 0 ? (int)Math.Round(100.0 * hits / (hits + misses)) : 0;
                double avgRt = reactionN > 0 ? reactionSum / reactionN : 0;

                using (var tb = new SolidBrush(TextCol))
                {
                    // Rows are placed relative to the arena's vertical middle, so the block stays
                    // centred whatever the height.
                    g.DrawString(Lang.T("时间到", "Time", "時間到", "終了", "종료", "Temps écoulé", "Zeit", "Tiempo", "Время"), ValTheme.F22B, tb,
                        new RectangleF(0, h / 2 - 96, w, 40), ValTheme.SF_CENTER);

                    string sc = Lang.T("得分 ", "Score ", "得分 ", "スコア ", "점수 ", "Score ", "Punkte ", "Puntos ", "Очки ") + score;
                    g.DrawString(sc, ValTheme.F16B, tb,
                        new RectangleF(0, h / 2 - 34, w, 30), ValTheme.SF_CENTER);

                    string acc2 = Lang.T("命中 ", "Hits ", "命中 ", "ヒット ", "명중 ", "Touches ", "Treffer ", "Aciertos ", "Попад. ")
                                  + hits + " / " + (hits + misses) + Lang.T("   命中率 ", "   accuracy ", "   命中率 ", "   精度 ", "   정확도 ", "   précision ", "   Trefferquote ", "   precisión ", "   точность ") + acc + "%" + (avgRt > 0 ? Lang.T("   平均反应 ", "   avg reaction ", "   平均反應 ", "   平均 ", "   평균 ", "   réaction ", "   Ø Reaktion ", "   reacción ", "   реакция ")
                                                 + avgRt.ToString("0") + " ms" : "");
                    using (var b = new SolidBrush(DimCol))
                        g.DrawString(acc2, ValTheme.F10, b, new RectangleF(0, h / 2 + 6, w, 24), ValTheme.SF_CENTER);
                }
            }
            catch { }
        }
    }
}

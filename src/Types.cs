using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace MapleHuntMultiView
{
    /// <summary>
    /// The one dark theme every window and dialog shares.
    /// </summary>
    internal static class AppTheme
    {
        public static readonly Color Back = Color.FromArgb(14, 15, 20);
        public static readonly Color Surface = Color.FromArgb(22, 24, 31);
        public static readonly Color Surface2 = Color.FromArgb(30, 32, 41);
        public static readonly Color Surface3 = Color.FromArgb(40, 43, 54);
        public static readonly Color Text = Color.FromArgb(230, 232, 240);
        public static readonly Color Muted = Color.FromArgb(140, 146, 165);
        public static readonly Color Accent = Color.FromArgb(56, 189, 248);
        public static readonly Color Purple = Color.FromArgb(139, 92, 246);
        public static readonly Color PurpleBright = Color.FromArgb(196, 168, 255);

        public static Font Font(float size) { return Font(size, FontStyle.Regular); }
        public static Font Font(float size, FontStyle style) { return new Font("Malgun Gothic", size, style); }

        public static void StyleForm(Form form)
        {
            form.BackColor = Back;
            form.ForeColor = Text;
            form.Font = Font(9);
        }

        public static void StyleButton(Button button, bool primary)
        {
            button.FlatStyle = FlatStyle.Flat;
            button.FlatAppearance.BorderColor = primary ? Accent : Surface3;
            button.BackColor = primary ? Color.FromArgb(14, 116, 144) : Surface3;
            button.ForeColor = Text;
            button.Height = 32;
        }
    }

    internal sealed class WindowInfo
    {
        public IntPtr Handle { get; set; }
        public string Title { get; set; }
        public string ClassName { get; set; }
        public string ProcessName { get; set; }
        public int ProcessId { get; set; }
    }

    /// <summary>
    /// A rectangle that JavaScriptSerializer keeps as four integers. As a crop it is in source
    /// pixels; as a manual analysis region it is in ten-thousandths of the rendered tile.
    /// </summary>
    internal sealed class RegionSpec
    {
        private const int Space = 10000;
        public int X { get; set; }
        public int Y { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }

        public static RegionSpec Relative(Rectangle region, Rectangle render)
        {
            if (render.Width <= 0 || render.Height <= 0) return null;
            Func<int, int, int> rel = (v, size) => (int)Math.Round((double)v * Space / size);
            return new RegionSpec { X = rel(region.X - render.X, render.Width), Y = rel(region.Y - render.Y, render.Height), Width = rel(region.Width, render.Width), Height = rel(region.Height, render.Height) };
        }

        public Rectangle ToRectangle(Rectangle render)
        {
            Func<int, int, int> abs = (v, size) => (int)Math.Round((double)v * size / Space);
            return new Rectangle(render.X + abs(X, render.Width), render.Y + abs(Y, render.Height), abs(Width, render.Width), abs(Height, render.Height));
        }
    }

    /// <summary>
    /// One mirrored slot of the main window.
    /// </summary>
    internal sealed class SlotState
    {
        public WindowMatch Match;
        public WindowInfo Window;
        public Rectangle? Crop;
        public IntPtr Thumbnail;
        public bool AnalysisEnabled;
        public bool HuntEnabled = true;
        public int MovementSensitivity = 1;
        public bool RuneAlertEnabled = true;
        public bool TimerVisible = true;
        public int TimerPosition = 1;
        public int TimerAlertMode;
        public RegionSpec ManualRegion;
        public int ManualRegionSpace;
        public readonly HuntRuntime Hunt = new HuntRuntime();
    }

    /// <summary>
    /// Tracking state of one slot's analysis and its idle timer.
    /// </summary>
    internal sealed class HuntRuntime
    {
        public int MovementSensitivity;
        public string AnalysisStatus = "OFF";
        public string RuneStatus = "OFF";
        public bool Running;
        public DateTime TimerStartUtc;
        public bool TimerAlerted;
        public float RegionScale;
        public Size PlayerFrameSize;
        public DateTime LastAnalysisUtc, LastPlayerSeenUtc, MovementCandidateUtc, LastMovementUtc;
        public PointF? PlayerPrevious, PlayerAnchor;
        public bool PlayerSeen;
        public int PlayerMissingFrames, MovementOutsideFrames;
        public float RuneRegionScale;
        public Size RuneFrameSize;
        public DateTime LastRuneScanUtc, RuneLastSeenUtc, LastRuneArrivalUtc;
        public int LastPurpleCandidates;
        public readonly List<RuneTrack> RuneTracks = new List<RuneTrack>();
        public PointF? RunePoint;
        public bool RunePresent;

        public TimeSpan IdleElapsed { get { return Running ? DateTime.UtcNow - TimerStartUtc : TimeSpan.Zero; } }

        public void ResetTimer()
        {
            TimerStartUtc = DateTime.UtcNow;
            Running = true;
            TimerAlerted = false;
        }

        public void PauseTimer() { Running = false; }

        public void SuspendAnalysis(string status)
        {
            ResetPlayerTracking();
            ResetRuneTracking();
            AnalysisStatus = RuneStatus = status;
        }

        public void ResetPlayerTracking()
        {
            PlayerPrevious = PlayerAnchor = null;
            PlayerSeen = false;
            PlayerMissingFrames = MovementOutsideFrames = 0;
            LastPlayerSeenUtc = DateTime.MinValue;
        }

        public void ResetRuneTracking()
        {
            RuneTracks.Clear();
            RunePresent = false;
            RunePoint = null;
            LastPurpleCandidates = 0;
        }
    }

    internal sealed class RuneTrack
    {
        public PointF Pos, Origin;
        public float MaxDev;
        public int Frames, Samples, Missed;
        public DateTime FirstUtc, LastUtc;
        public bool Confirmed;
    }

    internal static class LayoutModes
    {
        public static readonly int[] All = { 1, 2, 4, 14 };

        public static int VisibleSlots(int mode) { return mode == 1 ? 1 : mode == 2 ? 2 : 4; }
    }

    internal enum SideMode { Collapsed = 0, Enabled = 1 }

    internal enum SideMediaMode { Video = 0, Webtoon = 1 }
}

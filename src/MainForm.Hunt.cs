using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace MapleHuntMultiView
{
    /// <summary>
    /// Per-slot minimap analysis: the idle hunt timer, the rune alert, the manual analysis region
    /// and the badge windows that show them.
    /// </summary>
    internal sealed partial class MainForm
    {
        /// <summary>
        /// The idle time after which the timer alert fires, once per idle period.
        /// </summary>
        internal const int IdleAlertSeconds = 60;
        private readonly Timer _analysisTimer = new Timer { Interval = 150 };
        private readonly Badge[] _badges = new Badge[4];

        /// <summary>
        /// A small owned window at a tile's corner. A DWM thumbnail covers the form and its child
        /// controls, so the overlay has to be a window of its own.
        /// </summary>
        private sealed class Badge : Form
        {
            internal string Caption = string.Empty;
            internal bool Alert;

            public Badge()
            {
                FormBorderStyle = FormBorderStyle.None;
                ShowInTaskbar = false;
                StartPosition = FormStartPosition.Manual;
                Font = AppTheme.Font(9, FontStyle.Bold);
                DoubleBuffered = true;
            }

            protected override bool ShowWithoutActivation { get { return true; } }

            protected override void OnPaint(PaintEventArgs e)
            {
                e.Graphics.Clear(Alert ? Color.FromArgb(200, 48, 48) : AppTheme.Surface2);
                TextRenderer.DrawText(e.Graphics, Caption, Font, new Rectangle(6, 3, Width - 8, Height - 4), Alert ? Color.White : AppTheme.Text, TextFormatFlags.Left);
            }
        }

        private void InitHunt()
        {
            _analysisTimer.Tick += delegate { AnalysisTick(); };
            _analysisTimer.Start();
        }

        private void CloseHunt()
        {
            _analysisTimer.Stop();
            foreach (Badge b in _badges) if (b != null) b.Dispose();
        }

        private void HuntItems(ToolStripItemCollection items, int index)
        {
            SlotState s = Slots[index];
            items.Add(Item("헌트 타이머", s.HuntEnabled, delegate { s.HuntEnabled = !s.HuntEnabled; }));
            items.Add(SubMenu("움직임 감도", sub =>
            {
                string[] names = { "둔감", "보통", "민감" };
                for (int i = 0; i < 3; i++) { int mode = i; sub.Add(Item(names[i], s.MovementSensitivity == mode, delegate { s.MovementSensitivity = mode; })); }
            }));
            items.Add(Item("룬 알림", s.RuneAlertEnabled, delegate { s.RuneAlertEnabled = !s.RuneAlertEnabled; }));
            items.Add(Item("타이머 표시", s.TimerVisible, delegate { s.TimerVisible = !s.TimerVisible; UpdateBadges(); }));
            items.Add(SubMenu("타이머 위치", sub =>
            {
                string[] names = { "왼쪽 위", "오른쪽 위", "왼쪽 아래", "오른쪽 아래" };
                for (int i = 0; i < 4; i++) { int corner = i; sub.Add(Item(names[i], s.TimerPosition == corner, delegate { s.TimerPosition = corner; UpdateBadges(); })); }
            }));
            items.Add(SubMenu("타이머 알림", sub =>
            {
                string[] names = { "소리와 강조", "강조만", "끄기" };
                for (int i = 0; i < 3; i++) { int mode = i; sub.Add(Item(names[i], s.TimerAlertMode == mode, delegate { s.TimerAlertMode = mode; })); }
            }));
            items.Add(Item("분석 영역…", false, delegate { PickAnalysisRegion(index); }, !Renders[index].IsEmpty));
        }

        private void AnalysisTick()
        {
            for (int i = 0; i < 4; i++)
            {
                SlotState s = Slots[i];
                s.AnalysisEnabled = i < LayoutModes.VisibleSlots(Settings.LayoutMode) && s.Window != null && !Renders[i].IsEmpty && (s.HuntEnabled || s.RuneAlertEnabled);
                Size full = ClientSizeOf(s.Window);
                Rectangle render = RectangleToScreen(Renders[i]);
                using (Bitmap frame = s.AnalysisEnabled ? CaptureRegion(render, Sources[i], full, s.ManualRegion) : null)
                {
                    AnalyzeSlot(s, frame, Geometry.AnalysisScale(render, Sources[i], full, false), Geometry.AnalysisScale(render, Sources[i], full, true), DateTime.UtcNow);
                }
            }
            UpdateBadges();
        }

        /// <summary>
        /// Captures a slot's analysis region from the screen, its height corrected so the frame
        /// keeps the source's proportions when the slot is stretched.
        /// </summary>
        private static Bitmap CaptureRegion(Rectangle render, Rectangle source, Size full, RegionSpec manual)
        {
            Rectangle region = Rectangle.Intersect(Geometry.AnalysisRegion(render, source, full, manual), SystemInformation.VirtualScreen);
            if (region.Width < 4 || region.Height < 4) return null;
            var shot = new Bitmap(region.Width, region.Height);
            try
            {
                using (Graphics g = Graphics.FromImage(shot)) g.CopyFromScreen(region.Location, Point.Empty, region.Size);
            }
            catch (Exception)
            {
                // The screen cannot be read (it is locked, say): the slot shows NO FRAME.
                shot.Dispose();
                return null;
            }
            float correction = Geometry.AnalysisYCorrection(render, source);
            int height = Math.Max(4, (int)Math.Round(region.Height * correction));
            if (height == region.Height) return shot;
            var corrected = new Bitmap(region.Width, height);
            using (Graphics g = Graphics.FromImage(corrected))
            {
                g.InterpolationMode = InterpolationMode.NearestNeighbor;
                g.DrawImage(shot, new Rectangle(0, 0, region.Width, height));
            }
            shot.Dispose();
            return corrected;
        }

        /// <summary>
        /// Runs one frame through HuntEngine and raises the alerts it calls for. Returns whether the
        /// idle alert fired on this frame.
        /// </summary>
        internal bool AnalyzeSlot(SlotState s, Bitmap frame, float playerScale, float runeScale, DateTime now)
        {
            AnalysisResult result = HuntEngine.AnalyzeSlotFrame(frame, s, playerScale, runeScale, now);
            if (result.RuneArrived) AlertSounds.PlayRune();
            // HuntEngine stops the timer while analysis or the hunt timer is off, so idle time is then zero.
            if (s.TimerAlertMode == 2 || s.Hunt.TimerAlerted || s.Hunt.IdleElapsed.TotalSeconds < IdleAlertSeconds) return false;
            s.Hunt.TimerAlerted = true;
            if (s.TimerAlertMode == 0) AlertSounds.PlayTimer();
            return true;
        }

        internal string BadgeText(int index)
        {
            SlotState s = Slots[index];
            if (index >= LayoutModes.VisibleSlots(Settings.LayoutMode) || Tiles[index].IsEmpty) return string.Empty;
            var lines = new List<string>();
            if (Settings.ShowSlotLabels && s.Match != null) lines.Add(s.Match.Describe() + (s.Window == null ? " (끊김)" : string.Empty));
            if (s.AnalysisEnabled)
            {
                TimeSpan idle = s.Hunt.IdleElapsed;
                string time = s.HuntEnabled && s.Hunt.Running && s.TimerVisible ? string.Format("{0}:{1:00}  ", (int)idle.TotalMinutes, idle.Seconds) : string.Empty;
                lines.Add(time + s.Hunt.AnalysisStatus + " · 룬 " + s.Hunt.RuneStatus);
            }
            return string.Join("\n", lines);
        }

        internal void UpdateBadges()
        {
            for (int i = 0; i < 4; i++)
            {
                SlotState s = Slots[i];
                string text = Visible && WindowState != FormWindowState.Minimized ? BadgeText(i) : string.Empty;
                Badge b = _badges[i];
                if (text.Length == 0) { if (b != null) b.Hide(); continue; }
                if (b == null) b = _badges[i] = new Badge { Owner = this };
                b.Alert = s.Hunt.RunePresent || s.Hunt.TimerAlerted && s.Hunt.Running && s.TimerAlertMode != 2;
                b.Caption = text;
                Size size = TextRenderer.MeasureText(text, b.Font);
                size = new Size(size.Width + 14, size.Height + 8);
                Rectangle tile = RectangleToScreen(Tiles[i]);
                int x = s.TimerPosition % 2 == 0 ? tile.Left + 6 : tile.Right - size.Width - 6;
                int y = s.TimerPosition < 2 ? tile.Top + 6 : tile.Bottom - size.Height - 6;
                b.Bounds = new Rectangle(x, y, size.Width, size.Height);
                b.TopMost = TopMost;
                if (!b.Visible) b.Show(this);
                b.Invalidate();
            }
        }

        private void PickAnalysisRegion(int index)
        {
            SlotState s = Slots[index];
            Rectangle tile = Tiles[index];
            Rectangle current = Geometry.AnalysisRegion(Renders[index], Sources[index], ClientSizeOf(s.Window), s.ManualRegion);
            current.Offset(-tile.X, -tile.Y);
            using (Bitmap shot = Screenshot(tile))
            {
                using (var picker = new RegionPickerForm(shot, current))
                {
                    if (picker.ShowDialog(this) != DialogResult.OK) return;
                    SetManualRegion(index, picker.UseAutomatic ? Rectangle.Empty : picker.SelectedRegion);
                }
            }
        }

        /// <summary>
        /// A picture of part of the window, taken once the menu that asked for it has closed and the
        /// thumbnails have been drawn again.
        /// </summary>
        private Bitmap Screenshot(Rectangle client)
        {
            _contextMenu.Close();
            for (var clock = System.Diagnostics.Stopwatch.StartNew(); clock.ElapsedMilliseconds < 400; System.Threading.Thread.Sleep(20)) Application.DoEvents();
            Rectangle screen = RectangleToScreen(client);
            var shot = new Bitmap(Math.Max(1, screen.Width), Math.Max(1, screen.Height));
            using (Graphics g = Graphics.FromImage(shot)) g.CopyFromScreen(screen.Location, Point.Empty, screen.Size);
            return shot;
        }

        /// <summary>
        /// Keeps a region picked on a tile's picture relative to the slot's rendered rect, so it
        /// follows the tile; an empty region goes back to the automatic one.
        /// </summary>
        internal void SetManualRegion(int index, Rectangle onTile)
        {
            SlotState s = Slots[index];
            bool automatic = onTile.IsEmpty;
            onTile.Offset(Tiles[index].Location);
            s.ManualRegion = automatic ? null : RegionSpec.Relative(onTile, Renders[index]);
            s.ManualRegionSpace = s.ManualRegion == null ? 0 : 1;
            s.Hunt.SuspendAnalysis("OFF");
        }
    }
}

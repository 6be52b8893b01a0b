/*
 * Applies the window options from Settings (top-most, opacity, click-through), builds the option
 * menu items and drives smooth Ctrl+wheel zoom. The tray menu is rebuilt each time it opens, so
 * its check marks show the current settings. Double-clicking the tray icon turns click-through
 * off, since clicks then pass through the form itself. Zoom records a target through
 * SmoothWheelZoom and starts a 15 ms timer; each tick advances by the real elapsed time and
 * resizes the window around the pointer until the zoom is no longer active. InitOptions wires that
 * timer, so it must run before any zoom.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace MapleHuntMultiView
{
    /// <summary>
    /// Window options, the tray icon that is the way back from click-through, and smooth
    /// Ctrl+wheel zoom.
    /// </summary>
    internal sealed partial class MainForm
    {
        private readonly NotifyIcon _tray = new NotifyIcon();
        private readonly Timer _zoomTimer = new Timer { Interval = 15 };
        private readonly SmoothWheelZoom _zoom = new SmoothWheelZoom();
        private readonly Stopwatch _zoomClock = new Stopwatch();
        private Point _zoomPointer;
        private Rectangle _zoomBefore;
        /// <summary>
        /// Ratio and width offset are fixed when a gesture starts, so the aspect doesn't drift
        /// across steps.
        /// </summary>
        private double _zoomRatio, _zoomOffset;

        private void InitOptions()
        {
            _tray.Icon = SystemIcons.Application;
            _tray.Text = Text;
            _tray.ContextMenuStrip = new ContextMenuStrip();
            _tray.ContextMenuStrip.Opening += delegate
            {
                _tray.ContextMenuStrip.Items.Clear();
                OptionItems(_tray.ContextMenuStrip.Items);
                // The close item always comes last, after the option items.
                _tray.ContextMenuStrip.Items.Add(Item("닫기", false, Close));
            };
            _tray.DoubleClick += delegate { Settings.ClickThrough = false; ApplyOptions(); };
            _tray.Visible = true;
            // Advances by the time actually elapsed since the last tick, so zoom speed doesn't
            // depend on timer jitter.
            _zoomTimer.Tick += delegate { ZoomStep(_zoomClock.Elapsed.TotalSeconds); _zoomClock.Restart(); };
        }

        private void CloseOptions()
        {
            _zoomTimer.Stop();
            _tray.Visible = false;
            _tray.Dispose();
        }

        private void OptionItems(ToolStripItemCollection items)
        {
            // Every toggle reapplies the window options and lays out again.
            Action<string, bool, Action> toggle = (text, check, change) => items.Add(Item(text, check, delegate { change(); ApplyOptions(); RefreshLayout(); }));
            toggle("항상 위", Settings.TopMost, () => Settings.TopMost = !Settings.TopMost);
            items.Add(SubMenu("투명도", sub =>
            {
                // Gives 100, 80, 60 and 40 percent.
                for (int percent = 100; percent >= 40; percent -= 20)
                {
                    // A for-loop variable is shared across iterations, so each handler captures
                    // its own copy.
                    int value = percent;
                    sub.Add(Item(percent + "%", Settings.OpacityPercent == percent, delegate { Settings.OpacityPercent = value; ApplyOptions(); }));
                }
            }));
            toggle("클릭 통과 (트레이 아이콘으로 해제)", Settings.ClickThrough, () => Settings.ClickThrough = !Settings.ClickThrough);
            toggle("잠금", Settings.Locked, () => Settings.Locked = !Settings.Locked);
            toggle("슬롯 이름", Settings.ShowSlotLabels, () => Settings.ShowSlotLabels = !Settings.ShowSlotLabels);
            // Sets DividerMode to 0 when dividers are shown now and to 1 otherwise.
            toggle("구분선", Settings.ShowDividers, () => Settings.DividerMode = Settings.ShowDividers ? 0 : 1);
            // 1 - mode flips between 0 and 1.
            toggle("창 비율 고정", Settings.WindowAspectSizingMode == 1, () => Settings.WindowAspectSizingMode = 1 - Settings.WindowAspectSizingMode);
        }

        internal void ApplyOptions()
        {
            TopMost = Settings.TopMost;
            // Opacity is clamped to 20..100 percent whatever the stored value.
            Opacity = Math.Max(20, Math.Min(100, Settings.OpacityPercent)) / 100.0;
            int style = NativeMethods.GetWindowLong(Handle, NativeMethods.GWL_EXSTYLE);
            // Turning click-through on adds both layered and transparent; turning it off removes
            // only transparent.
            style = Settings.ClickThrough ? style | NativeMethods.WS_EX_LAYERED | NativeMethods.WS_EX_TRANSPARENT : style & ~NativeMethods.WS_EX_TRANSPARENT;
            NativeMethods.SetWindowLong(Handle, NativeMethods.GWL_EXSTYLE, style);
            UpdateBadges();
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            // MousePosition is in screen coordinates, which is what Zoom expects.
            if ((ModifierKeys & Keys.Control) != 0) Zoom(e.Delta, MousePosition);
        }

        /// <summary>
        /// Starts or extends a smooth zoom of the main area's height around a screen point, at the
        /// sources' aspect when that option is on and at the current aspect otherwise.
        /// </summary>
        internal void Zoom(int delta, Point pointer)
        {
            if (Settings.Locked) return;
            int height = ClientSize.Height - ToolbarHeight;
            // Ratio and offset are chosen only when a gesture starts; notches during the animation
            // only extend it.
            if (!_zoom.IsActive)
            {
                _zoom.Reset(height);
                SourceAspectLayout layout = AspectLayout();
                bool keep = Settings.WindowAspectSizingMode == 1;
                // Without aspect keeping, the current client width over the main height is used. A
                // 1200-wide client over a 700-high main area gives about 1.714.
                _zoomRatio = keep ? layout.Ratio : (double)ClientSize.Width / Math.Max(1, height);
                _zoomOffset = keep ? layout.WidthOffset : 0;
            }
            _zoom.AddWheel(delta, height, MainMinimum.Height, MainMaximum.Height);
            _zoomPointer = pointer;
            // The current bounds become the base that AroundPointer resizes from.
            _zoomBefore = Bounds;
            // The clock restarts so the first step doesn't count the idle time before the wheel.
            _zoomClock.Restart();
            _zoomTimer.Start();
        }

        internal void ZoomStep(double seconds)
        {
            _zoom.Advance(seconds);
            Size size = AspectSizing.FromHeight(_zoom.CurrentHeight, _zoomRatio, _zoomOffset, MainMinimum, MainMaximum);
            // The toolbar height is added back before the bounds are placed around the pointer
            // inside the working area.
            Bounds = AspectSizing.AroundPointer(_zoomBefore, new Size(size.Width, size.Height + ToolbarHeight), _zoomPointer, Screen.FromControl(this).WorkingArea);
            if (!_zoom.IsActive) _zoomTimer.Stop();
        }

        internal bool Zooming { get { return _zoom.IsActive; } }
    }
}

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace MapleHuntMultiView
{
    /// <summary>
    /// The borderless viewer: a slim toolbar over up to four mirrored slots, and a side panel
    /// that spans the full height. Each part of the window lives in its own partial file.
    /// </summary>
    internal sealed partial class MainForm : Form
    {
        internal const int ToolbarHeight = 28;
        private const int EdgeGrip = 6;
        private const int DividerGrip = 5;

        internal readonly SlotState[] Slots = { new SlotState(), new SlotState(), new SlotState(), new SlotState() };
        /// <summary>
        /// Every setting a preset keeps, held in the preset's own shape.
        /// </summary>
        internal Preset Settings = DefaultSettings();
        private readonly MenuStrip _toolbar = new MenuStrip();
        private readonly ContextMenuStrip _contextMenu = new ContextMenuStrip();
        private readonly Timer _reconnectTimer = new Timer { Interval = 2000 };
        private int _dragDivider = -1, _dragEdge;
        private bool _dragMove;
        private Point _dragStart;
        private Rectangle _dragBounds;

        public MainForm()
        {
            Text = "헌트 멀티뷰";
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            MinimumSize = new Size(360, 220);
            ClientSize = new Size(1280, 748);
            DoubleBuffered = true;
            AppTheme.StyleForm(this);
            _toolbar.Dock = DockStyle.None;
            _toolbar.AutoSize = false;
            _toolbar.RenderMode = ToolStripRenderMode.System;
            _toolbar.BackColor = AppTheme.Surface2;
            _toolbar.ForeColor = AppTheme.Text;
            _toolbar.Padding = new Padding(EdgeGrip + 2, 2, EdgeGrip, 2);
            _toolbar.Items.Add(SubMenu("레이아웃", LayoutItems));
            _toolbar.Items.Add(SubMenu("화면 비율", AspectItems));
            _toolbar.Items.Add(SubMenu("사이드", SideItems));
            _toolbar.Items.Add(SubMenu("프리셋", PresetItems));
            _toolbar.Items.Add(SubMenu("옵션", OptionItems));
            var close = Item("✕", false, Close);
            var minimize = Item("—", false, delegate { WindowState = FormWindowState.Minimized; });
            close.Alignment = minimize.Alignment = ToolStripItemAlignment.Right;
            _toolbar.Items.Add(close);
            _toolbar.Items.Add(minimize);
            _toolbar.MouseDown += delegate(object s, MouseEventArgs e) { if (_toolbar.GetItemAt(e.Location) == null || EdgeAt(e.Location + (Size)_toolbar.Location) != 0) PointerDown(e.Button, e.Location + (Size)_toolbar.Location); };
            _toolbar.MouseMove += delegate(object s, MouseEventArgs e) { PointerMove(e.Location + (Size)_toolbar.Location); };
            _toolbar.MouseUp += delegate(object s, MouseEventArgs e) { PointerUp(e.Button, e.Location + (Size)_toolbar.Location); };
            Controls.Add(_toolbar);
            _reconnectTimer.Tick += delegate { ReconnectTick(); };
            _reconnectTimer.Start();
            InitHunt();
            InitOptions();
            ComputeLayout();
        }

        private static Preset DefaultSettings()
        {
            return new Preset
            {
                SchemaVersion = 1, LayoutMode = 4, DualSplitMilli = 500, GridHorizontalSplitMilli = 500, GridTopSplitMilli = 500, GridBottomSplitMilli = 500,
                Row4Weight0 = 250, Row4Weight1 = 250, Row4Weight2 = 250, Row4Weight3 = 250, OpacityPercent = 100, ShowSlotLabels = true, DividerMode = 1,
                SideSplitMilli = 720, SideVideoProfile = SideMediaProfile.Default((int)SideMediaMode.Video), SideWebtoonProfile = SideMediaProfile.Default((int)SideMediaMode.Webtoon),
            };
        }

        internal static ToolStripMenuItem Item(string text, bool check, Action click, bool enabled = true)
        {
            var item = new ToolStripMenuItem(text) { Checked = check, Enabled = enabled, ForeColor = AppTheme.Text, BackColor = AppTheme.Surface2 };
            item.Click += delegate { click(); };
            return item;
        }

        /// <summary>
        /// A menu whose items are built anew each time it opens, so checks show the current state.
        /// </summary>
        internal static ToolStripMenuItem SubMenu(string text, Action<ToolStripItemCollection> fill)
        {
            var menu = new ToolStripMenuItem(text) { ForeColor = AppTheme.Text, BackColor = AppTheme.Surface2 };
            menu.DropDownItems.Add("-");
            menu.DropDown.BackColor = AppTheme.Surface2;
            menu.DropDownOpening += delegate { menu.DropDownItems.Clear(); fill(menu.DropDownItems); };
            return menu;
        }

        private void LayoutItems(ToolStripItemCollection items)
        {
            string[] names = { "1개", "2개 (좌우)", "4개 (2x2)", "4개 (가로 한 줄)" };
            for (int i = 0; i < 4; i++)
            {
                int mode = LayoutModes.All[i];
                items.Add(Item(names[i], Settings.LayoutMode == mode, delegate { Settings.LayoutMode = mode; RefreshLayout(); }));
            }
        }

        private void AspectItems(ToolStripItemCollection items)
        {
            string[] names = { "맞춤", "맞춤 (소스 비율로 배치)", "늘이기", "채우기" };
            for (int i = 0; i < 4; i++)
            {
                int mode = i;
                items.Add(Item(names[i], Settings.AspectMode == mode, delegate { Settings.AspectMode = mode; RefreshLayout(); }));
            }
        }

        private void SlotItems(ToolStripItemCollection items, int index)
        {
            SlotState s = Slots[index];
            items.Add(Item("창 연결", false, delegate { PickSlotWindow(index); }));
            items.Add(Item("연결 해제", false, delegate { Disconnect(index); }, s.Match != null));
            items.Add(Item("크롭…", false, delegate { CropSlot(index); }, s.Window != null));
            items.Add("-");
            HuntItems(items, index);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(AppTheme.Back);
            using (var surface = new SolidBrush(AppTheme.Surface))
            using (var black = new SolidBrush(Color.Black))
            using (var muted = new SolidBrush(AppTheme.Muted))
            using (var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
            {
                for (int i = 0; i < LayoutModes.VisibleSlots(Settings.LayoutMode); i++)
                {
                    SlotState s = Slots[i];
                    g.FillRectangle(surface, Tiles[i]);
                    if (s.Window != null) g.FillRectangle(black, Renders[i]);
                    else g.DrawString(s.Match == null ? "슬롯 " + (i + 1) + "\n우클릭 → 창 연결" : "연결 끊김 · " + s.Match.Describe() + "\n창이 다시 열리면 연결합니다", Font, muted, Tiles[i], format);
                }
                PaintSide(g, muted, format);
            }
            if (!Settings.ShowDividers) return;
            using (var pen = new Pen(AppTheme.Surface3, 2))
            {
                foreach (var d in Dividers()) g.DrawLine(pen, d.Value.Left, d.Value.Top, d.Value.Right - 1, d.Value.Bottom - 1);
            }
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            ComputeLayout();
            UpdateThumbnails();
            Invalidate();
            UpdateBadges();
        }

        protected override void OnMove(EventArgs e)
        {
            base.OnMove(e);
            UpdateBadges();
        }

        protected override void OnMouseDown(MouseEventArgs e) { base.OnMouseDown(e); PointerDown(e.Button, e.Location); }
        protected override void OnMouseMove(MouseEventArgs e) { base.OnMouseMove(e); PointerMove(e.Location); }
        protected override void OnMouseUp(MouseEventArgs e) { base.OnMouseUp(e); PointerUp(e.Button, e.Location); }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _reconnectTimer.Stop();
                for (int i = 0; i < 4; i++) SetThumbnail(ref Slots[i].Thumbnail, i, IntPtr.Zero, Rectangle.Empty, Rectangle.Empty);
                SetThumbnail(ref _sideThumbnail, 4, IntPtr.Zero, Rectangle.Empty, Rectangle.Empty);
                CloseHunt();
                CloseOptions();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The resize edge under a client point as a WM_SIZING edge code (1 left … 8 bottom-right),
        /// or 0.
        /// </summary>
        private int EdgeAt(Point p)
        {
            bool left = p.X < EdgeGrip, right = p.X >= ClientSize.Width - EdgeGrip;
            if (p.Y < EdgeGrip) return left ? 4 : right ? 5 : 3;
            if (p.Y >= ClientSize.Height - EdgeGrip) return left ? 7 : right ? 8 : 6;
            return left ? 1 : right ? 2 : 0;
        }

        internal int DividerAt(Point p)
        {
            foreach (var d in Dividers()) if (Rectangle.Inflate(d.Value, DividerGrip, DividerGrip).Contains(p)) return d.Key;
            return -1;
        }

        internal void PointerDown(MouseButtons button, Point p)
        {
            if (!Focused) Focus();
            if (button != MouseButtons.Left) return;
            _zoom.Cancel();
            _zoomTimer.Stop();
            _dragStart = PointToScreen(p);
            _dragBounds = Bounds;
            _dragEdge = Settings.Locked ? 0 : EdgeAt(p);
            if (_dragEdge != 0) return;
            if (TabRect.Contains(p)) { Settings.SideEnabledMode = (int)SideMode.Enabled; RefreshLayout(); return; }
            if (Settings.Locked) return;
            _dragDivider = DividerAt(p);
            _dragMove = _dragDivider < 0 && ToolbarRect.Contains(p);
        }

        internal void PointerMove(Point p)
        {
            Point screen = MousePosition;
            if (_dragEdge != 0) ResizeFromEdge(_dragEdge, new Point(screen.X - _dragStart.X, screen.Y - _dragStart.Y));
            else if (_dragDivider >= 0) MoveDivider(_dragDivider, p);
            else if (_dragMove) Location = new Point(_dragBounds.X + screen.X - _dragStart.X, _dragBounds.Y + screen.Y - _dragStart.Y);
            else
            {
                int edge = Settings.Locked ? 0 : EdgeAt(p), divider = Settings.Locked ? -1 : DividerAt(p);
                bool vertical = divider >= 0 && Dividers().First(d => d.Key == divider).Value.Width <= 2;
                Cursor = edge == 1 || edge == 2 || vertical ? Cursors.SizeWE : edge == 3 || edge == 6 || divider >= 0 ? Cursors.SizeNS
                    : edge == 4 || edge == 8 ? Cursors.SizeNWSE : edge != 0 ? Cursors.SizeNESW : Cursors.Default;
            }
        }

        internal void PointerUp(MouseButtons button, Point p)
        {
            bool dragged = _dragEdge != 0 || _dragDivider >= 0;
            _dragEdge = 0;
            _dragDivider = -1;
            _dragMove = false;
            if (dragged) RefreshLayout();
            if (button != MouseButtons.Right) return;
            _contextMenu.Items.Clear();
            if (SideRect.Contains(p)) SideItems(_contextMenu.Items);
            else
            {
                int index = Array.FindIndex(Tiles, t => t.Contains(p));
                if (index < 0) return;
                SlotItems(_contextMenu.Items, index);
            }
            _contextMenu.Show(this, p);
        }

        /// <summary>
        /// A border drag: the grabbed edges follow the pointer, and with the window-aspect option on
        /// the size goes through AspectSizing.Drag, as WM_SIZING does on Windows.
        /// </summary>
        internal void ResizeFromEdge(int edge, Point delta)
        {
            Rectangle b = _dragBounds;
            int left = b.Left, top = b.Top, right = b.Right, bottom = b.Bottom;
            if (edge == 1 || edge == 4 || edge == 7) left = Math.Min(left + delta.X, right - MinimumSize.Width);
            if (edge == 2 || edge == 5 || edge == 8) right = Math.Max(right + delta.X, left + MinimumSize.Width);
            if (edge >= 3 && edge <= 5) top = Math.Min(top + delta.Y, bottom - MinimumSize.Height);
            if (edge >= 6) bottom = Math.Max(bottom + delta.Y, top + MinimumSize.Height);
            Rectangle proposed = Rectangle.FromLTRB(left, top, right, bottom);
            if (Settings.WindowAspectSizingMode == 1)
            {
                SourceAspectLayout layout = AspectLayout();
                Rectangle main = AspectSizing.Drag(new Rectangle(left, top, proposed.Width, proposed.Height - ToolbarHeight), edge, layout.Ratio, layout.WidthOffset, MainMinimum, MainMaximum);
                proposed = new Rectangle(main.X, main.Y, main.Width, main.Height + ToolbarHeight);
            }
            Bounds = proposed;
        }
    }
}

/*
 * Shows a bitmap scaled to fit a control and lets the user drag out a rectangle measured in the
 * bitmap's own pixels. It also provides a modal one-line text prompt and a dialog that lists
 * preset names and reports the one picked for deletion. The canvas keeps its selection in image
 * coordinates. Each paint recomputes where the image sits, and the mouse handlers map client
 * points back through that rectangle, so mapping only works after a paint. Outside the selection
 * the image is dimmed, and the selection is outlined.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace MapleHuntMultiView
{
    internal sealed class RegionCanvas : Control
    {
        Bitmap _image;
        /// <summary>
        /// Held in image pixel coordinates, not client coordinates; the caller's initial rectangle
        /// is used unchanged.
        /// </summary>
        Rectangle _selection;
        bool _dragging;
        Point _startImage;
        /// <summary>
        /// Recomputed on every paint; before the first paint it is empty, so ClientToImage rejects
        /// every point.
        /// </summary>
        Rectangle _imageBounds;

        public RegionCanvas(Bitmap image, Rectangle initial)
        {
            _image = image;
            _selection = initial;
            DoubleBuffered = true;
            BackColor = AppTheme.Back;
            Cursor = Cursors.Cross;
            MouseDown += OnDown;
            MouseMove += OnMove;
            MouseUp += OnUp;
        }

        public Rectangle Selection { get { return _selection; } }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            e.Graphics.Clear(AppTheme.Back);
            if (_image == null) return;
            // Example: client 400x300 with padding 18 gives 364x264 at (18,18); an 800x400 image
            // scales by 0.455 to 364x182, centred at (18,59).
            _imageBounds = FitRect(ClientRectangle, _image.Size, 18);
            e.Graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
            e.Graphics.DrawImage(_image, _imageBounds);
            var sel = ImageToClient(_selection);
            // Darkens the fitted image minus the selection, so only the selected area stays at
            // full brightness.
            using (var dim = new Region(_imageBounds)) {
                dim.Exclude(sel);
                using (Brush b = new SolidBrush(Color.FromArgb(118, 6, 8, 12))) e.Graphics.FillRegion(b, dim);
            }
            // The wide translucent pen is drawn first and the thin bright border over it, giving a
            // glow around the selection.
            using (Pen glow = new Pen(Color.FromArgb(95, AppTheme.Purple), 5))
            using (Pen border = new Pen(AppTheme.PurpleBright, 2)) {
                e.Graphics.DrawRectangle(glow, sel);
                e.Graphics.DrawRectangle(border, sel);
            }
        }

        void OnDown(object sender, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left || _image == null) return;
            var p = ClientToImage(e.Location);
            // X of -1 marks a press outside the drawn image; it is ignored and the previous
            // selection stays.
            if (p.X < 0) return;
            _startImage = p;
            _selection = new Rectangle(p.X, p.Y, 1, 1);
            _dragging = true;
            Invalidate();
        }

        void OnMove(object sender, MouseEventArgs e)
        {
            if (!_dragging || _image == null) return;
            var p = ClientToImage(e.Location);
            // Outside the image the selection freezes at its last value rather than clamping to
            // the edge.
            if (p.X < 0) return;
            // Min/Max make dragging in any direction yield a positive size. The Max(x1 + 1, ...)
            // keeps width and height at least 1: anchor (50,40) with pointer (30,40) gives
            // 30,40,20,1.
            int x1 = Math.Min(_startImage.X, p.X), y1 = Math.Min(_startImage.Y, p.Y);
            int x2 = Math.Max(_startImage.X, p.X), y2 = Math.Max(_startImage.Y, p.Y);
            _selection = Rectangle.FromLTRB(x1, y1, Math.Max(x1 + 1, x2), Math.Max(y1 + 1, y2));
            Invalidate();
        }

        /// <summary>
        /// Only a left-button release ends the drag.
        /// </summary>
        void OnUp(object sender, MouseEventArgs e) { if (e.Button == MouseButtons.Left) _dragging = false; }

        Point ClientToImage(Point p)
        {
            // (-1,-1) is the sentinel for no image or a point off the image; callers test only X.
            if (_image == null || !_imageBounds.Contains(p)) return new Point(-1, -1);
            double sx = (double)_image.Width / _imageBounds.Width;
            double sy = (double)_image.Height / _imageBounds.Height;
            int x = (int)Math.Round((p.X - _imageBounds.X) * sx);
            int y = (int)Math.Round((p.Y - _imageBounds.Y) * sy);
            // Clamps the rounded result into 0..size-1 so it is always a valid pixel.
            return new Point(Math.Max(0, Math.Min(_image.Width - 1, x)), Math.Max(0, Math.Min(_image.Height - 1, y)));
        }

        Rectangle ImageToClient(Rectangle r)
        {
            if (_image == null) return Rectangle.Empty;
            // Inverse of ClientToImage; width and height are forced to at least 1 so a tiny
            // selection still draws.
            double sx = (double)_imageBounds.Width / _image.Width;
            double sy = (double)_imageBounds.Height / _image.Height;
            return new Rectangle(
                _imageBounds.X + (int)Math.Round(r.X * sx),
                _imageBounds.Y + (int)Math.Round(r.Y * sy),
                Math.Max(1, (int)Math.Round(r.Width * sx)),
                Math.Max(1, (int)Math.Round(r.Height * sy)));
        }

        static Rectangle FitRect(Rectangle bounds, Size image, int padding)
        {
            var available = Rectangle.Inflate(bounds, -padding, -padding);
            // Empty when padding eats the whole client area or the image has no size; an empty
            // rectangle contains no point, so mouse input is then ignored.
            if (available.Width <= 0 || available.Height <= 0 || image.Width <= 0 || image.Height <= 0) return Rectangle.Empty;
            // Taking the smaller factor keeps the aspect ratio, and the leftover space is split
            // evenly on both sides.
            double factor = Math.Min((double)available.Width / image.Width, (double)available.Height / image.Height);
            int w = Math.Max(1, (int)Math.Round(image.Width * factor)), h = Math.Max(1, (int)Math.Round(image.Height * factor));
            return new Rectangle(available.X + (available.Width - w) / 2, available.Y + (available.Height - h) / 2, w, h);
        }

        public void DisposeImage()
        {
            // Nulling the field stops a second dispose, and paint and mouse handlers then do
            // nothing.
            if (_image != null) { _image.Dispose(); _image = null; }
        }
    }

    internal static class TextPrompt
    {
        /// <summary>
        /// Returns the edited text on OK and null on cancel or close; an accepted empty string
        /// comes back as empty.
        /// </summary>
        public static string Show(IWin32Window owner, string title, string label, string initial)
        {
            using (var form = new Form()) {
                form.Text = title;
                form.StartPosition = FormStartPosition.CenterParent;
                form.FormBorderStyle = FormBorderStyle.FixedToolWindow;
                var parent = owner as Form;
                // Copies the owner's TopMost so the prompt is not hidden behind an always-on-top
                // parent.
                if (parent != null) form.TopMost = parent.TopMost;
                form.ShowInTaskbar = false;
                form.ClientSize = new Size(400, 150);
                form.MaximizeBox = false;
                form.MinimizeBox = false;
                AppTheme.StyleForm(form);
                var lbl = new Label() { Text = label, AutoSize = true, Location = new Point(16, 18), ForeColor = AppTheme.Muted };
                var txt = new TextBox() { Location = new Point(16, 44), Width = 366, Text = initial ?? String.Empty, BackColor = AppTheme.Surface3, ForeColor = AppTheme.Text, BorderStyle = BorderStyle.FixedSingle };
                var ok = new Button() { Text = "저장", Location = new Point(214, 96), Width = 80, DialogResult = DialogResult.OK };
                var cancel = new Button() { Text = "취소", Location = new Point(302, 96), Width = 80, DialogResult = DialogResult.Cancel };
                AppTheme.StyleButton(ok, true);
                AppTheme.StyleButton(cancel, false);
                form.Controls.Add(lbl); form.Controls.Add(txt); form.Controls.Add(ok); form.Controls.Add(cancel);
                form.AcceptButton = ok; form.CancelButton = cancel;
                // Selecting the initial text when shown lets typing replace it outright.
                form.Shown += delegate { txt.SelectAll(); txt.Focus(); };
                return form.ShowDialog(owner) == DialogResult.OK ? txt.Text : null;
            }
        }
    }

    internal sealed class PresetDeleteForm : Form
    {
        /// <summary>
        /// Stays null unless the delete button was clicked with an item selected.
        /// </summary>
        public string SelectedName { get; private set; }
        readonly ListBox _list = new ListBox();
        public PresetDeleteForm(List<Preset> presets)
        {
            Text = "프리셋 삭제"; StartPosition = FormStartPosition.CenterParent; ClientSize = new Size(400, 330); FormBorderStyle = FormBorderStyle.FixedToolWindow;
            AppTheme.StyleForm(this);
            _list.Dock = DockStyle.Fill; _list.BackColor = AppTheme.Surface; _list.ForeColor = AppTheme.Text; _list.BorderStyle = BorderStyle.None;
            foreach (var p in presets.OrderBy(x => x.Name)) _list.Items.Add(p.Name);
            var panel = new FlowLayoutPanel() { Dock = DockStyle.Bottom, Height = 54, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8), BackColor = AppTheme.Surface2 };
            var ok = new Button() { Text = "삭제", Width = 84 }; var cancel = new Button() { Text = "취소", Width = 84, DialogResult = DialogResult.Cancel };
            AppTheme.StyleButton(ok, false); AppTheme.StyleButton(cancel, false);
            // The delete button has no DialogResult, so clicking with nothing selected leaves the
            // dialog open; OK is set only after a name is captured.
            ok.Click += delegate { if (_list.SelectedItem == null) return; SelectedName = _list.SelectedItem.ToString(); DialogResult = DialogResult.OK; Close(); };
            // The panel is added last, so it docks to the bottom first and the list fills what
            // remains; right-to-left flow puts the first-added delete button at the right.
            panel.Controls.Add(ok); panel.Controls.Add(cancel); Controls.Add(_list); Controls.Add(panel); CancelButton = cancel;
        }
    }
}

/*
 * Dialog that edits a crop rectangle inside a source of known size through four numeric fields.
 * The constructor clamps the current rectangle into each field's range. ApplyAndClose trims the
 * width and height so the region ends inside the source, stores it in SelectedRegion and closes
 * with OK. Cancelling, or closing any other way, leaves SelectedRegion at its default empty
 * rectangle.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace MapleHuntMultiView
{
    internal sealed class CropForm : Form
    {
        private readonly NumericUpDown _x = new NumericUpDown();
        private readonly NumericUpDown _y = new NumericUpDown();
        private readonly NumericUpDown _w = new NumericUpDown();
        private readonly NumericUpDown _h = new NumericUpDown();
        /// <summary>
        /// Kept for ApplyAndClose, because the field ranges alone do not stop X plus width from
        /// running past the source's edge.
        /// </summary>
        private readonly Size _sourceSize;

        public CropForm(Rectangle current, Size sourceSize)
        {
            _sourceSize = sourceSize;
            Text = "복제 화면 크롭";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            ClientSize = new Size(360, 250);
            MaximizeBox = false;
            MinimizeBox = false;

            AppTheme.StyleForm(this);
            var title = new Label
            {
                Text = "SOURCE CROP",
                Dock = DockStyle.Top,
                Height = 38,
                Padding = new Padding(14, 10, 0, 0),
                Font = AppTheme.Font(10, FontStyle.Bold),
                ForeColor = AppTheme.Accent
            };
            var grid = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                Padding = new Padding(14, 6, 14, 8),
                RowCount = 4,
                ColumnCount = 2,
                Height = 170,
                BackColor = AppTheme.Surface,
            };
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 35));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 65));

            // X and Y go up to one less than the source size so at least one pixel remains, while
            // the width and height run from 1 to the full size.
            Setup(_x, current.X, 0, Math.Max(0, sourceSize.Width - 1));
            Setup(_y, current.Y, 0, Math.Max(0, sourceSize.Height - 1));
            Setup(_w, current.Width, 1, sourceSize.Width);
            Setup(_h, current.Height, 1, sourceSize.Height);
            AddRow(grid, 0, "X", _x);
            AddRow(grid, 1, "Y", _y);
            AddRow(grid, 2, "너비", _w);
            AddRow(grid, 3, "높이", _h);

            var actions = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                Height = 54,
                Padding = new Padding(8),
                FlowDirection = FlowDirection.RightToLeft,
                BackColor = AppTheme.Surface2,
            };
            // With right-to-left flow, apply is added first and sits at the far right, and the
            // full-area button ends up at the left.
            var apply = new Button { Text = "적용", Width = 84 };
            AppTheme.StyleButton(apply, true);
            var cancel = new Button { Text = "취소", Width = 84, DialogResult = DialogResult.Cancel };
            AppTheme.StyleButton(cancel, false);
            var full = new Button { Text = "전체 영역", Width = 92 };
            AppTheme.StyleButton(full, false);
            // Resets to the whole source. The width and height maxima are the source's size, or 1
            // for a source with no size, so the values stay within each control's range.
            full.Click += delegate 
            {
                _x.Value = 0;
                _y.Value = 0;
                _w.Value = _w.Maximum;
                _h.Value = _h.Maximum;
            };
            apply.Click += delegate { ApplyAndClose(); };
            actions.Controls.Add(apply);
            actions.Controls.Add(cancel);
            actions.Controls.Add(full);

            // The title is added last so it docks first and stays above the grid, which also docks
            // to the top.
            Controls.Add(grid);
            Controls.Add(actions);
            Controls.Add(title);
            // Enter runs the apply click and Escape runs cancel.
            AcceptButton = apply;
            CancelButton = cancel;
        }

        public Rectangle SelectedRegion { get; private set; }

        private static void Setup(NumericUpDown n, int value, int min, int max)
        {
            n.Minimum = min;
            // For an empty source the maximum is raised to the minimum so the range is never
            // inverted, and the value is clamped into that range before assignment, because
            // NumericUpDown rejects values outside its range.
            n.Maximum = Math.Max(min, max);
            n.Value = Math.Max(min, Math.Min(value, max));
            n.Dock = DockStyle.Fill;
            n.BackColor = AppTheme.Surface3;
            n.ForeColor = AppTheme.Text;
            n.BorderStyle = BorderStyle.FixedSingle;
        }

        private static void AddRow(TableLayoutPanel grid, int row, string label, Control c)
        {
            var l = new Label
            {
                Text = label,
                TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
                Dock = DockStyle.Fill,
                ForeColor = AppTheme.Muted,
            };
            grid.Controls.Add(l, 0, row);
            grid.Controls.Add(c, 1, row);
        }

        private void ApplyAndClose()
        {
            int x = (int)_x.Value; int y = (int)_y.Value;
            int w = (int)_w.Value; int h = (int)_h.Value;
            // Example: source width 1920, X 1800 and width 500 give a width of 120; for a source
            // with no width the result is still 1.
            w = Math.Max(1, Math.Min(w, _sourceSize.Width - x));
            h = Math.Max(1, Math.Min(h, _sourceSize.Height - y));
            SelectedRegion = new Rectangle(x, y, w, h);
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}

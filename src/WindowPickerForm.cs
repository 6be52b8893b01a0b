/*
 * Dialog that lists windows from WindowEnumerator and returns the chosen one's WindowInfo in
 * Selected. The list is built when the dialog is first shown and again on each refresh, and each
 * row's Tag holds its WindowInfo. OK, Enter and a double-click all go through AcceptSelection,
 * which sets Selected and closes with OK. Cancelling leaves Selected null.
 */
using System;
using System.Windows.Forms;
using System.Drawing;

namespace MapleHuntMultiView
{
    internal sealed class WindowPickerForm : Form
    {
        /// <summary>
        /// Passed unchanged to WindowEnumerator.GetWindows on every load.
        /// </summary>
        private readonly IntPtr _exclude;
        private readonly ListView _list = new ListView();
        private readonly Button _ok = new Button();
        private readonly Button _refresh = new Button();

        public WindowPickerForm(IntPtr exclude)
        {
            _exclude = exclude;
            Text = "창 연결";
            StartPosition = FormStartPosition.CenterParent;
            Size = new Size(820, 500);
            MinimizeBox = false;
            MaximizeBox = false;
            FormBorderStyle = FormBorderStyle.SizableToolWindow;

            AppTheme.StyleForm(this);
            var title = new Label
            {
                Text = "SOURCE WINDOW",
                Dock = DockStyle.Top,
                Height = 40,
                Padding = new Padding(12, 12, 0, 0),
                Font = AppTheme.Font(10, FontStyle.Bold),
                ForeColor = AppTheme.Accent,
            };
            _list.View = View.Details;
            _list.FullRowSelect = true;
            // Keeps the chosen row highlighted while the focus moves to the buttons.
            _list.HideSelection = false;
            _list.Dock = DockStyle.Fill;
            _list.BackColor = AppTheme.Surface;
            _list.ForeColor = AppTheme.Text;
            _list.BorderStyle = BorderStyle.None;
            _list.Font = AppTheme.Font(9);
            _list.Columns.Add("창 제목", 410);
            _list.Columns.Add("프로세스", 145);
            _list.Columns.Add("PID", 70);
            _list.Columns.Add("클래스", 150);
            _list.DoubleClick += delegate { AcceptSelection(); };
            var panel = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 54, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8), BackColor = AppTheme.Surface2 };
            _ok.Text = "연결";
            _ok.Width = 96;
            AppTheme.StyleButton(_ok, true);
            _ok.Click += delegate { AcceptSelection(); };
            _refresh.Text = "새로고침";
            _refresh.Width = 96;
            AppTheme.StyleButton(_refresh, false);
            _refresh.Click += delegate { LoadWindows(); };
            var cancel = new Button { Text = "취소", Width = 96, DialogResult = DialogResult.Cancel };
            AppTheme.StyleButton(cancel, false);
            // Right-to-left flow puts the connect button at the far right and refresh at the left.
            panel.Controls.Add(_ok);
            panel.Controls.Add(cancel);
            panel.Controls.Add(_refresh);
            Controls.Add(_list);
            Controls.Add(panel);
            Controls.Add(title);
            AcceptButton = _ok;
            CancelButton = cancel;
            Shown += delegate { LoadWindows(); };
        }

        public WindowInfo Selected { get; private set; }

        private void LoadWindows()
        {
            _list.BeginUpdate();
            // Clearing first stops a refresh from listing rows twice, and BeginUpdate with
            // EndUpdate holds off redrawing until all rows are added.
            _list.Items.Clear();
            foreach (var w in WindowEnumerator.GetWindows(_exclude))
            {
                var item = new ListViewItem(w.Title);
                item.SubItems.Add(w.ProcessName);
                item.SubItems.Add(w.ProcessId.ToString());
                item.SubItems.Add(w.ClassName);
                item.Tag = w;
                _list.Items.Add(item);
            }
            _list.EndUpdate();
        }

        private void AcceptSelection()
        {
            // Only the first selected row counts; with nothing selected, or a Tag that is not a
            // WindowInfo, the dialog stays open.
            if (_list.SelectedItems.Count == 0) return;
            Selected = _list.SelectedItems[0].Tag as WindowInfo;
            if (Selected == null) return;
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}

/*
 * Dialog that shows a screenshot on a RegionCanvas so the user can drag a rectangle, or finish
 * through a second button that sets UseAutomatic instead. The media flag only switches the title,
 * the header texts and the second button's label. Both buttons close with OK, so callers check
 * UseAutomatic before relying on SelectedRegion.
 */
using System.Drawing;
using System.Windows.Forms;

namespace MapleHuntMultiView
{
    internal sealed class RegionPickerForm : Form
    {
        private readonly RegionCanvas _canvas;
        public RegionPickerForm(Bitmap screenshot, Rectangle initial) : this(screenshot, initial, false) {}

        public RegionPickerForm(Bitmap screenshot, Rectangle initial, bool media)
        {
            Text = media ? "사이드뷰 자르기" : "미니맵 / 분석 영역";
            StartPosition = FormStartPosition.CenterParent;
            Size = new Size(900, 650);
            MinimumSize = new Size(620, 450);
            FormBorderStyle = FormBorderStyle.SizableToolWindow;
            AppTheme.StyleForm(this);
            var header = new Panel { Dock = DockStyle.Top, Height = 64, BackColor = AppTheme.Surface2 };
            header.Controls.Add(new Label { Text = media ? "SIDE VIEW · CROP" : "MINIMAP ANALYSIS REGION", Font = AppTheme.Font(11, FontStyle.Bold), ForeColor = AppTheme.PurpleBright, Location = new Point(16, 10), AutoSize = true });
            header.Controls.Add(new Label { Text = media ? "보려는 부분을 드래그하고 적용하세요. 전체 복원은 기존 자르기도 모두 해제합니다." : "보라색 박스를 미니맵 전체가 들어가도록 드래그하세요. 자동 모드는 좌측 상단을 해상도 비율로 추적합니다.", Font = AppTheme.Font(8.5f), ForeColor = AppTheme.Muted, Location = new Point(16, 34), AutoSize = true });
            // The canvas gets its own copy of the screenshot, released when the form closes, so
            // disposing the bitmap that was passed in stays with the caller.
            _canvas = new RegionCanvas((Bitmap)screenshot.Clone(), initial) { Dock = DockStyle.Fill };
            var actions = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 58, Padding = new Padding(8), FlowDirection = FlowDirection.RightToLeft, BackColor = AppTheme.Surface2 };
            var apply = new Button { Text = "직접 지정 적용", Width = 120 };
            AppTheme.StyleButton(apply, true);
            var auto = new Button { Text = media ? "전체 복원" : "자동으로 사용", Width = 110 };
            AppTheme.StyleButton(auto, false);
            var cancel = new Button { Text = "취소", Width = 90, DialogResult = DialogResult.Cancel };
            AppTheme.StyleButton(cancel, false);
            apply.Click += delegate
            {
                // A selection under 8 pixels on either side is ignored, and the dialog stays open.
                if (_canvas.Selection.Width < 8 || _canvas.Selection.Height < 8) return;
                UseAutomatic = false; DialogResult = DialogResult.OK; Close();
            };
            auto.Click += delegate { UseAutomatic = true; DialogResult = DialogResult.OK; Close(); };
            actions.Controls.Add(apply); actions.Controls.Add(auto); actions.Controls.Add(cancel);
            Controls.Add(_canvas); Controls.Add(actions); Controls.Add(header); CancelButton = cancel;
            FormClosed += delegate { _canvas.DisposeImage(); };
        }

        /// <summary>
        /// Read from the canvas on each access rather than copied when apply is pressed.
        /// </summary>
        public Rectangle SelectedRegion { get { return _canvas.Selection; } }
        public bool UseAutomatic { get; private set; }
    }
}

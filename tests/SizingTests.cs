/*
 * Checks how the viewer's window size follows its content: snapping the window to the sources'
 * aspect, animated wheel zoom, and the Locked setting that stops both zoom and drag edits. Zoom is
 * advanced by calling ZoomStep with a fixed 0.016-second step until Zooming turns false. Each test
 * builds its own viewer and disposes it at the end.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Xunit;

namespace MapleHuntMultiView.Tests
{
    public class SizingTests
    {
        [Fact]
        public void ASnapKeepsTheSourcesAspectWithAndWithoutTheSidePanel()
        {
            Form a = TestWindows.Source("AspA", 800, 600), b = TestWindows.Source("AspB", 400, 300);
            MainForm viewer = TestWindows.Viewer();
            List<WindowInfo> all = WindowEnumerator.GetWindows(viewer.Handle);
            viewer.Connect(0, TestWindows.Info(a, all), all);
            viewer.Connect(1, TestWindows.Info(b, all), all);
            viewer.Settings.LayoutMode = 2;
            viewer.Settings.AspectMode = 1;
            viewer.Settings.WindowAspectSizingMode = 1;
            viewer.RefreshLayout();
            Assert.True(viewer.AspectLayout().Matches(new Size(viewer.ClientSize.Width, viewer.ClientSize.Height - MainForm.ToolbarHeight)));
            // Both sources are 4:3, so two side by side at one height h take 2 * 4/3 * h = 8/3 * h
            // of width. That width is the client width less the side tab.
            Assert.Equal(viewer.ClientSize.Width - MainForm.TabWidth, (int)Math.Round((viewer.ClientSize.Height - MainForm.ToolbarHeight) * 8 / 3.0));
            // the side panel mirrors slot 1 at its width-fitting aspect: every picture fills its tile
            viewer.Settings.SideEnabledMode = (int)SideMode.Enabled;
            viewer.Settings.SideAspectMode = 1;
            viewer.RefreshLayout();
            Assert.True(viewer.AspectLayout().Matches(new Size(viewer.ClientSize.Width, viewer.ClientSize.Height - MainForm.ToolbarHeight)));
            // The width and height slack of a tile over its picture add up to at most 2 pixels,
            // which leaves room only for rounding.
            Assert.InRange(viewer.Tiles[0].Width - viewer.Renders[0].Width + viewer.Tiles[0].Height - viewer.Renders[0].Height, 0, 2);
            Assert.InRange(viewer.SideRect.Width - viewer.SideRender.Width + viewer.SideRect.Height - viewer.SideRender.Height, 0, 2);
            TestWindows.Close(viewer, a, b);
        }

        [Fact]
        public void OneWheelNotchZoomsSmoothlyToATenthMoreAroundThePointer()
        {
            MainForm viewer = TestWindows.Viewer();
            // This gives a main area of 800x400 under the 28-pixel toolbar; 120 in the next call
            // is one wheel notch.
            viewer.Bounds = new Rectangle(100, 100, 800, 428);
            Point pointer = new Point(300, 200);
            viewer.Zoom(120, pointer);
            int steps = 0;
            // The cap of 500 steps ends the loop if zooming never settles. Needing at least 5
            // steps shows the zoom is animated rather than one jump.
            while (viewer.Zooming && steps < 500) { viewer.ZoomStep(0.016); steps++; }
            Assert.InRange(steps, 5, 499);
            // A tenth more turns 400 into 440 and 800 into 880, and the location moves up and left
            // as the window grows around the pointer.
            Assert.Equal(440, viewer.ClientSize.Height - MainForm.ToolbarHeight);
            Assert.Equal(880, viewer.ClientSize.Width);
            Assert.Equal(new Point(80, 91), viewer.Location);
            viewer.Zoom(120, pointer);
            viewer.ZoomStep(0.016);
            Assert.True(viewer.Zooming);
            // A click in the middle of the toolbar stops a zoom that is still in progress.
            viewer.PointerDown(MouseButtons.Left, new Point(viewer.ToolbarRect.Left + viewer.ToolbarRect.Width / 2, viewer.ToolbarRect.Top + viewer.ToolbarRect.Height / 2));
            Assert.False(viewer.Zooming);
            viewer.Dispose();
        }

        [Fact]
        public void LockedBlocksZoomAndDragging()
        {
            MainForm viewer = TestWindows.Viewer();
            viewer.Settings.Locked = true;
            Rectangle before = viewer.Bounds;
            viewer.Zoom(120, new Point(300, 200));
            Assert.False(viewer.Zooming);
            Rectangle m = viewer.MainRect;
            // This drag starts on the grid's middle divider, and a second drag starts just inside
            // the main area's right edge. With Locked set, neither drag moves a split or changes
            // the bounds.
            viewer.PointerDown(MouseButtons.Left, new Point(m.Left + m.Width / 2, m.Top + 100));
            viewer.PointerMove(new Point(m.Left + m.Width / 4, m.Top + 100));
            viewer.PointerDown(MouseButtons.Left, new Point(m.Right - 2, m.Top + 100));
            viewer.PointerMove(new Point(m.Right + 50, m.Top + 100));
            Assert.Equal(500, viewer.Settings.GridTopSplitMilli);
            Assert.Equal(before, viewer.Bounds);
            viewer.Dispose();
        }
    }
}

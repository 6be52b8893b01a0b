/*
 * Drives a MainForm viewer with a 1000x628 client area through its side panel. It checks where the
 * collapsed tab and the open panel sit on each side, how dragging the divider sets the split, and
 * how each side media mode keeps its own profile. Both tests call RefreshLayout after changing
 * Settings directly. The asserts after PointerDown and MoveDivider read the new rects without a
 * RefreshLayout call.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Xunit;

namespace MapleHuntMultiView.Tests
{
    public class SideTests
    {
        [Fact]
        public void ThePanelTakesItsSideAndTheMainAreaTheRest()
        {
            MainForm viewer = TestWindows.Viewer();
            // Collapsed, the side is a 16-pixel tab at the right edge (1000 - 16 = 984). The main
            // area starts below the 28-pixel toolbar and is 628 - 28 = 600 tall.
            Assert.Equal(new Rectangle(984, 0, 16, 628), viewer.SideRect);
            Assert.Equal(new Rectangle(0, 28, 984, 600), viewer.MainRect);
            viewer.Settings.SideOnLeft = 1;
            viewer.RefreshLayout();
            Assert.Equal(new Rectangle(16, 28, 984, 600), viewer.MainRect);
            // x = 8 falls inside the left tab, so the click opens the panel at 280 wide, and the
            // toolbar now starts to its right.
            viewer.PointerDown(MouseButtons.Left, new Point(8, 300));
            Assert.True(viewer.Settings.SideEnabled);
            Assert.Equal(new Rectangle(0, 0, 280, 628), viewer.SideRect);
            Assert.Equal(new Rectangle(280, 0, 720, 28), viewer.ToolbarRect);
            viewer.Settings.SideOnLeft = 0;
            viewer.RefreshLayout();
            Assert.Equal(new Rectangle(720, 0, 280, 628), viewer.SideRect);
            // Dragging the side divider to x = 600 of a 1000-wide client stores 600 per mille,
            // which leaves the main area 600 wide.
            viewer.MoveDivider(7, new Point(600, 300));
            Assert.Equal(600, viewer.Settings.SideSplitMilli);
            Assert.Equal(new Rectangle(0, 28, 600, 600), viewer.MainRect);
            viewer.Dispose();
        }

        [Fact]
        public void EachMediaModeKeepsItsOwnProfileAndCropPickedOnThePanelMapsToTheSource()
        {
            Form video = TestWindows.Source("Video", 800, 400), toon = TestWindows.Source("Toon", 300, 900);
            MainForm viewer = TestWindows.Viewer();
            List<WindowInfo> all = WindowEnumerator.GetWindows(viewer.Handle);
            viewer.Settings.SideEnabledMode = (int)SideMode.Enabled;
            viewer.SetSideMedia(SideMediaMode.Video);
            viewer.ActiveProfile.Source = TestWindows.Info(video, all);
            viewer.ActiveProfile.Match = WindowMatch.FromWindow(viewer.ActiveProfile.Source, 0);
            viewer.RefreshLayout();
            Assert.Equal(new Rectangle(0, 0, 800, 400), viewer.SideSourceRect);
            Rectangle shown = viewer.SideRender;
            // 800x400 scaled to the 280-wide panel is 280x140, centered vertically at (628 - 140)
            // / 2 = 244.
            Assert.Equal(new Rectangle(720, 244, 280, 140), shown);
            // The selection is given in display pixels. At 800 / 280, each coordinate grows by
            // 20/7, so (70, 35, 140, 70) becomes (200, 100, 400, 200).
            viewer.ApplySideSelection(new Rectangle(70, 35, 140, 70), shown.Size);
            Assert.Equal(Geometry.DisplaySelectionToSource(new Rectangle(70, 35, 140, 70), shown.Size, new Rectangle(0, 0, 800, 400)), viewer.SideSourceRect);
            Assert.Equal(new Rectangle(200, 100, 400, 200), viewer.SideSourceRect);
            // Switching to webtoon gives a separate profile with its own main width and no crop.
            // Switching back to video brings back the video profile's source and crop.
            viewer.SetSideMedia(SideMediaMode.Webtoon);
            Assert.Equal(680, viewer.ActiveProfile.MainWidthMilli);
            Assert.Null(viewer.ActiveProfile.Crop);
            viewer.ActiveProfile.Source = TestWindows.Info(toon, all);
            viewer.RefreshLayout();
            Assert.Equal(new Rectangle(0, 0, 300, 900), viewer.SideSourceRect);
            viewer.SetSideMedia(SideMediaMode.Video);
            Assert.Equal(video.Handle, viewer.ActiveProfile.Source.Handle);
            Assert.Equal(new Rectangle(200, 100, 400, 200), viewer.SideSourceRect);
            TestWindows.Close(viewer, video, toon);
        }
    }
}

/*
 * Tests how slots pick windows to mirror and how their rects come out. WindowResolver ranks
 * candidate windows for a WindowMatch and stores which one a slot held as an ordinal. On reconnect
 * it takes that ordinal unless another slot already holds it. The viewer's layout then turns each
 * slot's tile into a render rect and a source rect for every layout and aspect mode. Dividers
 * write per-mille splits and weights to Settings, and ReconnectTick drops and re-finds windows as
 * they close and reopen.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace MapleHuntMultiView.Tests
{
    public class SlotTests
    {
        [Fact]
        public void ResolverOrdersCandidatesAndKeepsTheSavedOrdinal()
        {
            var a = new WindowInfo { Handle = (IntPtr)30, Title = "Game", ClassName = "C", ProcessName = "", ProcessId = 2 };
            var b = new WindowInfo { Handle = (IntPtr)10, Title = "Game", ClassName = "C", ProcessName = "", ProcessId = 2 };
            var c = new WindowInfo { Handle = (IntPtr)20, Title = "Lobby", ClassName = "C", ProcessName = "", ProcessId = 1 };
            var other = new WindowInfo { Handle = (IntPtr)5, Title = "Game", ClassName = "D", ProcessName = "", ProcessId = 1 };
            var all = new List<WindowInfo> { a, b, c, other };
            // other is left out because its class differs. The expected order c, b, a puts process
            // 1 before process 2 and, within process 2, handle 10 before handle 30.
            Assert.Equal(new[] { c, b, a }, WindowResolver.Candidates(WindowMatch.FromWindow(a, 0), all));
            WindowMatch match = WindowMatch.FromWindow(a, WindowResolver.ComputeOrdinal(a, all));
            // a is third among the candidates, so its ordinal is 2; Describe shows it one-based as
            // #3.
            Assert.Equal(2, match.Ordinal);
            Assert.Same(a, WindowResolver.Resolve(match, all, new List<IntPtr>()));
            // taken: the nearest free window with the same title wins over a closer one without it
            Assert.Same(b, WindowResolver.Resolve(match, all, new List<IntPtr> { a.Handle }));
            // With both Game windows taken, the match falls back to c despite its different title.
            Assert.Same(c, WindowResolver.Resolve(match, all, new List<IntPtr> { a.Handle, b.Handle }));
            Assert.False(match.Matches(other));
            Assert.Equal("Game #3", match.Describe());
        }

        [Fact]
        public void LayoutsAndAspectModesGiveRenderAndSourceRects()
        {
            Form s0 = TestWindows.Source("L0", 800, 600), s1 = TestWindows.Source("L1", 400, 400), s2 = TestWindows.Source("L2", 1280, 720), s3 = TestWindows.Source("L3", 640, 480);
            MainForm viewer = TestWindows.Viewer();
            List<WindowInfo> all = WindowEnumerator.GetWindows(viewer.Handle);
            Assert.DoesNotContain(all, w => w.Handle == viewer.Handle);
            Form[] sources = { s0, s1, s2, s3 };
            for (int i = 0; i < 4; i++) viewer.Connect(i, TestWindows.Info(sources[i], all), all);
            // 2x2, fit: the tile of slot 0 is 492x300 beside the 16-pixel side tab; 800x600 fits as 400x300
            Assert.Equal(new Rectangle(0, 28, 492, 300), viewer.Tiles[0]);
            // Fitting 800x600 into 492x300 scales by 0.5 to 400x300, centered horizontally at (492
            // - 400) / 2 = 46.
            Assert.Equal(new Rectangle(46, 28, 400, 300), viewer.Renders[0]);
            Assert.Equal(new Rectangle(0, 0, 800, 600), viewer.Sources[0]);
            foreach (int mode in LayoutModes.All)
            {
                for (int aspect = 0; aspect < 4; aspect++)
                {
                    viewer.Settings.LayoutMode = mode;
                    viewer.Settings.AspectMode = aspect;
                    viewer.RefreshLayout();
                    int visible = LayoutModes.VisibleSlots(mode);
                    // In every mode, the areas of the visible tiles add up to the main area's.
                    Assert.Equal(viewer.MainRect.Width * viewer.MainRect.Height, viewer.Tiles.Take(visible).Sum(t => t.Width * t.Height));
                    for (int i = 0; i < 4; i++)
                    {
                        Rectangle tile = viewer.Tiles[i], render = viewer.Renders[i], source = viewer.Sources[i];
                        // Only visible slots hold a thumbnail, and hidden ones get an empty
                        // render.
                        Assert.Equal(i < visible, viewer.Slots[i].Thumbnail != IntPtr.Zero);
                        if (i >= visible) { Assert.True(render.IsEmpty); continue; }
                        Size full = sources[i].ClientSize;
                        // Aspect 3 crops the source to Geometry.Cover of the tile size, and aspect
                        // 2 stretches the whole source; both fill the tile. Aspects 0 and 1 show
                        // the whole source fitted inside the tile.
                        Assert.Equal(aspect == 3 ? Geometry.Cover(new Rectangle(Point.Empty, full), tile.Size) : new Rectangle(Point.Empty, full), source);
                        if (aspect >= 2) Assert.Equal(tile, render);
                        else Assert.Equal(Geometry.Fit(tile, full), render);
                        // tiles laid out by the sources' aspects show every source of a row at one scale
                        if (aspect == 1 && mode != 4) Assert.InRange(Math.Abs(render.Height - viewer.Renders[0].Height), 0, 1);
                    }
                }
            }
            // A slot's crop becomes its source rect as it stands.
            viewer.Slots[2].Crop = new Rectangle(10, 20, 200, 100);
            viewer.Settings.AspectMode = 2;
            viewer.RefreshLayout();
            Assert.Equal(new Rectangle(10, 20, 200, 100), viewer.Sources[2]);
            // the crop dialog's whole-area button on a window with no client area (e.g. minimized)
            using (var crop = new CropForm(Rectangle.Empty, Size.Empty))
            {
                crop.Show();
                // With an empty rect and size, the click passes as long as nothing throws.
                crop.Controls.OfType<FlowLayoutPanel>().Single().Controls.OfType<Button>().Single(b => b.Text == "전체 영역").PerformClick();
            }
            // Disconnect frees the thumbnail and forgets the match. A closed window in the last
            // test instead keeps its match.
            viewer.Disconnect(2);
            Assert.Equal(IntPtr.Zero, viewer.Slots[2].Thumbnail);
            Assert.Null(viewer.Slots[2].Match);
            TestWindows.Close(viewer, s0, s1, s2, s3);
        }

        [Fact]
        public void DraggingADividerChangesTheSplitItNames()
        {
            MainForm viewer = TestWindows.Viewer();
            Rectangle m = viewer.MainRect;
            viewer.PointerDown(MouseButtons.Left, new Point(m.Left + m.Width / 2, m.Top + 100));
            viewer.PointerMove(new Point(m.Left + m.Width * 3 / 10, m.Top + 100));
            // The drag starts in the middle of the top row, so only the top row's split moves to
            // 300 per mille; the bottom row keeps its 500.
            Assert.Equal(300, viewer.Settings.GridTopSplitMilli);
            Assert.Equal(500, viewer.Settings.GridBottomSplitMilli);
            viewer.PointerUp(MouseButtons.Left, Point.Empty);
            Assert.Equal(m.Width * 3 / 10, viewer.Tiles[0].Width);
            viewer.Settings.LayoutMode = 14;
            viewer.RefreshLayout();
            int boundary = viewer.Tiles[2].Left;
            // In mode 14, divider 5 is the boundary on tile 2's left edge.
            Assert.Equal(5, viewer.DividerAt(new Point(boundary, m.Top + 50)));
            viewer.MoveDivider(5, new Point(boundary + m.Width / 10, m.Top + 50));
            // The four weights start equal at 250 per mille. Moving the boundary right by a tenth
            // of the width shifts 100 from the third tile to the second, and the sum stays 1000.
            Assert.Equal(new[] { 250, 350, 150, 250 }, new[] { viewer.Settings.Row4Weight0, viewer.Settings.Row4Weight1, viewer.Settings.Row4Weight2, viewer.Settings.Row4Weight3 });
            viewer.Settings.AspectMode = 1;
            viewer.RefreshLayout();
            // With tiles sized by the sources' aspect, the same point no longer finds a divider.
            Assert.Equal(-1, viewer.DividerAt(new Point(viewer.Tiles[2].Left, m.Top + 50)));
            viewer.Dispose();
        }

        [Fact]
        public void ReconnectTakesTheSavedOrdinalAndSkipsAWindowAnotherSlotHolds()
        {
            // A unique title keeps other open windows out of the title-filtered candidates.
            string title = "Dup " + Guid.NewGuid().ToString("N");
            Form[] dup = { TestWindows.Source(title, 300, 200), TestWindows.Source(title, 300, 200), TestWindows.Source(title, 300, 200) };
            MainForm viewer = TestWindows.Viewer();
            List<WindowInfo> all = WindowEnumerator.GetWindows(viewer.Handle);
            // ordered keeps only the three test windows, in the resolver's ranking.
            List<WindowInfo> ordered = WindowResolver.Candidates(WindowMatch.FromWindow(TestWindows.Info(dup[0], all), 0), all).Where(w => w.Title == title).ToList();
            viewer.Connect(0, ordered[1], all);
            viewer.Slots[1].Match = WindowMatch.FromWindow(ordered[2], WindowResolver.ComputeOrdinal(ordered[2], all));
            // Slot 2 asks for the window that slot 0 already holds.
            viewer.Slots[2].Match = WindowMatch.FromWindow(ordered[1], WindowResolver.ComputeOrdinal(ordered[1], all));
            viewer.ReconnectTick();
            Assert.Equal(ordered[2].Handle, viewer.Slots[1].Window.Handle);
            // Slot 2 skips ordered[1], which slot 0 holds, and takes the free ordered[0].
            Assert.Equal(ordered[0].Handle, viewer.Slots[2].Window.Handle);
            Form closed = dup.First(f => f.Handle == ordered[2].Handle);
            closed.Dispose();
            // DoEvents processes the messages from closing the form before the next tick.
            Application.DoEvents();
            viewer.ReconnectTick();
            // The slot lets go of the closed window and its thumbnail but keeps the match, so a
            // later tick can find a window again.
            Assert.Null(viewer.Slots[1].Window);
            Assert.NotNull(viewer.Slots[1].Match);
            Assert.Equal(IntPtr.Zero, viewer.Slots[1].Thumbnail);
            Form reopened = TestWindows.Source(title, 300, 200);
            viewer.ReconnectTick();
            // A new window with the same title takes slot 1 back on the next tick.
            Assert.Equal(reopened.Handle, viewer.Slots[1].Window.Handle);
            TestWindows.Close(dup.Concat(new[] { reopened, viewer }).ToArray());
        }
    }
}

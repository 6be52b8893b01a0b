/*
 * Divides the form's client area into a side panel, a toolbar strip and up to four tiles, then
 * shows part of each connected window's client area in its tile through a DWM thumbnail.
 * ComputeLayout fills the shared Tiles, Renders and Sources arrays. UpdateThumbnails reads those
 * arrays, so it must run after ComputeLayout; RefreshLayout and MoveDivider call the two in that
 * order and then repaint. Splits are stored as thousandths of the main area, and dragged splits
 * are clamped to 100..900. Connecting, disconnecting, cropping and the periodic reconnect all end
 * in RefreshLayout, and ReconnectTick lays out again only when a source handle or client size
 * changed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace MapleHuntMultiView
{
    /// <summary>
    /// Slots: connecting windows, tiles and their splits, aspect modes, crop, thumbnails and
    /// reconnecting.
    /// </summary>
    internal sealed partial class MainForm
    {
        /// <summary>
        /// Per-slot rects indexed 0..3. Tiles is the cell in the main area, Renders is the part of
        /// that cell the thumbnail covers, and Sources is the part of the window's client area
        /// drawn there; ComputeLayout resets all of them on every run.
        /// </summary>
        internal readonly Rectangle[] Tiles = new Rectangle[4], Renders = new Rectangle[4], Sources = new Rectangle[4];
        internal Rectangle MainRect, ToolbarRect;
        /// <summary>
        /// Handle each registered thumbnail was made for, indexed 0..3 for slots and 4 for the side
        /// panel, so SetThumbnail can tell when a slot now points at another window.
        /// </summary>
        private readonly IntPtr[] _thumbSources = new IntPtr[5];
        /// <summary>
        /// Fingerprint of every source handle and client size from the last ReconnectTick; when it
        /// changes, RefreshLayout runs.
        /// </summary>
        private string _sourceSizes;

        private static Size ClientSizeOf(WindowInfo w)
        {
            NativeMethods.RECT r;
            // Returns empty when there is no window or GetClientRect fails, and callers treat that
            // as nothing to show.
            if (w == null || !NativeMethods.GetClientRect(w.Handle, out r)) return Size.Empty;
            return new Size(r.Right - r.Left, r.Bottom - r.Top);
        }

        /// <summary>
        /// The part of a slot's window that it mirrors: its crop, or the whole client area.
        /// </summary>
        private static Rectangle SourceOf(SlotState s)
        {
            Size full = ClientSizeOf(s.Window);
            if (full.IsEmpty) return Rectangle.Empty;
            Rectangle whole = new Rectangle(Point.Empty, full);
            // The crop is clipped to the current client area. For example, crop (100,100,800,600)
            // on a 640x480 client gives (100,100,540,380), and a crop lying wholly outside gives
            // an empty rect.
            return s.Crop.HasValue ? Rectangle.Intersect(whole, s.Crop.Value) : whole;
        }

        /// <summary>
        /// Maps thousandths of a span to a coordinate: start 0, length 1280 and milli 500 give 640.
        /// </summary>
        private static int At(int start, int length, int milli) { return start + (int)Math.Round(length * milli / 1000.0); }

        /// <summary>
        /// Inverse of At, clamped to 100..900 so no split can be dragged within a tenth of an edge.
        /// Offset 50 on length 1000 gives 100, and Max(1, length) guards against a zero-size area.
        /// </summary>
        private static int Milli(int offset, int length) { return Math.Max(100, Math.Min(900, (int)Math.Round(offset * 1000.0 / Math.Max(1, length)))); }

        /// <summary>
        /// Rebuilt from Settings on every read, so changes to the returned array take effect only
        /// when written back.
        /// </summary>
        private int[] RowWeights { get { return new[] { Settings.Row4Weight0, Settings.Row4Weight1, Settings.Row4Weight2, Settings.Row4Weight3 }; } }

        internal SourceAspectLayout AspectLayout()
        {
            // Index 4 holds the side panel's source size, after the four slots.
            var sources = new Size[5];
            for (int i = 0; i < 4; i++) sources[i] = SourceOf(Slots[i]).Size;
            sources[4] = SideSource().Size;
            return new SourceAspectLayout(Settings.LayoutMode, sources, Settings.SideEnabled, SideFit, ToolbarHeight, SideMainFraction / 1000.0, TabWidth);
        }

        /// <summary>
        /// The toolbar height is removed because zoom and aspect sizing work on the main area's
        /// height only.
        /// </summary>
        private Size MainMinimum { get { return new Size(MinimumSize.Width, MinimumSize.Height - ToolbarHeight); } }

        private Size MainMaximum
        {
            get
            {
                Rectangle work = Screen.FromControl(this).WorkingArea;
                return new Size(work.Width, work.Height - ToolbarHeight);
            }
        }

        /// <summary>
        /// Lays out the side panel, the toolbar over the main area, the tiles and, for each slot,
        /// the rect it is drawn in (Renders) and the part of its window drawn there (Sources).
        /// </summary>
        internal void ComputeLayout()
        {
            SourceAspectLayout layout = AspectLayout();
            Size c = ClientSize;
            // The side panel is laid out first because the main area's x and width come from
            // SideRect.
            LayoutSide(c, layout);
            int mainX = Settings.SideOnLeft == 1 ? SideRect.Right : 0, mainWidth = c.Width - SideRect.Width;
            ToolbarRect = new Rectangle(mainX, 0, mainWidth, ToolbarHeight);
            MainRect = new Rectangle(mainX, ToolbarHeight, mainWidth, Math.Max(0, c.Height - ToolbarHeight));
            _toolbar.Bounds = ToolbarRect;
            Rectangle m = MainRect;
            // Clears all four slots, so slots beyond the current layout keep empty rects and
            // SetThumbnail hides their thumbnails.
            for (int i = 0; i < 4; i++) Tiles[i] = Renders[i] = Sources[i] = Rectangle.Empty;
            // Aspect mode 1 lets SourceAspectLayout place the tiles, which leaves the manual
            // splits below and their dividers unused.
            if (Settings.AspectMode == 1) layout.FillMainRects(m, Tiles);
            else if (Settings.LayoutMode == 1) Tiles[0] = m;
            else if (Settings.LayoutMode == 2)
            {
                // Example: main x 0, width 1200 and milli 400 put the split at 480, so tile 0
                // spans 0..480 and tile 1 spans 480..1200.
                int x = At(m.X, m.Width, Settings.DualSplitMilli);
                Tiles[0] = Rectangle.FromLTRB(m.Left, m.Top, x, m.Bottom);
                Tiles[1] = Rectangle.FromLTRB(x, m.Top, m.Right, m.Bottom);
            }
            else if (Settings.LayoutMode == 4)
            {
                // One horizontal split plus a separate vertical split for each row, so the top and
                // bottom columns can differ.
                int y = At(m.Y, m.Height, Settings.GridHorizontalSplitMilli), top = At(m.X, m.Width, Settings.GridTopSplitMilli), bottom = At(m.X, m.Width, Settings.GridBottomSplitMilli);
                Tiles[0] = Rectangle.FromLTRB(m.Left, m.Top, top, y);
                Tiles[1] = Rectangle.FromLTRB(top, m.Top, m.Right, y);
                Tiles[2] = Rectangle.FromLTRB(m.Left, y, bottom, m.Bottom);
                Tiles[3] = Rectangle.FromLTRB(bottom, y, m.Right, m.Bottom);
            }
            else
            {
                int[] weights = RowWeights;
                // Max(1, …) avoids dividing by zero when every weight is zero.
                int total = Math.Max(1, weights.Sum()), running = 0, left = m.Left;
                for (int i = 0; i < 4; i++)
                {
                    running += weights[i];
                    // The last edge is pinned to m.Right so rounding leaves no gap. Weights
                    // 1,1,1,1 on x 0 and width 1000 give edges 250, 500, 750 and 1000.
                    int right = i == 3 ? m.Right : At(m.X, m.Width, running * 1000 / total);
                    Tiles[i] = Rectangle.FromLTRB(left, m.Top, right, m.Bottom);
                    left = right;
                }
            }
            // Only visible slots get Render and Source rects; a slot with no window or an empty
            // client area stays empty.
            for (int i = 0; i < LayoutModes.VisibleSlots(Settings.LayoutMode); i++)
            {
                Rectangle source = SourceOf(Slots[i]);
                if (source.IsEmpty) continue;
                Sources[i] = source;
                // Aspect modes 0 and 1 fit the source inside the tile; the other modes draw over
                // the whole tile.
                Renders[i] = Settings.AspectMode <= 1 ? Geometry.Fit(Tiles[i], source.Size) : Tiles[i];
                // Mode 3 replaces the source rect with Geometry.Cover of it for the tile size,
                // while mode 2 draws the whole source over the whole tile.
                if (Settings.AspectMode == 3) Sources[i] = Geometry.Cover(source, Tiles[i].Size);
            }
        }

        /// <summary>
        /// The dividers between tiles (keys 0 dual, 1 grid rows, 2 grid top, 3 grid bottom, 4..6
        /// between row slots) and between the side panel and the main area (7), as thin lines.
        /// </summary>
        internal List<KeyValuePair<int, Rectangle>> Dividers()
        {
            var result = new List<KeyValuePair<int, Rectangle>>();
            Action<int, Rectangle> add = (id, r) => result.Add(new KeyValuePair<int, Rectangle>(id, r));
            Rectangle m = MainRect;
            // Each divider is one pixel wide at the left or top edge of the tile after the split;
            // none are drawn when aspect mode 1 places the tiles.
            if (Settings.AspectMode != 1 && Settings.LayoutMode == 2) add(0, new Rectangle(Tiles[1].Left, m.Top, 1, m.Height));
            if (Settings.AspectMode != 1 && Settings.LayoutMode == 4)
            {
                add(1, new Rectangle(m.Left, Tiles[2].Top, m.Width, 1));
                add(2, new Rectangle(Tiles[1].Left, m.Top, 1, Tiles[1].Height));
                add(3, new Rectangle(Tiles[3].Left, Tiles[3].Top, 1, Tiles[3].Height));
            }
            // Mode 14 gets one divider at each inner tile edge, keys 4 to 6.
            if (Settings.AspectMode != 1 && Settings.LayoutMode == 14)
            {
                for (int i = 0; i < 3; i++) add(4 + i, new Rectangle(Tiles[i + 1].Left, m.Top, 1, m.Height));
            }
            // No side divider when SideFit is on, because the panel width then follows the source
            // aspect rather than a drag.
            if (Settings.SideEnabled && !SideFit) add(7, new Rectangle(Settings.SideOnLeft == 1 ? SideRect.Right : SideRect.Left - 1, 0, 1, ClientSize.Height));
            return result;
        }

        /// <summary>
        /// Moves a divider to a client point, changing the split it names.
        /// </summary>
        internal void MoveDivider(int id, Point p)
        {
            Rectangle m = MainRect;
            // Both fractions are computed; each branch uses the one for its own axis.
            int mx = Milli(p.X - m.X, m.Width), my = Milli(p.Y - m.Y, m.Height);
            if (id == 0) Settings.DualSplitMilli = mx;
            else if (id == 1) Settings.GridHorizontalSplitMilli = my;
            else if (id == 2) Settings.GridTopSplitMilli = mx;
            else if (id == 3) Settings.GridBottomSplitMilli = mx;
            else if (id >= 4 && id <= 6)
            {
                int[] w = RowWeights;
                // Example: weights 1000 each, id 5, so k = 1, total = 4000, before = 1000, pair =
                // 2000 and min = 200. A pointer at 40% of the width gives round(1600) - 1000 =
                // 600, so w1 becomes 600 and w2 becomes 1400. Only the pair beside the divider
                // changes, so the total stays the same.
                int k = id - 4, total = w.Sum(), before = w.Take(k).Sum(), pair = w[k] + w[k + 1], min = total / 20;
                // The clamp keeps each weight of the pair at least a twentieth of the total.
                w[k] = Math.Max(min, Math.Min(pair - min, (int)Math.Round(total * (p.X - m.X) / (double)Math.Max(1, m.Width)) - before));
                w[k + 1] = pair - w[k];
                Settings.Row4Weight0 = w[0]; Settings.Row4Weight1 = w[1]; Settings.Row4Weight2 = w[2]; Settings.Row4Weight3 = w[3];
            }
            else if (id == 7) SetSideMainFraction(Math.Max(120, Math.Min(880, (int)Math.Round((Settings.SideOnLeft == 1 ? ClientSize.Width - p.X : p.X) * 1000.0 / Math.Max(1, ClientSize.Width)))));
            // Lays out again without aspect resizing, then re-places the thumbnails.
            ComputeLayout();
            UpdateThumbnails();
            Invalidate();
        }

        /// <summary>
        /// Keeps the window at the sources' aspect when that option is on, then lays out again.
        /// </summary>
        internal void RefreshLayout()
        {
            if (Settings.WindowAspectSizingMode == 1)
            {
                SourceAspectLayout layout = AspectLayout();
                Size main = new Size(ClientSize.Width, ClientSize.Height - ToolbarHeight);
                // The window is resized only when its main area is off the sources' aspect.
                if (!layout.Matches(main))
                {
                    // Keeps the current main height and derives the width from the ratio and
                    // offset, within the main minimum and maximum; the toolbar height is then
                    // added back.
                    Size size = AspectSizing.FromHeight(main.Height, layout.Ratio, layout.WidthOffset, MainMinimum, MainMaximum);
                    ClientSize = new Size(size.Width, size.Height + ToolbarHeight);
                }
            }
            ComputeLayout();
            UpdateThumbnails();
            Invalidate();
            UpdateBadges();
        }

        /// <summary>
        /// Keeps one DWM thumbnail in step with a source window, its destination rect and its
        /// source rect.
        /// </summary>
        private void SetThumbnail(ref IntPtr thumbnail, int index, IntPtr source, Rectangle destination, Rectangle sourceRect)
        {
            // Shown only with a source window and positive width and height in both rects.
            bool show = source != IntPtr.Zero && destination.Width > 0 && destination.Height > 0 && sourceRect.Width > 0 && sourceRect.Height > 0;
            // An existing registration is released when the thumbnail must hide or the slot now
            // has another window, because a registration is bound to one source.
            if (thumbnail != IntPtr.Zero && (!show || _thumbSources[index] != source))
            {
                NativeMethods.DwmUnregisterThumbnail(thumbnail);
                thumbnail = IntPtr.Zero;
            }
            if (!show) return;
            if (thumbnail == IntPtr.Zero)
            {
                // A nonzero HRESULT leaves the thumbnail unregistered, and the next update tries
                // again.
                if (NativeMethods.DwmRegisterThumbnail(Handle, source, out thumbnail) != 0) { thumbnail = IntPtr.Zero; return; }
                _thumbSources[index] = source;
            }
            // Properties are sent on every call, so the rects follow layout changes without
            // registering again.
            var properties = new NativeMethods.DWM_THUMBNAIL_PROPERTIES
            {
                dwFlags = NativeMethods.DWM_TNP_RECTDESTINATION | NativeMethods.DWM_TNP_RECTSOURCE | NativeMethods.DWM_TNP_VISIBLE | NativeMethods.DWM_TNP_SOURCECLIENTAREAONLY,
                rcDestination = NativeMethods.Rect(destination),
                rcSource = NativeMethods.Rect(sourceRect),
                opacity = 255,
                fVisible = true,
                fSourceClientAreaOnly = true,
            };
            NativeMethods.DwmUpdateThumbnailProperties(thumbnail, ref properties);
        }

        internal void UpdateThumbnails()
        {
            for (int i = 0; i < 4; i++)
            {
                SlotState s = Slots[i];
                // The slot's Thumbnail handle is updated in place by ref.
                SetThumbnail(ref s.Thumbnail, i, s.Window == null ? IntPtr.Zero : s.Window.Handle, Renders[i], Sources[i]);
            }
            WindowInfo side = SideWindow();
            // The side panel uses thumbnail index 4.
            SetThumbnail(ref _sideThumbnail, 4, side == null ? IntPtr.Zero : side.Handle, SideRender, SideSourceRect);
        }

        private void PickSlotWindow(int index)
        {
            using (var picker = new WindowPickerForm(Handle))
            {
                // The window list is taken after the picker closes and is passed on, so Connect
                // can compute the window's ordinal.
                if (picker.ShowDialog(this) == DialogResult.OK && picker.Selected != null) Connect(index, picker.Selected, WindowEnumerator.GetWindows(Handle));
            }
        }

        internal void Connect(int index, WindowInfo window, List<WindowInfo> all)
        {
            SlotState s = Slots[index];
            // The match with its ordinal is what ReconnectTick and presets use later to find this
            // window again.
            s.Match = WindowMatch.FromWindow(window, WindowResolver.ComputeOrdinal(window, all));
            s.Window = window;
            // Any crop is dropped because it was in the previous window's pixels.
            s.Crop = null;
            s.Hunt.SuspendAnalysis("OFF");
            RefreshLayout();
        }

        internal void Disconnect(int index)
        {
            SlotState s = Slots[index];
            // Clearing Match as well as Window keeps ReconnectTick from attaching the slot again.
            s.Match = null;
            s.Window = null;
            s.Crop = null;
            RefreshLayout();
        }

        private void CropSlot(int index)
        {
            SlotState s = Slots[index];
            Size full = ClientSizeOf(s.Window);
            // The dialog starts from the current crop or, when there is none, the whole client
            // area.
            using (var form = new CropForm(s.Crop ?? new Rectangle(Point.Empty, full), full))
            {
                if (form.ShowDialog(this) != DialogResult.OK) return;
                // Choosing the whole client stores no crop, so the source keeps following later
                // client size changes.
                s.Crop = form.SelectedRegion == new Rectangle(Point.Empty, full) ? (Rectangle?)null : form.SelectedRegion;
            }
            RefreshLayout();
        }

        private List<IntPtr> TakenHandles()
        {
            // Handles held by slots and media profiles, so Resolve can skip windows that are
            // already in use.
            var taken = Slots.Where(s => s.Window != null).Select(s => s.Window.Handle).ToList();
            taken.AddRange(Profiles.Where(p => p.Source != null).Select(p => p.Source.Handle));
            return taken;
        }

        /// <summary>
        /// Drops windows that closed, and reconnects each slot and side media profile whose window
        /// is gone but whose match is kept, when a matching window appears.
        /// </summary>
        internal void ReconnectTick()
        {
            // Windows that no longer exist are dropped, but their Match is kept so they can be
            // reattached below.
            foreach (SlotState s in Slots) if (s.Window != null && !NativeMethods.IsWindow(s.Window.Handle)) s.Window = null;
            foreach (SideMediaProfile p in Profiles) if (p.Source != null && !NativeMethods.IsWindow(p.Source.Handle)) p.Source = null;
            // The window list is built lazily, at most once per tick and only when something needs
            // to reconnect.
            List<WindowInfo> windows = null;
            foreach (SlotState s in Slots.Where(x => x.Window == null && x.Match != null))
            {
                windows = windows ?? WindowEnumerator.GetWindows(Handle);
                // TakenHandles is read again for each slot, so a window just given to an earlier
                // slot is skipped.
                s.Window = WindowResolver.Resolve(s.Match, windows, TakenHandles());
            }
            foreach (SideMediaProfile p in Profiles.Where(x => x.Source == null && x.Match != null))
            {
                windows = windows ?? WindowEnumerator.GetWindows(Handle);
                p.Source = WindowResolver.Resolve(p.Match, windows, TakenHandles());
            }
            // One entry per slot and profile, "-" when there is no source, otherwise the handle
            // plus the client size. A resize of any source changes the string.
            string sizes = string.Join(";", Slots.Select(s => s.Window == null ? "-" : s.Window.Handle + ":" + ClientSizeOf(s.Window)).Concat(Profiles.Select(p => p.Source == null ? "-" : p.Source.Handle + ":" + ClientSizeOf(p.Source))));
            // Nothing changed, so there is no relayout or repaint on this tick.
            if (sizes == _sourceSizes) return;
            _sourceSizes = sizes;
            RefreshLayout();
        }
    }
}

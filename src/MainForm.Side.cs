/*
 * Sizes and fills the side panel beside the main area. The panel shows either a mirror of one
 * slot's window or a media window (video or webtoon), where each media kind has its own profile
 * holding a crop, a fill mode and the main area's width share. LayoutSide runs first in
 * ComputeLayout and sets SideRect, TabRect, SideRender and SideSourceRect, which UpdateThumbnails
 * uses for thumbnail index 4. The width is a fixed tab when collapsed, the source aspect times the
 * client height when fitting, or otherwise what is left after the main share. Menu actions change
 * Settings or the active profile and then call RefreshLayout.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace MapleHuntMultiView
{
    /// <summary>
    /// The side panel: the full client height beside the main area, or a thin tab when collapsed;
    /// it mirrors one slot or shows a media window with the active media profile.
    /// </summary>
    internal sealed partial class MainForm
    {
        /// <summary>
        /// Width of the collapsed panel.
        /// </summary>
        internal const int TabWidth = 16;
        internal Rectangle SideRect, TabRect, SideRender, SideSourceRect;
        private IntPtr _sideThumbnail;

        /// <summary>
        /// Video first, then webtoon; built from Settings on each read, so it follows a newly
        /// applied preset.
        /// </summary>
        private IEnumerable<SideMediaProfile> Profiles { get { return new[] { Settings.SideVideoProfile, Settings.SideWebtoonProfile }; } }

        internal SideMediaProfile ActiveProfile { get { return Settings.SideMediaMode == (int)SideMediaMode.Webtoon ? Settings.SideWebtoonProfile : Settings.SideVideoProfile; } }

        /// <summary>
        /// Fitting happens only when mirroring a slot with side aspect mode 1.
        /// </summary>
        private bool SideFit { get { return Settings.SideSourceMode == 0 && Settings.SideAspectMode == 1; } }

        /// <summary>
        /// Mirror mode uses one shared split; each media profile keeps its own.
        /// </summary>
        private int SideMainFraction { get { return Settings.SideSourceMode == 0 ? Settings.SideSplitMilli : ActiveProfile.MainWidthMilli; } }

        private void SetSideMainFraction(int milli)
        {
            if (Settings.SideSourceMode == 0) Settings.SideSplitMilli = milli;
            else ActiveProfile.MainWidthMilli = milli;
        }

        private WindowInfo SideWindow()
        {
            // The mirror target is clamped to 0..3.
            return Settings.SideSourceMode == 0 ? Slots[Math.Max(0, Math.Min(3, Settings.SideMirrorTarget))].Window : ActiveProfile.Source;
        }

        /// <summary>
        /// The part of the side source that the panel shows: the mirrored slot's, or the media
        /// window's client area less the profile's crop.
        /// </summary>
        private Rectangle SideSource()
        {
            if (Settings.SideSourceMode == 0) return SourceOf(Slots[Math.Max(0, Math.Min(3, Settings.SideMirrorTarget))]);
            SideMediaProfile p = ActiveProfile;
            Size full = ClientSizeOf(p.Source);
            if (full.IsEmpty) return Rectangle.Empty;
            Rectangle whole = new Rectangle(Point.Empty, full);
            // A null profile crop means the whole client area; a crop is clipped to the current
            // client.
            return p.Crop == null ? whole : Rectangle.Intersect(whole, new Rectangle(p.Crop.X, p.Crop.Y, p.Crop.Width, p.Crop.Height));
        }

        private void LayoutSide(Size c, SourceAspectLayout layout)
        {
            Rectangle source = SideSource();
            // Examples: fitting a 1280x720 source to a client 900 high gives 1600; with a main
            // share of 700 on a 1500-wide client the panel gets 1500 - 1050 = 450.
            int width = !Settings.SideEnabled ? TabWidth
                : layout.FitSide ? (int)Math.Round((double)source.Width / source.Height * c.Height)
                : c.Width - (int)Math.Round(c.Width * SideMainFraction / 1000.0);
            // At least 120 px are left for the main area, and the width is never negative.
            width = Math.Max(0, Math.Min(c.Width - 120, width));
            SideRect = Settings.SideOnLeft == 1 ? new Rectangle(0, 0, width, c.Height) : new Rectangle(c.Width - width, 0, width, c.Height);
            TabRect = Settings.SideEnabled ? Rectangle.Empty : SideRect;
            SideRender = SideSourceRect = Rectangle.Empty;
            // With no window or an empty source, the render rects stay empty; the thumbnail is
            // then hidden and PaintSide shows a hint instead.
            if (!Settings.SideEnabled || SideWindow() == null || source.IsEmpty) return;
            int fill = Settings.SideSourceMode == 0 ? Settings.SideFillMode : ActiveProfile.FillMode;
            // Fill 1 draws Geometry.Cover of the source over the whole panel, fill 0 fits the
            // whole source inside the panel, and other modes stretch the whole source over the
            // whole panel.
            SideSourceRect = fill == 1 ? Geometry.Cover(source, SideRect.Size) : source;
            SideRender = fill == 0 ? Geometry.Fit(SideRect, source.Size) : SideRect;
        }

        private void PaintSide(Graphics g, Brush muted, StringFormat format)
        {
            using (var back = new SolidBrush(AppTheme.Surface2))
            {
                g.FillRectangle(back, SideRect);
            }
            // A collapsed tab shows an arrow; an open panel with nothing to show explains how to
            // pick a source.
            if (!Settings.SideEnabled) g.DrawString(Settings.SideOnLeft == 1 ? "▶" : "◀", Font, muted, SideRect, format);
            else if (SideRender.IsEmpty) g.DrawString("사이드 패널\n우클릭 → 소스 선택", Font, muted, SideRect, format);
            else g.FillRectangle(Brushes.Black, SideRender);
        }

        private void SideItems(ToolStripItemCollection items)
        {
            bool shown = Settings.SideEnabled, media = Settings.SideSourceMode == 1;
            // Switches between collapsed and enabled.
            items.Add(Item(shown ? "사이드 패널 접기" : "사이드 패널 열기", false, delegate { Settings.SideEnabledMode = (int)(shown ? SideMode.Collapsed : SideMode.Enabled); RefreshLayout(); }));
            items.Add(Item("왼쪽에 표시", Settings.SideOnLeft == 1, delegate { Settings.SideOnLeft = 1 - Settings.SideOnLeft; RefreshLayout(); }));
            items.Add("-");
            for (int i = 0; i < 4; i++)
            {
                int target = i;
                // Picking a mirror target also switches the panel to mirror mode.
                items.Add(Item("슬롯 " + (i + 1) + " 미러", !media && Settings.SideMirrorTarget == i, delegate { Settings.SideSourceMode = 0; Settings.SideMirrorTarget = target; RefreshLayout(); }));
            }
            items.Add(Item("영상", media && Settings.SideMediaMode == (int)SideMediaMode.Video, delegate { SetSideMedia(SideMediaMode.Video); }));
            items.Add(Item("웹툰", media && Settings.SideMediaMode == (int)SideMediaMode.Webtoon, delegate { SetSideMedia(SideMediaMode.Webtoon); }));
            items.Add("-");
            // Each list position is the stored mode value: the profile's FillMode for media,
            // SideAspectMode for mirror.
            string[] fills = media ? new[] { "맞춤", "채우기", "늘이기" } : new[] { "맞춤", "폭을 소스 비율에 맞춤", "늘이기", "채우기" };
            for (int i = 0; i < fills.Length; i++)
            {
                int mode = i;
                items.Add(Item(fills[i], (media ? ActiveProfile.FillMode : Settings.SideAspectMode) == mode, delegate
                {
                    if (media) ActiveProfile.FillMode = mode; else Settings.SideAspectMode = mode;
                    RefreshLayout();
                }));
            }
            // Window picking and cropping exist only for media profiles.
            if (!media) return;
            items.Add("-");
            items.Add(Item("미디어 창 선택…", false, PickSideWindow));
            items.Add(Item("자르기…", false, CropSide, !SideRender.IsEmpty));
            items.Add(Item("전체 복원", false, delegate { ActiveProfile.Crop = null; RefreshLayout(); }, ActiveProfile.Crop != null));
        }

        internal void SetSideMedia(SideMediaMode mode)
        {
            Settings.SideSourceMode = 1;
            Settings.SideMediaMode = (int)mode;
            RefreshLayout();
        }

        private void PickSideWindow()
        {
            using (var picker = new WindowPickerForm(Handle))
            {
                if (picker.ShowDialog(this) != DialogResult.OK || picker.Selected == null) return;
                WindowInfo w = picker.Selected;
                // The ordinal comes from a fresh enumeration, and the old crop is dropped because
                // it belonged to the previous window.
                ActiveProfile.Match = WindowMatch.FromWindow(w, WindowResolver.ComputeOrdinal(w, WindowEnumerator.GetWindows(Handle)));
                ActiveProfile.Source = w;
                ActiveProfile.Crop = null;
            }
            RefreshLayout();
        }

        private void CropSide()
        {
            // The crop is chosen on a screenshot of what the panel shows now, then mapped back to
            // source pixels.
            using (Bitmap shot = Screenshot(SideRender))
            {
                using (var picker = new RegionPickerForm(shot, new Rectangle(Point.Empty, shot.Size), true))
                {
                    if (picker.ShowDialog(this) != DialogResult.OK) return;
                    // The automatic choice clears the crop, so the whole client area is shown.
                    if (picker.UseAutomatic) ActiveProfile.Crop = null;
                    else ApplySideSelection(picker.SelectedRegion, shot.Size);
                }
            }
            RefreshLayout();
        }

        /// <summary>
        /// Keeps a selection made on the panel's picture as the active profile's crop, in source
        /// pixels.
        /// </summary>
        internal void ApplySideSelection(Rectangle selection, Size image)
        {
            // The mapping goes through SideSourceRect, the part of the source currently shown; an
            // empty result leaves the crop as it was.
            Rectangle crop = Geometry.DisplaySelectionToSource(selection, image, SideSourceRect);
            if (crop.IsEmpty) return;
            ActiveProfile.Crop = new RegionSpec { X = crop.X, Y = crop.Y, Width = crop.Width, Height = crop.Height };
            RefreshLayout();
        }
    }
}

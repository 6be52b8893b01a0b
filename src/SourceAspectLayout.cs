/*
 * Works out the aspect ratio a window needs for its source views and splits the main pane among
 * them. The constructor fills in missing source ratios and derives MainRatio from the mode's
 * arrangement. It then derives Ratio and WidthOffset for the whole client, with or without the
 * side panel. FillMainRects reuses the same filled ratios, so a pane shaped by MainRatio gives
 * each slot its source's shape.
 */
using System;
using System.Drawing;

namespace MapleHuntMultiView
{
    internal sealed class SourceAspectLayout
    {
        private const double DefaultAspect = 16.0 / 9.0;

        private readonly int _mode;
        private readonly int _tabWidth;
        internal readonly double MainRatio;
        internal readonly double Ratio;
        internal readonly double WidthOffset;
        internal readonly bool FitSide;
        private readonly double[] _aspects = new double[4];

        internal SourceAspectLayout(int mode, Size[] sources, bool sideEnabled, bool sideFit, int toolbarHeight, double mainFraction, int collapsedTabWidth)
        {
            _mode = mode;
            _tabWidth = sideEnabled ? 0 : Math.Max(0, collapsedTabWidth);

            // Only the slots counted by LayoutModes.VisibleSlots feed the average; sources with no
            // size, or slots past the array, take that average, or 16:9 when no ratio is known.
            int visible = LayoutModes.VisibleSlots(mode);
            double sum = 0;
            int count = 0;
            for (int i = 0; i < visible; i++)
            {
                double ratio = SourceRatio(sources, i);
                if (ratio > 0)
                {
                    sum += ratio;
                    count++;
                }
            }
            double fallback = count > 0 ? sum / count : DefaultAspect;
            for (int i = 0; i < 4; i++)
            {
                double ratio = SourceRatio(sources, i);
                _aspects[i] = ratio > 0 ? ratio : fallback;
            }

            double topRow = _aspects[0] + _aspects[1];
            double bottomRow = _aspects[2] + _aspects[3];
            // Mode 1 shows slot 0 alone. Modes 2 and 14 put two or four slots in one row, where
            // widths add at equal height. Any other mode uses a 2×2 grid, whose two rows of equal
            // width stack their heights, so 16:9 everywhere gives 16:9 again.
            if (mode == 1)
                MainRatio = _aspects[0];
            else if (mode == 2)
                MainRatio = topRow;
            else if (mode == 14)
                MainRatio = topRow + bottomRow;
            else
                MainRatio = 1.0 / (1.0 / topRow + 1.0 / bottomRow);

            double side = SourceRatio(sources, 4);
            FitSide = sideEnabled && sideFit && side > 0;
            if (FitSide)
            {
                Ratio = MainRatio + side;
                // The ratio applies to the main area's height (the client less the toolbar), but
                // the side panel is fitted to the full client height, so it adds side×toolbar.
                WidthOffset = side * Math.Max(0, toolbarHeight);
            }
            else if (sideEnabled)
            {
                // Without fitting, the main area takes the clamped fraction of the width: a
                // MainRatio of 1.78 at 0.75 gives a ratio of about 2.37.
                Ratio = MainRatio / Math.Max(0.12, Math.Min(0.88, mainFraction));
            }
            else
            {
                Ratio = MainRatio;
                WidthOffset = _tabWidth;
            }
        }

        private static double SourceRatio(Size[] sources, int index)
        {
            if (sources == null || index >= sources.Length) return 0;
            var size = sources[index];
            return size.Width > 0 && size.Height > 0 ? (double)size.Width / size.Height : 0;
        }

        internal bool Matches(Size size)
        {
            // Allows half a pixel, the most that rounding to whole pixels can leave.
            return Math.Abs(size.Width - (Ratio * size.Height + WidthOffset)) <= 0.501;
        }

        internal void FillMainRects(Rectangle pane, Rectangle[] result)
        {
            // The array needs at least four entries, and slots the mode does not use stay empty.
            for (int i = 0; i < 4; i++) result[i] = Rectangle.Empty;

            if (_mode == 1)
            {
                result[0] = pane;
                return;
            }

            if (_mode == 2 || _mode == 14)
            {
                int slots = _mode == 2 ? 2 : 4;
                double total = 0;
                for (int i = 0; i < slots; i++) total += _aspects[i];
                double running = 0;
                int left = pane.Left;
                for (int i = 0; i < slots; i++)
                {
                    running += _aspects[i];
                    // The last slot ends at pane.Right to absorb rounding; with aspects of 16:9
                    // and 4:3 in a 1000-wide pane, the split falls at 571.
                    int right = i == slots - 1 ? pane.Right : pane.Left + (int)Math.Round(pane.Width * running / total);
                    result[i] = Rectangle.FromLTRB(left, pane.Top, right, pane.Bottom);
                    left = right;
                }
                return;
            }

            double topRow = _aspects[0] + _aspects[1];
            double bottomRow = _aspects[2] + _aspects[3];
            // The top row's share of the height is bottomRow / (topRow + bottomRow), because at
            // equal width a row's height goes as one over its aspect.
            int splitY = pane.Top + (int)Math.Round(pane.Height * bottomRow / (topRow + bottomRow));
            int topSplitX = pane.Left + (int)Math.Round(pane.Width * _aspects[0] / topRow);
            int bottomSplitX = pane.Left + (int)Math.Round(pane.Width * _aspects[2] / bottomRow);
            result[0] = Rectangle.FromLTRB(pane.Left, pane.Top, topSplitX, splitY);
            result[1] = Rectangle.FromLTRB(topSplitX, pane.Top, pane.Right, splitY);
            result[2] = Rectangle.FromLTRB(pane.Left, splitY, bottomSplitX, pane.Bottom);
            result[3] = Rectangle.FromLTRB(bottomSplitX, splitY, pane.Right, pane.Bottom);
        }
    }
}

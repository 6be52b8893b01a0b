/*
 * Computes window sizes whose width equals ratio × height + offset, kept within a minimum and a
 * maximum size, and positions the resized bounds. Drag turns a rectangle proposed by an edge or
 * corner drag into such a size through FromWidth or FromHeight, then pins the side opposite the
 * dragged edge. AroundPointer and KeepOnScreen place a given size so the pointer keeps its
 * relative spot and the rectangle stays inside a work area.
 */
using System;
using System.Drawing;

namespace MapleHuntMultiView
{
    internal static class AspectSizing
    {
        private const int EdgeLeft = 1;
        private const int EdgeRight = 2;
        private const int EdgeTop = 3;
        private const int EdgeTopLeft = 4;
        private const int EdgeTopRight = 5;
        private const int EdgeBottom = 6;
        private const int EdgeBottomLeft = 7;

        internal static Size FromWidth(double width, double ratio, double offset, Size minimum, Size maximum)
        {
            return FromHeight((width - offset) / ratio, ratio, offset, minimum, maximum);
        }

        /// <summary>
        /// Both limits are turned into heights, with widths converted through (width − offset) /
        /// ratio, and the requested height is rounded inside them; when the minimum exceeds the
        /// maximum, the maximum wins. Example: ratio 2, offset 10, minimum 100×50 and maximum
        /// 1000×600 give heights 50 to 495, so a request of 300 returns 610×300.
        /// </summary>
        internal static Size FromHeight(double height, double ratio, double offset, Size minimum, Size maximum)
        {
            double minHeight = Math.Max(1, Math.Max(minimum.Height, (minimum.Width - offset) / ratio));
            double maxHeight = Math.Max(1, Math.Min(Math.Max(1, maximum.Height), (Math.Max(1, maximum.Width) - offset) / ratio));
            int upper = Math.Max(1, (int)Math.Floor(maxHeight + 1e-6));
            int lower = Math.Min(upper, Math.Max(1, (int)Math.Ceiling(minHeight - 1e-6)));
            int h = (int)Math.Round(Math.Max(lower, Math.Min(upper, height)));
            return new Size(Math.Max(1, (int)Math.Round(ratio * h + offset)), h);
        }

        internal static Rectangle Drag(Rectangle proposed, int edge, double ratio, double offset, Size minimum, Size maximum)
        {
            Size size;
            if (edge == EdgeLeft || edge == EdgeRight)
            {
                size = FromWidth(proposed.Width, ratio, offset, minimum, maximum);
            }
            else if (edge == EdgeTop || edge == EdgeBottom)
            {
                size = FromHeight(proposed.Height, ratio, offset, minimum, maximum);
            }
            else
            {
                // Any other edge value, the corners included, takes the least-squares point on the
                // line width − offset = ratio × height: ratio 2, offset 0 and 400×300 give height
                // (800 + 300) / 5 = 220, so the width is 440.
                double height = (ratio * (proposed.Width - offset) + proposed.Height) / (ratio * ratio + 1);
                size = FromHeight(height, ratio, offset, minimum, maximum);
            }

            bool anchorRight = edge == EdgeLeft || edge == EdgeTopLeft || edge == EdgeBottomLeft;
            bool anchorBottom = edge == EdgeTop || edge == EdgeTopLeft || edge == EdgeTopRight;
            int x = anchorRight ? proposed.Right - size.Width : proposed.Left;
            int y = anchorBottom ? proposed.Bottom - size.Height : proposed.Top;
            // A side-only drag centres the other axis on the proposed rectangle, halving with
            // integer division.
            if (edge == EdgeLeft || edge == EdgeRight)
                y += (proposed.Height - size.Height) / 2;
            if (edge == EdgeTop || edge == EdgeBottom)
                x += (proposed.Width - size.Width) / 2;
            return new Rectangle(x, y, size.Width, size.Height);
        }

        internal static Rectangle AroundPointer(Rectangle before, Size size, Point pointer, Rectangle work)
        {
            // The pointer's fraction within the old bounds, clamped to 0..1, is kept in the new
            // size: pointer x 150 in a 200-wide rectangle starting at 100 gives 0.25, so a
            // 400-wide result starts at 50.
            double fx = Math.Max(0, Math.Min(1, (double)(pointer.X - before.Left) / Math.Max(1, before.Width)));
            double fy = Math.Max(0, Math.Min(1, (double)(pointer.Y - before.Top) / Math.Max(1, before.Height)));
            return KeepOnScreen(new Rectangle(pointer.X - (int)Math.Round(fx * size.Width), pointer.Y - (int)Math.Round(fy * size.Height), size.Width, size.Height), work);
        }

        internal static Rectangle KeepOnScreen(Rectangle bounds, Rectangle work)
        {
            // When the bounds are larger than the work area, Max is applied last, so the work
            // area's left or top edge wins.
            bounds.X = Math.Max(work.Left, Math.Min(work.Right - bounds.Width, bounds.X));
            bounds.Y = Math.Max(work.Top, Math.Min(work.Bottom - bounds.Height, bounds.Y));
            return bounds;
        }
    }
}

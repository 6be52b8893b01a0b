/*
 * Maps rectangles between a captured source, the area where it is drawn and the monitors.
 * AnalysisRegion, AnalysisScale and AnalysisYCorrection take a render rectangle, the crop of the
 * source being shown and the full source size, and derive the analysis area and scale factors from
 * them. DisplaySelectionToSource turns a selection on a displayed image back into source pixels.
 * Fit and Cover are the two aspect-preserving layouts, and ClampToScreens keeps a window rectangle
 * on a monitor's working area.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace MapleHuntMultiView
{
    internal static class Geometry
    {
        /// <summary>
        /// The region is a fixed part of the full source: heights 5.5% to 21% and widths 0% to
        /// 20.5%, mapped through the crop offset and render scale and shifted 8 px right. Example:
        /// full 2000x2000, crop equal to full, render 1000x1000 at origin gives LTRB (8, 55, 213,
        /// 210).
        /// </summary>
        public static Rectangle AnalysisRegion(Rectangle render, Rectangle source, Size full, RegionSpec manual)
        {
            // A render area under 8 px on either side yields Empty even when a manual region is
            // set.
            if (render.Width < 8 || render.Height < 8) return Rectangle.Empty;
            // A manual region replaces the computed one and skips the source and full-size checks
            // below.
            if (manual != null) return manual.ToRectangle(render);
            if (source.Width <= 0 || source.Height <= 0 || full.Width <= 0 || full.Height <= 0) return Rectangle.Empty;

            double sx = (double)render.Width / source.Width;
            double sy = (double)render.Height / source.Height;
            int x1 = render.X + (int)Math.Round(-source.X * sx) + 8;
            int y1 = render.Y + (int)Math.Round((full.Height * 0.055 - source.Y) * sy);
            int x2 = render.X + (int)Math.Round((full.Width * 0.205 - source.X) * sx) + 8;
            int y2 = render.Y + (int)Math.Round((full.Height * 0.21 - source.Y) * sy);
            Rectangle region = Rectangle.FromLTRB(x1, y1, x2, y2);
            // Intersecting drops whatever lies outside the render area, giving Empty when the crop
            // excludes that corner of the source.
            return Rectangle.Intersect(render, region);
        }

        /// <summary>
        /// Width the whole source would take at render scale, times 0.205 for rune or 0.150
        /// otherwise, over 150, floored at 0.1. Example: render 600, full 1200, crop 600 gives
        /// 1200*0.150/150 = 1.2.
        /// </summary>
        public static float AnalysisScale(Rectangle render, Rectangle source, Size full, bool rune)
        {
            if (source.Width <= 0) return 1.0f;
            float clientWidthInSource = (float)render.Width * full.Width / source.Width;
            return Math.Max(0.1f, clientWidthInSource * (rune ? 0.205f : 0.150f) / 150f);
        }

        public static float AnalysisYCorrection(Rectangle render, Rectangle source)
        {
            if (render.Height <= 0 || source.Width <= 0 || source.Height <= 0) return 1.0f;
            // Horizontal over vertical render scale, 1 when the crop is drawn undistorted.
            // Example: crop 800x600 drawn at 400x400 gives 0.5 / 0.667 = 0.75.
            return ((float)render.Width / source.Width) / ((float)render.Height / source.Height);
        }

        /// <summary>
        /// Left and top round down and right and bottom round up, so the result covers every
        /// selected pixel. Example: image 400x300 showing crop (100,50,800,600) and selection
        /// (10,10,21,21) gives LTRB (120,70,162,112).
        /// </summary>
        public static Rectangle DisplaySelectionToSource(Rectangle selection, Size image, Rectangle source)
        {
            if (image.Width <= 0 || image.Height <= 0 || source.Width <= 0 || source.Height <= 0) return Rectangle.Empty;
            Rectangle clipped = Rectangle.Intersect(new Rectangle(Point.Empty, image), selection);
            if (clipped.Width <= 0 || clipped.Height <= 0) return Rectangle.Empty;
            int left = source.X + (int)Math.Floor((double)clipped.Left * source.Width / image.Width);
            int top = source.Y + (int)Math.Floor((double)clipped.Top * source.Height / image.Height);
            int right = source.X + (int)Math.Ceiling((double)clipped.Right * source.Width / image.Width);
            int bottom = source.Y + (int)Math.Ceiling((double)clipped.Bottom * source.Height / image.Height);
            return Rectangle.Intersect(source, Rectangle.FromLTRB(left, top, right, bottom));
        }

        // Contain: preserve aspect, no crop. Round the proportional size and
        // clamp it to the bounds.
        public static Rectangle Fit(Rectangle bounds, Size source)
        {
            if (source.Width <= 0 || source.Height <= 0 || bounds.Width <= 0 || bounds.Height <= 0) return bounds;
            // Example: bounds 300x100 and source 1600x900 give scale 0.111, size 178x100, centred
            // 61 px from the left.
            double scale = Math.Min((double)bounds.Width / source.Width, (double)bounds.Height / source.Height);
            int w = (int)Math.Round(source.Width * scale);
            int h = (int)Math.Round(source.Height * scale);
            // These clamps keep rounding from producing a zero size or spilling past the bounds.
            if (w < 1) w = 1;
            if (h < 1) h = 1;
            if (w > bounds.Width) w = bounds.Width;
            if (h > bounds.Height) h = bounds.Height;
            return new Rectangle(bounds.X + (bounds.Width - w) / 2, bounds.Y + (bounds.Height - h) / 2, w, h);
        }

        // Cover: preserve aspect, crop overflow.
        // Extra crop is distributed evenly on both sides.
        public static Rectangle Cover(Rectangle source, Size target)
        {
            if (source.Width <= 0 || source.Height <= 0 || target.Width <= 0 || target.Height <= 0) return source;
            double targetAspect = (double)target.Width / target.Height;
            double sourceAspect = (double)source.Width / source.Height;
            // Aspects within 0.0005 return the source unchanged so rounding cannot trim a single
            // pixel.
            if (Math.Abs(sourceAspect - targetAspect) < 0.0005) return source;
            if (sourceAspect > targetAspect)
            {
                // Example: 1920x1080 for a 4:3 target keeps width 1440 and trims 240 px on each
                // side.
                int w = (int)Math.Round(source.Height * targetAspect);
                if (w < 1) w = 1;
                if (w > source.Width) w = source.Width;
                return new Rectangle(source.X + (source.Width - w) / 2, source.Y, w, source.Height);
            }
            int h = (int)Math.Round(source.Width / targetAspect);
            if (h < 1) h = 1;
            if (h > source.Height) h = source.Height;
            return new Rectangle(source.X, source.Y + (source.Height - h) / 2, source.Width, h);
        }

        /// <summary>
        /// The rectangle is grown to the minimum, tied to the screen whose working area it overlaps
        /// most (the primary screen if none), and then shrunk to fit that area.
        /// </summary>
        public static Rectangle ClampToScreens(Rectangle bounds, Size minimum)
        {
            if (bounds.Width < minimum.Width) bounds.Width = minimum.Width;
            if (bounds.Height < minimum.Height) bounds.Height = minimum.Height;
            Screen best = null;
            long bestArea = 0;
            foreach (Screen s in Screen.AllScreens)
            {
                Rectangle inter = Rectangle.Intersect(s.WorkingArea, bounds);
                long area = (long)Math.Max(0, inter.Width) * Math.Max(0, inter.Height);
                if (area > bestArea) { bestArea = area; best = s; }
            }
            Screen target = best ?? Screen.PrimaryScreen;
            Rectangle wa = target.WorkingArea;
            if (bounds.Width > wa.Width) bounds.Width = wa.Width;
            if (bounds.Height > wa.Height) bounds.Height = wa.Height;
            // An overlap smaller than min(width,200) x min(height,120) counts as off-screen and
            // centres the rectangle. Otherwise it is shifted inside, with the left and top checks
            // applied last.
            bool off = bestArea < (long)Math.Min(bounds.Width, 200) * Math.Min(bounds.Height, 120);
            if (off)
            {
                bounds.X = wa.X + (wa.Width - bounds.Width) / 2;
                bounds.Y = wa.Y + (wa.Height - bounds.Height) / 2;
                return bounds;
            }
            if (bounds.Right > wa.Right) bounds.X = wa.Right - bounds.Width;
            if (bounds.Bottom > wa.Bottom) bounds.Y = wa.Bottom - bounds.Height;
            if (bounds.X < wa.X) bounds.X = wa.X;
            if (bounds.Y < wa.Y) bounds.Y = wa.Y;
            return bounds;
        }
    }
}

/*
 * Turns a captured frame into player-marker and rune signals by shrinking it, masking yellow or
 * violet pixels, grouping them into 8-connected blobs, then filtering and tracking those blobs
 * across calls. AnalyzeSlotFrame routes a slot through AnalyzePlayer and AnalyzeRune according to
 * its switches, and both keep all cross-frame state in the HuntRuntime they receive. Each branch
 * drops its tracking when the prepared frame size or scale changes, or when more than 1500 ms
 * passes between its calls, so they expect a steady cadence and a forward-moving `now`. An
 * exception inside either branch resets only that branch and sets its status to "SCAN ERROR".
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace MapleHuntMultiView {
    internal static class HuntEngine {
        /// <summary>
        /// Inputs with more pixels than this are shrunk so that width times height lands near this
        /// budget.
        /// </summary>
        private const int MaxAnalysisPixels = 260000;
        /// <summary>
        /// Expected marker and rune side lengths at scale 1; MarkerSize and RuneSize multiply them
        /// by the current scale and apply a floor.
        /// </summary>
        private const float ReferenceMarkerSize = 4.5f;
        private const float ReferenceRuneSize = 4.2f;
        /// <summary>
        /// Timing rules for rune tracks: a track unmatched for 1050 ms is dropped, confirmation
        /// needs 6 matches over at least 1300 ms, presence clears after 1900 ms unseen, and a new
        /// arrival signal needs 8000 ms since the previous one.
        /// </summary>
        private const double RuneTrackTimeoutMs = 1050d;
        private const int RuneConfirmFrames = 6;
        private const double RuneConfirmMs = 1300d;
        private const int RuneMissTolerance = 2;
        private const double RuneClearMs = 1900d;
        private const double RuneReArmMs = 8000d;

        /// <summary>
        /// With a very small scale the size is held at 1.5 px so the size filters below never
        /// collapse to zero.
        /// </summary>
        private static float MarkerSize(float scale) {
            float size = ReferenceMarkerSize * scale;
            return size < 1.5f ? 1.5f : size;
        }

        private static float RuneSize(float scale) {
            float size = ReferenceRuneSize * scale;
            return size < 2.5f ? 2.5f : size;
        }

        public static AnalysisResult AnalyzeSlotFrame(Bitmap input, SlotState slot, float playerScale, float runeScale, DateTime now) {
            AnalysisResult result = new AnalysisResult();
            if (slot == null) return result;
            // With analysis off, both branches are skipped and the returned result keeps every
            // default value.
            if (!slot.AnalysisEnabled) {
                slot.Hunt.PauseTimer();
                slot.Hunt.SuspendAnalysis("OFF");
                return result;
            }
            if (slot.HuntEnabled) {
                try {
                    slot.Hunt.MovementSensitivity = slot.MovementSensitivity;
                    AnalysisResult player = AnalyzePlayer(input, slot.Hunt, playerScale, now);
                    result.PlayerDetected = player.PlayerDetected;
                    result.MovementDetected = player.MovementDetected;
                    result.PlayerPoint = player.PlayerPoint;
                    result.YellowCandidates = player.YellowCandidates;
                    // The timer is reset both when it is not running and when movement was
                    // confirmed this frame; a still, lost or undetected player leaves it
                    // untouched.
                    if (!slot.Hunt.Running || player.MovementDetected) slot.Hunt.ResetTimer();
                } catch (Exception) {
                    slot.Hunt.ResetPlayerTracking();
                    slot.Hunt.AnalysisStatus = "SCAN ERROR";
                }
            } else {
                slot.Hunt.PauseTimer();
                slot.Hunt.ResetPlayerTracking();
                slot.Hunt.AnalysisStatus = "TIMER OFF";
                slot.Hunt.RegionScale = playerScale;
            }
            if (slot.RuneAlertEnabled) {
                try {
                    AnalysisResult rune = AnalyzeRune(input, slot.Hunt, runeScale, now);
                    result.RuneDetected = rune.RuneDetected;
                    result.RuneArrived = rune.RuneArrived;
                    result.RunePoint = rune.RunePoint;
                    result.PurpleCandidates = rune.PurpleCandidates;
                } catch (Exception) {
                    slot.Hunt.ResetRuneTracking();
                    slot.Hunt.RuneStatus = "SCAN ERROR";
                }
            } else {
                slot.Hunt.ResetRuneTracking();
                slot.Hunt.RuneStatus = "OFF";
            }
            return result;
        }

        /// <summary>
        /// Uses runtime.PlayerPrevious to keep locking onto the same marker, and
        /// runtime.PlayerAnchor as the fixed point that movement is measured from.
        /// </summary>
        public static AnalysisResult AnalyzePlayer(Bitmap input, HuntRuntime runtime, float scale, DateTime now) {
            AnalysisResult result = new AnalysisResult();
            if (runtime == null) return result;
            // Frames smaller than 4 px on a side count as missing and clear all player tracking.
            if (input == null || input.Width < 4 || input.Height < 4) {
                runtime.ResetPlayerTracking();
                runtime.AnalysisStatus = "NO FRAME";
                return result;
            }
            // PrepareFrame rewrites scale to match the shrunk frame, so every later threshold is
            // in prepared-frame pixels.
            using (Bitmap frame = PrepareFrame(input, ref scale)) {
                // Points from a different frame size or scale are not comparable, and a gap over
                // 1500 ms makes the old anchor stale, so tracking restarts.
                if (runtime.PlayerFrameSize != frame.Size || Math.Abs(runtime.RegionScale - scale) > 0.001f || runtime.LastAnalysisUtc != DateTime.MinValue && (now - runtime.LastAnalysisUtc).TotalMilliseconds > 1500d) {
                    runtime.ResetPlayerTracking();
                }
                runtime.PlayerFrameSize = frame.Size;
                runtime.RegionScale = scale;
                // A player unseen for more than 2000 ms loses its previous point, so ChoosePlayer
                // picks by score instead of by proximity.
                if (runtime.LastPlayerSeenUtc != DateTime.MinValue && (now - runtime.LastPlayerSeenUtc).TotalMilliseconds > 2000d) {
                    runtime.ResetPlayerTracking();
                }
                List<PixelComponent> groups = FindComponents(frame, false, scale);
                result.YellowCandidates = groups.Count;
                PixelComponent player = ChoosePlayer(groups, runtime.PlayerPrevious, scale);
                if (player != null) {
                    PointF point = new PointF(player.CenterX, player.CenterY);
                    result.PlayerDetected = true;
                    result.PlayerPoint = point;
                    runtime.PlayerSeen = true;
                    runtime.PlayerMissingFrames = 0;
                    runtime.LastPlayerSeenUtc = now;
                    // Movement threshold by sensitivity; at scale 1 it is 2.5 px for level 0, 0.65
                    // px for level 2 and 0.95 px otherwise.
                    float threshold = runtime.MovementSensitivity == 0 ? Math.Max(2.5f, 2.2f * scale)
                        : runtime.MovementSensitivity == 2 ? Math.Max(0.65f, 0.65f * scale)
                        : Math.Max(0.9f, 0.95f * scale);
                    // A jump of more than 80 px per unit scale is taken as a re-acquired or
                    // different marker: the anchor moves there and no movement is reported.
                    if (!runtime.PlayerAnchor.HasValue || !runtime.PlayerPrevious.HasValue || Distance(runtime.PlayerPrevious.Value, point) > 80f * scale) {
                        runtime.PlayerAnchor = point;
                        runtime.MovementOutsideFrames = 0;
                    } else if (Distance(runtime.PlayerAnchor.Value, point) >= threshold) {
                        // Post-increment: only the first frame outside the threshold records when
                        // the candidate move began.
                        if (runtime.MovementOutsideFrames++ == 0) runtime.MovementCandidateUtc = now;
                        // Level 0 confirms at once; other levels need at least two consecutive
                        // frames outside the threshold spanning 100 ms, which filters single-frame
                        // jitter.
                        bool confirmed = runtime.MovementSensitivity == 0 || runtime.MovementOutsideFrames >= 2 && (now - runtime.MovementCandidateUtc).TotalMilliseconds >= 100d;
                        // A 150 ms gap between reports; while it blocks, the anchor stays put and
                        // the outside-frame count keeps growing, so the move is reported once the
                        // gap passes.
                        if (confirmed && (now - runtime.LastMovementUtc).TotalMilliseconds >= 150d) {
                            result.MovementDetected = true;
                            runtime.LastMovementUtc = now;
                            runtime.PlayerAnchor = point;
                            runtime.MovementOutsideFrames = 0;
                        }
                    } else {
                        runtime.MovementOutsideFrames = 0;
                    }
                    runtime.PlayerPrevious = point;
                } else {
                    // A lost marker keeps PlayerPrevious and the anchor, so a quick reappearance
                    // near the same spot continues the same track.
                    runtime.PlayerMissingFrames++;
                    runtime.PlayerSeen = false;
                    runtime.MovementOutsideFrames = 0;
                }
                runtime.LastAnalysisUtc = now;
                runtime.AnalysisStatus = result.PlayerDetected ? "TRACKING" : groups.Count > 0 ? "SEARCHING" : "NO MARKER";
            }
            return result;
        }

        /// <summary>
        /// Rune detection shares frame preparation with the player path but keeps its own frame
        /// size, scale and scan time so either branch can reset alone.
        /// </summary>
        public static AnalysisResult AnalyzeRune(Bitmap input, HuntRuntime runtime, float scale, DateTime now) {
            AnalysisResult result = new AnalysisResult();
            if (runtime == null) return result;
            if (input == null || input.Width < 4 || input.Height < 4) {
                runtime.ResetRuneTracking();
                runtime.RuneStatus = "NO FRAME";
                return result;
            }
            using (Bitmap frame = PrepareFrame(input, ref scale)) {
                // Same reset rules as the player branch: size change, scale change or more than
                // 1500 ms between scans clears every rune track.
                if (runtime.RuneFrameSize != frame.Size || Math.Abs(runtime.RuneRegionScale - scale) > 0.001f || runtime.LastRuneScanUtc != DateTime.MinValue && (now - runtime.LastRuneScanUtc).TotalMilliseconds > 1500d) {
                    runtime.ResetRuneTracking();
                }
                runtime.RuneFrameSize = frame.Size;
                runtime.RuneRegionScale = scale;
                UpdateRuneState(FindComponents(frame, true, scale), runtime, scale, result, now);
            }
            return result;
        }

        /// <summary>
        /// Example: a 1920x1080 input gives factor sqrt(260000/2073600) ≈ 0.354, a 680x382 frame,
        /// and a scale multiplied by 680/1920; inputs at or under the budget keep factor 1 and
        /// their size.
        /// </summary>
        private static Bitmap PrepareFrame(Bitmap input, ref float scale) {
            double factor = Math.Min(1d, Math.Sqrt(MaxAnalysisPixels / ((double)input.Width * input.Height)));
            int width = Math.Max(4, (int)Math.Round(input.Width * factor));
            int height = Math.Max(4, (int)Math.Round(input.Height * factor));
            // The scale floor of 0.1 keeps the size formulas positive for tiny outputs.
            scale = Math.Max(0.1f, scale * width / input.Width);
            Bitmap frame = new Bitmap(width, height, PixelFormat.Format32bppArgb);
            try {
                using (Graphics graphics = Graphics.FromImage(frame)) {
                    // Nearest-neighbour sampling copies real source colours instead of blending
                    // them, so the colour tests in FindComponents see unmixed pixels.
                    graphics.InterpolationMode = InterpolationMode.NearestNeighbor;
                    graphics.PixelOffsetMode = PixelOffsetMode.Half;
                    graphics.DrawImage(input, new Rectangle(0, 0, width, height), 0, 0, input.Width, input.Height, GraphicsUnit.Pixel);
                }
                return frame;
            } catch {
                frame.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Matches this frame's rune candidates to persistent tracks, confirms tracks that stay
        /// still for long enough, and turns the best confirmed track into presence and a
        /// rate-limited arrival signal.
        /// </summary>
        private static void UpdateRuneState(List<PixelComponent> purple, HuntRuntime runtime, float scale, AnalysisResult result, DateTime now) {
            List<PixelComponent> candidates = RuneCandidates(purple, scale);
            result.PurpleCandidates = candidates.Count;
            runtime.LastPurpleCandidates = candidates.Count;
            // At scale 1 a candidate must be within 4.5 px of a track to match it, and a track may
            // wander 2.6 px from its origin before its confirmation restarts.
            float matchDistance = Math.Max(3f, ReferenceMarkerSize * scale);
            float maxDrift = Math.Max(2.2f, 2.6f * scale);
            List<RuneTrack> tracks = runtime.RuneTracks;
            // Timed-out tracks are removed first, iterating backwards so RemoveAt never shifts an
            // index still to be visited.
            for (int i = tracks.Count - 1; i >= 0; i--) {
                if ((now - tracks[i].LastUtc).TotalMilliseconds > RuneTrackTimeoutMs) tracks.RemoveAt(i);
            }
            // Sized to the 24-track cap, which also limits how many tracks can be added below.
            bool[] matched = new bool[24];
            int existing = tracks.Count;
            // Every surviving track counts one sample per call before matching, so Frames over
            // Samples below is its hit rate; new tracks start at 1 of 1.
            for (int i = 0; i < existing; i++) tracks[i].Samples++;
            for (int i = 0; i < candidates.Count; i++) {
                PointF point = new PointF(candidates[i].CenterX, candidates[i].CenterY);
                int nearest = -1;
                float nearestDistance = float.MaxValue;
                // Only tracks that existed before this call are searched, and each is matched at
                // most once; candidates claim them greedily in list order.
                for (int t = 0; t < existing; t++) {
                    if (matched[t]) continue;
                    float distance = Distance(tracks[t].Pos, point);
                    if (distance < nearestDistance) {
                        nearestDistance = distance;
                        nearest = t;
                    }
                }
                if (nearest >= 0 && nearestDistance <= matchDistance) {
                    RuneTrack track = tracks[nearest];
                    matched[nearest] = true;
                    track.MaxDev = Math.Max(track.MaxDev, Distance(track.Origin, point));
                    // A blob that drifts too far from its origin restarts confirmation at its new
                    // spot, so a moving violet blob keeps resetting and never confirms.
                    if (track.MaxDev > maxDrift) {
                        track.Origin = point;
                        track.MaxDev = 0f;
                        track.Frames = 0;
                        track.Samples = 1;
                        track.FirstUtc = now;
                        track.Confirmed = false;
                    }
                    track.Pos = point;
                    track.Frames++;
                    track.Missed = 0;
                    track.LastUtc = now;
                } else if (tracks.Count < 24) {
                    tracks.Add(new RuneTrack { Pos = point, Origin = point, Frames = 1, Samples = 1, FirstUtc = now, LastUtc = now });
                    matched[tracks.Count - 1] = true;
                }
            }
            RuneTrack best = null;
            // Backwards again so removing index i leaves matched[] aligned with the indices not
            // yet visited.
            for (int i = tracks.Count - 1; i >= 0; i--) {
                RuneTrack track = tracks[i];
                if (!matched[i]) {
                    track.Missed++;
                    if (track.Missed > RuneMissTolerance) tracks.RemoveAt(i);
                } else {
                    // Example at 200 ms per call: the sixth match comes at 1000 ms, under the 1300
                    // ms limit, so confirmation first happens on the eighth match at 1400 ms,
                    // provided the hit rate is at least 70%.
                    if (!track.Confirmed && track.Frames >= RuneConfirmFrames
                        && (now - track.FirstUtc).TotalMilliseconds >= RuneConfirmMs
                        && (float)track.Frames / Math.Max(1, track.Samples) >= 0.7f) {
                        track.Confirmed = true;
                    }
                    // Among confirmed tracks the one with the most matched frames becomes the
                    // reported rune point.
                    if (track.Confirmed && (best == null || track.Frames > best.Frames)) best = track;
                }
            }
            if (best != null) {
                runtime.RunePoint = best.Pos;
                runtime.RuneLastSeenUtc = now;
                if (!runtime.RunePresent) {
                    runtime.RunePresent = true;
                    // Arrival fires only on a change from absent to present, and at most once per
                    // 8000 ms, so a rune that flickers out and back does not alert twice.
                    if (runtime.LastRuneArrivalUtc == DateTime.MinValue || (now - runtime.LastRuneArrivalUtc).TotalMilliseconds >= RuneReArmMs) {
                        runtime.LastRuneArrivalUtc = now;
                        result.RuneArrived = true;
                    }
                }
            } else if (runtime.RunePresent && (now - runtime.RuneLastSeenUtc).TotalMilliseconds >= RuneClearMs) {
                runtime.RunePresent = false;
                runtime.RunePoint = null;
            }
            result.RuneDetected = runtime.RunePresent;
            result.RunePoint = runtime.RunePoint;
            runtime.LastRuneScanUtc = now;
            runtime.RuneStatus = runtime.RunePresent ? "LIVE" : candidates.Count > 0 ? "CONFIRMING" : "NONE";
        }

        private static float Distance(PointF a, PointF b) {
            float x = a.X - b.X;
            float y = a.Y - b.Y;
            return (float)Math.Sqrt(x * x + y * y);
        }

        /// <summary>
        /// Filters blobs by size, squareness and fill, then prefers the candidate nearest the
        /// previous point and falls back to the best overall score.
        /// </summary>
        private static PixelComponent ChoosePlayer(List<PixelComponent> groups, PointF? previous, float scale) {
            float size = MarkerSize(scale);
            // At scale 1 (size 4.5) a candidate needs sides of 2 to 10 px and 6 to 36 pixels.
            int minSide = Math.Max(2, (int)Math.Round(0.45f * size));
            int maxSide = Math.Max(5, (int)Math.Round(2.2f * size));
            int minPixels = Math.Max(3, (int)Math.Round(0.30f * size * size));
            int maxPixels = Math.Max(12, (int)Math.Round(1.8f * size * size));
            List<PixelComponent> candidates = new List<PixelComponent>();
            for (int i = 0; i < groups.Count; i++) {
                PixelComponent group = groups[i];
                if (group.Count < minPixels || group.Count > maxPixels) continue;
                if (group.Width < minSide || group.Height < minSide || group.Width > maxSide || group.Height > maxSide) continue;
                float aspect = (float)group.Width / Math.Max(1, group.Height);
                if (aspect < 0.6f || aspect > 1.7f) continue;
                if (group.Density < 0.45f) continue;
                candidates.Add(group);
            }
            if (candidates.Count == 0) return null;
            if (previous.HasValue) {
                PixelComponent nearest = null;
                float nearestDistance = float.MaxValue;
                for (int i = 0; i < candidates.Count; i++) {
                    PixelComponent candidate = candidates[i];
                    float distance = Distance(previous.Value, new PointF(candidate.CenterX, candidate.CenterY));
                    if (distance < nearestDistance) {
                        nearestDistance = distance;
                        nearest = candidate;
                    }
                }
                // Within 30 px per unit scale the nearest candidate wins outright; up to 48 px it
                // also needs a yellow purity of at least 0.45.
                if (nearest != null && nearestDistance <= 30f * scale) return nearest;
                if (nearest != null && nearestDistance <= 48f * scale && nearest.YellowPurity >= 0.45f) return nearest;
            }
            // With no previous point or no close enough candidate, each candidate is scored on
            // fill, squareness, closeness to the expected size and yellow purity, fill and purity
            // weighing most.
            PixelComponent best = null;
            float bestScore = float.MinValue;
            for (int i = 0; i < candidates.Count; i++) {
                PixelComponent candidate = candidates[i];
                // 1 for a square box, falling toward 0 as width and height differ; for example 4x6
                // gives 1 - 2/6 ≈ 0.67.
                float square = 1f - Math.Min(1f, (float)Math.Abs(candidate.Width - candidate.Height) / Math.Max(candidate.Width, candidate.Height));
                float sizeFit = 1f - Math.Min(1f, Math.Abs((candidate.Width + candidate.Height) / 2f - size) / Math.Max(1f, 2f * size));
                float score = candidate.Density * 2f + square * 1.1f + sizeFit * 0.9f + candidate.YellowPurity * 1.6f;
                if (score > bestScore) {
                    bestScore = score;
                    best = candidate;
                }
            }
            return best;
        }

        /// <summary>
        /// Rune filters are looser than the player's on size and fill, capping density at 0.95 as
        /// well, and require a violet purity of at least 0.30.
        /// </summary>
        private static List<PixelComponent> RuneCandidates(List<PixelComponent> groups, float scale) {
            float size = RuneSize(scale);
            int minSide = Math.Max(2, (int)Math.Round(0.45f * size));
            int maxSide = Math.Max(7, (int)Math.Round(2.8f * size));
            int minPixels = Math.Max(6, (int)Math.Round(0.30f * size * size));
            int maxPixels = Math.Max(30, (int)Math.Round(3.2f * size * size));
            List<PixelComponent> candidates = new List<PixelComponent>();
            for (int i = 0; i < groups.Count; i++) {
                PixelComponent group = groups[i];
                if (group.Count < minPixels || group.Count > maxPixels) continue;
                if (group.Width < minSide || group.Height < minSide || group.Width > maxSide || group.Height > maxSide) continue;
                float aspect = (float)group.Width / Math.Max(1, group.Height);
                if (aspect < 0.5f || aspect > 1.85f) continue;
                if (group.Density < 0.16f || group.Density > 0.95f) continue;
                if (group.VioletPurity < 0.30f) continue;
                candidates.Add(group);
            }
            return candidates;
        }

        /// <summary>
        /// Builds a colour mask for one hue family, flood-fills it into 8-connected components and
        /// keeps those of plausible size that do not touch the frame edge.
        /// </summary>
        private static List<PixelComponent> FindComponents(Bitmap bitmap, bool rune, float scale) {
            float size = rune ? RuneSize(scale) : MarkerSize(scale);
            int minPixels = 2;
            // At scale 1 the marker pass allows up to 243 pixels and 20 px per side, and the rune
            // pass up to 212 pixels and 19 px per side.
            int maxPixels = Math.Max(24, (int)Math.Round(12f * size * size));
            int maxSide = Math.Max(8, (int)Math.Round(ReferenceMarkerSize * size));
            int minSide = 1;
            int width = bitmap.Width;
            int height = bitmap.Height;
            int total = width * height;
            byte[] mask = new byte[total];
            byte[] pixels;
            int stride;

            Rectangle rect = new Rectangle(0, 0, width, height);
            BitmapData data = bitmap.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            try {
                // Rows are copied into a tightly packed buffer of width*4 bytes each, so any row
                // padding in data.Stride is dropped and indexing below needs only the width.
                stride = width * 4;
                pixels = new byte[stride * height];
                for (int y = 0; y < height; y++) Marshal.Copy(IntPtr.Add(data.Scan0, y * data.Stride), pixels, y * stride, stride);
            } finally {
                bitmap.UnlockBits(data);
            }

            for (int y = 0; y < height; y++) {
                int rowOffset = y * stride;
                for (int x = 0; x < width; x++) {
                    int index = rowOffset + x * 4;
                    int b = pixels[index];
                    int g = pixels[index + 1];
                    int r = pixels[index + 2];
                    int a = pixels[index + 3];
                    bool match;
                    // Example rune match: r=180, g=90, b=200 passes every test; blue and red must
                    // both clearly exceed green and stay within the set distance of each other.
                    if (rune) {
                        match = a > 70 && b >= 105 && r >= 70 && b - g >= 35 && r - g >= 35 && b + 16 >= r && r + b >= 195 && !(b - r > 120);
                    } else {
                        // Yellow is the weaker of red and green; example r=230, g=210, b=60
                        // matches because 60*100 = 6000 is within 45% of 210*100 and red and green
                        // differ by 20.
                        int yellow = Math.Min(r, g);
                        match = a > 80 && yellow >= 160 && b <= 105 && b * 100 <= yellow * 45 && !(Math.Abs(r - g) > 45);
                    }
                    if (match) mask[y * width + x] = 1;
                }
            }

            // A pixel is marked 2 when pushed, so each pixel enters the array at most once and
            // total entries are enough; reading by the processed index makes it a breadth-first
            // queue.
            int[] stack = new int[total];
            List<PixelComponent> components = new List<PixelComponent>();
            for (int start = 0; start < mask.Length; start++) {
                if (mask[start] != 1) continue;
                int processed = 0; int stackCount = 1; stack[0] = start; mask[start] = 2;
                int left = width, top = height, right = 0, bottom = 0;
                long sumX = 0, sumY = 0, sumR = 0, sumG = 0, sumB = 0;
                while (processed < stackCount) {
                    int current = stack[processed++];
                    int x = current % width; int y = current / width;
                    int offset = y * stride + x * 4;
                    sumB += pixels[offset]; sumG += pixels[offset + 1]; sumR += pixels[offset + 2];
                    if (x < left) left = x; if (y < top) top = y; if (x > right) right = x; if (y > bottom) bottom = y;
                    sumX += x; sumY += y;
                    // All eight neighbours are followed, so diagonally touching pixels join the
                    // same component.
                    for (int dy = -1; dy <= 1; dy++) {
                        int yy = y + dy;
                        if (yy < 0 || yy >= height) continue;
                        for (int dx = -1; dx <= 1; dx++) {
                            if (dx == 0 && dy == 0) continue;
                            int xx = x + dx;
                            if (xx < 0 || xx >= width) continue;
                            int idx = yy * width + xx;
                            if (mask[idx] == 1) { mask[idx] = 2; stack[stackCount++] = idx; }
                        }
                    }
                }
                int componentWidth = right - left + 1;
                int componentHeight = bottom - top + 1;
                // Rejected components are already marked 2, so their pixels are never revisited as
                // new starting points.
                if (stackCount < minPixels) continue;
                if (stackCount > maxPixels) continue;
                if (componentWidth > maxSide || componentHeight > maxSide) continue;
                if (componentWidth < minSide || componentHeight < minSide) continue;
                // A component on the frame border may be cut off, so its size and centre are not
                // reliable.
                if (left == 0 || top == 0 || right == width - 1 || bottom == height - 1) continue;
                PixelComponent component = new PixelComponent();
                component.Left = left; component.Top = top; component.Right = right; component.Bottom = bottom;
                component.Count = stackCount;
                component.CenterX = (float)((double)sumX / stackCount); component.CenterY = (float)((double)sumY / stackCount);
                component.SumR = sumR; component.SumG = sumG; component.SumB = sumB;
                components.Add(component);
                // Scanning is row-major, so once 128 components are kept, blobs whose first pixel
                // comes later in that order are never examined.
                if (components.Count >= 128) break;
            }
            return components;
        }
    }
}

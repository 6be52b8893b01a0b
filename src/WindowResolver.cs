using System;
using System.Collections.Generic;
using System.Linq;

namespace MapleHuntMultiView
{
    internal static class WindowResolver
    {
        // Windows matching the basic (non-title) criteria, in deterministic order:
        // by ProcessId, then native handle. This ordering is the contract for
        // assigning duplicate-title game windows to slots in a fixed,
        // reconnect-independent order.
        public static List<WindowInfo> Candidates(WindowMatch match, List<WindowInfo> all)
        {
            List<WindowInfo> result = new List<WindowInfo>();
            if (match == null || all == null) return result;
            foreach (WindowInfo w in all)
            {
                // The title is ignored here; the title is weighed later, in Resolve.
                if (!match.MatchesIgnoringTitle(w)) continue;
                result.Add(w);
            }
            return result.OrderBy(w => w.ProcessId).ThenBy(w => w.Handle.ToInt64()).ToList();
        }

        // Ordinal position of a window within the deterministic candidate list.
        public static int ComputeOrdinal(WindowInfo target, List<WindowInfo> all)
        {
            // Uses the target's own process/class as the criteria; a window not in the list gets
            // 0.
            if (target == null) return 0;
            List<WindowInfo> list = Candidates(WindowMatch.FromWindow(target, 0), all);
            for (int i = 0; i < list.Count; i++)
                if (list[i].Handle == target.Handle) return i;
            return 0;
        }

        // Targeted reconnection when several identical windows exist: reselect the
        // saved ordinal if it is free and its title matches; otherwise the nearest
        // free candidate with a matching title; otherwise the saved ordinal if free;
        // otherwise the nearest free candidate regardless of title.
        public static WindowInfo Resolve(WindowMatch match, List<WindowInfo> all, ICollection<IntPtr> taken)
        {
            if (match == null) return null;
            List<WindowInfo> candidates = Candidates(match, all);
            if (candidates.Count == 0) return null;

            int ordinal = match.Ordinal;
            // An out-of-range or negative saved ordinal skips the direct pick.
            if (ordinal >= 0 && ordinal < candidates.Count)
            {
                WindowInfo target = candidates[ordinal];
                if (!IsTaken(taken, target) && match.TitleMatches(target)) return target;
            }

            WindowInfo closest = ClosestFree(candidates, match, taken, true);
            if (closest != null) return closest;
            // Title-less fallback: a free saved position is preferred over the nearest free
            // window.
            if (ordinal >= 0 && ordinal < candidates.Count && !IsTaken(taken, candidates[ordinal]))
                return candidates[ordinal];
            return ClosestFree(candidates, match, taken, false);
        }

        private static bool IsTaken(ICollection<IntPtr> taken, WindowInfo w)
        {
            return taken != null && w != null && taken.Contains(w.Handle);
        }

        private static WindowInfo ClosestFree(List<WindowInfo> candidates, WindowMatch match, ICollection<IntPtr> taken, bool requireTitle)
        {
            WindowInfo best = null;
            int bestDistance = int.MaxValue;
            for (int i = 0; i < candidates.Count; i++)
            {
                WindowInfo candidate = candidates[i];
                if (IsTaken(taken, candidate)) continue;
                if (requireTitle && !match.TitleMatches(candidate)) continue;
                // Distance from the saved ordinal; the strict < gives ties to the lower index.
                int distance = Math.Abs(i - match.Ordinal);
                if (distance < bestDistance) { bestDistance = distance; best = candidate; }
            }
            return best;
        }
    }
}

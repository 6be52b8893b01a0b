/*
 * Lists visible, titled top-level windows through EnumWindows and defines WindowMatch, the saved
 * descriptor used to find such windows again. GetWindows fills each WindowInfo with the trimmed
 * title, class name and process id but an empty ProcessName. A WindowMatch built from one of these
 * therefore carries an empty ProcessName, which Matches, MatchesIgnoringTitle and TitleMatches
 * treat as a wildcard for that field.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace MapleHuntMultiView
{
    internal static class WindowEnumerator
    {
        /// <summary>
        /// The callback returns true in every case, so enumeration always covers all windows.
        /// Sorting by title, class, process id and handle gives a stable list order.
        /// </summary>
        public static List<WindowInfo> GetWindows(IntPtr exclude)
        {
            List<WindowInfo> result = new List<WindowInfo>();
            NativeMethods.EnumWindows(delegate(IntPtr hWnd, IntPtr lParam)
            {
                if (hWnd == exclude) return true;
                if (!NativeMethods.IsWindowVisible(hWnd)) return true;
                if (NativeMethods.IsCloaked(hWnd)) return true;
                int len = NativeMethods.GetWindowTextLength(hWnd);
                if (len <= 0) return true;
                // The buffer holds len characters plus the terminating null that GetWindowText
                // counts in its capacity.
                StringBuilder title = new StringBuilder(len + 1);
                NativeMethods.GetWindowText(hWnd, title, title.Capacity);
                string t = title.ToString().Trim();
                if (t.Length == 0) return true; // skip windows whose title is only whitespace
                // Class names are read into a 256-character buffer.
                StringBuilder cls = new StringBuilder(256);
                NativeMethods.GetClassName(hWnd, cls, cls.Capacity);
                uint pid;
                NativeMethods.GetWindowThreadProcessId(hWnd, out pid);
                result.Add(new WindowInfo { Handle = hWnd, Title = t, ClassName = cls.ToString(), ProcessName = string.Empty, ProcessId = (int)pid });
                return true;
            }, IntPtr.Zero);
            // This listing order differs from WindowResolver.Candidates, which sorts by process id
            // and then handle, and that order is what Ordinal indexes.
            return result.OrderBy(x => x.Title).ThenBy(x => x.ClassName).ThenBy(x => x.ProcessId).ThenBy(x => x.Handle.ToInt64()).ToList();
        }
    }

    /// <summary>
    /// Serializable match descriptor for a source/slot. ProcessName may be empty.
    /// BasicMatches compares process, class and title of two windows exactly;
    /// Matches treats each empty saved field as a wildcard.
    /// </summary>
    internal sealed class WindowMatch
    {
        public string Title { get; set; }
        public string ClassName { get; set; }
        public string ProcessName { get; set; }
        public int Ordinal { get; set; }

        public static WindowMatch FromWindow(WindowInfo w, int ordinal)
        {
            return new WindowMatch { Title = w.Title, ClassName = w.ClassName, ProcessName = w.ProcessName, Ordinal = ordinal };
        }

        /// <summary>
        /// Null fields count as empty. The process name compares case-insensitively, the class and
        /// title compare exactly, and Ordinal is ignored.
        /// </summary>
        public static bool BasicMatches(WindowInfo a, WindowInfo b)
        {
            if (a == null || b == null) return false;
            return string.Equals(a.ProcessName ?? string.Empty, b.ProcessName ?? string.Empty, StringComparison.OrdinalIgnoreCase)
                && string.Equals(a.ClassName ?? string.Empty, b.ClassName ?? string.Empty, StringComparison.Ordinal)
                && string.Equals(a.Title ?? string.Empty, b.Title ?? string.Empty, StringComparison.Ordinal);
        }

        public bool Matches(WindowInfo w)
        {
            if (w == null) return false;
            bool process = string.IsNullOrEmpty(ProcessName) || string.Equals(ProcessName, w.ProcessName, StringComparison.OrdinalIgnoreCase);
            bool cls = string.IsNullOrEmpty(ClassName) || string.Equals(ClassName, w.ClassName, StringComparison.Ordinal);
            bool title = string.IsNullOrEmpty(Title) || string.Equals(Title, w.Title, StringComparison.Ordinal);
            return process && cls && title;
        }

        /// <summary>
        /// WindowResolver.Candidates filters with this, and the title is checked separately through
        /// TitleMatches.
        /// </summary>
        public bool MatchesIgnoringTitle(WindowInfo w)
        {
            if (w == null) return false;
            bool process = string.IsNullOrEmpty(ProcessName) || string.Equals(ProcessName, w.ProcessName, StringComparison.OrdinalIgnoreCase);
            bool cls = string.IsNullOrEmpty(ClassName) || string.Equals(ClassName, w.ClassName, StringComparison.Ordinal);
            return process && cls;
        }

        // An empty saved title matches any window; otherwise the title must be equal.
        public bool TitleMatches(WindowInfo w)
        {
            if (w == null) return false;
            return string.IsNullOrEmpty(Title) || string.Equals(Title, w.Title, StringComparison.Ordinal);
        }

        /// <summary>
        /// Titles over 30 characters are cut to 29 plus an ellipsis, and the ordinal is shown
        /// 1-based, so ordinal 0 reads "#1".
        /// </summary>
        public string Describe()
        {
            string t = Title ?? string.Empty;
            if (t.Length > 30) t = t.Substring(0, 29) + "…";
            return t + " #" + (Ordinal + 1);
        }
    }
}

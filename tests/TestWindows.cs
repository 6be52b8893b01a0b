/*
 * Creates the real windows the tests mirror and a viewer whose settings go to a fresh temporary
 * folder, and disposes them afterwards. Tests run one at a time because they share desktop windows
 * and set process-wide environment variables.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MapleHuntMultiView.Tests
{
    /// <summary>
    /// Real top-level windows to mirror (borderless forms, so their Handle is what the window list
    /// reports), and a viewer whose presets live in a temporary home folder.
    /// </summary>
    internal static class TestWindows
    {
        public static Form Source(string title, int width, int height)
        {
            var form = new Form { Text = title, FormBorderStyle = FormBorderStyle.None, StartPosition = FormStartPosition.Manual, Location = new Point(10, 10), ClientSize = new Size(width, height) };
            form.Show();
            // Pumping messages once lets the shown window appear before a test enumerates windows.
            Application.DoEvents();
            return form;
        }

        public static WindowInfo Info(Form form, List<WindowInfo> all)
        {
            // First throws if the window list did not include this form.
            return all.First(w => w.Handle == form.Handle);
        }

        public static MainForm Viewer()
        {
            string home = Path.Combine(Path.GetTempPath(), "mhmv-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(home);
            // Both variables point at the fresh folder, so no test sees presets that another test
            // saved.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home);
            Environment.SetEnvironmentVariable("APPDATA", home);
            var viewer = new MainForm { StartPosition = FormStartPosition.Manual, Location = new Point(0, 0), ClientSize = new Size(1000, 628) };
            // The layout is computed up front so the rects are set without showing the viewer.
            viewer.ComputeLayout();
            return viewer;
        }

        public static void Close(params Form[] forms)
        {
            foreach (Form f in forms) f.Dispose();
            // Messages from destroying the windows are handled before the next test enumerates
            // windows.
            Application.DoEvents();
        }
    }
}

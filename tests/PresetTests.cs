using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

namespace MapleHuntMultiView.Tests
{
    public class PresetTests
    {
        private static string Json(Preset p) { return new JavaScriptSerializer().Serialize(p); }

        [Fact]
        public void SaveThenLoadRestoresEveryField()
        {
            MainForm viewer = TestWindows.Viewer();
            Preset s = viewer.Settings;
            s.LayoutMode = 14; s.DualSplitMilli = 410; s.GridHorizontalSplitMilli = 420; s.GridTopSplitMilli = 430; s.GridBottomSplitMilli = 440;
            s.Row4Weight0 = 100; s.Row4Weight1 = 200; s.Row4Weight2 = 300; s.Row4Weight3 = 400;
            s.TopMost = true; s.OpacityPercent = 80; s.Locked = true; s.ShowSlotLabels = false; s.AspectMode = 3; s.DividerMode = 0;
            s.SideEnabledMode = 1; s.SideOnLeft = 1; s.SideSplitMilli = 650; s.SideAspectMode = 2; s.SideSourceMode = 1; s.SideMirrorTarget = 2; s.SideMediaMode = 1;
            s.SideVideoProfile.Match = new WindowMatch { Title = "Video", ClassName = "V", ProcessName = "", Ordinal = 1 };
            s.SideWebtoonProfile.Crop = new RegionSpec { X = 1, Y = 2, Width = 30, Height = 40 };
            s.SideWebtoonProfile.FillMode = 2;
            SlotState slot = viewer.Slots[1];
            slot.Match = new WindowMatch { Title = "Gone", ClassName = "G", ProcessName = "", Ordinal = 3 };
            slot.Crop = new Rectangle(5, 6, 70, 80);
            slot.HuntEnabled = false; slot.MovementSensitivity = 2; slot.RuneAlertEnabled = false; slot.TimerVisible = false; slot.TimerPosition = 3; slot.TimerAlertMode = 1;
            slot.ManualRegion = new RegionSpec { X = 100, Y = 200, Width = 3000, Height = 4000 };
            slot.ManualRegionSpace = 1;
            viewer.Bounds = new Rectangle(40, 50, 900, 560);
            Preset saved = viewer.CapturePreset("A");
            var store = new PresetStore();
            store.Upsert(saved);
            MainForm other = TestWindows.Viewer();
            other.ApplyPreset(store.LoadAll().Single());
            Assert.Equal(Json(saved), Json(other.CapturePreset("A")));
            Assert.Null(other.Slots[1].Window);
            Assert.True(other.TopMost);
            Assert.Equal(0.8, other.Opacity, 2);
            TestWindows.Close(viewer, other);
        }

        [Fact]
        public void StoreReplacesByNameInAnyCaseDeletesAndReadsACorruptFileAsEmptyWithoutOverwritingIt()
        {
            TestWindows.Viewer().Dispose();
            var store = new PresetStore();
            store.Upsert(new Preset { Name = "Alpha", LayoutMode = 1 });
            store.Upsert(new Preset { Name = "ALPHA", LayoutMode = 2 });
            store.Upsert(new Preset { Name = "Beta" });
            Assert.Equal(new[] { "ALPHA:2", "Beta:0" }, store.LoadAll().Select(p => p.Name + ":" + p.LayoutMode));
            store.Delete("beta");
            Assert.Equal("ALPHA", store.LoadAll().Single().Name);
            File.WriteAllText(store.PathName, "[{ not json");
            Assert.Empty(store.LoadAll());
            Assert.ThrowsAny<Exception>(() => store.Upsert(new Preset { Name = "Gamma" }));
            Assert.Equal("[{ not json", File.ReadAllText(store.PathName));
        }

        [Fact]
        public void SameTitledWindowsReconnectToTheirSavedSlots()
        {
            string title = "Twin " + Guid.NewGuid().ToString("N");
            Form first = TestWindows.Source(title, 320, 240), second = TestWindows.Source(title, 320, 240);
            MainForm viewer = TestWindows.Viewer();
            List<WindowInfo> all = WindowEnumerator.GetWindows(viewer.Handle);
            List<WindowInfo> ordered = WindowResolver.Candidates(WindowMatch.FromWindow(TestWindows.Info(first, all), 0), all).Where(w => w.Title == title).ToList();
            viewer.Connect(0, ordered[1], all);
            viewer.Connect(1, ordered[0], all);
            Preset saved = viewer.CapturePreset("twins");
            MainForm other = TestWindows.Viewer();
            other.ApplyPreset(saved);
            Assert.Equal(ordered[1].Handle, other.Slots[0].Window.Handle);
            Assert.Equal(ordered[0].Handle, other.Slots[1].Window.Handle);
            TestWindows.Close(viewer, other, first, second);
        }
    }
}

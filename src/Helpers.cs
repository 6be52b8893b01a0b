/*
 * Holds the persisted settings types, their file store, and the per-frame analysis results.
 * SideMediaProfile, Preset and PresetSlot are property bags that PresetStore serializes with
 * JavaScriptSerializer into one JSON array under the user's ApplicationData folder. Upsert and
 * Delete reload the whole file, change the list in memory and rewrite it through SaveAll.
 * PixelComponent gathers the bounds, pixel count and colour sums of a pixel group and scores its
 * average colour as yellow or violet.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Web.Script.Serialization;

namespace MapleHuntMultiView
{
    internal sealed class SideMediaProfile
    {
        public int MainWidthMilli { get; set; }
        public int FillMode { get; set; }
        public WindowMatch Match { get; set; }     // persisted match of the selected window
        public RegionSpec Crop { get; set; }       // null = whole source
        /// <summary>
        /// ScriptIgnore keeps the live window out of the JSON, so Source is null after loading
        /// until something assigns it.
        /// </summary>
        [ScriptIgnore]
        public WindowInfo Source { get; set; }     // resolved runtime handle (never persisted)

        public static SideMediaProfile Default(int mode)
        {
            // Webtoon mode starts at 680 and every other mode at 720, both with FillMode 0.
            return new SideMediaProfile { MainWidthMilli = mode == (int)SideMediaMode.Webtoon ? 680 : 720, FillMode = 0 };
        }

        /// <summary>
        /// Match and Crop get fresh instances, so edits to the copy leave the original alone.
        /// Source stays the same WindowInfo object.
        /// </summary>
        public SideMediaProfile Copy()
        {
            return new SideMediaProfile
            {
                MainWidthMilli = MainWidthMilli,
                FillMode = FillMode,
                Source = Source,
                Match = Match == null ? null : new WindowMatch { Title = Match.Title, ClassName = Match.ClassName, ProcessName = Match.ProcessName, Ordinal = Match.Ordinal },
                Crop = Crop == null ? null : new RegionSpec { X = Crop.X, Y = Crop.Y, Width = Crop.Width, Height = Crop.Height },
            };
        }
    }

    internal sealed class Preset
    {
        public int SchemaVersion { get; set; }
        public string Name { get; set; }
        public int X { get; set; }
        public int Y { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public int LayoutMode { get; set; }
        public int DualSplitMilli { get; set; }
        public int GridHorizontalSplitMilli { get; set; }
        public int GridTopSplitMilli { get; set; }
        public int GridBottomSplitMilli { get; set; }
        public int Row4Weight0 { get; set; }
        public int Row4Weight1 { get; set; }
        public int Row4Weight2 { get; set; }
        public int Row4Weight3 { get; set; }
        public bool TopMost { get; set; }
        public int OpacityPercent { get; set; }
        public bool ClickThrough { get; set; }
        public bool Locked { get; set; }
        public bool ShowSlotLabels { get; set; }
        public int AspectMode { get; set; }
        public int WindowAspectSizingMode { get; set; }
        public int DividerMode { get; set; }
        public int SideEnabledMode { get; set; }
        public int SideOnLeft { get; set; }
        public int SideSplitMilli { get; set; }
        public int SideAspectMode { get; set; }
        public int SideSourceMode { get; set; }
        public int SideMirrorTarget { get; set; }
        public int SideMediaMode { get; set; }
        public SideMediaProfile SideVideoProfile { get; set; }
        public SideMediaProfile SideWebtoonProfile { get; set; }
        public List<PresetSlot> Slots { get; set; }

        public bool SideEnabled { get { return SideEnabledMode == (int)SideMode.Enabled; } }
        /// <summary>
        /// Maps aspect mode 2 to 2 and 3 to 1, and every other value to 0. FillMode below uses the
        /// same mapping for AspectMode.
        /// </summary>
        public int SideFillMode
        {
            get
            {
                if (SideAspectMode == 2) return 2;
                if (SideAspectMode == 3) return 1;
                return 0;
            }
        }
        public int FillMode
        {
            get
            {
                if (AspectMode == 2) return 2;
                if (AspectMode == 3) return 1;
                return 0;
            }
        }
        public bool ShowDividers { get { return DividerMode == 1; } }
    }

    /// <summary>
    /// The crop is stored as four integers plus HasCrop, not as a RegionSpec like
    /// ManualAnalysisRegion.
    /// </summary>
    internal sealed class PresetSlot
    {
        public WindowMatch Match { get; set; }
        public bool HasCrop { get; set; }
        public int CropX { get; set; }
        public int CropY { get; set; }
        public int CropWidth { get; set; }
        public int CropHeight { get; set; }
        public bool HuntEnabled { get; set; }
        public int MovementSensitivityMode { get; set; }
        public bool RuneAlertEnabled { get; set; }
        public bool TimerVisible { get; set; }
        public int TimerPosition { get; set; }
        public int TimerAlertMode { get; set; }
        public RegionSpec ManualAnalysisRegion { get; set; }
        public int ManualRegionSpace { get; set; }
        /// <summary>
        /// Every TimerAlertMode except 2 counts as enabled.
        /// </summary>
        public bool TimerAlertEnabled { get { return TimerAlertMode != 2; } }
    }

    /// <summary>
    /// File-backed preset store: atomic write (temp file + replace), a single
    /// top-level JSON array (list/save/update/delete), and loads for listing that
    /// never throw (any failure returns empty).
    /// </summary>
    internal sealed class PresetStore
    {
        private readonly string _path;
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer();

        /// <summary>
        /// Creating the folder here lets SaveAll write without checking for it. CreateDirectory
        /// does nothing if the folder already exists.
        /// </summary>
        public PresetStore()
        {
            string dir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MapleHuntMultiView");
            System.IO.Directory.CreateDirectory(dir);
            _path = System.IO.Path.Combine(dir, "presets.json");
        }

        public string PathName { get { return _path; } }

        /// <summary>
        /// Any read or parse failure yields an empty list, unless throwOnError is set: Upsert and
        /// Delete set it, so a file they cannot read is never overwritten by that change alone.
        /// </summary>
        public List<Preset> LoadAll(bool throwOnError = false)
        {
            try
            {
                // A missing file is an empty list, not an error, even with throwOnError set.
                if (!System.IO.File.Exists(_path)) return new List<Preset>();
                string text = System.IO.File.ReadAllText(_path, System.Text.Encoding.UTF8);
                List<Preset> items = _json.Deserialize<List<Preset>>(text);
                // A file holding JSON null deserializes to null and becomes an empty list.
                return items ?? new List<Preset>();
            }
            catch (Exception) when (!throwOnError) { return new List<Preset>(); }
        }

        /// <summary>
        /// Writes the data to a .tmp file first. On the first save the temp file is moved into
        /// place. Later saves use File.Replace, which keeps the previous file as .bak. If Replace
        /// throws, the temp file is copied over the target instead and then deleted if possible.
        /// </summary>
        public void SaveAll(List<Preset> presets)
        {
            string tmp = _path + ".tmp";
            string payload = _json.Serialize(presets ?? new List<Preset>());
            System.IO.File.WriteAllText(tmp, payload, System.Text.Encoding.UTF8);
            if (!System.IO.File.Exists(_path))
            {
                // The existence check just above matters because File.Move throws when the
                // destination already exists.
                System.IO.File.Move(tmp, _path);
                return;
            }
            try { System.IO.File.Replace(tmp, _path, _path + ".bak", true); }
            catch { System.IO.File.Copy(tmp, _path, true); try { System.IO.File.Delete(tmp); } catch { } }
        }

        // update-or-insert by name (case-insensitive)
        public void Upsert(Preset preset)
        {
            List<Preset> all = LoadAll(true);
            // Only the first case-insensitive match is replaced, so any later duplicate names in
            // the file stay.
            int idx = all.FindIndex(x => string.Equals(x.Name, preset.Name, StringComparison.OrdinalIgnoreCase));
            if (idx >= 0) all[idx] = preset; else all.Add(preset);
            SaveAll(all);
        }

        public void Delete(string name)
        {
            List<Preset> all = LoadAll(true);
            // Removes every entry with a case-insensitive match. A null name matches entries whose
            // Name is null.
            all.RemoveAll(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
            SaveAll(all);
        }
    }

    internal sealed class AnalysisResult
    {
        public bool PlayerDetected;
        public bool MovementDetected;
        public bool RuneDetected;
        public bool RuneArrived;
        public PointF? PlayerPoint;
        public PointF? RunePoint;
        public int YellowCandidates;
        public int PurpleCandidates;
    }

    /// <summary>
    /// The bounds are inclusive pixel coordinates, so a single pixel has Width and Height 1. The
    /// channel sums give averages over Count.
    /// </summary>
    internal sealed class PixelComponent
    {
        public int Left, Top, Right, Bottom;
        public int Count;
        public float CenterX, CenterY;
        public long SumR, SumG, SumB;

        public int Width { get { return Right - Left + 1; } }
        public int Height { get { return Bottom - Top + 1; } }
        /// <summary>
        /// The share of the bounding box the pixels fill. Max(1, ...) guards the division.
        /// </summary>
        public float Density { get { return (float)Count / Math.Max(1, Width * Height); } }
        public int AvgR { get { return (int)(SumR / Math.Max(1, Count)); } }
        public int AvgG { get { return (int)(SumG / Math.Max(1, Count)); } }
        public int AvgB { get { return (int)(SumB / Math.Max(1, Count)); } }

        /// <summary>
        /// Weights 0.40 on brightness of the weaker of R and G, 0.40 on blue's shortfall below it
        /// (not clamped below zero) and 0.20 on R-G closeness within 90. Example: average
        /// (240,220,40) scores about 0.857.
        /// </summary>
        public float YellowPurity
        {
            get
            {
                int r = AvgR, g = AvgG, b = AvgB;
                int mn = Math.Min(r, g);
                if (mn <= 0) return 0f;
                float brightness = Math.Min(1f, mn / 235f);
                float excess = Math.Min(1f, (float)(mn - b) / mn);
                float rgClose = 1f - Math.Min(1f, Math.Abs(r - g) / 90f);
                return brightness * 0.40f + excess * 0.40f + rgClose * 0.20f;
            }
        }

        /// <summary>
        /// Weights 0.35 on blue brightness, 0.45 on blue over green and 0.20 on R-B closeness
        /// within 150. Example: average (180,60,220) scores about 0.80.
        /// </summary>
        public float VioletPurity
        {
            get
            {
                int r = AvgR, g = AvgG, b = AvgB;
                if (b <= 0) return 0f;
                float bright = Math.Min(1f, b / 235f);
                float bg = Math.Min(1f, (float)(b - g) / b);
                float rbClose = 1f - Math.Min(1f, Math.Abs(b - r) / 150f);
                return bright * 0.35f + bg * 0.45f + rbClose * 0.20f;
            }
        }
    }
}

/*
 * Saves the whole setup (settings, window bounds and per-slot state) as named presets through
 * PresetStore and applies them back. A preset is built by copying Settings through a
 * JavaScriptSerializer round trip and then adding the slot data. Applying one makes it the live
 * Settings object, reconnects windows from one enumeration, sets the bounds and ends in
 * ApplyOptions and RefreshLayout. Store errors on save and delete are caught and shown in a
 * message.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace MapleHuntMultiView
{
    /// <summary>
    /// Presets: the whole setup saved by name, loaded and deleted through PresetStore.
    /// </summary>
    internal sealed partial class MainForm
    {
        private PresetStore _store;

        /// <summary>
        /// The store is created on first use.
        /// </summary>
        private PresetStore Store { get { return _store ?? (_store = new PresetStore()); } }

        private void PresetItems(ToolStripItemCollection items)
        {
            items.Add(Item("저장…", false, delegate
            {
                string name = TextPrompt.Show(this, "프리셋 저장", "프리셋 이름", string.Empty);
                // Blank or whitespace names are ignored; other names are trimmed before saving.
                if (!string.IsNullOrWhiteSpace(name)) ChangePresets(delegate { Store.Upsert(CapturePreset(name.Trim())); });
            }));
            // Presets are read from the store each time the menu is built; this read is outside
            // ChangePresets.
            List<Preset> presets = Store.LoadAll();
            if (presets.Count > 0) items.Add("-");
            foreach (Preset p in presets.OrderBy(x => x.Name))
            {
                Preset preset = p;
                items.Add(Item(p.Name, false, delegate { ApplyPreset(preset); }));
            }
            items.Add("-");
            items.Add(Item("삭제…", false, delegate
            {
                using (var form = new PresetDeleteForm(Store.LoadAll()))
                {
                    if (form.ShowDialog(this) == DialogResult.OK) ChangePresets(delegate { Store.Delete(form.SelectedName); });
                }
            }, presets.Count > 0));
        }

        /// <summary>
        /// Saves or deletes a preset; a preset file that can't be read or written is named in a
        /// message and left as it is.
        /// </summary>
        private void ChangePresets(Action change)
        {
            // Any exception is shown with the store's path and its message.
            try { change(); }
            catch (Exception e) { MessageBox.Show(this, "프리셋 파일을 읽거나 쓸 수 없습니다.\n" + Store.PathName + "\n" + e.Message, "프리셋", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }

        internal Preset CapturePreset(string name)
        {
            var json = new JavaScriptSerializer();
            // The serialize-then-deserialize round trip gives a new object holding every
            // serialized Settings property, so later edits to Settings don't reach the saved
            // preset.
            Preset p = json.Deserialize<Preset>(json.Serialize(Settings));
            p.Name = name;
            p.SchemaVersion = 1;
            // The form's current bounds are saved with the preset.
            p.X = Bounds.X; p.Y = Bounds.Y; p.Width = Bounds.Width; p.Height = Bounds.Height;
            p.SideVideoProfile = Settings.SideVideoProfile.Copy();
            p.SideWebtoonProfile = Settings.SideWebtoonProfile.Copy();
            // GetValueOrDefault stores zeros when there is no crop, with HasCrop false.
            p.Slots = Slots.Select(s => new PresetSlot
            {
                Match = s.Match,
                HasCrop = s.Crop.HasValue,
                CropX = s.Crop.GetValueOrDefault().X, CropY = s.Crop.GetValueOrDefault().Y, CropWidth = s.Crop.GetValueOrDefault().Width, CropHeight = s.Crop.GetValueOrDefault().Height,
                HuntEnabled = s.HuntEnabled, MovementSensitivityMode = s.MovementSensitivity, RuneAlertEnabled = s.RuneAlertEnabled,
                TimerVisible = s.TimerVisible, TimerPosition = s.TimerPosition, TimerAlertMode = s.TimerAlertMode,
                ManualAnalysisRegion = s.ManualRegion,
                ManualRegionSpace = s.ManualRegionSpace,
            }).ToList();
            return p;
        }

        /// <summary>
        /// Applies every field of a preset; slots and side media windows reconnect through
        /// WindowResolver with the handles already taken, so same-titled windows keep their order.
        /// </summary>
        internal void ApplyPreset(Preset p)
        {
            // One enumeration serves every slot and profile.
            List<WindowInfo> windows = WindowEnumerator.GetWindows(Handle);
            var taken = new List<IntPtr>();
            Func<WindowMatch, WindowInfo> resolve = match =>
            {
                WindowInfo w = WindowResolver.Resolve(match, windows, taken);
                // Taken starts empty, since every slot is reassigned here, and grows with each
                // match so later matches skip handles that were already used.
                if (w != null) taken.Add(w.Handle);
                return w;
            };
            // The preset itself becomes the live settings object; the lines below only fill in
            // missing profiles.
            Settings = p;
            // A preset without profiles gets the default video and webtoon profiles.
            p.SideVideoProfile = p.SideVideoProfile ?? SideMediaProfile.Default((int)SideMediaMode.Video);
            p.SideWebtoonProfile = p.SideWebtoonProfile ?? SideMediaProfile.Default((int)SideMediaMode.Webtoon);
            for (int i = 0; i < 4; i++)
            {
                // Slots missing from the preset get defaults with hunting, rune alert and the
                // timer on.
                PresetSlot ps = p.Slots != null && i < p.Slots.Count ? p.Slots[i] : new PresetSlot { HuntEnabled = true, RuneAlertEnabled = true, TimerVisible = true, TimerPosition = 1, MovementSensitivityMode = 1 };
                SlotState s = Slots[i];
                s.Match = ps.Match;
                s.Window = resolve(ps.Match);
                s.Crop = ps.HasCrop ? new Rectangle(ps.CropX, ps.CropY, ps.CropWidth, ps.CropHeight) : (Rectangle?)null;
                s.HuntEnabled = ps.HuntEnabled;
                s.MovementSensitivity = ps.MovementSensitivityMode;
                s.RuneAlertEnabled = ps.RuneAlertEnabled;
                s.TimerVisible = ps.TimerVisible;
                s.TimerPosition = ps.TimerPosition;
                s.TimerAlertMode = ps.TimerAlertMode;
                s.ManualRegion = ps.ManualAnalysisRegion;
                s.ManualRegionSpace = ps.ManualRegionSpace;
                s.Hunt.SuspendAnalysis("OFF");
            }
            // Profiles reads from the new Settings, so these are the preset's profiles.
            foreach (SideMediaProfile profile in Profiles) profile.Source = resolve(profile.Match);
            // The saved bounds go through Geometry.ClampToScreens with the form's minimum size
            // before they are applied.
            Bounds = Geometry.ClampToScreens(new Rectangle(p.X, p.Y, p.Width, p.Height), MinimumSize);
            ApplyOptions();
            RefreshLayout();
        }
    }
}

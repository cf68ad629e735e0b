using System;
using System.Collections.Generic;
using Path = OpenBveApi.Path;

namespace OpenBve.Multiplayer
{
    /// <summary>
    /// The set of radio sounds and the mapping of each one to a file in Data\Radio.
    /// The learner chooses a file per event from a dropdown; the choice persists through the
    /// radio section of the settings file and falls back to the bundled default.
    /// </summary>
    internal static class RadioSoundLibrary
    {
        /// <summary>An event that has a sound.</summary>
        internal enum Slot
        {
            PowerOn,     // turning the radio on
            PowerOff,    // turning the radio off
            Button,      // any keypad / radio button key
            IncomingStart,  // someone starts talking
            IncomingEnd,    // the transmission is over
            OutgoingStart,  // the rider presses talk
            OutgoingEnd,    // the rider releases talk
            Call,           // a private call rings in
            Emergency,      // emergency alarm
            Courtesy,       // courtesy tone
            EmergencyBlocked    // the rider tried to speak on a frequency an emergency is on
        }
        /// <summary>One sound an event can use.</summary>
        internal sealed class SlotInfo
        {
            public Slot Slot;
            public string Key;        // word used in the settings file
            public string Label;      // shown in the menu
            public string DefaultFile;
        }

        // The selection, defaulting to the bundled set and overridden by the settings file.
        private static readonly Dictionary<Slot, string> Selection = new Dictionary<Slot, string>();

        /// <summary>Every sound the radio can make, in the order the menu lists them.</summary>
        internal static readonly SlotInfo[] Slots = new SlotInfo[]
        {
            new SlotInfo { Slot = Slot.PowerOn,          Key = "poweron",  Label = "Radio turned on",
                           DefaultFile = "radio_power_on.wav" },
            new SlotInfo { Slot = Slot.PowerOff,         Key = "poweroff", Label = "Radio turned off",
                           DefaultFile = "radio_power_off.wav" },
            new SlotInfo { Slot = Slot.Button,           Key = "button",   Label = "Radio buttons",
                           DefaultFile = "radio_button_click.wav" },
            new SlotInfo { Slot = Slot.IncomingStart,    Key = "rxstart",  Label = "Incoming transmission",
                           DefaultFile = "radio_squelch_open.wav" },
            new SlotInfo { Slot = Slot.IncomingEnd,      Key = "rxend",    Label = "Incoming ends",
                           DefaultFile = "radio_squelch_close.wav" },
            new SlotInfo { Slot = Slot.OutgoingStart,    Key = "txstart",  Label = "Outgoing transmission",
                           DefaultFile = "radio_ptt_on.wav" },
            new SlotInfo { Slot = Slot.OutgoingEnd,      Key = "txend",    Label = "Outgoing ends",
                           DefaultFile = "radio_ptt_off.wav" },
            new SlotInfo { Slot = Slot.Call,             Key = "call",     Label = "Incoming call",
                           DefaultFile = "radio_call_ring.wav" },
            new SlotInfo { Slot = Slot.Emergency,        Key = "emergency", Label = "Emergency tone",
                           DefaultFile = "radio_emergency_hilo.wav" },
            new SlotInfo { Slot = Slot.Courtesy,         Key = "courtesy",  Label = "Courtesy tone",
                           DefaultFile = "radio_courtesy_twotone.wav" },
            new SlotInfo { Slot = Slot.EmergencyBlocked, Key = "emgblocked", Label = "Emergency blocked",
                           DefaultFile = "radio_emg_blocked.wav" }
        };

        internal static SlotInfo Info(Slot slot)
        {
            foreach (SlotInfo info in Slots) if (info.Slot == slot) return info;
            // A value not in the table gets the first slot's info rather than null.
            return Slots[0];
        }
        /// <summary>The file chosen for a slot.  Empty means the sound is turned off.</summary>
        internal static string FileFor(Slot slot)
        {
            EnsureLoaded();
            string f;
            // A slot absent from the map, or one holding null, reads as empty, the same as turned
            // off.
            return Selection.TryGetValue(slot, out f) ? f ?? string.Empty : string.Empty;
        }
        /// <summary>Whether a slot has a sound to play at all.</summary>
        internal static bool IsEnabled(Slot slot)
        {
            return !string.IsNullOrEmpty(FileFor(slot));
        }

        /// <summary>Choose a file for a slot.  An empty name turns the sound off.</summary>
        internal static void SetFile(Slot slot, string fileName)
        {
            EnsureLoaded();
            // Null is stored as empty, which Save writes as "key=".
            Selection[slot] = fileName ?? string.Empty;
            Save();
            // The sound buffers were registered from the old selection. Dropping them makes the
            // next play load the new file.
            RadioSounds.InvalidateBuffers();
        }

        /// <summary>The sound files installed in Data\Radio, sorted by name.</summary>
        internal static string[] AvailableFiles()
        {
            // The listing is cached. Only RefreshAvailableFiles makes it rescan, so a file added
            // to the folder is not seen until then.
            if (_available != null) return _available;
            List<string> files = new List<string>();
            try
            {
                string directory = OpenBveApi.Path.CombineDirectory(Program.FileSystem.DataFolder, "Radio");
                if (System.IO.Directory.Exists(directory))
                {
                    foreach (string path in System.IO.Directory.GetFiles(directory))
                    {
                        string ext = (System.IO.Path.GetExtension(path) ?? string.Empty).ToLowerInvariant();
                        if (ext == ".wav" || ext == ".ogg" || ext == ".mp3" || ext == ".flac")
                            files.Add(System.IO.Path.GetFileName(path));
                    }
                }
            }
            catch (Exception ex)
            {
                // A failed listing is still cached, empty or partial, and is not retried until a
                // refresh.
                Program.FileSystem.AppendToLogFile("[radio] could not list sounds: " + ex.Message, true);
            }
            files.Sort(StringComparer.OrdinalIgnoreCase);
            _available = files.ToArray();
            return _available;
        }

        /// <summary>Forget the list of installed files so the next use rescans the folder.</summary>
        internal static void RefreshAvailableFiles()
        {
            _available = null;
        }

        /// <summary>The name shown in the menu for a file: no extension, no "radio_" prefix.</summary>
        internal static string PrettyName(string fileName)
        {
            if (string.IsNullOrEmpty(fileName)) return DisabledLabel;
            string name = fileName;
            int dot = name.LastIndexOf('.');
            // The check dot > 0 keeps a name whose only dot is its first character whole. For
            // example, "radio_ptt_on.wav" becomes "ptt_on".
            if (dot > 0) name = name.Substring(0, dot);
            if (name.StartsWith("radio_", StringComparison.OrdinalIgnoreCase)) name = name.Substring("radio_".Length);
            // "radio_.wav" strips to nothing, so the full file name is shown instead.
            return name.Length > 0 ? name : fileName;
        }

        /// <summary>The entries offered in a slot's dropdown: the off option first, then each installed sound.</summary>
        internal static string[] ChoicesFor(Slot slot)
        {
            List<string> choices = new List<string> { DisabledLabel };
            foreach (string file in AvailableFiles()) choices.Add(PrettyName(file));
            // A file chosen earlier that is no longer installed is still offered, so the
            // menu keeps showing what the rider picked rather than blanking out.
            string current = FileFor(slot);
            if (!string.IsNullOrEmpty(current) && !IsInstalled(current))
                choices.Add(PrettyName(current) + MissingSuffix);
            return choices.ToArray();
        }

        private static bool IsInstalled(string fileName)
        {
            foreach (string file in AvailableFiles())
                if (string.Equals(file, fileName, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>What a slot shows in the menu: its chosen sound, or off.</summary>
        internal static string DisplayFor(Slot slot)
        {
            string file = FileFor(slot);
            if (string.IsNullOrEmpty(file)) return DisabledLabel;
            return IsInstalled(file) ? PrettyName(file) : PrettyName(file) + MissingSuffix;
        }
        /// <summary>The raw value a slot dropdown selects: a file name, or the off label.</summary>
        internal static string FileNameFor(Slot slot)
        {
            string file = FileFor(slot);
            return string.IsNullOrEmpty(file) ? DisabledLabel : file;
        }

        internal static void SetFromDisplay(Slot slot, string display)
        {
            // Matching is on the text shown in the menu, so DisabledLabel and an empty string both
            // mean off.
            if (string.IsNullOrEmpty(display) || display == DisabledLabel) { SetFile(slot, string.Empty); return; }
            string name = display;
            int missing = name.IndexOf(MissingSuffix, StringComparison.Ordinal);
            // A "(missing)" entry is reduced to its pretty name. That file is not installed, so
            // the loop below finds no match and the selection is left as it was.
            if (missing >= 0) name = name.Substring(0, missing);
            // Two files that differ only in extension share a pretty name; the first in sorted
            // order wins.
            foreach (string file in AvailableFiles())
                if (string.Equals(PrettyName(file), name, StringComparison.OrdinalIgnoreCase))
                { SetFile(slot, file); return; }
        }

        private static void EnsureLoaded()
        {
            if (_loaded) return;
            // The flag is set before parsing, so a malformed map is not reparsed on every call.
            // Defaults go in first, so the map only overrides the keys it names.
            _loaded = true;
            foreach (SlotInfo info in Slots) Selection[info.Slot] = info.DefaultFile;

            string map = Interface.CurrentOptions.RadioSoundMap;
            if (string.IsNullOrWhiteSpace(map)) return;
            // The map reads "key=file;key=file". Entries with no key are skipped and unknown keys
            // are ignored. A repeated key keeps its last value, and a value is everything after
            // the first '='.
            foreach (string pair in map.Split(new char[] { ';' }))
            {
                if (pair.Length == 0) continue;
                int eq = pair.IndexOf('=');
                if (eq <= 0) continue;
                string key = pair.Substring(0, eq).Trim();
                string value = pair.Substring(eq + 1).Trim();
                foreach (SlotInfo info in Slots)
                {
                    if (string.Equals(info.Key, key, StringComparison.OrdinalIgnoreCase))
                    { Selection[info.Slot] = value; break; }
                }
            }
        }

        private static void Save()
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            foreach (SlotInfo info in Slots)
            {
                if (sb.Length > 0) sb.Append(';');
                string file;
                Selection.TryGetValue(info.Slot, out file);
                // Every slot is written, an off one as "key=". It loads back as empty and stays
                // off instead of returning to its default file.
                sb.Append(info.Key).Append('=').Append(file ?? string.Empty);
            }
            Interface.CurrentOptions.RadioSoundMap = sb.ToString();
        }

        private static bool _loaded;
        private static string[] _available;
        private const string MissingSuffix = " (missing)";
        /// <summary>Placed at the front of the list: the choice that turns a sound off.</summary>
        internal const string DisabledLabel = "(disabled)";
    }
}

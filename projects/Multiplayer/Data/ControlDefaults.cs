using OpenBveApi.Interface;
using OpenBveApi.Input;
using System;
using Command = OpenBveApi.Interface.Translations.Command;
using CommandType = OpenBveApi.Interface.Translations.CommandType;

namespace Multiplayer.Data {
    /// <summary>
    /// Keeps a player's control bindings (one <see cref="Control"/> per operation) in step with what
    /// the mod offers.
    /// </summary>
    public static class ControlDefaults {
        /// <summary>
        /// The bindings the player already has, with an entry added for every offered operation that
        /// has none. The merge is one-way: it never takes a binding away or changes one the player
        /// made. An added default takes a key only where no other operation of the player's own has
        /// claimed it; where every default key for the operation is taken, it is added unbound.
        /// </summary>
        public static void Merge(ref Control[] controls, Control[] defaults) {
            if (defaults == null) return;
            if (controls == null) controls = new Control[0];
            // Array.Resize makes a new array, so 'own' keeps the player's bindings from before the
            // merge, and added defaults never block one another's keys.
            Control[] own = controls;
            for (int i = 0; i < defaults.Length; i++) {
                // 'controls' grows as entries are added, so an operation with several defaults
                // gets one entry: its first free one.
                if (Has(controls, defaults[i].Command)) continue;
                Array.Resize(ref controls, controls.Length + 1);
                // The unbound entry still makes Has true on later merges, so a default whose key
                // was taken is not offered again once that key is freed.
                controls[controls.Length - 1] = FirstFree(own, defaults, defaults[i].Command) ?? Unassigned(defaults[i]);
            }
        }

        /// <summary>
        /// The first of an operation's own defaults whose key is free, in the order the defaults list
        /// them, or null where every one of them is taken.
        /// </summary>
        private static Control? FirstFree(Control[] own, Control[] defaults, Command command) {
            foreach (Control candidate in defaults) {
                if (candidate.Command != command || KeyChosenForAnother(own, defaults, candidate)) continue;
                return candidate;
            }
            return null;
        }

        /// <summary>
        /// Whether a keyboard default's key is one the player's own bindings use for another operation.
        /// A binding that is itself that operation's own default does not count.
        /// </summary>
        private static bool KeyChosenForAnother(Control[] own, Control[] defaults, Control candidate) {
            // Only keyboard defaults can clash; any other method is always free.
            if (candidate.Method != ControlMethod.Keyboard) return false;
            foreach (Control bound in own) {
                // Unused entries and the operation's own bindings are ignored, and a clash needs
                // both key and modifier to match.
                if (bound.Method != ControlMethod.Keyboard || bound.Command == Command.None || bound.Command == candidate.Command || bound.Key != candidate.Key || bound.Modifier != candidate.Modifier) continue;
                if (DefaultBinding(defaults, bound)) continue; // still the operation's own default
                return true;
            }
            return false;
        }

        /// <summary>
        /// This is true when the binding equals one of its own operation's keyboard defaults, so
        /// two operations sharing a default key can both keep it.
        /// </summary>
        private static bool DefaultBinding(Control[] defaults, Control bound) {
            foreach (Control candidate in defaults) {
                if (candidate.Method == ControlMethod.Keyboard && candidate.Command == bound.Command && candidate.Key == bound.Key && candidate.Modifier == bound.Modifier) return true;
            }
            return false;
        }

        /// <summary>Whether an operation has a binding the mod will act on.</summary>
        public static bool IsAssigned(Control[] controls, Command command) {
            if (controls == null) return false;
            foreach (Control control in controls) {
                // An entry that is present but unbound does not count.
                if (control.Command == command && Bound(control)) return true;
            }
            return false;
        }

        /// <summary>
        /// The index of the first entry for an operation, or -1.
        /// </summary>
        public static int IndexOf(Control[] controls, Command command) {
            if (controls == null) return -1;
            for (int i = 0; i < controls.Length; i++) {
                if (controls[i].Command == command) return i;
            }
            return -1;
        }

        /// <summary>
        /// The entry for an operation, added unbound at the end if there never was one.
        /// </summary>
        public static int EnsureEntry(ref Control[] controls, Command command, CommandType type) {
            int at = IndexOf(controls, command);
            if (at >= 0) return at;
            if (controls == null) controls = new Control[0];
            // The new entry goes at the end, and its index is returned.
            Array.Resize(ref controls, controls.Length + 1);
            controls[controls.Length - 1] = Unassigned(new Control { Command = command, InheritedType = type });
            return controls.Length - 1;
        }

        private static bool Bound(Control control) {
            switch (control.Method) {
                case ControlMethod.Invalid: return false;
                case ControlMethod.Keyboard: return control.Key != Key.Unknown;
                case ControlMethod.Joystick:
                case ControlMethod.RailDriver: return control.Component != JoystickComponent.Invalid;
                // Methods not listed here count as bound.
                default: return true;
            }
        }

        /// <summary>The same operation with everything that was bound cleared.</summary>
        private static Control Unassigned(Control control) {
            // An Invalid method makes Bound false whatever else is set; the other fields are
            // cleared too.
            return new Control {
                Command = control.Command, InheritedType = control.InheritedType,
                Method = ControlMethod.Invalid, Device = Guid.Empty, Component = JoystickComponent.Invalid,
                Element = -1, Direction = 0, Modifier = KeyboardModifier.None, Key = Key.Unknown, Option = 0
            };
        }

        private static bool Has(Control[] controls, Command command) {
            return IndexOf(controls, command) >= 0;
        }
    }
}

using NAudio.Wave;

namespace OpenBve.Multiplayer
{
    /// <summary>
    /// Enumeration of the host's audio endpoints by name, for the voice settings screen.
    /// Settings store the product name rather than the device index, because indices shift
    /// whenever another device is plugged in. Name "System Default" means device number -1,
    /// which NAudio resolves to the operating system default.
    /// </summary>
    internal static class AudioDevices
    {
        /// <summary>The setting value that selects the operating-system default device.</summary>
        internal const string SystemDefaultName = "System Default";

        /// <summary>Gets the recording endpoints available now.</summary>
        internal static string[] GetInputDeviceNames()
        {
            // The default entry always comes first, so list position N names device N-1; e.g.
            // position 1 is device 0.
            System.Collections.Generic.List<string> names = new System.Collections.Generic.List<string> { SystemDefaultName };
            for (int i = 0; i < NAudio.Wave.WaveIn.DeviceCount; i++)
            {
                // Blank product names become "Device N", and the resolvers apply the same
                // substitution, so a nameless device still round-trips through settings.
                names.Add(SafeName(NAudio.Wave.WaveIn.GetCapabilities(i).ProductName, i));
            }

            return names.ToArray();
        }

        /// <summary>Gets the playback endpoints available now.</summary>
        internal static string[] GetOutputDeviceNames()
        {
            System.Collections.Generic.List<string> names = new System.Collections.Generic.List<string> { SystemDefaultName };
            for (int i = 0; i < NAudio.Wave.WaveOut.DeviceCount; i++)
            {
                names.Add(SafeName(NAudio.Wave.WaveOut.GetCapabilities(i).ProductName, i));
            }

            return names.ToArray();
        }

        /// <summary>
        /// Resolves a stored input device name to a NAudio device number; the system default and
        /// any name that no longer matches a connected device resolve to -1 (system default), so a
        /// vanished microphone falls back to the default rather than failing.
        /// </summary>
        internal static int ResolveInputDeviceIndex(string name)
        {
            // Null or empty is treated as the default, so a settings file with no value selects
            // it.
            if (string.IsNullOrEmpty(name) || name == SystemDefaultName)
            {
                return -1;
            }

            for (int i = 0; i < NAudio.Wave.WaveIn.DeviceCount; i++)
            {
                // The first matching name wins, so two identical devices both resolve to the lower
                // index.
                if (string.Equals(SafeName(NAudio.Wave.WaveIn.GetCapabilities(i).ProductName, i), name, System.StringComparison.Ordinal))
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>Resolves a stored output device name to a NAudio device number; see
        /// <see cref="ResolveInputDeviceIndex"/>.</summary>
        internal static int ResolveOutputDeviceIndex(string name)
        {
            if (string.IsNullOrEmpty(name) || name == SystemDefaultName)
            {
                return -1;
            }

            for (int i = 0; i < NAudio.Wave.WaveOut.DeviceCount; i++)
            {
                if (string.Equals(SafeName(NAudio.Wave.WaveOut.GetCapabilities(i).ProductName, i), name, System.StringComparison.Ordinal))
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Nameless devices get distinct labels from their index, e.g. "Device 2"; such a label
        /// follows the index, so it can point elsewhere once devices change.
        /// </summary>
        private static string SafeName(string productName, int index)
        {
            return string.IsNullOrWhiteSpace(productName) ? "Device " + index : productName;
        }
    }
}

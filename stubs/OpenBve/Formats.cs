// Stand-in for openBVE's Formats.OpenBve library (its reader of key = value configuration files such as panel2.cfg): only the
// types and members the client calls, written from its callers.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using OpenBveApi.Colors;
using OpenBveApi.Hosts;

namespace Formats.OpenBve
{
	public enum Panel2Sections
	{
		This,
		Screen,
		PilotLamp,
		Needle,
		DigitalNumber,
		DigitalGauge,
		LinearGauge,
		Timetable
	}

	public enum Panel2Key
	{
		Resolution,
		Left,
		Right,
		Top,
		Bottom,
		DaytimeImage,
		NighttimeImage,
		TransparentColor,
		Center,
		Origin
	}

	/// <summary>One [section] of a configuration file and its keys.</summary>
	public class Block<TSection, TKey> where TSection : struct where TKey : struct
	{
		public readonly TSection Key;
		private readonly Dictionary<TKey, string> values = new Dictionary<TKey, string>();

		internal Block(TSection key)
		{
			Key = key;
		}

		internal void Add(TKey key, string value)
		{
			values[key] = value;
		}

		/// <summary>Reads a colour written as #RRGGBB or R, G, B.</summary>
		public bool TryGetColor24(TKey key, ref Color24 color)
		{
			if (!values.TryGetValue(key, out string text)) return false;
			if (text.StartsWith("#") && text.Length == 7 && int.TryParse(text.Substring(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int rgb))
			{
				color = new Color24((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);
				return true;
			}
			string[] parts = text.Split(',');
			if (parts.Length != 3 || !byte.TryParse(parts[0].Trim(), out byte r) || !byte.TryParse(parts[1].Trim(), out byte g) || !byte.TryParse(parts[2].Trim(), out byte b)) return false;
			color = new Color24(r, g, b);
			return true;
		}

		/// <summary>Reads a file named relative to a folder; false when it does not exist.</summary>
		public bool GetPath(TKey key, string folder, out string path)
		{
			path = null;
			if (!values.TryGetValue(key, out string text) || text.Length == 0) return false;
			path = global::OpenBveApi.Path.CombineFile(folder, text);
			return File.Exists(path);
		}
	}

	/// <summary>A configuration file of [sections] of key = value lines.</summary>
	public class ConfigFile<TSection, TKey> where TSection : struct where TKey : struct
	{
		private readonly List<Block<TSection, TKey>> blocks = new List<Block<TSection, TKey>>();

		public ConfigFile(string fileName, HostInterface currentHost, Encoding encoding = null, int firstLine = 0, int lineOffset = 0, bool allowDuplicates = false)
		{
			if (!File.Exists(fileName)) return;
			Block<TSection, TKey> block = null;
			foreach (string raw in File.ReadAllLines(fileName, encoding ?? Encoding.UTF8))
			{
				string line = raw.Split(';')[0].Trim();
				if (line.StartsWith("[") && line.EndsWith("]"))
				{
					block = Enum.TryParse(line.Substring(1, line.Length - 2).Trim(), true, out TSection section) ? new Block<TSection, TKey>(section) : null;
					if (block != null) blocks.Add(block);
					continue;
				}
				int equals = line.IndexOf('=');
				if (block != null && equals > 0 && Enum.TryParse(line.Substring(0, equals).Trim(), true, out TKey key)) block.Add(key, line.Substring(equals + 1).Trim());
			}
		}

		/// <summary>Takes the first block of a section.</summary>
		public bool ReadBlock(TSection section, out Block<TSection, TKey> block)
		{
			block = blocks.Find(b => b.Key.Equals(section));
			if (block != null) blocks.Remove(block);
			return block != null;
		}
	}
}

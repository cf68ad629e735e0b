// Stand-in for the openBVE game (namespace OpenBve): its load and render profilers and its route information overlay, only the
// members the client calls, written from its callers.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;

namespace OpenBve
{
	/// <summary>Times the stages of a load from the start of the process.</summary>
	internal static class LoadProfiler
	{
		private static readonly DateTime Started = Process.GetCurrentProcess().StartTime;
		private static readonly List<KeyValuePair<string, double>> Stages = new List<KeyValuePair<string, double>>();

		internal static void Mark(string stage)
		{
			lock (Stages) Stages.Add(new KeyValuePair<string, double>(stage, (DateTime.Now - Started).TotalMilliseconds));
		}

		/// <summary>Milliseconds from the start to the stage's mark, NaN if it was not marked.</summary>
		internal static double StageStartMs(string stage)
		{
			lock (Stages) return Stages.Where(s => s.Key == stage).Select(s => s.Value).DefaultIfEmpty(double.NaN).First();
		}

		internal static string Summary()
		{
			lock (Stages) return "load profile: " + string.Join(", ", Stages.Select(s => s.Key + " " + s.Value.ToString("0", CultureInfo.InvariantCulture) + " ms"));
		}

		/// <summary>A JSON object of the fields (their values already JSON) and the stages.</summary>
		internal static string Json(Dictionary<string, string> fields)
		{
			StringBuilder json = new StringBuilder("{");
			foreach (KeyValuePair<string, string> field in fields) json.Append('"').Append(Escape(field.Key)).Append("\":").Append(field.Value).Append(',');
			lock (Stages) json.Append("\"stages\":{").Append(string.Join(",", Stages.Select(s => "\"" + Escape(s.Key) + "\":" + s.Value.ToString("0.###", CultureInfo.InvariantCulture)))).Append("}}");
			return json.ToString();
		}

		internal static string Escape(string text)
		{
			return text.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n").Replace("\r", "\\r");
		}
	}

	/// <summary>Counts the frames drawn over a window of time.</summary>
	internal static class RenderProfiler
	{
		/// <summary>Whether the renderer checks its visible set each frame.</summary>
		internal static bool CheckVisibleSet = true;

		/// <summary>A window of frames: its name, length and frames.</summary>
		internal class Window
		{
			internal string Name;
			internal double Seconds;
			internal int Frames;

			public override string ToString()
			{
				return Name + ": " + Frames + " frames in " + Seconds.ToString("0.###", CultureInfo.InvariantCulture) + " s";
			}
		}

		private static Window current;
		private static Stopwatch watch;

		internal static void BeginWindow(string name)
		{
			current = new Window { Name = name };
			watch = Stopwatch.StartNew();
		}

		/// <summary>Called by the frame loop once a frame.</summary>
		internal static void Frame()
		{
			if (current != null) current.Frames++;
		}

		internal static Window EndWindow()
		{
			Window ended = current;
			if (ended != null) ended.Seconds = watch.Elapsed.TotalSeconds;
			current = null;
			return ended;
		}
	}

	/// <summary>The overlay that shows the route's map and gradient profile.</summary>
	internal static class RouteInfoOverlay
	{
		internal enum Page
		{
			None,
			Map,
			Gradient
		}

		internal static Page Showing = Page.None;

		/// <summary>Shows a page by name (none, map, gradient); the page shown.</summary>
		internal static string ShowForTest(string page)
		{
			Page wanted;
			Showing = Enum.TryParse(page ?? string.Empty, true, out wanted) ? wanted : Page.None;
			return Showing.ToString();
		}
	}
}

// Stand-in for openBVE's OpenBveApi library (OpenBveApi.Path): only the members the project calls, written from its callers.
using System.IO;

namespace OpenBveApi
{
	/// <summary>Joins paths the way openBVE does: either separator, each part matched case-insensitively against what exists.</summary>
	public static class Path
	{
		public static string CombineFile(string absolute, string relative)
		{
			return Combine(absolute, relative, true);
		}

		public static string CombineDirectory(string absolute, string relative)
		{
			return Combine(absolute, relative, false);
		}

		private static string Combine(string absolute, string relative, bool file)
		{
			string result = absolute;
			string[] parts = relative.Split('/', '\\');
			for (int i = 0; i < parts.Length; i++)
			{
				string part = parts[i];
				if (part.Length == 0 || part == ".") continue;
				if (part == "..") { result = System.IO.Path.GetDirectoryName(result) ?? result; continue; }
				string joined = System.IO.Path.Combine(result, part);
				if (Directory.Exists(result) && !File.Exists(joined) && !Directory.Exists(joined))
				{
					bool last = i == parts.Length - 1 && file;
					foreach (string entry in last ? Directory.GetFiles(result) : Directory.GetDirectories(result))
					{
						if (string.Equals(System.IO.Path.GetFileName(entry), part, System.StringComparison.OrdinalIgnoreCase)) { joined = entry; break; }
					}
				}
				result = joined;
			}
			return result;
		}
	}
}

using System;
using System.IO;
using System.Text;
using Multiplayer.Diagnostics;

namespace Server.Logging
{
	internal static class ChatLog
	{
		private static readonly object _lock = new object();

		internal static void Append(string senderType, int senderId, string senderName, string target, string text)
		{
			// Without a file system there is no logs folder, so the entry is dropped.
			if (Program.FileSystem == null)
			{
				return;
			}
			string name = string.IsNullOrEmpty(senderName) ? string.Empty : "\"" + OneLine(senderName) + "\" ";
			// Time is UTC, hence the Z; sender type is padded to ten characters so columns line
			// up.
			string line = string.Format("[{0:yyyy-MM-dd HH:mm:ss}Z] {1,-10} {2}(#{3}) → {4}: {5}",
				DateTime.UtcNow, senderType, name, senderId, OneLine(target), OneLine(text));
			try
			{
				string path = Path.Combine(Program.FileSystem.LogsFolder, "chat.log");
				// Serializes appends from concurrent threads so their lines don't interleave in
				// the file.
				lock (_lock)
				{
					// UTF-8 without a byte-order mark, so the file stays readable in any text editor.
					File.AppendAllText(path, line + Environment.NewLine, new UTF8Encoding(false));
				}
			}
			catch
			{
				// Never let a logging problem stop the server.
			}
		}

		// One line, or a multi-line message would let its own text fake further log entries.

		internal static string OneLine(string text)
		{
			return LogText.OneLine(text);
		}
	}
}

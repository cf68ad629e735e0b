/*
 * Records crash context beside a crash log, later finds the newest crash log not yet handled,
 * turns it into a CrashReport and posts it to a bug tracker as multipart form data. WriteContext
 * writes "key: value" lines to the log path plus ".context". TryTakePending skips logs named in
 * the handled index and hands the newest to Build, which merges that context with fallbacks and
 * scrapes the log text when no exception type was recorded. MarkHandled appends to the index that
 * ReadHandledIndex reads back, so a marked log is never picked again. Submit sends the report and
 * turns the JSON reply or web failure into a CrashReportResult, and most steps swallow exceptions
 * in favour of empty or false results.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using Newtonsoft.Json.Linq;
using OpenBveApi.Hosts;

namespace OpenBve.Multiplayer
{
	/// <summary>Reads and tidies up the crash reports OpenBve leaves behind.</summary>
	internal static class CrashReportStore
	{
		/// <summary>The extra file, written next to the crash log, that carries the context the log itself does not say.</summary>
		private const string ContextSuffix = ".context";

		/// <summary>
		/// The index holds one tab-separated line per handled log: file name, outcome and UTC time;
		/// only the first column is read back.
		/// </summary>
		private static string HandledIndexPath()
		{
			// Kept in the settings folder, beside the reports it talks about.
			return OpenBveApi.Path.CombineFile(Program.FileSystem.SettingsFolder, "crash-reports-handled.txt");
		}

		/// <summary>Writes down the context of a crash: who was in which session, and what version this was.</summary>
		internal static void WriteContext(string crashLogPath, Exception exception)
		{
			try
			{
				if (string.IsNullOrEmpty(crashLogPath))
				{
					return;
				}
				// Keys written here must match those Build reads through Value, or that field
				// silently takes its fallback.
				StringBuilder sb = new StringBuilder();
				// Build only makes its own id when this file is missing or lacks one, so an id
				// stays the same across reads only if the context file exists.
				Append(sb, "crash_id", Guid.NewGuid().ToString());
				// Round-trip "o" format so Build can parse it back with the invariant culture as
				// UTC.
				Append(sb, "crash_time", DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture));
				Append(sb, "game_version", GameVersion());
				Append(sb, "platform", PlatformDescription());
				Append(sb, "session_id", CrashSession.Id);
				Append(sb, "uptime", CrashSession.Uptime);
				Append(sb, "server", ServerName());
				Append(sb, "channel", ChannelName());
				Append(sb, "role", RoleName());
				Append(sb, "username", UserName());
				// Without an exception these keys are left out, and Build then scrapes the log
				// text for them instead.
				if (exception != null)
				{
					Append(sb, "exception_type", exception.GetType().Name);
					Append(sb, "message", exception.Message);
					Append(sb, "location", DescribeSite(exception));
					Append(sb, "module", DescribeModule(exception));
				}
				File.WriteAllText(crashLogPath + ContextSuffix, sb.ToString(), Encoding.UTF8);
			}
			catch
			{
				// Best effort only: an unwritable file must never second-guess the crash it is trying to record.
			}
		}

		private static void Append(StringBuilder sb, string key, string value)
		{
			// Null or empty values drop the whole key, so on reading it counts as missing and
			// Build's fallback applies.
			if (string.IsNullOrEmpty(value))
			{
				return;
			}
			// One value per line; a newline inside the message would let it pretend to be another key.
			string flat = value.Replace("\r", " ").Replace("\n", " ").Trim();
			// Each CR and each LF becomes one space, so a message "bad\r\nvalue" is written as
			// "message: bad  value".
			sb.Append(key).Append(": ").AppendLine(flat);
		}

		private static Dictionary<string, string> ReadContext(string crashLogPath)
		{
			// Keys compare case-insensitively, and a later line with the same key overwrites an
			// earlier one.
			Dictionary<string, string> context = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			try
			{
				string contextPath = crashLogPath + ContextSuffix;
				if (!File.Exists(contextPath))
				{
					return context;
				}
				foreach (string line in File.ReadAllLines(contextPath))
				{
					// Only the first colon splits, so values with colons of their own, such as the
					// "o" time, keep them whole.
					int colon = line.IndexOf(':');
					// Skips lines without a colon and lines starting with one, which would give an
					// empty key.
					if (colon <= 0)
					{
						continue;
					}
					string key = line.Substring(0, colon).Trim();
					string value = line.Substring(colon + 1).Trim();
					if (key.Length != 0)
					{
						context[key] = value;
					}
				}
			}
			catch
			{
			}
			// A missing file and a read error both give an empty dictionary, so every field falls
			// back.
			return context;
		}

		/// <summary>Finds the newest crash report that has not been handled yet.</summary>
		internal static bool TryTakePending(out CrashReport report)
		{
			// Stays null on every false return.
			report = null;
			try
			{
				DirectoryInfo settings = new DirectoryInfo(Program.FileSystem.SettingsFolder);
				if (!settings.Exists)
				{
					return false;
				}
				HashSet<string> handled = ReadHandledIndex();
				// Only the single newest unhandled log, by last write time, is taken; older
				// unhandled ones wait for later calls, one per call. Name matching is
				// case-insensitive through the set's comparer.
				FileInfo newest = settings.GetFiles("RENRINIX Crash*.log")
					.Where(f => !handled.Contains(f.Name))
					.OrderByDescending(f => f.LastWriteTimeUtc)
					.FirstOrDefault();
				if (newest == null)
				{
					return false;
				}
				// A null Build means the log could not be read; nothing is marked, so the same log
				// is tried again next time.
				report = Build(newest);
				return report != null;
			}
			catch
			{
				return false;
			}
		}

		private static CrashReport Build(FileInfo log)
		{
			string text;
			try
			{
				text = File.ReadAllText(log.FullName);
			}
			catch
			{
				// OpenBve may still be writing it, or it may have been removed.
				return null;
			}
			// Version and platform fallbacks describe the current run, which may not be the one
			// that crashed.
			Dictionary<string, string> context = ReadContext(log.FullName);
			CrashReport report = new CrashReport
			{
				LogFilePath = log.FullName,
				LogText = text,
				CrashId = Value(context, "crash_id", Guid.NewGuid().ToString()),
				GameVersion = Value(context, "game_version", GameVersion()),
				Platform = Value(context, "platform", PlatformDescription()),
				SessionId = Value(context, "session_id", string.Empty),
				Uptime = Value(context, "uptime", string.Empty),
				ServerName = Value(context, "server", string.Empty),
				Channel = Value(context, "channel", string.Empty),
				Role = Value(context, "role", string.Empty),
				ExceptionType = Value(context, "exception_type", string.Empty),
				Message = Value(context, "message", string.Empty),
				Location = Value(context, "location", string.Empty),
				Module = Value(context, "module", string.Empty)
			};
			// AssumeUniversal with AdjustToUniversal keeps the parsed time in UTC, matching the
			// "o" text written by WriteContext.
			if (DateTime.TryParse(Value(context, "crash_time", string.Empty), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out DateTime when))
			{
				report.CrashTimeUtc = when;
			}
			else
			{
				// A log without our context file is still worth carrying.
				report.CrashTimeUtc = log.LastWriteTimeUtc;
			}
			// Value's fallback leaves ExceptionType empty rather than null, so a log with no
			// recorded exception type lands here.
			if (report.ExceptionType.Length == 0)
			{
				FillSummaryFromLog(report, text);
			}
			return report;
		}

		private static void FillSummaryFromLog(CrashReport report, string text)
		{
			try
			{
				// Two marker phrases are tried in order; parsing starts at the marker, and Skip(1)
				// below drops the marker's own line.
				int start = text.IndexOf("The exception caught was as follows:", StringComparison.Ordinal);
				if (start < 0)
				{
					start = text.IndexOf("caused the following exception:", StringComparison.Ordinal);
				}
				if (start < 0)
				{
					return;
				}
				string[] lines = text.Substring(start).Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
				// Blank lines are removed, so body[0] is the first non-empty line after the
				// marker.
				string[] body = lines.Skip(1).Where(l => l.Trim().Length != 0).ToArray();
				if (body.Length == 0)
				{
					return;
				}
				string first = body[0].Trim();
				// For "System.IO.IOException: Disk full" this splits at the first ": ", giving
				// type "IOException" and message "Disk full"; a line with no ": " becomes the type
				// as a whole.
				int colon = first.IndexOf(": ", StringComparison.Ordinal);
				if (colon > 0)
				{
					string type = first.Substring(0, colon);
					// The log writes the full type name; only the part after the last dot is kept.
					int plus = type.LastIndexOf('.');
					report.ExceptionType = plus >= 0 ? type.Substring(plus + 1) : type;
					report.Message = first.Substring(colon + 2).Trim();
				}
				else
				{
					report.ExceptionType = first;
				}
				// The first line after the exception line that starts with "at " is taken as the
				// top stack frame.
				string stackTop = body.Skip(1).FirstOrDefault(l => l.TrimStart().StartsWith("at ", StringComparison.Ordinal));
				if (stackTop != null)
				{
					// "Namespace.Type.Method(args) in file" - keep the method, drop the where.
					string site = stackTop.Trim().Substring(3).Trim();
					int inFile = site.IndexOf(" in ", StringComparison.Ordinal);
					if (inFile > 0)
					{
						site = site.Substring(0, inFile);
					}
					report.Location = site;
				}
			}
			catch
			{
			}
		}

		/// <summary>Remembers a report so it is not shown, or sent, a second time.</summary>
		internal static void MarkHandled(CrashReport report, string outcome)
		{
			try
			{
				// A report without a log path cannot be matched later, so nothing is written.
				if (report == null || string.IsNullOrEmpty(report.LogFilePath))
				{
					return;
				}
				// Only the file name is stored, matching the f.Name lookup in TryTakePending; the
				// outcome is kept for the record and never read back.
				string line = Path.GetFileName(report.LogFilePath) + "\t" + outcome + "\t" + DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
				// Appending can repeat a name, and the HashSet collapses repeats when the index is
				// read.
				File.AppendAllText(HandledIndexPath(), line + Environment.NewLine, Encoding.UTF8);
			}
			catch
			{
			}
		}

		private static HashSet<string> ReadHandledIndex()
		{
			HashSet<string> handled = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			try
			{
				string index = HandledIndexPath();
				if (!File.Exists(index))
				{
					return handled;
				}
				foreach (string line in File.ReadAllLines(index))
				{
					// A line without a tab counts as a name as a whole.
					string name = line.Split('\t')[0].Trim();
					if (name.Length != 0)
					{
						handled.Add(name);
					}
				}
			}
			catch
			{
			}
			return handled;
		}

		private static string Value(Dictionary<string, string> context, string key, string fallback)
		{
			// A stored empty value counts as missing, so the fallback is returned.
			return context.TryGetValue(key, out string value) && value.Length != 0 ? value : fallback;
		}

		/// <summary>The name and version of this build of the simulator.</summary>
		internal static string GameVersion()
		{
			try
			{
				// Any failure reading the product version falls back to the name alone.
				return "RENRINIX Multiplayer  v" + System.Windows.Forms.Application.ProductVersion;
			}
			catch
			{
				return "RENRINIX Multiplayer";
			}
		}

		internal static string PlatformDescription()
		{
			try
			{
				string os;
				switch (Program.CurrentHost.Platform)
				{
					case HostPlatform.MicrosoftWindows:
						// Windows 11 still reports major version 10, so build 22000 or higher is
						// what tells it apart.
						os = Environment.OSVersion.Version.Major >= 10 && Environment.OSVersion.Version.Build >= 22000 ? "Windows 11" : "Windows";
						break;
					case HostPlatform.GNULinux:
						os = "Linux";
						break;
					case HostPlatform.AppleOSX:
						os = "macOS";
						break;
					default:
						os = Program.CurrentHost.Platform.ToString();
						break;
				}
				// IntPtr.Size describes the process, so a 32-bit process on a 64-bit system
				// reports "32-bit".
				return os + "  (" + Environment.OSVersion.Version + ")  " + (IntPtr.Size == 8 ? "64-bit" : "32-bit");
			}
			catch
			{
				return "Unknown";
			}
		}

		private static string ServerName()
		{
			try
			{
				Connection connection = Program.Connection;
				if (connection == null)
				{
					return string.Empty;
				}
				// The address is used when the server has no name.
				return string.IsNullOrEmpty(connection.ServerName) ? connection.ServerAddress : connection.ServerName;
			}
			catch
			{
				return string.Empty;
			}
		}

		private static string ChannelName()
		{
			try
			{
				// The channel label is only asked for while a connection exists.
				return Program.Connection == null ? string.Empty : RadioOverlay.CurrentChannelLabel();
			}
			catch
			{
				return string.Empty;
			}
		}

		private static string RoleName()
		{
			try
			{
				// These builds only ever join a session as an operator.
				return Program.Connection == null ? string.Empty : "Operator";
			}
			catch
			{
				return string.Empty;
			}
		}

		internal static string UserName()
		{
			try
			{
				// Null options or an empty name give an empty string, which Append then drops.
				return Interface.CurrentOptions != null && !string.IsNullOrEmpty(Interface.CurrentOptions.MultiplayerUserName)
					? Interface.CurrentOptions.MultiplayerUserName
					: string.Empty;
			}
			catch
			{
				return string.Empty;
			}
		}

		private static string DescribeSite(Exception exception)
		{
			try
			{
				// TargetSite is the method that threw, written as "Namespace.Type.Method()";
				// without it, the top frame of the exception's own stack trace is used.
				MethodBase site = exception.TargetSite;
				if (site != null)
				{
					string type = site.DeclaringType != null ? site.DeclaringType.FullName : string.Empty;
					return (type.Length != 0 ? type + "." : string.Empty) + site.Name + "()";
				}
				// false skips gathering file and line information, which is not needed for the
				// name.
				StackTrace trace = new StackTrace(exception, false);
				if (trace.FrameCount > 0)
				{
					MethodBase frame = trace.GetFrame(0).GetMethod();
					if (frame != null)
					{
						string type = frame.DeclaringType != null ? frame.DeclaringType.FullName : string.Empty;
						return (type.Length != 0 ? type + "." : string.Empty) + frame.Name + "()";
					}
				}
			}
			catch
			{
			}
			return string.Empty;
		}

		private static string DescribeModule(Exception exception)
		{
			try
			{
				MethodBase site = exception.TargetSite;
				if (site != null && site.DeclaringType != null && site.DeclaringType.Assembly != null)
				{
					// The file name of the assembly declaring the throwing method; an empty
					// Location gives an empty name.
					return System.IO.Path.GetFileName(site.DeclaringType.Assembly.Location);
				}
				// Source is only used when the throwing method or its assembly is unknown.
				if (!string.IsNullOrEmpty(exception.Source))
				{
					return exception.Source;
				}
			}
			catch
			{
			}
			return string.Empty;
		}
	}

	/// <summary>The answer the bug tracker gives to a submission.</summary>
	internal class CrashReportResult
	{
		/// <summary>
		/// True only when the reply held a JSON boolean true under "success".
		/// </summary>
		internal bool Success;
		internal string CaseNumber = string.Empty;
		internal string Error = string.Empty;
	}

	/// <summary>Sends a crash report to the bug tracker.</summary>
	internal static class CrashReportSubmitter
	{
		/// <summary>
		/// Read once, when the class is first used; the environment variable overrides the built-in
		/// endpoint.
		/// </summary>
		internal static readonly string Endpoint = Environment.GetEnvironmentVariable("OBND_MP_CRASH_REPORT_URL") ?? "https://crashreports.example/api/submit_bug_report";
		/// <summary>
		/// Applies both to waiting for the response and to each read or write on the streams.
		/// </summary>
		private const int TimeoutMs = 30000;

		internal static CrashReportResult Submit(CrashReport report)
		{
			CrashReportResult result = new CrashReportResult();
			if (report == null)
			{
				result.Error = "There was nothing to send.";
				return result;
			}
			try
			{
				// This sets the protocol for the whole process, not just this request.
				ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
				// Tick count in hex makes the boundary unlikely to occur inside report text; the
				// body is not checked for it.
				string boundary = "----RENRINIXCrashReport" + DateTime.UtcNow.Ticks.ToString("x", CultureInfo.InvariantCulture);
				byte[] body = BuildBody(report, boundary);
				HttpWebRequest request = (HttpWebRequest)WebRequest.Create(Endpoint);
				request.Method = "POST";
				request.ContentType = "multipart/form-data; boundary=" + boundary;
				// The whole body is built in memory first so its length is known before sending.
				request.ContentLength = body.Length;
				request.Timeout = TimeoutMs;
				request.ReadWriteTimeout = TimeoutMs;
				request.UserAgent = "RENRINIX-Multiplayer/" + System.Windows.Forms.Application.ProductVersion;
				using (Stream stream = request.GetRequestStream())
				{
					stream.Write(body, 0, body.Length);
				}
				// Non-success status codes throw a WebException here, and DescribeWebFailure still
				// reads that body.
				using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
				using (Stream stream = response.GetResponseStream())
				{
					if (stream == null)
					{
						result.Error = "The bug tracker gave an empty reply.";
						return result;
					}
					using (StreamReader reader = new StreamReader(stream))
					{
						return Interpret(reader.ReadToEnd());
					}
				}
			}
			catch (WebException ex)
			{
				result.Error = DescribeWebFailure(ex);
				return result;
			}
			catch (Exception ex)
			{
				result.Error = ex.Message;
				return result;
			}
		}

		private static CrashReportResult Interpret(string responseText)
		{
			CrashReportResult result = new CrashReportResult();
			try
			{
				Newtonsoft.Json.Linq.JToken json = Newtonsoft.Json.Linq.JToken.Parse(responseText);
				Newtonsoft.Json.Linq.JToken success = json["success"];
				// A string "true" or a number 1 counts as failure; only a real JSON boolean is
				// accepted.
				result.Success = success != null && success.Type == Newtonsoft.Json.Linq.JTokenType.Boolean && success.Value<bool>();
				// A case number is taken even when the submission failed.
				result.CaseNumber = json["case_number"]?.Value<string>() ?? string.Empty;
				if (!result.Success)
				{
					result.Error = json["error"]?.Value<string>() ?? "The bug tracker refused the report.";
				}
			}
			catch
			{
				// Non-JSON replies, and top-level values that cannot be indexed by name, land
				// here.
				result.Success = false;
				result.Error = "The bug tracker gave a reply we could not read.";
			}
			return result;
		}

		private static string DescribeWebFailure(WebException ex)
		{
			// Checked first, since a timeout leaves no response to read.
			if (ex.Status == WebExceptionStatus.Timeout)
			{
				return "The bug tracker did not answer in time.";
			}
			HttpWebResponse response = ex.Response as HttpWebResponse;
			if (response == null)
			{
				return "Could not reach the bug tracker. Please check your internet connection.";
			}
			// The tracker may say in a JSON body why it refused the submission.
			try
			{
				using (Stream stream = response.GetResponseStream())
				{
					if (stream != null)
					{
						using (StreamReader reader = new StreamReader(stream))
						{
							// Interpret leaves Error empty only when the body says success true;
							// any other body yields a message here.
							CrashReportResult failure = Interpret(reader.ReadToEnd());
							if (failure.Error.Length != 0)
							{
								return failure.Error;
							}
						}
					}
				}
			}
			catch
			{
			}
			// For example "The bug tracker answered with 503 Service Unavailable."
			return "The bug tracker answered with " + (int)response.StatusCode + " " + response.StatusDescription + ".";
		}

		private static byte[] BuildBody(CrashReport report, string boundary)
		{
			using (MemoryStream stream = new MemoryStream())
			{
				Field(stream, boundary, "crash_id", report.CrashId);
				Field(stream, boundary, "crash_time", report.CrashTimeUtc.ToString("o", CultureInfo.InvariantCulture));
				Field(stream, boundary, "game_version", report.GameVersion);
				Field(stream, boundary, "platform", report.Platform);
				Field(stream, boundary, "session_id", report.SessionId);
				Field(stream, boundary, "server", report.ServerName);
				Field(stream, boundary, "channel", report.Channel);
				Field(stream, boundary, "role", report.Role);
				Field(stream, boundary, "uptime", report.Uptime);
				Field(stream, boundary, "exception_type", report.ExceptionType);
				Field(stream, boundary, "message", report.Message);
				Field(stream, boundary, "location", report.Location);
				Field(stream, boundary, "module", report.Module);
				// Taken from the current options at send time, not from the context file.
				Field(stream, boundary, "username", CrashReportStore.UserName());
				Field(stream, boundary, "what_doing", report.WhatWereYouDoing);
				Field(stream, boundary, "what_happened", report.WhatHappened);
				Field(stream, boundary, "additional_info", report.AdditionalInformation);
				FileField(stream, boundary, "crash_log", report.LogFileName, report.LogText);
				// The closing delimiter carries two extra dashes after the boundary and ends the
				// multipart body.
				byte[] closing = Encoding.UTF8.GetBytes("--" + boundary + "--\r\n");
				stream.Write(closing, 0, closing.Length);
				return stream.ToArray();
			}
		}

		private static void Field(Stream stream, string boundary, string name, string value)
		{
			// Each part is delimiter, headers, blank line, value and CRLF; a null value becomes an
			// empty field.
			string part = "--" + boundary + "\r\nContent-Disposition: form-data; name=\"" + name + "\"\r\nContent-Type: text/plain; charset=utf-8\r\n\r\n" + (value ?? string.Empty) + "\r\n";
			byte[] bytes = Encoding.UTF8.GetBytes(part);
			stream.Write(bytes, 0, bytes.Length);
		}

		private static void FileField(Stream stream, string boundary, string name, string fileName, string content)
		{
			// Quotes are removed from the file name so it cannot end the quoted filename early.
			string part = "--" + boundary + "\r\nContent-Disposition: form-data; name=\"" + name + "\"; filename=\"" + fileName.Replace("\"", string.Empty) + "\"\r\nContent-Type: text/plain; charset=utf-8\r\n\r\n";
			byte[] header = Encoding.UTF8.GetBytes(part);
			stream.Write(header, 0, header.Length);
			byte[] bytes = Encoding.UTF8.GetBytes(content ?? string.Empty);
			stream.Write(bytes, 0, bytes.Length);
			byte[] trailing = Encoding.UTF8.GetBytes("\r\n");
			stream.Write(trailing, 0, trailing.Length);
		}
	}
}

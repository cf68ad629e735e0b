using System;
using System.IO;

namespace OpenBve.Multiplayer
{
	/// <summary>One crash, with the fields a crash report carries.</summary>
	internal class CrashReport
	{
		// ID and timestamp first, so each report stands on its own; the timestamp is UTC.
		internal string CrashId = string.Empty;
		internal DateTime CrashTimeUtc = DateTime.UtcNow;

		/// <summary>
		/// Every text field starts as an empty string rather than null.
		/// </summary>
		internal string GameVersion = string.Empty;
		internal string Platform = string.Empty;
		internal string SessionId = string.Empty;
		internal string ServerName = string.Empty;
		internal string Channel = string.Empty;
		internal string Role = string.Empty;
		internal string Uptime = string.Empty;
		internal string ExceptionType = string.Empty;
		internal string Message = string.Empty;
		internal string Location = string.Empty;
		internal string Module = string.Empty;
		internal string LogFilePath = string.Empty;
		internal string LogText = string.Empty;

		// The report form's free-text answers.
		internal string WhatWereYouDoing = string.Empty;
		internal string WhatHappened = string.Empty;
		internal string AdditionalInformation = string.Empty;

		/// <summary>
		/// Falls back to "crash.log" when no path is set; otherwise only the file name is kept, so
		/// the directory never reaches the report.
		/// </summary>
		internal string LogFileName
		{
			get { return string.IsNullOrEmpty(LogFilePath) ? "crash.log" : Path.GetFileName(LogFilePath); }
		}
	}
}

using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;

namespace OpenBve.Multiplayer {
	// The self-update: downloads the installer, checks its SHA-256 before it is run, then starts it.
	internal static class ClientUpdater {
		internal enum Result {
			Started,
			NotOffered,
			DownloadFailed,
			HashMismatch,
			LaunchFailed,
		}

		internal static bool CanUpdateAutomatically(string packageUrl, string sha256) {
			if (string.IsNullOrWhiteSpace(packageUrl) || string.IsNullOrWhiteSpace(sha256)) return false;
			Uri uri;
			if (!Uri.TryCreate(packageUrl, UriKind.Absolute, out uri)) return false;
			// Only https is accepted; any other scheme means no automatic update is offered.
			if (!string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)) return false;
			return NormaliseHash(sha256) != null;
		}

		// Downloads to a file in the temp folder, verifies the SHA-256, then runs it.
		internal static Result DownloadAndLaunch(string packageUrl, string sha256, out string detail) {
			detail = string.Empty;
			if (!CanUpdateAutomatically(packageUrl, sha256)) return Result.NotOffered;

			// Lower-cased hex without separators, the form the computed hash is compared in.
			string expected = NormaliseHash(sha256);
			// The name changes once a second, so two runs within one second share a file.
			string path = Path.Combine(Path.GetTempPath(), "renrinix-openbve-update-" + DateTime.UtcNow.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture) + ".exe");

			try {
				// TLS 1.2, for the same reason the version check asks for it.
				ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
				using (var client = new WebClient()) client.DownloadFile(packageUrl, path);
			} catch (Exception ex) {
				detail = ex.Message;
				TryDelete(path);
				return Result.DownloadFailed;
			}

			string actual;
			// BitConverter gives "AB-CD-…", 95 characters for 32 bytes; without dashes that is 64,
			// matching expected.
			try {
				using (var stream = File.OpenRead(path))
				using (var sha = SHA256.Create()) actual = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", string.Empty).ToLowerInvariant();
			} catch (Exception ex) { detail = ex.Message; TryDelete(path); return Result.DownloadFailed; }

			// Both sides are lower-case hex without dashes, so an ordinal compare is enough.
			if (!string.Equals(actual, expected, StringComparison.Ordinal)) {
				detail = "expected " + expected + ", got " + actual;
				TryDelete(path);
				return Result.HashMismatch;
			}

			try {
				Process.Start(path);
			} catch (Exception ex) {
				detail = ex.Message;
				// The verified file stays; only download and hash failures remove it.
				return Result.LaunchFailed;
			}
			return Result.Started;
		}

		// Null unless the value is 64 hex digits, once dashes and surrounding spaces are dropped.
		private static string NormaliseHash(string value) {
			string hash = (value ?? string.Empty).Trim().Replace("-", string.Empty).ToLowerInvariant();
			if (hash.Length != 64) return null;
			foreach (char c in hash) if (!(c >= '0' && c <= '9' || c >= 'a' && c <= 'f')) return null;
			return hash;
		}

		private static void TryDelete(string path) {
			// Errors are swallowed so cleanup never changes the returned result.
			try { if (File.Exists(path)) File.Delete(path); } catch { }
		}
	}
}

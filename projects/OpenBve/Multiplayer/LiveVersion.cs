using System;
using System.IO;
using System.Net;
using Newtonsoft.Json.Linq;

namespace OpenBve.Multiplayer {
	// Asks the version endpoint for the live build number, the installer's address and its checksum,
	// and the download page.
	internal sealed class LiveVersionInfo {
		public string Version;
		public string InstallerUrl;
		public string Checksum;
		public string DownloadPage;
	}

	internal static class LiveVersion {
		internal static readonly string Endpoint = Environment.GetEnvironmentVariable("OBND_MP_CLIENT_VERSION_URL") ?? "https://www.updates.example/api/client_version";
		const int TimeoutMilliseconds = 5000;

		// Null on any failure, with the reason returned through `error` for the log.
		internal static LiveVersionInfo Fetch(out string error) {
			error = string.Empty;
			try {
				// Some hosts want TLS 1.2 asked for explicitly; harmless where they don't.
				ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
				var request = (HttpWebRequest)WebRequest.Create(Endpoint);
				request.Timeout = TimeoutMilliseconds;
				request.ReadWriteTimeout = TimeoutMilliseconds;
				request.UserAgent = "openBVE-Multiplayer";
				request.Accept = "application/json";
				using (var response = (HttpWebResponse)request.GetResponse())
				using (var stream = response.GetResponseStream()) {
					if (stream == null) { error = "empty response"; return null; }
					using (var reader = new StreamReader(stream)) {
						var json = JObject.Parse(reader.ReadToEnd());
						string version = (string)json["version"];
						if (string.IsNullOrWhiteSpace(version)) { error = "no version in response"; return null; }
						return new LiveVersionInfo {
							Version = version.Trim(),
							InstallerUrl = (string)json["installer_url"] ?? string.Empty,
							Checksum = (string)json["checksum"] ?? string.Empty,
							DownloadPage = (string)json["download_page"] ?? string.Empty
						};
					}
				}
			} catch (Exception ex) {
				error = ex.Message;
				return null;
			}
		}
	}
}

// Stand-in for the OBND update site and crash-report site (not in the tree), on https://127.0.0.1:<port>/:
// /api/client_version answers LiveVersion (version, installer_url, checksum, download_page); /download/<file> serves the installer
// package that ClientUpdater fetches and /download the download page; /api/submit_bug_report takes CrashReportSubmitter's form,
// files it under reports/ and answers with a case number (one case per crash_id). The clients insist on https, so the site makes a
// certificate for 127.0.0.1 once beside its exe (openssl) and adds it to the user's Mono trust store (~/.config/.mono/new-certs/Trust),
// as a real site's certificate is trusted by the machine.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace UpdateSite
{
	internal static class Program
	{
		private static string package, version, sha256, reports, root;
		private static readonly Dictionary<string, string> cases = new Dictionary<string, string>();

		/// <summary>UpdateSite.exe [--port n] [--package file] [--version v] [--reports folder]: serves until stopped.</summary>
		private static void Main(string[] args)
		{
			string here = AppDomain.CurrentDomain.BaseDirectory;
			int port = int.Parse(Option(args, "--port", "8443"));
			package = Path.GetFullPath(Option(args, "--package", Path.Combine(here, "Installer.exe")));
			version = Option(args, "--version", FileVersionInfo.GetVersionInfo(package).FileVersion);
			reports = Path.GetFullPath(Option(args, "--reports", Path.Combine(here, "reports")));
			using (SHA256 sha = SHA256.Create()) sha256 = BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(package))).Replace("-", string.Empty).ToLowerInvariant();
			X509Certificate2 certificate = Certificate(here);
			TcpListener listener = new TcpListener(IPAddress.Loopback, port);
			listener.Start();
			root = "https://127.0.0.1:" + port;
			Console.WriteLine("update site on " + root + "/ (package " + package + ", version " + version + ")");
			Console.WriteLine("OBND_MP_CLIENT_VERSION_URL=" + root + "/api/client_version");
			Console.WriteLine("OBND_MP_CRASH_REPORT_URL=" + root + "/api/submit_bug_report");
			Console.WriteLine("OBND_MP_CLIENT_PACKAGE_URL=" + root + "/download/" + Path.GetFileName(package));
			Console.WriteLine("OBND_MP_CLIENT_PACKAGE_SHA256=" + sha256);
			Console.WriteLine("OBND_MP_CLIENT_DOWNLOAD_URL=" + root + "/download");
			while (true)
			{
				TcpClient client = listener.AcceptTcpClient();
				new Thread(() => Serve(client, certificate)) { IsBackground = true }.Start();
			}
		}

		private static string Option(string[] args, string name, string fallback)
		{
			int i = Array.IndexOf(args, name);
			return i >= 0 && i + 1 < args.Length ? args[i + 1] : fallback;
		}

		/// <summary>The site's certificate, made and trusted the first time.</summary>
		private static X509Certificate2 Certificate(string folder)
		{
			string pfx = Path.Combine(folder, "site.pfx"), crt = Path.Combine(folder, "site.crt"), key = Path.Combine(folder, "site.key");
			if (!File.Exists(pfx))
			{
				Run("openssl", "req -x509 -newkey rsa:2048 -nodes -days 3650 -subj \"/CN=127.0.0.1/O=OBND update site " + DateTime.UtcNow.Ticks + "\" -addext subjectAltName=IP:127.0.0.1,DNS:127.0.0.1,DNS:localhost -keyout \"" + key + "\" -out \"" + crt + "\"");
				Run("openssl", "pkcs12 -export -passout pass: -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1 -inkey \"" + key + "\" -in \"" + crt + "\" -out \"" + pfx + "\"");
				// Mono's TLS trusts the PEM files named <subject hash>.0 in the user's new-certs/Trust folder.
				string trust = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".mono", "new-certs", "Trust");
				Directory.CreateDirectory(trust);
				File.Copy(crt, Path.Combine(trust, Run("openssl", "x509 -noout -subject_hash -in \"" + crt + "\"").Trim() + ".0"), true);
			}
			return new X509Certificate2(pfx, string.Empty);
		}

		private static string Run(string program, string arguments)
		{
			using (Process process = Process.Start(new ProcessStartInfo(program, arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true }))
			{
				string output = process.StandardOutput.ReadToEnd();
				process.StandardError.ReadToEnd();
				process.WaitForExit();
				if (process.ExitCode != 0) throw new InvalidOperationException(program + " " + arguments + " failed");
				return output;
			}
		}

		private static void Serve(TcpClient client, X509Certificate2 certificate)
		{
			try
			{
				using (client)
				using (SslStream stream = new SslStream(client.GetStream()))
				{
					stream.AuthenticateAsServer(certificate, false, SslProtocols.Tls12, false);
					string[] head = ReadHead(stream).Split(new[] { "\r\n" }, StringSplitOptions.None);
					string[] request = head[0].Split(' ');
					Dictionary<string, string> headers = head.Skip(1).Where(h => h.Contains(':')).ToDictionary(h => h.Substring(0, h.IndexOf(':')).Trim().ToLowerInvariant(), h => h.Substring(h.IndexOf(':') + 1).Trim());
					byte[] body = new byte[headers.TryGetValue("content-length", out string length) ? int.Parse(length) : 0];
					for (int read = 0; read < body.Length;) read += stream.Read(body, read, body.Length - read);
					int status = 200;
					string type = "application/json";
					byte[] reply = Handle(request[0], request[1], headers.TryGetValue("content-type", out string contentType) ? contentType : string.Empty, body, ref status, ref type);
					Console.WriteLine(DateTime.Now.ToString("HH:mm:ss") + " " + request[0] + " " + request[1] + " -> " + status);
					byte[] top = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + " " + (status == 200 ? "OK" : status == 400 ? "Bad Request" : "Not Found") + "\r\nContent-Type: " + type + "\r\nContent-Length: " + reply.Length + "\r\nConnection: close\r\n\r\n");
					stream.Write(top, 0, top.Length);
					stream.Write(reply, 0, reply.Length);
				}
			}
			catch (Exception ex)
			{
				Console.WriteLine(DateTime.Now.ToString("HH:mm:ss") + " connection failed: " + ex.Message);
			}
		}

		private static string ReadHead(Stream stream)
		{
			StringBuilder head = new StringBuilder();
			while (!head.ToString().EndsWith("\r\n\r\n"))
			{
				int b = stream.ReadByte();
				if (b < 0) break;
				head.Append((char)b);
			}
			return head.ToString().Trim();
		}

		private static byte[] Handle(string method, string path, string contentType, byte[] body, ref int status, ref string type)
		{
			string name = Path.GetFileName(package);
			if (method == "GET" && path == "/api/client_version")
			{
				return Json(new JObject { ["version"] = version, ["installer_url"] = root + "/download/" + name, ["checksum"] = sha256, ["download_page"] = root + "/download" });
			}
			if (method == "GET" && path == "/download/" + name)
			{
				type = "application/octet-stream";
				return File.ReadAllBytes(package);
			}
			if (method == "GET" && path == "/download")
			{
				type = "text/html; charset=utf-8";
				return Encoding.UTF8.GetBytes("<html><body><h1>OBND " + version + "</h1><p><a href=\"/download/" + name + "\">" + name + "</a> SHA-256 " + sha256 + "</p></body></html>");
			}
			if (method == "POST" && path == "/api/submit_bug_report")
			{
				Dictionary<string, string> fields = Form(contentType, Encoding.UTF8.GetString(body));
				if (!fields.TryGetValue("crash_id", out string crashId) || crashId.Length == 0 || !fields.ContainsKey("crash_log"))
				{
					status = 400;
					return Json(new JObject { ["success"] = false, ["error"] = "The report has no crash id or no crash log." });
				}
				string caseNumber;
				lock (cases)
				{
					if (!cases.TryGetValue(crashId, out caseNumber))
					{
						Directory.CreateDirectory(reports);
						caseNumber = "CR-" + (Directory.GetFiles(reports, "CR-*.txt").Length + 1).ToString("D4");
						cases[crashId] = caseNumber;
						File.WriteAllText(Path.Combine(reports, caseNumber + ".txt"), string.Concat(fields.Select(f => "== " + f.Key + "\n" + f.Value + "\n")));
					}
				}
				return Json(new JObject { ["success"] = true, ["case_number"] = caseNumber });
			}
			status = 404;
			return Json(new JObject { ["success"] = false, ["error"] = "No such page: " + path });
		}

		private static byte[] Json(JObject json) => Encoding.UTF8.GetBytes(json.ToString(Newtonsoft.Json.Formatting.None));

		/// <summary>The fields of a multipart/form-data body, by name.</summary>
		private static Dictionary<string, string> Form(string contentType, string body)
		{
			Dictionary<string, string> fields = new Dictionary<string, string>();
			int at = contentType.IndexOf("boundary=", StringComparison.Ordinal);
			if (at < 0) return fields;
			foreach (string part in body.Split(new[] { "--" + contentType.Substring(at + 9) }, StringSplitOptions.None))
			{
				int split = part.IndexOf("\r\n\r\n", StringComparison.Ordinal);
				int nameAt = part.IndexOf("name=\"", StringComparison.Ordinal);
				if (split < 0 || nameAt < 0 || nameAt > split) continue;
				string name = part.Substring(nameAt + 6, part.IndexOf('"', nameAt + 6) - nameAt - 6);
				string value = part.Substring(split + 4);
				fields[name] = value.EndsWith("\r\n") ? value.Substring(0, value.Length - 2) : value;
			}
			return fields;
		}
	}
}

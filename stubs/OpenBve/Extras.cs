// Stand-in for the parts of the openBVE game's start and main loop that call the client's extras: the test options and
// scenario, the crash log and the crash prompt at the next start, the live version check, the train cache, the radio sounds, the
// load benchmark around each frame's swap and the hitch summary. The game's Main and loop (Host.cs, Window.cs) call these.
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using Multiplayer.Diagnostics;
using OpenBve.Multiplayer;

namespace OpenBve
{
	internal static class GameExtras
	{
		/// <summary>Times each frame's update work and its drawing; the texture uploads counted up to the last frame.</summary>
		private static readonly Stopwatch work = new Stopwatch();
		private static long uploadsSeen, uploadBytesSeen;

		/// <summary>Once at the start, before connecting.</summary>
		internal static void Start()
		{
			Program.MultiplayerTestMode = Environment.GetEnvironmentVariable("OPENBVE_MP_TEST") == "1";
			Program.FileSystem.AppendToLogFile("session " + CrashSession.Id + " started " + CrashSession.StartedUtc.ToString("u", CultureInfo.InvariantCulture), true);
			AppDomain.CurrentDomain.UnhandledException += (s, e) => Crashed(e.ExceptionObject as Exception);
			if (!Program.MultiplayerAiHostMode && !Program.MultiplayerTestMode)
			{
				formCrashPrompt.OfferPendingCrash(null);
			}
			LiveVersionInfo live = LiveVersion.Fetch(out string error);
			Program.FileSystem.AppendToLogFile(live == null ? "live version: " + error : "live version " + live.Version + ", installer " + live.InstallerUrl + " sha256 " + live.Checksum + ", page " + live.DownloadPage, true);
			MultiplayerTestDiagnostics.ApplyStartupOptions();
			MultiplayerTestAutomation.Initialize();
			Program.MultiplayerTestHitchSummary = () => MultiplayerHitchLog.WriteSummary(Path.Combine(ArtifactDir(), "hitch-summary-" + (Environment.GetEnvironmentVariable("OPENBVE_MP_TEST_USER_NAME") ?? "client") + ".json"));
			MultiplayerTrainCache.PreloadAllInstalledTrains();
			StandInCommands.Table["ptt"] = a => RadioOverlay.Client?.PressPtt(a.Length == 0 ? null : a);
			StandInCommands.Table["release"] = a => RadioOverlay.Client?.ReleasePtt();
			StandInCommands.Table["channel"] = a => RadioOverlay.Client?.SetChannel(a);
			StandInCommands.Table["call"] = a => RadioOverlay.Client?.RequestPrivateCall(a);
			StandInCommands.Table["accept"] = a => RadioOverlay.Client?.AcceptPrivateCall();
			StandInCommands.Table["decline"] = a => RadioOverlay.Client?.DeclinePrivateCall();
			StandInCommands.Table["hangup"] = a => RadioOverlay.Client?.EndPrivateCall();
			StandInCommands.Table["emergency"] = a => RadioOverlay.Client?.SetEmergency(a != "off");
			StandInCommands.Table["ack"] = a => RadioOverlay.Client?.AcknowledgeEmergency();
		}

		/// <summary>When the join failed: after a version refusal the game stays, as at its menu, while the update prompt is open.</summary>
		internal static void Refused()
		{
			if (Program.Connection?.LastVersionRejection != null && !Program.MultiplayerAiHostMode)
			{
				Console.WriteLine("The update prompt is open; press Enter to quit.");
				Console.ReadLine();
			}
			Program.Connection?.Dispose();
		}

		/// <summary>Once, when the simulation runs.</summary>
		internal static void SimulationReady()
		{
			Loading.SimulationSetup = true;
			MultiplayerTestAutomation.OnSimulationReady();
		}

		/// <summary>At the top of each frame.</summary>
		internal static void Frame(ref double realElapsed, ref double elapsed)
		{
			work.Restart();
			LoadBenchmark.FixFrameTime(ref realElapsed, ref elapsed, 1);
			MultiplayerHitchLog.RecordFrame(MultiplayerHitchLog.NextFrame(), realElapsed * 1000.0);
			MultiplayerTestAutomation.Tick(realElapsed);
			RadioSounds.Update(RadioOverlay.TxState, elapsed);
		}

		/// <summary>After the frame's update work, with the packets and deferred actions that waited for it; its drawing starts.</summary>
		internal static void Updated(int pendingPackets, int deferredActions)
		{
			MultiplayerHitchLog.RecordUpdateWork(work.Elapsed.TotalMilliseconds, pendingPackets, deferredActions);
			work.Restart();
		}

		/// <summary>When the window starts to draw the frame.</summary>
		internal static void Drawing() => work.Restart();

		/// <summary>Before the frame's buffers are swapped, with the window's size (0, 0 without a window).</summary>
		internal static void BeforeSwap(int width, int height)
		{
			MultiplayerHitchLog.RecordRender(work.Elapsed.TotalMilliseconds, LibRender2.Textures.TextureManager.GpuTextureUploads - uploadsSeen, LibRender2.Textures.TextureManager.GpuTextureUploadBytes - uploadBytesSeen, 0.0, 0.0, 0.0);
			uploadsSeen = LibRender2.Textures.TextureManager.GpuTextureUploads;
			uploadBytesSeen = LibRender2.Textures.TextureManager.GpuTextureUploadBytes;
			RenderProfiler.Frame();
			LoadBenchmark.BeforeSwap(width, height);
			if (width > 0 && height > 0)
			{
				MultiplayerTestRenderCapture.TryCaptureFrame(width, height);
			}
		}

		/// <summary>After the frame's buffers are swapped.</summary>
		internal static void AfterSwap()
		{
			LoadBenchmark.AfterSwap();
		}

		/// <summary>Once, when the loop ends.</summary>
		internal static void Exit()
		{
			if (Program.MultiplayerTestMode)
			{
				Program.FlushMultiplayerTestHitchSummary();
			}
		}

		/// <summary>The game's crash handler: the crash log in the settings folder, and its context beside it.</summary>
		internal static void Crashed(Exception exception)
		{
			string path = Path.Combine(Program.FileSystem.SettingsFolder, "RENRINIX Crash " + DateTime.Now.ToString("yyyy-MM-dd HHmmss", CultureInfo.InvariantCulture) + ".log");
			Directory.CreateDirectory(Program.FileSystem.SettingsFolder);
			File.WriteAllText(path, CrashReportStore.GameVersion() + Environment.NewLine + "The exception caught was as follows:" + Environment.NewLine + exception + Environment.NewLine);
			CrashReportStore.WriteContext(path, exception);
			Console.Error.WriteLine("crash log written: " + path);
		}

		private static string ArtifactDir()
		{
			string dir = string.IsNullOrEmpty(MultiplayerTestRenderCapture.ArtifactDir) ? Path.Combine(Program.FileSystem.LogsFolder, "MpTestArtifacts") : MultiplayerTestRenderCapture.ArtifactDir;
			Directory.CreateDirectory(dir);
			return dir;
		}
	}
}

using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;

namespace Server
{
	/// <summary>
	/// Manages the lifecycle of the TrainPositionBridge Node.js process.
	/// Launches the bridge when the server starts and kills it when the server stops.
	/// </summary>
	internal sealed class TrainBridgeService : IDisposable
	{
		private Process _process;
		private bool _disposed;

		/// <summary>Initializes the bridge service and registers shutdown handlers.</summary>
		public TrainBridgeService()
		{
			AppDomain.CurrentDomain.ProcessExit += OnProcessExit;
			Console.CancelKeyPress += OnCancelKeyPress;
		}

		/// <summary>Launches the Node.js bridge process in the background.</summary>
		public void Start(int serverPort)
		{
			string bridgeMode = Environment.GetEnvironmentVariable("OPENBVE_MP_BRIDGE");
			// Only "0" or a case-insensitive "false" disables the bridge; unset or any other value
			// launches it.
			if (bridgeMode == "0" || string.Equals(bridgeMode, "false", StringComparison.OrdinalIgnoreCase))
			{
				Program.Logger.Info("TrainPositionBridge: disabled by OPENBVE_MP_BRIDGE, skipping bridge launch.");
				return;
			}

			string nodeEntryPoint = ResolveEntryPoint();
			if (nodeEntryPoint == null)
			{
				Program.Logger.Info("TrainPositionBridge: dist/index.js not found, skipping bridge launch.");
				return;
			}

			string workingDirectory = Path.GetDirectoryName(nodeEntryPoint);

			ProcessStartInfo startInfo = new ProcessStartInfo
			{
				FileName = "node",
				Arguments = $"\"{nodeEntryPoint}\"",
				WorkingDirectory = workingDirectory,
				UseShellExecute = false,
				RedirectStandardOutput = true,
				RedirectStandardError = true,
				CreateNoWindow = true
			};
			startInfo.EnvironmentVariables["SERVER_PORT"] = serverPort.ToString(CultureInfo.InvariantCulture);

			_process = new Process
			{
				StartInfo = startInfo,
				EnableRaisingEvents = true
			};

			// A null Data marks the end of the stream, not an empty line.
			_process.OutputDataReceived += (s, e) => { if (e.Data != null) TryLog(false, e.Data); };
			_process.ErrorDataReceived += (s, e) => { if (e.Data != null) TryLog(true, e.Data); };
			_process.Exited += (s, e) => TryLog(false, "TrainPositionBridge process exited.");

			try
			{
				_process.Start();
				// Both redirected streams must be drained once started, or the child can stall
				// when a pipe buffer fills. These calls are only valid after Start.
				_process.BeginOutputReadLine();
				_process.BeginErrorReadLine();
				Program.Logger.Info($"TrainPositionBridge launched (PID {_process.Id}).");
			}
			catch (Exception ex)
			{
				// Launch failure is only logged; the server keeps running without the bridge.
				Program.Logger.Error("Failed to launch TrainPositionBridge: " + ex.Message);
			}
		}

		/// <summary>Attempts to locate the Node.js bridge entry point relative to the assembly.</summary>
		private static string ResolveEntryPoint()
		{
			string assemblyDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

			string bundled = Path.GetFullPath(Path.Combine(assemblyDir, "TrainPositionBridge", "dist", "index.js"));
			if (File.Exists(bundled))
				return bundled;

			// Fallback used only when no bundled copy sits beside the assembly.
			string development = Path.GetFullPath(Path.Combine(assemblyDir, "..", "..", "source", "TrainPositionBridge", "dist", "index.js"));
			if (File.Exists(development))
				return development;

			return null;
		}

		private void OnProcessExit(object sender, EventArgs e) => Kill();

		/// <summary>
		/// e.Cancel is left false, so the server still terminates after the child is killed.
		/// </summary>
		private void OnCancelKeyPress(object sender, ConsoleCancelEventArgs e) => Kill();

		private void Kill()
		{
			try
			{
				// HasExited throws if Start failed, and the catch absorbs that.
				if (_process != null && !_process.HasExited)
				{
					_process.Kill();
					TryLog(false, "TrainPositionBridge process killed.");
				}
			}
			catch { /* ignore errors on shutdown */ }
		}

		/// <summary>Logs a message via Program.Logger, swallowing any exception from it.
		/// Logger access can throw during AppDomain shutdown, so we must not let that
		/// propagate into the child process event handlers.</summary>
		private static void TryLog(bool isError, string message)
		{
			try
			{
				if (isError) Program.Logger.Error("[bridge] " + message);
				else Program.Logger.Info("[bridge] " + message);
			}
			catch { /* ignore - logger may be unavailable during shutdown */ }
		}

		/// <summary>Releases resources and unregisters shutdown handlers.</summary>
		public void Dispose()
		{
			if (_disposed) return;
			_disposed = true;

			// Handlers are detached first so a later exit or Ctrl+C cannot reach a disposed
			// process.
			AppDomain.CurrentDomain.ProcessExit -= OnProcessExit;
			Console.CancelKeyPress -= OnCancelKeyPress;

			Kill();

			if (_process != null)
			{
				_process.Dispose();
				_process = null;
			}
		}
	}
}

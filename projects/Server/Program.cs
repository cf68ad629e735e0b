/*
 * Starts the dedicated server. It sets up the file system, installs the crash handlers and creates
 * the logger. It then resolves the listen port once and hands it to both the train bridge and the
 * AI host before starting the server. If the file system or the server cannot be created, a
 * message box is shown and Main returns.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using Mono.Unix;
using Mono.Unix.Native;
using OpenBveApi.Interface;
using Server.Multiplayer;

namespace Server
{
	static class Program
	{
		internal static Host CurrentHost;
		internal static OpenBveApi.FileSystem.FileSystem FileSystem;
		public static Server.Multiplayer.Server Server;
		public static Logger Logger;

		private static void Main(string[] args)
		{
			CurrentHost = new Host();
			try
			{
				FileSystem = OpenBveApi.FileSystem.FileSystem.FromCommandLineArgs(args, CurrentHost);
				FileSystem.CreateFileSystem();
			}
			catch (Exception ex)
			{
				MessageBox.Show(Translations.GetInterfaceString(OpenBveApi.Hosts.HostApplication.OpenBve, new[] { "errors", "filesystem_invalid" }) + Environment.NewLine + Environment.NewLine + ex.Message, Translations.GetInterfaceString(OpenBveApi.Hosts.HostApplication.OpenBve, new[] { "program", "title" }), MessageBoxButtons.OK, MessageBoxIcon.Error);
				return;
			}

			// The handlers are registered only after the file system exists, because
			// CrashHandler's log path is built from it.
			Application.ThreadException += CrashHandler.UIThreadException;
			Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
			AppDomain.CurrentDomain.UnhandledException += CrashHandler.CurrentDomain_UnhandledException;
			Logger = new Logger();
			PlayerVerification.Initialize();
			int port = global::Server.Multiplayer.Server.ResolveListenPort();
			TrainBridge = new TrainBridgeService();
			TrainBridge.Start(port);
			try
			{
				Server = new Server.Multiplayer.Server();
			}
			catch (InvalidOperationException ex)
			{
				MessageBox.Show(ex.Message, "OBND Server", MessageBoxButtons.OK, MessageBoxIcon.Warning);
				return;
			}
			SiteContent.Initialize();
			Server.LoadConfiguredRoute();
			// AiHost.Start reads the session route and SiteContent's train, so it comes after
			// SiteContent.Initialize and LoadConfiguredRoute. If either is still empty, it waits
			// for the first operator instead.
			AiHost = new AiHostService();
			AiHost.Start(port);
			// Mono raises no CancelKeyPress for a SIGINT without a terminal, and its exit after Ctrl+C can hang in the logger's finalizer: stop the children and end here.
			new Thread(() => { new UnixSignal(Signum.SIGINT).WaitOne(); TrainBridge.Dispose(); AiHost.Dispose(); Syscall._exit(0); }) { IsBackground = true }.Start();
			Server.Start();
		}

		public static TrainBridgeService TrainBridge;

		public static AiHostService AiHost;
	}
}

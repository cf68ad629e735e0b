// Stand-in for the openBVE game's keyboard: the stand-in game reads typed lines from its standard input and runs each
// through this table (verb -> action taking the rest of the line), as the game's keys would call the client.
using System;
using System.Collections.Generic;
using System.Linq;
using OpenBve.Multiplayer;

namespace OpenBve
{
	internal static partial class StandInCommands
	{
		internal static readonly Dictionary<string, Action<string>> Table = new Dictionary<string, Action<string>>(StringComparer.OrdinalIgnoreCase)
		{
			{ "chat", a => { ChatOverlay.Activate(); foreach (char c in a) ChatOverlay.AppendChar(c); ChatOverlay.Submit(); } },
			{ "to", a => ChatOverlay.SetOperatorTarget(a, Program.Connection.Clients.FirstOrDefault(c => c.Value.OperatorData?.UserName == a).Value?.ClientData.ID ?? -1) },
			{ "quit", a => MainLoop.Quit = QuitMode.QuitProgram },
			{ "power", a => global::TrainManager.TrainManagerBase.PlayerTrain.Handles.Power.ApplyState(int.Parse(a), false) },
			// The brake handle brought to a notch is out of emergency, as in openBVE, unless a signal violation or brake pipe separation holds the train.
			{ "brake", a => { global::TrainManager.Trains.TrainBase t = global::TrainManager.TrainManagerBase.PlayerTrain; t.Handles.Brake.ApplyState(int.Parse(a), false); if (!t.MultiplayerSignalHold && !t.MultiplayerSeparationHold) t.Handles.EmergencyBrake.Release(); } },
			{ "eb", a => global::TrainManager.TrainManagerBase.PlayerTrain.Handles.EmergencyBrake.Apply() },
			{ "reverser", a => global::TrainManager.TrainManagerBase.PlayerTrain.Handles.Reverser.ApplyState((global::TrainManager.Handles.ReverserPosition)Enum.Parse(typeof(global::TrainManager.Handles.ReverserPosition), a, true)) },
			{ "acknowledge", a => SignalViolationMonitor.OperatorAcknowledge() },
			{ "form", a => StandInWindow.OpenForm(a) },
			{ "key", a => StandInWindow.Press((OpenTK.Input.Key)Enum.Parse(typeof(OpenTK.Input.Key), a, true), false) },
			{ "type", a => { foreach (char c in a) StandInWindow.Type(c); } },
			{ "jump", a => StationJumpRequester.RequestJump(int.Parse(a)) },
			{ "timetable", a => ShowTimetable() },
			{ "panel", a => ShowPanel() },
			{ "connect", a => ConsistControls.ConnectPressed() },
			{ "cab", a => CabSwitching.CabChangePressed() },
			{ "tug", a => CouplerFailures.TugPressed() },
			{ "adapter", a => CouplerAdapters.AdapterPressed(a == "rear" ? global::Multiplayer.Data.ConsistEnd.Rear : global::Multiplayer.Data.ConsistEnd.Front) },
			{ "adapterlock", a => CouplerAdapters.LockPressed(a == "rear" ? global::Multiplayer.Data.ConsistEnd.Rear : global::Multiplayer.Data.ConsistEnd.Front) },
			{ "valve", a => ConsistCutPanel.ToggleOwnValve(a == "front") },
			{ "exterior", a => { Program.Renderer.Camera.CurrentMode = OpenBveApi.Runtime.CameraViewMode.ExteriorWalk; global::TrainManager.TrainManagerBase.PlayerTrain.CameraCar = int.Parse(a); } },
		};

		/// <summary>Runs one typed line: its first word picks the command, the rest is its argument.</summary>
		internal static void Run(string line)
		{
			line = (line ?? string.Empty).Trim();
			int space = line.IndexOf(' ');
			string verb = space < 0 ? line : line.Substring(0, space);
			string rest = space < 0 ? string.Empty : line.Substring(space + 1).Trim();
			Action<string> action;
			// A bad argument is answered as an unknown verb is: the line is not a command the game knows.
			try { if (Table.TryGetValue(verb, out action)) action(rest); else if (verb.Length > 0) Console.WriteLine("unknown command: " + verb); }
			catch (Exception e) when (e is FormatException || e is OverflowException || e is ArgumentException) { Console.WriteLine("unknown command: " + line); }
		}
	}
}

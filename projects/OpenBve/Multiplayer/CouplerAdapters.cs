/*
 * Tracks coupler adapters on the client during a multiplayer session. Book snapshots arrive
 * through CouplerAdaptersCommand, and Note swaps them in, announcing which of the player's pending
 * adapter actions finished or stopped. Button presses go through AdapterPressed or LockPressed to
 * Request and Send, which number each request and send it. Server results come back through
 * CouplerAdapterCommandCommand into Command. Say records the latest message in shared static
 * fields. SideOf and Judge combine a train's end car with the book to rate coupling compatibility,
 * and EndLine formats one end's status line.
 */
using System; using System.Collections.Generic; using System.Linq; using Multiplayer.Data; using Multiplayer.Diagnostics; using OpenBve; using OpenBveApi; using OpenBveApi.Colors; using OpenBveApi.Runtime; using RouteManager2.Stations; using TrainManager.Trains;
namespace OpenBve.Multiplayer {
    internal static partial class CouplerAdapters {
        /// <summary>
        /// Book holds the latest snapshot. nextRequest is the last id handed out, so the first
        /// request gets 1. Asked maps request ids to the commands still awaiting a result. The
        /// Last* fields hold the most recent message shown.
        /// </summary>
        internal static CouplerAdapterBookData Book = new CouplerAdapterBookData(); private static int nextRequest; private static readonly Dictionary<int, CouplerAdapterCommandData> Asked = new Dictionary<int, CouplerAdapterCommandData>(); internal static int LastAnswered; internal static string LastText = string.Empty; internal static DateTime LastAt = DateTime.MinValue; internal static bool LastDone;
        /// <summary>
        /// Gives 0 until the first request is sent.
        /// </summary>
        internal static int LastRequest { get { return nextRequest; } }
        internal static void Reset() { Book = new CouplerAdapterBookData(); nextRequest = 0; LastAnswered = 0; Asked.Clear(); LastText = string.Empty; LastAt = DateTime.MinValue; LastDone = false; }
        internal static void Note(CouplerAdapterBookData data) {
            if (data == null) return;
            // Is -1 when there is no connection, and then no completions are announced.
            int ownId = Program.Connection?.Data?.ID ?? -1;
            // Takes the player's own entries before Book is replaced, because the comparison below
            // needs their old pending actions.
            var previous = (Book.Adapters ?? new List<CouplerAdapterEndData>()).Where(a => a.TrainId == ownId).ToList();
            Book = data;
            if (ownId >= 0 && !Program.MultiplayerAiHostMode)
                foreach (var old in previous.Where(a => a.Pending != CouplerAdapterAction.None)) {
                    var current = data.AdapterAt(ownId, old.CarKey, old.CarRearEnd);
                    // An entry that still has the same pending action is still in progress, so
                    // nothing is said about it.
                    if (current?.Pending == old.Pending) continue;
                    // Remove is done when the entry is gone, and Install when the entry exists and
                    // is installed. Lock and Unlock are done when Locked matches the action. For
                    // example, a pending Unlock with current.Locked false counts as done. Any
                    // other outcome is reported as stopped.
                    bool done = old.Pending == CouplerAdapterAction.Remove ? current == null : old.Pending == CouplerAdapterAction.Install ? current != null && current.Installed : current != null && current.Locked == (old.Pending == CouplerAdapterAction.Lock);
                    string t = "Adapter " + (done ? CouplerAdapterRules.DoneText(old.Pending) : CouplerAdapterRules.ActionText(old.Pending) + " stopped") + ": the " + old.AdapterName + (old.Pending == CouplerAdapterAction.Install && done ? " is fitted, locked -- unlock it to couple." : ".");
                    MultiplayerMessages.ShowBriefly(t, done ? MessageColor.Green : MessageColor.Orange); Say(t, done);
                }
            MultiplayerTestMetrics.Emit("coupler_adapters", ("own", ownId), ("profiles", string.Join(";", data.Profiles.Select(p => p.TrainModel + "=" + p.Mechanical + "/" + p.Pneumatic + "/" + p.Electrical + ":" + p.Source))), ("catalogue", string.Join(";", data.Catalogue.Select(a => a.Key + (a.Pneumatic ? "+air" : string.Empty) + (a.Electrical ? "+trainline" : string.Empty)))), ("adapters", string.Join(";", data.Adapters.Select(Describe))), ("ends", string.Join(";", data.Ends.Where(e => e.TrainId == ownId).Select(e => (e.End == ConsistEnd.Front ? "front" : "rear") + ":" + CouplerAdapterRules.AdapterText(e.Adapter) + "," + CouplerAdapterRules.LockText(e.Lock) + "," + CouplerAdapterRules.CompatibilityText(e.Compatibility) + "," + CouplerAdapterRules.ConnectionText(e.Connection)))));
        }
        /// <summary>
        /// Builds a text such as
        /// "7:&lt;key&gt;r=&lt;adapter&gt;,installed,locked,&lt;place&gt;,Lock". The pending action
        /// is added only when one is set.
        /// </summary>
        private static string Describe(CouplerAdapterEndData a) { return a.TrainId + ":" + ConsistCars.DescribeKey(a.CarKey) + (a.CarRearEnd ? "r" : "f") + "=" + a.AdapterKey + "," + (a.Installed ? "installed" : "not installed") + "," + (a.Locked ? "locked" : "unlocked") + "," + a.Place + (a.Pending == CouplerAdapterAction.None ? string.Empty : "," + a.Pending); }
        internal static void Command(Connection connection, CouplerAdapterCommandData command) {
            // Only Result commands are handled. Anything else is ignored.
            if (command == null || connection?.Data == null || command.Kind != CouplerAdapterCommandKind.Result) return;
            // Math.Max keeps LastAnswered from going back when results arrive out of order.
            Asked.Remove(command.RequestId); LastAnswered = Math.Max(LastAnswered, command.RequestId);
            // A success shows the note and a refusal shows the reason. Empty text becomes "Done."
            // or "Refused.".
            string text = command.Done ? command.Note : command.Refusal; if (string.IsNullOrEmpty(text)) text = command.Done ? "Done." : "Refused.";
            if (!Program.MultiplayerAiHostMode) MultiplayerMessages.ShowBriefly(text, command.Done ? MessageColor.White : MessageColor.Orange);
            Say(text, command.Done);
            // The log says "begun" for a successful result, so success means the action has
            // started.
            Program.FileSystem.AppendToLogFile("multiplayer: adapter " + command.ResultOf + " at the " + (command.End == ConsistEnd.Rear ? "rear" : "front") + " end " + (command.Done ? "begun: " : "refused: ") + text);
            MultiplayerTestMetrics.Emit("adapter_result", ("of", command.ResultOf.ToString()), ("end", command.End.ToString()), ("done", command.Done), ("text", text));
        }
        private static void Say(string text, bool done) { LastText = text ?? string.Empty; LastAt = DateTime.UtcNow; LastDone = done; }
        /// <summary>
        /// Returns null for a train with no cars. The front uses the first car and the rear the
        /// last. The key and side come from the consist map, the folder falls back to the train
        /// folder, and the adapter is looked up only for a non-negative trainId.
        /// </summary>
        internal static CouplingSide SideOf(TrainBase train, int trainId, ConsistEnd end, string name) {
            if (train?.Cars == null || train.Cars.Length == 0) return null; int[] map = ConsistChanges.MapOf(train); ConsistControlRules.EndOf(map, end, out int key, out bool rear);
            var car = end == ConsistEnd.Front ? train.Cars[0] : train.Cars[train.Cars.Length - 1];
            string folder = car?.FolderOfCar ?? train.TrainFolder ?? string.Empty;
            return new CouplingSide { TrainId = trainId, Name = name ?? string.Empty, Folder = folder, Profile = Book.ProfileOf(folder), End = end, CarKey = key, CarRearEnd = rear, Car = ConsistControls.CarLabel(train, end == ConsistEnd.Front ? 0 : train.Cars.Length - 1), Adapter = trainId >= 0 ? Book.AdapterAt(trainId, key, rear) : null, Valve = ConsistControls.RecordOf(trainId).Valve(end).Effective };
        }
        internal static CouplingVerdictData Judge(TrainBase own, int ownId, string ownName, ConsistEnd ownEnd, TrainBase other, int otherId, string otherName, ConsistEnd otherEnd, out CouplingSide ownSide, out CouplingSide otherSide) {
            ownSide = SideOf(own, ownId, ownEnd, ownName); otherSide = SideOf(other, otherId, otherEnd, otherName);
            // Gives no verdict when either train has no cars.
            return ownSide == null || otherSide == null ? null : CouplerAdapterRules.Evaluate(ownSide, otherSide, Book.Catalogue);
        }
        /// <summary>
        /// The brake pipe links only for continuous pneumatics with both valves open. The trainline
        /// links when electrics are compatible. A null verdict gives a default link.
        /// </summary>
        internal static CouplingLink LinkOf(CouplingVerdictData v) { return v == null ? new CouplingLink() : new CouplingLink { BrakePipe = v.Pneumatic == PneumaticCompatibility.Continuous && v.ValvesOpen, Trainline = v.Electrical == ElectricalCompatibility.Compatible }; }
        /// <summary>
        /// Returns null while there is no connection id.
        /// </summary>
        internal static CouplerEndStatusData OwnEnd(ConsistEnd end) { int id = Program.Connection?.Data?.ID ?? -1; return id < 0 ? null : Book.EndOf(id, end); }
        /// <summary>
        /// Returns 0 and records nothing without a connection, so 0 means "not sent". Otherwise the
        /// counter is incremented before use, which keeps every real id positive.
        /// </summary>
        private static int Send(CouplerAdapterCommandData command) { var c = Program.Connection; if (c?.Data == null) return 0; command.RequestId = ++nextRequest; Asked[command.RequestId] = command; c.SendData(PacketBuilder.Init().SetType(PacketType.COUPLER_ADAPTER_COMMAND).AddData(command).Build()); return command.RequestId; }
        /// <summary>
        /// Outside a session it returns 0 and sets a refusal. Inside one it may still return 0 when
        /// Send finds no connection, and in that case refusal stays null.
        /// </summary>
        internal static int Request(CouplerAdapterCommandKind kind, ConsistEnd end, string adapterKey, out string refusal) { refusal = null; if (!ConsistControls.InSession) { refusal = "Coupler adapters are for multiplayer sessions."; return 0; }
            int id = Send(new CouplerAdapterCommandData { Kind = kind, TrainId = Program.Connection.Data.ID, End = end, AdapterKey = adapterKey ?? string.Empty });
            Program.FileSystem.AppendToLogFile("multiplayer: asked for the adapter " + kind + " at the " + (end == ConsistEnd.Rear ? "rear" : "front") + " end of the player's train" + (string.IsNullOrEmpty(adapterKey) ? string.Empty : " (" + adapterKey + ")") + " (request " + id + ").");
            MultiplayerTestMetrics.Emit("adapter_asked", ("kind", kind.ToString()), ("end", end.ToString()), ("adapter", adapterKey ?? string.Empty), ("request", id)); return id; }
        /// <summary>
        /// CouplerAdapterKind chooses the command for this end. No adapter key is sent here.
        /// </summary>
        internal static void AdapterPressed(ConsistEnd end) { CouplerAdapterCommandKind kind; CouplerAdapterKind(end, out kind); string refusal; Request(kind, end, null, out refusal); if (refusal != null) Refused(refusal); }
        /// <summary>
        /// Refuses locally when the end has no installed adapter, and also when OwnEnd is null.
        /// Otherwise it toggles: a locked adapter asks for Unlock, and anything else asks for Lock.
        /// </summary>
        internal static void LockPressed(ConsistEnd end) { var s = OwnEnd(end); if (s?.Adapter != CouplerAdapterDisplay.Installed) { Refused("No adapter is fitted to the " + (end == ConsistEnd.Rear ? "rear" : "front") + " of your train."); return; } string refusal;
            Request(s.Lock == CouplerAdapterLockDisplay.Locked ? CouplerAdapterCommandKind.Unlock : CouplerAdapterCommandKind.Lock, end, null, out refusal); if (refusal != null) Refused(refusal); }
        /// <summary>
        /// Messages are not shown on screen in AI host mode, but they are still recorded, logged
        /// and emitted.
        /// </summary>
        private static void Refused(string refusal) { if (!Program.MultiplayerAiHostMode) MultiplayerMessages.ShowBriefly(refusal, MessageColor.Orange); Say(refusal, false); Program.FileSystem.AppendToLogFile("multiplayer: adapter not asked for: " + refusal); MultiplayerTestMetrics.Emit("adapter_refused", ("reason", refusal)); }
        internal static string EndLine(CouplerEndStatusData s, long nowUnixMs) {
            // Without status data, both compatibility and connection are shown as unknown.
            if (s == null) return "ADAPTER — · " + CouplerAdapterRules.CompatibilityText(EndCompatibility.Unknown) + " · " + CouplerAdapterRules.ConnectionText(EndConnectionStatus.Unknown);
            string adapter = s.Adapter == CouplerAdapterDisplay.Unknown ? "—" : CouplerAdapterRules.AdapterText(s.Adapter);
            // A pending action with a due time replaces the adapter text with a countdown, such as
            // "Locking 1:05". The lock state is added only when nothing is pending.
            if (s.Pending != CouplerAdapterAction.None && s.PendingDueUnixMs > 0) adapter = (s.Pending == CouplerAdapterAction.Install ? "Installing" : s.Pending == CouplerAdapterAction.Remove ? "Removing" : s.Pending == CouplerAdapterAction.Lock ? "Locking" : "Unlocking") + " " + Remaining(s.PendingDueUnixMs - nowUnixMs);
            else if (s.Adapter == CouplerAdapterDisplay.Installed) adapter += ", " + CouplerAdapterRules.LockText(s.Lock);
            return "ADAPTER " + adapter + " · " + CouplerAdapterRules.CompatibilityText(s.Compatibility) + " · " + CouplerAdapterRules.ConnectionText(s.Connection);
        }
        /// <summary>
        /// Rounds up to whole seconds. For example, 64001 ms becomes 65000 / 1000 = 65 s, shown as
        /// "1:05". Negative or zero remainders give "0:00".
        /// </summary>
        private static string Remaining(long ms) { long s = Math.Max(0, (ms + 999) / 1000); return (s / 60).ToString(System.Globalization.CultureInfo.InvariantCulture) + ":" + (s % 60).ToString("00", System.Globalization.CultureInfo.InvariantCulture); }
    }
    /// <summary>
    /// Receives book snapshots. They are ignored until the connection has its data.
    /// </summary>
    internal class CouplerAdaptersCommand : ClientCommand { public CouplerAdaptersCommand(Connection connection) : base(connection) { } public override void Invoke(Packet packet) { var data = PacketParser.Init(packet).GetData<CouplerAdapterBookData>(); if (data != null && Connection.Data != null) CouplerAdapters.Note(data); } }
    /// <summary>
    /// Receives command results. Command itself drops anything that is not a Result.
    /// </summary>
    internal class CouplerAdapterCommandCommand : ClientCommand { public CouplerAdapterCommandCommand(Connection connection) : base(connection) { } public override void Invoke(Packet packet) { var data = PacketParser.Init(packet).GetData<CouplerAdapterCommandData>(); if (data != null) CouplerAdapters.Command(Connection, data); } }
}

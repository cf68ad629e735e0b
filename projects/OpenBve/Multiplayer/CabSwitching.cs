/*
 * Runs cab transfers for a multiplayer train. A request is checked against the train's state and
 * becomes the single current transfer, with the train held secured. Update then moves it forward
 * each frame: InProgress loads panel objects ahead and, for a section transfer, waits for the
 * other section to stand and picks its cab; Preparing loads the cab through a train plugin,
 * uploads panel textures within a frame budget and waits for the safety plugin; Apply then puts
 * the cab in. Aborts, timeouts and exceptions go through Fail, which leaves the train on its
 * emergency brake and releases the panel work. Every outcome is recorded by Note for Describe and
 * reported by Told to the player, the server, any dispatcher request or grant, and the caller's
 * callback. Section moves are asked of the server first, and a split that takes the player's cab
 * away arms an automatic transfer that Update checks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Formats.OpenBve;
using LibRender2.Cameras;
using LibRender2.Textures;
using LibRender2.Trains;
using Multiplayer;
using Multiplayer.Data;
using Multiplayer.Diagnostics;
using OpenBveApi.Colors;
using OpenBveApi.Graphics;
using OpenBveApi.Interface;
using OpenBveApi.Objects;
using OpenBveApi.Runtime;
using OpenBveApi.Textures;
using OpenBveApi.Trains;
using TrainManager;
using TrainManager.Car;
using TrainManager.SafetySystems;
using TrainManager.Trains;
using CarGrouping = Multiplayer.Data.CarGrouping;
using LocationCab = Multiplayer.Data.PlayerLocationCab;
using TrainBase = TrainManager.Trains.TrainBase;

namespace OpenBve.Multiplayer
{
    /// <summary>
    ///  Moves the driver between the cabs of a standing, secured train, or into the cars of another
    ///  section of it: the transfer is checked, its cab made ready mostly off the main thread, then
    ///  applied, and its outcome reported.
    /// </summary>
    internal static class CabSwitching
    {
        /// <summary>How long a transfer is given before it is abandoned.</summary>
        internal const double TransferTimeoutSeconds = 45.0;

        /// <summary>
        /// The transfer Update advances. Request and SectionGranted set it; Apply, Fail and Reset
        /// clear it. While it is set, Request, RequestSection and SectionGranted refuse to start
        /// another one.
        /// </summary>
        private static Transfer current;
        /// <summary>
        /// Numbers every transfer record, refused ones and AI-following ones included. It is
        /// pre-incremented, so the first serial is 1, and it is never reset. The serial doubles as
        /// the RequestId of the CabTransfer report Told sends.
        /// </summary>
        private static int lastSerial;

        /// <summary>The milliseconds one frame spends uploading a panel's decoded textures before it
        /// yields.</summary>
        private const double PanelUploadFrameBudgetMs = 6.0;

        /// <summary>How long a section transfer request waits for the server's answer.</summary>
        private const double AskingTimeoutSeconds = 15.0;

        /// <summary>How long a section transfer waits for the other section to stand.</summary>
        private const double SectionReadySeconds = 20.0;

        /// <summary>How long the cars kept after a split are given to stand before no cab is fitted.</summary>
        private const double KeptSectionSeconds = 180.0;

        /// <summary>
        /// The player's own section request while the server has not answered. It is cleared by
        /// SectionAnswered, by a grant with the same RequestId and Value 1, by Update after
        /// AskingTimeoutSeconds, and by Reset. While it is set, Request and RequestSection refuse.
        /// </summary>
        private static Asked asking;
        /// <summary>
        /// Source of RequestId for section requests; pre-incremented, so the first id is 1.
        /// </summary>
        private static int lastAsking;
        /// <summary>
        /// Set by an OverrideGiven notice and cleared on OverrideLapsed, OverrideRevokedNotified,
        /// Transferred, or when Apply moves the player into that same section. DescribeSection
        /// honours it only for the matching section and only before ExpiresUnixMs.
        /// </summary>
        private static Override sectionOverride;
        /// <summary>
        /// Reported as PreviousSectionLeftByTransfer. Apply sets it true after a section transfer,
        /// and a Split notice sets it false.
        /// </summary>
        private static bool leftByTransfer;
        /// <summary>
        /// Reported as PreviousSectionUnixMs. It holds Apply's clock time, a Split notice's time,
        /// or 0 after Transferred or Reset.
        /// </summary>
        private static long leftUnixMs;
        /// <summary>
        /// The train left after a split took the player's cab, armed by AfterCabCutOff. While it is
        /// non-null and no transfer is current, Update calls FitKeptSection every frame.
        /// </summary>
        private static TrainBase autoCab;
        /// <summary>
        /// Frame time summed since AfterCabCutOff, compared with KeptSectionSeconds while the kept
        /// train still moves.
        /// </summary>
        private static double autoCabSeconds;
        /// <summary>
        /// Set once FitKeptSection has made its one attempt, so the kept section is never asked for
        /// twice.
        /// </summary>
        private static bool autoCabAsked;

        /// <summary>The last transfer of each train.</summary>
        private static readonly Dictionary<TrainBase, Last> LastOf = new Dictionary<TrainBase, Last>();

        /// <summary>The panel file a transferred cab was fitted with.</summary>
        private static readonly Dictionary<CarBase, string> PanelOf = new Dictionary<CarBase, string>();

        /// <summary>A plugin loaded off the main thread, handed back to it.</summary>
        private sealed class PluginLoad
        {
            /// <summary>
            /// Null when the load failed; Error then carries the reason Update puts into its Fail
            /// message.
            /// </summary>
            internal global::TrainManager.SafetySystems.Plugin Plugin;
            /// <summary>
            /// The plugin file the load reports, copied into the fitting's PluginFile, or empty
            /// when null.
            /// </summary>
            internal string File;
            internal string Error;
        }

        /// <summary>A transfer under way: checking first, then making the cab ready, then applying it.</summary>
        private sealed class Transfer
        {
            /// <summary>
            /// Shared with the LastOf record and sent as RequestId in Told's report.
            /// </summary>
            internal int Serial;
            /// <summary>
            /// Abort lets only Automatic transfers run on a train that is not the player's. Told
            /// shows no message to the player for Automatic transfers.
            /// </summary>
            internal CabTransferTrigger Trigger;
            internal string By = string.Empty;
            /// <summary>
            /// The train whose cab changes. In a section transfer this is the player's train, which
            /// takes over the section's cars in Apply.
            /// </summary>
            internal TrainBase Train;
            /// <summary>
            /// The target car. For a section transfer it stays null until SectionReady picks the
            /// section's cab, and Abort skips its membership check until then.
            /// </summary>
            internal CarBase Car;
            internal int CarKey;
            /// <summary>
            /// The car label, or the section's name until SectionReady swaps in the chosen car's
            /// label.
            /// </summary>
            internal string CarName = string.Empty;
            /// <summary>
            /// The train's composition sequence when the transfer was made. Abort fails the
            /// transfer as soon as the train's sequence differs.
            /// </summary>
            internal int ConsistSequence;
            internal CabTransferState State;
            /// <summary>
            /// Frame time summed by Update since the first frame. Every timeout compares against
            /// this one total, so time spent in earlier stages counts against later limits too.
            /// </summary>
            internal double Seconds;

            internal CabFitting Fitting;
            /// <summary>
            /// Set only for a Win32 plugin, which Prepare loads on a task. Update waits for it
            /// before Apply, and Fail unloads its result.
            /// </summary>
            internal Task<PluginLoad> PluginTask;
            /// <summary>The panel's objects loaded ahead of its reveal.</summary>
            internal Task PanelObjects;
            /// <summary>The panel's texture decode and the upload queue that consumes it a bounded
            /// slice per frame.</summary>
            internal Task TextureTask;
            /// <summary>
            /// Upload steps in panel order, consumed from the front by UploadPanel. Null once all
            /// uploads are done, or when the panel has no elements.
            /// </summary>
            internal Queue<PanelUpload> Uploads;
            /// <summary>How many of the panel's elements the decode task has carried through its
            /// textures — the uploads behind it may not begin sooner.</summary>
            internal volatile int DecodedElements;
            internal int PanelElementCount;
            /// <summary>Set when the transfer no longer needs the textures decoded ahead, so a decode
            /// still running stops after its current texture.</summary>
            internal volatile bool Abandoned;
            /// <summary>
            /// A Stopwatch timestamp, not DateTime ticks, converted to ms with Stopwatch.Frequency
            /// in UploadPanel.
            /// </summary>
            internal long TexturesStartedTicks;

            /// <summary>
            /// The folder the cab is loaded from, passed through ResolveFolder. Every loading step
            /// reads this value, not the car's own folder.
            /// </summary>
            internal string Folder = string.Empty;

            /// <summary>The dispatcher's request this transfer answers, when it was one's doing.</summary>
            internal ConsistControlCommandData Remote;
            /// <summary>
            /// The requester's callback, given whether the transfer went through plus the note, or
            /// the refusal on failure.
            /// </summary>
            internal Action<bool, string> Done;
            /// <summary>
            /// DateTime.UtcNow ticks of 100 ns. Apply divides the difference by 10000 to get
            /// milliseconds.
            /// </summary>
            internal long StartedTicks;

            /// <summary>The section this transfer moves the player into, when it moves the player;
            /// its cab is chosen once it stands.</summary>
            internal TrainBase Section;
            /// <summary>
            /// The section's train id, -1 when the transfer stays within one train. Told sends it
            /// as OtherId.
            /// </summary>
            internal int SectionId = -1;
            /// <summary>The section's composition when asked.</summary>
            internal int SectionSequence;
            /// <summary>
            /// The car key named in the server's grant. SectionReady passes it to SectionCab, and
            /// -1 leaves the choice of cab to that method.
            /// </summary>
            internal int AskedKey = -1;
            /// <summary>The server's grant, answered once the transfer completes or fails.</summary>
            internal ConsistControlCommandData Granted;
        }

        /// <summary>A panel texture upload for the frame to run.</summary>
        private sealed class PanelUpload
        {
            /// <summary>The element that must be decoded first.</summary>
            internal int Element;
            /// <summary>
            /// The upload work itself, run on the frame thread by UploadPanel.
            /// </summary>
            internal Action Run;
        }

        /// <summary>How a train's last transfer went.</summary>
        private sealed class Last
        {
            internal CabTransferState State;
            internal int Serial;
            internal CabTransferTrigger Trigger;
            /// <summary>
            /// Taken from MultiplayerClock when Note records the state, and reported as
            /// TransferUnixMs.
            /// </summary>
            internal long UnixMs;
            internal int CarKey = -1;
            internal string By = string.Empty;
            internal string Reason = string.Empty;
            internal int SectionId = -1;
        }

        /// <summary>The player's section transfer request awaiting the server.</summary>
        private sealed class Asked
        {
            internal int RequestId;
            internal int SectionId;
            internal int CarKey;
            /// <summary>
            /// Compared with DateTime.UtcNow by Update, so after AskingTimeoutSeconds (15 s)
            /// without an answer the request is dropped locally.
            /// </summary>
            internal DateTime At;
        }

        /// <summary>A lock the server announced on the other section.</summary>
        private sealed class Override
        {
            internal int SectionId;
            internal long UnixMs;
            /// <summary>
            /// Ten minutes after the notice's own time, as set in SectionNoticed.
            /// </summary>
            internal long ExpiresUnixMs;
            internal string By = string.Empty;
        }

        /// <summary>Whether a transfer is under way or a section transfer request awaits the server.</summary>
        internal static bool InHand => current != null || asking != null;
        /// <summary>
        /// Drops every piece of transfer state. A current transfer loses its hold and has its panel
        /// work let go of, but nothing is reported: Told is not called, and Done is never invoked.
        /// lastSerial and lastAsking keep counting.
        /// </summary>
        internal static void Reset()
        {
            // Lifts the secured hold that Request or SectionGranted put on the train.
            if (current?.Train != null)
            {
                current.Train.MultiplayerCabHold = null;
            }
            if (current != null)
            {
                // Stops any decode still running and releases what was predecoded for this
                // transfer.
                LetGoOfPanel(current);
            }
            current = null;
            LastOf.Clear();
            PanelOf.Clear();
            asking = null;
            sectionOverride = null;
            leftByTransfer = false;
            leftUnixMs = 0;
            autoCab = null;
        }

        /// <summary>The Select Operating Cab action. With the cut-off panel open its destinations are
        /// its business; otherwise a press steps to the next leading cab of the train, then to the
        /// other section's cabs, then back round the train.</summary>
        internal static void CabChangePressed()
        {
            // With the cut-off panel open, a press it handles (ChangeCab returns true) goes no
            // further.
            if (ConsistCutPanel.IsOpen && ConsistCutPanel.ChangeCab())
            {
                return;
            }
            TrainBase train = TrainManagerBase.PlayerTrain;
            if (train?.Cars == null)
            {
                return;
            }
            // Only cabs at an end of the train count as destinations.
            List<CabSeat> leading = train.CabSeats().Where(s => s.Leading).ToList();
            // The nearest leading cab beyond the driver's car. For example, with leading cabs at
            // cars 0 and 5 and the driver in car 0, next is car 5.
            CabSeat next = leading.Where(s => s.CarIndex > train.DriverCar).OrderBy(s => s.CarIndex).FirstOrDefault();
            // Nothing lies beyond the driver's car, so the other section is tried before wrapping
            // round.
            if (next == null)
            {
                int other = OtherSectionId();
                // The move is made only when the other section has a leading cab. It is then asked
                // of the server, and no local transfer is made.
                if (other >= 0 && SectionCabs(other).Any(s => s.Leading))
                {
                    RequestSection(other, -1, OwnName());
                    return;
                }
                // Wraps round to the lowest-indexed leading cab before the driver's car. With the
                // driver in car 5 and no other section, this picks car 0.
                next = leading.Where(s => s.CarIndex < train.DriverCar).OrderBy(s => s.CarIndex).FirstOrDefault();
            }
            // Still null means no leading cab other than the current one. The message tells
            // whether the train has no leading cab at all, or only the one already in use.
            if (next == null)
            {
                string why = leading.Count == 0
                    ? "Your train has no cab at either end to drive from: its cars' own files give none."
                    : "Your train has no other cab at an end to drive from.";
                MultiplayerMessages.ShowBriefly(why, OpenBveApi.Colors.MessageColor.Orange);
                MultiplayerTestMetrics.Emit("cab_change_none", ("cabs", train.CabSeats().Count), ("leading", leading.Count));
                return;
            }
            Request(train, next.CarIndex, CabTransferTrigger.Player, OwnName(), null, null);
        }

        /// <summary>
        ///  Asks for a transfer to a car's cab and returns why one cannot be made now, or null once
        ///  it is under way. done is resolved later with whether the transfer went through; remote is
        ///  the dispatcher's request when this answers one.
        /// </summary>
        internal static string Request(TrainBase train, int carIndex, CabTransferTrigger trigger,
            string by, Action<bool, string> done, ConsistControlCommandData remote)
        {
            // The label used in messages. When the index is out of range, it falls back to the
            // 1-based car number, so index 4 reads "5".
            string label = train?.Cars != null && carIndex >= 0 && carIndex < train.Cars.Length
                ? ConsistControls.CarLabel(train, carIndex) : (carIndex + 1).ToString(CultureInfo.InvariantCulture);
            string refused;
            string recoupling;
            // The checks run in this order, and the first one that fails gives the refusal.
            if (train?.Cars == null)
            {
                refused = "There is no train to change the cab of.";
            }
            else if (current != null || asking != null)
            {
                refused = "A cab transfer is already under way on this train: wait for it to finish.";
            }
            else if (trigger != CabTransferTrigger.Recouple && (recoupling = RecouplingInHand(train)) != null)
            {
                refused = recoupling;
            }
            else if ((carIndex == train.DriverCar && carIndex >= 0 && carIndex < train.Cars.Length)
                && train.Cars[carIndex]?.Cab != null)
            {
                // Already the cab the train is driven from.
                string said = "Car " + label + "'s cab is the one the train is driven from already.";
                MultiplayerMessages.ShowBriefly(said, OpenBveApi.Colors.MessageColor.White);
                done?.Invoke(true, said);
                if (remote != null)
                {
                    Answer(remote, null, said);
                }
                return null;
            }
            else
            {
                // The train's own rules for that car's cab, such as standing secured, return a
                // refusal or null.
                refused = train.CabSwitchRefusal(carIndex, "car " + label);
            }
            // Serials are consumed by refusals too, so records and reports stay numbered one after
            // another.
            int serial = ++lastSerial;
            if (refused != null)
            {
                // A record that exists only to report the refusal. It is never made current, and
                // its CarKey is -1 when the index is out of range.
                Transfer refusedOne = new Transfer
                {
                    Serial = serial, Trigger = trigger, By = by ?? string.Empty, Train = train,
                    CarKey = train?.Cars != null && carIndex >= 0 && carIndex < train.Cars.Length
                        ? train.Cars[carIndex].CarKey : -1,
                    CarName = label, Remote = remote, Done = done
                };
                Note(refusedOne, CabTransferState.Refused, refused);
                Told(refusedOne, false, refused, null);
                return refused;
            }
            CarBase target = train.Cars[carIndex];
            // Becomes the one transfer Update advances. Car and folder are fixed here; a later
            // change to the consist fails it in Abort.
            current = new Transfer
            {
                Serial = serial, Trigger = trigger, By = by ?? string.Empty, Train = train, Car = target,
                CarKey = target.CarKey, CarName = label,
                Folder = ResolveFolder(target.FolderOfCar, train),
                ConsistSequence = train.MultiplayerConsistSequence, Remote = remote, Done = done,
                StartedTicks = DateTime.UtcNow.Ticks
            };
            // The train is held secured while the cab is made ready. Apply or Fail lifts the hold.
            train.MultiplayerCabHold = MultiplayerHandleHold.Secured();
            Note(current, CabTransferState.InProgress,
                "Changing to car " + label + "'s cab (" + CarGrouping.ModelOf(current.Folder) + ").");
            Log("cab transfer #" + serial + " (" + trigger + ", " + (by ?? "?") + ") to car " + label + " ("
                + CarGrouping.ModelOf(current.Folder) + ", " + target.Cab + ") pending: the train held secured.");
            MultiplayerTestMetrics.Emit("cab_transfer",
                ("serial", serial), ("state", "pending"), ("trigger", trigger.ToString()), ("by", by ?? string.Empty),
                ("car", carIndex), ("key", target.CarKey), ("folder", CarGrouping.ModelOf(current.Folder)));
            // Null means the request was accepted. done and any dispatcher answer come later, from
            // Told.
            return null;
        }

        /// <summary>
        ///  The dispatcher's Select Operating Cab, resolved against the player's train: the car is
        ///  found by its key, and the composition the command was built from must still be the
        ///  train's. Answered either way.
        /// </summary>
        internal static void RemoteSelect(Connection connection, ConsistControlCommandData command)
        {
            TrainBase train = TrainManagerBase.PlayerTrain;
            string by = PlayerName.Attribution(command.By) ?? string.Empty;
            string refused = null;
            int carIndex = -1;
            // Only a command addressed to this game's own player train id is taken.
            if (train?.Cars == null || command.TrainId != connection.Data.ID)
            {
                refused = "Select Operating Cab is for a player's train: that train is not one here, or its "
                    + "player's game has not reported it.";
            }
            else if (command.ConsistSequence != train.MultiplayerConsistSequence)
            {
                refused = PlayerLocations.Stale(command.ConsistSequence, train.MultiplayerConsistSequence);
            }
            else if ((carIndex = Array.FindIndex(train.Cars, c => c != null && c.CarKey == command.FrontCar)) < 0)
            {
                refused = PlayerLocations.NotInTrain(ConsistCars.DescribeKey(command.FrontCar));
            }
            if (refused != null)
            {
                Log("a dispatcher's Select Operating Cab by '" + by + "' is refused here: " + refused);
                MultiplayerTestMetrics.Emit("cab_select_refused", ("by", by), ("reason", refused), ("request", command.RequestId));
                Answer(command, refused, null);
                return;
            }
            // The answer goes back when the transfer completes.
            Request(train, carIndex, CabTransferTrigger.Dispatcher, by, null, command);
        }

        /// <summary>The index of the car whose cab a train should drive from after a coupling, or -1
        /// where there is none; why says how it was chosen.</summary>
        internal static int PostCouplingCab(TrainBase train, int selectedKey, out string why)
        {
            why = "no train";
            if (train?.Cars == null)
            {
                return -1;
            }
            // Seats are converted to the shared location type so the choice is made by
            // PlayerLocations' rules.
            List<LocationCab> cabs = train.CabSeats().Select(s => new LocationCab
            {
                CarKey = s.CarKey, FacesDown = s.FacesDown, Leading = s.Leading, Active = s.Active
            }).ToList();
            // The current driver's car key, or -1 when DriverCar is out of range.
            int driverKey = train.DriverCar >= 0 && train.DriverCar < train.Cars.Length
                ? train.Cars[train.DriverCar].CarKey : -1;
            int key = PlayerLocations.PostCouplingCab(cabs, train.MultiplayerRunsDown, driverKey, selectedKey, out why);
            // The chosen key is mapped back to an index in this train; a key no car carries gives
            // -1.
            return key >= 0 ? Array.FindIndex(train.Cars, c => c != null && c.CarKey == key) : -1;
        }

        /// <summary>Per frame: moves the transfer along until it finishes or is given up on.</summary>
        internal static void Update(double elapsed)
        {
            // Checked every frame, independent of any transfer. The player is told to try again.
            if (asking != null && (DateTime.UtcNow - asking.At).TotalSeconds > AskingTimeoutSeconds)
            {
                Asked asked = asking;
                asking = null;
                Log("section transfer request " + asked.RequestId + " into train " + asked.SectionId
                    + ": no word from the server in " + AskingTimeoutSeconds.ToString("0", CultureInfo.InvariantCulture)
                    + " s; given up.");
                MultiplayerMessages.ShowBriefly("Section transfer: no answer from the server. Try again.", OpenBveApi.Colors.MessageColor.Orange);
            }
            // The kept-section attempt waits until no transfer is current, because Request would
            // refuse one anyway.
            if (autoCab != null && current == null)
            {
                FitKeptSection(elapsed);
            }
            // A local copy, so later steps still refer to this transfer after Fail or Apply clears
            // current.
            Transfer t = current;
            if (t == null)
            {
                return;
            }
            t.Seconds += elapsed;
            try
            {
                // Checked each frame before any stage work, so a moving train, a changed consist
                // or a lost car ends the transfer at once.
                string abort = Abort(t);
                if (abort != null)
                {
                    Fail(t, abort);
                    return;
                }
                switch (t.State)
                {
                    case CabTransferState.InProgress:
                        // A section transfer cannot read the target cab until the other train stands.
                        if (t.Section != null && !SectionReady(t))
                        {
                            return;
                        }
                        // The first call starts the ahead-loading task and returns false, so
                        // Prepare runs on a later frame at the earliest.
                        if (!PanelObjectsReady(t))
                        {
                            return;
                        }
                        // Prepare either sets State to Preparing or fails the transfer.
                        Prepare(t);
                        break;
                    case CabTransferState.Preparing:
                        // The panel's textures first, a bounded slice per frame, then the plugin.
                        if (t.Uploads != null && !UploadPanel(t))
                        {
                            if (t.Seconds > TransferTimeoutSeconds)
                            {
                                Fail(t, "Its panel's textures were not ready within "
                                    + TransferTimeoutSeconds.ToString("0", CultureInfo.InvariantCulture) + " s.");
                            }
                            return;
                        }
                        // Only a Win32 plugin leaves a task to wait on. In the other cases Prepare
                        // has already set Fitting.Plugin.
                        if (t.PluginTask != null)
                        {
                            if (!t.PluginTask.IsCompleted)
                            {
                                if (t.Seconds > TransferTimeoutSeconds)
                                {
                                    Fail(t, "Its plugin did not load within "
                                        + TransferTimeoutSeconds.ToString("0", CultureInfo.InvariantCulture) + " s.");
                                }
                                return;
                            }
                            // The task has completed, so Result does not block. An exception
                            // thrown inside the task surfaces here and is caught below.
                            PluginLoad loaded = t.PluginTask.Result;
                            t.PluginTask = null;
                            // A load that produced no plugin fails the transfer with the reason
                            // the task collected.
                            if (loaded?.Plugin == null)
                            {
                                Fail(t, "Its plugin could not be loaded: " + (loaded?.Error ?? "no reason given") + ".");
                                return;
                            }
                            t.Fitting.Plugin = loaded.Plugin;
                            t.Fitting.PluginFile = loaded.File ?? string.Empty;
                        }
                        // Apply is reached only after the uploads and any plugin load are
                        // finished.
                        Apply(t);
                        break;
                }
            }
            catch (Exception ex)
            {
                // The whole exception is logged, while the player sees only its message.
                Program.FileSystem.AppendToLogFile("multiplayer: cab transfer #" + t.Serial + " faulted: " + ex, true);
                Fail(t, "The game met an error making the cab ready: " + ex.Message);
            }
        }

        private static string Abort(Transfer t)
        {
            TrainBase train = t.Train;
            // States from Bogus onward are taken as the train no longer being usable.
            if (train?.Cars == null || train.State >= TrainState.Bogus)
            {
                return "The train is gone.";
            }
            // An automatic transfer may run on a train that is not the player's.
            if (train != TrainManagerBase.PlayerTrain && t.Trigger != CabTransferTrigger.Automatic)
            {
                return "The train is no longer the player's.";
            }
            if (train.MultiplayerConsistSequence != t.ConsistSequence)
            {
                return "The train's cars changed while the cab was made ready.";
            }
            // Any speed of 0.05 or more, in either direction, counts as moving.
            if (Math.Abs(train.CurrentSpeed) >= 0.05)
            {
                return "The train moved while the cab was made ready.";
            }
            // For a section transfer the section must still be the same hosted train object, with
            // the same composition, standing, and still holding the target car once one is chosen.
            if (t.Section != null)
            {
                TrainBase section = t.Section;
                string name = SectionName(t.SectionId);
                if (section.Cars == null || section.State >= TrainState.Bogus
                    || ConsistControls.HostedTrain(Program.Connection, t.SectionId) != section)
                {
                    return name + " is no longer a train this game has.";
                }
                if (section.MultiplayerConsistSequence != t.SectionSequence)
                {
                    return name + "'s cars changed while the transfer was made ready.";
                }
                if (Math.Abs(section.CurrentSpeed) >= 0.05)
                {
                    return name + " moved while the transfer was made ready.";
                }
                if (t.Car != null && Array.IndexOf(section.Cars, t.Car) < 0)
                {
                    return "Car " + t.CarName + " is no longer in " + name + ".";
                }
                // The target car belongs to the section, so the player's train's own cars are not
                // searched.
                return null;
            }
            if (Array.IndexOf(train.Cars, t.Car) < 0)
            {
                return "Car " + t.CarName + " is no longer in the train.";
            }
            return null;
        }

        /// <summary>Whether the panel's objects have been loaded ahead yet, on a task the transfer
        /// started with.</summary>
        private static bool PanelObjectsReady(Transfer t)
        {
            // The first call decides the work. Where there is none, the stage is ready at once and
            // no task is started.
            if (t.PanelObjects == null)
            {
                Action ahead = PanelAhead(t);
                if (ahead == null)
                {
                    return true;
                }
                int serial = t.Serial;
                // Runs off the frame thread. Its exceptions are logged and swallowed, so a failed
                // load ahead still lets the transfer go on.
                t.PanelObjects = Task.Run(delegate
                {
                    try
                    {
                        ahead();
                    }
                    catch (Exception ex)
                    {
                        Program.FileSystem.AppendToLogFile(
                            "multiplayer: cab transfer #" + serial + ": its panel could not be made ready ahead: " + ex.Message, true);
                    }
                });
                return false;
            }
            // Completion alone counts as ready, whether or not the load succeeded.
            if (t.PanelObjects.IsCompleted)
            {
                return true;
            }
            // Fail clears current, and the false returned below makes Update stop for this frame.
            if (t.Seconds > TransferTimeoutSeconds)
            {
                Fail(t, "Its panel was not ready within " + TransferTimeoutSeconds
                    .ToString("0", CultureInfo.InvariantCulture) + " s.");
            }
            return false;
        }

        /// <summary>The work of loading a panel ahead: an .animated interior or panel, or a
        /// panel2.cfg's images; null where there is nothing to load ahead.</summary>
        private static Action PanelAhead(Transfer t)
        {
            string folder = t.Folder;
            // A cab interior file takes precedence over the folder's panel files. Only an existing
            // .animated interior is loaded ahead; any other interior gets nothing.
            string interiorFile = t.Car?.Cab?.InteriorFile;
            Encoding encoding = Loading.TrainEncoding;
            if (!string.IsNullOrEmpty(interiorFile))
            {
                if (!interiorFile.EndsWith(".animated", StringComparison.OrdinalIgnoreCase)
                    || !File.Exists(interiorFile))
                {
                    return null;
                }
                return delegate
                {
                    // The loaded object is not kept by this delegate.
                    Program.CurrentHost.LoadObject(interiorFile, encoding, out UnifiedObject loaded);
                };
            }
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
            {
                return null;
            }
            // XML panels are not loaded ahead, even when a panel.animated or panel2.cfg is also
            // present.
            if (File.Exists(OpenBveApi.Path.CombineFile(folder, "panel.xml"))
                || File.Exists(OpenBveApi.Path.CombineFile(folder, "panel.animated.xml")))
            {
                return null;
            }
            // Checked in this order: panel.animated, then panel2.cfg. Only the first one found is
            // loaded ahead.
            string animated = OpenBveApi.Path.CombineFile(folder, "panel.animated");
            if (File.Exists(animated))
            {
                return delegate
                {
                    Program.CurrentHost.LoadObject(animated, encoding, out UnifiedObject loaded);
                };
            }
            string panel2 = OpenBveApi.Path.CombineFile(folder, "panel2.cfg");
            if (File.Exists(panel2))
            {
                // Captures t, so the decode can see t.Abandoned and key its textures to this
                // transfer.
                return delegate { DecodePanelImages(t, folder, panel2); };
            }
            return null;
        }

        /// <summary>Registers and decodes ahead the daytime and nighttime images a panel2.cfg
        /// names.</summary>
        private static void DecodePanelImages(Transfer t, string folder, string panel2)
        {
            // Reads the panel2.cfg on the task thread.
            ConfigFile<Panel2Sections, Panel2Key> file = new ConfigFile<Panel2Sections, Panel2Key>(
                panel2, Program.CurrentHost, null, 0, 0, false);
            // Without the This section there is no image to decode.
            if (!file.ReadBlock(Panel2Sections.This, out Block<Panel2Sections, Panel2Key> render))
            {
                return;
            }

            // Blue is the transparent colour unless the file sets TransparentColor.
            Color24 transparent = Color24.Blue;
            render.TryGetColor24(Panel2Key.TransparentColor, ref transparent);
            foreach (Panel2Key key in new[] { Panel2Key.DaytimeImage, Panel2Key.NighttimeImage })
            {
                // Checked before each image, so letting go of the panel stops the loop between
                // images.
                if (t.Abandoned)
                {
                    return;
                }
                if (render.GetPath(key, folder, out string path)
                    && Program.Renderer.TextureManager.RegisterTexture(path,
                        new TextureParameters(null, transparent, null), out OpenBveApi.Textures.Texture texture))
                {
                    // Predecoded textures are keyed by this transfer. ReleasePreDecoded(t) in
                    // UploadPanel, Apply or LetGoOfPanel frees whatever is left of them.
                    Program.Renderer.TextureManager.PredecodeTexture(texture, true, t);
                }
            }
        }

        /// <summary>
        ///  Loads the cab through the train plugins, fits it to the train, queues its panel's
        ///  textures for decoding and upload, and starts loading its safety plugin.
        /// </summary>
        private static void Prepare(Transfer t)
        {
            TrainBase train = t.Train;
            // In a section transfer the target car sits in the section, so its index and car count
            // come from there.
            TrainBase section = t.Section ?? train;
            int carIndex = Array.IndexOf(section.Cars, t.Car);
            Note(t, CabTransferState.Preparing, "Making car " + t.CarName + "'s cab ready: its panel, sounds and plugin.");
            long preparedStarted = System.Diagnostics.Stopwatch.GetTimestamp();

            // A scratch train that only receives what the train plugin loads. FitCab then carries
            // it over to the real train.
            TrainBase forPlugin = new TrainBase(TrainState.Pending, TrainType.Normal);
            string error = null;
            bool fitted = false;
            // The current control set, handed by ref so a plugin can replace it.
            Control[] controls = Interface.CurrentControls;
            // The first plugin that accepts the folder and loads the cab wins, and the loop stops
            // there.
            for (int i = 0; i < Program.CurrentHost.Plugins.Length && !fitted; i++)
            {
                if (Program.CurrentHost.Plugins[i].Train == null
                    || !Program.CurrentHost.Plugins[i].Train.CanLoadTrain(t.Folder))
                {
                    continue;
                }
                fitted = Program.CurrentHost.Plugins[i].Train.LoadCab(forPlugin, t.Folder,
                    Loading.TrainEncoding, t.Car.Cab?.InteriorFile, ref controls, ref error);
                // A plugin that fails without a reason gets a generic one, which also survives a
                // later plugin's silent failure.
                if (!fitted && error == null)
                {
                    error = "its train plugin could not load it";
                }
            }
            if (!fitted)
            {
                Fail(t, "Car " + t.CarName + "'s cab could not be loaded from " + CarGrouping.ModelOf(t.Folder) + ": "
                    + (error ?? "no train plugin takes the folder") + ".");
                return;
            }
            if (controls != null)
            {
                // The controls a plugin returned replace the game's current ones right away,
                // before the cab is fitted.
                Interface.CurrentControls = controls;
            }
            // Null means the folder gives no handles, reported as a failed fitting.
            CabFitting fitting = train.FitCab(forPlugin, carIndex);
            if (fitting == null)
            {
                Fail(t, "Car " + t.CarName + "'s cab has no handles in its folder's train.dat.");
                return;
            }
            fitting.TrainFolder = t.Folder;
            // The interior file's name when there is one, otherwise the first panel file the
            // folder has.
            fitting.PanelFile = PanelFileOf(t.Folder, t.Car.Cab?.InteriorFile);
            if (t.Car.Cab != null)
            {
                fitting.Driver = t.Car.Cab.Driver;
            }

            // The panel's textures are decoded off the frame thread and uploaded a bounded slice
            // per frame.
            List<AnimatedObject> elements = PanelElements(fitting.Interior);
            if (elements.Count > 0)
            {
                // The queue is built on the frame thread before the decode starts. Each entry's
                // Element index matches the decode's DecodedElements counter.
                t.Uploads = PanelUploads(elements);
                t.PanelElementCount = elements.Count;
                t.TexturesStartedTicks = System.Diagnostics.Stopwatch.GetTimestamp();
                t.TextureTask = Task.Run(() => DecodePanel(t, elements));
            }

            // Set only after the cab loaded, so a Fail before this line has no prepared plugin to
            // unload.
            t.Fitting = fitting;
            double ms = (System.Diagnostics.Stopwatch.GetTimestamp() - preparedStarted) * 1000.0
                / System.Diagnostics.Stopwatch.Frequency;
            Log("cab transfer #" + t.Serial + ": car " + t.CarName + "'s cab loaded from "
                + CarGrouping.ModelOf(t.Folder) + " in " + ms.ToString("0", CultureInfo.InvariantCulture)
                + " ms: " + fitting.PanelFile + ", " + fitting.Handles.Power.MaximumNotch + " power / "
                + fitting.Handles.Brake.MaximumNotch + " brake notches (" + fitting.Handles.HandleType + ").");
            // A cab from the folder the running plugin came from keeps that plugin. Apply then
            // receives a null plugin in the fitting.
            if (RecoupleRules.SameFolder(t.Folder, train.PluginFolder))
            {
                // The train's own plugin folder: the plugin already running is kept.
                fitting.Plugin = null;
                return;
            }
            // Specs for the new handles, counted over the cars of the train the cab will drive.
            VehicleSpecs specs = train.CabVehicleSpecs(fitting.Handles, t.Car, section.Cars.Length);
            if (TrainBase.CabPluginIsWin32(t.Folder, Loading.TrainEncoding, out string winFile))
            {
                // A Win32 plugin loads in a proxy process of its own, off the main thread.
                string folder = t.Folder;
                // The task captures train, folder and specs. Update waits for it, and Fail unloads
                // whatever it produced.
                t.PluginTask = Task.Run(delegate
                {
                    PluginLoad result = new PluginLoad();
                    result.Plugin = train.CreateCabPlugin(folder, Loading.TrainEncoding,
                        specs, out result.File, out result.Error);
                    return result;
                });
                Log("cab transfer #" + t.Serial + ": its Win32 plugin " + Path.GetFileName(winFile)
                    + " loading in a proxy process of its own.");
                return;
            }
            // Any other plugin loads on the frame thread, here.
            fitting.Plugin = train.CreateCabPlugin(t.Folder, Loading.TrainEncoding, specs,
                out string loadedFile, out string pluginError);
            if (fitting.Plugin == null)
            {
                Fail(t, "Its plugin could not be loaded: " + (pluginError ?? "no reason given") + ".");
                return;
            }
            fitting.PluginFile = loadedFile ?? string.Empty;
        }

        /// <summary>
        ///  The animated elements of a cab's interior, group by group.
        /// </summary>
        private static List<AnimatedObject> PanelElements(CarSection interior)
        {
            // Empty when the interior has no groups. Prepare then skips the texture stages
            // altogether.
            List<AnimatedObject> animated = new List<AnimatedObject>();
            if (interior?.Groups == null)
            {
                return animated;
            }
            foreach (ElementsGroup cab in interior.Groups)
            {
                if (cab?.Elements != null)
                {
                    // Null elements are skipped, so element indices count only real elements.
                    animated.AddRange(cab.Elements.Where(e => e != null));
                }
            }
            return animated;
        }

        /// <summary>
        ///  Decodes the panel's textures ahead, element by element; DecodedElements says how far the
        ///  uploads may go.
        /// </summary>
        private static void DecodePanel(Transfer t, List<AnimatedObject> elements)
        {
            TextureManager textures = Program.Renderer?.TextureManager;
            try
            {
                // Runs on a task started by Prepare.
                foreach (AnimatedObject element in elements)
                {
                    // Checked per element and per texture, so an abandoned transfer stops after
                    // the texture it is decoding.
                    if (t.Abandoned)
                    {
                        return;
                    }
                    if (textures != null && element.States != null)
                    {
                        foreach (ObjectState state in element.States)
                        {
                            foreach (OpenBveApi.Textures.Texture texture in LibRender2.Textures.TextureManager.TexturesTheFacesUse(
                                state?.Prototype?.Mesh))
                            {
                                if (t.Abandoned)
                                {
                                    return;
                                }
                                textures.PredecodeTexture(texture, true, t);
                            }
                        }
                    }
                    // Counted after each element's textures, including elements with none. Uploads
                    // tagged with an element index below this count may run.
                    t.DecodedElements++;
                }
            }
            catch (Exception ex)
            {
                // A missed predecode only leaves the texture to be decoded at its upload.
                Program.FileSystem.AppendToLogFile("multiplayer: cab transfer #" + t.Serial
                    + ": its panel's textures could not all be decoded ahead: " + ex.Message, true);
            }
        }

        /// <summary>
        ///  The panel's upload work, element by element in panel order: each element's textured
        ///  materials, then the element's own texture loading.
        /// </summary>
        private static Queue<PanelUpload> PanelUploads(List<AnimatedObject> elements)
        {
            Queue<PanelUpload> uploads = new Queue<PanelUpload>();
            for (int i = 0; i < elements.Count; i++)
            {
                AnimatedObject element = elements[i];
                if (element.States != null)
                {
                    foreach (ObjectState state in element.States)
                    {
                        Mesh mesh = state?.Prototype?.Mesh;
                        if (mesh?.Faces == null || mesh.Materials == null)
                        {
                            continue;
                        }
                        // Per mesh, so a material used by many faces is uploaded once. For faces
                        // using materials 2, 2 and 0, both textured, the queue gets material 2
                        // then material 0.
                        HashSet<int> seen = new HashSet<int>();
                        foreach (MeshFace face in mesh.Faces)
                        {
                            int material = face.Material;
                            // A face pointing past the material array is ignored.
                            if (material >= mesh.Materials.Length)
                            {
                                continue;
                            }
                            if (!seen.Add(material))
                            {
                                continue;
                            }
                            // Materials without a texture need no upload.
                            if (mesh.Materials[material].DaytimeTexture == null
                                && mesh.Materials[material].NighttimeTexture == null)
                            {
                                continue;
                            }
                            // material is declared inside the loop, so each closure keeps its own
                            // index.
                            uploads.Enqueue(new PanelUpload { Element = i, Run = () => UploadMaterial(mesh, material) });
                        }
                    }
                }
                // After the element's materials, its own texture loading runs, tagged with the
                // same element index.
                uploads.Enqueue(new PanelUpload { Element = i, Run = element.LoadTextures });
            }
            return uploads;
        }

        /// <summary>Uploads one material's textures, with the wrap mode its texture coordinates need
        /// where it has none.</summary>
        private static void UploadMaterial(Mesh mesh, int material)
        {
            // Starts clamped on both axes and switches an axis to repeat if any vertex's
            // coordinate on it leaves 0..1. For example, u = 1.5 with every v inside 0..1 gives
            // RepeatClamp.
            OpenGlTextureWrapMode wrap = OpenGlTextureWrapMode.ClampClamp;
            if (!mesh.Materials[material].WrapMode.HasValue)
            {
                foreach (VertexTemplate vertex in mesh.Vertices)
                {
                    if (vertex.TextureCoordinates.X < 0.0 || vertex.TextureCoordinates.X > 1.0)
                    {
                        wrap |= OpenGlTextureWrapMode.RepeatClamp;
                    }

                    if (vertex.TextureCoordinates.Y < 0.0 || vertex.TextureCoordinates.Y > 1.0)
                    {
                        wrap |= OpenGlTextureWrapMode.ClampRepeat;
                    }
                    // Once both axes repeat, no further vertex can change the result.
                    if (wrap == OpenGlTextureWrapMode.RepeatRepeat)
                    {
                        break;
                    }
                }
            }
            else
            {
                wrap = mesh.Materials[material].WrapMode.Value;
            }
            // Written back, so the material's wrap mode is decided once and then reused.
            mesh.Materials[material].WrapMode = wrap;
            if (mesh.Materials[material].DaytimeTexture != null)
            {
                Program.CurrentHost.LoadTexture(ref mesh.Materials[material].DaytimeTexture, wrap);
                // Marked so the texture manager may not unload it while the cab uses it.
                mesh.Materials[material].DaytimeTexture.AvailableToUnload = false;
            }
            if (mesh.Materials[material].NighttimeTexture != null)
            {
                Program.CurrentHost.LoadTexture(ref mesh.Materials[material].NighttimeTexture, wrap);
                mesh.Materials[material].NighttimeTexture.AvailableToUnload = false;
            }
        }

        /// <summary>
        ///  One frame's panel uploads, within PanelUploadFrameBudgetMs and never ahead of the decode.
        ///  True once the last upload has run and the decode has ended.
        /// </summary>
        private static bool UploadPanel(Transfer t)
        {
            // Times only this frame's uploads against PanelUploadFrameBudgetMs.
            System.Diagnostics.Stopwatch frame = System.Diagnostics.Stopwatch.StartNew();
            while (t.Uploads.Count > 0)
            {
                PanelUpload upload = t.Uploads.Peek();
                bool decodeRunning = !t.TextureTask.IsCompleted;
                // An upload waits while the decode runs and has not yet passed its element. With
                // DecodedElements at 3, an upload tagged 3 waits; once the decode ends, the gate
                // is open.
                if (decodeRunning && upload.Element >= t.DecodedElements)
                {
                    return false;
                }
                // The budget is checked before each upload. The first upload in a frame therefore
                // always runs, and a single slow upload can overrun the 6 ms.
                if (frame.Elapsed.TotalMilliseconds >= PanelUploadFrameBudgetMs)
                {
                    return false;
                }
                t.Uploads.Dequeue();
                upload.Run();
            }
            // The queue is empty, but the decode may still be predecoding. Waiting for it keeps
            // the release below from missing textures it adds later.
            if (!t.TextureTask.IsCompleted)
            {
                return false;
            }
            // Whatever was decoded and never uploaded is let go of.
            int freed = LibRender2.Textures.TextureManager.ReleasePreDecoded(t, out long bytes);
            // Time from the start of decoding to the last upload, from Stopwatch timestamps.
            double ms = (System.Diagnostics.Stopwatch.GetTimestamp() - t.TexturesStartedTicks) * 1000.0
                / System.Diagnostics.Stopwatch.Frequency;
            Log("cab transfer #" + t.Serial + ": its panel's textures decoded and uploaded in "
                + ms.ToString("0", CultureInfo.InvariantCulture) + " ms, " + t.PanelElementCount
                + " elements" + (freed > 0 ? "; " + freed + " decoded and never uploaded let go of ("
                    + bytes / (1024 * 1024) + " MB)" : string.Empty) + ".");
            MultiplayerTestMetrics.Emit("cab_panel_textures", ("serial", t.Serial), ("ms", ms),
                ("elements", t.PanelElementCount), ("leftOver", freed));
            // Nulling both marks the stage done for Update and for LetGoOfPanel.
            t.Uploads = null;
            t.TextureTask = null;
            return true;
        }

        /// <summary>
        ///  Lets go of the transfer's panel work: a decode still running stops, and what was decoded
        ///  ahead is released once the tasks still running have ended.
        /// </summary>
        private static void LetGoOfPanel(Transfer t)
        {
            // Set first, so a running decode sees it and stops before more is decoded.
            t.Abandoned = true;
            // Only the tasks still running are collected, after which the upload queue is dropped.
            Task[] running = new[] { t.PanelObjects, t.TextureTask }.Where(w => w != null && !w.IsCompleted).ToArray();
            t.Uploads = null;
            t.TextureTask = null;
            if (running.Length != 0)
            {
                // The release waits until the running tasks end, so what they decode before
                // noticing Abandoned is freed too.
                Task.WhenAll(running).ContinueWith(stopped => LibRender2.Textures.TextureManager.ReleasePreDecoded(t, out long _));
                return;
            }
            LibRender2.Textures.TextureManager.ReleasePreDecoded(t, out long _);
        }

        /// <summary>
        ///  Puts the prepared cab in — or moves the player into the section's cars — and reports the
        ///  completed transfer.
        /// </summary>
        private static void Apply(Transfer t)
        {
            // Frees any predecoded textures still held for this transfer, such as panel2.cfg
            // images decoded ahead, before the cab goes in.
            LibRender2.Textures.TextureManager.ReleasePreDecoded(t, out long _);
            TrainBase train = t.Train;
            TrainBase section = t.Section;
            // The target's index in the train that holds it now, taken before the cab change
            // alters the cars.
            int carIndex = Array.IndexOf((section ?? train).Cars, t.Car);
            // Captured before the change, so the note can name the cab that was driven from.
            string previous = train.DriverCar >= 0 && train.DriverCar < train.Cars.Length
                ? ConsistControls.CarLabel(train, train.DriverCar) : "?";
            string previousFolder = CarGrouping.ModelOf(train.TrainFolder);
            // Both calls return the plugin the train ran before. A section transfer also takes the
            // section's cars into the player's train.
            global::TrainManager.SafetySystems.Plugin old = section != null
                ? train.TakeSection(section, carIndex, t.Fitting) : train.PutInCab(carIndex, t.Fitting, true);
            if (section != null)
            {
                // The server learns of the section move, with the grant it answers.
                ConsistChanges.ReportTransferred(Program.Connection, train, section, t.SectionId, t.Granted);
                leftByTransfer = true;
                leftUnixMs = MultiplayerClock.NowUnixMs;
                // An override on the section just entered no longer applies.
                if (sectionOverride != null && sectionOverride.SectionId == t.SectionId)
                {
                    sectionOverride = null;
                }
            }
            if (!string.IsNullOrEmpty(t.Fitting.PanelFile))
            {
                // Recorded per car so Fitted and Describe can name this panel later.
                PanelOf[t.Car] = t.Fitting.PanelFile;
            }
            // Unloaded only when it is not still the train's plugin, which is the case when the
            // same-folder rule kept it running.
            if (old != null && old != train.Plugin)
            {
                // The plugin given up is unloaded off the main thread.
                Task.Run(delegate
                {
                    try
                    {
                        old.Unload();
                    }
                    catch
                    {
                        // a plugin that cannot unload has nothing the game could do about it
                    }
                });
            }
            ShowCab(train);
            // Each enabled input device plugin that drives trains gets the new vehicle specs.
            for (int i = 0; i < InputDevicePlugin.AvailablePluginInfos.Count; i++)
            {
                if (InputDevicePlugin.AvailablePluginInfos[i].Status == InputDevicePlugin.PluginInfo.PluginStatus.Enable)
                {
                    ITrainInputDevice device = InputDevicePlugin.AvailablePlugins[i] as ITrainInputDevice;
                    if (device != null)
                    {
                        device.SetVehicleSpecs(train.GetVehicleSpecs());
                    }
                }
            }
            // The hold is lifted, and the driver must return the handles to neutral before driving
            // on.
            train.MultiplayerCabHold = null;
            train.MultiplayerAwaitingNeutral = true;
            string note = Fitted(train, t.CarName, previous, previousFolder);
            if (section != null)
            {
                note = "moved into " + SectionName(t.SectionId) + "'s cars, " + note + " " + SectionName(t.SectionId)
                    + " is now the cars left (" + ConsistChanges.FoldersOf(section) + "), standing secured.";
            }
            // DateTime ticks are 100 ns, so dividing by 10000 gives milliseconds: 25,000,000 ticks
            // is 2500 ms.
            double ms = (DateTime.UtcNow.Ticks - t.StartedTicks) / 10000.0;
            // Cleared before reporting, so a done callback may start a new transfer.
            current = null;
            Note(t, CabTransferState.Completed, note);
            Log("cab transfer #" + t.Serial + " completed in " + ms.ToString("0", CultureInfo.InvariantCulture) + " ms: " + note);
            MultiplayerTestMetrics.Emit("cab_transfer",
                ("serial", t.Serial), ("state", "completed"), ("trigger", t.Trigger.ToString()), ("by", t.By),
                ("car", carIndex), ("key", t.CarKey), ("folder", CarGrouping.ModelOf(train.TrainFolder)),
                ("ms", ms), ("note", note), ("section", t.SectionId), ("cars", train.Cars.Length),
                ("sectionCars", section?.Cars?.Length ?? 0), ("plugin", train.Plugin?.PluginTitle ?? string.Empty),
                ("panel", t.Fitting.PanelFile ?? string.Empty));
            Told(t, true, null, note);
        }

        /// <summary>What a completed transfer says of the cab the train is now driven from.</summary>
        private static string Fitted(TrainBase train, string car, string previous, string previousFolder)
        {
            // The panel a transfer fitted to the driver's car, otherwise the train folder's own
            // panel file.
            string panel = PanelOf.TryGetValue(train.Cars[train.DriverCar], out string known)
                ? known : PanelFileOf(train.TrainFolder, null);
            // Lists the distinct car folders, compared case-insensitively, of cars not on the
            // cab's trainline.
            string towed = string.Join(", ", train.Cars
                .Where(c => c != null && !c.OnCabTrainline)
                .Select(c => c.FolderOfCar)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Select(f => CarGrouping.ModelOf(f)));
            return "now driven from car " + car + "'s cab (" + CarGrouping.ModelOf(train.TrainFolder) + ", looking "
                + (train.MultiplayerRunsDown ? "down" : "up") + " the train), was car " + previous + " ("
                + previousFolder + "): its panel " + panel + ", plugin " + (train.Plugin?.PluginTitle ?? "none") + ", "
                + train.Handles.Power.MaximumNotch + " power / " + train.Handles.Brake.MaximumNotch + " brake notches ("
                + train.Handles.HandleType + ")" + (towed.Length > 0 ? "; towed off its trainline: " + towed : string.Empty) + ".";
        }

        /// <summary>
        ///  Gives a transfer up: the train stays on the cab it had, on its emergency brake, and a
        ///  plugin prepared for the new cab is unloaded.
        /// </summary>
        private static void Fail(Transfer t, string reason)
        {
            // Clears current only when this transfer is the current one.
            if (current == t)
            {
                current = null;
            }
            TrainBase train = t.Train;
            if (train != null)
            {
                train.MultiplayerCabHold = null;
                // The cause is noted before the brake is applied. A brake the driver already holds
                // is left alone.
                EmergencyBrakeMonitor.Noting(train, EmergencyBrakeCause.CabTransfer);
                if (train.Handles.EmergencyBrake != null && !train.Handles.EmergencyBrake.Driver)
                {
                    train.Handles.EmergencyBrake.Apply();
                }
                // Like Apply, the driver must bring the handles to neutral before driving again.
                train.MultiplayerAwaitingNeutral = true;
            }
            LetGoOfPanel(t);
            // Either the plugin Prepare loaded, or the task still loading one. Waiting on the
            // task's Result happens off the frame thread, inside the unload task.
            global::TrainManager.SafetySystems.Plugin prepared = t.Fitting?.Plugin;
            Task<PluginLoad> loading = t.PluginTask;
            if (prepared != null || loading != null)
            {
                // Unloaded off the main thread.
                Task.Run(delegate
                {
                    try
                    {
                        (prepared ?? loading?.Result?.Plugin)?.Unload();
                    }
                    catch
                    {
                        // a plugin that cannot unload has nothing the game could do about it
                    }
                });
            }
            // The failure is recorded as Refused, the same state a request turned down at once
            // gets.
            Note(t, CabTransferState.Refused, reason);
            Log("cab transfer #" + t.Serial + " FAILED: " + reason + " The train stays on the cab it had, secured.");
            Told(t, false, reason, null);
        }

        /// <summary>The other section of the player's own train, when the train has one: a detached
        /// train this game hosts for the player, the highest id where there are several.</summary>
        internal static int OtherSectionId()
        {
            Connection connection = Program.Connection;
            if (connection?.Data == null)
            {
                return -1;
            }
            int own = connection.Data.ID;
            int otherId = -1;
            // A hosted train counts when announced as detached, with this player as both parent
            // and host, and with cars. With ids 12 and 15 both qualifying, 15 is returned.
            foreach (KeyValuePair<int, TrainBase> hosted in connection.OperatorsTrain)
            {
                HeldTrainData announced = HeldTrains.Announced(hosted.Key);
                if (announced != null && announced.Detached && announced.ParentId == own
                    && announced.HostId == own && hosted.Value?.Cars != null && hosted.Key > otherId)
                {
                    otherId = hosted.Key;
                }
            }
            return otherId;
        }

        /// <summary>
        /// -1, as OtherSectionId returns when there is none, yields null rather than a lookup.
        /// </summary>
        private static TrainBase SectionTrain(int sectionId) =>
            sectionId < 0 ? null : ConsistControls.HostedTrain(Program.Connection, sectionId);

        /// <summary>The section's cabs.</summary>
        internal static List<CabSeat> SectionCabs(int sectionId) => SectionTrain(sectionId)?.CabSeats() ?? new List<CabSeat>();

        /// <summary>What the player calls the section.</summary>
        internal static string SectionName(int sectionId)
        {
            HeldTrainData data = HeldTrains.Announced(sectionId);
            // The announced display name, otherwise the standard detached-consist name for the id.
            return string.IsNullOrEmpty(data?.DisplayName)
                ? HeldTrainDisplayName.ForDetachedConsist(sectionId) : data.DisplayName;
        }

        /// <summary>
        ///  Why the player's train cannot change cabs while a recoupling of it is active, or null.
        /// </summary>
        private static string RecouplingInHand(TrainBase train)
        {
            Connection connection = Program.Connection;
            // Only the player's own train is subject to the recoupling check.
            if (connection?.Data == null || train != TrainManagerBase.PlayerTrain)
            {
                return null;
            }
            RecoupleData recoupleData = RecoupleProcedure.Of(connection.Data.ID);
            return recoupleData != null && RecoupleRules.IsActive(recoupleData.Status)
                ? SectionRules.RecouplingInHand(recoupleData.Serial) : null;
        }

        /// <summary>
        ///  Asks to move the player into the section's cars: refused locally where the state is this
        ///  game's to judge, otherwise asked of the server. Which cab is worked out only once the
        ///  other train stands.
        /// </summary>
        internal static string RequestSection(int sectionId, int carKey, string by)
        {
            TrainBase train = TrainManagerBase.PlayerTrain;
            Connection connection = Program.Connection;
            TrainBase other = SectionTrain(sectionId);
            string sectionName = SectionName(sectionId);
            string refused = null;
            string recoupling;
            // The checks run in this order, and the first one that fails gives the refusal.
            if (train?.Cars == null || connection?.Data == null)
            {
                refused = "There is no train to move from.";
            }
            else if (current != null || asking != null)
            {
                refused = "A cab transfer is already under way on this train: wait for it to finish.";
            }
            else if ((recoupling = RecouplingInHand(train)) != null)
            {
                refused = recoupling;
            }
            else if (other == null)
            {
                refused = sectionName + " is not a section of your train this game has.";
            }
            else if (!train.StandsSecuredForCabSwitch(out string playerBlocker))
            {
                // The player's train must stand secured. Moving gets its own wording; any other
                // blocker is explained as brakes and power.
                refused = playerBlocker == "moving"
                    ? SectionRules.PlayerMoving(train.CurrentSpeed)
                    : "Both sections must stand secured: apply the emergency brake or the full service brake, "
                    + "power off, before changing sections.";
            }
            else if (Math.Abs(other.CurrentSpeed) >= 0.05)
            {
                refused = SectionRules.SectionMoving(sectionName, other.CurrentSpeed);
            }
            if (refused != null)
            {
                MultiplayerMessages.Show("Section transfer refused: " + refused, OpenBveApi.Colors.MessageColor.Orange);
                Log("the player's section transfer into train " + sectionId + " is refused here: " + refused);
                MultiplayerTestMetrics.Emit("section_transfer_refused",
                    ("section", sectionId), ("by", "game"), ("reason", refused));
                return refused;
            }
            // Set before sending, so the answer or grant can be matched against this id.
            asking = new Asked { RequestId = ++lastAsking, SectionId = sectionId, CarKey = carKey, At = DateTime.UtcNow };
            // Value 1 marks a player's own request. SectionGranted clears asking only for a grant
            // with Value 1, and treats Value 2 as a dispatcher's.
            connection.SendData(PacketBuilder.Init().SetType(PacketType.CONSIST_CONTROL_COMMAND).AddData(new ConsistControlCommandData
                {
                    Kind = ConsistControlKind.TransferSection, RequestId = asking.RequestId,
                    TrainId = connection.Data.ID, OtherId = sectionId, FrontCar = carKey,
                    By = by ?? string.Empty, ConsistSequence = train.MultiplayerConsistSequence,
                    Value = 1, UnixMs = MultiplayerClock.NowUnixMs
                }).Build());
            MultiplayerMessages.ShowBriefly("Asking to move into " + sectionName + "…", OpenBveApi.Colors.MessageColor.White);
            Log("the player asked to be moved into " + sectionName + " (train " + sectionId + ")"
                + (carKey >= 0 ? ", the cab of car key " + carKey : ", its cab automatic")
                + " (request " + asking.RequestId + "); asking the server.");
            MultiplayerTestMetrics.Emit("section_transfer_asked",
                ("section", sectionId), ("request", asking.RequestId), ("carKey", carKey));
            return null;
        }

        /// <summary>The server's answer to the player's own request; a refusal is told.</summary>
        internal static void SectionAnswered(ConsistControlCommandData result)
        {
            // Answers to any request but the pending one are ignored.
            if (result == null || asking == null || result.RequestId != asking.RequestId)
            {
                return;
            }
            Asked refused = asking;
            asking = null;
            // An accepted request needs nothing more here; this method only reports refusals.
            if (result.Done)
            {
                return;
            }
            string why = string.IsNullOrEmpty(result.Refusal) ? "Refused." : result.Refusal;
            TrainBase train = TrainManagerBase.PlayerTrain;
            if (train != null)
            {
                // Recorded for Describe under a fresh serial. Told is not called, so no
                // CabTransfer report goes to the server.
                Note(new Transfer
                {
                    Serial = ++lastSerial, Trigger = CabTransferTrigger.Player, By = OwnName(), Train = train,
                    CarKey = refused.CarKey, SectionId = refused.SectionId
                }, CabTransferState.Refused, why);
            }
            MultiplayerMessages.Show("Section transfer refused: " + why, OpenBveApi.Colors.MessageColor.Orange);
            Log("the server refused the player's section transfer into train " + refused.SectionId
                + " (request " + refused.RequestId + "): " + why);
            MultiplayerTestMetrics.Emit("section_transfer_refused", ("section", refused.SectionId),
                ("by", "server"), ("reason", why), ("request", refused.RequestId));
        }

        /// <summary>
        ///  The server's grant to move the player's train into the section's cars: local preconditions
        ///  refused as in RequestSection, then the same staged transfer, the grant answered afterwards.
        /// </summary>
        internal static void SectionGranted(Connection connection, ConsistControlCommandData granted)
        {
            if (granted == null || connection?.Data == null)
            {
                return;
            }
            // Only a grant of the player's own pending request clears asking. A dispatcher's grant
            // leaves a pending request in place.
            if (asking != null && granted.RequestId == asking.RequestId && granted.Value == 1)
            {
                asking = null;
            }
            TrainBase train = TrainManagerBase.PlayerTrain;
            TrainBase other = SectionTrain(granted.OtherId);
            string sectionName = SectionName(granted.OtherId);
            CabTransferTrigger trigger = granted.Value == 2
                ? CabTransferTrigger.Dispatcher : CabTransferTrigger.Player;
            // A player grant keeps its By as sent, or the player's own name. A dispatcher's is
            // passed through attribution.
            string by = trigger == CabTransferTrigger.Player
                ? granted.By ?? OwnName() : PlayerName.Attribution(granted.By) ?? string.Empty;
            string refused = null;
            // Unlike RequestSection, a pending request is not a reason to refuse here. The other
            // section's standing is left to SectionReady.
            if (train?.Cars == null || granted.TrainId != connection.Data.ID)
            {
                refused = "Transfer Player to Section is for a player's train: that train is not one here, or "
                    + "its player's game has not reported it.";
            }
            else if (current != null)
            {
                refused = "A cab transfer is already under way on this train: wait for it to finish.";
            }
            else if (other == null)
            {
                refused = sectionName + " is not a train this game has: its cars cannot be moved into.";
            }
            else if (!train.StandsSecuredForCabSwitch(out string blocker))
            {
                refused = blocker == "moving"
                    ? SectionRules.PlayerMoving(train.CurrentSpeed)
                    : "Both sections must stand secured: the player's train is not on its emergency brake or "
                    + "full service brake with the power off.";
            }
            int serial = ++lastSerial;
            if (refused != null)
            {
                // Carrying the grant lets Told answer the server through AnswerSection.
                Transfer refusedOne = new Transfer
                {
                    Serial = serial, Trigger = trigger, By = by, Train = train, CarKey = granted.FrontCar,
                    SectionId = granted.OtherId, Granted = granted
                };
                if (train != null)
                {
                    Note(refusedOne, CabTransferState.Refused, refused);
                }
                Log("section transfer #" + serial + " into " + sectionName + " (" + trigger + ", " + by
                    + ") is refused here: " + refused);
                Told(refusedOne, false, refused, null);
                return;
            }
            // Car and Folder stay unset. SectionReady fills them in once the section stands, using
            // AskedKey.
            current = new Transfer
            {
                Serial = serial, Trigger = trigger, By = by, Train = train,
                Section = other, SectionId = granted.OtherId,
                SectionSequence = other.MultiplayerConsistSequence, AskedKey = granted.FrontCar,
                CarKey = granted.FrontCar, CarName = sectionName,
                ConsistSequence = train.MultiplayerConsistSequence, Granted = granted,
                StartedTicks = DateTime.UtcNow.Ticks
            };
            // Only the player's train is held here. The section's standing is waited for in
            // SectionReady.
            train.MultiplayerCabHold = MultiplayerHandleHold.Secured();
            Note(current, CabTransferState.InProgress, "Moving into " + sectionName + ": both sections held secured.");
            Log("section transfer #" + serial + " (" + trigger + ", " + by + ") into " + sectionName + " (train "
                + granted.OtherId + ", " + ConsistChanges.FoldersOf(other)
                + ") pending: both sections held secured.");
            MultiplayerTestMetrics.Emit("cab_transfer",
                ("serial", serial), ("state", "pending"), ("trigger", trigger.ToString()), ("by", by),
                ("section", granted.OtherId), ("key", granted.FrontCar));
        }

        /// <summary>True once the section of a section transfer stands with nobody at its controls
        /// and its cab has been chosen; the transfer fails where it does not stand in time or has no
        /// cab to give.</summary>
        private static bool SectionReady(Transfer t)
        {
            // Waits on the held-train state. After SectionReadySeconds (20 s) of total transfer
            // time, the transfer fails.
            if (!HeldTrains.IsStanding(t.SectionId))
            {
                if (t.Seconds > SectionReadySeconds)
                {
                    Fail(t, SectionName(t.SectionId) + " was not standing secured with nobody at its controls within "
                        + SectionReadySeconds.ToString("0", CultureInfo.InvariantCulture) + " s.");
                }
                return false;
            }
            // Once chosen, the cab is not recomputed on later frames.
            if (t.Car != null)
            {
                return true;
            }
            TrainBase section = t.Section;
            string how;
            // The cab is chosen with the player's running direction and the key asked for, -1
            // meaning any; how explains the choice or why there is none.
            int key = SectionRules.SectionCab(section.CabSeats().Select(s => new LocationCab
            {
                CarKey = s.CarKey, FacesDown = s.FacesDown, Leading = s.Leading
            }).ToList(), t.Train.MultiplayerRunsDown, t.AskedKey, out how);
            int carIndex = key < 0 ? -1 : Array.FindIndex(section.Cars, c => c != null && c.CarKey == key);
            if (carIndex < 0)
            {
                Fail(t, SectionName(t.SectionId) + ": " + how + ".");
                return false;
            }
            string label = ConsistControls.CarLabel(section, carIndex);
            // The section's own cab-switch rules still apply to the chosen car.
            string refusal = section.CabSwitchRefusal(carIndex, "car " + label);
            if (refusal != null)
            {
                Fail(t, SectionName(t.SectionId) + ": " + refusal);
                return false;
            }
            t.Car = section.Cars[carIndex];
            t.CarKey = t.Car.CarKey;
            t.CarName = label;
            // The folder is resolved only now, since the target car was unknown until this point.
            t.Folder = ResolveFolder(t.Car.FolderOfCar, t.Train);
            Log("section transfer #" + t.Serial + ": " + SectionName(t.SectionId)
                + " stands secured; its cab is car " + label + "'s ("
                + CarGrouping.ModelOf(t.Folder) + ", " + how + ").");
            return true;
        }

        /// <summary>What the server hears back of its grant.</summary>
        private static void AnswerSection(ConsistControlCommandData granted, string refusal, string note)
        {
            // Done is true exactly when there is no refusal. The grant's ids and Value are echoed
            // back.
            Program.Connection?.SendData(PacketBuilder.Init().SetType(PacketType.CONSIST_CONTROL_COMMAND).AddData(new ConsistControlCommandData
            {
                Kind = ConsistControlKind.Result, ResultOf = ConsistControlKind.TransferSection,
                RequestId = granted.RequestId, TrainId = granted.TrainId, OtherId = granted.OtherId,
                FrontCar = granted.FrontCar, Value = granted.Value, By = granted.By, Done = refusal == null,
                Refusal = refusal ?? string.Empty, Note = note ?? string.Empty
            }).Build());
        }

        /// <summary>
        ///  A notice from the server about the other section of the player's train: locks, its run
        ///  leaving or arriving, shown to the player where it concerns them.
        /// </summary>
        internal static void SectionNoticed(Connection connection, ConsistControlCommandData notice)
        {
            // Notices about any train but this player's are ignored.
            if (notice == null || connection?.Data == null || notice.TrainId != connection.Data.ID)
            {
                return;
            }
            SectionEvent eventKind = (SectionEvent)notice.Value;
            switch (eventKind)
            {
                case SectionEvent.OverrideGiven:
                    // The override lasts 10 × 60 × 1000 = 600000 ms from the notice's own time.
                    sectionOverride = new Override
                    {
                        SectionId = notice.OtherId,
                        By = PlayerName.Attribution(notice.By) ?? string.Empty,
                        UnixMs = notice.UnixMs,
                        ExpiresUnixMs = notice.UnixMs + 10 * 60L * 1000L
                    };
                    break;
                // A split leaves the section behind, not by a transfer, so the time stored is the
                // split's.
                case SectionEvent.Split:
                    leftByTransfer = false;
                    leftUnixMs = notice.UnixMs;
                    break;
                case SectionEvent.OverrideLapsed:
                case SectionEvent.OverrideRevokedNotified:
                case SectionEvent.Transferred:
                    sectionOverride = null;
                    break;
            }
            // A Transferred notice clears the override and the left-section record together.
            if (eventKind == SectionEvent.Transferred)
            {
                leftByTransfer = false;
                leftUnixMs = 0;
            }
            // Only lock, override and transfer notices are shown. Locked and revoked notices show
            // in orange, the others in green.
            if (eventKind == SectionEvent.Locked || eventKind == SectionEvent.Unlocked
                || eventKind == SectionEvent.OverrideGiven || eventKind == SectionEvent.OverrideLapsed
                || eventKind == SectionEvent.OverrideRevokedNotified || eventKind == SectionEvent.Transferred)
            {
                MultiplayerMessages.Show(notice.Note, eventKind == SectionEvent.Locked
                    || eventKind == SectionEvent.OverrideRevokedNotified
                    ? OpenBveApi.Colors.MessageColor.Orange : OpenBveApi.Colors.MessageColor.Green);
            }
            Log("section notice (" + eventKind + ") for the player's train, about train " + notice.OtherId + ": "
                + notice.Note);
            MultiplayerTestMetrics.Emit("section_notice", ("event", eventKind.ToString()),
                ("section", notice.OtherId), ("by", notice.By ?? string.Empty), ("note", notice.Note ?? string.Empty));
        }

        /// <summary>
        ///  After a split that took the player's cab away: the train is held on its emergency brake,
        ///  and once it stands it is moved to a cab of the cars it kept.
        /// </summary>
        internal static void AfterCabCutOff(TrainBase train)
        {
            if (train == null || train != TrainManagerBase.PlayerTrain)
            {
                return;
            }
            // The flag is consumed, so a further call only repeats the hold.
            train.MultiplayerCabCutOff = false;
            EmergencyBrakeMonitor.Noting(train, EmergencyBrakeCause.CabTransfer);
            if (train.Handles.EmergencyBrake != null && !train.Handles.EmergencyBrake.Driver)
            {
                train.Handles.EmergencyBrake.Apply();
            }
            train.MultiplayerAwaitingNeutral = true;
            // Arms FitKeptSection, starting with zero seconds and no attempt made.
            autoCab = train;
            autoCabSeconds = 0;
            autoCabAsked = false;
            Log("the split took the player's cab away with the cars cut off: the train kept ("
                + ConsistChanges.FoldersOf(train) + ", " + CarGrouping.ModelOf(train.TrainFolder)
                + "'s systems, plugin of " + CarGrouping.ModelOf(train.PluginFolder)
                + ") stands on its emergency brake for the cab of its own cars.");
            MultiplayerMessages.Show("Your cab went with the cars cut off: you are being moved to a cab of the cars you keep.", OpenBveApi.Colors.MessageColor.Orange);
        }

        /// <summary>
        ///  Once the cars kept after a split stand, asks for a transfer to the cab chosen for them.
        /// </summary>
        private static void FitKeptSection(double elapsed)
        {
            TrainBase train = autoCab;
            // Counts even on frames where the train still moves, so the 180 s runs from the split.
            autoCabSeconds += elapsed;
            // The attempt is dropped when the train is gone, no longer the player's, or has
            // already been tried.
            if (train?.Cars == null || train != TrainManagerBase.PlayerTrain || autoCabAsked)
            {
                autoCab = null;
                return;
            }
            // Still moving: wait, and give up silently apart from the log once KeptSectionSeconds
            // (180 s) have passed.
            if (Math.Abs(train.CurrentSpeed) >= 0.05)
            {
                if (autoCabSeconds > KeptSectionSeconds)
                {
                    autoCab = null;
                    Log("the kept section never stood within " + KeptSectionSeconds
                        .ToString("0", CultureInfo.InvariantCulture) + " s: no cab fitted.");
                }
                return;
            }
            // Disarmed before the attempt, so this runs at most once per split.
            autoCabAsked = true;
            autoCab = null;
            List<LocationCab> seen = train.CabSeats().Select(s => new LocationCab
            {
                CarKey = s.CarKey, FacesDown = s.FacesDown, Leading = s.Leading
            }).ToList();
            // No key is asked for, so the cab is chosen from the train's direction and its leading
            // seats alone.
            int key = SectionRules.SectionCab(seen, train.MultiplayerRunsDown, -1, out string how);
            int carIndex = key < 0 ? -1 : Array.FindIndex(train.Cars, c => c != null && c.CarKey == key);
            MultiplayerTestMetrics.Emit("kept_section_cab", ("key", key), ("car", carIndex), ("how", how),
                ("folder", CarGrouping.ModelOf(train.TrainFolder)), ("pluginFolder", CarGrouping.ModelOf(train.PluginFolder)));
            if (carIndex < 0)
            {
                // A record only to report that no cab exists. It goes through Note and Told like
                // any refusal.
                Transfer refused = new Transfer { Serial = ++lastSerial, Trigger = CabTransferTrigger.Automatic, By = "the split", Train = train, CarKey = -1, CarName = "none" };
                string reason = "The cars kept after the split have no cab at either end to drive them from ("
                    + how + "): the train stands secured.";
                Note(refused, CabTransferState.Refused, reason);
                Log("cab transfer #" + refused.Serial + " FAILED: " + reason);
                MultiplayerMessages.Show(reason, OpenBveApi.Colors.MessageColor.Orange);
                Told(refused, false, reason, null);
                return;
            }
            Log("the kept section's cab: car " + ConsistControls.CarLabel(train, carIndex) + " (" + how + ").");
            // As an Automatic transfer, Told shows the player nothing, so this callback shows the
            // outcome instead.
            Request(train, carIndex, CabTransferTrigger.Automatic, "the split", (done, text) =>
            {
                MultiplayerMessages.Show(done ? "Cab changed: " + text : "No cab could be fitted: " + text + " The train stands secured.",
                    done ? OpenBveApi.Colors.MessageColor.Green : OpenBveApi.Colors.MessageColor.Orange);
            }, null);
        }

        /// <summary>
        ///  The section part of the player's report: which section the player's train stands in, the
        ///  other section's name, cars and controller, and its lock state.
        /// </summary>
        private static void DescribeSection(TrainBase train, PlayerLocationData d)
        {
            Connection connection = Program.Connection;
            int otherId = OtherSectionId();
            TrainBase other = SectionTrain(otherId);
            HeldTrainData announced = otherId >= 0 ? HeldTrains.Announced(otherId) : null;
            // Mixed when the cars come from more than one origin scope, or when the train carries
            // foreign cars.
            bool foreign = train.Cars.Select(c => c != null ? c.OriginScope : 0).Distinct().Count() > 1
                || train.HasForeignCars;
            // Without an announced other section, only Home or Mixed is reported. A recoupling
            // still shows as a lock.
            if (announced == null || other == null)
            {
                d.Section = foreign ? PlayerSection.Mixed : PlayerSection.Home;
                d.SectionSwitching = SectionRules.SwitchingText(false, SectionLockState.None,
                    SectionController.Nobody, RecouplingInHand(train) != null, null);
                if (RecouplingInHand(train) != null)
                {
                    d.SectionLock = SectionLockState.LockedByAiTfo;
                }
                return;
            }
            // Which section the player stands in is judged from the two trains' front car
            // positions.
            d.Section = SectionRules.SectionOf(train.FrontCarTrackPosition, other.FrontCarTrackPosition);
            d.OtherSectionId = otherId;
            SectionController holder = SectionRules.ControllerOf(announced.DetachedStatus, announced.TakeoverMode);
            RecoupleData recoupleData = connection?.Data != null ? RecoupleProcedure.Of(connection.Data.ID) : null;
            bool recoupling = recoupleData != null && RecoupleRules.IsActive(recoupleData.Status);
            // A recoupling locks the section, whoever controls it.
            if (recoupling)
            {
                d.SectionLock = SectionLockState.LockedByAiTfo;
            }
            else if (SectionRules.Locks(holder))
            {
                // An override counts only for this section and only until it expires. It then
                // reports who authorised it and when, in place of the lock's holder.
                bool overridden = sectionOverride != null && sectionOverride.SectionId == otherId
                    && sectionOverride.ExpiresUnixMs > MultiplayerClock.NowUnixMs;
                d.SectionLock = overridden ? SectionLockState.OverrideAuthorized : SectionLockState.LockedByAiTfo;
                d.SectionLockBy = overridden ? sectionOverride.By
                    : SectionRules.LockWords(holder, announced.TakeoverMode);
                d.SectionLockUnixMs = overridden ? sectionOverride.UnixMs : announced.TakeoverUnixMs;
                d.SectionLockAssignedBy = announced.TakeoverBy ?? string.Empty;
                d.OverrideExpiresUnixMs = overridden ? sectionOverride.ExpiresUnixMs : 0;
            }
            d.PreviousSectionName = SectionName(otherId);
            d.PreviousSectionModel = ConsistChanges.FoldersOf(other);
            d.PreviousSectionCars = ConsistChanges.MapOf(other);
            d.PreviousSectionController = holder;
            // A controller name is given only while the holder locks the section or control is
            // being requested.
            d.PreviousSectionControllerName = SectionRules.Locks(holder) || holder == SectionController.Requested
                ? TakeoverRules.Controller(announced.TakeoverMode) : string.Empty;
            d.PreviousSectionLeftByTransfer = leftByTransfer;
            d.PreviousSectionUnixMs = leftUnixMs;
            d.SectionSwitching = SectionRules.SwitchingText(true, d.SectionLock, holder,
                recoupling, sectionOverride?.By);
        }

        private static void Note(Transfer t, CabTransferState state, string reason)
        {
            // The state is set on the transfer even when there is no train to record it against.
            t.State = state;
            if (t.Train == null)
            {
                return;
            }
            // Only the latest transfer per train is kept, replacing any earlier record.
            LastOf[t.Train] = new Last
            {
                State = state, Serial = t.Serial, Trigger = t.Trigger, CarKey = t.CarKey,
                By = t.By ?? string.Empty, UnixMs = MultiplayerClock.NowUnixMs, Reason = reason ?? string.Empty,
                SectionId = t.SectionId
            };
            // Flags the position sender to send an update, so the new state reaches the server.
            TrainPositionSender.NeedToUpdateForNewOperator = true;
        }

        /// <summary>
        ///  Tells how a transfer went: the player, the server, and whoever asked for it.
        /// </summary>
        private static void Told(Transfer t, bool done, string refusal, string note)
        {
            // An automatic transfer is not shown to the player here.
            if (t.Trigger != CabTransferTrigger.Automatic)
            {
                MultiplayerMessages.Show(done ? "Cab changed: " + note : "Cab change refused: " + refusal,
                    done ? OpenBveApi.Colors.MessageColor.Green : OpenBveApi.Colors.MessageColor.Orange);
            }
            if (!done)
            {
                MultiplayerTestMetrics.Emit("cab_transfer", ("serial", t.Serial), ("state", "failed"),
                    ("trigger", t.Trigger.ToString()), ("by", t.By), ("key", t.CarKey), ("reason", refusal ?? string.Empty));
            }

            Connection connection = Program.Connection;
            if (connection?.Data != null)
            {
                // The player's train is reported under the connection's id, and any other train
                // under the id ConsistControls gives it.
                int trainId = t.Train == TrainManagerBase.PlayerTrain ? connection.Data.ID : ConsistControls.IdOf(t.Train);
                // Sent for every outcome, with the serial as RequestId and the trigger as a byte
                // in Value.
                connection.SendData(PacketBuilder.Init().SetType(PacketType.CONSIST_CONTROL_COMMAND).AddData(new ConsistControlCommandData
                    {
                        Kind = ConsistControlKind.CabTransfer, RequestId = t.Serial, TrainId = trainId,
                        FrontCar = t.CarKey, Value = (byte)t.Trigger, By = t.By ?? string.Empty, Done = done,
                        Refusal = refusal ?? string.Empty, Note = note ?? string.Empty, OtherId = t.SectionId
                    }).Build());
                // The dispatcher's request and the server's grant are answered only when a
                // connection exists, while Done is called regardless.
                if (t.Remote != null)
                {
                    Answer(t.Remote, done ? null : refusal, note);
                }
                if (t.Granted != null)
                {
                    AnswerSection(t.Granted, done ? null : refusal, note);
                }
            }
            // The callback gets the note on success and the refusal on failure.
            t.Done?.Invoke(done, done ? note : refusal);
        }

        /// <summary>
        ///  Answers a dispatcher's Select Operating Cab.
        /// </summary>
        private static void Answer(ConsistControlCommandData asked, string refusal, string note)
        {
            // Done is true exactly when there is no refusal, echoing the request's ids and its By.
            Program.Connection?.SendData(PacketBuilder.Init().SetType(PacketType.CONSIST_CONTROL_COMMAND).AddData(new ConsistControlCommandData
                {
                    Kind = ConsistControlKind.Result, ResultOf = ConsistControlKind.SelectCab, RequestId = asked.RequestId,
                    TrainId = asked.TrainId, FrontCar = asked.FrontCar, By = asked.By,
                    Done = refusal == null, Refusal = refusal ?? string.Empty, Note = note ?? string.Empty
                }).Build());
        }

        private static void Log(string text) => Program.FileSystem.AppendToLogFile("multiplayer: " + text, true);

        private static string OwnName() => ConsistControls.OwnName();

        /// <summary>
        ///  Redraws the view from the active cab: the driver's car shows its interior and the others
        ///  are hidden, or the camera restriction is reset; the camera alignment is reset.
        /// </summary>
        private static void ShowCab(TrainBase train)
        {
            // Only the player's train's view is redrawn.
            if (train != TrainManagerBase.PlayerTrain)
            {
                return;
            }
            // In the interior views, the driver's car shows its interior and every other car is
            // hidden. Outside them, the camera restriction is switched on instead.
            bool insideCab = Program.Renderer.Camera.CurrentMode == CameraViewMode.Interior
                || Program.Renderer.Camera.CurrentMode == CameraViewMode.InteriorLookAhead;
            if (insideCab)
            {
                for (int c = 0; c < train.Cars.Length; c++)
                {
                    if (train.Cars[c] != null)
                    {
                        if (c == train.DriverCar)
                        {
                            train.Cars[c].ChangeCarSection(CarSectionType.Interior, false, false);
                        }
                        else
                        {
                            train.Cars[c].ChangeCarSection(CarSectionType.NotVisible, true, false);
                        }
                    }
                }
            }
            else
            {
                Program.Renderer.Camera.CurrentRestriction = CameraRestrictionMode.On;
            }

            // The camera alignment, its direction and its speed are all zeroed.
            Program.Renderer.Camera.Alignment = new CameraAlignment();
            Program.Renderer.Camera.AlignmentDirection = new CameraAlignment();
            Program.Renderer.Camera.AlignmentSpeed = new CameraAlignment();
            // The camera is placed on the camera car when that index is valid.
            if (train.CameraCar >= 0 && train.CameraCar < train.Cars.Length && train.Cars[train.CameraCar] != null)
            {
                train.Cars[train.CameraCar].UpdateCamera(null, 1.0);
            }
            if (insideCab)
            {
                World.InitializeCameraRestriction();
            }
            World.UpdateAbsoluteCamera(0.0);
            Program.Renderer.UpdateViewingDistances(Program.CurrentRoute.CurrentBackground.BackgroundImageDistance);
        }

        /// <summary>
        /// What a player's report shows of a train: its active cab, its cabs, panel and plugin, its
        /// last transfer, and for the player's own train its section.
        /// </summary>
        internal static PlayerLocationData Describe(TrainBase train, bool own)
        {
            if (train?.Cars == null || train.Cars.Length == 0)
            {
                return null;
            }
            // DriverCar is clamped into range, so -1 reads car 0 and an index past the end reads
            // the last car.
            int carIndex = Math.Max(0, Math.Min(train.DriverCar, train.Cars.Length - 1));
            CarBase car = train.Cars[carIndex];
            if (car == null)
            {
                return null;
            }
            // The player's car key and panel are filled in only for the player's own train, and
            // other trains get -1 and an empty panel. Section starts as Home or Mixed, and
            // DescribeSection refines it for the player's own train.
            PlayerLocationData d = new PlayerLocationData
            {
                PlayerCarKey = own ? car.CarKey : -1, ActiveCabKey = car.CarKey, ActiveCabFacesDown = train.MultiplayerRunsDown,
                Cabs = train.CabSeats().Select(s => new LocationCab
                {
                    CarKey = s.CarKey, FacesDown = s.FacesDown, Leading = s.Leading, Active = s.Active
                }).ToList(),
                Panel = own ? (PanelOf.TryGetValue(car, out string panel) ? panel
                    : PanelFileOf(train.TrainFolder, null)) : string.Empty,
                Plugin = train.Plugin?.PluginTitle ?? string.Empty,
                Section = train.Cars.Select(c => c != null ? c.OriginScope : 0).Distinct().Count() > 1
                    || train.HasForeignCars ? PlayerSection.Mixed : PlayerSection.Home
            };
            // The last transfer, refused or completed, as Note recorded it.
            if (LastOf.TryGetValue(train, out Last last))
            {
                d.Transfer = last.State;
                d.TransferSerial = last.Serial;
                d.TransferTrigger = last.Trigger;
                d.TransferCarKey = last.CarKey;
                d.TransferBy = last.By;
                d.TransferUnixMs = last.UnixMs;
                d.TransferReason = last.Reason;
                d.TransferSectionId = last.SectionId;
            }
            if (own)
            {
                DescribeSection(train, d);
            }
            return d;
        }

        /// <summary>
        /// Follows an AI train with foreign cars onto the cab leading the way it now runs, and
        /// reports it as a completed automatic transfer.
        /// </summary>
        internal static void FollowRunningDirection(int trainId, TrainBase train, bool down)
        {
            // Only trains carrying foreign cars are followed.
            if (train == null || !train.HasForeignCars)
            {
                return;
            }
            string folder = CarGrouping.ModelOf(train.TrainFolder);
            int restingCab = train.DriverCar;
            // A negative index means no cab is taken for that direction.
            int carIndex = train.FollowRunningDirectionCab(down);
            if (carIndex < 0)
            {
                // A log line appears only when no leading cab faces that way at all.
                if (!train.CabSeats().Any(s => s.Leading && s.FacesDown == down))
                {
                    Log("AI train " + trainId + " runs " + (down ? "down" : "up") + " the line with no cab leading that way: it stays driven from car "
                        + ConsistControls.CarLabel(train, restingCab) + ".");
                }
                return;
            }
            // A record for Note and Told only, never made current. Told reports it under the AI
            // train's id and shows the player nothing.
            Transfer t = new Transfer
            {
                Serial = ++lastSerial, Trigger = CabTransferTrigger.Automatic, By = "the AI", Train = train,
                Car = train.Cars[carIndex], CarKey = train.Cars[carIndex].CarKey,
                CarName = ConsistControls.CarLabel(train, carIndex), Folder = train.TrainFolder
            };
            string note = "AI train " + trainId + " runs " + (down ? "down" : "up") + " the line: driven from car " + t.CarName + "'s cab ("
                + CarGrouping.ModelOf(train.TrainFolder) + "), was car " + ConsistControls.CarLabel(train, restingCab) + " (" + folder + "), "
                + train.Handles.Power.MaximumNotch + " power / " + train.Handles.Brake.MaximumNotch + " brake notches.";
            Note(t, CabTransferState.Completed, note);
            Log(note);
            MultiplayerTestMetrics.Emit("cab_transfer", ("serial", t.Serial), ("state", "completed"), ("trigger", "Automatic"),
                ("trainId", trainId), ("car", carIndex), ("key", t.CarKey), ("folder", CarGrouping.ModelOf(train.TrainFolder)), ("note", note));
            Told(t, true, null, note);
        }

        /// <summary>
        /// The panel file a cab drives from: an interior file's own name, otherwise the first of the
        /// folder's usual panel names that is there (panel.xml, panel.animated.xml, panel.animated,
        /// panel2.cfg, panel.cfg), matched case-insensitively.
        /// </summary>
        internal static string PanelFileOf(string trainFolder, string interiorFile)
        {
            if (!string.IsNullOrEmpty(interiorFile))
            {
                // An interior file gives its own file name, whether or not it exists.
                return Path.GetFileName(interiorFile);
            }
            if (string.IsNullOrEmpty(trainFolder) || !Directory.Exists(trainFolder))
            {
                return string.Empty;
            }
            // The first name in this list that is present wins. A folder holding both Panel2.CFG
            // and panel.cfg gives "Panel2.CFG", with its own casing.
            string[] names = { "panel.xml", "panel.animated.xml", "panel.animated", "panel2.cfg", "panel.cfg" };
            for (int i = 0; i < names.Length; i++)
            {
                string name = names[i];
                // The folder is listed once per candidate name and compared case-insensitively, so
                // the real file's casing is returned.
                string[] cased = Directory.GetFiles(trainFolder)
                    .Where(f => string.Equals(Path.GetFileName(f), name, StringComparison.OrdinalIgnoreCase)).ToArray();
                if (cased.Length > 0)
                {
                    return Path.GetFileName(cased[0]);
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// A transfer's car folder as this game has it: where the folder does not exist, a folder of
        /// the same model name beside the player's train folder stands in when it exists.
        /// </summary>
        private static string ResolveFolder(string folder, TrainBase train)
        {
            if (string.IsNullOrEmpty(folder) || Directory.Exists(folder))
            {
                // An existing folder is kept, and a null one becomes empty.
                return folder ?? string.Empty;
            }
            // The player's train folder is preferred, and the transfer's train folder is used when
            // there is no player train.
            string playerFolder = TrainManagerBase.PlayerTrain?.TrainFolder ?? train?.TrainFolder;
            // Trailing separators are trimmed first, since Path.GetDirectoryName of a path ending
            // in a separator would return the folder itself rather than its parent.
            string parent = string.IsNullOrEmpty(playerFolder)
                ? null : Path.GetDirectoryName(playerFolder.TrimEnd('\\', '/'));
            // The candidate is the parent folder joined with CarGrouping.ModelOf of the folder
            // that does not exist.
            string candidate = parent == null ? null : Path.Combine(parent, CarGrouping.ModelOf(folder));
            if (candidate == null || !Directory.Exists(candidate))
            {
                // With no such folder beside the player's train, the original path is returned
                // unchanged.
                return folder;
            }
            return candidate;
        }
    }
}

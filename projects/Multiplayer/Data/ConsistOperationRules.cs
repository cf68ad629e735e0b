/*
 * Holds the fixed rules for consist operations: size caps, shared refusal texts, display labels,
 * validation, and plain-text descriptions of plans and requests. Every refusal method returns null
 * when the action may go ahead, or else the first reason it may not. CreateRefusal checks the
 * facts about the train first and then calls StepsRefusal for the plan's shape. AuthorizeRefusal
 * runs StepsRefusal again, and the other lifecycle refusals look only at the operation's status
 * and whether a cut or coupling is under way. The class keeps no state: the members are constants
 * and pure functions over the data they are given.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Multiplayer.Data
{
    public static class ConsistOperationRules
    {
        /// <summary>
        /// StepsRefusal enforces MaximumSteps and MaximumLegs, and CreateRefusal enforces
        /// MaximumRequests. A plan at exactly a cap passes; one over it is refused.
        /// </summary>
        public const int MaximumSteps = 16;
        public const int MaximumLegs = 8;
        public const int MaximumRequests = 32;
        public const int MaximumNotes = 24;
        public const int MaximumHistory = 32;
        public const int MaximumPathPoints = 64;
        public const int MaximumOnTheWire = 256;
        public const int MaximumFinished = 32;
        public const int MaximumRecoupleAttempts = 3;
        public const double StandWithinMetres = 15.0;
        public const double StandSeconds = 3.0;
        public const double ApproachStandOffMetres = 50.0;
        /// <summary>0.5 km/h, in metres per second.</summary>
        public const double StandingSpeed = 0.5 / 3.6;
        /// <summary>The target a Recouple step gives for the cars an earlier Uncouple step cuts off.</summary>
        public const int SeparatedTarget = -2;
        /// <summary>
        /// In milliseconds: 120,000 ms is two minutes.
        /// </summary>
        public const long LegTakeUpWithinMs = 120000;
        /// <summary>
        /// CreateRefusal returns NotAi and NoReport. Each lifecycle refusal returns NothingInHand
        /// when it is given no operation, though CreateRefusal has its own text for that.
        /// CreateRefusal returns PlayerPostControl when the plan would hand the train to a player
        /// afterwards.
        /// </summary>
        public const string NotAi = "An operation is for an AI, TFO or AI-TFO train the AI drives: a player's train is uncoupled and coupled by its player, or by Uncouple Consist and Connect.";
        public const string NoReport = "Nothing has been heard of where the train stands yet.";
        public const string NothingInHand = "There is no consist operation by that number.";
        public const string PlayerPostControl = "An operation's train is the AI's to the end: choose AI (Continue), TFO, AI-TFO or Hold after it.";

        /// <summary>
        /// The train a step designates: its own target, or the piece the nearest
        /// Uncouple step before it cuts off, once that piece carries a number.
        /// </summary>
        public static int TargetOf( ConsistOperationData op, int stepIndex )
        {
            // A missing step list or an index out of range gives -1, so callers can tell "no such
            // step" apart from an unresolved separated target (-2).
            if( op?.Steps == null || stepIndex < 0 || stepIndex >= op.Steps.Count ) return -1;
            int id = op.Steps[ stepIndex ].TargetId;
            // Any target other than SeparatedTarget is returned as it stands, including other
            // negative values.
            if( id != SeparatedTarget ) return id;
            // Only the nearest earlier Uncouple counts; the walk stops at the first one found. For
            // example, with steps [Move, Uncouple with SeparatedId 7, Recouple to -2],
            // TargetOf(op, 2) gives 7. While that SeparatedId is still negative, the result stays
            // -2.
            for( int step = stepIndex - 1; step >= 0; step-- )
            {
                // A null step gives null here, which is not Uncouple, so null steps are skipped
                // rather than ending the walk.
                if( op.Steps[ step ]?.Kind != ConsistStepKind.Uncouple ) continue;
                return op.Steps[ step ].SeparatedId >= 0 ? op.Steps[ step ].SeparatedId : SeparatedTarget;
            }
            // Without an earlier Uncouple the target stays unresolved; StepsRefusal refuses such a
            // plan.
            return SeparatedTarget;
        }

        public static string StatusText( ConsistOperationStatus status )
        {
            switch( status )
            {
                case ConsistOperationStatus.AwaitingAuthorization: return "Awaiting Authorization";
                case ConsistOperationStatus.Running:               return "Running";
                case ConsistOperationStatus.Waiting:               return "Waiting for a Dispatcher";
                case ConsistOperationStatus.Held:                  return "Held";
                case ConsistOperationStatus.Paused:                return "Paused";
                case ConsistOperationStatus.Completed:             return "Completed";
                case ConsistOperationStatus.Failed:                return "Failed";
                case ConsistOperationStatus.Cancelled:             return "Cancelled";
                case ConsistOperationStatus.Denied:                return "Denied";
                // A value not listed here gets an empty label.
                default:                                           return string.Empty;
            }
        }

        public static string StepStatusText( ConsistStepStatus status )
        {
            switch( status )
            {
                case ConsistStepStatus.Running: return "Running";
                case ConsistStepStatus.Waiting: return "Waiting";
                case ConsistStepStatus.Held:    return "Held";
                case ConsistStepStatus.Done:    return "Done";
                case ConsistStepStatus.Failed:  return "Failed";
                case ConsistStepStatus.Skipped: return "Skipped";
                // Any step status not named above, including the default one, reads as Pending.
                default:                        return "Pending";
            }
        }

        public static string KindText( ConsistOperationKind kind )
        {
            switch( kind )
            {
                case ConsistOperationKind.Uncouple:       return "Uncouple";
                case ConsistOperationKind.Recouple:       return "Recouple";
                case ConsistOperationKind.TrainRecovery:  return "Train Recovery";
                case ConsistOperationKind.Rearrangement:  return "Consist Rearrangement";
                default:                                  return "Operation";
            }
        }

        public static string StepKindText( ConsistStepKind kind )
        {
            switch( kind )
            {
                case ConsistStepKind.Uncouple: return "Uncouple";
                case ConsistStepKind.Recouple: return "Recouple";
                case ConsistStepKind.Move:     return "Move";
                case ConsistStepKind.Hold:     return "Hold";
                default:                       return "Step";
            }
        }

        public static string RequestKindText( ConsistRequestKind kind )
        {
            switch( kind )
            {
                case ConsistRequestKind.Track0Protection: return "Track 0 protection";
                case ConsistRequestKind.RightOfWay:       return "Right of way";
                case ConsistRequestKind.SignalBypass:     return "Signal bypass";
                default:                                  return "Request";
            }
        }

        public static string RequestStateText( ConsistRequestState state )
        {
            switch( state )
            {
                case ConsistRequestState.Requested: return "Requested";
                case ConsistRequestState.Granted:   return "Granted";
                case ConsistRequestState.Denied:    return "Denied";
                case ConsistRequestState.Restored:  return "Restored";
                case ConsistRequestState.Withdrawn: return "Withdrawn";
                default:                            return string.Empty;
            }
        }

        public static string ModeText( ConsistProtectionMode mode )
        {
            // Only Signals gets the signal wording; every other mode reads as set by the
            // dispatcher.
            return mode == ConsistProtectionMode.Signals
                ? "the system holds the protecting signals"
                : "set by the dispatcher";
        }

        /// <summary>An operation that is still in hand: awaiting authorization, or authorized and not over.</summary>
        public static bool IsActive( ConsistOperationStatus status )
        {
            // Compares numeric enum values, so the result depends on the declaration order of
            // ConsistOperationStatus: every value from AwaitingAuthorization through Paused,
            // inclusive, counts as active.
            return status >= ConsistOperationStatus.AwaitingAuthorization && status <= ConsistOperationStatus.Paused;
        }

        /// <summary>An operation that has been authorized and is not over.</summary>
        public static bool Authorized( ConsistOperationStatus status )
        {
            // Uses the same range as IsActive but starts at Running, so an operation awaiting
            // authorization is active but not authorized.
            return status >= ConsistOperationStatus.Running && status <= ConsistOperationStatus.Paused;
        }

        /// <summary>A request that is still open: requested, granted or denied, not restored or withdrawn.</summary>
        public static bool Open( ConsistRequestState state )
        {
            // A denied request still counts as open; only Restored and Withdrawn close it.
            return state == ConsistRequestState.Requested || state == ConsistRequestState.Granted || state == ConsistRequestState.Denied;
        }

        /// <summary>
        /// How far done an operation is, from 0 to 1: its steps, a running move counting
        /// the legs it has run of its own.
        /// </summary>
        public static double Progress( ConsistOperationData op )
        {
            // With no steps there is nothing to measure, so only a Completed operation reads as 1.
            if( op?.Steps == null || op.Steps.Count == 0 ) return op?.Status == ConsistOperationStatus.Completed ? 1.0 : 0.0;
            // Completed always gives 1, whatever its steps say.
            if( op.Status == ConsistOperationStatus.Completed ) return 1.0;
            // Done steps count as 1 each. A Move that is not done counts the share of its legs
            // that are done. Failed, skipped and pending steps of other kinds count 0. Example: 4
            // steps, one Done, plus a Move with 1 of 3 legs done, gives (1 + 1/3) / 4 ≈ 0.33.
            double done = 0.0;
            foreach( ConsistStepData step in op.Steps )
            {
                // A null step adds nothing but still counts in the denominator below.
                if( step == null ) continue;
                if( step.Status == ConsistStepStatus.Done ) done += 1.0;
                else if( step.Kind == ConsistStepKind.Move && step.Legs != null && step.Legs.Count > 0 )
                    done += step.Legs.Count( l => l?.Status == ConsistStepStatus.Done ) / (double)step.Legs.Count;
            }
            // The clamp keeps the result between 0 and 1.
            return Math.Max( 0.0, Math.Min( 1.0, done / op.Steps.Count ) );
        }

        public static string StepsRefusal( ConsistOperationData op )
        {
            // A null operation is treated as having no steps, so it is refused on the next line
            // before op.Kind is read.
            List<ConsistStepData> steps = op?.Steps ?? new List<ConsistStepData>();
            if( steps.Count == 0 ) return "An operation needs at least one step.";
            if( steps.Count > MaximumSteps ) return "An operation can have at most " + MaximumSteps.ToString( CultureInfo.InvariantCulture ) + " steps.";
            // Null steps and undefined or None kinds are refused here, so every later check can
            // read s.Kind safely.
            if( steps.Any( s => s == null || !Enum.IsDefined( typeof( ConsistStepKind ), s.Kind ) || s.Kind == ConsistStepKind.None ) )
                return "Every step is an Uncouple, a Recouple, a Move or a Hold.";
            // Joins the enum names, for example "Move,Recouple,Move", so each operation kind can
            // be matched against its one allowed sequence of steps.
            string shape = string.Join( ",", steps.Select( s => s.Kind.ToString() ) );
            switch( op.Kind )
            {
                case ConsistOperationKind.Uncouple:
                    if( shape != "Uncouple" ) return "An Uncouple operation is one Uncouple step.";
                    break;
                case ConsistOperationKind.Recouple:
                    if( shape != "Recouple" ) return "A Recouple operation is one Recouple step.";
                    break;
                case ConsistOperationKind.TrainRecovery:
                    // A recovery is exactly three steps, with the Recouple at index 1.
                    if( shape != "Move,Recouple,Move" )
                        return "A Train Recovery is a move to the target, the recoupling, and a move to the designated location.";
                    // the point of a recovery: recoupling to what it came to retrieve
                    if( op.TargetId < 0 || steps[ 1 ].TargetId != op.TargetId )
                        return "Choose the train or cars to recover: the target.";
                    break;
                case ConsistOperationKind.Rearrangement:
                    // A rearrangement may take any sequence of steps within the caps; only the
                    // per-step checks below apply to it.
                    break;
                default:
                    return "That is not an operation this server knows.";
            }
            for( int index = 0; index < steps.Count; index++ )
            {
                ConsistStepData step = steps[ index ];
                // Labels are 1-based, for example "Step 2 (Recouple)".
                string label = "Step " + ( index + 1 ).ToString( CultureInfo.InvariantCulture ) + " (" + StepKindText( step.Kind ) + ")";
                switch( step.Kind )
                {
                    case ConsistStepKind.Uncouple:
                        if( step.Uncouple == null ) return label + " does not say where the train is cut.";
                        // The section left behind stays the operation's train, so reserving it for
                        // a player is refused.
                        if( step.Uncouple.RemainingControl == UncoupleControl.ReserveForPlayer )
                            return label + ": the remaining section is the operation's train, the AI's to the end.";
                        break;
                    case ConsistStepKind.Recouple:
                        // A separated target needs an Uncouple somewhere earlier; any other
                        // negative target is refused on the next check.
                        if( step.TargetId == SeparatedTarget && !steps.Take( index ).Any( x => x.Kind == ConsistStepKind.Uncouple ) )
                            return label + " recouples to the cars an earlier step cuts off, and no Uncouple step comes before it.";
                        if( step.TargetId < 0 && step.TargetId != SeparatedTarget ) return label + " does not say which train or cars it couples to.";
                        // NaN is tested first because any comparison with NaN is false and would
                        // let it through. The 0.000001 margin lets values slightly past 5 and 7
                        // mph, such as results of unit conversion, still pass.
                        if( double.IsNaN( step.ApproachMph ) || step.ApproachMph < 5.0 - 0.000001 || step.ApproachMph > 7.0 + 0.000001 )
                            return label + ": the maximum approach speed is " + RecoupleRules.Mph( 5.0 ) + " to " + RecoupleRules.Mph( 7.0 ) + ".";
                        // Coupling speed uses the same pattern, within 3 to 5 mph inclusive.
                        if( double.IsNaN( step.CouplingMph ) || step.CouplingMph < 3.0 - 0.000001 || step.CouplingMph > 5.0 + 0.000001 )
                            return label + ": the coupling speed is " + RecoupleRules.Mph( 3.0 ) + " to " + RecoupleRules.Mph( 5.0 ) + ".";
                        break;
                    case ConsistStepKind.Move:
                        // A Move needs from 1 to MaximumLegs legs.
                        if( step.Legs == null || step.Legs.Count == 0 ) return label + " has no route: plan it, or let the router plan it.";
                        if( step.Legs.Count > MaximumLegs ) return label + " has more than " + MaximumLegs.ToString( CultureInfo.InvariantCulture ) + " legs.";
                        for( int leg = 0; leg < step.Legs.Count; leg++ )
                        {
                            ConsistLegData data = step.Legs[ leg ];
                            string legLabel = label + ", leg " + ( leg + 1 ).ToString( CultureInfo.InvariantCulture );
                            // A null leg, route or journey, or a journey that AiJourneys.HasSteps
                            // rejects, is refused. CreateRefusal relies on this when it reads legs
                            // without null checks.
                            if( data?.Route?.Journey == null || !AiJourneys.HasSteps( data.Route.Journey ) ) return legLabel + " has no route.";
                            if( data.Route.Kind != AiCommandKind.SetJourney && data.Route.Kind != AiCommandKind.SetAiPath )
                                return legLabel + " is not a journey or a track path.";
                            // A fit refusal is returned as it stands, without the step and leg
                            // label.
                            string refusal = ConsistFit.Refusal( data.Fit );
                            if( refusal != null ) return refusal;
                        }
                        break;
                    case ConsistStepKind.Hold:
                        // The negated comparison refuses NaN as well as negative values. 0 means
                        // "until resumed", and 3600 is the largest allowed.
                        if( !( step.HoldSeconds >= 0.0 ) || step.HoldSeconds > 3600.0 )
                            return label + " holds for 0 (until resumed) to 3,600 seconds.";
                        break;
                }
            }
            return null;
        }

        /// <summary>A request to create an operation; <c>null</c> when it may be filed.</summary>
        public static string CreateRefusal( ConsistOperationFacts facts )
        {
            // The checks run in a fixed order and the first one that fails is the answer, so the
            // train's state is reported before any fault in the plan.
            ConsistOperationData op = facts?.Request;
            if( op == null ) return "No operation was given.";
            // The train must be both held and driven by the AI.
            if( !facts.Held || !facts.Driven ) return NotAi;
            if( facts.Report == null ) return NoReport;
            if( !facts.Hosted ) return "No game hosts " + facts.TrainName + " now: an operation needs the game that drives it.";
            if( facts.Busy != null ) return facts.Busy;
            if( facts.ForceControl ) return "Control of " + facts.TrainName + " is forced to its player: release Force Control first.";
            if( facts.SeparationOpen ) return "Brake pipe separated — EMG held: " + facts.TrainName + " is held for its brake pipe separation; recover it first.";
            if( facts.MissingTargets != null && facts.MissingTargets.Count > 0 )
                return "Train " + facts.MissingTargets[ 0 ].ToString( CultureInfo.InvariantCulture ) + ", a step's target, is not a train on the railway.";
            // a train coupled to itself is no recoupling at all
            if( op.Steps?.Any( s => s != null && s.Kind == ConsistStepKind.Recouple && s.TargetId == op.TrainId ) == true )
                return "A train cannot be recoupled to itself.";
            string stepsRefusal = StepsRefusal( op );
            // From here on, op.Steps is non-empty, holds no null step, and every Move has non-null
            // legs. The checks below depend on that.
            if( stepsRefusal != null ) return stepsRefusal;
            List<int> players = facts.PlayerTargets ?? new List<int>();
            // The bound index + 1 < Count leaves out the last step. For example, with 3 steps, a
            // Recouple to a player's train at index 1 is refused as "Step 2", while one at index 2
            // passes.
            for( int index = 0; index + 1 < op.Steps.Count; index++ )
                if( op.Steps[ index ].Kind == ConsistStepKind.Recouple && players.Contains( op.Steps[ index ].TargetId ) )
                    return "Step " + ( index + 1 ).ToString() + " recouples to a player's train, which then is theirs with its controls: it can only be the operation's last step.";
            // a standard AI train runs up the line and reverses nowhere: only a TFO turns round on a route
            if( !facts.IsTfo && op.Steps.Any( s => s.Kind == ConsistStepKind.Move && s.Legs.Any( l => l.RunsDown || l.Reverses ) ) )
                return facts.TrainName + " is a standard AI train, which runs up the line: only a TFO turns round on a route. Give it a route that never reverses.";
            // Undefined values are refused before the comparisons below.
            if( !Enum.IsDefined( typeof( RecouplePostControl ), op.PostControl ) ) return "That is not a control this server knows.";
            if( op.PostControl == RecouplePostControl.Player ) return PlayerPostControl;
            bool hasRoute = UncoupleRules.HasRoute( op.PostRoute );
            // TFO control needs a route and a TFO train. AI-TFO needs a route and a train that is
            // not a TFO. Any other defined control passes without a route.
            if( op.PostControl == RecouplePostControl.Tfo && ( !hasRoute || !facts.IsTfo ) )
                return hasRoute ? "The train is not a TFO, so it is not given TFO control after: give it AI-TFO." : "TFO control after the operation needs a route.";
            if( op.PostControl == RecouplePostControl.AiTfo && ( !hasRoute || facts.IsTfo ) )
                return hasRoute ? "The train is a TFO: give it TFO control with a route, or Hold." : "AI-TFO control after the operation needs a route.";
            // Null Requests counts as none; up to MaximumRequests passes.
            return ( op.Requests ?? new List<ConsistRequestData>() ).Count <= MaximumRequests
                ? null
                : "The plan asks for more than " + MaximumRequests.ToString( CultureInfo.InvariantCulture ) + " authorizations.";
        }

        private static string Name( ConsistOperationData op )
        {
            // Serials are formatted with the invariant culture, for example "Operation #12".
            return "Operation #" + op.Serial.ToString( CultureInfo.InvariantCulture );
        }

        /// <summary>Authorizing operation <paramref name="op"/>; <c>null</c> when it may go ahead.</summary>
        public static string AuthorizeRefusal( ConsistOperationData op )
        {
            if( op == null ) return NothingInHand;
            // Only an operation awaiting authorization may be authorized. Its steps are checked
            // again with the creation rules, but the facts about the train that CreateRefusal
            // checked are not.
            if( op.Status != ConsistOperationStatus.AwaitingAuthorization ) return Name( op ) + " is " + StatusText( op.Status ) + ": only one awaiting authorization is authorized.";
            return StepsRefusal( op );
        }

        /// <summary>Denying operation <paramref name="op"/>.</summary>
        public static string DenyRefusal( ConsistOperationData op )
        {
            if( op == null ) return NothingInHand;
            // Denial applies only before authorization; an authorized operation that is still
            // active is pointed to Cancel instead.
            if( op.Status == ConsistOperationStatus.AwaitingAuthorization ) return null;
            if( !IsActive( op.Status ) ) return Name( op ) + " is " + StatusText( op.Status ) + " already.";
            return Name( op ) + " is authorized and " + StatusText( op.Status ) + ": use Cancel to stop it.";
        }

        /// <summary>Holding operation <paramref name="op"/>; <paramref name="underWay"/> when a train is being coupled or uncoupled this instant.</summary>
        public static string HoldRefusal( ConsistOperationData op, bool underWay )
        {
            if( op == null ) return NothingInHand;
            // The text tells "not yet begun" apart from "over", depending on which side of the
            // authorized range the status falls.
            if( !Authorized( op.Status ) ) return Name( op ) + " is " + StatusText( op.Status ) + ": " + ( op.Status == ConsistOperationStatus.AwaitingAuthorization ? "nothing of it has begun." : "it is over." );
            // Holding again is refused and names who held it, or "a dispatcher" when HeldBy is
            // empty.
            if( op.Status == ConsistOperationStatus.Held ) return Name( op ) + " is held already, by " + ( string.IsNullOrEmpty( op.HeldBy ) ? "a dispatcher" : op.HeldBy ) + ".";
            // A paused or waiting operation may also be held, unless a cut or coupling is under
            // way this instant.
            return underWay ? UnderWay( op ) : null;
        }

        /// <summary>Pausing operation <paramref name="op"/>: a running or waiting one only.</summary>
        public static string PauseRefusal( ConsistOperationData op )
        {
            if( op == null ) return NothingInHand;
            if( op.Status == ConsistOperationStatus.Paused ) return Name( op ) + " is paused already.";
            // Only Running or Waiting may be paused, so a held operation cannot be paused.
            if( op.Status != ConsistOperationStatus.Running && op.Status != ConsistOperationStatus.Waiting )
                return Name( op ) + " is " + StatusText( op.Status ) + ": only one running is paused.";
            return null;
        }

        /// <summary>Resuming a held or paused operation.</summary>
        public static string ResumeRefusal( ConsistOperationData op )
        {
            if( op == null ) return NothingInHand;
            if( op.Status == ConsistOperationStatus.Held || op.Status == ConsistOperationStatus.Paused ) return null;
            // A waiting operation is freed by an answer, a reroute or a cancel, not by Resume.
            // Trailing periods are trimmed so the reason reads cleanly inside parentheses, for
            // example "Signal at danger." becomes "(Signal at danger)".
            if( op.Status == ConsistOperationStatus.Waiting )
                return Name( op ) + " is waiting" + ( string.IsNullOrEmpty( op.Reason ) ? string.Empty : " (" + op.Reason.TrimEnd( '.' ) + ")" ) + ": grant what it asks, reroute it, or cancel it.";
            return Name( op ) + " is " + StatusText( op.Status ) + ": only a held or paused one is resumed.";
        }

        /// <summary>Cancelling operation <paramref name="op"/>.</summary>
        public static string CancelRefusal( ConsistOperationData op, bool underWay )
        {
            if( op == null ) return NothingInHand;
            // A failed operation may still be cancelled even though it is no longer active.
            if( op.Status == ConsistOperationStatus.Failed ) return null;
            if( !IsActive( op.Status ) ) return Name( op ) + " is " + StatusText( op.Status ) + " already.";
            // An active operation is refused only while a cut or coupling is under way.
            return underWay ? UnderWay( op ) + " It cannot be cancelled now." : null;
        }

        /// <summary>Giving an active operation a new route.</summary>
        public static string RerouteRefusal( ConsistOperationData op, bool underWay )
        {
            if( op == null ) return NothingInHand;
            if( !IsActive( op.Status ) ) return Name( op ) + " is " + StatusText( op.Status ) + ": there is nothing left to route.";
            if( underWay ) return UnderWay( op );
            // Looks from the current step onward, with a negative StepIndex taken as 0, for any
            // Move that is not done. For example, with StepIndex 2 in [Move, Move, Recouple], only
            // the Recouple is left, so the reroute is refused.
            bool moving = ( op.Steps ?? new List<ConsistStepData>() ).Skip( Math.Max( 0, op.StepIndex ) )
                .Any( s => s != null && s.Kind == ConsistStepKind.Move && s.Status != ConsistStepStatus.Done );
            return moving ? null : Name( op ) + " has no move still to make.";
        }

        private static string UnderWay( ConsistOperationData op )
        {
            // An Uncouple step gets the cut wording; any other current step, or none, gets the
            // coupling wording. The step number is 1-based.
            ConsistStepData now = op.Current;
            return now != null && now.Kind == ConsistStepKind.Uncouple
                ? "The cars of " + Name( op ) + " are being uncoupled (step " + ( op.StepIndex + 1 ).ToString() + "): wait for the cut to finish."
                : "The trains of " + Name( op ) + " are being coupled (step " + ( op.StepIndex + 1 ).ToString() + "): its checks finish, or fail and hold the train secured.";
        }

        /// <summary>Granting or denying request <paramref name="requestId"/>.</summary>
        public static string AnswerRefusal( ConsistOperationData op, int requestId, bool grant, bool rightOfWay )
        {
            if( op == null ) return NothingInHand;
            if( !IsActive( op.Status ) ) return Name( op ) + " is " + StatusText( op.Status ) + ": it asks for nothing now.";
            // The request is looked up by ID on the operation itself.
            ConsistRequestData request = op.Request( requestId );
            if( request == null ) return Name( op ) + " has no request " + requestId.ToString( CultureInfo.InvariantCulture ) + ".";
            // The rightOfWay flag must match the request's kind, so a right of way is answered
            // only through its own command and a protection only through the other.
            if( rightOfWay != ( request.Kind == ConsistRequestKind.RightOfWay ) )
                return "Request " + request.Id.ToString() + " is for " + RequestKindText( request.Kind ).ToLowerInvariant() + ": " + ( request.Kind == ConsistRequestKind.RightOfWay ? "authorize the right of way" : "grant or deny the protection" ) + ".";
            // Granting again and denying again are refused, but a denied request may be granted
            // and a granted one denied.
            if( grant && request.State == ConsistRequestState.Granted ) return "Request " + request.Id.ToString() + " was granted already, by " + request.By + ".";
            // Restored and withdrawn requests take no answer.
            if( request.State == ConsistRequestState.Restored || request.State == ConsistRequestState.Withdrawn )
                return "Request " + request.Id.ToString() + " is " + RequestStateText( request.State ).ToLowerInvariant() + ": it asks for nothing now.";
            if( !grant && request.State == ConsistRequestState.Denied ) return "Request " + request.Id.ToString() + " was denied already.";
            return null;
        }

        /// <summary>
        /// A command given to a train an active operation is in hand for; <c>null</c>
        /// when the command does not conflict with it.
        /// </summary>
        public static string ConflictRefusal( ConsistOperationData active, AiCommandKind kind, string trainName )
        {
            // No conflict arises without an active operation, for the consist-operation command
            // itself, or for any command that UncoupleRules.LeavesAlone accepts.
            if( active == null || !IsActive( active.Status ) || kind == AiCommandKind.ConsistOperation || UncoupleRules.LeavesAlone( kind ) ) return null;
            return Name( active ) + " (" + KindText( active.Kind ) + ") is in hand for " + ( trainName ?? "the train" )
                + " (" + StatusText( active.Status ) + "): " + KindWords( kind ) + " would conflict with it. Hold, reroute or cancel the operation instead.";
        }

        private static string KindWords( AiCommandKind kind )
        {
            switch( kind )
            {
                case AiCommandKind.UncoupleTrain: return "an Uncouple Train";
                case AiCommandKind.RecoupleTrain: return "a recoupling";
                case AiCommandKind.RequestTakeover: return "a takeover";
                case AiCommandKind.SetJourney: return "a new route";
                case AiCommandKind.SetAiPath: return "a track path";
                // Both disposal commands read alike.
                case AiCommandKind.CompleteRunAndDispose:
                case AiCommandKind.Dispose: return "a disposal";
                case AiCommandKind.ForceControlToPlayer: return "Force Control to Player";
                case AiCommandKind.ReturnControlToPlayer: return "Return Control to Player";
                // Commands without wording here fall back to their enum name.
                default: return kind.ToString();
            }
        }

        /// <summary>One step, in words.</summary>
        public static string StepWords( ConsistStepData s, int index )
        {
            if( s == null ) return string.Empty;
            // The index is 0-based and shown 1-based, for example "3 Recouple".
            string head = ( index + 1 ).ToString( CultureInfo.InvariantCulture ) + " " + StepKindText( s.Kind );
            switch( s.Kind )
            {
                case ConsistStepKind.Uncouple:
                    // Without a label the Uncouple step reads "where it stands". The separated
                    // control is added only when the Uncouple details exist.
                    return head + " " + ( string.IsNullOrEmpty( s.Uncouple?.Label ) ? "where it stands" : s.Uncouple.Label + ", where it stands" )
                        + ( s.Uncouple != null ? ", separated " + UncoupleRules.ControlText( s.Uncouple.SeparatedControl ) : string.Empty );
                case ConsistStepKind.Recouple:
                    // Without a name the target reads as "train ID=" and its number, which for a
                    // separated target shows -2.
                    return head + " to " + ( string.IsNullOrEmpty( s.TargetName ) ? "train ID=" + s.TargetId : s.TargetName )
                        + " at " + RecoupleRules.Mph( s.ApproachMph ) + ", coupling at " + RecoupleRules.Mph( s.CouplingMph );
                case ConsistStepKind.Move:
                    // Counts reversing legs, for example "2 Move to 1,235 m on Track 3 (2 legs,
                    // turning round once)".
                    int turns = ( s.Legs ?? new List<ConsistLegData>() ).Count( l => l != null && l.Reverses );
                    return head + " to " + Metres( s.Position ) + " on Track " + s.Rail.ToString( CultureInfo.InvariantCulture )
                        + " (" + ( s.Legs?.Count ?? 0 ).ToString() + ( s.Legs?.Count == 1 ? " leg" : " legs" )
                        + ( turns > 0 ? ", turning round " + ( turns == 1 ? "once" : turns.ToString() + " times" ) : string.Empty ) + ")";
                case ConsistStepKind.Hold:
                    // A value of 0 or less reads "until resumed". Format "0" rounds, so 12.6 s
                    // shows as "13 s".
                    return head + ( s.HoldSeconds > 0.0 ? " for " + s.HoldSeconds.ToString( "0", CultureInfo.InvariantCulture ) + " s" : " until resumed" );
                default:
                    return head;
            }
        }

        /// <summary>For the whole operation: its trains, its steps, what follows, and how it routes.</summary>
        public static string Describe( ConsistOperationData op, string trainName )
        {
            if( op == null ) return "no operation";
            // The post route shows its label, or AiJourneys.Describe of its journey when the label
            // is empty. Any routing other than Automatic reads as the dispatcher's routes.
            return Name( op ) + " " + KindText( op.Kind ) + " for " + ( trainName ?? "train ID=" + op.TrainId ) + ": "
                + string.Join( "; ", ( op.Steps ?? new List<ConsistStepData>() ).Select( ( s, i ) => StepWords( s, i ) ) )
                + "; then " + RecoupleRules.PostControlText( op.PostControl ) + ( op.PostRoute?.Journey != null ? " (" + ( string.IsNullOrEmpty( op.PostRoute.Label ) ? AiJourneys.Describe( op.PostRoute.Journey ) : op.PostRoute.Label ) + ")" : string.Empty )
                + "; " + ( op.Routing == ConsistRouting.Automatic ? "automatic routing" : "dispatcher's routes" );
        }

        /// <summary>A request, in the words of its line.</summary>
        public static string RequestWords( ConsistRequestData r )
        {
            if( r == null ) return string.Empty;
            // Each signal reads as "s" plus its section and aspect, for example "s12 red". Any
            // aspect other than Red reads as caution, and null signals are dropped.
            string signals = r.Signals != null && r.Signals.Count > 0
                ? " (" + string.Join( ", ", r.Signals.Where( s => s != null ).Select( s => "s" + s.Section.ToString( CultureInfo.InvariantCulture ) + " " + ( s.Aspect == ProtectionAspect.Red ? "red" : "caution" ) ) ) + ")"
                : string.Empty;
            // A non-empty Why replaces the track and range text.
            return "request " + r.Id.ToString( CultureInfo.InvariantCulture ) + ", " + RequestKindText( r.Kind ) + ": " + ( string.IsNullOrEmpty( r.Why ) ? "Track " + r.Rail + " at " + Metres( r.Low ) + "–" + Metres( r.High ) : r.Why ) + signals;
        }

        public static string Metres( double m )
        {
            // NaN shows as "?". Math.Round uses round-half-to-even, so 2.5 becomes "2 m" and
            // 1234.6 becomes "1,235 m".
            return double.IsNaN( m ) ? "?" : Math.Round( m ).ToString( "#,0", CultureInfo.InvariantCulture ) + " m";
        }
    }
}

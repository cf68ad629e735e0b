using Multiplayer.Data;
using TrainManager.Trains;

namespace OpenBve.Multiplayer
{
	internal static partial class AiDirector
	{
		/// <summary>
		/// The crossover evaluator: the nearest crossing ahead on the train's path that joins Track 0 is judged by the
		/// crossover authority, and a train the judgment holds stands short of its fouling point.
		/// </summary>
		private static CrossoverOrder Crossover(int trainId, TrainBase train, AiOrdersData orders, Driven driven, AiStatusData status, Game.DispatcherDirection direction, double speed, bool stopped, double elapsed)
		{
			CrossoverOrder order = new CrossoverOrder { StopAt = double.NaN };
			bool down = train.MultiplayerRunsDown;
			double front = train.FrontCarTrackPosition;
			RailPath path = train.MultiplayerRailPath;
			CrossoverConflict? next = null;
			if (path != null && (train.FrontRail != 0 || train.RearRail != 0))
			{
				foreach (RailPath.Crossing crossing in path.Crossings)
				{
					TrackConnectionData connection = TrackConnectionsBook.Find(crossing.ConnectionId);
					double fouling = down ? crossing.High : crossing.Low;
					if (connection == null || !TrackConnections.TouchesRail0(connection) || AiJourneys.Ahead(front, fouling, down) < -3.0
						|| next.HasValue && AiJourneys.Ahead(front, next.Value.Fouling, down) <= AiJourneys.Ahead(front, fouling, down))
					{
						continue;
					}
					next = new CrossoverConflict
					{
						Id = connection.Id, Name = TrackConnections.NameOf(connection), ToRail = 0, Confirmed = TrackConnectionsBook.Known,
						Fouling = fouling, FoulLow = crossing.Low, FoulHigh = crossing.High, Hold = CrossoverInterlock.HoldPoint(fouling, down)
					};
				}
			}
			ProtectionUpkeep(trainId, train, orders, driven, path, next, speed, elapsed);
			if (!next.HasValue)
			{
				driven.OverrideConflict = null;
				SetCrossoverState(trainId, train, driven, CrossoverState.Clear, null, default(CrossoverVerdict), speed);
				ReportCrossover(status, CrossoverState.Clear, null, -1, double.NaN, double.NaN, default(CrossoverVerdict));
				return order;
			}
			CrossoverConflict conflict = next.Value;
			CrossoverVerdict verdict = CrossoverAuthority.Judge(trainId, train, conflict, new CrossoverContext { Speed = speed, SafeState = orders.AlertOpen || driven.PendingAlert != null, Stopped = stopped });
			CrossoverState state = verdict.Clear ? CrossoverState.Crossing : verdict.BeforeTrigger ? CrossoverState.Approaching : stopped ? CrossoverState.HoldingShort : CrossoverState.Holding;
			if (!verdict.Clear && !verdict.BeforeTrigger)
			{
				order.StopAt = conflict.Hold;
				order.Holding = true;
				order.Detail = CrossoverInterlock.HoldingDetail(conflict.ToRail, conflict.Name, verdict.Reason);
				if (AiJourneys.Ahead(front, conflict.Hold, down) < 0.0)
				{
					// Already past the hold point: the train is stopped where it is, and what it held is given up.
					order.StopNow = true;
					CrossoverAuthority.Cancelled(trainId, conflict, verdict.Reason);
				}
			}
			driven.OverrideConflict = order.Holding ? conflict : (CrossoverConflict?)null;
			SetCrossoverState(trainId, train, driven, state, conflict.Id, verdict, speed);
			ReportCrossover(status, state, conflict.Id, conflict.ToRail, conflict.Hold, conflict.Fouling, verdict);
			return order;
		}
	}
}

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Multiplayer.Data
{
	/// <summary>
	/// The brake pipe separations the server holds open: each train parted while its brake pipe was charged is held under
	/// EMG, part by part, until the two parts are coupled again or a dispatcher gives its Brake Pipe Recovery.
	/// </summary>
	public sealed class BrakePipeSeparationBook
	{
		/// <summary>One part of a separation.</summary>
		public sealed class Part
		{
			public int TrainId = -1;
			public int PartnerId = -1;

			/// <summary>True for the part that was cut off, false for the part retained.</summary>
			public bool Detached;

			public double SpeedAtSeparation;
			public double StartPosition;
			public long StartUnixMs;
			public bool Stopped;
			public double StoppedPosition;
			public double StoppingDistance;
			public double StoppingSeconds;
		}

		private readonly object gate = new object();
		private readonly Dictionary<int, Part> parts = new Dictionary<int, Part>();

		/// <summary>Opens a separation for a parting at speed; a standing parting opens nothing. True when it opened.</summary>
		public bool Open(int remainingId, double remainingPosition, int detachedId, double detachedPosition, double speedAtSeparation, long nowMs)
		{
			return BrakePipeSeparation.IsMoving(speedAtSeparation)
				&& OpenParted(remainingId, remainingPosition, detachedId, detachedPosition, speedAtSeparation, nowMs);
		}

		/// <summary>Opens a separation whatever the speed: the pipe was parted by a failure of the joint.</summary>
		public bool OpenParted(int remainingId, double remainingPosition, int detachedId, double detachedPosition, double speedAtSeparation, long nowMs)
		{
			lock (gate)
			{
				parts[remainingId] = new Part { TrainId = remainingId, PartnerId = detachedId, SpeedAtSeparation = Math.Abs(speedAtSeparation), StartPosition = remainingPosition, StartUnixMs = nowMs };
				if (detachedId >= 0)
					parts[detachedId] = new Part { TrainId = detachedId, PartnerId = remainingId, Detached = true, SpeedAtSeparation = Math.Abs(speedAtSeparation), StartPosition = detachedPosition, StartUnixMs = nowMs };
				return true;
			}
		}

		public bool IsOpen(int trainId)
		{
			lock (gate) return trainId >= 0 && parts.ContainsKey(trainId);
		}

		/// <summary>
		/// Sets a held train's report to its hold. True once the part stands; <paramref name="stoppedNow"/> is the part the
		/// one time it is first found standing, else null.
		/// </summary>
		public bool Stamp(int trainId, TrainData report, long nowMs, out Part stoppedNow)
		{
			stoppedNow = null;
			lock (gate)
			{
				if (report == null || !parts.TryGetValue(trainId, out Part part)) return false;
				if (!part.Stopped && !BrakePipeSeparation.IsMoving(report.Speed))
				{
					part.Stopped = true;
					part.StoppedPosition = report.Position;
					part.StoppingDistance = Math.Abs(report.Position - part.StartPosition);
					part.StoppingSeconds = (nowMs - part.StartUnixMs) / 1000.0;
					stoppedNow = part;
				}
				report.SeparationHold = part.Stopped ? SeparationHoldState.Stopped : SeparationHoldState.Braking;
				return part.Stopped;
			}
		}

		/// <summary>Forgets a train that has gone; its part, or null.</summary>
		public Part Forget(int trainId)
		{
			lock (gate)
			{
				if (!parts.TryGetValue(trainId, out Part part)) return null;
				parts.Remove(trainId);
				return part;
			}
		}

		/// <summary>Two trains were coupled: the parts of a separation between them are closed. The parts closed.</summary>
		public List<Part> Coupled(int trainId, int otherId)
		{
			lock (gate)
			{
				List<Part> closed = parts.Values.Where(p => (p.TrainId == trainId && p.PartnerId == otherId) || (p.TrainId == otherId && p.PartnerId == trainId)).ToList();
				foreach (Part part in closed) parts.Remove(part.TrainId);
				return closed;
			}
		}

		/// <summary>A dispatcher's Brake Pipe Recovery of a train: its part is closed, unless the train is not held or still moving. Why not, or null.</summary>
		public string Recover(int trainId, bool discardInHand, TrainData latest, out Part part)
		{
			lock (gate)
			{
				parts.TryGetValue(trainId, out part);
				if (part == null && (latest == null || latest.SeparationHold == SeparationHoldState.None))
					return "There is no open brake pipe separation on that train.";
				string refusal = BrakePipeSeparation.RecoveryRefusal(true, latest != null ? latest.Speed : double.NaN, part != null ? part.Detached : discardInHand, latest != null && latest.SeparationBrakeUnrestorable);
				if (refusal != null) return refusal;
				if (part != null) parts.Remove(trainId);
				return null;
			}
		}

		/// <summary>Why a dispatcher's hand other than the Brake Pipe Recovery may not release a separated train, or null.</summary>
		public string RefuseReset(int trainId, ViolationAcknowledgmentStep step, SeparationHoldState hold)
		{
			if (step == ViolationAcknowledgmentStep.BrakePipeRecovery || (!IsOpen(trainId) && hold == SeparationHoldState.None)) return null;
			return "Its brake pipe is separated: it is held under EMG until it is recoupled or given its Brake Pipe Recovery.";
		}

		/// <summary>Why the AI may not be given a separated train, or null.</summary>
		public string RefuseAiEnable(int trainId, SeparationHoldState hold)
		{
			if (!IsOpen(trainId) && hold == SeparationHoldState.None) return null;
			return "Its brake pipe is separated: the AI cannot drive it until it is recoupled or given its Brake Pipe Recovery.";
		}

		/// <summary>A part in words, for the log.</summary>
		public static string Describe(Part part)
		{
			return (part.Detached ? "the detached consist" : "the retained train") + " (ID=" + part.TrainId.ToString(CultureInfo.InvariantCulture)
				+ ") of the separation at " + part.SpeedAtSeparation.ToString("0.0", CultureInfo.InvariantCulture) + " m/s"
				+ (part.PartnerId >= 0 ? " from train ID=" + part.PartnerId.ToString(CultureInfo.InvariantCulture) : string.Empty);
		}
	}
}

using System;
using System.Collections.Generic;
using System.Linq;

namespace Multiplayer.Data
{
	/// <summary>Why a Cab Control takeover needs its second opinion, and how long that opinion may take.
	/// A player already at the train's cab has no question to ask; a remote one must, because only
	/// the player at that cab can really control the train (section 6.3.5).</summary>
	public sealed class TakeoverBook
	{
		/// <summary>Long enough for a driver to hear the train horn, reach the cab and answer.</summary>
		private static readonly TimeSpan Patience = TimeSpan.FromSeconds(30);

		/// <summary>How long the asked player is left to answer one probe. Past it the request
		/// expires; the thirty-second Patience above bounds a request once it has been approved.</summary>
		private static readonly TimeSpan DisplacementHost = TimeSpan.FromSeconds(8);

		/// <summary>
		/// Guards both requests and lastSerial; every method hands out copies, so callers never
		/// hold the live Request.
		/// </summary>
		private readonly object gate = new object();
		private readonly Dictionary<int, Request> requests = new Dictionary<int, Request>();
		/// <summary>
		/// Starts at 0, so the first Serial is 1.
		/// </summary>
		private int lastSerial;

		/// <summary>One open takeover request.</summary>
		public sealed class Request
		{
			public int Serial;
			public int TrainId;
			public TakeoverMode Mode;
			/// <summary>Who asked: "routeEditor" for an identity already granted (section 3.1.4c.2), or
			/// the host's pointing word, so the pointing player sees who is being asked and why.</summary>
			public string By = "";
			public long RequestedUnixMs;
			/// <summary>
			/// Left at 0 until ProbeSent; Expire reads 0 as "no probe yet".
			/// </summary>
			public long ProbeSentUnixMs;
			/// <summary>The player the probe was sent to. -1 while no probe has been sent.</summary>
			public int HostId = -1;
			/// <summary>The holder said the takeover stands: nothing else is needed but confirming.</summary>
			public bool Approved;
			public long ApprovedUnixMs;
			/// <summary>What the takeover will load, when it was started to run a generated journey: the
			/// route to drive on and the AiDriver configuration file, which the host has checked exists.
			/// Both travel in the status report, so the client performs a pointed takeover exactly as a
			/// host one (section 6.3.10b). Null for the ordinary take-it-over, which keeps the train's own
			/// schedule (section 6.3.5a). A copy: the caller must keep sending its own.</summary>
			public AiJourneyData Journey;
			/// <summary>Which member of the generated schedule the takeover starts from, when it was
			/// started to run one (section 6.3.10b): "" for the first, "random", or a case-insensitive
			/// member name. Travels in the status report with Journey.</summary>
			public string Seed = "";

			/// <summary>
			/// The shallow clone would share Journey with the stored request, so it is copied as
			/// well.
			/// </summary>
			internal Request Copy()
			{
				Request r = (Request)MemberwiseClone();
				r.Journey = Journey != null ? Journey.Copy() : null;
				return r;
			}
		}

		/// <summary>Open a request, replacing any earlier one for the same train: only the newest
		/// matters, since an earlier answer can no longer reach this probe (its Serial is different).</summary>
		public Request Begin(int trainId, TakeoverMode mode, string by, AiJourneyData journey, string seed, long nowUnixMs)
		{
			lock (gate)
			{
				Request r = new Request
				{
					Serial = ++lastSerial,
					TrainId = trainId,
					Mode = mode,
					By = by ?? "",
					RequestedUnixMs = nowUnixMs,
					Journey = journey != null ? journey.Copy() : null,
					Seed = seed ?? ""
				};
				// The replaced request's serial no longer matches, so any late probe, answer or
				// approval for it is rejected.
				requests[trainId] = r;
				return r.Copy();
			}
		}

		/// <summary>The open request for a train, or null.</summary>
		public Request Get(int trainId)
		{
			lock (gate)
			{
				Request r;
				return requests.TryGetValue(trainId, out r) ? r.Copy() : null;
			}
		}

		/// <summary>True while a request for the train has been approved but is not yet confirmed:
		/// the window in which the pointing player must not issue a second takeover (section 6.3.6d).</summary>
		public bool AwaitingConfirmation(int trainId)
		{
			lock (gate)
			{
				Request r;
				return requests.TryGetValue(trainId, out r) && r.Approved;
			}
		}

		/// <summary>Records that the probe went out to the asked player, starting its answer window.
		/// False when the request has been closed or approved since.</summary>
		public bool ProbeSent(int trainId, int serial, int hostId, long nowUnixMs)
		{
			lock (gate)
			{
				Request r;
				// Once approved, the probed player and the answer window stay fixed.
				if (!requests.TryGetValue(trainId, out r) || r.Serial != serial || r.Approved) return false;
				r.HostId = hostId;
				r.ProbeSentUnixMs = nowUnixMs;
				return true;
			}
		}

		/// <summary>Matches the answer to the open request: same train, same probe, and coming from
		/// the player asked. An approved request only takes an answer saying that the holder is
		/// initializing.</summary>
		public Request Answering(TakeoverProbeData answer, int fromId)
		{
			if (answer == null) return null;
			lock (gate)
			{
				Request r;
				if (!requests.TryGetValue(answer.TrainId, out r) || r.Serial != answer.ProbeId) return null;
				// A request that has not been probed accepts no answer, and neither does one from
				// a player it was not sent to.
				if (r.HostId < 0 || r.HostId != fromId) return null;
				// Once a request is approved, only a report of initializing gets through.
				if (!answer.Initializing && r.Approved) return null;
				return r.Copy();
			}
		}

		/// <summary>Records the host's recommendation, which starts the holder's confirmation window
		/// (section 6.3.6d). False when the request has been closed since.</summary>
		public bool Approve(int trainId, int serial, long nowUnixMs)
		{
			lock (gate)
			{
				Request r;
				if (!requests.TryGetValue(trainId, out r) || r.Serial != serial || r.Approved) return false;
				r.Approved = true;
				r.ApprovedUnixMs = nowUnixMs;
				return true;
			}
		}

		/// <summary>Ends the request: the takeover went through, or was refused.</summary>
		public Request Forget(int trainId)
		{
			lock (gate)
			{
				Request r;
				if (!requests.TryGetValue(trainId, out r)) return null;
				requests.Remove(trainId);
				return r.Copy();
			}
		}

		/// <summary>Requests past their patience, for the host to refuse and report. A request still
		/// waiting on its host (no probe sent yet) is never expired from here.</summary>
		public List<Request> Expire(long nowUnixMs)
		{
			List<Request> expired = new List<Request>();
			lock (gate)
			{
				// Iterates over a snapshot, because removing from the dictionary while enumerating
				// it would throw.
				foreach (Request r in requests.Values.ToList())
				{
					bool approved = r.Approved;
					// Approved: 30 s from approval. Otherwise 8 s from the probe; example: probe
					// at 1000 ms expires at 9000 ms. A request with no probe sent has no window.
					bool timedOut = approved
						? nowUnixMs - r.ApprovedUnixMs >= Patience.TotalMilliseconds
						: r.ProbeSentUnixMs > 0
							&& nowUnixMs - r.ProbeSentUnixMs >= DisplacementHost.TotalMilliseconds;
					if (timedOut)
					{
						requests.Remove(r.TrainId);
						expired.Add(r.Copy());
					}
				}
			}
			return expired;
		}
	}
}

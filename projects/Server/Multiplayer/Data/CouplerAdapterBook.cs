using System;
using System.Collections.Generic;
using System.Linq;

namespace Multiplayer.Data
{
	/// <summary>
	/// The server's coupler adapters: the world's coupler profiles and adapter catalogue, every adapter fitted to a car end,
	/// the step in hand on each (fitting, removing, locking, unlocking) and when it is due, and the cars of each train as
	/// last reported, so an adapter follows its car through couplings, uncouplings and exchanges. Not thread-safe: the
	/// server holds its adapter gate around the changes.
	/// </summary>
	public sealed class CouplerAdapterBook
	{
		/// <summary>A step that came due and was done.</summary>
		public sealed class StepEvent
		{
			public CouplerAdapterAction Action;
			public CouplerAdapterEndData Adapter;
		}

		private readonly long sessionUnixMs;
		private readonly double testSeconds;
		private List<CouplerProfileData> profiles = new List<CouplerProfileData>();
		private List<CouplerAdapterTypeData> catalogue = new List<CouplerAdapterTypeData>();
		private readonly List<CouplerAdapterEndData> adapters = new List<CouplerAdapterEndData>();
		private readonly Dictionary<int, int[]> maps = new Dictionary<int, int[]>();
		/// <summary>Each connection's thread reports its train's cars: one at a time.</summary>
		private readonly object gate = new object();

		/// <param name="sessionUnixMs">When the session began.</param>
		/// <param name="testSeconds">Every step's length in seconds for tests, or NaN for each step's own time.</param>
		public CouplerAdapterBook(long sessionUnixMs, double testSeconds)
		{
			this.sessionUnixMs = sessionUnixMs;
			this.testSeconds = testSeconds;
		}

		public List<CouplerAdapterTypeData> Catalogue() => catalogue.Select(a => a.Copy()).ToList();

		public CouplerAdapterTypeData AdapterType(string key) =>
			catalogue.FirstOrDefault(a => CouplerAdapterRules.AdapterKey(a.MechanicalA, a.MechanicalB) == key)?.Copy();

		public CouplerProfileData ProfileOf(string trainFolder) => CouplerAdapterRules.ProfileOf(profiles, trainFolder);

		/// <summary>Replaces the profiles and the catalogue, unless <see cref="CouplerAdapterRules.CatalogueRefusal"/> refuses them.</summary>
		public string SetProfiles(List<CouplerProfileData> newProfiles, List<CouplerAdapterTypeData> newCatalogue, out bool changed)
		{
			changed = false;
			string refusal = CouplerAdapterRules.CatalogueRefusal(newProfiles, newCatalogue);
			if (refusal != null) return refusal;
			string before = Newtonsoft.Json.JsonConvert.SerializeObject(new object[] { profiles, catalogue });
			profiles = (newProfiles ?? new List<CouplerProfileData>()).Select(p => p.Copy()).ToList();
			catalogue = (newCatalogue ?? new List<CouplerAdapterTypeData>()).Select(a => a.Copy()).ToList();
			changed = before != Newtonsoft.Json.JsonConvert.SerializeObject(new object[] { profiles, catalogue });
			return null;
		}

		/// <summary>The book as sent to every client, with the coupler end statuses given.</summary>
		public CouplerAdapterBookData ToWire(List<CouplerEndStatusData> ends)
		{
			return new CouplerAdapterBookData
			{
				SessionUnixMs = sessionUnixMs,
				Profiles = profiles.Select(p => p.Copy()).ToList(),
				Catalogue = Catalogue(),
				Adapters = adapters.Select(a => a.Copy()).ToList(),
				Ends = (ends ?? new List<CouplerEndStatusData>()).Select(e => e.Copy()).ToList(),
				InstallSeconds = CouplerAdapterRules.StepSeconds(CouplerAdapterAction.Install, testSeconds),
				RemoveSeconds = CouplerAdapterRules.StepSeconds(CouplerAdapterAction.Remove, testSeconds),
				LockSeconds = CouplerAdapterRules.StepSeconds(CouplerAdapterAction.Lock, testSeconds),
				UnlockSeconds = CouplerAdapterRules.StepSeconds(CouplerAdapterAction.Unlock, testSeconds)
			};
		}

		private CouplerAdapterEndData Find(int trainId, int carKey, bool carRearEnd) =>
			adapters.FirstOrDefault(a => a.TrainId == trainId && a.Is(carKey, carRearEnd));

		public CouplerAdapterEndData At(int trainId, int carKey, bool carRearEnd) => Find(trainId, carKey, carRearEnd)?.Copy();

		/// <summary>The train's cars as last reported, or null.</summary>
		public int[] MapOf(int trainId) { lock (gate) return maps.TryGetValue(trainId, out int[] map) ? map : null; }

		/// <summary>Where a car end stands in a train: one of its ends, a joint between its cars, or unknown.</summary>
		private static CouplerAdapterPlace PlaceOf(int[] map, int carKey, bool carRearEnd)
		{
			if (map == null || map.Length == 0 || !map.Any(p => ConsistCars.IndexOf(p) == carKey)) return CouplerAdapterPlace.Unknown;
			ConsistControlRules.EndOf(map, ConsistEnd.Front, out int front, out bool frontRear);
			if (front == carKey && frontRear == carRearEnd) return CouplerAdapterPlace.Front;
			ConsistControlRules.EndOf(map, ConsistEnd.Rear, out int rear, out bool rearRear);
			if (rear == carKey && rearRear == carRearEnd) return CouplerAdapterPlace.Rear;
			return CouplerAdapterPlace.Joint;
		}

		/// <summary>Adapters go with their cars: each adapter of a train whose car has left it goes to the train now holding that car. True when one moved.</summary>
		private bool Follow(int trainId, int[] carMap)
		{
			lock (gate) return FollowLocked(trainId, carMap);
		}

		private bool FollowLocked(int trainId, int[] carMap)
		{
			bool moved = false;
			maps[trainId] = carMap;
			foreach (CouplerAdapterEndData a in adapters.Where(a => a.TrainId == trainId && carMap != null && !carMap.Any(p => ConsistCars.IndexOf(p) == a.CarKey)))
			{
				int holder = maps.Where(m => m.Key != trainId && m.Value != null && m.Value.Any(p => ConsistCars.IndexOf(p) == a.CarKey)).Select(m => m.Key).DefaultIfEmpty(-1).First();
				if (holder < 0) continue;
				a.TrainId = holder;
				a.Place = PlaceOf(maps[holder], a.CarKey, a.CarRearEnd);
				moved = true;
			}
			foreach (CouplerAdapterEndData a in adapters.Where(a => a.TrainId == trainId)) a.Place = PlaceOf(carMap, a.CarKey, a.CarRearEnd);
			return moved;
		}

		/// <summary>Follows a train's cars as reported; true when an adapter went with its car to another train.</summary>
		public bool Observe(int trainId, int[] carMap, int sequence) => carMap != null && Follow(trainId, carMap);

		/// <summary>Forgets a train and its adapters; true when it had any.</summary>
		public bool Forget(int trainId)
		{
			lock (gate)
			{
				maps.Remove(trainId);
				return adapters.RemoveAll(a => a.TrainId == trainId) > 0;
			}
		}

		/// <summary>Every adapter with a step in hand.</summary>
		public List<CouplerAdapterEndData> InHand() { lock (gate) return adapters.Where(a => a.Pending != CouplerAdapterAction.None).Select(a => a.Copy()).ToList(); }

		/// <summary>Begins a step on a car end, unless <see cref="CouplerAdapterRules.ActionRefusal"/> refuses it.</summary>
		public string Begin(int trainId, int carKey, bool carRearEnd, CouplerAdapterAction action, CouplerAdapterTypeData type, string ownMechanical,
			string by, string endWords, long now, out CouplerAdapterEndData end)
		{
			end = null;
			CouplerAdapterEndData entry = Find(trainId, carKey, carRearEnd);
			CouplerAdapterPlace place = PlaceOf(MapOf(trainId), carKey, carRearEnd);
			string refusal = CouplerAdapterRules.ActionRefusal(action, entry, place, ownMechanical, type, endWords);
			if (refusal != null) return refusal;
			if (entry == null)
			{
				entry = CouplerAdapterRules.NewEnd(trainId, carKey, carRearEnd, type);
				adapters.Add(entry);
			}
			entry.Place = place;
			entry.Pending = action;
			entry.PendingStartedUnixMs = now;
			entry.PendingDueUnixMs = now + (long)(CouplerAdapterRules.StepSeconds(action, testSeconds) * 1000.0);
			entry.PendingBy = by ?? string.Empty;
			end = entry.Copy();
			return null;
		}

		/// <summary>Stops the step in hand on a car end: an adapter being fitted is not fitted. The step stopped, or None.</summary>
		public CouplerAdapterAction Stop(int trainId, int carKey, bool carRearEnd, out CouplerAdapterEndData stopped)
		{
			CouplerAdapterEndData entry = Find(trainId, carKey, carRearEnd);
			stopped = entry?.Copy();
			if (entry == null || entry.Pending == CouplerAdapterAction.None) return CouplerAdapterAction.None;
			CouplerAdapterAction action = entry.Pending;
			entry.Pending = CouplerAdapterAction.None;
			if (!entry.Installed) adapters.Remove(entry);
			return action;
		}

		/// <summary>Does every step due by <paramref name="now"/>: a fitted adapter is fitted locked, a removed one is gone.</summary>
		public List<StepEvent> Due(long now)
		{
			lock (gate) return DueLocked(now);
		}

		private List<StepEvent> DueLocked(long now)
		{
			var done = new List<StepEvent>();
			foreach (CouplerAdapterEndData entry in adapters.Where(a => a.Pending != CouplerAdapterAction.None && a.PendingDueUnixMs <= now).ToList())
			{
				done.Add(new StepEvent { Action = entry.Pending, Adapter = entry.Copy() });
				switch (entry.Pending)
				{
					case CouplerAdapterAction.Install: entry.Installed = entry.Locked = true; break;
					case CouplerAdapterAction.Remove: adapters.Remove(entry); break;
					case CouplerAdapterAction.Lock: entry.Locked = true; break;
					case CouplerAdapterAction.Unlock: entry.Locked = false; break;
				}
				entry.Pending = CouplerAdapterAction.None;
				entry.UnixMs = now;
				entry.By = entry.PendingBy;
				if (entry.Locked && entry.LockUnixMs < entry.PendingStartedUnixMs) { entry.LockBy = entry.PendingBy; entry.LockUnixMs = now; }
			}
			return done;
		}

		/// <summary>Two trains coupled into <paramref name="trainId"/>: the other's adapters come with their cars (renumbered by <paramref name="keys"/>), and each adapter now in the joint is locked by the coupling. The adapters it locked.</summary>
		public List<CouplerAdapterEndData> Coupled(int trainId, int[] carMap, int otherId, Dictionary<int, int> keys, int sequence, string by, long now)
		{
			foreach (CouplerAdapterEndData a in adapters.Where(a => otherId >= 0 && a.TrainId == otherId))
			{
				a.TrainId = trainId;
				a.CarKey = ConsistCars.Moved(keys, a.CarKey);
			}
			if (otherId >= 0) maps.Remove(otherId);
			var locked = new List<CouplerAdapterEndData>();
			Follow(trainId, carMap);
			foreach (CouplerAdapterEndData a in adapters.Where(a => a.TrainId == trainId && a.Installed && a.Place == CouplerAdapterPlace.Joint && !a.Locked))
			{
				a.Locked = true;
				a.LockBy = by ?? string.Empty;
				a.LockUnixMs = now;
				locked.Add(a.Copy());
			}
			return locked;
		}

		/// <summary>A train was cut in two: the adapters on the other section's cars go with it, and each adapter that held the cut is released. The adapters released.</summary>
		public List<CouplerAdapterEndData> Uncoupled(int trainId, int[] remainingMap, int otherId, int[] otherMap, int sequence, string by, long now)
		{
			var jointBefore = adapters.Where(a => a.TrainId == trainId && a.Place == CouplerAdapterPlace.Joint && a.Locked).ToList();
			if (otherId >= 0 && otherMap != null) Follow(otherId, otherMap);
			if (remainingMap != null) Follow(trainId, remainingMap);
			var released = new List<CouplerAdapterEndData>();
			foreach (CouplerAdapterEndData a in jointBefore.Where(a => a.Place == CouplerAdapterPlace.Front || a.Place == CouplerAdapterPlace.Rear))
			{
				a.Locked = false;
				a.By = by ?? string.Empty;
				a.UnixMs = now;
				released.Add(a.Copy());
			}
			return released;
		}

		/// <summary>Cars went between a player's train and a section: each adapter goes with its car. True when one moved.</summary>
		public bool Exchanged(int playerId, int[] playerMap, int sectionId, int[] sectionMap, int sequence)
		{
			bool moved = sectionMap != null && Follow(sectionId, sectionMap);
			return (playerMap != null && Follow(playerId, playerMap)) || moved;
		}
	}
}

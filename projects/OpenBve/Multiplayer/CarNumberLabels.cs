using System.Collections.Generic;
using Multiplayer.Data;
using TrainManager.Trains;

namespace OpenBve.Multiplayer
{
	/// <summary>Works out the number label of each car of a train. These are the same labels the camera topbar shows
	/// (<see cref="ConsistControls.CarLabel(TrainBase, int)"/>), cut at every saved joint, couplings and articulations
	/// included, so a player can see which unit they are standing next to.</summary>
	internal static class CarNumberLabels
	{
		/// <summary>One train's geometry, the labels, and what they were computed from. The book is compared by reference:
		/// editing a consist installs a new one.</summary>
		internal sealed class Entry
		{
			/// <summary>The consist book these numbers were computed against.</summary>
			internal ConsistControlsData Book;
			/// <summary>
			/// First, Last, Anchor, Labels and CameraLabels are parallel arrays, one slot per cut
			/// unit, always rebuilt together at the same length.
			/// </summary>
			internal int[] First = new int[0];
			internal int[] Last = new int[0];
			internal int[] Anchor = new int[0];
			/// <summary>The label of each cut unit.</summary>
			internal string[] Labels = new string[0];
			/// <summary>The label of each cut unit as the camera shows it.</summary>
			internal string[] CameraLabels = new string[0];
			/// <summary>How many cars were cut.</summary>
			internal int Cars = -1;
			/// <summary>The train's consist sequence the cut was computed at.</summary>
			internal int Sequence = int.MinValue;
		}
		/// <summary>Each train's geometry, labels and the inputs they were computed from, so a full re-derivation runs only when
		/// a train is cut again or somebody edits a consist.</summary>
		private static readonly Dictionary<TrainBase, Entry> Entries = new Dictionary<TrainBase, Entry>();
		/// <summary>The largest number of trains the cache will hold before it is cleared, so a session that keeps producing
		/// new trains cannot grow it without bound.</summary>
		private const int MaximumTrains = 64;
		/// <summary>How many cars the last draw labelled.</summary>
		internal static int LastDrawn;

		/// <summary>Drops the cache after a route change, when every train has been torn down.</summary>
		internal static void Reset()
		{
			Entries.Clear();
		}

		/// <summary>Returns a train's cut segments, labels and local anchors, rebuilding them only when the train has been
		/// cut again, its car count changed or somebody has saved a new consist.</summary>
		internal static Entry For(TrainBase train)
		{
			Entry entry;
			if (!Entries.TryGetValue(train, out entry))
			{
				/* The cache is cleared rather than trimmed one entry at a time: a train that is still
				 * rendered simply rebuilds on its next lookup. */
				if (Entries.Count >= MaximumTrains)
				{
					Entries.Clear();
				}
				// A new entry starts with Cars at -1, which no car count can equal, so its first
				// lookup always falls through to a rebuild.
				entry = new Entry();
				Entries[train] = entry;
			}

			// A train with no car array counts as zero cars, and then no change map is fetched for
			// it.
			int count = train.Cars == null ? 0 : train.Cars.Length;
			/* Every saved fact a cut is derived from: the book itself, which every edit replaces, the consist
			 * sequence, and the train's own car count. */
			if (entry.Cars == count && entry.Sequence == train.MultiplayerConsistSequence && object.ReferenceEquals(entry.Book, ConsistControls.Book))
			{
				return entry;
			}

			entry.Cars = count;
			entry.Sequence = train.MultiplayerConsistSequence;
			entry.Book = ConsistControls.Book;

			/* The same articulation model the controls use, cut at the links that are actually installed. */
			int id = ConsistControls.IdOf(train);
			ConsistCutLayout cut = ConsistCutLayout.Of(count == 0 ? null : ConsistChanges.MapOf(train), ConsistControls.HeadsOf(train), ConsistControls.PermanentLinksOf(train), i => ConsistControls.CarLabel(train, i), ConsistControls.RecordOf(id));
			int units = cut.Cars.Count;
			// Fresh arrays are allocated on every rebuild, sized to the number of units the cut
			// produced.
			entry.First = new int[units];
			entry.Last = new int[units];
			entry.Anchor = new int[units];
			entry.Labels = new string[units];
			entry.CameraLabels = new string[units];

			for (int unit = 0; unit < units; unit++)
			{
				ConsistCutCar car = cut.Cars[unit];
				entry.First[unit] = car.FirstIndex;
				entry.Last[unit] = car.LastIndex;
				// The anchor is the middle car of the unit, rounded down by integer division: a
				// unit spanning cars 3 to 6 anchors at (3 + 6) / 2 = 4, and a single car anchors
				// at itself.
				entry.Anchor[unit] = (car.FirstIndex + car.LastIndex) / 2;
				entry.Labels[unit] = car.Label;
				entry.CameraLabels[unit] = car.Label + " · F2";
			}

			return entry;
		}
	}
}

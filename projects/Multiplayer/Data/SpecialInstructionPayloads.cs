/*
 * Plain data classes describe special instructions: an instruction and its rows, a journey bound
 * to an instruction, how far one instruction's logic has run, the items that run owns, and the
 * record of a firing. Most classes offer Copy, which starts from MemberwiseClone and then gives
 * the copy its own lists and nested objects, so changing the copy's lists leaves the original
 * alone. Progress states can be ranked by Ordinal: Cursor 3 with WhileActive gives 3*2+1 = 7, and
 * Done outranks every other state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace Multiplayer.Data
{
	// ------------------------------------------------------------------ model

	/// <summary>One row of an instruction.</summary>
	public class SpecialInstructionBlockData
	{
		public SpecialBlockType Type;
		/// <summary>The one thing the row does or asks about (SpecialCondition
		/// or SpecialAction).</summary>
		public byte What;

		/// <summary>The row this one is controlled by (0-63), or -1 for a main
		/// block.</summary>
		public int Parent = -1;

		public SpecialSubject Subject;
		public SpecialCompare Compare;
		/// <summary>
		/// NaN marks an unset value, so tests need double.IsNaN, because NaN == NaN is false.
		/// </summary>
		public double Value = double.NaN;
		public double Value2 = double.NaN;

		public SpecialPoint Point;
		public double Position = double.NaN;
		public double Offset;
		/// <summary>
		/// A new row's end point starts as UntilRemoved rather than the enum's zero value, which
		/// Point keeps.
		/// </summary>
		public SpecialPoint ToPoint = SpecialPoint.UntilRemoved;
		public double ToPosition = double.NaN;
		public double ToOffset;

		public string Text = string.Empty;
		public int Number;
		public SpecialDistribution Distribution;

		/// <summary>
		/// MemberwiseClone is a full copy here because every field is a value type or an immutable
		/// string.
		/// </summary>
		public SpecialInstructionBlockData Copy() { return (SpecialInstructionBlockData)MemberwiseClone(); }

		/// <summary>
		/// Condition and Action both cast the same byte, so which one is meaningful depends on
		/// Type.
		/// </summary>
		public SpecialCondition Condition { get { return (SpecialCondition)What; } }
		public SpecialAction Action { get { return (SpecialAction)What; } }
	}

	public class SpecialInstructionData
	{
		public string Id = string.Empty;
		public string Name = string.Empty;
		public SpecialScope Scope;
		public SpecialDirection Direction;

		public int Priority = SpecialInstructions.DefaultPriority;

		public System.Collections.Generic.List<int> Places = new System.Collections.Generic.List<int>();

		public double FromPosition = double.NaN;

		public double ToPosition = double.NaN;

		public System.Collections.Generic.List<SpecialInstructionBlockData> Blocks = new System.Collections.Generic.List<SpecialInstructionBlockData>();

		public SpecialInstructionData Copy()
		{
			// Places and Blocks get new lists; a null list in the original becomes an empty list
			// in the copy, and a null row stays null.
			SpecialInstructionData copy = (SpecialInstructionData)MemberwiseClone();
			copy.Places = new List<int>(Places ?? new List<int>());
			copy.Blocks = new List<SpecialInstructionBlockData>(Blocks == null ? 0 : Blocks.Count);
			if (Blocks != null)
			{
				foreach (SpecialInstructionBlockData block in Blocks)
				{
					copy.Blocks.Add(block?.Copy());
				}
			}
			return copy;
		}

		/// <summary>
		/// Id is not compared: two instructions are equal when Name and Priority match and
		/// SpecialInstructions.Key gives the same key for both.
		/// </summary>
		public override bool Equals(object obj)
		{
			SpecialInstructionData other = obj as SpecialInstructionData;
			return other != null && other.Name == Name && other.Priority == Priority &&
				SpecialInstructions.Key(other) == SpecialInstructions.Key(this);
		}

		public override int GetHashCode() { return (Id ?? string.Empty).GetHashCode(); }
	}

	public class SpecialJourneyData
	{
		public string InstructionId = string.Empty;
		public string TemplateId = string.Empty;
		public int Block;
		public AiCommandData Command;

		public SpecialJourneyData Copy()
		{
			SpecialJourneyData copy = (SpecialJourneyData)MemberwiseClone();
			// A null Command stays null in the copy.
			copy.Command = Command?.Copy();
			return copy;
		}
	}

	// --------------------------------------------------------------- progress

	public class SpecialOwnedData
	{
		public SpecialControls Kind;
		public int Id;
		public int Block;

		public SpecialOwnedData Copy() { return (SpecialOwnedData)MemberwiseClone(); }
	}

	/// <summary>Where one instruction's logic has got to: the rule, the WHILE
	/// inside it, and the row.</summary>
	public class SpecialInstructionProgressData
	{
		public string InstructionId = string.Empty;

		public string InstanceKey = string.Empty;
		public int Branch;
		public int Cursor;
		public bool WhileActive;
		public SpecialRunState State;

		/// <summary>
		/// Times are milliseconds since the Unix epoch.
		/// </summary>
		public long StartedUnixMs;
		public long LastFiredUnixMs;
		public double TriggerPosition = double.NaN;
		public double PlaceFrom = double.NaN;
		public double PlaceTo = double.NaN;

		public SpecialControls Overridden;
		public System.Collections.Generic.List<SpecialOwnedData> Owned = new System.Collections.Generic.List<SpecialOwnedData>();
		public string OverriddenBy = string.Empty;
		public string SupersededBy = string.Empty;
		public string Note = string.Empty;

		/// <summary>Where the machine has got to, as one number to compare
		/// states by; a finished machine counts highest.</summary>
		public int Ordinal { get { return State == SpecialRunState.Done ? int.MaxValue : Cursor * 2 + (WhileActive ? 1 : 0); } }

		public SpecialInstructionProgressData Copy()
		{
			SpecialInstructionProgressData copy = (SpecialInstructionProgressData)MemberwiseClone();
			// A null Owned becomes an empty list in the copy, and each owned entry is copied, so
			// the lists share no entries.
			copy.Owned = new List<SpecialOwnedData>(Owned == null ? 0 : Owned.Count);
			if (Owned != null)
			{
				foreach (SpecialOwnedData owned in Owned)
				{
					copy.Owned.Add(owned?.Copy());
				}
			}
			return copy;
		}

		public override bool Equals(object obj)
		{
			SpecialInstructionProgressData other = obj as SpecialInstructionProgressData;
			// The doubles are compared with Equals rather than ==, so two unset NaN positions
			// count as equal.
			if (other == null || other.InstructionId != InstructionId || other.InstanceKey != InstanceKey ||
				other.Branch != Branch || other.Cursor != Cursor || other.WhileActive != WhileActive ||
				other.State != State || !other.TriggerPosition.Equals(TriggerPosition) ||
				!other.PlaceFrom.Equals(PlaceFrom) || !other.PlaceTo.Equals(PlaceTo) ||
				other.StartedUnixMs != StartedUnixMs || other.LastFiredUnixMs != LastFiredUnixMs ||
				other.Overridden != Overridden || other.OverriddenBy != OverriddenBy ||
				other.SupersededBy != SupersededBy || other.Note != Note)
			{
				return false;
			}
			// A null Owned list is treated as empty, so null and an empty list compare equal.
			List<SpecialOwnedData> a = Owned ?? new List<SpecialOwnedData>();
			List<SpecialOwnedData> b = other.Owned ?? new List<SpecialOwnedData>();
			if (a.Count != b.Count)
			{
				return false;
			}
			for (int i = 0; i < a.Count; i++)
			{
				// Two null entries compare equal, but a null entry never matches a non-null one,
				// because the lifted != sees null against a value.
				if (a[i]?.Kind != b[i]?.Kind || a[i]?.Id != b[i]?.Id || a[i]?.Block != b[i]?.Block)
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Only fields that Equals also compares go into the hash, so equal objects hash alike; the
		/// "/" keeps ("ab","c") apart from ("a","bc").
		/// </summary>
		public override int GetHashCode() { return ((InstructionId ?? string.Empty) + "/" + (InstanceKey ?? string.Empty)).GetHashCode(); }
	}

	// ------------------------------------------------------------ firing

	public class SpecialResolvedData
	{
		public int Block;

		/// <summary>
		/// From and To stay NaN until a range is resolved.
		/// </summary>
		public double From = double.NaN;
		public double To = double.NaN;
		public string Pattern = string.Empty;

		public SpecialResolvedData Copy() { return (SpecialResolvedData)MemberwiseClone(); }
	}

	public class SpecialInstructionFiredData
	{
		public int TrainId;

		public int Block;
		public bool Exit;

		public string InstructionId = string.Empty;
		public string InstructionKey = string.Empty;
		public string InstanceKey = string.Empty;
		public double TriggerPosition = double.NaN;
		public double PlaceFrom = double.NaN;
		public double PlaceTo = double.NaN;
		/// <summary>
		/// FrontPosition, like the other positions here, is NaN until it is set.
		/// </summary>
		public double FrontPosition = double.NaN;
		public List<SpecialResolvedData> Resolved = new List<SpecialResolvedData>();
		public string Detail = string.Empty;
	}
}

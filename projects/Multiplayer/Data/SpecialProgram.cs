using System;
using System.Collections.Generic;

namespace Multiplayer.Data
{
	// ------------------------------------------------------------------ reads

	/// <summary>One instruction's logic, validated once when it is read.</summary>
	public sealed class SpecialProgram
	{
		public readonly List<SpecialInstructionBlockData> Blocks;
		/// <summary>The branch headers in order, their conditions being Chain(...)
		/// - the IF first, an ELSE last when there is one.</summary>
		public readonly List<int> Headers = new List<int>();
		/// <summary>REPEAT's row, -1 when there is none.</summary>
		public int RepeatIndex = -1;
		public SpecialRepeat Repeat;
		public int RepeatTimes = 1;
		/// <summary>The first thing wrong with the logic, or null.</summary>
		public string Problem;

		private readonly int[] chainEnd;
		private readonly int[] bodyEnd;
		private readonly int[] afterWhile;

		private SpecialProgram(List<SpecialInstructionBlockData> blocks)
		{
			// A null instruction or block list reads as empty, which Read reports as having no
			// logic.
			Blocks = blocks ?? new List<SpecialInstructionBlockData>();
			chainEnd = new int[Blocks.Count];
			bodyEnd = new int[Blocks.Count];
			afterWhile = new int[Blocks.Count];
		}

		public static SpecialProgram Of(SpecialInstructionData instruction)
		{
			SpecialProgram program = new SpecialProgram(instruction != null ? instruction.Blocks : null);
			// Read stops at the first problem, so fields it had not reached keep their defaults.
			program.Problem = program.Read();
			return program;
		}

		private string Read()
		{
			int count = Blocks.Count;
			if (count == 0)
			{
				return "The instruction has no logic: start it with an IF.";
			}
			if (count > 64)
			{
				return "An instruction has at most " + 64 + " rows.";
			}
			for (int i = 0; i < count; i++)
			{
				if (Blocks[i] == null)
				{
					return "Row " + (i + 1) + " is missing.";
				}
			}
			SpecialInstructionBlockData first = Blocks[0];
			if (first.Type != SpecialBlockType.If || first.Parent != -1)
			{
				return "An instruction starts with an IF.";
			}
			bool elseSeen = false;
			for (int i = 0; i < count; i++)
			{
				SpecialInstructionBlockData block = Blocks[i];
				string where = "Row " + (i + 1) + " (" + SpecialInstructions.TypeWords(block.Type) + ")";
				if (block.Parent != -1)
				{
					if (block.Type != SpecialBlockType.Then)
					{
						return where + ": only THEN rows can be nested in a WHILE.";
					}
					// The parent must be an earlier main-level WHILE, so nesting is only ever one
					// level deep.
					if (block.Parent < 0 || block.Parent >= i || Blocks[block.Parent].Type != SpecialBlockType.While || Blocks[block.Parent].Parent != -1)
					{
						return where + " is nested in something that is not a WHILE before it.";
					}
					SpecialInstructionBlockData above = Blocks[i - 1];
					// A nested THEN must follow its WHILE, another row of the same WHILE, or an
					// AND/OR that joins that WHILE's condition.
					bool within = above.Parent == block.Parent || i - 1 == block.Parent ||
						(above.Parent == -1 && (above.Type == SpecialBlockType.And || above.Type == SpecialBlockType.Or) && ChainHead(i - 1) == block.Parent);
					if (!within)
					{
						return where + " is not among the rows of its WHILE.";
					}
					continue;
				}
				switch (block.Type)
				{
					case SpecialBlockType.Then:
					case SpecialBlockType.WaitUntil:
					case SpecialBlockType.While:
					case SpecialBlockType.Until:
						break;
					case SpecialBlockType.If:
						if (i != 0)
						{
							return where + ": there is one IF, the first row. Use ELSE IF for another branch.";
						}
						Headers.Add(i);
						break;
					case SpecialBlockType.ElseIf:
					case SpecialBlockType.Else:
						if (elseSeen)
						{
							return where + " comes after the ELSE, which is the last branch.";
						}
						if (block.Type == SpecialBlockType.Else)
						{
							elseSeen = true;
						}
						Headers.Add(i);
						break;
					case SpecialBlockType.And:
					case SpecialBlockType.Or:
						if (i == 0 || ChainHead(i) < 0)
						{
							return where + " has no condition before it to join.";
						}
						break;
					case SpecialBlockType.Repeat:
						if (i != count - 1)
						{
							return where + ": REPEAT is the last row.";
						}
						RepeatIndex = i;
						// What is cast before it is checked; IsDefined rejects any value outside
						// the enum.
						Repeat = (SpecialRepeat)block.What;
						if (!Enum.IsDefined(typeof(SpecialRepeat), Repeat) || Repeat == SpecialRepeat.None)
						{
							return where + ": repeat for every place, or a number of times.";
						}
						// Every-place repeats have no count, so int.MaxValue stands in as
						// unbounded.
						RepeatTimes = Repeat == SpecialRepeat.Times ? block.Number : int.MaxValue;
						if (Repeat == SpecialRepeat.Times && (block.Number < 1 || block.Number > 20))
						{
							return where + ": repeat between 1 and " + 20 + " times.";
						}
						break;
					default:
						return where + " is not a kind of row an instruction has.";
				}
			}
			// Every row gets a chain end and a WHILE end, not just condition rows. A chain stops
			// at the first row that is nested or not an AND/OR; for IF, AND, OR, THEN that gives
			// chainEnd[0] = 3.
			for (int i = count - 1; i >= 0; i--)
			{
				int end = i + 1;
				while (end < count && Blocks[end].Parent == -1 && (Blocks[end].Type == SpecialBlockType.And || Blocks[end].Type == SpecialBlockType.Or))
				{
					end++;
				}
				chainEnd[i] = end;
				int after = end;
				if (Blocks[i].Type == SpecialBlockType.While && Blocks[i].Parent == -1)
				{
					// A WHILE's rows are only the nested rows right after its chain; the check on
					// nested rows above keeps them in one unbroken run.
					while (after < count && Blocks[after].Parent == i)
					{
						after++;
					}
				}
				afterWhile[i] = after;
			}
			for (int i = 0; i < Headers.Count; i++)
			{
				// A branch runs to the next header, else to REPEAT, else to the end. With headers
				// 0 and 3 and REPEAT at 6, the bodies end at 3 and 6.
				int end = i + 1 < Headers.Count ? Headers[i + 1] : (RepeatIndex >= 0 ? RepeatIndex : count);
				bodyEnd[Headers[i]] = end;
				if (BodyStart(Headers[i]) > end)
				{
					return "Row " + (Headers[i] + 1) + "'s conditions run into the next branch.";
				}
			}
			for (int i = 0; i < count; i++)
			{
				SpecialInstructionBlockData block = Blocks[i];
				// A WHILE whose rows end where its chain ends has no THEN rows.
				if (block.Parent == -1 && block.Type == SpecialBlockType.While && afterWhile[i] == chainEnd[i])
				{
					return "Row " + (i + 1) + " (WHILE) has no THEN row nested in it.";
				}
			}
			return null;
		}

		/// <summary>The chain head a main-level row continues, or -1 if it does
		/// not continue one - the condition and, behind it, its AND/OR rows.</summary>
		private int ChainHead(int index)
		{
			// Walks back over AND/OR rows. Reaching a nested row gives -1, so an AND/OR after a
			// WHILE's THEN rows joins nothing.
			for (int i = index - 1; i >= 0; i--)
			{
				SpecialInstructionBlockData block = Blocks[i];
				if (block.Parent != -1)
				{
					return -1;
				}
				if (block.Type == SpecialBlockType.And || block.Type == SpecialBlockType.Or)
				{
					continue;
				}
				return SpecialInstructions.IsConditionRow(block.Type) ? i : -1;
			}
			return -1;
		}

		/// <summary>Where the chain headed by a condition row ends.</summary>
		public int ChainEnd(int index) { return chainEnd[index]; }

		/// <summary>A chain's rows, its head first.</summary>
		public IEnumerable<int> Chain(int index)
		{
			for (int i = index; i < chainEnd[index]; i++)
			{
				yield return i;
			}
		}

		/// <summary>Where the body of a branch starts - after its conditions,
		/// or next to it for an ELSE.</summary>
		public int BodyStart(int header)
		{
			// An ELSE has no conditions, so its body starts on the next row.
			return Blocks[header].Type == SpecialBlockType.Else ? header + 1 : chainEnd[header];
		}

		/// <summary>Where the body of a branch ends - at the next branch's
		/// header or REPEAT.</summary>
		public int BodyEnd(int header)
		{
			return bodyEnd[header];
		}

		/// <summary>Where a WHILE's rows end.</summary>
		public int AfterWhile(int index) { return afterWhile[index]; }

		/// <summary>A WHILE's THEN rows.</summary>
		public List<int> Children(int index)
		{
			List<int> children = new List<int>();
			for (int i = chainEnd[index]; i < afterWhile[index]; i++)
			{
				children.Add(i);
			}
			return children;
		}

		/// <summary>The row `index` leads on to - past a condition's chain or a
		/// WHILE's rows; every other row moves on to the next.</summary>
		public int After(int index)
		{
			switch (Blocks[index].Type)
			{
				case SpecialBlockType.WaitUntil:
				case SpecialBlockType.Until:
					// These rows carry a chain, so stepping on skips their AND/OR rows.
					return chainEnd[index];
				case SpecialBlockType.While:
					return afterWhile[index];
				default:
					return index + 1;
			}
		}

		public bool HasElse { get { return Headers.Count > 0 && Blocks[Headers[Headers.Count - 1]].Type == SpecialBlockType.Else; } }
	}
}

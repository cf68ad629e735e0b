using System;
using System.Collections.Generic;

namespace Multiplayer.Data
{
	/// <summary>One piece of work a special instruction does</summary>
	public sealed class SpecialWork
	{
		public int Block;

		public SpecialAction Action;

		public AiCommandData Command;

		public string Report;

		public string Skip;

		public bool Undo;
	}

	/// <summary>What one special instruction does when it fires</summary>
	public sealed class SpecialFiring
	{
		/// <summary>The instruction that fired</summary>
		public SpecialInstructionData Instruction;

		/// <summary>Progress before it</summary>
		public SpecialInstructionProgressData Before;

		/// <summary>Progress after it</summary>
		public SpecialInstructionProgressData After;

		public AiOrdersData Orders;

		/// <summary>
		/// Starts empty, so a firing with no work has an empty list rather than null.
		/// </summary>
		public List<SpecialWork> Work = new List<SpecialWork>();
	}
}

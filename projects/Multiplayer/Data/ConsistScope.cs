namespace Multiplayer.Data
{
	/// <summary>
	/// One scope of a played train: the folder it was validated from, how many cars that folder
	/// declares, its permanent links, and whether a trainline and a brake pipe are declared.
	/// </summary>
	public sealed class ConsistScopeFolder
	{
		/// <summary>The scope this folder is used for.</summary>
		public int Scope;

		/// <summary>
		/// The folder the scope was validated from. Empty names the train folder as a whole.
		/// </summary>
		public string TrainFolder = string.Empty;

		/// <summary>The car count the website's listing gives that folder; zero when it names none.</summary>
		public int FolderCars;

		/// <summary>
		/// The permanent links of this scope, or null when there are none.
		/// </summary>
		public int[] PermanentLinks;

		/// <summary>Whether the trainline is declared on this folder.</summary>
		public bool Trainline;

		/// <summary>Whether the brake pipe is declared on this folder. See <see cref="Trainline"/>.</summary>
		public bool BrakePipe;

		/// <summary>
		/// The links array is cloned, so editing the copy's links never changes this folder's
		/// links.
		/// </summary>
		public ConsistScopeFolder Copy()
		{
			return new ConsistScopeFolder
			{
				Scope = Scope,
				TrainFolder = TrainFolder,
				FolderCars = FolderCars,
				PermanentLinks = PermanentLinks == null ? null : (int[])PermanentLinks.Clone(),
				Trainline = Trainline,
				BrakePipe = BrakePipe
			};
		}

		public override string ToString()
		{
			// The invariant culture keeps the scope number free of locale formatting, e.g.
			// "2=Folder+trainline". The car count and links are left out.
			return Scope.ToString(System.Globalization.CultureInfo.InvariantCulture) + "=" + TrainFolder
				+ (Trainline ? "+trainline" : string.Empty)
				+ (BrakePipe ? "+pipe" : string.Empty);
		}
	}
}

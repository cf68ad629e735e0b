// Stand-in for openBVE's OpenBveApi library (OpenBveApi.FileSystem.FileSystem): the program's data folder, which the game client reads.
namespace OpenBveApi.FileSystem
{
	public partial class FileSystem
	{
		/// <summary>The program's own data (icons, sounds), the Data folder beside the program.</summary>
		public string DataFolder => System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "Data");

		/// <summary>The data folder, or a path beneath it.</summary>
		public string GetDataFolder(params string[] parts)
		{
			string folder = DataFolder;
			foreach (string part in parts) folder = System.IO.Path.Combine(folder, part);
			return folder;
		}
	}
}

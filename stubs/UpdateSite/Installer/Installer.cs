// Stand-in for the OBND client installer that the update site offers (not in the tree): ClientUpdater downloads it, checks its
// SHA-256 and starts it. It installs nothing; it says that it ran, from where and as which version.
using System;
using System.Reflection;

namespace Installer
{
	internal static class Program
	{
		private static void Main()
		{
			Console.WriteLine("OBND installer " + Assembly.GetExecutingAssembly().GetName().Version + " started from " + Assembly.GetExecutingAssembly().Location + " (stand-in: nothing is installed)");
		}
	}
}

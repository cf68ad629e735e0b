// Stand-in for openBVE's OpenBveApi library (OpenBveApi.Hosts): only the members the project calls, written from its callers.
using System;
using OpenBveApi.Trains;

namespace OpenBveApi.Hosts
{
	/// <summary>The program that hosts the API.</summary>
	public enum HostApplication
	{
		OpenBve,
		Minimal
	}

	/// <summary>The operating system the host runs on.</summary>
	public enum HostPlatform
	{
		MicrosoftWindows,
		GNULinux,
		AppleOSX
	}

	/// <summary>What the API asks of the program that hosts it.</summary>
	public abstract partial class HostInterface
	{
		public readonly HostApplication Application;

		/// <summary>The operating system this process runs on.</summary>
		public readonly HostPlatform Platform;

		protected HostInterface(HostApplication host)
		{
			Application = host;
			if (Environment.OSVersion.Platform == PlatformID.Win32NT) Platform = HostPlatform.MicrosoftWindows;
			else Platform = System.IO.Directory.Exists("/System/Library") ? HostPlatform.AppleOSX : HostPlatform.GNULinux;
		}

		/// <summary>Loads a track following object from its file.</summary>
		public abstract AbstractTrain ParseTrackFollowingObject(string objectPath, string tfoFile);
	}
}

// Stand-in for openBVE's OpenBveApi library (OpenBveApi.Runtime.StationStopMode): only the members the project calls, written from its callers.
namespace OpenBveApi.Runtime
{
	/// <summary>Which trains stop at a station.</summary>
	public enum StationStopMode
	{
		AllStop = 0,
		AllPass = 1,
		PlayerStop = 2,
		PlayerPass = 3,
		AllRequestStop = 4,
		PlayerRequestStop = 5
	}
}

// Stand-in for openBVE's OpenBveApi library (OpenBveApi.Trains.AbstractTrain): only the members the project calls, written from its callers.
namespace OpenBveApi.Trains
{
	/// <summary>The base of every train the host knows.</summary>
	public abstract partial class AbstractTrain
	{
	}
}

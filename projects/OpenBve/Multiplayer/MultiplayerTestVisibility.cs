using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LibRender2.Trains;
using TrainManager.Trains;

namespace OpenBve.Multiplayer
{
	/// <summary>Which operators' trains a test run would see drawn in the world.</summary>
	internal static class MultiplayerTestVisibility
	{
		/// <summary>Whether the train is in the simulation with at least one car section shown.</summary>
		internal static bool IsSemanticallyVisibleInWorld(TrainBase train)
		{
			return MultiplayerMinimap.WouldShowTrainDot(train) && train.Cars.Any(c => c != null && c.CurrentCarSection != CarSectionType.NotVisible);
		}

		internal static SortedSet<int> CollectSemanticVisibleOperatorIds(Connection connection)
		{
			SortedSet<int> ids = new SortedSet<int>();
			foreach (KeyValuePair<int, TrainBase> entry in connection.OperatorsTrain)
			{
				if (connection.IsOperatorTrainLiveInSimulation(entry.Value) && IsSemanticallyVisibleInWorld(entry.Value))
				{
					ids.Add(entry.Key);
				}
			}
			return ids;
		}

		internal static string FormatIdList(IEnumerable<int> ids)
		{
			return string.Join(",", ids.OrderBy(id => id).Select(id => id.ToString(CultureInfo.InvariantCulture)));
		}
	}
}

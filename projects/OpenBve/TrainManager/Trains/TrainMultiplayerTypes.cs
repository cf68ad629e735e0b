using OpenBveApi.Math;
using TrainManager.Handles;

namespace TrainManager.Trains
{
    /// <summary>Handle positions a multiplayer procedure holds a train at, over what its driver does.</summary>
    public class MultiplayerHandleHold
    {
        public int Power;
        public int Brake;
        public bool Emergency;
        /// <summary>The reverser position held, or null to leave the reverser alone.</summary>
        public ReverserPosition? Reverser;

        /// <summary>The train secured: no power, the emergency brake on.</summary>
        public static MultiplayerHandleHold Secured()
        {
            return new MultiplayerHandleHold { Power = 0, Brake = 0, Emergency = true };
        }
    }

    /// <summary>A driver's cab in a train: its car, which way it faces, and whether it is at an end.</summary>
    public class CabSeat
    {
        public int CarIndex;
        public int CarKey;
        public string TrainFolder;
        public bool FacesDown;
        /// <summary>Whether the cab is at an end of the train and faces out of it.</summary>
        public bool Leading;
        /// <summary>Whether the train is driven from this cab now.</summary>
        public bool Active;
    }

    /// <summary>What moving into another car's cab brings along: the cab's handles, panel and plugin.</summary>
    public class CabFitting
    {
        public CabHandles Handles;
        public string TrainFolder;
        public string PanelFile;
        public Vector3 Driver;
        public LibRender2.Trains.CarSection Interior;
        public SafetySystems.Plugin Plugin;
        public string PluginFile = string.Empty;
    }

    /// <summary>What a coupling joins between two cars besides the couplers.</summary>
    public struct CouplingLink
    {
        public bool BrakePipe;
        public bool Trainline;
    }

    /// <summary>An AI whose train's doors follow another game's reports instead of the train's own door logic.</summary>
    public interface IReportedDoorsAI
    {
    }
}

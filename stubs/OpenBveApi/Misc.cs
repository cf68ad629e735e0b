// Stand-in for openBVE's OpenBveApi library (OpenBveApi.GameMode, OpenBveApi.Graphics, OpenBveApi.Motor, OpenBveApi.Runtime's
// AISupport/VehicleSpecs, OpenBveApi.Sounds, OpenBveApi.World): only the members the project calls, written from its callers.
namespace OpenBveApi
{
	/// <summary>How forgiving the game is.</summary>
	public enum GameMode
	{
		Arcade,
		Normal,
		Expert,
		Developer
	}
}

namespace OpenBveApi.Graphics
{
	/// <summary>Where text is drawn from the point given.</summary>
	public enum TextAlignment
	{
		TopLeft,
		TopMiddle,
		TopRight,
		CenterLeft,
		CenterMiddle,
		CenterRight,
		BottomLeft,
		BottomMiddle,
		BottomRight
	}
}

namespace OpenBveApi.Motor
{
	/// <summary>The parts of an engine.</summary>
	public enum EngineComponent
	{
		Gearbox,
		Engine,
		Fuel
	}
}

namespace OpenBveApi.Runtime
{
	/// <summary>How far a safety plugin supports the AI.</summary>
	public enum AISupport
	{
		None,
		Basic
	}

	/// <summary>What a plugin is told of the train it runs on.</summary>
	public class VehicleSpecs
	{
		public readonly int PowerNotches;
		public readonly int BrakeNotches;
		public readonly bool HasHoldBrake;
		public readonly int Cars;

		public VehicleSpecs(int powerNotches, int brakeNotches, bool hasHoldBrake, int cars)
		{
			PowerNotches = powerNotches;
			BrakeNotches = brakeNotches;
			HasHoldBrake = hasHoldBrake;
			Cars = cars;
		}
	}
}

namespace OpenBveApi.Sounds
{
	/// <summary>Where a sound source is in its playing.</summary>
	public enum SoundSourceState
	{
		PlayPending,
		Playing,
		StopPending,
		Stopped
	}
}

namespace OpenBveApi.World
{
	/// <summary>The namespace OpenBveApi.World, which the client names in a using; nothing of it is called.</summary>
	internal static class NamespaceMarker
	{
	}
}

namespace OpenBveApi.Runtime
{
	/// <summary>The horns a plugin is told of.</summary>
	public enum HornTypes
	{
		Primary,
		Secondary,
		Music
	}
}

namespace OpenBveApi.Interface
{
	/// <summary>An input device plugin that drives a train and is told of its specifications.</summary>
	public interface ITrainInputDevice
	{
		void SetVehicleSpecs(Runtime.VehicleSpecs specs);
	}
}

namespace OpenBveApi.Runtime
{
	/// <summary>Where the camera is.</summary>
	public enum CameraViewMode
	{
		Interior,
		InteriorLookAhead,
		Exterior,
		Track,
		FlyBy,
		FlyByZooming,
		ExteriorWalk
	}

	/// <summary>The kind of a station.</summary>
	public enum StationType
	{
		Normal,
		ChangeEnds,
		Terminal,
		Jump
	}
}

namespace OpenBveApi.Interface
{
	/// <summary>Where a digital control stands.</summary>
	public enum DigitalControlState
	{
		Released,
		ReleasedAcknowledged,
		Pressed,
		PressedAcknowledged
	}
}

namespace OpenBveApi
{
	public static class DictionaryExtensions
	{
		/// <summary>The value at a key if it is of the type asked for.</summary>
		public static bool TryGetTypedValue<TKey, TValue, T>(this System.Collections.Generic.Dictionary<TKey, TValue> dictionary, TKey key, out T value) where T : TValue
		{
			value = default(T);
			if (!dictionary.TryGetValue(key, out TValue found) || !(found is T)) return false;
			value = (T)found;
			return true;
		}
	}
}

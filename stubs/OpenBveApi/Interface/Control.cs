// Stand-in for openBVE's OpenBveApi library (OpenBveApi.Interface.Control, Translations.Command/CommandType, OpenBveApi.Input.Key): only the members the project calls, written from its callers.
using System;

namespace OpenBveApi.Interface
{
	/// <summary>How a control is operated.</summary>
	public enum ControlMethod
	{
		Invalid = 0,
		Keyboard = 1,
		Joystick = 2,
		RailDriver = 3
	}

	/// <summary>The part of a joystick a control is bound to.</summary>
	public enum JoystickComponent
	{
		Invalid,
		Axis,
		FullAxis,
		Ball,
		Hat,
		Button
	}

	/// <summary>Keyboard modifiers held with a key.</summary>
	[Flags]
	public enum KeyboardModifier
	{
		None = 0,
		Shift = 1,
		Ctrl = 2,
		Alt = 4
	}

	/// <summary>One binding of a command to an input.</summary>
	public struct Control
	{
		public Translations.Command Command;
		public Translations.CommandType InheritedType;
		public ControlMethod Method;
		public KeyboardModifier Modifier;
		public Guid Device;
		public JoystickComponent Component;
		public int Element;
		public int Direction;
		public Input.Key Key;
		public int Option;
		public DigitalControlState DigitalState;
		public double AnalogState;
	}

	public static partial class Translations
	{
		/// <summary>The commands a control can carry.</summary>
		public enum Command
		{
			None = 0,
			EmergencyStopToggle,
			EssentialTimetable,
			TugTest,
			CabChange
		}

		/// <summary>How a command takes its input.</summary>
		public enum CommandType
		{
			Digital,
			AnalogHalf,
			AnalogFull
		}
	}
}

namespace OpenBveApi.Input
{
	/// <summary>Keyboard keys.</summary>
	public enum Key
	{
		Unknown = 0
	}
}

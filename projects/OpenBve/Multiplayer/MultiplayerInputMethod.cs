using Multiplayer;
using OpenBveApi.Interface;

namespace OpenBve.Multiplayer
{
	/// <summary>
	/// The current operator's current control method, for the roster's icon.
	/// It follows the controls that are engaged: a joystick or RailDriver control wins over the keyboard, and with nothing engaged the last method is kept.
	/// </summary>
	internal static class MultiplayerInputMethod
	{
		internal static ControlInputMethod Current;

		internal static void Observe(Control[] controls)
		{
			if (controls == null)
			{
				return;
			}

			bool keyboard = false;
			bool gamepad = false;

			for (int i = 0; i < controls.Length; i++)
			{
				bool engaged = controls[i].DigitalState == DigitalControlState.Pressed ||
				               controls[i].DigitalState == DigitalControlState.PressedAcknowledged ||
				               controls[i].AnalogState != 0.0;

				if (!engaged)
				{
					continue;
				}

				switch (controls[i].Method)
				{
					case ControlMethod.Keyboard:
						keyboard = true;
						break;
					case ControlMethod.Joystick:
					case ControlMethod.RailDriver:
						gamepad = true;
						break;
				}
			}

			if (gamepad)
			{
				Current = ControlInputMethod.Joystick;
				return;
			}

			if (keyboard)
			{
				Current = ControlInputMethod.Keyboard;
			}
		}

		internal static void Reset()
		{
			Current = ControlInputMethod.Unknown;
		}
	}
}

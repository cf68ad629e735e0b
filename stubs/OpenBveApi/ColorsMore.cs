// Stand-in for openBVE's OpenBveApi library (OpenBveApi.Colors: Color24, Color32, MessageColor and the named Color128s): only the members the project calls.
namespace OpenBveApi.Colors
{
	public partial struct Color128
	{
		public static readonly Color128 White = new Color128(1.0f, 1.0f, 1.0f, 1.0f);
		public static readonly Color128 Black = new Color128(0.0f, 0.0f, 0.0f, 1.0f);
		public static readonly Color128 Red = new Color128(1.0f, 0.0f, 0.0f, 1.0f);
	}

	/// <summary>A colour of three byte channels.</summary>
	public struct Color24
	{
		public byte R;
		public byte G;
		public byte B;

		public Color24(byte r, byte g, byte b)
		{
			R = r; G = g; B = b;
		}

		public static readonly Color24 Blue = new Color24(0, 0, 255);
	}

	/// <summary>A colour of four byte channels.</summary>
	public struct Color32
	{
		public byte R;
		public byte G;
		public byte B;
		public byte A;

		public Color32(byte r, byte g, byte b, byte a)
		{
			R = r; G = g; B = b; A = a;
		}
	}

	/// <summary>The colours a game message is shown in.</summary>
	public enum MessageColor
	{
		None,
		Black,
		Gray,
		White,
		Red,
		Orange,
		Green,
		Blue,
		Magenta
	}
}

// Stand-in for openBVE's OpenBveApi library (OpenBveApi.Colors.Color128): only the members the project calls, written from its callers.
namespace OpenBveApi.Colors
{
	/// <summary>A colour of four float channels, each 0..1.</summary>
	public partial struct Color128
	{
		public float R;
		public float G;
		public float B;
		public float A;

		public Color128(float r, float g, float b, float a)
		{
			R = r; G = g; B = b; A = a;
		}
	}
}

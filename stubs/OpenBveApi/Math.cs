// Stand-in for openBVE's OpenBveApi library (OpenBveApi.Math.Vector3): only the members the project calls, written from its callers.
namespace OpenBveApi.Math
{
	/// <summary>A point or direction in world space.</summary>
	public partial struct Vector3
	{
		public double X;
		public double Y;
		public double Z;

		public Vector3(double x, double y, double z)
		{
			X = x; Y = y; Z = z;
		}
	}
}

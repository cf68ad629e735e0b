// Stand-in for openBVE's OpenBveApi library (OpenBveApi.Math.Vector2, Vector4D, Matrix4D and Vector3 arithmetic): only the members the project calls, written from its callers.
namespace OpenBveApi.Math
{
	/// <summary>A point or size on the screen or a texture.</summary>
	public struct Vector2
	{
		public double X;
		public double Y;

		public Vector2(double x, double y)
		{
			X = x; Y = y;
		}

		public static readonly Vector2 One = new Vector2(1.0, 1.0);
	}

	public struct Vector4D
	{
		public double X;
		public double Y;
		public double Z;
		public double W;
	}

	/// <summary>A 4x4 transformation matrix, by rows.</summary>
	public struct Matrix4D
	{
		public Vector4D Row0;
		public Vector4D Row1;
		public Vector4D Row2;
		public Vector4D Row3;
	}
}

namespace OpenBveApi.Math
{
	public partial struct Vector3
	{
		public static readonly Vector3 Zero = new Vector3(0.0, 0.0, 0.0);

		public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.X + b.X, a.Y + b.Y, a.Z + b.Z); }
		public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.X - b.X, a.Y - b.Y, a.Z - b.Z); }
		public static Vector3 operator *(double f, Vector3 a) { return new Vector3(f * a.X, f * a.Y, f * a.Z); }
		public static Vector3 operator *(Vector3 a, double f) { return f * a; }
		public static bool operator ==(Vector3 a, Vector3 b) { return a.X == b.X && a.Y == b.Y && a.Z == b.Z; }
		public static bool operator !=(Vector3 a, Vector3 b) { return !(a == b); }
		public override bool Equals(object obj) { return obj is Vector3 v && v == this; }
		public override int GetHashCode() { return X.GetHashCode() ^ Y.GetHashCode() ^ Z.GetHashCode(); }

		/// <summary>The length.</summary>
		public double Norm() { return System.Math.Sqrt(X * X + Y * Y + Z * Z); }
		public static double Norm(Vector3 v) { return v.Norm(); }
		public static double Dot(Vector3 a, Vector3 b) { return a.X * b.X + a.Y * b.Y + a.Z * b.Z; }
	}
}

// Stand-in for openBVE's OpenBveApi library (OpenBveApi.Objects: meshes, static and animated objects, their states): only the members
// the project calls, written from its callers.
using OpenBveApi.Colors;
using OpenBveApi.Math;
using OpenBveApi.Textures;

namespace OpenBveApi.Objects
{
	/// <summary>Any object a route or train file loads.</summary>
	public abstract class UnifiedObject
	{
	}

	/// <summary>A vertex: where it is and where it takes its texture from.</summary>
	public class VertexTemplate
	{
		public Vector3 Coordinates;
		public Vector2 TextureCoordinates;
	}

	public class ColoredVertex : VertexTemplate
	{
		public Color128 Color;
	}

	public class AnimatedVertex : VertexTemplate
	{
		public int[] MatrixChain;
	}

	public class LightMappedVertex : VertexTemplate
	{
		public Vector2 LightMapCoordinates;
	}

	[System.Flags]
	public enum FaceFlags : byte { Face2 = 1 }

	public struct MeshFaceVertex
	{
		public int Index;
		public Vector3 Normal;
	}

	public struct MeshFace
	{
		public MeshFaceVertex[] Vertices;
		public ushort Material;
		public FaceFlags Flags;
	}

	[System.Flags]
	public enum MaterialFlags : byte { None = 0, Emissive = 1, TransparentColor = 2 }

	public enum MeshMaterialBlendMode : byte { Normal, Additive }

	public struct MeshMaterial
	{
		public MaterialFlags Flags;
		public Color32 Color;
		public Color24 TransparentColor;
		public Color32 EmissiveColor;
		public Color24 SpecularColor;
		public Texture DaytimeTexture;
		public Texture NighttimeTexture;
		public Texture LightMapTexture;
		public MeshMaterialBlendMode BlendMode;
		public ushort GlowAttenuationData;
		public OpenGlTextureWrapMode? WrapMode;
	}

	/// <summary>The geometry of an object.</summary>
	public class Mesh
	{
		public VertexTemplate[] Vertices = new VertexTemplate[0];
		public MeshFace[] Faces = new MeshFace[0];
		public MeshMaterial[] Materials = new MeshMaterial[0];
	}

	/// <summary>An object that does not move of itself.</summary>
	public class StaticObject : UnifiedObject
	{
		public Mesh Mesh = new Mesh();
		public bool Dynamic;
		public double StartingTrackDistance;
		public double EndingTrackDistance;
	}

	/// <summary>A placed copy of an object.</summary>
	public class ObjectState
	{
		public StaticObject Prototype;
		public Matrix4D Translation;
		public Matrix4D Rotate;
		public double StartingDistance;
		public double EndingDistance;
		public Vector3 WorldPosition;
		public bool DisableShadowCasting;
	}

	/// <summary>An object of several states, chosen from by its functions.</summary>
	public class AnimatedObject
	{
		public ObjectState[] States = new ObjectState[0];
		public int CurrentState;
		/// <summary>The state shown now.</summary>
		public ObjectState internalObject;

		/// <summary>Loads the textures of every state.</summary>
		public void LoadTextures()
		{
		}
	}

	/// <summary>An object animated by keyframes.</summary>
	public class KeyframeAnimatedObject
	{
		public ObjectState[] Objects = new ObjectState[0];
	}

	/// <summary>An animated object placed in the world.</summary>
	public abstract class WorldObject
	{
		public AnimatedObject Object;
		public Vector3 Position;
		public double TrackPosition;
		public Vector3 Direction;
		public double Radius;
		public bool Visible;
	}
}

// A fill for OpenTK 3's BlendingFactor, which OpenTK 2.0.0 (the version served) names BlendingFactorSrc/BlendingFactorDest.
namespace OpenTK.Graphics.OpenGL
{
	public enum BlendingFactor
	{
		Zero = 0,
		One = 1,
		SrcColor = 0x0300,
		OneMinusSrcColor = 0x0301,
		SrcAlpha = 0x0302,
		OneMinusSrcAlpha = 0x0303,
		DstAlpha = 0x0304,
		OneMinusDstAlpha = 0x0305
	}
}

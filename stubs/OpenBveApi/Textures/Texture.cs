// Stand-in for openBVE's OpenBveApi library (OpenBveApi.Textures): only the members the project calls, written from its callers.
// A texture here holds its decoded 32-bit pixels, read with System.Drawing from the file it comes from.
using OpenBveApi.Colors;

namespace OpenBveApi.Textures
{
	public enum TexturePixelFormat { RGBA, RGB, Grayscale }

	public enum TextureTransparencyType { Opaque, Partial, Alpha }

	/// <summary>The wrap modes a texture is uploaded with; a texture may be uploaded with several.</summary>
	[System.Flags]
	public enum OpenGlTextureWrapMode
	{
		ClampClamp = 1,
		ClampRepeat = 2,
		RepeatClamp = 4,
		RepeatRepeat = 8
	}

	/// <summary>A part of an image.</summary>
	public class TextureClipRegion
	{
		public int Left;
		public int Top;
		public int Width;
		public int Height;
	}

	/// <summary>How an image is turned into a texture.</summary>
	public class TextureParameters
	{
		public readonly TextureClipRegion ClipRegion;
		public readonly Color24? TransparentColor;
		public readonly Texture TransparencyTexture;

		public TextureParameters(TextureClipRegion clipRegion, Color24? transparentColor, Texture transparencyTexture)
		{
			ClipRegion = clipRegion;
			TransparentColor = transparentColor;
			TransparencyTexture = transparencyTexture;
		}
	}

	/// <summary>Where a texture's pixels come from.</summary>
	public abstract class TextureOrigin
	{
		public abstract bool GetTexture(out Texture texture);
	}

	/// <summary>A texture read from an image file.</summary>
	public class PathOrigin : TextureOrigin
	{
		public readonly string Path;
		public readonly TextureParameters Parameters;

		public PathOrigin(string path, TextureParameters parameters)
		{
			Path = path;
			Parameters = parameters;
		}

		public override bool GetTexture(out Texture texture)
		{
			texture = null;
			try
			{
				using (System.Drawing.Bitmap bitmap = new System.Drawing.Bitmap(Path))
				{
					int w = bitmap.Width, h = bitmap.Height;
					byte[] bytes = new byte[4 * w * h];
					for (int y = 0; y < h; y++)
					for (int x = 0; x < w; x++)
					{
						System.Drawing.Color c = bitmap.GetPixel(x, y);
						int i = 4 * (y * w + x);
						bytes[i] = c.R; bytes[i + 1] = c.G; bytes[i + 2] = c.B; bytes[i + 3] = c.A;
					}
					texture = new Texture(w, h, TexturePixelFormat.RGBA, bytes) { Origin = this };
					return true;
				}
			}
			catch (System.Exception)
			{
				return false;
			}
		}
	}

	/// <summary>The renderer's upload of a texture under one wrap mode.</summary>
	public class OpenGlTexture
	{
		public bool Valid;
		public int Name;
	}

	/// <summary>A texture: its size, pixels and where it comes from.</summary>
	public class Texture
	{
		public int Width;
		public int Height;
		public TexturePixelFormat PixelFormat;
		public byte[] Bytes;
		public TextureOrigin Origin;
		public bool MultipleFrames;
		public int TotalFrames = 1;
		public TextureTransparencyType Transparency;
		/// <summary>Whether the texture may be unloaded when it is not in use.</summary>
		public bool AvailableToUnload = true;
		/// <summary>The uploads, one per wrap mode (ClampClamp, ClampRepeat, RepeatClamp, RepeatRepeat).</summary>
		public OpenGlTexture[] OpenGlTextures = { new OpenGlTexture(), new OpenGlTexture(), new OpenGlTexture(), new OpenGlTexture() };

		public Texture(int width, int height, TexturePixelFormat pixelFormat, byte[] bytes)
		{
			Width = width;
			Height = height;
			PixelFormat = pixelFormat;
			Bytes = bytes;
		}

		/// <summary>Whether the texture is opaque, has pixels fully transparent only, or has partly transparent ones.</summary>
		public TextureTransparencyType GetTransparencyType()
		{
			TextureTransparencyType type = TextureTransparencyType.Opaque;
			if (Bytes == null || PixelFormat != TexturePixelFormat.RGBA) return type;
			for (int i = 3; i < Bytes.Length; i += 4)
			{
				if (Bytes[i] != 255 && Bytes[i] != 0) return TextureTransparencyType.Alpha;
				if (Bytes[i] == 0) type = TextureTransparencyType.Partial;
			}
			return type;
		}
	}
}

// Stand-in for openBVE's LibRender2 library (the renderer), as the multiplayer game carries it: only the types and members the
// client calls, written from its callers. Rectangles are drawn with OpenGL's fixed pipeline when the game has a window; text is
// drawn by System.Drawing into a bitmap that is drawn as a texture (one texture per text, kept for reuse).
using System;
using System.Collections.Generic;
using System.Linq;
using OpenBveApi.Colors;
using OpenBveApi.Graphics;
using OpenBveApi.Math;
using OpenBveApi.Objects;
using OpenBveApi.Routes;
using OpenBveApi.Textures;
using OpenTK.Graphics.OpenGL;

namespace LibRender2.Screens
{
	public enum InterfaceType
	{
		Normal,
		Pause,
		Menu,
		LoadScreen
	}
}

namespace LibRender2
{
	using LibRender2.Overlays;
	using LibRender2.Screens;

	public class Screen
	{
		public int Width = 1024;
		public int Height = 768;
	}

	public class Fonts
	{
		public Text.OpenGlFont SmallFont = new Text.OpenGlFont(12.0f);
		public Text.OpenGlFont NormalFont = new Text.OpenGlFont(16.0f);
	}

	/// <summary>Draws filled rectangles on the screen, in pixels from the top left.</summary>
	public class Rectangle
	{
		private readonly BaseRenderer renderer;

		internal Rectangle(BaseRenderer renderer)
		{
			this.renderer = renderer;
		}

		public void Draw(Texture texture, Vector2 point, Vector2 size, Color128? color = null)
		{
			if (renderer.GameWindow == null) return;
			Color128 c = color ?? Color128.White;
			GL.Disable(EnableCap.Texture2D);
			GL.Color4(c.R, c.G, c.B, c.A);
			GL.Begin(PrimitiveType.Quads);
			GL.Vertex2(point.X, point.Y);
			GL.Vertex2(point.X + size.X, point.Y);
			GL.Vertex2(point.X + size.X, point.Y + size.Y);
			GL.Vertex2(point.X, point.Y + size.Y);
			GL.End();
		}
	}

	/// <summary>Draws text on the screen.</summary>
	public class OpenGlString
	{
		private readonly BaseRenderer renderer;

		internal OpenGlString(BaseRenderer renderer)
		{
			this.renderer = renderer;
		}

		public void Draw(Text.OpenGlFont font, string text, Vector2 location, TextAlignment alignment, Color128 color, bool shadow = false)
		{
			if (renderer.GameWindow == null || string.IsNullOrEmpty(text)) return;
			int[] texture = font.Texture(text);
			// the alignment names the point of the text at the location: left/middle/right, top/center/bottom
			double x = location.X - (int)alignment % 3 * texture[1] / 2.0;
			double y = location.Y - (int)alignment / 3 * texture[2] / 2.0;
			GL.Enable(EnableCap.Blend);
			GL.BlendFunc(BlendingFactorSrc.SrcAlpha, BlendingFactorDest.OneMinusSrcAlpha);
			GL.Enable(EnableCap.Texture2D);
			GL.BindTexture(TextureTarget.Texture2D, texture[0]);
			if (shadow) Quad(x + 1, y + 1, texture, new Color128(0f, 0f, 0f, color.A));
			Quad(x, y, texture, color);
			GL.Disable(EnableCap.Texture2D);
		}

		private static void Quad(double x, double y, int[] texture, Color128 c)
		{
			GL.Color4(c.R, c.G, c.B, c.A);
			GL.Begin(PrimitiveType.Quads);
			GL.TexCoord2(0, 0); GL.Vertex2(x, y);
			GL.TexCoord2(1, 0); GL.Vertex2(x + texture[1], y);
			GL.TexCoord2(1, 1); GL.Vertex2(x + texture[1], y + texture[2]);
			GL.TexCoord2(0, 1); GL.Vertex2(x, y + texture[2]);
			GL.End();
		}
	}

	/// <summary>The game's renderer (Program.Renderer).</summary>
	public class BaseRenderer
	{
		public Cameras.CameraProperties Camera = new Cameras.CameraProperties();
		public TrackFollower CameraTrackFollower = new TrackFollower(null);
		public Screen Screen = new Screen();
		public Fonts Fonts = new Fonts();
		public Rectangle Rectangle;
		public OpenGlString OpenGlString;
		public Textures.TextureManager TextureManager = new Textures.TextureManager();
		public Objects.VisibleObjectLibrary VisibleObjects = new Objects.VisibleObjectLibrary();
		public List<ObjectState> StaticObjectStates = new List<ObjectState>();
		public List<ObjectState> DynamicObjectStates = new List<ObjectState>();
		/// <summary>The game's window, once it has one (OpenTK's GameWindow).</summary>
		public OpenTK.GameWindow GameWindow;
		public InterfaceType CurrentInterface = InterfaceType.Normal;
		public DisplayedTimetable CurrentTimetable = DisplayedTimetable.None;
		public Overlays.SpeedDisplayMode OptionSpeed = Overlays.SpeedDisplayMode.Kmph;
		public double FrameRate;
		public Matrix4D CurrentProjectionMatrix;
		public Matrix4D CurrentViewMatrix;
		public bool KeptFaceLists = true;
		public bool SkipRedundantState = true;
		public bool? FrustumCullingOverride;
		public bool FrustumCullingActive => FrustumCullingOverride ?? true;

		public BaseRenderer()
		{
			Rectangle = new Rectangle(this);
			OpenGlString = new OpenGlString(this);
		}

		public void SetBlendFunc(BlendingFactor source, BlendingFactor destination)
		{
			if (GameWindow == null) return;
			GL.Enable(EnableCap.Blend);
			GL.BlendFunc((BlendingFactorSrc)source, (BlendingFactorDest)destination);
		}

		public void UnsetBlendFunc()
		{
			if (GameWindow != null) GL.Disable(EnableCap.Blend);
		}

		public void UpdateViewingDistances(double backgroundImageDistance)
		{
			Camera.ForwardViewingDistance = backgroundImageDistance;
			Camera.BackwardViewingDistance = 0.0;
		}

		public void UpdateViewport(Viewports.ViewportChangeMode mode)
		{
			if (GameWindow == null) return;
			Screen.Width = GameWindow.Width;
			Screen.Height = GameWindow.Height;
			GL.Viewport(0, 0, Screen.Width, Screen.Height);
		}

		/// <summary>The number of objects in view whose textures are not loaded yet; expected is set to the objects in view.</summary>
		public int CountLateObjects(ref int expected)
		{
			lock (VisibleObjects.LockObject)
			{
				expected = VisibleObjects.Objects.Count;
				return VisibleObjects.Objects.Keys.Count(o => o.Prototype?.Mesh?.Materials.Any(m => m.DaytimeTexture != null && !m.DaytimeTexture.OpenGlTextures.Any(t => t.Valid)) ?? false);
			}
		}
	}
}

namespace LibRender2.Cameras
{
	/// <summary>Where the camera sits relative to what it follows.</summary>
	public struct CameraAlignment
	{
		public Vector3 Position;
		public double Yaw;
		public double Pitch;
		public double Roll;
		public double TrackPosition;
		public double Zoom;
	}

	public class CameraProperties
	{
		public OpenBveApi.Runtime.CameraViewMode CurrentMode = OpenBveApi.Runtime.CameraViewMode.Interior;
		public CameraAlignment Alignment;
		public CameraAlignment AlignmentDirection;
		public CameraAlignment AlignmentSpeed;
		public Vector3 AbsolutePosition;
		public Vector3 AbsoluteDirection = new Vector3(0.0, 0.0, 1.0);
		public double ForwardViewingDistance = 600.0;
		public double BackwardViewingDistance;
		public TrainManager.Car.CameraRestrictionMode CurrentRestriction;
		public bool IsTransitioning;
		public int PreviousCameraCar = -1;
		public int TargetCameraCar = -1;
	}
}

namespace LibRender2.Objects
{
	/// <summary>The objects in view and their faces.</summary>
	public class VisibleObjectLibrary
	{
		public readonly object LockObject = new object();
		public readonly Dictionary<ObjectState, int> Objects = new Dictionary<ObjectState, int>();
		public readonly List<FaceState> OpaqueFaces = new List<FaceState>();
		public readonly List<FaceState> AlphaFaces = new List<FaceState>();
		public readonly List<FaceState> OverlayOpaqueFaces = new List<FaceState>();
		public readonly List<FaceState> OverlayAlphaFaces = new List<FaceState>();
	}

	/// <summary>One face of an object in view.</summary>
	public class FaceState
	{
		public ObjectState Object;
		public MeshFace Face;
	}
}

namespace LibRender2.Overlays
{
	public enum DisplayedTimetable
	{
		None,
		Default,
		Custom,
		Multiplayer
	}

	public enum SpeedDisplayMode
	{
		None,
		Kmph,
		Mph
	}
}

namespace LibRender2.Text
{
	/// <summary>A font the renderer draws with.</summary>
	public class OpenGlFont
	{
		public readonly float FontSize;

		public OpenGlFont(float fontSize)
		{
			FontSize = fontSize;
		}

		/// <summary>The size of a text in pixels.</summary>
		public Vector2 MeasureString(string text)
		{
			using (System.Drawing.Bitmap bitmap = new System.Drawing.Bitmap(1, 1))
			using (System.Drawing.Graphics graphics = System.Drawing.Graphics.FromImage(bitmap))
			using (System.Drawing.Font font = new System.Drawing.Font(System.Drawing.FontFamily.GenericSansSerif, FontSize, System.Drawing.GraphicsUnit.Pixel))
			{
				System.Drawing.SizeF size = graphics.MeasureString(text ?? string.Empty, font);
				return new Vector2(size.Width, size.Height);
			}
		}

		private readonly Dictionary<string, int[]> textures = new Dictionary<string, int[]>();

		/// <summary>A texture holding the text in white, made on first use: its OpenGL name, width and height.</summary>
		internal int[] Texture(string text)
		{
			if (textures.TryGetValue(text, out int[] made)) return made;
			if (textures.Count > 512)
			{
				GL.DeleteTextures(textures.Count, textures.Values.Select(t => t[0]).ToArray());
				textures.Clear();
			}
			Vector2 size = MeasureString(text);
			using (System.Drawing.Bitmap bitmap = new System.Drawing.Bitmap(Math.Max(1, (int)Math.Ceiling(size.X)), Math.Max(1, (int)Math.Ceiling(size.Y))))
			{
				using (System.Drawing.Graphics graphics = System.Drawing.Graphics.FromImage(bitmap))
				using (System.Drawing.Font font = new System.Drawing.Font(System.Drawing.FontFamily.GenericSansSerif, FontSize, System.Drawing.GraphicsUnit.Pixel))
				{
					graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
					graphics.DrawString(text, font, System.Drawing.Brushes.White, 0, 0);
				}
				System.Drawing.Imaging.BitmapData data = bitmap.LockBits(new System.Drawing.Rectangle(0, 0, bitmap.Width, bitmap.Height), System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
				made = new[] { GL.GenTexture(), bitmap.Width, bitmap.Height };
				GL.BindTexture(TextureTarget.Texture2D, made[0]);
				GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)TextureMinFilter.Nearest);
				GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)TextureMagFilter.Nearest);
				GL.TexImage2D(TextureTarget.Texture2D, 0, PixelInternalFormat.Rgba, bitmap.Width, bitmap.Height, 0, PixelFormat.Bgra, PixelType.UnsignedByte, data.Scan0);
				bitmap.UnlockBits(data);
			}
			textures[text] = made;
			return made;
		}
	}
}

namespace LibRender2.Textures
{
	/// <summary>The textures the renderer knows, their decoding ahead and their upload.</summary>
	public class TextureManager
	{
		public static Texture[] RegisteredTextures = new Texture[16];
		private static int registeredCount;
		public static int GpuTextureUploads;
		public static long GpuTextureUploadBytes;
		/// <summary>Textures decoded ahead, by the key of the work that asked for them.</summary>
		private static readonly Dictionary<object, List<Texture>> predecoded = new Dictionary<object, List<Texture>>();

		public int GetNumberOfRegisteredTextures() => registeredCount;

		/// <summary>Registers a texture from a file; a file registered before gives the texture registered then.</summary>
		public bool RegisterTexture(string path, TextureParameters parameters, out Texture texture)
		{
			texture = null;
			if (!System.IO.File.Exists(path)) return false;
			lock (predecoded)
			{
				for (int i = 0; i < registeredCount; i++)
				{
					if (RegisteredTextures[i].Origin is PathOrigin o && o.Path == path && o.Parameters == parameters)
					{
						texture = RegisteredTextures[i];
						return true;
					}
				}
				texture = new Texture(0, 0, TexturePixelFormat.RGBA, null) { Origin = new PathOrigin(path, parameters) };
				if (registeredCount == RegisteredTextures.Length) Array.Resize(ref RegisteredTextures, 2 * registeredCount);
				RegisteredTextures[registeredCount++] = texture;
				return true;
			}
		}

		/// <summary>Decodes a texture's pixels ahead of its use, on behalf of some work.</summary>
		public void PredecodeTexture(Texture texture, bool keep, object key)
		{
			if (texture?.Origin == null || texture.Bytes != null) return;
			if (texture.Origin.GetTexture(out Texture decoded))
			{
				texture.Width = decoded.Width;
				texture.Height = decoded.Height;
				texture.Bytes = decoded.Bytes;
				texture.Transparency = decoded.GetTransparencyType();
			}
			lock (predecoded)
			{
				if (!predecoded.TryGetValue(key, out List<Texture> list)) predecoded[key] = list = new List<Texture>();
				list.Add(texture);
			}
		}

		/// <summary>Lets go of what a piece of work decoded ahead and did not upload; the number of textures and bytes freed.</summary>
		public static int ReleasePreDecoded(object key, out long bytes)
		{
			bytes = 0;
			lock (predecoded)
			{
				if (!predecoded.TryGetValue(key, out List<Texture> list)) return 0;
				predecoded.Remove(key);
				int freed = 0;
				foreach (Texture texture in list.Where(t => t.Bytes != null && !t.OpenGlTextures.Any(g => g.Valid)))
				{
					bytes += texture.Bytes.Length;
					texture.Bytes = null;
					freed++;
				}
				return freed;
			}
		}

		/// <summary>The textures a mesh's faces use.</summary>
		public static IEnumerable<Texture> TexturesTheFacesUse(Mesh mesh)
		{
			if (mesh == null) return new Texture[0];
			return mesh.Faces.Select(f => mesh.Materials[f.Material]).SelectMany(m => new[] { m.DaytimeTexture, m.NighttimeTexture }).Where(t => t != null).Distinct();
		}

		/// <summary>Makes a texture ready under a wrap mode: decoded, and marked uploaded for that mode.</summary>
		public bool LoadTexture(ref Texture texture, OpenGlTextureWrapMode wrap)
		{
			if (texture.Bytes == null) PredecodeTexture(texture, true, this);
			if (texture.Bytes == null) return false;
			int slot = (int)Math.Log((int)wrap, 2);
			if (!texture.OpenGlTextures[slot].Valid)
			{
				texture.OpenGlTextures[slot].Valid = true;
				GpuTextureUploads++;
				GpuTextureUploadBytes += texture.Bytes.Length;
			}
			return true;
		}
	}
}

namespace LibRender2.Trains
{
	public enum CarSectionType
	{
		NotVisible = -1,
		Interior = 0,
		Exterior = 1
	}

	/// <summary>A group of a car section's objects.</summary>
	public class ElementsGroup
	{
		public AnimatedObject[] Elements = new AnimatedObject[0];
		public KeyframeAnimatedObject Keyframes;
	}

	/// <summary>One view of a car: its interior, its exterior.</summary>
	public class CarSection
	{
		public ElementsGroup[] Groups = new ElementsGroup[0];
	}
}

namespace LibRender2.Viewports
{
	public enum ViewportChangeMode
	{
		ChangeToScenery,
		ChangeToCab,
		NoChange
	}
}

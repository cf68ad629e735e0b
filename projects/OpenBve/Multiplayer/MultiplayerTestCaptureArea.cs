using System;
using System.Drawing;
using System.Globalization;

namespace OpenBve.Multiplayer
{
    /// <summary>
    /// The decisions a cropped capture rests on — how much of the requested rectangle is
    /// actually on the window, and which bottom-left row the readback starts at — kept as plain
    /// functions apart from <see cref="MultiplayerTestRenderCapture"/>.
    /// </summary>
    internal static class MultiplayerTestCaptureArea
    {
        /// <summary>The environment variable that carries the rectangle to the render thread.</summary>
        internal const string RectVariable = "OPENBVE_MP_TEST_CAPTURE_RECT";

        /// <summary>
        /// Read one frame-capture argument: a count, optionally followed by how the
        /// frame is kept. <c>12</c> and <c>12 full</c> ask for whole frames; <c>12 crop</c> asks for
        /// as much of the configured rectangle as the window holds. A crop is never padded.
        /// </summary>
        internal static bool TryParseFrames(string arg, out int count, out bool crop)
        {
            count = 0;
            crop = false;
            if (string.IsNullOrWhiteSpace(arg)) return false;

            // Tabs and repeated spaces both separate the parts, so "12  crop" is accepted.
            string[] parts = arg.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length > 2) return false;

            int n;
            if (!int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out n) ||
                n <= 0)
            {
                return false;
            }

            if (parts.Length == 2)
            {
                // The mode word is case-insensitive: "12 CROP" crops.
                switch (parts[1].ToLowerInvariant())
                {
                    case "full":
                        break;
                    case "crop":
                        crop = true;
                        break;
                    default:
                        return false;
                }
            }

            count = n;
            return true;
        }

        /// <summary>
        /// Parse <c>x,y,w,h</c> of client pixels from the top-left origin. An empty value means
        /// no rectangle was given; anything malformed is rejected rather than silently
        /// becoming a zero-sized read.
        /// </summary>
        internal static bool TryParseRect(string text, out Rectangle rect)
        {
            rect = Rectangle.Empty;
            if (string.IsNullOrWhiteSpace(text)) return false;

            string[] parts = text.Split(',');
            if (parts.Length != 4) return false;

            int[] value = new int[4];
            for (int i = 0; i < 4; i++)
            {
                // Each field is trimmed on its own, so " 10, 20 ,30,40" parses.
                if (!int.TryParse(parts[i].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value[i]))
                {
                    return false;
                }
            }

            // The origin must be non-negative and the size positive. The rectangle may still run
            // past the window; Clip handles that.
            if (value[0] < 0 || value[1] < 0 || value[2] <= 0 || value[3] <= 0) return false;
            rect = new Rectangle(value[0], value[1], value[2], value[3]);
            return true;
        }

        /// <summary>
        /// The part of <paramref name="rect"/> that is actually on a window of the given size.
        /// Empty when nothing is; the caller then falls back to the whole window and says so.
        /// </summary>
        internal static Rectangle Clip(Rectangle rect, int windowWidth, int windowHeight)
        {
            // A negative window size becomes zero, which leaves nothing to intersect and yields
            // Empty.
            Rectangle window = new Rectangle(0, 0, Math.Max(0, windowWidth), Math.Max(0, windowHeight));
            Rectangle visible = Rectangle.Intersect(rect, window);
            // Example: rect 1200,0,200,50 on a 1280×720 window gives 1200,0,80,50. A rect starting
            // at x=1300 gives Empty.
            return visible.Width <= 0 || visible.Height <= 0 ? Rectangle.Empty : visible;
        }

        /// <summary>
        /// <see cref="Rectangle"/> is top-left-origin and
        /// <c>GL.ReadPixels</c> is bottom-left-origin, so a crop is flipped once at
        /// the readback.
        /// <para>
        /// Worked example: Y=32, H=100, backbuffer 720 → <c>720 − 32 − 100 = 588</c>: the strip's
        /// top is 32 px below the window's top, i.e. its bottom is 588 px above the window's bottom.
        /// </para>
        /// </summary>
        internal static int ReadRow(Rectangle rect, int windowHeight)
        {
            // Expects a rectangle already clipped to the window. An unclipped one can give a
            // negative row.
            return windowHeight - rect.Y - rect.Height;
        }
    }
}

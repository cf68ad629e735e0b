using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Tests.Operations;
using Xunit;

namespace Tests.Joystick
{
	// JoystickTest.exe on the tests' X display (xvfb-run): its window is closed as the user's window manager closes it
	public class JoystickTestTests
	{
		[StructLayout(LayoutKind.Sequential, Size = 192)]
		private struct ClientMessage { public int Type; public IntPtr Serial; public int SendEvent; public IntPtr Display, Window, MessageType; public int Format; public IntPtr Data0, Data1; }

		[DllImport("libX11.so.6")] private static extern IntPtr XOpenDisplay(IntPtr name);
		[DllImport("libX11.so.6")] private static extern int XCloseDisplay(IntPtr display);
		[DllImport("libX11.so.6")] private static extern IntPtr XDefaultRootWindow(IntPtr display);
		[DllImport("libX11.so.6")] private static extern int XQueryTree(IntPtr display, IntPtr window, out IntPtr root, out IntPtr parent, out IntPtr children, out int count);
		[DllImport("libX11.so.6")] private static extern int XFetchName(IntPtr display, IntPtr window, out IntPtr name);
		[DllImport("libX11.so.6")] private static extern int XFree(IntPtr data);
		[DllImport("libX11.so.6")] private static extern IntPtr XInternAtom(IntPtr display, string name, bool onlyIfExists);
		[DllImport("libX11.so.6")] private static extern int XSendEvent(IntPtr display, IntPtr window, bool propagate, IntPtr mask, ref ClientMessage message);
		[DllImport("libX11.so.6")] private static extern int XFlush(IntPtr display);
		[DllImport("libX11.so.6")] private static extern IntPtr XSetErrorHandler(ErrorHandler handler);
		[DllImport("libX11.so.6")] private static extern IntPtr XSetErrorHandler(IntPtr handler);

		/// <summary>A window that goes while it is looked at is no failure (Xlib's own handler ends the process).</summary>
		private delegate int ErrorHandler(IntPtr display, IntPtr error);
		private static readonly ErrorHandler Ignore = (display, error) => 0;

		/// <summary>The top-level windows on the display.</summary>
		private static IntPtr[] Windows(IntPtr display)
		{
			XQueryTree(display, XDefaultRootWindow(display), out _, out _, out IntPtr list, out int count);
			IntPtr[] windows = new IntPtr[count];
			if (count > 0) { Marshal.Copy(list, windows, 0, count); XFree(list); }
			return windows;
		}

		private static bool Named(IntPtr display, IntPtr window, string title)
		{
			if (XFetchName(display, window, out IntPtr name) == 0 || name == IntPtr.Zero) return false;
			bool named = Marshal.PtrToStringAnsi(name) == title;
			XFree(name);
			return named;
		}

		[Fact]
		public void Window_runs_its_frame_loop_until_it_is_closed()
		{
			IntPtr display = XOpenDisplay(IntPtr.Zero);
			Assert.NotEqual(IntPtr.Zero, display);
			IntPtr handler = XSetErrorHandler(Ignore);
			// the atoms a window manager has made before any window opens (OpenTK only looks WM_DELETE_WINDOW up)
			ClientMessage close = new ClientMessage { Type = 33, MessageType = XInternAtom(display, "WM_PROTOCOLS", false), Format = 32, Data0 = XInternAtom(display, "WM_DELETE_WINDOW", false) };
			using (Run joystick = new Run("projects/JoystickTest/bin/Debug/JoystickTest.exe", ""))
			{
				IntPtr window = IntPtr.Zero;
				for (DateTime until = DateTime.UtcNow.AddSeconds(30); window == IntPtr.Zero; Thread.Sleep(200))
				{
					Assert.True(DateTime.UtcNow < until, "no window: " + string.Join(" ", joystick.Lines));
					window = Windows(display).FirstOrDefault(w => Named(display, w, "OpenTK Game Window"));
				}
				Thread.Sleep(2000); // frames go by
				Assert.Contains(window, Windows(display));
				close.Window = window;
				XSendEvent(display, window, false, IntPtr.Zero, ref close);
				XFlush(display);
				// only a running frame loop reads the close and takes its window down
				for (DateTime until = DateTime.UtcNow.AddSeconds(30); Windows(display).Contains(window); Thread.Sleep(200)) Assert.True(DateTime.UtcNow < until, "the window stays");
			}
			XSetErrorHandler(handler);
			XCloseDisplay(display);
		}
	}
}

/*
 * Starts OpenTK with X11 preferred, then runs a window whose per-frame update polls joystick slots
 * 0 to 3 and reports a stick connecting or disconnecting through a message box and console output
 * of its capabilities. The connected flag and slot track a single stick across frames.
 */
using System;
using OpenTK;
using OpenTK.Graphics.OpenGL;
using OpenTK.Input;

namespace ConsoleApp1
{
    class Program
    {
        static void Main(string[] args)
        {
            var opts = new ToolkitOptions
            {
                Backend = PlatformBackend.PreferX11
            };

            // Init runs before the window is created so the backend preference applies.
            Toolkit.Init(opts);

            var win = new TestWindow();
            win.Run();
        }
    }

    class TestWindow : GameWindow
    {
        internal bool connected = false;
        /// <summary>
        /// -1 means no slot has been recorded yet.
        /// </summary>
        private int connectedSlot = -1;

        protected override void OnUpdateFrame(FrameEventArgs e)
        {
            for (int i = 0; i < 4; i++)
            { 
                var state = Joystick.GetState(i);
                var caps = Joystick.GetCapabilities(i);

                // The remembered slot is still checked after it reports zero buttons, so its
                // disconnection can be seen.
                if (caps.ButtonCount != 0 || (connected && i == connectedSlot))
                {
                    if (state.IsConnected == true && connected == false)
                    {
                        System.Windows.Forms.MessageBox.Show("stick connected");
                        Console.WriteLine("stick connected");
                        Console.WriteLine(caps.ToString());
                        connected = true;
                        connectedSlot = i;
                    }

                    if (state.IsConnected == false && connected == true)
                    {
                        System.Windows.Forms.MessageBox.Show("stick disconnected");
                        Console.WriteLine("stick disconnected");
                        Console.WriteLine(caps.ToString());
                        // Clearing the flag lets the next connection on any slot be reported;
                        // connectedSlot keeps its old value.
                        connected = false;
                    }
                }
            }
        }
    }
}

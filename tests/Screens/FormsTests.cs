using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Multiplayer;
using Multiplayer.Data;
using OpenBve;
using OpenBve.Multiplayer;
using Xunit;

namespace Tests.Screens
{
	public class FormsTests
	{
		/// <summary>Opens a form as the game does; once it shows, reads the text of every control in it and closes it.</summary>
		private static List<string> Shown(string form)
		{
			var texts = new List<string>();
			var timer = new Timer { Interval = 300 };
			timer.Tick += (s, e) =>
			{
				foreach (Form open in Application.OpenForms.Cast<Form>().ToList())
				{
					var controls = new Stack<Control>(new[] { open });
					while (controls.Count > 0)
					{
						Control control = controls.Pop();
						texts.Add(control.Text);
						foreach (Control child in control.Controls) controls.Push(child);
					}
					open.Close();
				}
			};
			timer.Start();
			StandInWindow.OpenForm(form);
			timer.Dispose();
			return texts;
		}

		[Fact]
		public void KickNoticeAndContentFoldersFillTheirForms()
		{
			Program.FileSystem = OpenBveApi.FileSystem.FileSystem.FromCommandLineArgs(new[] { "/filesystem=" + Path.Combine(Path.GetTempPath(), "obmp-forms-" + Guid.NewGuid().ToString("N")) }, null);
			new ClientKickedCommand(null).Invoke(PacketBuilder.Init().SetType(PacketType.CLIENT_KICK)
				.AddData(new KickCommandData { Reason = "Blocking the main line", Kind = RemovalKind.Kick, ByDispatcher = "Dispatcher #2" }).Build());
			List<string> removed = Shown("removed");
			Assert.Contains("Blocking the main line", removed);
			Assert.Contains("Dispatcher #2", removed);

			Assert.Contains(Program.FileSystem.TrainMultiplayerDirectory, Shown("location"));
		}
	}
}

using OpenBve.Multiplayer;
using System.Drawing;
using System.Windows.Forms;

namespace OpenBve
{
	/// <summary>
	/// The full details form behind the crash prompt: what the crash was, and the player's
	/// own words on what they were doing. Yes sends the report, No does not.
	/// </summary>
	internal class formCrashReport : Form
	{
		private readonly CrashReport report;
		private readonly TextBox doing, happened, additional;

		internal formCrashReport(CrashReport report)
		{
			this.report = report;
			this.Text = "OBND Multiplayer - crash report";
			this.FormBorderStyle = FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.StartPosition = FormStartPosition.CenterParent;
			this.ClientSize = new Size(560, 420);
			Controls.Add(new Label
			{
				Location = new Point(16, 12),
				Size = new Size(528, 36),
				Text = (string.IsNullOrEmpty(report.ExceptionType) ? "Unexpected shutdown" : report.ExceptionType) + ": " + report.Message
			});
			doing = Field("What were you doing?", 56, report.WhatWereYouDoing);
			happened = Field("What happened?", 160, report.WhatHappened);
			additional = Field("Anything else?", 264, report.AdditionalInformation);
			Button send = new Button { Text = "Send Report", Location = new Point(444, 380), Size = new Size(100, 28), DialogResult = DialogResult.Yes };
			Button cancel = new Button { Text = "Don't Send", Location = new Point(336, 380), Size = new Size(100, 28), DialogResult = DialogResult.No };
			send.Click += delegate {
				this.report.WhatWereYouDoing = doing.Text;
				this.report.WhatHappened = happened.Text;
				this.report.AdditionalInformation = additional.Text;
			};
			Controls.Add(send);
			Controls.Add(cancel);
			this.AcceptButton = send;
			this.CancelButton = cancel;
		}

		private TextBox Field(string caption, int top, string text)
		{
			Controls.Add(new Label { Location = new Point(16, top), Size = new Size(528, 18), Text = caption });
			TextBox box = new TextBox { Location = new Point(16, top + 20), Size = new Size(528, 76), Multiline = true, ScrollBars = ScrollBars.Vertical, Text = text ?? string.Empty };
			Controls.Add(box);
			return box;
		}
	}
}

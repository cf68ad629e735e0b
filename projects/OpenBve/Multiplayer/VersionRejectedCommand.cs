/*
 * Tells the player the server will not accept this client build, and logs both versions. It then
 * shows blocking dialogs on a background STA thread. Depending on whether an automatic update is
 * possible and a download page was given, these offer to download and start an installer, open the
 * page in a browser, or only explain. Eligibility for an automatic update is decided on the
 * calling thread before the dialog thread starts.
 */
using Multiplayer;
using Multiplayer.Data;

namespace OpenBve.Multiplayer
{
	internal static class ClientVersionRejection
	{
		/// <summary>
		/// The server refused this build. The connection closes at once
		/// after this packet, so there is no later chance to say it;
		/// shown on its own thread because the message box blocks.
		/// </summary>
		internal static void Show(VersionRejectionData rejection)
		{
			if (rejection == null)
			{
				return;
			}
			string required = ClientVersionGate.Describe(rejection.RequiredVersion);
			string mine = ClientVersionGate.Describe(rejection.ClientVersion);
			string downloadUrl = rejection.DownloadUrl;
			Program.FileSystem.AppendToLogFile("multiplayer: server refused this build (running " + mine + ", requires " + required + ")", true);
			// Decided here, before the prompt thread starts.
			string packageUrl = rejection.PackageUrl;
			string packageSha = rejection.PackageSha256;
			// The thread uses only these captured locals, not the rejection object.
			bool canAuto = ClientUpdater.CanUpdateAutomatically(packageUrl, packageSha);
			System.Threading.Thread thread = new System.Threading.Thread(() =>
			{
				string text = "This server requires OBND version " + required + "." +
					System.Environment.NewLine + "You are running version " + mine + "." +
					System.Environment.NewLine + System.Environment.NewLine +
					"You cannot join until you update.";
				// With neither an automatic update nor a page available, only an OK warning is
				// shown.
				if (!canAuto && string.IsNullOrEmpty(downloadUrl))
				{
					System.Windows.Forms.MessageBox.Show(text, "Update required",
						System.Windows.Forms.MessageBoxButtons.OK,
						System.Windows.Forms.MessageBoxIcon.Warning);
					return;
				}
				if (canAuto)
				{
					// Yes updates now, No opens the download page, Cancel does nothing.
					string offer = text + System.Environment.NewLine + System.Environment.NewLine +
						"Download and run the update now?" + System.Environment.NewLine +
						"Choose No to open the download page instead.";
					System.Windows.Forms.DialogResult choice = System.Windows.Forms.MessageBox.Show(offer, "Update required",
						System.Windows.Forms.MessageBoxButtons.YesNoCancel,
						System.Windows.Forms.MessageBoxIcon.Warning);
					if (choice == System.Windows.Forms.DialogResult.Cancel)
					{
						return;
					}
					if (choice == System.Windows.Forms.DialogResult.Yes)
					{
						string failureText;
						ClientUpdater.Result result = ClientUpdater.DownloadAndLaunch(packageUrl, packageSha, out failureText);
						Program.FileSystem.AppendToLogFile("multiplayer: automatic update " + result + " " + failureText, true);
						// Every result other than Started is explained below; unrecognised results
						// count as a download failure.
						if (result == ClientUpdater.Result.Started)
						{
							System.Windows.Forms.MessageBox.Show(
								"The installer has been started. Close OBND to let it replace this build.",
								"Update started", System.Windows.Forms.MessageBoxButtons.OK,
								System.Windows.Forms.MessageBoxIcon.Information);
							return;
						}
						string why;
						switch (result)
						{
							case ClientUpdater.Result.HashMismatch: why = "The downloaded file did not match what the server published, so it was discarded."; break;
							case ClientUpdater.Result.LaunchFailed: why = "The update downloaded but could not be started."; break;
							default: why = "The update could not be downloaded."; break;
						}
						// With no page to fall back to, the failure is shown and nothing more
						// happens.
						if (string.IsNullOrEmpty(downloadUrl))
						{
							System.Windows.Forms.MessageBox.Show(why, "Update failed",
								System.Windows.Forms.MessageBoxButtons.OK,
								System.Windows.Forms.MessageBoxIcon.Error);
							return;
						}
						if (System.Windows.Forms.MessageBox.Show(why + System.Environment.NewLine + System.Environment.NewLine +
							"Open the download page instead?", "Update failed",
							System.Windows.Forms.MessageBoxButtons.YesNo,
							System.Windows.Forms.MessageBoxIcon.Error) != System.Windows.Forms.DialogResult.Yes)
						{
							return;
						}
					}
					// Reached on No in the first dialog, or on Yes to the fallback prompt after a
					// failed update.
					OpenDownloadPage(downloadUrl);
					return;
				}
				// Here no automatic update is possible, but a download address exists.
				text = text + System.Environment.NewLine + System.Environment.NewLine + "Open the download page now?";
				if (System.Windows.Forms.MessageBox.Show(text, "Update required",
					System.Windows.Forms.MessageBoxButtons.YesNo,
					System.Windows.Forms.MessageBoxIcon.Warning) == System.Windows.Forms.DialogResult.Yes)
				{
					OpenDownloadPage(downloadUrl);
				}
			});
			// Windows Forms dialogs expect a single-threaded apartment, and a background thread
			// does not keep the process alive while a dialog is open.
			thread.SetApartmentState(System.Threading.ApartmentState.STA);
			thread.IsBackground = true;
			thread.Start();
		}

		/// <summary>Opens the published download page in the browser, if there is one.</summary>
		private static void OpenDownloadPage(string downloadUrl)
		{
			if (string.IsNullOrEmpty(downloadUrl))
			{
				return;
			}
			System.Uri pageUri;
			// Only absolute http or https addresses are opened; anything else is logged and
			// skipped.
			if (!System.Uri.TryCreate(downloadUrl, System.UriKind.Absolute, out pageUri) ||
				(pageUri.Scheme != System.Uri.UriSchemeHttp && pageUri.Scheme != System.Uri.UriSchemeHttps))
			{
				Program.FileSystem.AppendToLogFile("multiplayer: could not open the download page: not a web address", true);
				return;
			}
			try
			{
				System.Diagnostics.Process.Start(pageUri.AbsoluteUri);
			}
			catch (System.Exception ex)
			{
				// A failure to start the browser is logged instead of escaping the dialog thread.
				Program.FileSystem.AppendToLogFile("multiplayer: could not open the download page: " + ex.Message, true);
			}
		}
	}
}

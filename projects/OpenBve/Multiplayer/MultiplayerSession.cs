using System;
using Multiplayer.Account;
using OpenBveApi;

namespace OpenBve.Multiplayer
{
	/// <summary>
	/// Holds the current operator's website sign-in; the signed-in account's name is the operator's multiplayer name.
	/// The record is protected before it is kept in the options, and a saved string that cannot be restored is cleared so the player is asked to sign in again.
	/// </summary>
	internal static class MultiplayerSession
	{
		private static readonly object Sync = new object();
		private static SavedSession current;

		/// <summary>The saved website sign-in, or null when the operator is not signed in.</summary>
		internal static SavedSession Current
		{
			get
			{
				lock (Sync)
				{
					return current;
				}
			}
		}

		/// <summary>True when there is a session the client may offer the server without asking the player first. A session whose expiry has passed is not offered.</summary>
		internal static bool IsSignedIn
		{
			get
			{
				SavedSession session = Current;
				return session != null && !string.IsNullOrEmpty(session.Token) && session.ExpiresAtUnix > NowUnix();
			}
		}

		/// <summary>Records a verified website sign-in and saves it into the options.</summary>
		/// <param name="login">The result of the website login.</param>
		internal static void SignIn(LoginResult login)
		{
			if (login == null || login.Status != WebsiteAccountStatus.Ok || string.IsNullOrEmpty(login.Token))
			{
				return;
			}

			SavedSession saved = new SavedSession
			{
				Token = login.Token,
				ExpiresAtUnix = login.ExpiresAtUnix,
				UserId = login.UserId,
				UserName = login.UserName
			};

			lock (Sync)
			{
				current = saved;
			}

			SetName(saved.UserName);
			Program.FileSystem.AppendToLogFile("multiplayer: signed in to the website, " + saved, true);
			Persist();
		}

		/// <summary>Keeps the saved record current from a server answer, but only while the same account is signed in: an answer about another account is ignored.</summary>
		/// <returns>True when something was written, so the caller knows the Options file wants saving.</returns>
		internal static bool Update(WebsiteAccountResult answer)
		{
			if (answer == null || answer.Status != WebsiteAccountStatus.Ok)
			{
				return false;
			}

			lock (Sync)
			{
				if (current == null)
				{
					return false;
				}

				// An answer about a different account than the one signed in is never applied to this session.
				if (answer.UserId > 0 && answer.UserId != current.UserId)
				{
					Program.FileSystem.AppendToLogFile("multiplayer: ignored a website answer for account " + answer.UserId + " while signed in as account " + current.UserId, true);
					return false;
				}

				string name = answer.UserName ?? current.UserName;
				long expiry = answer.ExpiresAtUnix > 0 ? answer.ExpiresAtUnix : current.ExpiresAtUnix;

				if (string.Equals(name, current.UserName, StringComparison.Ordinal) && expiry == current.ExpiresAtUnix)
				{
					return false;
				}

				SavedSession updated = new SavedSession
				{
					Token = current.Token,
					ExpiresAtUnix = expiry,
					UserId = current.UserId,
					UserName = name
				};

				current = updated;
				SetName(updated.UserName);
				StoreBlob(updated);
			}

			return true;
		}

		/// <summary>Clears the saved website sign-in.</summary>
		internal static void SignOut()
		{
			bool had;

			lock (Sync)
			{
				had = current != null;
				current = null;
				SetName(string.Empty);
				Interface.CurrentOptions.MultiplayerSessionBlob = string.Empty;
			}

			if (had)
			{
				Program.FileSystem.AppendToLogFile("multiplayer: signed out of the website", true);
			}

			SaveOptions();
		}

		/// <summary>Restores the saved sign-in from the options at start-up.</summary>
		internal static void RestoreFromOptions()
		{
			string blob = Interface.CurrentOptions.MultiplayerSessionBlob;

			if (string.IsNullOrEmpty(blob))
			{
				return;
			}

			SavedSession restored = SavedSession.Unprotect(blob, NowUnix());

			if (restored == null)
			{
				// The saved string could not be restored, so it is cleared rather than tried again at every start.
				Interface.CurrentOptions.MultiplayerSessionBlob = string.Empty;
				Program.FileSystem.AppendToLogFile("multiplayer: the saved website sign-in could not be used, so the player will be asked to sign in", true);
				return;
			}

			lock (Sync)
			{
				current = restored;
			}

			SetName(restored.UserName);
			Program.FileSystem.AppendToLogFile("multiplayer: restored the website sign-in, " + restored, true);
		}

		/// <summary>Protects the current sign-in, or clears the key when there is none.</summary>
		internal static void Persist()
		{
			StoreBlob(Current);
			SaveOptions();
		}

		/// <summary>Writes the options file straight away rather than leaving it to the end of the session.</summary>
		internal static void SaveOptions()
		{
			Interface.CurrentOptions.Save(OpenBveApi.Path.CombineFile(Program.FileSystem.SettingsFolder, "1.5.0/options.cfg"));
		}

		private static void StoreBlob(SavedSession session)
		{
			if (session == null || !SavedSession.IsProtectionSupported)
			{
				Interface.CurrentOptions.MultiplayerSessionBlob = string.Empty;
				return;
			}

			if (SavedSession.TryProtect(session, out string blob))
			{
				Interface.CurrentOptions.MultiplayerSessionBlob = blob;
				return;
			}

			Interface.CurrentOptions.MultiplayerSessionBlob = string.Empty;
			Program.FileSystem.AppendToLogFile("multiplayer: the website sign-in could not be encrypted, so it is kept for this run only", true);
		}

		private static void SetName(string name)
		{
			Interface.CurrentOptions.MultiplayerUserName = name ?? string.Empty;
		}

		/// <summary>Now in Unix seconds; UTC, because an expiry written on one machine must mean the same moment on another.</summary>
		private static long NowUnix()
		{
			return DateTimeOffset.UtcNow.ToUnixTimeSeconds();
		}
	}
}

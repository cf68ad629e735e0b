using System;
using System.Collections.Generic;
using OpenBveApi.Interface;

namespace Multiplayer.Data
{
	/* Who a conversation is with is how the server addresses them, not what the screen draws beside them:
	both are carried. */
	public static class ChatRoster
	{
		/// <summary>
		/// A client that has ever held is never messageable, whatever its name; the name check
		/// applies only to clients that never held.
		/// </summary>
		public static bool IsMessageable(bool everHeld, string userName)
		{
			return !everHeld && !PlayerName.IsSynthetic(userName);
		}

		/// <summary>
		/// The peer's id after the roster changed, or -1 when no messageable client matches.
		///
		/// A messageable client still holding the current id keeps the conversation. Otherwise the newest
		/// messageable client with the same key is followed, so a peer who rejoined under another id
		/// is found again.
		/// </summary>
		public static int Retarget(string key, int currentId, IEnumerable<Candidate> clients)
		{
			if (clients == null)
			{
				return -1;
			}

			int newest = -1;
			foreach (Candidate candidate in clients)
			{
				if (!candidate.Messageable)
				{
					continue;
				}

				// The current id keeps the conversation even when its key differs, and even when a
				// newer id with the same key comes later in the list.
				if (candidate.Id == currentId)
				{
					return currentId;
				}

				// Keys are compared ordinally, and the highest id wins. For example, messageable
				// ids 3 and 7 with the same key give 7.
				if (string.Equals(candidate.Key, key, StringComparison.Ordinal)
					&& candidate.Id > newest)
				{
					newest = candidate.Id;
				}
			}

			return newest;
		}

		/* What the talk panel shows, directly under who is being spoken to, when that player has gone. */
		public static string LeftNotice(string name)
		{
			return name + " has left. Messages now go to All.";
		}

		/// <summary>The same notice for somebody who has come back and is reachable again.</summary>
		public static string BackNotice(string name)
		{
			return name + " is back. Messages go to them again.";
		}

		/* What the compose line says when what was typed is being held back because the peer left;
		holding the text is what lets Enter send it without retyping. */
		public static string NotSentNotice(string name)
		{
			return "Not sent — " + name + " has left. Press Enter again to send it to everyone.";
		}

		/// <summary>
		/// Whether a message belongs in the conversation currently open.
		/// </summary>
		public static bool IsShownIn(string conversation, bool isDirect, string peerName)
		{
			if (string.IsNullOrEmpty(conversation))
			{
				return !isDirect;
			}

			return isDirect && string.Equals(peerName, conversation, StringComparison.Ordinal);
		}

		/// <summary>
		/// What a message is filed under: a private conversation with the named peer, or the
		/// conversation with everyone.
		/// </summary>
		public struct Filing
		{
			public readonly bool IsDirect;
			public readonly string PeerName;

			public Filing(bool isDirect, string peerName)
			{
				IsDirect = isDirect;
				PeerName = peerName ?? string.Empty;
			}

			/// <summary>
			/// A null or empty conversation files the notice under everyone; any other name files
			/// it as a private conversation with that peer.
			/// </summary>
			public static Filing Notice(string conversation)
			{
				return string.IsNullOrEmpty(conversation) ? new Filing(false, string.Empty) : new Filing(true, conversation);
			}
		}

		/// <summary>
		/// The minimum the roster needs to know about a client, separated from the client type so
		/// this logic can be exercised directly.
		/// </summary>
		public struct Candidate
		{
			public readonly int Id;
			/// <summary>Who they are. Conversations are matched on it.</summary>
			public readonly string Key;

			/// <summary>Whether a message may be addressed at them. See <see cref="IsMessageable"/>.</summary>
			public readonly bool Messageable;

			public Candidate(int id, string key, bool messageable)
			{
				Id = id;
				Key = key;
				Messageable = messageable;
			}
		}

		/// <summary>
		/// What the outcome of a send has to say: whether it goes, the notice to show, and the text
		/// left in the compose box.
		/// </summary>
		public struct Verdict
		{
			public readonly bool Sends;
			public readonly string Notice;
			public readonly string LeftInBox;

			public Verdict(bool sends, string notice, string leftInBox)
			{
				Sends = sends;
				Notice = notice;
				LeftInBox = leftInBox ?? string.Empty;
			}
		}

		/// <summary>
		/// The panel's memory of a conversation whose peer has left: the peer's key and the id they held.
		/// Both are cleared together.
		/// </summary>
		public sealed class LostConversation
		{
			public string Key { get; private set; }
			/// <summary>
			/// -1 means no id is remembered. The allocator's ids start at 0, so -1 never matches a
			/// real client.
			/// </summary>
			public int LostId { get; private set; } = -1;

			/* Whether the next non-empty message to everyone is held back once instead of sent. */
			public bool HoldsNextBroadcast { get; private set; }

			public bool IsRemembered { get { return Key != null; } }

			public void Lose(string key, int lostId)
			{
				// An empty key could never be matched again, so it clears the memory instead of
				// being stored.
				if (string.IsNullOrEmpty(key))
				{
					Forget();
					return;
				}

				Key = key;
				LostId = lostId;
				// Arms the one-time hold; the next broadcast that is not blank is kept back rather
				// than sent.
				HoldsNextBroadcast = true;
			}

			public void Forget()
			{
				Key = null;
				LostId = -1;
				HoldsNextBroadcast = false;
			}

			/* The newest messageable client with the remembered key, other than the lost id, or -1.
			Finding one forgets the conversation. */
			public int FollowBack(bool toEveryone, IEnumerable<Candidate> clients)
			{
				// Only a send to everyone can follow the peer back. A direct send leaves the
				// memory untouched.
				if (Key == null || !toEveryone || clients == null)
				{
					return -1;
				}

				int newest = -1;
				foreach (Candidate candidate in clients)
				{
					// The lost id is skipped so that a stale entry for the departed client is not
					// taken for the peer's return.
					if (candidate.Messageable && candidate.Id != LostId
						&& string.Equals(candidate.Key, Key, StringComparison.Ordinal)
						&& candidate.Id > newest)
					{
						newest = candidate.Id;
					}
				}

				if (newest >= 0)
				{
					Forget();
				}

				return newest;
			}

			/* True when this send to everyone is the one held back — the text is kept and the warning
			shown instead — otherwise the conversation is forgotten. */
			public bool HoldBack(bool toEveryone, string text)
			{
				// A direct send or blank text neither uses up the hold nor forgets the
				// conversation.
				if (!toEveryone || string.IsNullOrWhiteSpace(text))
				{
					return false;
				}

				if (HoldsNextBroadcast)
				{
					// The hold clears itself, so pressing Enter again with the same text reaches
					// the Forget below and sends.
					HoldsNextBroadcast = false;
					return true;
				}

				Forget();
				return false;
			}
		}

		/// <summary>
		/// Every outcome of a send in the chat panel, in the order it is checked: a refusal keeps the
		/// typed text; a message to everyone right after the peer left is held back once; anything else sends.
		/// </summary>
		public static Verdict Weigh(string refusal, LostConversation lost, bool toEveryone, string typed)
		{
			// The refusal is checked first so that a refused send does not use up the single hold.
			if (refusal != null)
			{
				return new Verdict(false, refusal, typed);
			}

			if (lost != null && lost.HoldBack(toEveryone, typed))
			{
				// HoldBack does not forget on this path, so lost.Key is still set for the notice.
				return new Verdict(false, NotSentNotice(lost.Key), typed);
			}

			return new Verdict(true, null, string.Empty);
		}
	}
}

using System;
using System.Collections.Generic;
using System.Linq;

namespace Multiplayer.Data {
    /// <summary>Who holds which sections, what each player has handed over, the dispatchers' override on his train, and any section transfer granted to him. Every access goes through one lock.</summary>
    public sealed class PlayerSectionBook {
        private readonly object gate = new object();
        private readonly Dictionary<int, Entry> players = new Dictionary<int, Entry>();

        /// <summary>The player whose sections include this one, or -1.</summary>
        public int PlayerOf(int sectionId) {
            if (sectionId < 0) return -1;
            lock (gate) {
                Entry entry = players.Values.FirstOrDefault(e => e.Sections.Contains(sectionId));
                return entry == null ? -1 : entry.PlayerId;
            }
        }

        public Entry Get(int playerId) {
            lock (gate) return players.TryGetValue(playerId, out Entry e) ? e.Copy() : null;
        }

        public List<Entry> All() {
            lock (gate) return players.Values.Select(e => e.Copy()).ToList();
        }

        private Entry Ensure(int playerId) {
            if (!players.TryGetValue(playerId, out Entry e)) players[playerId] = e = new Entry { PlayerId = playerId };
            return e;
        }

        /// <summary>A player's train has split off a section. It becomes his most recent section; his override and anything he had handed over are cleared.</summary>
        /// <param name="nowUnixMs">The event's stamp, kept here rather than read from the clock.</param>
        public void Split(int playerId, int sectionId, long nowUnixMs) {
            if (playerId < 0 || sectionId < 0) return;
            lock (gate) {
                Entry entry = Ensure(playerId);
                entry.Sections.Remove(sectionId);
                entry.Sections.Add(sectionId);
                entry.LeftByTransfer = false;
                entry.LeftUnixMs = nowUnixMs;
                entry.Override = null;
                entry.HandedName = entry.HandedModel = entry.HandedTo = string.Empty;
                entry.HandedCars = null;
            }
        }

        /// <summary>A player has said where the machines he puts down are standing and what they are.</summary>
        public void HandedOver(int playerId, string name, string model, int[] cars, string to, long nowUnixMs) {
            if (playerId < 0) return;
            lock (gate) {
                Entry entry = Ensure(playerId);
                entry.HandedName = name ?? string.Empty;
                entry.HandedModel = model ?? string.Empty;
                entry.HandedCars = cars == null ? null : (int[])cars.Clone();
                entry.HandedTo = to ?? string.Empty;
            }
        }

        /// <summary>A section was handed to a player by a cab transfer. Any grant in hand ends, and an override over that very section is removed and returned.</summary>
        public PlayerSectionBook.Override Transferred(int playerId, int sectionId, long nowUnixMs) {
            lock (gate) {
                Entry entry = Ensure(playerId);
                entry.Sections.Remove(sectionId);
                entry.Sections.Add(sectionId);
                entry.LeftByTransfer = true;
                entry.LeftUnixMs = nowUnixMs;
                entry.Granted = null;
                PlayerSectionBook.Override overrode = entry.Override != null && entry.Override.SectionId == sectionId ? entry.Override : null;
                if (overrode != null) entry.Override = null;
                return overrode;
            }
        }

        /// <summary>Forget a train that has gone, whether it is a player's own number or one of a player's sections.</summary>
        /// <returns>The player it belonged to, or -1 when it is in this book not at all.</returns>
        public int Gone(int trainId, out bool nothingLeft, out PlayerSectionBook.Override lapsed) {
            nothingLeft = false;
            lapsed = null;
            lock (gate) {
                if (players.TryGetValue(trainId, out Entry own)) {
                    players.Remove(trainId);
                    lapsed = own.Override;
                    nothingLeft = true;
                    return trainId;
                }
                Entry entry = players.Values.FirstOrDefault(e => e.Sections.Contains(trainId));
                if (entry == null) return -1;
                entry.Sections.Remove(trainId);
                if (entry.Override != null && entry.Override.SectionId == trainId) {
                    lapsed = entry.Override;
                    entry.Override = null;
                }
                if (entry.Granted != null && entry.Granted.SectionId == trainId) entry.Granted = null;
                nothingLeft = entry.Sections.Count == 0;
                if (nothingLeft) players.Remove(entry.PlayerId);
                return entry.PlayerId;
            }
        }

        /// <summary>Release whatever is held about a player; his override, if any, is returned.</summary>
        public PlayerSectionBook.Override Reset(int playerId) {
            lock (gate) {
                if (!players.TryGetValue(playerId, out Entry entry)) return null;
                players.Remove(playerId);
                return entry.Override;
            }
        }

        /// <summary>Whether the dispatch override is in force on a player's train over a section.</summary>
        public bool OverrideStands(int playerId, int sectionId, long nowUnixMs) {
            lock (gate) {
                return players.TryGetValue(playerId, out Entry entry)
                    && entry.Override != null && entry.Override.SectionId == sectionId && entry.Override.ExpiresUnixMs > nowUnixMs;
            }
        }

        public PlayerSectionBook.Override Authorize(int playerId, int sectionId, string by, long nowUnixMs) {
            lock (gate) {
                Entry entry = Ensure(playerId);
                entry.Override = new PlayerSectionBook.Override { SectionId = sectionId, By = by ?? string.Empty, UnixMs = nowUnixMs, ExpiresUnixMs = nowUnixMs + 600000L };
                return entry.Override.Copy();
            }
        }

        public PlayerSectionBook.Override Revoke(int playerId) {
            lock (gate) {
                if (!players.TryGetValue(playerId, out Entry entry) || entry.Override == null) return null;
                Override ended = entry.Override;
                entry.Override = null;
                return ended;
            }
        }

        /// <summary>Removes and returns every override that has run out, whose section the player no longer holds, or that the lock check no longer supports. An override a grant in hand relies on stands.</summary>
        public List<KeyValuePair<int, Override>> Lapse(long nowUnixMs, Func<int, int, bool> locked) {
            List<KeyValuePair<int, Override>> lapsed = new List<KeyValuePair<int, Override>>();
            lock (gate) {
                foreach (Entry entry in players.Values) {
                    Override current = entry.Override;
                    if (current == null) continue;
                    if (entry.Granted != null && entry.Granted.UsesOverride && entry.Granted.SectionId == current.SectionId) continue;
                    if (current.ExpiresUnixMs > nowUnixMs && entry.Sections.Contains(current.SectionId) && (locked == null || locked(entry.PlayerId, current.SectionId))) continue;
                    entry.Override = null;
                    lapsed.Add(new KeyValuePair<int, Override>(entry.PlayerId, current));
                }
            }
            return lapsed;
        }

        public sealed class Override {
            public int SectionId = -1;
            public string By = string.Empty;
            public long UnixMs;
            public long ExpiresUnixMs;

            public PlayerSectionBook.Override Copy() => (PlayerSectionBook.Override)MemberwiseClone();
        }

        /// <summary>A standing answer for one player's section transfer: which section, who asked for it and how, so a second request while one is in hand is refused.</summary>
        public sealed class Granted {
            public int SectionId = -1;
            public int CarKey = -1;
            public int RequestId;
            public string By = string.Empty;
            public CabTransferTrigger Trigger;
            public bool UsesOverride;
            public bool Dispatcher;
            public long UnixMs;

            public PlayerSectionBook.Granted Copy() => (PlayerSectionBook.Granted)MemberwiseClone();
        }

        /// <returns>Null when granted, otherwise why not.</returns>
        public string Grant(int playerId, PlayerSectionBook.Granted granted) {
            lock (gate) {
                Entry entry = Ensure(playerId);
                if (entry.Granted != null) return "A section transfer is already under way for that player: wait for it to finish.";
                entry.Granted = granted.Copy();
                return null;
            }
        }

        public PlayerSectionBook.Granted GrantedTo(int playerId) {
            lock (gate) return players.TryGetValue(playerId, out Entry entry) ? entry.Granted?.Copy() : null;
        }

        /// <returns>Whether a train is travelling under a transfer grant, as the player it belongs to or as the granted section.</returns>
        public bool TransferInHand(int trainId) {
            lock (gate) {
                if (players.TryGetValue(trainId, out Entry own) && own.Granted != null) return true;
                return players.Values.Any(e => e.Granted != null && e.Granted.SectionId == trainId);
            }
        }

        /// <summary>Ends a player's grant, provided it is the request given (0 matches any).</summary>
        public PlayerSectionBook.Granted EndGrant(int playerId, int requestId) {
            lock (gate) {
                if (!players.TryGetValue(playerId, out Entry entry) || entry.Granted == null) return null;
                if (requestId != 0 && entry.Granted.RequestId != requestId) return null;
                Granted ended = entry.Granted;
                entry.Granted = null;
                return ended;
            }
        }

        /// <summary>A grant not ended within ninety seconds is dead: it is removed and returned.</summary>
        public List<KeyValuePair<int, Granted>> ExpireGrants(long nowUnixMs) {
            List<KeyValuePair<int, Granted>> lost = new List<KeyValuePair<int, Granted>>();
            lock (gate) {
                foreach (Entry entry in players.Values) {
                    if (entry.Granted == null || nowUnixMs - entry.Granted.UnixMs < SectionRules.GrantedWaitMs) continue;
                    lost.Add(new KeyValuePair<int, Granted>(entry.PlayerId, entry.Granted));
                    entry.Granted = null;
                }
            }
            return lost;
        }

        /// <summary>Records what a player was last told about a section; false when he is unknown or was already told exactly this.</summary>
        public bool Told(int playerId, int sectionId, SectionLockState lockState, SectionController controller, out SectionLockState was) {
            was = lockState;
            lock (gate) {
                if (!players.TryGetValue(playerId, out Entry entry)) return false;
                was = entry.ToldLock;
                if (entry.ToldLock == lockState && entry.ToldController == controller && entry.ToldSection == sectionId) return false;
                entry.ToldLock = lockState;
                entry.ToldController = controller;
                entry.ToldSection = sectionId;
                return true;
            }
        }

        /// <summary>What the book holds for one player.</summary>
        public sealed class Entry {
            public int PlayerId = -1;
            public List<int> Sections = new List<int>();
            public bool LeftByTransfer;
            public long LeftUnixMs;
            public Override Override;
            public Granted Granted;
            public string HandedName = string.Empty;
            public string HandedModel = string.Empty;
            public int[] HandedCars;
            public string HandedTo = string.Empty;
            public SectionLockState ToldLock;
            public SectionController ToldController;
            public int ToldSection = -1;

            /// <summary>The section most recently added, or -1 when there is none.</summary>
            public int OtherSectionId => Sections.Count == 0 ? -1 : Sections[Sections.Count - 1];

            public PlayerSectionBook.Entry Copy() {
                Entry e = (Entry)MemberwiseClone();
                e.Sections = new List<int>(Sections);
                e.Override = this.Override?.Copy();
                e.Granted = this.Granted?.Copy();
                e.HandedCars = HandedCars == null ? null : (int[])HandedCars.Clone();
                return e;
            }
        }
    }
}

/*
 * Maps message types to ids and to writer and reader delegates, so objects can be turned into
 * bytes and back. Registration happens inside a lazy, double-checked initialisation that runs
 * PayloadSerializers.RegisterAll and then sets a volatile flag, after which Register throws.
 * Encoding, decoding and lookups first trigger that initialisation, then read the two dictionaries
 * without locking.
 */
using System;
using System.Collections.Generic;

namespace Multiplayer.Data.Binary
{
    public static class PayloadRegistry
    {
        /// <summary>
        /// Wraps the typed delegates as object-typed ones so a single dictionary can hold every
        /// message type.
        /// </summary>
        private sealed class Entry
        {
            public PayloadId Id;
            public Type Type;
            public Action<PayloadWriter, object> Write;
            public Func<PayloadReader, object> Read;
        }

        private static readonly Dictionary<Type, Entry> ByType = new Dictionary<Type, Entry>();
        private static readonly Dictionary<PayloadId, Entry> ById = new Dictionary<PayloadId, Entry>();
        private static readonly object Sync = new object();
        private static volatile bool ready;

        /// <summary>Register a message serialiser. Throws on a duplicate id.</summary>
        public static void Register<T>(PayloadId id, Action<PayloadWriter, T> write, Func<PayloadReader, T> read) where T : class
        {
            // An id whose byte value is 0 is refused because TryEncode and TryGetId report failure
            // with PayloadId.None.
            if ((byte)id == 0) throw new ArgumentException("PayloadId.None is reserved and cannot be registered.", "id");
            if (write == null) throw new ArgumentNullException("write");
            if (read == null) throw new ArgumentNullException("read");

            Entry entry = new Entry
            {
                Id = id,
                Type = typeof(T),
                Write = delegate(PayloadWriter writer, object value) { write(writer, (T)value); },
                Read = delegate(PayloadReader reader) { return read(reader); }
            };

            lock (Sync)
            {
                // Calls made from RegisterAll get past this check because ready is set only after
                // RegisterAll returns, and the lock is reentrant for that thread.
                if (ready) throw new InvalidOperationException("Payload serializers may only be registered during initialisation. Add " + typeof(T).Name + " to PayloadSerializers.RegisterAll instead.");
                // Only ids are checked for duplicates; a second id for the same type replaces the
                // ByType entry, so encoding uses the later id while both ids stay known.
                if (ById.ContainsKey(id)) throw new InvalidOperationException("PayloadId " + id + " is already registered to " + ById[id].Type.Name + ". Ids are a permanent contract and must not be reused.");
                ByType[typeof(T)] = entry;
                ById[id] = entry;
            }
        }

        public static void EnsureInitialized()
        {
            // The volatile flag gives a lock-free fast path; the second check inside the lock
            // stops two threads from both running RegisterAll.
            if (ready) return;
            lock (Sync)
            {
                if (ready) return;
                PayloadSerializers.RegisterAll();
                ready = true;
            }
        }

        /// <summary>True and fills in the id and bytes if the value's type is a registered message.</summary>
        public static bool TryEncode(object value, out PayloadId id, out byte[] bytes)
        {
            id = PayloadId.None;
            bytes = null;
            if (value == null) return false;
            EnsureInitialized();
            Entry entry;
            // Matches the exact runtime type, so an instance of a subclass of a registered type is
            // not found.
            if (!ByType.TryGetValue(value.GetType(), out entry)) return false;
            PayloadWriter writer = new PayloadWriter();
            entry.Write(writer, value);
            id = entry.Id;
            bytes = writer.ToArray();
            return true;
        }

        public static T Decode<T>(byte[] bytes) where T : class
        {
            EnsureInitialized();
            Entry entry;
            if (!ByType.TryGetValue(typeof(T), out entry)) return null;
            // A null array is read as empty, and an unregistered T yields null instead of
            // throwing.
            return entry.Read(new PayloadReader(bytes ?? new byte[0])) as T;
        }

        public static bool TryGetId(Type type, out PayloadId id)
        {
            EnsureInitialized();
            id = PayloadId.None;
            if (type == null) return false;
            Entry entry;
            if (!ByType.TryGetValue(type, out entry)) return false;
            id = entry.Id;
            return true;
        }

        public static bool IsKnown(PayloadId id)
        {
            EnsureInitialized();
            return ById.ContainsKey(id);
        }
    }
}

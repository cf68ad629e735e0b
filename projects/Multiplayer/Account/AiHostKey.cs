using System.Net;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace Multiplayer.Account
{
    /// <summary>
    /// The shared secret that lets an operator open a session on a host.
    /// </summary>
    public static class AiHostKey
    {
        /// <summary>Name of the environment variable that may hold the key.</summary>
        public const string EnvironmentVariable = "OBND_MP_AI_HOST_KEY";

        /// <summary>
        /// The shortest preset accepted; anything shorter is replaced by a generated key.
        /// </summary>
        public const int MinimumPresetLength = 32;

        /// <summary>The key this process checks against, and that an operator's request is matched with.</summary>
        /// <remarks>
        /// Generated on first read if nothing has been set.
        /// </remarks>
        public static string Current
        {
            // If two threads race on first read, CompareExchange keeps only the first generated
            // key, and both return the stored one.
            get => Volatile.Read(ref current) ?? (Interlocked.CompareExchange(ref current, Resolve(null), null) ?? Volatile.Read(ref current));
            set => Volatile.Write(ref current, value);
        }

        private static string current;

        /// <summary>
        /// Use the given secret, or generate one if there is none worth using.
        /// </summary>
        /// <param name="preset"></param>
        /// <returns></returns>
        public static string Resolve(string preset)
        {
            if (preset != null && preset.Length >= MinimumPresetLength)
                return preset;

            // 32 random bytes become 64 hex characters, so a generated key always meets
            // MinimumPresetLength itself.
            byte[] bytes = new byte[MinimumPresetLength];
            using (RNGCryptoServiceProvider random = new RNGCryptoServiceProvider())
                random.GetBytes(bytes);

            StringBuilder hex = new StringBuilder(bytes.Length * 2);
            foreach (byte b in bytes)
                hex.Append(b.ToString("x2"));
            return hex.ToString();
        }

        /// <summary>
        /// Compare without leaking where the two first differ.
        /// </summary>
        /// <remarks>
        /// A plain == would stop at the first wrong byte, which makes it a timing oracle.
        ///
        /// The length is folded in with the XOR rather than short-circuited out of the loop: returning early on a length mismatch would tell a caller
        /// how long the key is.
        /// </remarks>
        [MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)]
        public static bool Matches(string expected, string presented)
        {
            // Rejecting empty input also keeps b.Length nonzero for the modulo below.
            if (string.IsNullOrEmpty(expected) || string.IsNullOrEmpty(presented))
                return false;

            byte[] a = Encoding.UTF8.GetBytes(expected);
            byte[] b = Encoding.UTF8.GetBytes(presented);

            int difference = a.Length ^ b.Length;
            for (int i = 0; i < a.Length; i++)
                difference |= a[i] ^ b[i % b.Length];

            return difference == 0;
        }

        /// <summary>Whether the caller is this machine.</summary>
        public static bool IsLoopback(IPAddress address)
        {
            if (address == null)
                return false;

            // A socket opened IPv6-with-IPv4-fallback reports loopback as ::ffff:127.0.0.1, which is not what
            // IPAddress.IsLoopback looks for.
            if (address.IsIPv4MappedToIPv6)
                address = address.MapToIPv4();

            return IPAddress.IsLoopback(address);
        }
    }
}

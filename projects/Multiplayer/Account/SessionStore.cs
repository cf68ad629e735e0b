using System;
using System.Security.Cryptography;

namespace Multiplayer.Account
{
    /// <summary>
    /// Windows user-scope protection for stored sessions: DPAPI CurrentUser scope
    /// under a caller-supplied entropy, so another Windows account cannot decrypt
    /// the data. Not supported on other platforms.
    /// </summary>
    public static class TokenProtector
    {
        public static bool IsSupported
        {
            // Win32NT covers NT-based Windows. Everywhere else Protect and Unprotect throw
            // PlatformNotSupportedException.
            get { return Environment.OSVersion.Platform == PlatformID.Win32NT; }
        }

        internal static byte[] Protect(byte[] plain, byte[] entropy)
        {
            if (!IsSupported)
            {
                throw new PlatformNotSupportedException("Sessions can only be protected on Windows.");
            }
            // CurrentUser scope ties the data to this Windows account. The same entropy must be
            // supplied to Unprotect.
            return ProtectedData.Protect(plain, entropy, DataProtectionScope.CurrentUser);
        }

        internal static byte[] Unprotect(byte[] protectedData, byte[] entropy)
        {
            if (!IsSupported)
            {
                throw new PlatformNotSupportedException("Sessions can only be protected on Windows.");
            }
            return ProtectedData.Unprotect(protectedData, entropy, DataProtectionScope.CurrentUser);
        }
    }
}

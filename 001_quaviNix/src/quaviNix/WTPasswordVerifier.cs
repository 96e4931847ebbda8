using System;
using System.Security.Cryptography;
using System.Text;

namespace quaviNix
{
    /// <summary>
    /// The password verifiers stored in accounts.password. The current one is
    /// "pbkdf2-sha256$iterations$salt$hash" (salt and hash in base64, a fresh salt per account).
    /// The legacy one is 40 hex digits: PBKDF2-SHA1 keyed by the shared legacy salt plus the account
    /// name. A legacy verifier still logs in and is then replaced by a current one.
    /// </summary>
    public static class WTPasswordVerifier
    {
        public const string CurrentPrefix = "pbkdf2-sha256";
        public const int CurrentIterations = 100000;
        public const int MinimumIterations = 10000;
        public const int MaximumIterations = 10000000;
        const int SaltBytes = 16;
        const int HashBytes = 32;
        const int LegacyIterations = 10000;
        const int LegacyHashBytes = 20;

        public static string Create(string password)
        {
            byte[] salt = new byte[SaltBytes];
            RandomNumberGenerator.Fill(salt);
            byte[] hash = Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password ?? ""), salt, CurrentIterations, HashAlgorithmName.SHA256, HashBytes);
            return CurrentPrefix + "$" + CurrentIterations + "$" + Convert.ToBase64String(salt) + "$" + Convert.ToBase64String(hash);
        }

        static bool TryParseCurrent(string verifier, out int iterations, out byte[] salt, out byte[] hash)
        {
            iterations = 0;
            salt = null;
            hash = null;
            if (string.IsNullOrEmpty(verifier)) return false;
            string[] parts = verifier.Split('$');
            if (parts.Length != 4 || parts[0] != CurrentPrefix) return false;
            if (!int.TryParse(parts[1], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out iterations) ||
                iterations < MinimumIterations || iterations > MaximumIterations) return false;
            try
            {
                salt = Convert.FromBase64String(parts[2]);
                hash = Convert.FromBase64String(parts[3]);
            }
            catch (FormatException)
            {
                return false;
            }
            return salt.Length == SaltBytes && hash.Length == HashBytes;
        }

        public static bool IsCurrentVerifier(string verifier)
        {
            return TryParseCurrent(verifier, out _, out _, out _);
        }

        public static bool IsLegacyVerifier(string verifier)
        {
            if (verifier == null || verifier.Length != LegacyHashBytes * 2) return false;
            foreach (char c in verifier)
                if (!Uri.IsHexDigit(c)) return false;
            return true;
        }

        public static string LegacyVerifier(string password, string account, string legacySalt)
        {
            byte[] salt = Encoding.UTF8.GetBytes((legacySalt ?? "") + (account ?? ""));
            byte[] hash = Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password ?? ""), salt, LegacyIterations, HashAlgorithmName.SHA1, LegacyHashBytes);
            return Convert.ToHexString(hash);
        }

        /// <summary>
        /// True when the password matches the stored verifier; legacy tells which format matched.
        /// An unknown format never matches.
        /// </summary>
        public static bool Verify(string password, string stored, string account, string legacySalt, out bool legacy)
        {
            legacy = false;
            if (TryParseCurrent(stored, out int iterations, out byte[] salt, out byte[] hash))
            {
                byte[] computed = Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password ?? ""), salt, iterations, HashAlgorithmName.SHA256, HashBytes);
                return CryptographicOperations.FixedTimeEquals(computed, hash);
            }
            if (IsLegacyVerifier(stored))
            {
                legacy = true;
                return FixedEquals(LegacyVerifier(password, account, legacySalt).ToUpperInvariant(), stored.ToUpperInvariant());
            }
            return false;
        }

        /// <summary>
        /// Compares two verifiers in time that depends only on their length. Null never equals
        /// anything.
        /// </summary>
        public static bool FixedEquals(string a, string b)
        {
            if (a == null || b == null) return false;
            return CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(a), Encoding.UTF8.GetBytes(b));
        }
    }
}

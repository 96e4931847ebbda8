using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using ElriTec;
using UnityEngine;

namespace quaviNix
{
    /// <summary>
    /// The account rules shared by the registration form, the authenticator and the database: what
    /// a new username, password and email may be, the form's create button, the login challenge
    /// nonce, and how often one address may create accounts.
    /// </summary>
    public static class WTAccountRegistration
    {
        public const int MinimumUsernameLength = 3;
        public const int MinimumPasswordLength = 8;
        public const int MaximumPasswordLength = 64;
        public const int MaximumEmailLength = 254;

        /// <summary>
        /// One address may create this many accounts within the window below.
        /// </summary>
        public const int RegistrationsPerWindow = 3;
        public const float RegistrationWindowSeconds = 600f;

        static readonly Dictionary<string, List<float>> registrationsByAddress =
            new Dictionary<string, List<float>>(StringComparer.Ordinal);

        public static bool IsAllowedNewUsername(string account, int maxLength)
        {
            // The same characters the authenticator accepts at login, so every created account can
            // log in.
            return account != null &&
                   account.Length >= MinimumUsernameLength &&
                   account.Length <= maxLength &&
                   Regex.IsMatch(account, @"^[a-zA-Z0-9_]+$");
        }

        public static bool IsAllowedLoginPassword(string password)
        {
            return !string.IsNullOrEmpty(password) && password.Length <= MaximumPasswordLength;
        }

        public static bool IsAllowedNewPassword(string password)
        {
            return password != null &&
                   password.Length >= MinimumPasswordLength &&
                   password.Length <= MaximumPasswordLength;
        }

        public static bool ConfirmationMatches(string password, string confirmation)
        {
            return !string.IsNullOrEmpty(password) && string.Equals(password, confirmation, StringComparison.Ordinal);
        }

        /// <summary>
        /// An empty email is allowed and normalizes to "". Otherwise one '@' with a non-empty local
        /// part and a dotted domain; the domain is lower-cased, the local part kept as typed.
        /// </summary>
        public static bool TryNormalizeEmail(string email, out string normalized)
        {
            normalized = "";
            if (string.IsNullOrWhiteSpace(email)) return true;

            string trimmed = email.Trim();
            if (trimmed.Length > MaximumEmailLength) return false;
            int at = trimmed.IndexOf('@');
            if (at <= 0 || at != trimmed.LastIndexOf('@') || at > 64) return false;
            string local = trimmed.Substring(0, at);
            string domain = trimmed.Substring(at + 1).ToLowerInvariant();
            if (!Regex.IsMatch(local, @"^[^\s@]+$")) return false;
            if (!Regex.IsMatch(domain, @"^[a-z0-9-]+(\.[a-z0-9-]+)+$")) return false;

            normalized = local + "@" + domain;
            return true;
        }

        public static bool RegistrationFieldsLookValid(string account, string password, string confirmation, string email, int maxLength)
        {
            return IsAllowedNewUsername(account == null ? "" : account.Trim(), maxLength) &&
                   IsAllowedNewPassword(password) &&
                   ConfirmationMatches(password, confirmation) &&
                   TryNormalizeEmail(email, out _);
        }

        public static bool CreateButtonAvailable(float now, float unlockAt, bool fieldsLookValid, bool networkActive, bool inFlight)
        {
            return now >= unlockAt && fieldsLookValid && !networkActive && !inFlight;
        }

        /// <summary>
        /// Counts the whole seconds left until the button unlocks, e.g. "Create Account (7)" right
        /// after opening, and drops the count once it reaches zero.
        /// </summary>
        public static string CreateButtonLabel(float now, float unlockAt)
        {
            string label = WTLocalization.Get("ui.create_account");
            if (label == "ui.create_account") label = "Create Account";
            int secondsLeft = Mathf.CeilToInt(unlockAt - now);
            return secondsLeft > 0 ? label + " (" + secondsLeft + ")" : label;
        }

        public static string CreateNonce()
        {
            byte[] bytes = new byte[16];
            RandomNumberGenerator.Fill(bytes);
            return Convert.ToHexString(bytes).ToLowerInvariant();
        }

        /// <summary>
        /// Admits at most RegistrationsPerWindow attempts per address in any window. A clock that
        /// went backwards (a restarted server) starts the address afresh.
        /// </summary>
        public static bool TryAdmitRegistration(string address, float now)
        {
            string key = address ?? "";
            if (!registrationsByAddress.TryGetValue(key, out List<float> times))
                registrationsByAddress[key] = times = new List<float>();
            if (times.Count > 0 && now < times[times.Count - 1]) times.Clear();
            times.RemoveAll(t => now - t >= RegistrationWindowSeconds);
            if (times.Count >= RegistrationsPerWindow) return false;
            times.Add(now);
            return true;
        }
    }
}

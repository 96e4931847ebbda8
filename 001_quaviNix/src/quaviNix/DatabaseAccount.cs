/*
 * Account reads and writes on the shared SQLite connection. The methods cover password login,
 * existence checks, fetching the stored verifier and optional email, registering new accounts,
 * accepting a verified password with an optional verifier replacement, and copying the
 * account-level game master flag onto a Player. Every method returns false, "" or InvalidDetails
 * when the connection is null or the account name is blank, so a call before Connect or after
 * close does nothing. Banned rows are filtered only by TryLogin, TryGetAccountPasswordHash and
 * TryAcceptVerifiedPassword. Successful logins stamp lastlogin in UTC.
 */
using Mirror;
using SQLite;

namespace quaviNix
{
    public partial class Database
    {
        public bool TryLogin(string account, string password)
        {
            // Banned rows never authenticate.
            if (connection == null || string.IsNullOrWhiteSpace(account) || string.IsNullOrWhiteSpace(password))
                return false;

            // One query requires the name, the password value and a non-banned row together, so a
            // wrong password, an unknown name and a banned account all return the same false.
            accounts found = connection.FindWithQuery<accounts>(
                "SELECT * FROM accounts WHERE name=? AND password=? AND banned=0",
                account,
                password);
            if (found == null) return false;

            // lastlogin is written only after a match, keyed by the caller's account string.
            connection.Execute("UPDATE accounts SET lastlogin=? WHERE name=?", System.DateTime.UtcNow, account);
            return true;
        }

        public bool AccountExists(string account)
        {
            if (connection == null || string.IsNullOrWhiteSpace(account)) return false;
            // Banned accounts are not filtered here, so a banned name still counts as existing.
            return connection.FindWithQuery<accounts>("SELECT * FROM accounts WHERE name=?", account) != null;
        }

        // Fetch the stored verifier of a non-banned account for comparison.
        public bool TryGetAccountPasswordHash(string account, out string passwordHash)
        {
            passwordHash = null;
            if (connection == null || string.IsNullOrWhiteSpace(account)) return false;

            accounts found = connection.FindWithQuery<accounts>("SELECT * FROM accounts WHERE name=? AND banned=0", account);
            // A row whose stored password is null or empty is treated like a missing account and
            // yields no verifier.
            if (found == null || string.IsNullOrEmpty(found.password)) return false;

            passwordHash = found.password;
            return true;
        }

        // The account's optional recovery address, "" when it has none.
        public string GetAccountEmail(string account)
        {
            if (connection == null || string.IsNullOrWhiteSpace(account)) return "";
            accounts found = connection.FindWithQuery<accounts>("SELECT * FROM accounts WHERE name=?", account);
            // A null and an empty email column both come back as "".
            return found != null && !string.IsNullOrEmpty(found.email) ? found.email : "";
        }

        // Names that differ only by case are one account. We check first (so
        // the response can say "taken") and then keep the UNIQUE NOCASE index
        // as the decisive guard against the check-then-insert race between two
        // registrations of the same moment.
        public WTAccountRegisterResult TryRegisterAccount(
            string account,
            string verifier,
            string email,
            int maxUsernameLength)
        {
            if (connection == null) return WTAccountRegisterResult.InvalidDetails;

            // The name is trimmed before it is validated and stored, so " Mira " is checked and
            // saved as "Mira"; a null name becomes "" and fails validation.
            account = account == null ? "" : account.Trim();
            string canonicalEmail;
            // All three checks must pass. TryNormalizeEmail supplies the canonical email, and an
            // empty canonical email is stored as NULL in the insert below.
            if (!WTAccountRegistration.IsAllowedNewUsername(account, maxUsernameLength) ||
                !WTPasswordVerifier.IsCurrentVerifier(verifier) ||
                !WTAccountRegistration.TryNormalizeEmail(email, out canonicalEmail))
            {
                return WTAccountRegisterResult.InvalidDetails;
            }

            // This lookup uses NOCASE, so "mira" is reported as taken when "Mira" exists, even
            // though the later login and lookup queries compare names with plain equality.
            if (connection.FindWithQuery<accounts>("SELECT * FROM accounts WHERE name = ? COLLATE NOCASE", account) != null)
                return WTAccountRegisterResult.UsernameTaken;

            try
            {
                connection.Insert(new accounts
                {
                    name = account,
                    password = verifier,
                    created = System.DateTime.UtcNow,
                    lastlogin = System.DateTime.UtcNow,
                    banned = false,
                    isGameMaster = false,
                    email = string.IsNullOrEmpty(canonicalEmail) ? null : canonicalEmail
                });
            }
            catch (SQLiteException)
            {
                // Every SQLiteException from the insert is reported as UsernameTaken, including a
                // conflict on the case-insensitive unique index when another registration got in
                // first.
                return WTAccountRegisterResult.UsernameTaken;
            }
            return WTAccountRegisterResult.Created;
        }

        // Password success decides authentication first. A replacement is an
        // optional verifier upgrade; its failure cannot affect the grant.
        public bool TryAcceptVerifiedPassword(
            string account,
            string matchedVerifier,
            string replacement)
        {
            if (connection == null || string.IsNullOrWhiteSpace(account) ||
                string.IsNullOrEmpty(matchedVerifier))
                return false;

            // The verifier the caller matched must be in either the legacy or the current format.
            // Anything else is refused before the database is touched.
            if (!WTPasswordVerifier.IsLegacyVerifier(matchedVerifier) &&
                !WTPasswordVerifier.IsCurrentVerifier(matchedVerifier))
                return false;

            // The replacement is written only if it has the current format and differs from the
            // matched verifier. The WHERE clause also requires the row to still hold
            // matchedVerifier and not be banned. A concurrent change therefore makes the update
            // touch zero rows instead of overwriting it.
            if (!string.IsNullOrEmpty(replacement) &&
                WTPasswordVerifier.IsCurrentVerifier(replacement) &&
                !WTPasswordVerifier.FixedEquals(replacement, matchedVerifier))
            {
                try
                {
                    connection.Execute(
                        "UPDATE accounts SET password=? WHERE name=? AND password=? AND banned=0",
                        replacement, account, matchedVerifier);
                }
                catch (System.Exception exception)
                {
                    UnityEngine.Debug.LogWarning(
                        "WT authentication: password upgrade was not written (" +
                        exception.GetType().Name + ").");
                }
            }

            // The row is re-read after the optional upgrade. Access is granted if the stored value
            // equals either the old verifier or the replacement, so login succeeds whether or not
            // the upgrade landed. It fails if the account was banned or its password changed in
            // between.
            accounts current = connection.FindWithQuery<accounts>(
                "SELECT * FROM accounts WHERE name=? AND banned=0", account);
            if (current == null || string.IsNullOrEmpty(current.password))
                return false;

            bool matched = WTPasswordVerifier.FixedEquals(
                current.password, matchedVerifier);
            bool upgraded = !string.IsNullOrEmpty(replacement) &&
                WTPasswordVerifier.FixedEquals(current.password, replacement);
            if (!matched && !upgraded) return false;

            connection.Execute(
                "UPDATE accounts SET lastlogin=? WHERE name=?",
                System.DateTime.UtcNow, account);
            return true;
        }

        // Admin/GM privileges are account-scoped and durable in the accounts
        // table. The SQLite "gamemaster" character column is legacy and must
        // not be treated as an authority for WT privileged controls.
        public bool IsAccountGameMaster(string account)
        {
            // Banned status is not consulted here. The result is false for unknown names and for a
            // null flag row.
            if (connection == null || string.IsNullOrWhiteSpace(account)) return false;
            accounts found = connection.FindWithQuery<accounts>("SELECT * FROM accounts WHERE name=?", account);
            return found != null && found.isGameMaster;
        }

        // Re-assert the account's persisted privilege on the active Player.
        public void ApplyAccountGameMasterPrivilege(Player player)
        {
            if (player == null) return;
            // The network-synced flag is overwritten in both directions, so a player whose account
            // lost the flag is demoted on this call.
            player.NetworkisGameMaster = IsAccountGameMaster(player.account);
        }
    }
}

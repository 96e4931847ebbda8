/*
 * Authenticates Mirror clients with a challenge-based login and handles account registration,
 * refusing both unless the transport may carry passwords. On the client, OnClientAuthenticate
 * sends either a RegisterMsg or a LoginHelloMsg. The server answers a hello with a short-lived
 * nonce recorded for that connection, and only after receiving it does the client send the
 * LoginMsg with the password. The server validates and throttles each request, then submits
 * hashing and verification to WTPasswordWork as a job, and LateUpdate applies finished results.
 * Per-connection generations and a server-wide credential epoch let results for dropped
 * connections or an earlier server run be discarded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Mirror;
using UnityEngine;

namespace quaviNix
{
    // Account login and username/password/email registration.
    public class NetworkAuthenticatorMMO : NetworkAuthenticator
    {
        /// <summary>
        /// Client-side inputs. ClearClientSecrets wipes the password, confirmation and email once
        /// they are sent or when the client stops, but it leaves loginAccount in place.
        /// </summary>
        [Header("Login")]
        public string loginAccount = "";
        public string loginPassword = "";
        public string registerEmail = "";
        public string registerConfirmPassword = "";

        [Header("Components")]
        public NetworkManagerMMO manager;

        [Header("Security")]
        public string passwordSalt = "at_least_16_byte";
        /// <summary>
        /// Maximum account name length, used both by the login name check and by registration.
        /// </summary>
        public int accountMaxLength = 16;

        /// <summary>
        /// When true, the next OnClientAuthenticate sends a registration instead of a login hello.
        /// </summary>
        public bool registerPending;
        public int registerPasswordLength;

        /// <summary>
        /// These are static, so the last registration reply stays readable after
        /// OnClientRegistration disconnects. The flag is reset at the start of each
        /// OnClientAuthenticate.
        /// </summary>
        public static bool HasRegistrationResult;
        public static RegistrationResultMsg LastRegistrationResult;
        public static event Action<RegistrationResultMsg> RegistrationResult;

        public const string EncryptionRequiredMessage = "encrypted connection required";
        /// <summary>
        /// Lifetime of a login nonce in unscaled time, so changing the time scale does not stretch
        /// it. Example: a hello at 100 s is accepted up to and including 130 s, because the
        /// rejection test is strictly greater than expiresAt.
        /// </summary>
        const float ChallengeSeconds = 30f;

        /// <summary>
        /// The false argument lets these messages arrive before the connection is authenticated,
        /// which they must, since they are the authentication exchange.
        /// </summary>
        public override void OnStartClient()
        {
            NetworkClient.RegisterHandler<LoginSuccessMsg>(OnClientLoginSuccess, false);
            NetworkClient.RegisterHandler<LoginChallengeMsg>(OnClientChallenge, false);
            NetworkClient.RegisterHandler<RegistrationResultMsg>(OnClientRegistration, false);
        }

        /// <summary>
        /// Wipes every credential field except the account name, so the password does not stay in
        /// serialized fields after it is used.
        /// </summary>
        public void ClearClientSecrets()
        {
            loginPassword = "";
            registerConfirmPassword = "";
            registerEmail = "";
            registerPasswordLength = 0;
        }

        public override void OnStopClient()
        {
            ClearClientSecrets();
        }

        /// <summary>
        /// Runs once the client connects. Without a transport that may carry passwords, it wipes
        /// secrets and disconnects without sending anything.
        /// </summary>
        public override void OnClientAuthenticate()
        {
            HasRegistrationResult = false;
            manager.state = NetworkState.Handshake;
            if (!MayCarryPassword())
            {
                ClearClientSecrets();
                if (NetworkClient.isConnected)
                    NetworkClient.Disconnect();
                return;
            }

            if (registerPending)
            {
                RegisterMsg register = new RegisterMsg
                {
                    account = loginAccount,
                    password = loginPassword,
                    confirmPassword = registerConfirmPassword,
                    passwordLength = loginPassword == null ? 0 : loginPassword.Length,
                    email = registerEmail ?? "",
                    version = Application.version
                };
                // passwordLength is read above before this wipe; the message keeps its own
                // references to the strings.
                ClearClientSecrets();
                NetworkClient.connection.Send(register);
                // Keep the connection open until the server's RegistrationResultMsg arrives;
                // hash validation runs off-thread on the host. If we disconnected here, the
                // server could no longer reply and the account would never be created.
                return;
            }

            // The login has two steps: only the account name goes out now, and the password is
            // sent from OnClientChallenge.
            NetworkClient.connection.Send(new LoginHelloMsg
            {
                account = loginAccount,
                version = Application.version
            });
        }

        /// <summary>
        /// Re-checks the transport before the password leaves. The password is copied to a local
        /// because ClearClientSecrets empties the field before the send.
        /// </summary>
        private void OnClientChallenge(LoginChallengeMsg message)
        {
            if (!MayCarryPassword())
            {
                ClearClientSecrets();
                if (NetworkClient.isConnected)
                    NetworkClient.Disconnect();
                return;
            }

            string password = loginPassword;
            ClearClientSecrets();
            NetworkClient.connection.Send(new LoginMsg
            {
                account = loginAccount,
                password = password,
                version = Application.version
            });
        }

        /// <summary>
        /// Stores and publishes the reply, then disconnects, because registration never
        /// authenticates the connection, so a new account still needs a separate login.
        /// </summary>
        private void OnClientRegistration(RegistrationResultMsg message)
        {
            LastRegistrationResult = message;
            HasRegistrationResult = true;
            RegistrationResult?.Invoke(message);
            if (NetworkClient.isConnected)
                NetworkClient.Disconnect();
        }

        private void OnClientLoginSuccess(LoginSuccessMsg msg)
        {
            ClearClientSecrets();
            OnClientAuthenticated.Invoke();
        }

        /// <summary>
        /// A challenge issued by OnServerHello. OnServerLogin accepts it once, only for the same
        /// account, and only until expiresAt.
        /// </summary>
        struct PendingLogin
        {
            public string account;
            public string nonce;
            public float expiresAt;
        }

        /// <summary>
        /// Keyed by connectionId; a new hello overwrites any earlier challenge for that connection.
        /// </summary>
        readonly Dictionary<int, PendingLogin> pendingLogins = new Dictionary<int, PendingLogin>();
        /// <summary>
        /// Counts disconnects per connection id. Jobs capture the count when submitted, and a
        /// result whose count no longer matches belongs to an earlier connection that reused the
        /// id.
        /// </summary>
        readonly Dictionary<int, int> connectionGenerations = new Dictionary<int, int>();
        /// <summary>
        /// Incremented on every server start and stop; ApplyPasswordResult ignores results carrying
        /// an older epoch.
        /// </summary>
        int credentialEpoch;

        /// <summary>
        /// Clears per-connection state and calls WTPasswordWork.CancelWaiting so nothing from an
        /// earlier run is applied. Removing the disconnect handler before adding it keeps it
        /// subscribed only once across restarts.
        /// </summary>
        public override void OnStartServer()
        {
            credentialEpoch++;
            pendingLogins.Clear();
            connectionGenerations.Clear();
            WTPasswordWork.CancelWaiting();
            NetworkServer.RegisterHandler<LoginHelloMsg>(OnServerHello, false);
            NetworkServer.RegisterHandler<LoginMsg>(OnServerLogin, false);
            NetworkServer.RegisterHandler<RegisterMsg>(OnServerRegister, false);
            NetworkServer.OnDisconnectedEvent -= OnServerDisconnected;
            NetworkServer.OnDisconnectedEvent += OnServerDisconnected;
        }

        public override void OnStopServer()
        {
            credentialEpoch++;
            pendingLogins.Clear();
            connectionGenerations.Clear();
            WTPasswordWork.CancelWaiting();
            NetworkServer.OnDisconnectedEvent -= OnServerDisconnected;
        }

        /// <summary>
        /// Draining every finished result here keeps all database writes and replies inside Unity's
        /// frame loop.
        /// </summary>
        private void LateUpdate()
        {
            // Apply finished verifier/hash work.
            while (WTPasswordWork.TryTake(out WTPasswordResult result))
                ApplyPasswordResult(result);
        }

        /// <summary>
        /// A missing manager counts as not allowed, so every password path refuses.
        /// </summary>
        private bool MayCarryPassword()
        {
            return manager != null && WTKcpEncryption.AuthenticationMayCarryPassword(manager.transport);
        }

        public override void OnServerAuthenticate(NetworkConnectionToClient conn)
        {
            // Kept for older Mirror callers. The function no longer completes authentication.
        }

        /// <summary>
        /// Dropping the challenge and bumping the generation makes any in-flight job for this id
        /// stale. Example: a job submitted at generation 0, then a disconnect sets it to 1, so the
        /// result's 0 no longer matches.
        /// </summary>
        private void OnServerDisconnected(NetworkConnectionToClient conn)
        {
            if (conn == null) return;
            pendingLogins.Remove(conn.connectionId);
            connectionGenerations.TryGetValue(conn.connectionId, out int generation);
            connectionGenerations[conn.connectionId] = generation + 1;
            // A live lobby session is removed by NetworkManagerMMO.OnServerDisconnect. Do not use
            // its asynchronous callback order to free a newly authenticated account.
        }

        /// <summary>
        /// Ids never seen return 0, the same value a job on a first connection captures.
        /// </summary>
        int ConnectionGeneration(int connectionId)
        {
            connectionGenerations.TryGetValue(connectionId, out int generation);
            return generation;
        }

        /// <summary>
        /// A connection that is no longer present also fails, so a result for a vanished client is
        /// dropped.
        /// </summary>
        bool SessionStillOwns(WTPasswordResult result, NetworkConnectionToClient conn)
        {
            return conn != null && ConnectionGeneration(result.connectionId) == result.connectionGeneration;
        }

        /// <summary>
        /// account must be non-null. Example: "abc_1" passes, "a.b" fails the pattern, and a
        /// 17-character name fails when accountMaxLength is 16.
        /// </summary>
        public virtual bool IsAllowedAccountName(string account)
        {
            // Limited names prevent ambiguity and path-traversal input in account database keys.
            return account.Length <= accountMaxLength && Regex.IsMatch(account, @"^[a-zA-Z0-9_]+$");
        }

        /// <summary>
        /// An account counts as online if any lobby connection maps to it or any online Player uses
        /// it.
        /// </summary>
        private bool AccountLoggedIn(string account)
        {
            return manager.lobby.ContainsValue(account) || Player.onlinePlayers.Values.Any(p => p.account == account);
        }

        /// <summary>
        /// Only a bad account name records a throttle failure here. Version and transport failures
        /// just disconnect with an error.
        /// </summary>
        private void OnServerHello(NetworkConnectionToClient conn, LoginHelloMsg message)
        {
            if (!MayCarryPassword())
            {
                manager.ServerSendError(conn, EncryptionRequiredMessage, true);
                return;
            }
            if (message.version != Application.version)
            {
                manager.ServerSendError(conn, "outdated version", true);
                return;
            }
            if (!WTLoginThrottle.TryAdmit(conn.address, Time.unscaledTime))
            {
                manager.ServerSendError(conn, "Please wait before trying again.", true);
                return;
            }
            if (string.IsNullOrEmpty(message.account) || !IsAllowedAccountName(message.account))
            {
                WTLoginThrottle.RecordFailure(conn.address, Time.unscaledTime);
                manager.ServerSendError(conn, "account name not allowed", true);
                return;
            }

            PendingLogin pending = new PendingLogin
            {
                account = message.account,
                nonce = WTAccountRegistration.CreateNonce(),
                expiresAt = Time.unscaledTime + ChallengeSeconds
            };
            pendingLogins[conn.connectionId] = pending;
            conn.Send(new LoginChallengeMsg { nonce = pending.nonce });
        }

        /// <summary>
        /// Only one hello-then-login exchange is accepted per challenge. A mismatched account name
        /// or an expired nonce both count as failures for the address.
        /// </summary>
        private void OnServerLogin(NetworkConnectionToClient conn, LoginMsg message)
        {
            if (!MayCarryPassword())
            {
                LogLoginRejection("encryption_required");
                manager.ServerSendError(conn, EncryptionRequiredMessage, true);
                return;
            }
            // Challenges are one use, so retrying requires a fresh nonce.
            if (!pendingLogins.TryGetValue(conn.connectionId, out PendingLogin pending) ||
                Time.unscaledTime > pending.expiresAt || pending.account != message.account)
            {
                pendingLogins.Remove(conn.connectionId);
                WTLoginThrottle.RecordFailure(conn.address, Time.unscaledTime);
                LogLoginRejection("challenge_invalid_or_expired");
                manager.ServerSendError(conn, "invalid account", true);
                return;
            }
            // Removed on success too, so a second LoginMsg on this connection fails until a new
            // hello arrives.
            pendingLogins.Remove(conn.connectionId);

            if (message.version != Application.version)
            {
                LogLoginRejection("version_mismatch");
                manager.ServerSendError(conn, "outdated version", true);
                return;
            }
            if (!IsAllowedAccountName(message.account))
            {
                LogLoginRejection("account_name_rejected");
                manager.ServerSendError(conn, "account name not allowed", true);
                return;
            }
            if (!WTAccountRegistration.IsAllowedLoginPassword(message.password))
            {
                WTLoginThrottle.RecordFailure(conn.address, Time.unscaledTime);
                LogLoginRejection("password_input_out_of_bounds");
                manager.ServerSendError(conn, "invalid account", true);
                return;
            }
            if (!WTLoginThrottle.TryAdmit(conn.address, Time.unscaledTime))
            {
                LogLoginRejection("login_throttled");
                manager.ServerSendError(conn, "Please wait before trying again.", true);
                return;
            }
            // Each account's slot is taken by the job and freed in ApplyPasswordResult through
            // Release.
            if (!WTPasswordWork.HasRoom(message.account))
            {
                LogLoginRejection("password_work_busy");
                manager.ServerSendError(conn, "Please wait before trying again.", true);
                return;
            }

            // With no database or no stored hash, stored stays null and the job is still submitted
            // with it.
            string stored = null;
            if (Database.singleton != null)
                Database.singleton.TryGetAccountPasswordHash(message.account, out stored);
            string legacySalt = string.IsNullOrEmpty(passwordSalt) ? "at_least_16_byte" : passwordSalt;
            // The generation and epoch captured here are what ApplyPasswordResult compares against
            // later.
            WTPasswordJob job = new WTPasswordJob
            {
                connectionId = conn.connectionId,
                connectionGeneration = ConnectionGeneration(conn.connectionId),
                epoch = credentialEpoch,
                account = message.account,
                address = conn.address,
                password = message.password,
                stored = stored,
                legacySalt = legacySalt
            };
            // On success nothing is sent now; the reply comes from ApplyPasswordResult once the
            // job finishes.
            if (!WTPasswordWork.TrySubmit(job))
            {
                LogLoginRejection("password_work_queue_full");
                manager.ServerSendError(conn, "Please wait before trying again.", true);
            }
        }

        private static void LogLoginRejection(string category)
        {
            // Emit only a fixed category. Account names and passwords never reach the log.
            Debug.LogWarning("WT_AUTH_REJECT category=" + category);
        }

        /// <summary>
        /// Failures reply with a RegistrationResultMsg instead of disconnecting; the client closes
        /// the connection after reading it.
        /// </summary>
        private void OnServerRegister(NetworkConnectionToClient conn, RegisterMsg message)
        {
            if (!MayCarryPassword())
            {
                SendRegistration(conn, false, "", EncryptionRequiredMessage);
                return;
            }
            if (message.version != Application.version)
            {
                SendRegistration(conn, false, "", "outdated version");
                return;
            }
            // The name is trimmed before validation, so " bob " is checked and stored as "bob"; a
            // null name becomes empty.
            string account = message.account == null ? "" : message.account.Trim();
            if (!WTAccountRegistration.IsAllowedNewUsername(account, accountMaxLength) ||
                !WTAccountRegistration.ConfirmationMatches(message.password, message.confirmPassword) ||
                !WTAccountRegistration.TryNormalizeEmail(message.email, out string email))
            {
                SendRegistration(conn, false, "", "Check the username, password, and email, then try again.");
                return;
            }
            // Passwords longer than 64 characters are refused before any job is queued.
            if (message.password != null && message.password.Length > 64)
            {
                SendRegistration(conn, false, "", "Check the username, password, and email, then try again.");
                return;
            }
            if (!WTPasswordWork.HasRoom(account))
            {
                SendRegistration(conn, false, "", "Please wait before creating another account.");
                return;
            }
            string address = conn.address;
            if (!WTAccountRegistration.TryAdmitRegistration(address, Time.unscaledTime))
            {
                SendRegistration(conn, false, "", "Please wait before creating another account.");
                return;
            }
            string legacySalt = string.IsNullOrEmpty(passwordSalt) ? "at_least_16_byte" : passwordSalt;
            WTPasswordJob job = new WTPasswordJob
            {
                connectionId = conn.connectionId,
                connectionGeneration = ConnectionGeneration(conn.connectionId),
                epoch = credentialEpoch,
                account = account,
                address = address,
                password = message.password,
                confirm = message.confirmPassword,
                email = email,
                legacySalt = legacySalt,
                registration = true
            };
            if (!WTPasswordWork.TrySubmit(job))
                SendRegistration(conn, false, "", "Please wait before creating another account.");
        }

        /// <summary>
        /// Release runs before the epoch check, so a result from an earlier server run still frees
        /// its account slot.
        /// </summary>
        void ApplyPasswordResult(WTPasswordResult result)
        {
            WTPasswordWork.Release(result.account);
            Debug.Log("WT authentication check finished in " + result.elapsedMilliseconds + " ms.");
            if (result.epoch != credentialEpoch) return;

            if (result.registration)
            {
                ApplyRegistration(result);
                return;
            }

            // On a stale result, a failed match still counts toward the address throttle, so
            // disconnecting does not erase the failure.
            NetworkConnectionToClient conn = FindConnection(result.connectionId);
            if (!SessionStillOwns(result, conn))
            {
                LogLoginRejection("connection_no_longer_owns_result");
                if (!result.matched)
                    WTLoginThrottle.RecordFailure(result.address, Time.unscaledTime);
                return;
            }
            if (!result.matched)
            {
                WTLoginThrottle.RecordFailure(result.address, Time.unscaledTime);
                LogLoginRejection("credentials_rejected");
                manager.ServerSendError(conn, "invalid account", true);
                return;
            }
            if (Database.singleton == null)
            {
                LogLoginRejection("database_unavailable");
                manager.ServerSendError(conn, "invalid account", true);
                return;
            }
            // Only legacy matches pass a replacement verifier. A false return from
            // TryAcceptVerifiedPassword is treated as a conflict and rejected like bad
            // credentials.
            string replacement = result.legacy ? result.replacement : null;
            if (!Database.singleton.TryAcceptVerifiedPassword(result.account, result.previous, replacement))
            {
                WTLoginThrottle.RecordFailure(result.address, Time.unscaledTime);
                LogLoginRejection("password_verifier_update_conflict");
                if (conn != null)
                    manager.ServerSendError(conn, "invalid account", true);
                return;
            }
            if (conn == null) return;

            // The duplicate-login check comes after verification, so "already logged in" is only
            // ever said to a client that gave the right password.
            if (AccountLoggedIn(result.account))
            {
                LogLoginRejection("account_already_logged_in");
                manager.ServerSendError(conn, "already logged in", true);
                return;
            }
            // Adding the lobby entry before OnServerAuthenticated makes AccountLoggedIn see this
            // account for any later login attempt.
            manager.lobby[conn] = result.account;
            Debug.Log("login successful: " + result.account);
            conn.Send(new LoginSuccessMsg());
            OnServerAuthenticated.Invoke(conn);
        }

        /// <summary>
        /// A result for a gone or reused connection is dropped with no reply and no account
        /// created. result.replacement is stored as the new account's password hash, and
        /// TryRegisterAccount's outcome selects one of three replies.
        /// </summary>
        void ApplyRegistration(WTPasswordResult result)
        {
            NetworkConnectionToClient conn = FindConnection(result.connectionId);
            if (!SessionStillOwns(result, conn)) return;
            if (!result.matched || string.IsNullOrEmpty(result.replacement) || Database.singleton == null)
            {
                SendRegistration(conn, false, "", "Check the username, password, and email, then try again.");
                return;
            }

            WTAccountRegisterResult created = Database.singleton.TryRegisterAccount(
                result.account, result.replacement, result.email, accountMaxLength);
            if (created == WTAccountRegisterResult.Created)
            {
                Debug.Log("account created: " + result.account);
                SendRegistration(conn, true, result.account, "Account created. Log in to play.");
            }
            else if (created == WTAccountRegisterResult.UsernameTaken)
                SendRegistration(conn, false, "", "That username is not available.");
            else
                SendRegistration(conn, false, "", "Check the username, password, and email, then try again.");
        }

        /// <summary>
        /// Returns null when the id is no longer among the server's connections.
        /// </summary>
        static NetworkConnectionToClient FindConnection(int connectionId)
        {
            return NetworkServer.connections.TryGetValue(connectionId, out NetworkConnectionToClient conn) ? conn : null;
        }

        /// <summary>
        /// conn must be non-null; a null account or text is sent as an empty string.
        /// </summary>
        private static void SendRegistration(NetworkConnectionToClient conn, bool success, string account, string text)
        {
            conn.Send(new RegistrationResultMsg { success = success, account = account ?? "", text = text ?? "" });
        }

        /// <summary>
        /// Clears the static event so handlers from a destroyed instance are neither kept alive nor
        /// called.
        /// </summary>
        private void OnDestroy()
        {
            RegistrationResult = null;
            if (NetworkServer.active)
                NetworkServer.OnDisconnectedEvent -= OnServerDisconnected;
        }
    }
}

using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using ElriTec;
using Mirror;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

namespace quaviNix
{
    /// <summary>
    /// The game's network manager. On the server it opens the database, keeps the lobby of
    /// authenticated accounts, answers the character create/select/delete messages, saves the
    /// characters (periodically, on logout and at shutdown), backs the database up and ticks the
    /// contract board. On the client it keeps the connection state, the character list of the
    /// lobby with its previews, and shows the server's errors.
    /// </summary>
    [RequireComponent(typeof(Database))]
    [DisallowMultipleComponent]
    public class NetworkManagerMMO : NetworkManager
    {
        // Where this client stands: Offline, Handshake (authenticating), Lobby, World.
        public NetworkState state = NetworkState.Offline;

        // Accounts that are authenticated but have not entered the world yet, by connection.
        public Dictionary<NetworkConnection, string> lobby = new Dictionary<NetworkConnection, string>();

        [Header("UI")]
        public UIPopup uiPopup;

        [Serializable]
        public class ServerInfo
        {
            public string name;
            public string ip;
        }

        // The servers the login screen offers; this machine unless the scene lists others.
        public List<ServerInfo> serverList = new List<ServerInfo>
        {
            new ServerInfo { name = "Local", ip = "localhost" }
        };

        // Set by the login screen when this connection targets the official server.
        [HideInInspector] public bool officialConnectPending;

        [Header("Logout")]
        [Tooltip("Players can't log out instantly after combat; their character stays in the world this long.")]
        public float combatLogoutDelay = 5;

        [Header("Character Selection")]
        public int selection = -1;
        public Transform[] selectionLocations = new Transform[0];
        public Transform selectionCameraLocation;
        public Transform characterSelectionPreviewLocation;
        // The name the list should select when it next arrives (a character just created).
        [HideInInspector] public string preferredCharacterName = "";
        [HideInInspector] public bool characterCreationVisible;
        // Raised when the character list should be built again; the list presentation listens.
        public event Action CharacterSelectionPresentationRebuildRequested;

        [Header("Database")]
        public int characterLimit = 6;
        public int characterNameMaxLength = 16;
        // Seconds between saves of every online character.
        public float saveInterval = 60f;

        [Header("Player Classes")]
        public List<Player> playerClasses = new List<Player>();

        [Header("Events")]
        public UnityEvent onStartClient = new UnityEvent();
        public UnityEventCharactersAvailableMsg onClientCharactersAvailable = new UnityEventCharactersAvailableMsg();
        public UnityEventCharacterCreateMsgPlayer onServerCharacterCreate = new UnityEventCharacterCreateMsgPlayer();
        public UnityEventStringGameObjectNetworkConnectionCharacterSelectMsg onServerCharacterSelect = new UnityEventStringGameObjectNetworkConnectionCharacterSelectMsg();
        public UnityEventCharacterDeleteMsg onServerCharacterDelete = new UnityEventCharacterDeleteMsg();

        // The client's last received character list.
        [HideInInspector] public CharactersAvailableMsg charactersAvailableMsg;

        public WTServerStartupState ServerStartupState { get; private set; } = WTServerStartupState.NotStarted;

        /// <summary>
        /// The login screen's view of the network: this program's own session, as a client or
        /// as the host it plays on. A dedicated server running here does not occupy the screen,
        /// which can still register and log in to it as a client.
        /// </summary>
        public new bool isNetworkActive => NetworkClient.active || hostStarted;

        const float ContractBoardTickInterval = 1f;
        float nextContractBoardTick;
        bool serverStopping;
        bool hostStarted;
        bool stopServerAfterLocalClient;
        readonly List<GameObject> previews = new List<GameObject>();

        public override void Awake()
        {
            base.Awake();
            // A second manager (the login scene loaded again) gives way to the first and sets up
            // nothing.
            if (singleton != this) return;
            // The transport is wrapped before anything starts, so no connection is ever made in
            // the clear.
            WTKcpEncryption.TryInstall(this);
            GameplayWorldTransition.GetOrCreate(this);
        }

        void Update()
        {
            // A client that received its player is in the world.
            if (state == NetworkState.Lobby && NetworkClient.localPlayer != null)
                state = NetworkState.World;

            if (state == NetworkState.Lobby && selectionCameraLocation != null && Camera.main != null)
                Camera.main.transform.SetPositionAndRotation(selectionCameraLocation.position, selectionCameraLocation.rotation);

            // A host whose own player left stops its server too, so the login screen can start
            // again.
            if (stopServerAfterLocalClient && !NetworkClient.active)
            {
                stopServerAfterLocalClient = false;
                if (NetworkServer.active) StopServer();
            }

            if (NetworkServer.active && ServerStartupState == WTServerStartupState.Failed)
            {
                Debug.LogError("WT server stopped: the database did not start.");
                if (NetworkClient.active) StopHost();
                else StopServer();
                return;
            }

            if (NetworkServer.active && ServerStartupState == WTServerStartupState.Ready &&
                Time.time >= nextContractBoardTick)
            {
                nextContractBoardTick = Time.time + ContractBoardTickInterval;
                WTAdventurerGuildContractBoard.Tick();
            }
        }

        // names ///////////////////////////////////////////////////////////////
        public bool IsAllowedCharacterName(string characterName)
        {
            // Letters, digits and underscores only, so names stay unambiguous in chat and in the
            // database.
            return !string.IsNullOrEmpty(characterName) &&
                   characterName.Length <= characterNameMaxLength &&
                   Regex.IsMatch(characterName, @"^[a-zA-Z0-9_]+$");
        }

        /// <summary>
        /// The index of the character with that name (names are unique regardless of case), else
        /// the fallback kept inside the list.
        /// </summary>
        public static int IndexOfNamedCharacter(CharactersAvailableMsg.CharacterPreview[] characters, string characterName, int fallback)
        {
            if (characters == null || characters.Length == 0) return -1;
            if (!string.IsNullOrEmpty(characterName))
            {
                for (int i = 0; i < characters.Length; ++i)
                    if (string.Equals(characters[i].name, characterName, StringComparison.OrdinalIgnoreCase))
                        return i;
            }
            return Mathf.Clamp(fallback, 0, characters.Length - 1);
        }

        // start positions /////////////////////////////////////////////////////
        public static Transform GetNearestStartPosition(Vector3 from)
        {
            Transform nearest = null;
            float nearestDistance = float.MaxValue;
            foreach (Transform start in startPositions)
            {
                if (start == null) continue;
                float distance = Vector3.Distance(start.position, from);
                if (distance < nearestDistance)
                {
                    nearest = start;
                    nearestDistance = distance;
                }
            }
            return nearest;
        }

        public static void Quit()
        {
            Application.Quit();
        }

        // errors //////////////////////////////////////////////////////////////
        public void ServerSendError(NetworkConnection conn, string error, bool disconnect)
        {
            if (conn == null) return;
            conn.Send(new ErrorMsg { text = error, causesDisconnect = disconnect });
            // The message is queued ahead of the disconnect, so it still arrives.
            if (disconnect) conn.Disconnect();
        }

        void OnClientError(ErrorMsg message)
        {
            Debug.Log("OnClientError: " + message.text);
            if (uiPopup != null) uiPopup.Show(message.text);
            if (message.causesDisconnect && NetworkClient.active)
                NetworkClient.Disconnect();
        }

        public override void OnClientError(TransportError error, string reason)
        {
            base.OnClientError(error, reason);
            // A refused connection to the official server gets the player-facing message.
            if (officialConnectPending && error == TransportError.Refused && uiPopup != null)
                uiPopup.Show("The official server is unavailable. Check your connection and try again.");
        }

        // server //////////////////////////////////////////////////////////////
        public override void OnStartServer()
        {
            ServerStartupState = WTServerStartupState.Starting;
            serverStopping = false;
            lobby.Clear();
            Database database = Database.singleton;
            try
            {
                if (database == null) throw new InvalidOperationException("No Database component is in the scene.");
                ConfigureDatabasePath(database);
                database.ClearShutdownCharacterSave();
                database.Connect();
            }
            catch (Exception exception)
            {
                // Update stops the server at once; nothing below runs without a database.
                ServerStartupState = WTServerStartupState.Failed;
                Debug.LogError("WT server startup failed. " + exception.Message);
                return;
            }

            NetworkServer.RegisterHandler<CharacterCreateMsg>(OnServerCharacterCreate);
            NetworkServer.RegisterHandler<CharacterSelectMsg>(OnServerCharacterSelect);
            NetworkServer.RegisterHandler<CharacterDeleteMsg>(OnServerCharacterDelete);

            SceneManager.sceneLoaded -= OnServerSceneLoaded;
            SceneManager.sceneLoaded += OnServerSceneLoaded;
            WTAdventurerGuildContractBoard.Initialize(database.connection);
            nextContractBoardTick = Time.time + ContractBoardTickInterval;
            InvokeRepeating(nameof(SavePlayers), saveInterval, saveInterval);
            InvokeRepeating(nameof(BackupDatabase), WTDatabaseBackup.PeriodicIntervalSeconds, WTDatabaseBackup.PeriodicIntervalSeconds);
            GameplayWorldTransition.GetOrCreate(this).BeginServerWorldLoad();
            ServerStartupState = WTServerStartupState.Ready;
        }

        /// <summary>
        /// WT_DATABASE_PATH moves the database (a Linux dedicated server must set it); otherwise
        /// the file stays in the data folder.
        /// </summary>
        static void ConfigureDatabasePath(Database database)
        {
            string configured = Environment.GetEnvironmentVariable(Database.LinuxDedicatedServerDatabasePathVariable);
            bool linuxDedicated = Application.isBatchMode && Application.platform == RuntimePlatform.LinuxPlayer;
            if (linuxDedicated || !string.IsNullOrWhiteSpace(configured))
                database.databaseFile = Database.ResolveLinuxDedicatedServerDatabasePath(configured);
        }

        // The world's scenes load after the server started; their monsters, NPCs and other
        // networked objects are spawned as they arrive.
        void OnServerSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            if (NetworkServer.active && mode == LoadSceneMode.Additive)
                NetworkServer.SpawnObjects();
        }

        public override void OnStopServer()
        {
            serverStopping = true;
            SceneManager.sceneLoaded -= OnServerSceneLoaded;
            CancelInvoke(nameof(SavePlayers));
            CancelInvoke(nameof(BackupDatabase));
            // Every online character is saved once and the database closed before the
            // connections are dropped; the disconnects that follow find it closed.
            Database database = Database.singleton;
            if (database != null && database.connection != null)
                database.CloseAfterShutdownSave();
            lobby.Clear();
            hostStarted = false;
            ServerStartupState = WTServerStartupState.NotStarted;
        }

        public override void OnStartHost()
        {
            hostStarted = true;
        }

        // An authenticated client gets its character list.
        public override void OnServerConnect(NetworkConnectionToClient conn)
        {
            if (lobby.TryGetValue(conn, out string account))
                conn.Send(MakeCharactersAvailableMessage(account));
        }

        CharactersAvailableMsg MakeCharactersAvailableMessage(string account)
        {
            // Each character is loaded as a preview to read what the lobby shows, then dropped.
            List<Player> characters = new List<Player>();
            foreach (string characterName in Database.singleton.CharactersForAccount(account))
            {
                GameObject player = Database.singleton.CharacterLoad(characterName, playerClasses, true);
                if (player != null) characters.Add(player.GetComponent<Player>());
            }

            CharactersAvailableMsg message = new CharactersAvailableMsg();
            message.Load(characters);
            foreach (Player player in characters)
                Destroy(player.gameObject);
            return message;
        }

        bool InLobby(NetworkConnectionToClient conn, string what, out string account)
        {
            if (lobby.TryGetValue(conn, out account)) return true;
            Debug.Log(what + ": not in lobby " + conn);
            ServerSendError(conn, what + ": not in lobby", true);
            return false;
        }

        void OnServerCharacterCreate(NetworkConnectionToClient conn, CharacterCreateMsg message)
        {
            if (!InLobby(conn, "CharacterCreate", out string account)) return;
            Database database = Database.singleton;

            if (!IsAllowedCharacterName(message.name))
            {
                ServerSendError(conn, "character name not allowed", false);
                return;
            }
            if (database.CharacterExists(message.name))
            {
                ServerSendError(conn, "name already exists", false);
                return;
            }
            if (database.CharactersForAccount(account).Count >= characterLimit)
            {
                ServerSendError(conn, "character limit reached", false);
                return;
            }

            PlayerBaseClass baseClass = (PlayerBaseClass)message.baseClass;
            if (Array.IndexOf(PlayerGameplayIdentity.PlayableBaseClasses, baseClass) < 0)
            {
                ServerSendError(conn, "character class not found", false);
                return;
            }
            string denial = PlayerSpecializationCatalog.CreationDenial(baseClass, (SpecializationId)message.specialization);
            if (denial != null)
            {
                ServerSendError(conn, denial, false);
                return;
            }
            int race = message.race, demonSkin = message.demonSkinIndex, hornStyle = message.hornStyleIndex, hornLayout = message.hornLayout;
            if (!DemonkinAppearanceRules.TrySanitize(ref race, ref demonSkin, ref hornStyle, ref hornLayout))
            {
                ServerSendError(conn, "race not allowed", false);
                return;
            }
            Player prefab = PlayerGameplayIdentity.FindVisualPrefab(playerClasses, message.gender);
            if (prefab == null)
            {
                ServerSendError(conn, "character class not found", false);
                return;
            }

            Player player = CreateCharacter(prefab, message, account, baseClass, race, demonSkin, hornStyle, hornLayout);
            if (!player.AssignCreationSpecialization((SpecializationId)message.specialization))
            {
                Destroy(player.gameObject);
                ServerSendError(conn, "That specialization is not available.", false);
                return;
            }
            // The starter kit is a gift on top of the character: one that cannot be given (its
            // items or profiles missing from the data) is logged, and the character is still made.
            try
            {
                if (!WTStarterLoadout.TryApply(player, baseClass))
                    Debug.LogError("Character create: the starter kit was not given to " + message.name + ".");
            }
            catch (Exception exception)
            {
                Debug.LogError("Character create: the starter kit was not given to " + message.name + ". " + exception.Message);
            }
            // Full health and mana once the specialization and the starter kit set the maxima.
            player.health.current = player.health.max;
            player.mana.current = player.mana.max;
            onServerCharacterCreate.Invoke(message, player);

            try
            {
                database.CharacterSave(player, false);
            }
            catch (Exception exception)
            {
                if (database.connection.IsInTransaction) database.connection.Rollback();
                Destroy(player.gameObject);
                Debug.LogError("Character create save failed. " + exception.Message);
                ServerSendError(conn, "Character could not be created.", false);
                return;
            }
            Destroy(player.gameObject);
            Debug.Log("character created: " + message.name + " (" + account + ")");
            conn.Send(MakeCharactersAvailableMessage(account));
        }

        Player CreateCharacter(Player prefab, CharacterCreateMsg message, string account, PlayerBaseClass baseClass,
                               int race, int demonSkin, int hornStyle, int hornLayout)
        {
            Transform start = GetStartPosition();
            GameObject go = start != null
                ? Instantiate(prefab.gameObject, start.position, start.rotation)
                : Instantiate(prefab.gameObject);
            Player player = go.GetComponent<Player>();
            player.name = message.name;
            player.account = account;
            player.className = PlayerGameplayIdentity.CanonicalClassName(baseClass);
            player.RefreshSpecializationBaseClass();
            player.SetPersistedAppearance(message.gender, message.skinToneIndex, message.hairStyleIndex,
                message.facialHairIndex, message.hairColorIndex, message.eyeColorIndex, message.bodyScale,
                race, demonSkin, hornStyle, hornLayout);
            // The bag at its full size and one slot per equipment slot with its default item, as
            // loading a character grows them.
            int inventorySize = player.inventory.size + RacialAbilityRules.BonusInventorySlots(player.race);
            while (player.inventory.slots.Count < inventorySize)
                player.inventory.slots.Add(new ItemSlot());
            PlayerEquipment equipment = (PlayerEquipment)player.equipment;
            foreach (EquipmentInfo info in equipment.slotInfo)
                equipment.slots.Add(info.defaultItem.item != null
                    ? new ItemSlot(new Item(info.defaultItem.item), info.defaultItem.amount)
                    : new ItemSlot());
            return player;
        }

        void OnServerCharacterSelect(NetworkConnectionToClient conn, CharacterSelectMsg message)
        {
            if (!InLobby(conn, "CharacterSelect", out string account)) return;
            List<string> characters = Database.singleton.CharactersForAccount(account);
            if (message.index < 0 || message.index >= characters.Count)
            {
                Debug.Log("invalid character index: " + account + " " + message.index);
                ServerSendError(conn, "invalid character index", false);
                return;
            }

            GameObject go = Database.singleton.CharacterLoad(characters[message.index], playerClasses, false);
            if (go == null)
            {
                ServerSendError(conn, "character could not be loaded", false);
                return;
            }
            // The character belongs to the gameplay world, not to the login scene it was made in.
            GameplayWorldTransition.MoveUnspawnedPlayerToGameplayScene(go);
            NetworkServer.AddPlayerForConnection(conn, go);
            Database.singleton.RecordCharacterEnteredWorld(go.name);
            onServerCharacterSelect.Invoke(account, go, conn, message);
            // Out of the lobby now; the account stays logged in through its player.
            lobby.Remove(conn);
        }

        void OnServerCharacterDelete(NetworkConnectionToClient conn, CharacterDeleteMsg message)
        {
            if (!InLobby(conn, "CharacterDelete", out string account)) return;
            List<string> characters = Database.singleton.CharactersForAccount(account);
            if (message.index < 0 || message.index >= characters.Count)
            {
                Debug.Log("invalid character index: " + account + " " + message.index);
                ServerSendError(conn, "invalid character index", false);
                return;
            }

            if (Database.singleton.TryDeleteCharacter(characters[message.index], out string failure))
            {
                Debug.Log("character deleted: " + characters[message.index]);
                onServerCharacterDelete.Invoke(message);
            }
            else ServerSendError(conn, failure, false);
            conn.Send(MakeCharactersAvailableMessage(account));
        }

        // logout //////////////////////////////////////////////////////////////
        public override void OnServerDisconnect(NetworkConnectionToClient conn)
        {
            // The lobby entry goes now, so the account can log in again at once when it had no
            // character in the world.
            lobby.Remove(conn);

            // A character that was in combat stays in the world for the rest of the logout delay.
            Player player = conn.identity != null ? conn.identity.GetComponent<Player>() : null;
            float delay = player != null && !serverStopping ? (float)player.remainingLogoutTime : 0;
            if (delay > 0) StartCoroutine(LogoutAfter(conn, delay));
            else Logout(conn);
        }

        IEnumerator LogoutAfter(NetworkConnectionToClient conn, float delay)
        {
            yield return new WaitForSeconds(delay);
            Logout(conn);
        }

        void Logout(NetworkConnectionToClient conn)
        {
            Player player = conn.identity != null ? conn.identity.GetComponent<Player>() : null;
            Database database = Database.singleton;
            // At shutdown the database already saved everyone and closed.
            if (player != null && database != null && database.connection != null)
            {
                try
                {
                    database.CharacterSave(player, false);
                    Debug.Log("saved: " + player.name);
                }
                catch (Exception exception)
                {
                    if (database.connection.IsInTransaction) database.connection.Rollback();
                    Debug.LogError("Logout save failed for " + player.name + ". " + exception.Message);
                }
            }
            base.OnServerDisconnect(conn);
        }

        void SavePlayers()
        {
            Database database = Database.singleton;
            if (database == null || database.connection == null) return;
            List<Player> players = Player.onlinePlayers.Values.Where(player => player != null && player.isServer).ToList();
            if (players.Count == 0) return;
            try
            {
                database.CharacterSaveMany(players);
                Debug.Log("saved " + players.Count + " player(s)");
            }
            catch (Exception exception)
            {
                if (database.connection.IsInTransaction) database.connection.Rollback();
                Debug.LogError("Periodic character save failed. " + exception.Message);
            }
        }

        void BackupDatabase()
        {
            Database database = Database.singleton;
            if (database == null || database.connection == null) return;
            WTDatabaseBackupResult backup = WTDatabaseBackup.TryBackupOpenConnection(database.connection, WTDatabaseBackupReason.Periodic);
            if (backup == null || !backup.Success)
                Debug.LogError("WT periodic database backup failed. " + (backup != null ? backup.Detail : ""));
        }

        // client //////////////////////////////////////////////////////////////
        public override void OnStartClient()
        {
            NetworkClient.RegisterHandler<ErrorMsg>(OnClientError, false);
            NetworkClient.RegisterHandler<CharactersAvailableMsg>(OnClientCharactersAvailable);
            onStartClient.Invoke();
        }

        // Authenticated: the lobby's character list follows from the server; no player is asked
        // for until a character is selected.
        public override void OnClientConnect()
        {
        }

        public override void OnStopClient()
        {
            state = NetworkState.Offline;
            officialConnectPending = false;
            charactersAvailableMsg = new CharactersAvailableMsg();
            selection = -1;
            characterCreationVisible = false;
            ClearPreviews();
            GameplayWorldTransition.GetOrCreate(this).ResetClientPresentation();
            // A host's own player leaving ends the hosted session; a dedicated server keeps running.
            if (hostStarted) stopServerAfterLocalClient = true;
        }

        void OnClientCharactersAvailable(CharactersAvailableMsg message)
        {
            charactersAvailableMsg = message;
            int count = message.characters != null ? message.characters.Length : 0;
            Debug.Log("characters available: " + count);
            state = NetworkState.Lobby;
            selection = count > 0 ? IndexOfNamedCharacter(message.characters, preferredCharacterName, selection) : -1;
            onClientCharactersAvailable.Invoke(message);
            RebuildCharacterSelectionPreviews();
        }

        // character previews //////////////////////////////////////////////////
        public void SetCharacterCreationVisible(bool visible)
        {
            characterCreationVisible = visible;
            // The creation screen shows its own model; the selection's previews step aside.
            if (visible) ClearPreviews();
        }

        public void ClearPreviews()
        {
            foreach (GameObject preview in previews)
                if (preview != null) Destroy(preview);
            previews.Clear();
        }

        public void RebuildCharacterSelectionPreviews()
        {
            ClearPreviews();
            if (CharacterSelectionPresentationRebuildRequested != null)
            {
                // The list presentation rebuilds its rows and shows the selected character.
                CharacterSelectionPresentationRebuildRequested();
                return;
            }

            // Without a list every character stands at its own location and is picked by a click.
            CharactersAvailableMsg.CharacterPreview[] characters = charactersAvailableMsg.characters;
            if (characters == null || selectionLocations == null) return;
            for (int i = 0; i < characters.Length && i < selectionLocations.Length; ++i)
                SpawnPreview(i, selectionLocations[i]);
        }

        public void ShowCharacterSelectionPreview(int index)
        {
            ClearPreviews();
            CharactersAvailableMsg.CharacterPreview[] characters = charactersAvailableMsg.characters;
            if (characters == null || index < 0 || index >= characters.Length) return;
            Transform location = characterSelectionPreviewLocation;
            if (location == null && selectionLocations != null && selectionLocations.Length > 0)
                location = selectionLocations[0];
            if (location != null) SpawnPreview(index, location);
        }

        void SpawnPreview(int index, Transform location)
        {
            CharactersAvailableMsg.CharacterPreview character = charactersAvailableMsg.characters[index];
            Player prefab = PlayerGameplayIdentity.FindVisualPrefabOrLegacy(playerClasses, character.gender, character.className);
            if (prefab == null)
            {
                Debug.LogError("Character Selection: no prefab found for class " + character.className);
                return;
            }

            GameObject preview = Instantiate(prefab.gameObject, location.position, location.rotation);
            preview.transform.SetParent(location, true);
            Player player = preview.GetComponent<Player>();
            player.name = character.name;
            player.className = character.className;
            player.SetPersistedAppearance(character.gender, character.skinToneIndex, character.hairStyleIndex,
                character.facialHairIndex, character.hairColorIndex, character.eyeColorIndex, character.bodyScale,
                character.race, character.demonSkinIndex, character.hornStyleIndex, character.hornLayout);
            if (character.equipment != null)
                foreach (ItemSlot slot in character.equipment)
                    player.equipment.slots.Add(slot);

            SelectableCharacter selectable = preview.GetComponent<SelectableCharacter>();
            if (selectable == null) selectable = preview.AddComponent<SelectableCharacter>();
            selectable.index = index;
            previews.Add(preview);
        }
    }
}

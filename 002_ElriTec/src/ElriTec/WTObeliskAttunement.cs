/*
 * Keeps each character's respawn-obelisk attunements in a SQLite table.
 * WTObeliskAttunementDatabase adds itself to every Database component found at startup and after
 * each scene load, then wires that Database's connect, character-load and character-save events,
 * plus the static Player.PersistObeliskAttunements hook, to the store. On save the store deletes
 * the character's rows and inserts the accepted ids. On load it drops any id that WTObeliskRoutes
 * does not know or that is always open. Its pending-table check is chained into
 * Database.AdditionalSchemaPending, so the Database also counts this table when checking schema.
 */
using System.Collections.Generic;
using Mirror;
using SQLite;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.AI;
using quaviNix;

namespace ElriTec
{
    /// <summary>Reusable, Player-keyed respawn-obelisk records.</summary>
    public class WTObeliskAttunementRow
    {
        public string character { get; set; }
        public string obeliskId { get; set; }
    }

    /// <summary>
    /// Server-owned schema and exact per-character reads. Connection/database
    /// component lifetimes are outside the tested pure store.
    /// </summary>
    public static class WTObeliskAttunementStore
    {
        public const string Table = "character_obelisks";

        /// <summary>
        /// A null connection, or a table that reports no columns because it does not exist yet,
        /// counts as pending.
        /// </summary>
        public static bool HasPendingSchema(SQLiteConnection connection)
        {
            if (connection == null) return true;
            List<SQLiteConnection.ColumnInfo> columns = connection.GetTableInfo(Table);
            return columns == null || columns.Count == 0;
        }

        public static void Ensure(SQLiteConnection connection)
        {
            if (connection == null || !HasPendingSchema(connection)) return;
            connection.Execute(
                "CREATE TABLE IF NOT EXISTS " + Table +
                " (character TEXT NOT NULL, obeliskId TEXT NOT NULL, " +
                "PRIMARY KEY (character, obeliskId))");
        }

        /// <summary>
        /// Player saving is character-exact: replace only that Player's rows,
        /// using runtime-normalized, distinct, catalog-valid non-default ids.
        /// </summary>
        public static void Save(SQLiteConnection connection, string character,
                                ICollection<string> ids)
        {
            if (connection == null || string.IsNullOrEmpty(character)) return;
            Ensure(connection);
            // Deleting first makes the save a full replacement. Stored {A, B} saved as {B} leaves
            // only B, and a null or empty ids collection leaves no rows.
            connection.Execute("DELETE FROM " + Table + " WHERE character = ?",
                               character);
            if (ids == null) return;
            HashSet<string> distinct = new HashSet<string>();
            foreach (string raw in ids)
            {
                // Ids for which TryAdd returns false are not inserted. The set carries the ids
                // already accepted in this save.
                if (!WTObeliskAttunement.TryAdd(distinct, raw)) continue;
                connection.Execute(
                    "INSERT INTO " + Table + " (character, obeliskId) VALUES (?, ?)",
                    character, raw);
            }
        }

        public static List<string> Load(SQLiteConnection connection,
                                        string character)
        {
            var result = new List<string>();
            // Before the table exists there is nothing to read, so an empty list is returned
            // instead of querying.
            if (connection == null || string.IsNullOrEmpty(character) ||
                HasPendingSchema(connection)) return result;

            List<WTObeliskAttunementRow> rows = connection.Query<WTObeliskAttunementRow>(
                "SELECT character, obeliskId FROM " + Table + " WHERE character = ?",
                character);
            for (int i = 0; i < rows.Count; ++i)
            {
                WTObeliskRoutes.Site unused;
                // Stored ids that are missing from the route catalog or are always open are
                // skipped, so they never reach the Player.
                if (!WTObeliskRoutes.TryGet(rows[i].obeliskId, out unused) ||
                    WTObeliskAttunement.IsAlwaysOpen(rows[i].obeliskId)) continue;
                result.Add(rows[i].obeliskId);
            }
            return result;
        }
    }

    /// <summary>Scene-owned, unobtrusive persistence attachment.</summary>
    public sealed class WTObeliskAttunementDatabase : MonoBehaviour
    {
        Database database;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Install()
        {
            // Removing the handler before adding it keeps a repeated Install from registering
            // twice.
            SceneManager.sceneLoaded -= OnSceneLoaded;
            SceneManager.sceneLoaded += OnSceneLoaded;
            AttachAll();
        }

        static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            AttachAll();
        }

        static void AttachAll()
        {
            Database[] databases = Object.FindObjectsByType<Database>(
                FindObjectsInactive.Include, FindObjectsSortMode.None);
            for (int i = 0; i < databases.Length; ++i)
            {
                // A Database that already carries this component is skipped, so repeated scans
                // attach one instance per Database.
                if (databases[i] == null ||
                    databases[i].GetComponent<WTObeliskAttunementDatabase>() != null)
                    continue;
                databases[i].gameObject.AddComponent<WTObeliskAttunementDatabase>();
            }
        }

        private void Awake()
        {
            database = GetComponent<Database>();
            if (database == null) return;
            // Missing events are created so the listeners below have something to attach to.
            if (database.onCharacterLoad == null)
                database.onCharacterLoad = new UnityEventPlayer();
            if (database.onCharacterSave == null)
                database.onCharacterSave = new UnityEventPlayer();

            database.onConnected.AddListener(Ensure);
            database.onCharacterLoad.AddListener(Load);
            database.onCharacterSave.AddListener(Save);

            // This confined optional schema provider chains whatever table
            // provider existed before installing.
            System.Func<SQLiteConnection, bool> earlierSchema =
                Database.AdditionalSchemaPending;
            // The earlier provider is captured before overwriting, so the check reports pending if
            // this table or any earlier provider's table is pending.
            Database.AdditionalSchemaPending = connection =>
                WTObeliskAttunementStore.HasPendingSchema(connection) ||
                (earlierSchema != null && earlierSchema(connection));
            // A static hook, so the most recent Awake decides which instance Player saves go
            // through.
            Player.PersistObeliskAttunements = Persist;
            // The connection may already exist by now, so the table is ensured here as well as on
            // any later onConnected.
            if (database.connection != null) Ensure();
        }

        void OnDestroy()
        {
            if (database == null) return;
            database.onConnected.RemoveListener(Ensure);
            database.onCharacterLoad.RemoveListener(Load);
            database.onCharacterSave.RemoveListener(Save);
            // The hook is cleared only while it still points at this instance's Persist, leaving
            // another instance's hook in place.
            if (Player.PersistObeliskAttunements == (System.Action<Player>)Persist)
                Player.PersistObeliskAttunements = null;
        }

        void Ensure()
        {
            if (database != null)
                WTObeliskAttunementStore.Ensure(database.connection);
        }

        void Load(Player player)
        {
            if (database == null || database.connection == null || player == null) return;
            // Rows are keyed by player.name, and the Player's current set is replaced by the
            // filtered stored list.
            player.ReplaceObeliskAttunements(
                WTObeliskAttunementStore.Load(database.connection, player.name));
        }

        void Save(Player player)
        {
            Persist(player);
        }

        void Persist(Player player)
        {
            if (database == null || database.connection == null || player == null) return;
            List<string> unlocked = new List<string>();
            player.CopyObeliskAttunements(unlocked);
            WTObeliskAttunementStore.Save(database.connection, player.name, unlocked);
        }
    }
}

/*
 * Stores four bag slots per character in a SQLite table through the Database component, hooking
 * its connect, load-before-inventory and save events in Awake and unhooking them in OnDestroy. On
 * load, slots are reset to defaults, each stored row is applied, and only then is the inventory
 * prepared, so bag state is in place before inventory rows are read. On save, the character's rows
 * are deleted and all four slots are written again. HasPendingSchema reports whether the table or
 * any mapped column is still missing.
 */
using System;
using System.Collections.Generic;
using Mirror;
using SQLite;
using UnityEngine;
using quaviNix;

namespace ElriTec
{
    [DisallowMultipleComponent]
    [RequireComponent(typeof(Database))]
    public class PlayerBagEquipmentDatabase : MonoBehaviour
    {
        Database database;

        /// <summary>
        /// Row shape for sqlite-net; property names become the column names checked by
        /// HasPendingSchema and used in the raw SQL below.
        /// </summary>
        class character_bags
        {
            public string character { get; set; }
            public int slot { get; set; }
            public bool unlocked { get; set; }
            public string bagName { get; set; }
            public bool isBound { get; set; }
        }

        void Awake()
        {
            database = GetComponent<Database>();

            // Created here if absent so the AddListener call below has an event to attach to.
            if (database.onCharacterLoadBeforeInventory == null)
                database.onCharacterLoadBeforeInventory = new UnityEventPlayer();

            database.onConnected.AddListener(CreateTable);
            database.onCharacterLoadBeforeInventory.AddListener(LoadBagsBeforeInventory);
            database.onCharacterSave.AddListener(SaveBags);
            // Static hook shared by all instances; OnDestroy clears it only while it still points
            // at this method.
            Database.AdditionalSchemaPending = HasPendingSchema;

            // If the connection already exists, onConnected has already fired, so the table is
            // created immediately.
            if (database.connection != null)
                CreateTable();
        }

        void OnDestroy()
        {
            if (database == null) return;

            database.onConnected.RemoveListener(CreateTable);
            database.onCharacterLoadBeforeInventory.RemoveListener(LoadBagsBeforeInventory);
            database.onCharacterSave.RemoveListener(SaveBags);
            if (Database.AdditionalSchemaPending == (Func<SQLiteConnection, bool>)HasPendingSchema)
                Database.AdditionalSchemaPending = null;
        }

        /// <summary>
        /// Returns true when there is no connection, the table reports no columns, or any mapped
        /// column is absent by a case-insensitive name match; a table lacking isBound, for example,
        /// returns true.
        /// </summary>
        public static bool HasPendingSchema(SQLiteConnection connection)
        {
            if (connection == null) return true;
            TableMapping mapping = connection.GetMapping(typeof(character_bags));
            List<SQLiteConnection.ColumnInfo> columns = connection.GetTableInfo(mapping.TableName);
            if (columns == null || columns.Count == 0) return true;
            for (int i = 0; i < mapping.Columns.Length; ++i)
            {
                bool exists = false;
                for (int j = 0; j < columns.Count; ++j)
                    if (string.Equals(columns[j].Name, mapping.Columns[i].Name, StringComparison.OrdinalIgnoreCase)) { exists = true; break; }
                if (!exists) return true;
            }
            return false;
        }

        void CreateTable()
        {
            if (database == null || database.connection == null) return;

            database.connection.CreateTable<character_bags>();
            try
            {
                // Adds isBound to tables created without it; when the column already exists the
                // statement throws and the exception is ignored, so this runs on every connect
                // without stopping setup.
                database.connection.Execute("ALTER TABLE character_bags ADD COLUMN isBound INTEGER NOT NULL DEFAULT 0");
            }
            catch (SQLiteException) {}
            // Index over the pair used to look up a character's slots.
            database.connection.CreateIndex("character_bags", new[] { "character", "slot" });
        }

        void LoadBagsBeforeInventory(Player player)
        {
            PlayerBagEquipment equipment = player.GetComponent<PlayerBagEquipment>();
            if (equipment == null)
            {
                Debug.LogError(player.name + " has no PlayerBagEquipment component; inventory will remain at its base capacity.");
                return;
            }

            // Resetting first means a slot with no stored row keeps default values instead of
            // state from an earlier load.
            equipment.ResetToDefaultSlots();

            foreach (character_bags row in database.connection.Query<character_bags>(
                "SELECT * FROM character_bags WHERE character=?", player.name))
            {
                // Only indexes 0 to 3 are accepted, the same range SaveBags writes.
                if (row.slot < 0 || row.slot >= 4)
                {
                    Debug.LogWarning($"Skipped invalid Bag slot {row.slot} for {player.name}.");
                    continue;
                }

                // An unresolvable or non-bag name is only logged; the row is still applied with
                // its stored name so the data is kept.
                if (!string.IsNullOrWhiteSpace(row.bagName) &&
                    (!ScriptableItem.All.TryGetValue(row.bagName.GetStableHashCode(), out ScriptableItem item) || !(item is global::ElriTec.BagItem)))
                    Debug.LogError("Bag '" + row.bagName + "' for " + player.name + " could not be resolved. Preserving inventory rows conservatively.");
                equipment.SetLoadedSlot(row.slot, row.unlocked, row.bagName, row.isBound);
            }

            // Called once after every row has been applied.
            equipment.PrepareInventoryForLoad();
        }

        void SaveBags(Player player)
        {
            PlayerBagEquipment equipment = player.GetComponent<PlayerBagEquipment>();
            if (equipment == null) return;

            // Makes sure the slot list has its fixed size before indexes 0 to 3 are read below.
            equipment.EnsureFixedSlotCount();
            // Delete-then-insert replaces the character's whole set; a null bag name is stored as
            // an empty string.
            database.connection.Execute("DELETE FROM character_bags WHERE character=?", player.name);

            for (int i = 0; i < 4; ++i)
            {
                BagSlot slot = equipment.slots[i];
                database.connection.InsertOrReplace(new character_bags
                {
                    character = player.name,
                    slot = i,
                    unlocked = slot.unlocked,
                    bagName = slot.bagItemName ?? string.Empty,
                    isBound = slot.isBound
                });
            }
        }
    }
}

/*
 * Loads and saves player characters and their Clans on the shared SQLite connection. CharacterLoad
 * reads the characters row, instantiates a prefab and restores base stats. It then restores
 * inventory, equipment, item cooldowns, skills, buffs, quests and Clan in that order, and sets
 * health and mana last. CharacterSave upserts the character row, then rewrites each child table by
 * deleting that character's rows and inserting the current ones; SaveCharacterImmediately and
 * CharacterSaveMany wrap it in one transaction. Timers are stored as seconds remaining and rebased
 * on NetworkTime.time when loaded. The Clan writers keep guild_info and character_guild consistent
 * within a single commit.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Mirror;
using SQLite;

namespace quaviNix
{
    public partial class Database
    {
        /// <summary>
        /// Returned through TryDeleteCharacter's failure text so callers can compare against this
        /// constant instead of a literal.
        /// </summary>
        public const string ClanMasterDeleteRefused = "Cannot delete a Clan Master while other members remain.";

        // check if a character exists already
        public bool CharacterExists(string characterName)
        {
            // indexed by primary key, faster than anything else
            return connection.FindWithQuery<characters>("SELECT * FROM characters WHERE name=?", characterName) != null;
        }

        /// <summary>
        /// Soft-deletes a character and settles its Clan membership in one transaction. An ordinary
        /// member loses only its own row. A Clan Master who is the last member disbands the Clan. A
        /// Clan Master with others remaining is refused, and nothing is changed.
        /// </summary>
        public bool TryDeleteCharacter(string characterName, out string failure)
        {
            failure = "";
            if (connection == null || string.IsNullOrEmpty(characterName))
            {
                failure = "Character could not be deleted.";
                return false;
            }

            // Tracks whether a rollback is still owed. It is cleared after the explicit rollback
            // and after commit, so the catch block never rolls back twice.
            bool transaction = false;
            try
            {
                connection.BeginTransaction();
                transaction = true;
                Database.character_guild membership = connection.FindWithQuery<Database.character_guild>(
                    "SELECT * FROM character_guild WHERE character=?",
                    characterName);
                bool masterDisband = false;
                string guild = "";
                if (membership != null)
                {
                    guild = membership.guild ?? "";
                    // The count includes the character itself. A Master with two members gives 3,
                    // which is more than 1, so deletion is refused. A solo Master gives 1, so the
                    // Clan is disbanded.
                    int members = connection.ExecuteScalar<int>(
                        "SELECT COUNT(*) FROM character_guild WHERE guild=?",
                        guild);
                    if (membership.rank == (int)GuildRank.Master && members > 1)
                    {
                        connection.Rollback();
                        transaction = false;
                        failure = ClanMasterDeleteRefused;
                        return false;
                    }
                    masterDisband = membership.rank == (int)GuildRank.Master;
                    if (masterDisband)
                    {
                        // Disbanding removes the Clan row and then every membership row for it.
                        // Only the Master's row can remain at this point.
                        connection.Execute("DELETE FROM guild_info WHERE name=?", guild);
                        connection.Execute("DELETE FROM character_guild WHERE guild=?", guild);
                    }
                    else
                    {
                        connection.Execute(
                            "DELETE FROM character_guild WHERE character=?",
                            characterName);
                    }
                }

                // The row is kept with deleted=1. CharactersForAccount and CharacterLoad filter on
                // deleted=0, and CharacterExists does not, so the name stays taken. Removing the
                // lastplayed row drops it from roster ordering.
                connection.Execute("UPDATE characters SET deleted=1 WHERE name=?", characterName);
                connection.Execute("DELETE FROM character_lastplayed WHERE character=?", characterName);
                connection.Commit();
                transaction = false;
                // In-memory Clan state is updated only after the commit succeeds, so GuildSystem
                // never reflects a delete that was rolled back.
                if (membership != null)
                    GuildSystem.ApplyCharacterDeleted(guild, characterName, masterDisband);
                return true;
            }
            catch (Exception exception)
            {
                // IsInTransaction is checked as well, because a failure inside BeginTransaction
                // leaves the flag false and no transaction open.
                if (transaction && connection.IsInTransaction) connection.Rollback();
                failure = "Character could not be deleted.";
                Debug.LogError("Character delete failed. " + exception.Message);
                return false;
            }
        }

        // character names of an account
        // -> only lists characters that aren't deleted. otherwise all deleted
        //    characters would stay visible forever.
        // -> most recently played first; characters without a lastplayed row
        //    follow in creation order
        public List<string> CharactersForAccount(string account)
        {
            List<string> result = new List<string>();
            // The LEFT JOIN gives characters that were never entered a NULL lastplayed, which
            // SQLite sorts last under DESC, with rowid breaking ties. Example: A entered
            // yesterday, B today, C never. The order is B, A, C.
            List<characters> rows = connection.Query<characters>(
                "SELECT characters.* FROM characters LEFT JOIN character_lastplayed ON character_lastplayed.character = characters.name WHERE characters.account=? AND characters.deleted=0 ORDER BY character_lastplayed.lastplayed DESC, characters.rowid ASC",
                account);
            foreach (characters row in rows)
                result.Add(row.name);
            return result;
        }

        // LoadCharacter /////////////////////////////////////////////////////////
        public void RecordCharacterEnteredWorld(string characterName)
        {
            // Upsert keyed by the character primary key, so each character keeps exactly one UTC
            // timestamp that is replaced on every entry.
            if (connection == null || string.IsNullOrEmpty(characterName)) return;
            // Login-roster recency: update only after successful online entry.
            connection.InsertOrReplace(new character_lastplayed
            {
                character = characterName,
                lastplayed = DateTime.UtcNow
            });
        }

        // SQL can return slots out of order. Grow to resolved capacity first,
        // then preserve any saved nonnegative slot even if it lies beyond that
        // capacity.
        void LoadInventory(PlayerInventory inventory)
        {
            // Capacity is the largest of size, the current list length and size plus the racial
            // bonus. Example: size 30 and a bonus of 5 gives 35 empty slots before any rows are
            // read.
            int resolvedSlots = Mathf.Max(inventory.size, inventory.slots.Count);
            Player inventoryOwner = inventory.GetComponent<Player>();
            if (inventoryOwner != null)
                resolvedSlots = Mathf.Max(
                    resolvedSlots,
                    inventory.size + ElriTec.RacialAbilityRules.BonusInventorySlots(inventoryOwner.race));
            for (int i = inventory.slots.Count; i < resolvedSlots; ++i)
                inventory.slots.Add(new ItemSlot());

            List<character_inventory> rows = connection.Query<character_inventory>("SELECT * FROM character_inventory WHERE character=?", inventory.name);
            foreach (character_inventory row in rows)
            {
                if (row.slot >= 0)
                {
                    // A saved slot beyond capacity is kept instead of dropped. The list grows one
                    // slot at a time, with one error logged per added slot, until the index
                    // exists. Example: capacity 35 and a row at slot 37 adds three slots.
                    while (row.slot >= inventory.slots.Count)
                    {
                        Debug.LogError("LoadInventory: preserving slot " + row.slot + " for " + inventory.name + " because it exceeds resolved capacity " + resolvedSlots + ".");
                        inventory.slots.Add(new ItemSlot());
                    }

                    // item dbEntry still exists? (xmldata might have been
                    // changed)
                    int itemHash = row.name.GetStableHashCode();
                    // Items are matched by the stable hash of their stored name. A name with no
                    // template is skipped, which leaves that slot empty; the next save then drops
                    // the row.
                    if (ScriptableItem.All.TryGetValue(itemHash, out ScriptableItem itemData))
                    {
                        Item itemInstance = new Item(itemData);
                        // Example: a stored durability of 800 on an item whose max is 100 loads as
                        // 100, and -5 loads as 0.
                        itemInstance.durability = ClampLoadedDurability(row.durability, itemInstance.maxDurability);
                        itemInstance.summonedHealth = row.summonedHealth;
                        itemInstance.summonedLevel = row.summonedLevel;
                        itemInstance.summonedExperience = row.summonedExperience;
                        // ========= UPGRADE SYSTEM START =========
                        itemInstance.upgradeLevel = row.upgradeLevel;
                        itemInstance.enchantmentHash = row.enchantmentHash;
                        itemInstance.statProfileHash = row.statProfileHash;
                        itemInstance.secondaryStat1 =
                            (EquipmentSecondaryStatType)row.secondaryStat1;
                        itemInstance.secondaryStat1RerollCount =
                            row.secondaryStat1RerollCount;
                        itemInstance.secondaryStat2 =
                            (EquipmentSecondaryStatType)row.secondaryStat2;
                        itemInstance.secondaryStat2RerollCount =
                            row.secondaryStat2RerollCount;
                        itemInstance.secondaryStat3 =
                            (EquipmentSecondaryStatType)row.secondaryStat3;
                        itemInstance.secondaryStat3RerollCount =
                            row.secondaryStat3RerollCount;
                        itemInstance.secondaryRerollMode =
                            (EquipmentSecondaryRerollMode)row.secondaryRerollMode;
                        itemInstance.secondaryRerollActionsUsed =
                            row.secondaryRerollActionsUsed;
                        itemInstance.secondaryFullReforgeCount =
                            row.secondaryFullReforgeCount;
                        // OR-assignment keeps a bound flag that the Item constructor may already
                        // have set from the template. A saved false cannot unbind it.
                        itemInstance.isBound |= row.isBound;
                        itemInstance.starterGift = row.starterGift;
                        // Called only after every stored progression field has been assigned, so
                        // it sees the complete loaded state.
                        itemInstance.NormalizeProgression();
                        // This may write to the database during load if the stored instance id had
                        // to be backfilled.
                        ApplyLoadedItemInstanceId(
                            ref itemInstance,
                            row.itemInstanceId,
                            "character_inventory",
                            inventory.name,
                            row.slot,
                            row.amount);
                        // If two rows share a slot number, the later row in query order replaces
                        // the earlier one.
                        inventory.slots[row.slot] = new ItemSlot(itemInstance, row.amount);
                        // ========= UPGRADE SYSTEM END ===========
                    }
                    else Debug.LogWarning("LoadInventory: skipped item " + row.name + " for " + inventory.name + " because it doesn't exist anymore. If it wasn't removed intentionally then make sure it's in the Resources folder.");
                }
                else Debug.LogWarning("LoadInventory: skipped negative slot " + row.slot + " for " + inventory.name);
            }
        }

        /// <summary>
        /// Equipment starts with one empty slot per slotInfo entry, appended to the slots list.
        /// Unlike inventory, rows at or beyond slotInfo.Length are dropped with a warning. Because
        /// SaveEquipment deletes all rows first, the next save removes them from the database too.
        /// </summary>
        void LoadEquipment(PlayerEquipment equipment)
        {
            // first fill all slots with default items, one per equipment slot
            // info, so that slots added since the last save exist too.
            for (int i = 0; i < equipment.slotInfo.Length; ++i)
                equipment.slots.Add(new ItemSlot());

            // load valid equipment slots
            List<character_equipment> rows = connection.Query<character_equipment>("SELECT * FROM character_equipment WHERE character=?", equipment.name);
            foreach (character_equipment row in rows)
            {
                // make sure that items are in bounds in case we removed some
                // equipment slots before
                if (row.slot < equipment.slotInfo.Length)
                {
                    // item dbEntry still exists? (xmldata might have been
                    // changed)
                    int itemHash = row.name.GetStableHashCode();
                    if (ScriptableItem.All.TryGetValue(itemHash, out ScriptableItem itemData))
                    {
                        Item itemInstance = new Item(itemData);
                        // The same clamp as in inventory applies, so equipment saved under a
                        // larger durability scale is brought into 0..maxDurability.
                        itemInstance.durability = ClampLoadedDurability(row.durability, itemInstance.maxDurability);
                        itemInstance.summonedHealth = row.summonedHealth;
                        itemInstance.summonedLevel = row.summonedLevel;
                        itemInstance.summonedExperience = row.summonedExperience;
                        // ========= UPGRADE SYSTEM START =========
                        itemInstance.upgradeLevel = row.upgradeLevel;
                        itemInstance.enchantmentHash = row.enchantmentHash;
                        itemInstance.statProfileHash = row.statProfileHash;
                        itemInstance.secondaryStat1 =
                            (EquipmentSecondaryStatType)row.secondaryStat1;
                        itemInstance.secondaryStat1RerollCount =
                            row.secondaryStat1RerollCount;
                        itemInstance.secondaryStat2 =
                            (EquipmentSecondaryStatType)row.secondaryStat2;
                        itemInstance.secondaryStat2RerollCount =
                            row.secondaryStat2RerollCount;
                        itemInstance.secondaryStat3 =
                            (EquipmentSecondaryStatType)row.secondaryStat3;
                        itemInstance.secondaryStat3RerollCount =
                            row.secondaryStat3RerollCount;
                        itemInstance.secondaryRerollMode =
                            (EquipmentSecondaryRerollMode)row.secondaryRerollMode;
                        itemInstance.secondaryRerollActionsUsed =
                            row.secondaryRerollActionsUsed;
                        itemInstance.secondaryFullReforgeCount =
                            row.secondaryFullReforgeCount;
                        itemInstance.isBound |= row.isBound;
                        itemInstance.starterGift = row.starterGift;
                        itemInstance.NormalizeProgression();
                        ApplyLoadedItemInstanceId(
                            ref itemInstance,
                            row.itemInstanceId,
                            "character_equipment",
                            equipment.name,
                            row.slot,
                            row.amount);
                        // The slot index has already been checked against slotInfo.Length, so it
                        // refers to one of the slots appended above.
                        equipment.slots[row.slot] = new ItemSlot(itemInstance, row.amount);
                        // ========= UPGRADE SYSTEM END ===========
                    }
                    else Debug.LogWarning("LoadEquipment: skipped item " + row.name + " for " + equipment.name + " because it doesn't exist anymore. If it wasn't removed intentionally then make sure it's in the Resources folder.");
                }
                else Debug.LogWarning("LoadEquipment: skipped slot " + row.slot + " for " + equipment.name + " because it's bigger than size " + equipment.slotInfo.Length);
            }
        }

        /// <summary>
        /// Rows hold seconds remaining, and adding NetworkTime.time turns them into absolute end
        /// times. Example: 12.5 stored at time 1000 becomes an end time of 1012.5.
        /// </summary>
        void LoadItemCooldowns(Player player)
        {
            // load valid items
            List<character_itemcooldowns> rows = connection.Query<character_itemcooldowns>("SELECT * FROM character_itemcooldowns WHERE character=?", player.name);
            foreach (character_itemcooldowns row in rows)
            {
                player.itemCooldowns.Add(row.category, row.cooldownEnd + NetworkTime.time);
            }
        }

        /// <summary>
        /// Every template is added unlearned first, so each saved row has a slot to replace. Rows
        /// that match no slot are ignored, and ReconcileCoreSkills then repairs the final list.
        /// </summary>
        void LoadSkills(PlayerSkills skills)
        {
            // resolve race-specific racial skills, then put every known skill
            // template into skills (not learned)
            skills.ResolveSkillTemplates();
            foreach (ScriptableSkill skill in skills.skillTemplates)
                skills.skills.Add(new Skill(skill));

            // the entity may map a saved skill name to its current name.
            IPlayerSavedSkillIdentityResolver savedIdentity =
                skills.entity as IPlayerSavedSkillIdentityResolver;
            // load valid skills and put them back into the list; replace base
            // template (not learned) with properly leveled one (learned)
            List<character_skills> rows = connection.Query<character_skills>("SELECT * FROM character_skills WHERE character=?", skills.name);
            foreach (character_skills row in rows)
            {
                // The entity may route an old saved name to a current skill name. Without a
                // resolver, or when it declines, the stored name is used as is.
                string liveName = row.name;
                string routedName;
                if (savedIdentity != null &&
                    savedIdentity.TryResolveSavedSkillIdentity(
                        row.name, out routedName))
                    liveName = routedName;

                // Exact name lookup on the routed name comes first; the display-name scan below
                // runs only when this returns -1.
                int index = skills.GetSkillIndexByName(liveName);
                // otherwise accept the one slot whose display name matches
                // either spelling; more than one match is ambiguous.
                if (index == -1)
                {
                    // Scans display names against both the routed and the stored spelling.
                    // Example: one matching slot gives that index. Two matches reset ambiguous to
                    // -1 and stop, so the row is not applied to either slot.
                    int ambiguous = -1;
                    for (int slot = 0; slot < skills.skills.Count; ++slot)
                    {
                        if (skills.skills[slot].displayName != liveName &&
                            skills.skills[slot].displayName != row.name)
                            continue;
                        if (ambiguous != -1) { ambiguous = -1; break; }
                        ambiguous = slot;
                    }
                    index = ambiguous;
                }
                if (index != -1)
                {
                    // The merge receives NetworkTime.time so that the stored remaining cast and
                    // cooldown times become absolute end times.
                    Skill learned = PlayerSkills.MergeSavedSkillRow(
                        skills.skills[index],
                        row.level, row.castTimeEnd, row.cooldownEnd,
                        NetworkTime.time);
                    skills.skills[index] = learned;
                }
            }

            // the character is not yet visible to others, so repairs of any
            // corrupt save rows are safe here.
            skills.ReconcileCoreSkills(false);
        }

        void LoadBuffs(PlayerSkills skills)
        {
            // load valid buffs
            List<character_buffs> rows = connection.Query<character_buffs>("SELECT * FROM character_buffs WHERE character=?", skills.name);
            foreach (character_buffs row in rows)
            {
                int buffHash = row.name.GetStableHashCode();
                // Buffs are matched by the stable hash of the name against all skills. Unknown
                // names are skipped with a warning and vanish on the next save.
                if (ScriptableSkill.All.TryGetValue(buffHash, out ScriptableSkill itemData))
                {
                    // clamp the saved level to the skill's max level
                    int level = Mathf.Clamp(row.level, 1, itemData.maxLevel);
                    Buff buff = new Buff((BuffSkill)itemData, level);
                    // buffTimeEnd is stored as seconds remaining and rebased on the current
                    // network time, the same way as item cooldowns.
                    buff.buffTimeEnd = row.buffTimeEnd + NetworkTime.time;
                    skills.buffs.Add(buff);
                }
                else Debug.LogWarning("LoadBuffs: skipped buff " + row.name + " for " + skills.name + " because it doesn't exist anymore. If it wasn't removed intentionally then make sure it's in the Resources folder.");
            }
        }

        void LoadQuests(PlayerQuests quests)
        {
            // load valid quests
            List<character_quests> rows = connection.Query<character_quests>("SELECT * FROM character_quests WHERE character=?", quests.name);
            foreach (character_quests row in rows)
            {
                int questHash = row.name.GetStableHashCode();
                if (ScriptableQuest.All.TryGetValue(questHash, out ScriptableQuest itemData))
                {
                    Quest quest = new Quest(itemData);
                    quest.progress = row.progress;
                    quest.completed = row.completed;
                    quest.completionCount = row.completionCount;
                    quest.lastCompletionUnixMs = row.lastCompletionUnixMs;
                    // Rows written before this column existed can read NULL, which becomes "" in
                    // memory.
                    quest.rewardCorrelationId = row.rewardCorrelationId ?? "";
                    quests.quests.Add(quest);
                }
                else Debug.LogWarning("LoadQuests: skipped quest " + row.name + " for " + quests.name + " because it doesn't exist anymore. If it wasn't removed intentionally then make sure it's in the Resources folder.");
            }
        }

        // Reuse an already loaded Clan, otherwise load it from the database.
        void LoadGuildOnDemand(PlayerGuild playerGuild)
        {
            // find the Clan name
            string guildName = connection.ExecuteScalar<string>("SELECT guild FROM character_guild WHERE character=?", playerGuild.name);
            // Null means the character has no membership row, and the player's Clan state is left
            // untouched.
            if (guildName != null)
            {
                // fill in everything else from the guild table
                if (!GuildSystem.guilds.ContainsKey(guildName))
                {
                    // The first member to load brings the Clan into GuildSystem. Later members
                    // reuse the in-memory copy, which may be newer than the database until
                    // SaveGuild runs.
                    Guild guild = LoadGuild(guildName);
                    GuildSystem.RememberLoadedGuild(guild);
                    playerGuild.ApplyClanState(guild);
                }
                else
                {
                    playerGuild.ApplyClanState(GuildSystem.guilds[guildName]);
                }
            }
        }

        /// <summary>
        /// Deleted rows are excluded. The method returns null when no row exists or no prefab
        /// matches. A preview builds the full player but skips the online flag update.
        /// </summary>
        public GameObject CharacterLoad(string characterName, List<Player> prefabs, bool isPreview)
        {
            // load character data
            characters row = connection.FindWithQuery<characters>("SELECT * FROM characters WHERE name=? AND deleted=0", characterName);
            if (row != null)
            {
                // instantiate based on the visual prefab selected by gender,
                // falling back to the legacy class string.
                Player prefab = PlayerGameplayIdentity.FindVisualPrefabOrLegacy(
                    prefabs,
                    row.gender,
                    row.classname);
                if (prefab != null)
                {
                    GameObject go = Instantiate(prefab.gameObject);
                    Player player = go.GetComponent<Player>();

                    // load all basic state
                    player.name = row.name;
                    player.account = row.account;
                    // If the sanitized base class yields no canonical name, the stored class
                    // string is kept unchanged.
                    string canonicalClassName = PlayerGameplayIdentity.CanonicalClassName(
                        PlayerGameplayIdentity.Sanitize(row.baseclass, row.classname));
                    player.className = string.IsNullOrEmpty(canonicalClassName)
                        ? row.classname
                        : canonicalClassName;
                    // Refreshed right after className is set and before
                    // PlayerSpecializationPersistence.Load further down, which also runs on the
                    // new player.
                    player.RefreshSpecializationBaseClass();
                    Vector3 position = new Vector3(row.x, row.y, row.z);
                    // The saved level passes through PlayerLevelRules.Clamp before it reaches the
                    // network-synced value.
                    player.level.Networkcurrent = PlayerLevelRules.Clamp(row.level);
                    player.strength.Networkvalue = row.strength;
                    player.intelligence.Networkvalue = row.intelligence;
                    player.agility.Networkvalue = row.agility;
                    player.vitality.Networkvalue = row.vitality;
                    player.willpower.Networkvalue = row.willpower;
                    PlayerSpecializationPersistence.Load(this, player);
                    player.experience.current = row.experience;
                    player.skills.NetworkskillExperience = row.skillExperience;
                    // The gold setter runs inside WTEconomyAudit's direct-gold suppression. The
                    // finally block guarantees the suppression ends even if the setter throws.
                    ElriTec.WTEconomyAudit.BeginDirectGoldSuppression();
                    try { player.gold = row.gold; }
                    finally { ElriTec.WTEconomyAudit.EndDirectGoldSuppression(); }
                    // Rank is sanitized and reputation clamped on load, the same way CharacterSave
                    // does on write. Any nonzero associationMember counts as a member.
                    player.NetworkassociationRank = WTAssociationProgression.SanitizeRank(row.associationRank);
                    player.NetworkassociationReputation = WTAssociationProgression.ClampReputation(row.associationReputation);
                    player.NetworkassociationMember = row.associationMember != 0;
                    WTAdventurerTokens.ApplyLoadedState(player);
                    // Game master status comes from the accounts table, not from the character
                    // row's gamemaster column.
                    ApplyAccountGameMasterPrivilege(player);
                    player.itemMall.Networkcoins = row.coins;
                    player.SetPersistedAppearance(
                        row.gender,
                        row.skinToneIndex,
                        row.hairStyleIndex,
                        row.facialHairIndex,
                        row.hairColorIndex,
                        row.eyeColorIndex,
                        row.bodyScale,
                        row.race,
                        row.demonSkinIndex,
                        row.hornStyleIndex,
                        row.hornLayout);

                    // validate position
                    if (player.movement.IsValidSpawnPoint(position))
                    {
                        player.movement.Warp(position);
                    }
                    else
                    {
                        // otherwise warp to nearest start position
                        Transform start = NetworkManagerMMO.GetNearestStartPosition(position);
                        // An invalid stored position sends the player to the start position
                        // nearest to it, not to a fixed spawn.
                        player.movement.Warp(start.position);
                    }

                    // event
                    // Before inventory/equipment restore, in case an implementor
                    // needs stats before computing equipment bound.
                    onCharacterLoadBeforeInventory.Invoke(player);

                    // inventory
                    LoadInventory(player.inventory);

                    // equipment
                    LoadEquipment(player.equipment);

                    // item cooldowns
                    LoadItemCooldowns(player);

                    // skills
                    LoadSkills(player.skills);

                    // buffs
                    LoadBuffs(player.skills);

                    // quests
                    LoadQuests(player.quests);

                    // guild
                    LoadGuildOnDemand(player.guild);

                    // assign health/mana after everything else is loaded
                    player.health.current = row.health;
                    player.mana.current = row.mana;

                    // set online state after loading is done
                    if (!isPreview)
                    {
                        // The online flag and lastsaved are stamped only after every load step has
                        // succeeded.
                        connection.Execute("UPDATE characters SET online=1, lastsaved=? WHERE name=?", DateTime.UtcNow, characterName);
                    }

                    // event
                    onCharacterLoad.Invoke(player);

                    // return value
                    return go;
                }
                else Debug.LogError("no prefab found for class: " + row.classname);
            }
            // Reached when the name has no live row or when no prefab was found.
            return null;
        }

        /// <summary>
        /// Backfill returns the stored id, or a new one with changed set to true. Only when changed
        /// is the new id written to this row and a LegacyBackfill audit noted. A failure in either
        /// step is logged, not thrown, so the player still loads with the new id in memory. The
        /// item is passed by ref so the id reaches the caller's variable.
        /// </summary>
        void ApplyLoadedItemInstanceId(
            ref Item item,
            string storedId,
            string table,
            string character,
            int slot,
            int amount)
        {
            bool changed;
            item.itemInstanceId = ElriTec.WTItemIdentity.Backfill(storedId, out changed);
            if (!changed) return;

            try
            {
                ElriTec.WTItemIdentity.PersistBackfill(
                    connection,
                    table,
                    character,
                    slot,
                    item.itemInstanceId);
                // Source and destination are both the same container label, so the audit records
                // an identity assignment and not a move.
                ElriTec.WTItemLifecycle.Note(
                    item,
                    ElriTec.WTItemAuditReason.LegacyBackfill,
                    character,
                    character,
                    amount,
                    amount,
                    table == "character_equipment" ? "Equipment" : "Inventory",
                    table == "character_equipment" ? "Equipment" : "Inventory",
                    "legacy-load");
            }
            catch (Exception exception)
            {
                Debug.LogError("WT ItemInstanceId backfill could not be persisted for " + character +
                    " slot " + slot + ". " + exception.Message);
            }
        }

        /// <summary>
        /// Guarantees one distinct instance id per saved stack across a whole CharacterSave,
        /// because the set is shared by inventory and equipment. Example: inventory slot 2 and
        /// equipment slot 0 both carry "x". The first keeps it, and the second gets NewId with an
        /// error logged. An empty id also gets a new one, without an error.
        /// </summary>
        string UniqueSavedItemInstanceId(ref ItemSlot slot, HashSet<string> used)
        {
            string id = slot.item.itemInstanceId;
            // HashSet.Add returns false when the id was already used, which marks a duplicate.
            bool duplicate = !string.IsNullOrEmpty(id) && !used.Add(id);
            if (!string.IsNullOrEmpty(id) && !duplicate) return id;

            if (duplicate)
                Debug.LogError("WT duplicate ItemInstanceId " + id +
                    " was replaced before save so the second stack stays distinct.");

            Item updated = slot.item;
            updated.itemInstanceId = ElriTec.WTItemIdentity.NewId();
            slot.item = updated;
            // The new id is registered too, so a later stack cannot reuse it within the same save.
            used.Add(updated.itemInstanceId);
            return updated.itemInstanceId;
        }

        // Only slots that hold items are saved.
        void SaveInventory(PlayerInventory inventory, HashSet<string> usedInstanceIds)
        {
            // inventory: remove old entries first, then add all new ones
            // (we could use UPDATE where slot=... but deleting everything makes
            //  sure that there are never any ghosts)
            connection.Execute("DELETE FROM character_inventory WHERE character=?", inventory.name);

            // Slots with amount 0 or less are skipped. On load they come back as empty slots
            // created up to capacity.
            for (int i = 0; i < inventory.slots.Count; ++i)
            {
                ItemSlot slot = inventory.slots[i];
                if (slot.amount <= 0) continue;
                string persistedId = UniqueSavedItemInstanceId(ref slot, usedInstanceIds);
                // The slot is written back to the list so that a replacement id from
                // UniqueSavedItemInstanceId is kept in the live inventory as well as in the row.
                inventory.slots[i] = slot;
                connection.InsertOrReplace(new character_inventory{
                    character = inventory.name,
                    slot = i,
                    name = slot.item.name,
                    amount = slot.amount,
                    durability = slot.item.durability,
                    summonedHealth = slot.item.summonedHealth,
                    summonedLevel = slot.item.summonedLevel,
                    summonedExperience = slot.item.summonedExperience,
                    // ========= UPGRADE SYSTEM START =========
                    upgradeLevel = slot.item.UpgradeLevel,
                    enchantmentHash = slot.item.enchantmentHash,
                    statProfileHash = slot.item.statProfileHash,
                    secondaryStat1 = (int)slot.item.secondaryStat1,
                    secondaryStat1RerollCount = slot.item.secondaryStat1RerollCount,
                    secondaryStat2 = (int)slot.item.secondaryStat2,
                    secondaryStat2RerollCount = slot.item.secondaryStat2RerollCount,
                    secondaryStat3 = (int)slot.item.secondaryStat3,
                    secondaryStat3RerollCount = slot.item.secondaryStat3RerollCount,
                    secondaryRerollMode = (int)slot.item.secondaryRerollMode,
                    secondaryRerollActionsUsed = slot.item.secondaryRerollActionsUsed,
                    secondaryFullReforgeCount = slot.item.secondaryFullReforgeCount,
                    isBound = slot.item.IsBound,
                    starterGift = slot.item.IsStarterGift,
                    itemInstanceId = persistedId
                    // ========= UPGRADE SYSTEM END ===========
                });
            }
        }

        void SaveEquipment(
            PlayerEquipment equipment,
            HashSet<string> usedInstanceIds)
        {
            // All equipment rows are deleted first. Empty slots are not saved, and slots beyond
            // slotInfo are dropped on load.
            connection.Execute("DELETE FROM character_equipment WHERE character=?", equipment.name);

            // only slots that hold items are saved; empty slots are recreated
            // from the slot info when loading.
            for (int i = 0; i < equipment.slots.Count; ++i)
            {
                ItemSlot slot = equipment.slots[i];
                if (slot.amount <= 0) continue;
                string persistedId = UniqueSavedItemInstanceId(ref slot, usedInstanceIds);
                // Written back for the same reason as in inventory, so memory and the saved row
                // carry the same instance id.
                equipment.slots[i] = slot;
                connection.InsertOrReplace(new character_equipment{
                    character = equipment.name,
                    slot = i,
                    name = slot.item.name,
                    amount = slot.amount,
                    durability = slot.item.durability,
                    summonedHealth = slot.item.summonedHealth,
                    summonedLevel = slot.item.summonedLevel,
                    summonedExperience = slot.item.summonedExperience,
                    // ========= UPGRADE SYSTEM START =========
                    upgradeLevel = slot.item.UpgradeLevel,
                    enchantmentHash = slot.item.enchantmentHash,
                    statProfileHash = slot.item.statProfileHash,
                    secondaryStat1 = (int)slot.item.secondaryStat1,
                    secondaryStat1RerollCount = slot.item.secondaryStat1RerollCount,
                    secondaryStat2 = (int)slot.item.secondaryStat2,
                    secondaryStat2RerollCount = slot.item.secondaryStat2RerollCount,
                    secondaryStat3 = (int)slot.item.secondaryStat3,
                    secondaryStat3RerollCount = slot.item.secondaryStat3RerollCount,
                    secondaryRerollMode = (int)slot.item.secondaryRerollMode,
                    secondaryRerollActionsUsed = slot.item.secondaryRerollActionsUsed,
                    secondaryFullReforgeCount = slot.item.secondaryFullReforgeCount,
                    isBound = slot.item.IsBound,
                    starterGift = slot.item.IsStarterGift,
                    itemInstanceId = persistedId
                    // ========= UPGRADE SYSTEM END ===========
                });
            }
        }

        void SaveItemCooldowns(Player player)
        {
            // Cooldowns are stored as seconds remaining from GetItemCooldown. Example: an end time
            // of 1012.5 at network time 1000 stores 12.5. Entries at 0 or below are not written.
            connection.Execute("DELETE FROM character_itemcooldowns WHERE character=?", player.name);

            // item cooldowns (if any)
            foreach (KeyValuePair<string, double> kvp in player.itemCooldowns)
            {
                // only active cooldowns are saved to save database space
                float cooldown = player.GetItemCooldown(kvp.Key);
                if (cooldown > 0)
                {
                    connection.InsertOrReplace(new character_itemcooldowns{
                        character = player.name,
                        category = kvp.Key,
                        cooldownEnd = cooldown
                    });
                }
            }
        }

        void SaveSkills(PlayerSkills skills)
        {
            // Only learned skills (level above 0) are written, with cast and cooldown times as
            // seconds remaining; the unlearned ones are rebuilt from templates on load.
            connection.Execute("DELETE FROM character_skills WHERE character=?", skills.name);

            // skills
            foreach (Skill skill in skills.skills)
            {
                // only save bought skills
                if (skill.level > 0)
                {
                    connection.InsertOrReplace(new character_skills{
                        character = skills.name,
                        name = skill.name,
                        level = skill.level,
                        castTimeEnd = skill.CastTimeRemaining(),
                        cooldownEnd = skill.CooldownRemaining()
                    });
                }
            }
        }

        void SaveBuffs(PlayerSkills skills)
        {
            // Every active buff is written with its remaining time and level, and LoadBuffs
            // rebases the time on load.
            connection.Execute("DELETE FROM character_buffs WHERE character=?", skills.name);

            // buffs (if any)
            foreach (Buff buff in skills.buffs)
            {
                connection.InsertOrReplace(new character_buffs{
                    character = skills.name,
                    name = buff.name,
                    level = buff.level,
                    buffTimeEnd = buff.BuffTimeRemaining()
                });
            }
        }

        void SaveQuests(PlayerQuests quests)
        {
            // The quest table is rewritten in full for this character, including completionCount,
            // lastCompletionUnixMs and a non-null correlation id.
            connection.Execute("DELETE FROM character_quests WHERE character=?", quests.name);

            // quests
            foreach (Quest quest in quests.quests)
            {
                connection.InsertOrReplace(new character_quests{
                    character = quests.name,
                    name = quest.name,
                    progress = quest.progress,
                    completed = quest.completed,
                    completionCount = quest.completionCount,
                    lastCompletionUnixMs = quest.lastCompletionUnixMs,
                    rewardCorrelationId = quest.rewardCorrelationId ?? ""
                });
            }
        }

        // One SQLite transaction for exactly one quest row.
        // CharacterSave is deliberately not reused: it rewrites unrelated
        // player state and can fail after writing earlier tables.
        // The DELETE/INSERT pair leaves exactly one row for the quest.
        public bool PersistQuestCompletion(
            string character,
            string questName,
            int progress,
            bool completed,
            int completionCount,
            long lastCompletionUnixMs,
            string correlationId)
        {
            // With no connection this returns true. With a connection but an empty character or
            // quest name it returns false without writing.
            if (connection == null || string.IsNullOrEmpty(character) ||
                string.IsNullOrEmpty(questName)) return connection == null;

            bool transaction = false;
            try
            {
                connection.BeginTransaction();
                transaction = true;
                // Delete followed by insert inside one transaction leaves exactly one row for this
                // character and quest, whatever rows existed before.
                connection.Execute(
                    "DELETE FROM character_quests WHERE character=? AND name=?",
                    character, questName);
                connection.Insert(new character_quests
                {
                    character = character,
                    name = questName,
                    progress = progress,
                    completed = completed,
                    completionCount = completionCount,
                    lastCompletionUnixMs = lastCompletionUnixMs,
                    rewardCorrelationId = correlationId ?? ""
                });
                connection.Commit();
                transaction = false;
                return true;
            }
            catch (Exception exception)
            {
                Debug.LogError("Quest completion could not be persisted. " + exception.Message);
                // A rollback that itself fails is swallowed, and the caller still gets false.
                if (transaction)
                {
                    try { connection.Rollback(); }
                    catch (Exception) {}
                }
                return false;
            }
        }

        // Persist the complete character state, including appearance.
        public void CharacterSave(Player player, bool online, bool useTransaction = true)
        {
            // With useTransaction false the caller must already hold a transaction and commit it.
            // SaveCharacterImmediately and CharacterSaveMany do this. Every table below then lands
            // in a single commit.
            if (useTransaction) connection.BeginTransaction();
            // Upsert covers both an existing and a new character row.
            connection.InsertOrReplace(new characters
            {
                name = player.name,
                account = player.account,
                classname = player.className,
                x = player.transform.position.x,
                y = player.transform.position.y,
                z = player.transform.position.z,
                level = player.level.current,
                health = player.health.current,
                mana = player.mana.current,
                strength = player.strength.value,
                intelligence = player.intelligence.value,
                agility = player.agility.value,
                vitality = player.vitality.value,
                willpower = player.willpower.value,
                experience = player.experience.current,
                skillExperience = player.skills.skillExperience,
                gold = player.gold,
                coins = player.itemMall.coins,
                gamemaster = player.isGameMaster,

                // IMPORTANT: online is still false when loading the player, so
                // we can't set it in the player's OnStartServer function. We
                // have to set it when saving, and we have to save it when
                // logging out.
                online = online,
                lastsaved = DateTime.UtcNow,

                // base class, association & visual identity
                baseclass = (int)player.baseClass,
                associationRank = (int)WTAssociationProgression.SanitizeRank((int)player.associationRank),
                associationReputation = WTAssociationProgression.ClampReputation(player.associationReputation),
                associationMember = player.associationMember ? 1 : 0,
                gender = player.gender,
                skinToneIndex = player.skinToneIndex,
                hairStyleIndex = player.hairStyleIndex,
                facialHairIndex = player.facialHairIndex,
                hairColorIndex = player.hairColorIndex,
                eyeColorIndex = player.eyeColorIndex,
                bodyScale = player.bodyScale,
                race = player.race,
                demonSkinIndex = player.demonSkinIndex,
                hornStyleIndex = player.hornStyleIndex,
                hornLayout = player.hornLayout
            });
            // Specialization rows are written through this Database, inside the same transaction
            // as the character row.
            PlayerSpecializationPersistence.Save(this, player);

            // One id set for both containers, so an instance id can be saved only once across
            // inventory and equipment.
            HashSet<string> savedInstanceIds = new HashSet<string>();
            SaveInventory(player.inventory, savedInstanceIds);
            SaveEquipment(player.equipment, savedInstanceIds);
            // The snapshot is taken after the item rows are written, so it sees the final
            // deduplicated instance ids.
            ElriTec.WTCharacterSnapshot.TryCapturePlayer(connection, player);

            SaveItemCooldowns(player);
            SaveSkills(player.skills);
            SaveBuffs(player.skills);
            SaveQuests(player.quests);
            // Any completion audit not proven to have been in a committed
            // transaction is still in memory and must be re-presentable.
            if (player.quests != null)
                player.quests.WritePendingRewardAudits(connection);

            // IMPORTANT: changes to guild instances don't invoke an immediate save
            // so we need to save all (online) members if in a guild
            // => we do it when saving the player to the database
            if (player.guild.InGuild())
                SaveGuild(player.guild.guild, false);

            // event
            onCharacterSave.Invoke(player);

            if (useTransaction)
            {
                // Pending reward audits are cleared only after commit succeeds. If the commit
                // throws, they stay in memory to be written again.
                connection.Commit();
                if (player.quests != null)
                    player.quests.ClearPendingRewardAudits();
            }
        }

        // One-shot, test-only failure point for SaveCharacterImmediately.
        public static bool SimulateNextCharacterSaveFailure;

        // Persist a quest completion NOW, then surface failure unchanged.
        // In a transaction so the important boundary is one commit, not each
        // table's independent autocommit.
        public bool SaveCharacterImmediately(Player player, bool online)
        {
            if (connection == null || player == null) return false;
            // The flag is read and reset before anything else, so it triggers exactly one failure
            // even when the save fails for another reason.
            bool simulatedFailure = SimulateNextCharacterSaveFailure;
            SimulateNextCharacterSaveFailure = false;
            bool transaction = false;
            try
            {
                connection.BeginTransaction();
                transaction = true;
                // CharacterSave runs without its own transaction so the simulated throw below
                // still lands before the single commit and is rolled back with everything else.
                CharacterSave(player, online, false);
                if (simulatedFailure)
                    throw new InvalidOperationException("Simulated quest completion save failure.");
                connection.Commit();
                transaction = false;
                // Mirrors CharacterSave's own rule: audits are cleared only after this method's
                // commit.
                if (player.quests != null) player.quests.ClearPendingRewardAudits();
                return true;
            }
            catch (Exception exception)
            {
                Debug.LogError("Quest completion save failed. " + exception.Message);
                if (transaction)
                {
                    try { connection.Rollback(); }
                    catch (Exception) {}
                }
                return false;
            }
        }

        /// <summary>
        /// Every player is saved in one transaction. An exception propagates with the transaction
        /// still open, and SaveAllOnlineCharactersForShutdown catches it and rolls back.
        /// </summary>
        public void CharacterSaveMany(IEnumerable<Player> players, bool online = true)
        {
            // SQLite groups everything inside transaction as one commit,
            // tremendously improving performance
            connection.BeginTransaction();
            foreach (Player player in players)
                // use common function to avoid ugly duplicated code
                CharacterSave(player, online, false);
            connection.Commit();
        }

        // Clan CRUD ///////////////////////////////////////////////////////////////
        public bool GuildExists(string guild)
        {
            // Exact match on the stored display name. Use ClanCanonicalExists for a
            // case-insensitive duplicate check.
            return connection.FindWithQuery<guild_info>("SELECT * FROM guild_info WHERE name=?", guild) != null;
        }

        // Canonical duplicate guard for WT's small Clan surface.
        public bool ClanCanonicalExists(string guildName)
        {
            if (connection == null) return false;
            // The name is reduced by GuildSystem.CanonicalGuildName and compared with the
            // canonicalName column, which EnsureClanNameSchema backfills for older rows.
            string canonical = GuildSystem.CanonicalGuildName(guildName);
            return connection.ExecuteScalar<int>(
                "SELECT COUNT(*) FROM guild_info WHERE canonicalName=?",
                canonical) > 0;
        }

        public bool CharacterInClan(string character)
        {
            // Any membership row counts, whatever the rank, and a character can have at most one
            // because character is the primary key.
            if (connection == null || string.IsNullOrEmpty(character)) return false;
            return connection.ExecuteScalar<int>(
                "SELECT COUNT(*) FROM character_guild WHERE character=?", character) > 0;
        }

        Guild LoadGuild(string guildName)
        {
            Guild guild = new Guild();
            guild.name = guildName;

            // notice and capacity from the guild table, if there is a row
            guild_info infoRow = connection.FindWithQuery<guild_info>("SELECT * FROM guild_info WHERE name=?", guildName);
            if (infoRow != null)
            {
                guild.notice = infoRow.notice;
                // Capacity passes through SanitizeCapacity. A Clan with member rows but no
                // guild_info row gets 10 and an unset notice.
                guild.capacity = GuildSystem.SanitizeCapacity(infoRow.capacity);
            }
            else guild.capacity = 10;

            // members list might be empty if this guild has no member rows.
            // that's fine.
            List<character_guild> memberRows = connection.Query<character_guild>("SELECT * FROM character_guild WHERE guild=?", guildName);
            GuildMember[] members = new GuildMember[memberRows.Count];
            for (int i = 0; i < memberRows.Count; ++i)
            {
                character_guild memberRow = memberRows[i];
                GuildMember member = new GuildMember();
                member.name = memberRow.character;
                // The cast goes through byte to match WriteGuild, which stores the rank as a byte.
                member.rank = (GuildRank)(byte)memberRow.rank;

                // is this member online right now? fill in real level too
                if (Player.onlinePlayers.TryGetValue(member.name, out Player online))
                {
                    member.online = true;
                    // Online members report their live level; the database value would lag behind
                    // until the next save.
                    member.level = online.level.current;
                }
                else
                {
                    // otherwise read the level from the database.
                    member.online = false;
                    characters character = connection.FindWithQuery<characters>("SELECT * FROM characters WHERE name=?", member.name);
                    // An offline member whose character row is missing is shown at level 1 instead
                    // of failing the whole Clan load.
                    member.level = character != null ? character.level : 1;
                }

                members[i] = member;
            }

            // assign members
            guild.members = members;

            return guild;
        }

        // Durable Clan writer. Callers without an enclosing transaction get a
        // boolean result, while callers inside their own transaction let the
        // original exception propagate.
        public bool SaveGuild(Guild guild, bool useTransaction = true)
        {
            // With useTransaction false, the caller's transaction is used. Nothing is begun or
            // rolled back here, and any exception is rethrown so the caller's rollback covers it.
            // With true, the result is false after a logged rollback.
            bool transaction = false;
            try
            {
                if (useTransaction)
                {
                    connection.BeginTransaction();
                    transaction = true;
                }
                WriteGuild(guild);
                // The simulated failure is checked after the write and before commit, so a
                // rollback must undo a complete aggregate write.
                if (ConsumeClanWriteFailure())
                    throw new InvalidOperationException("Simulated Clan save failure.");
                if (transaction) { connection.Commit(); transaction = false; }
                return true;
            }
            catch (Exception exception)
            {
                if (transaction && connection.IsInTransaction) connection.Rollback();
                if (!useTransaction) throw;
                Debug.LogError("Clan save failed. " + exception.Message);
                return false;
            }
        }

        // Give the gold, Clan aggregate, and audit row one transaction. Returned
        // goldAfter lets the caller mirror the exact committed balance.
        public bool TryCommitNewClan(
            string character,
            string account,
            long goldBefore,
            long price,
            Guild guild,
            out long goldAfter)
        {
            // goldAfter equals goldBefore on every failure path and is lowered only when the
            // purchase can proceed. Example: goldBefore 500 and price 100 gives 400.
            goldAfter = goldBefore;
            if (connection == null || guild.members == null || guild.members.Length == 0) return false;
            if (price < 0 || goldBefore < price) return false;
            goldAfter = goldBefore - price;
            bool transaction = false;
            try
            {
                connection.BeginTransaction();
                transaction = true;
                string canonical = GuildSystem.CanonicalGuildName(guild.name);
                // Both duplicate checks run inside the transaction, just before the write that
                // depends on them. A taken canonical name or an existing membership of the creator
                // rolls back and returns false.
                int collisions = connection.ExecuteScalar<int>(
                    "SELECT COUNT(*) FROM guild_info WHERE canonicalName=?",
                    canonical);
                int creatorMemberships = connection.ExecuteScalar<int>(
                    "SELECT COUNT(*) FROM character_guild WHERE character=?",
                    character);
                if (collisions > 0 || creatorMemberships > 0)
                {
                    connection.Rollback();
                    transaction = false;
                    goldAfter = goldBefore;
                    return false;
                }
                WriteGuild(guild);
                // The gold update must affect exactly one existing row.
                if (connection.Execute("UPDATE characters SET gold=? WHERE name=?", goldAfter, character) != 1)
                    throw new InvalidOperationException("Clan creator has no character row.");
                // The audit row records the negative price and both balances, with a fresh GUID
                // formatted as 32 hex digits without hyphens.
                connection.Insert(new ElriTec.wt_gold_audit
                {
                    timestampUnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                    character = character ?? "",
                    account = account ?? "",
                    delta = -price,
                    goldBefore = goldBefore,
                    goldAfter = goldAfter,
                    reason = ElriTec.WTGoldReason.GuildCreation.ToString(),
                    context = guild.name ?? "",
                    correlationId = Guid.NewGuid().ToString("N")
                });
                // Like SaveGuild, this throws after every write and before commit, so a rollback
                // must undo the Clan, the gold and the audit together.
                if (ConsumeClanWriteFailure())
                    throw new InvalidOperationException("Simulated Clan creation failure.");
                connection.Commit();
                transaction = false;
                return true;
            }
            catch (Exception exception)
            {
                if (transaction && connection.IsInTransaction) connection.Rollback();
                goldAfter = goldBefore;
                Debug.LogError("Clan creation failed. " + exception.Message);
                return false;
            }
        }

        // Presence in the table is the Clan's existence.
        public bool RemoveGuild(string guild)
        {
            bool transaction = false;
            try
            {
                connection.BeginTransaction();
                transaction = true;
                // The Clan row and all of its memberships are removed in one commit. A name with
                // no rows still returns true.
                connection.Execute("DELETE FROM guild_info WHERE name=?", guild);
                connection.Execute("DELETE FROM character_guild WHERE guild=?", guild);
                if (ConsumeClanWriteFailure())
                    throw new InvalidOperationException("Simulated Clan save failure.");
                connection.Commit();
                return true;
            }
            catch (Exception exception)
            {
                if (transaction && connection.IsInTransaction) connection.Rollback();
                Debug.LogError("Clan disband failed. " + exception.Message);
                return false;
            }
        }

        // Return any saved Clan without changing its name, notice, capacity,
        // or membership.
        public bool TryReadClan(string guildName, out Guild guild)
        {
            guild = Guild.Empty;
            if (connection == null || string.IsNullOrEmpty(guildName)) return false;

            // Lookup is by canonical name, so any casing of the name finds the Clan. It then loads
            // through the stored display name.
            string canonical = GuildSystem.CanonicalGuildName(guildName);
            guild_info info = connection.FindWithQuery<guild_info>(
                "SELECT * FROM guild_info WHERE canonicalName=?", canonical);
            if (info == null) return false;
            guild = LoadGuild(info.name);
            return true;
        }

        // IMPORTANT: delete all old member entries first, then add all new ones.
        void WriteGuild(Guild guild)
        {
            // The Clan row is upserted by display name, and canonicalName is recomputed on every
            // write. Membership is then replaced in full.
            connection.InsertOrReplace(new guild_info{
                name = guild.name,
                notice = guild.notice ?? "",
                canonicalName = GuildSystem.CanonicalGuildName(guild.name),
                capacity = GuildSystem.SanitizeCapacity(guild.capacity)
            });
            connection.Execute("DELETE FROM character_guild WHERE guild=?", guild.name);
            // A null member list leaves the Clan with no membership rows after the delete above.
            if (guild.members == null) return;
            // character is the primary key of character_guild, so writing a member who already has
            // a row in another Clan replaces that row and moves the member.
            foreach (GuildMember member in guild.members)
                connection.InsertOrReplace(new character_guild{
                    character = member.name,
                    guild = guild.name,
                    rank = (byte)member.rank
                });
        }

        // One-shot, test-only failure point after the aggregate write and
        // before commit. This keeps rollback coverage hermetic.
        public static bool SimulateNextClanWriteFailure = false;
        /// <summary>
        /// Reading the flag also clears it, so one set causes exactly one simulated failure.
        /// </summary>
        static bool ConsumeClanWriteFailure()
        {
            bool value = SimulateNextClanWriteFailure;
            SimulateNextClanWriteFailure = false;
            return value;
        }

        static bool ClanCanonicalIndexMissing(SQLiteConnection db)
        {
            // Returns false when guild_info or its columns are absent, because
            // SchemaMigrationPending already reports that through TableMissingColumns. True means
            // the columns are complete but the unique index is missing.
            if (db == null || TableMissingColumns(db, typeof(guild_info))) return false;
            string index = db.ExecuteScalar<string>(
                "SELECT name FROM sqlite_master WHERE type='index' AND name='guild_info_canonical_name'");
            return string.IsNullOrEmpty(index);
        }

        // One-time repair for the display-name index that predated canonical
        // Clan identity. A case collision is an explicit operator error; do not
        // merge, rename, delete, or silently alter either Clan's name or slot.
        public static void EnsureClanNameSchema(SQLiteConnection connection)
        {
            if (connection == null) return;
            string table = connection.ExecuteScalar<string>(
                "SELECT name FROM sqlite_master WHERE type='table' AND name='guild_info'");
            if (table == null) return;

            bool hasCanonicalColumn = false;
            foreach (SQLiteConnection.ColumnInfo column in connection.GetTableInfo("guild_info"))
                if (string.Equals(column.Name, "canonicalName", StringComparison.OrdinalIgnoreCase))
                {
                    hasCanonicalColumn = true;
                    break;
                }
            if (!hasCanonicalColumn)
                connection.Execute("ALTER TABLE guild_info ADD COLUMN canonicalName TEXT");
            // Rows without a canonical name get UPPER(name). Example: "Wolves" becomes "WOLVES".
            // Rows that already have a value keep it.
            connection.Execute(
                "UPDATE guild_info SET canonicalName = UPPER(name) WHERE canonicalName IS NULL OR canonicalName = ''");

            List<guild_info> collisions = connection.Query<guild_info>(
                "SELECT name, canonicalName FROM guild_info WHERE canonicalName IN " +
                "(SELECT canonicalName FROM guild_info GROUP BY canonicalName HAVING COUNT(*) > 1)");
            // Example: "Wolves" and "wolves" both map to "WOLVES". The exception lists both names
            // and the unique index is never created. Called from ApplyConnectedSchema, the
            // exception propagates out of it.
            if (collisions.Count > 0)
            {
                var names = new List<string>();
                for (int i = 0; i < collisions.Count; ++i) names.Add(collisions[i].name);
                // An ordinal sort makes the listed names come out in the same order on every run.
                names.Sort(StringComparer.Ordinal);
                throw new InvalidOperationException(
                    "Clan name collision: " + string.Join(", ", names.ToArray()) +
                    ". No Clan was merged or deleted.");
            }
            connection.Execute(
                "CREATE UNIQUE INDEX IF NOT EXISTS guild_info_canonical_name ON guild_info(canonicalName)");
        }

        // Old Clan rows have no capacity value; they get a capacity of 10.
        public static void EnsureClanCapacityColumn(SQLiteConnection connection)
        {
            if (connection == null) return;
            string table = connection.ExecuteScalar<string>(
                "SELECT name FROM sqlite_master WHERE type='table' AND name='guild_info'");
            if (table == null) return;

            bool hasCapacity = false;
            foreach (SQLiteConnection.ColumnInfo column in connection.GetTableInfo("guild_info"))
                if (string.Equals(column.Name, "capacity", StringComparison.OrdinalIgnoreCase))
                {
                    hasCapacity = true;
                    break;
                }
            // The column is added only when absent. Afterwards only NULL capacities are set to 10,
            // and any row that already has a value keeps it.
            if (!hasCapacity)
                connection.Execute("ALTER TABLE guild_info ADD COLUMN capacity INTEGER");
            connection.Execute("UPDATE guild_info SET capacity = ? WHERE capacity IS NULL",
                10);
        }

        // character orders ////////////////////////////////////////////////////
        // this function is called when a new character is loaded
        public List<long> GrabCharacterOrders(string characterName)
        {
            // Each unprocessed order contributes its coin amount, and the order is marked
            // processed as it is read, without a surrounding transaction. Example: orders of 100
            // and 50 return [100, 50]; a second call returns an empty list.
            List<long> newCoins = new List<long>();

            // characters may have multiple orders on the web shop, read them all
            List<character_orders> rows = connection.Query<character_orders>("SELECT * FROM character_orders WHERE character=? AND processed=0", characterName);
            foreach (character_orders row in rows)
            {
                newCoins.Add(row.coins);

                // set as processed
                connection.Execute("UPDATE character_orders SET processed=1 WHERE orderid=?", row.orderid);
            }

            return newCoins;
        }
    }
}

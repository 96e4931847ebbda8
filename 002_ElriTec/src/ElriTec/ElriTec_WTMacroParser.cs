/*
 * Runs a stored macro by id. Execute loads the definition, parses its body into a WTMacroCommand
 * and dispatches on the command's kind to helpers for targeting, focus, assist, casting, item use
 * or cast sequences. Cast and Use clauses are checked in order by ConditionsMatch, which tests
 * held modifier keys and the entity picked by a selector, and only the first matching clause is
 * acted on. Every target lookup prefers the player's nextTarget over DisplayedTarget. ResolveIcon
 * and ToolTip reuse the same parse and name lookups to present a macro on the skill bar, with a
 * cached one-pixel sprite as the fallback icon.
 */
using System;
using UnityEngine;
using quaviNix;

namespace ElriTec
{
    /// <summary>
    /// Options from a condition block; when hasBlock is false, ConditionsMatch ignores every other
    /// field and passes.
    /// </summary>
    public sealed class WTMacroConditions
    {
        public bool hasBlock;
        public bool hasSelector;
        /// <summary>
        /// Read only when hasSelector is true; otherwise SelectorOf yields Default, which resolves
        /// to the current target.
        /// </summary>
        public WTMacroSelector selector;
        public bool requireHelp;
        public bool requireHarm;
        public bool requireDead;
        public bool requireNodead;
        public bool requireShift;
        public bool requireCtrl;
        public bool requireAlt;
        /// <summary>
        /// Fails the block if any of Shift, Ctrl or Alt is held, and is checked before the
        /// individual modifier requirements.
        /// </summary>
        public bool requireNomod;
    }

    /// <summary>
    /// One option of a Cast or Use command: a skill or item name guarded by its conditions, which
    /// may be null so that the clause always matches.
    /// </summary>
    public sealed class WTMacroClause
    {
        public WTMacroConditions conditions;

        public string name;
    }

    public sealed class WTMacroCommand
    {
        public WTMacroCommandKind kind;
        public WTMacroClause[] clauses;
        public int partyIndex;

        /// <summary>
        /// Target uses this as an entity name when no selector is set, and IconName falls back to
        /// it when the command has no clauses or steps.
        /// </summary>
        public string argument;

        // castsequence
        public string[] sequenceSteps;
        /// <summary>
        /// Shared by every step of a sequence; TryTarget also reads its selector for Target
        /// commands.
        /// </summary>
        public WTMacroConditions sequenceConditions;
        public bool resetOnTarget;
        public bool resetOnFocus;
        public float resetSeconds;
    }

    public static class WTMacroReferences
    {
        /// <summary>
        /// Slot references that start with this prefix, compared ordinally and case-sensitively,
        /// name a macro; for example "macro:abc" carries the id "abc".
        /// </summary>
        public const string Prefix = "macro:";

        public static bool IsMacro(string reference) =>
            !string.IsNullOrEmpty(reference) &&
            reference.StartsWith(Prefix, StringComparison.Ordinal);

        public static string FromId(string id) => Prefix + id;

        public static bool TryGetId(string reference, out string id)
        {
            // Rejects a bare "macro:" so an empty id never reaches the store.
            if (!IsMacro(reference) || reference.Length <= Prefix.Length)
            {
                id = null;
                return false;
            }
            id = reference.Substring(Prefix.Length);
            return !string.IsNullOrEmpty(id);
        }
    }

    public static class WTMacroExecutor
    {
        /// <summary>
        /// Id of the macro being dragged; WTMacroActionBar.AssignFromDrag reads it when a drop
        /// lands on a skill bar slot.
        /// </summary>
        public static string DragId;

        static Sprite fallback;

        /// <summary>
        /// The body is reparsed on every call, so edits take effect on the next press; a missing
        /// definition, an unparseable body or a missing local player ends the call silently.
        /// </summary>
        public static void Execute(string id)
        {
            var def = WTMacroStore.GetById(id);
            if (def == null) return;
            if (!WTMacroParser.TryParse(def.body, out WTMacroCommand command, out _))
                return;

            var player = Player.localPlayer;
            if (player == null) return;

            switch (command.kind)
            {
                case WTMacroCommandKind.Target:
                    TryTarget(player, command);
                    break;
                case WTMacroCommandKind.TargetParty:
                    WTPartyTargetResolver.TryTargetPartyMember(player, command.partyIndex);
                    break;
                case WTMacroCommandKind.Focus:
                    WTUnitFrameController.Instance?.SetFocusFromCurrentTarget();
                    break;
                case WTMacroCommandKind.ClearFocus:
                    WTUnitFrameController.Instance?.ClearFocus();
                    break;
                case WTMacroCommandKind.Assist:
                    TryAssist(player);
                    break;
                case WTMacroCommandKind.Cast:
                    TryCastClauses(player, command.clauses);
                    break;
                case WTMacroCommandKind.Use:
                    TryUseClauses(player, command.clauses);
                    break;
                case WTMacroCommandKind.CastSequence:
                    TryCastSequence(player, def, command);
                    break;
            }
        }

        /// <summary>
        /// A selector wins over the name argument: with Focus selected, the focus entity is
        /// targeted and no name search runs, even when the focus resolves to nothing.
        /// </summary>
        static void TryTarget(Player player, WTMacroCommand command)
        {
            if (command.sequenceConditions != null &&
                command.sequenceConditions.hasSelector)
            {
                var target = ResolveSelector(player, command.sequenceConditions.selector);
                if (target != null && target.netIdentity != null)
                    player.CmdSetTarget(target.netIdentity);
                return;
            }
            TryTargetName(player, command.argument);
        }

        /// <summary>
        /// Scans all spawned network objects for a living Player, Monster or Npc other than the
        /// player whose shown or object name matches, and targets the closest. Squared distances
        /// are enough to compare and skip a square root; because the test is strictly less-than,
        /// ties keep the first match found.
        /// </summary>
        static void TryTargetName(Player player, string name)
        {
            Entity best = null;
            float bestDist = float.MaxValue;
            foreach (var identity in Mirror.NetworkClient.spawned.Values)
            {
                if (identity == null) continue;
                var entity = identity.GetComponent<Entity>();
                if (!IsTargetable(player, entity)) continue;
                if (!NameMatches(entity, name)) continue;
                float d = (entity.transform.position - player.transform.position).sqrMagnitude;
                if (d < bestDist)
                {
                    bestDist = d;
                    best = entity;
                }
            }
            if (best != null && best.netIdentity != null)
                player.CmdSetTarget(best.netIdentity);
        }

        static void TryAssist(Player player)
        {
            // Takes the current target's own target; if either is missing, nothing happens.
            var breadth = player.nextTarget ?? player.DisplayedTarget;
            if (breadth == null || breadth.target == null || breadth.target.netIdentity == null)
                return;
            player.CmdSetTarget(breadth.target.netIdentity);
        }

        /// <summary>
        /// Only the first clause whose conditions match is attempted, and the loop breaks even if
        /// that skill is unknown or fails, so later clauses are not fallbacks for a failed cast.
        /// </summary>
        static void TryCastClauses(Player player, WTMacroClause[] clauses)
        {
            if (clauses == null) return;
            for (int i = 0; i < clauses.Length; ++i)
            {
                var clause = clauses[i];
                if (clause == null || !ConditionsMatch(player, clause.conditions))
                    continue;
                TryActivateSkill(player, clause.name, clause.conditions);
                break;
            }
        }

        /// <summary>
        /// Stops at the first matching clause whether or not the item is found.
        /// </summary>
        static void TryUseClauses(Player player, WTMacroClause[] clauses)
        {
            if (clauses == null) return;
            for (int i = 0; i < clauses.Length; ++i)
            {
                var clause = clauses[i];
                if (clause == null || !ConditionsMatch(player, clause.conditions))
                    continue;
                TryUseItem(player, clause.name);
                break;
            }
        }

        /// <summary>
        /// The step index comes from WTMacroSequenceRuntime, keyed by id and body; the sequence
        /// advances only when the skill use succeeds, so a failed or condition-blocked press
        /// repeats the same step. With three steps, Advance is passed 3 as the count.
        /// </summary>
        static void TryCastSequence(Player player, WTMacroDefinition definition, WTMacroCommand command)
        {
            if (command.sequenceSteps == null || command.sequenceSteps.Length == 0) return;
            int step = WTMacroSequenceRuntime.CurrentStep(definition.id, definition.body, command, player);
            string name = command.sequenceSteps[step];
            if (!ConditionsMatch(player, command.sequenceConditions))
                return;
            if (TryActivateSkill(player, name, command.sequenceConditions))
                WTMacroSequenceRuntime.Advance(definition.id, definition.body, command.sequenceSteps.Length);
        }

        /// <summary>
        /// Only the Focus and TargetTarget selectors supply an explicit net id; otherwise 0 is
        /// passed to skills.TryUse. Returns false when the skill is not learned or the selected
        /// entity or its network identity is missing.
        /// </summary>
        static bool TryActivateSkill(Player player, string name, WTMacroConditions conditions)
        {
            int index = FindLearnedSkill(player, name);
            if (index < 0) return false;
            uint targetNetId = 0;
            var selector = SelectorOf(conditions);
            if (selector == WTMacroSelector.Focus || selector == WTMacroSelector.TargetTarget)
            {
                var target = ResolveSelector(player, selector);
                if (target == null || target.netIdentity == null) return false;
                targetNetId = target.netIdentity.netId;
            }
            return player.skills.TryUse(index, targetNetId, false);
        }

        static void TryUseItem(Player player, string name)
        {
            int index = FindUsableItem(player, name);
            if (index < 0) return;
            UIInventory.TryUseInventoryItem(player, index);
        }

        /// <summary>
        /// A null condition set or one without a block always passes. Modifier keys are read live
        /// from Unity Input at the moment of execution. Entity tests run only when a selector or a
        /// help, harm, dead or nodead requirement is set, so a block with only modifier
        /// requirements never needs a target.
        /// </summary>
        static bool ConditionsMatch(Player player, WTMacroConditions conditions)
        {
            if (conditions == null || !conditions.hasBlock) return true;

            bool shift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
            bool ctrl = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
            bool alt = Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);
            if (conditions.requireNomod && (shift || ctrl || alt)) return false;
            if (conditions.requireShift && !shift) return false;
            if (conditions.requireCtrl && !ctrl) return false;
            if (conditions.requireAlt && !alt) return false;

            if (!conditions.hasSelector && !conditions.requireHelp &&
                !conditions.requireHarm && !conditions.requireDead && !conditions.requireNodead)
                return true;

            // Without a selector this checks the current target, so a harm requirement fails when
            // nothing is targeted.
            var target = ResolveSelector(player, SelectorOf(conditions));
            if (target == null) return false;

            if (conditions.requireDead)
            {
                // An entity without health fails both the dead and the nodead test.
                if (target.health == null || target.health.current > 0) return false;
            }
            if (conditions.requireNodead)
            {
                if (target.health == null || target.health.current <= 0) return false;
            }
            if (conditions.requireHelp && !IsHelp(player, target)) return false;
            if (conditions.requireHarm && !IsHarm(player, target)) return false;
            return true;
        }

        static WTMacroSelector SelectorOf(WTMacroConditions conditions) =>
            conditions != null && conditions.hasSelector ? conditions.selector : WTMacroSelector.Default;

        /// <summary>
        /// Focus comes from the unit frame controller and is null when no controller instance
        /// exists; TargetTarget is null when there is no current target.
        /// </summary>
        static Entity ResolveSelector(Player player, WTMacroSelector selector)
        {
            if (player == null) return null;
            var current = player.nextTarget != null ? player.nextTarget : player.DisplayedTarget;
            switch (selector)
            {
                case WTMacroSelector.Focus:
                    return WTUnitFrameController.Instance != null
                        ? WTUnitFrameController.Instance.Focus.Resolve() : null;
                case WTMacroSelector.TargetTarget:
                    return current != null ? current.target : null;
                default:
                    return current;
            }
        }

        /// <summary>
        /// The player and every Npc count as friendly; another Player counts when it has no health
        /// component, is dead, or cannot be attacked. Monsters and other entity kinds never count.
        /// </summary>
        static bool IsHelp(Player player, Entity entity)
        {
            if (player == null || entity == null) return false;
            if (entity == player || entity is Npc) return true;
            if (entity is Player) return entity.health == null || entity.health.current <= 0 || !player.CanAttack(entity);
            return false;
        }

        /// <summary>
        /// A living entity counts as harmful only if the player can attack it; a dead or
        /// health-less entity counts only if it is a Monster, so a dead monster still passes.
        /// </summary>
        static bool IsHarm(Player player, Entity entity)
        {
            if (player == null || entity == null || entity == player) return false;
            if (entity.health != null && entity.health.current > 0)
                return player.CanAttack(entity);
            return entity is Monster;
        }

        /// <summary>
        /// Only living Players, Monsters and Npcs with a network identity, other than the player,
        /// can be picked by name.
        /// </summary>
        static bool IsTargetable(Player player, Entity entity)
        {
            return player != null && entity != null && entity != player &&
                   entity.netIdentity != null && entity.health != null &&
                   entity.health.current > 0 &&
                   (entity is Player || entity is Monster || entity is Npc);
        }

        /// <summary>
        /// Matches either the name shown in the unit frames or the Unity object name.
        /// </summary>
        static bool NameMatches(Entity entity, string name) =>
            WTMacroParser.NamesMatch(WTUnitFrameView.PlayerFacingName(entity), name) ||
            WTMacroParser.NamesMatch(((UnityEngine.Object)entity).name, name);

        /// <summary>
        /// Returns the index of the first skill with a level above zero and data whose internal or
        /// display name matches, or -1; the index goes straight to skills.TryUse.
        /// </summary>
        public static int FindLearnedSkill(Player player, string name)
        {
            if (player == null || player.skills == null || string.IsNullOrWhiteSpace(name))
                return -1;
            for (int i = 0; i < player.skills.skills.Count; ++i)
            {
                var skill = player.skills.skills[i];
                if (skill.level <= 0 || skill.data == null) continue;
                if (WTMacroParser.NamesMatch(skill.name, name) ||
                    WTMacroParser.NamesMatch(skill.data.DisplayName, name))
                    return i;
            }
            return -1;
        }

        /// <summary>
        /// Returns the first non-empty slot whose item name or display name matches, or -1; the
        /// slot index goes straight to UIInventory.TryUseInventoryItem.
        /// </summary>
        public static int FindUsableItem(Player player, string name)
        {
            if (player == null || player.inventory == null)
                return -1;
            for (int i = 0; i < player.inventory.slots.Count; ++i)
            {
                var slot = player.inventory.slots[i];
                if (slot.amount <= 0 || slot.item.data == null) continue;
                if (WTMacroParser.NamesMatch(slot.item.name, name) ||
                    WTMacroParser.NamesMatch(slot.item.data.DisplayName, name))
                    return i;
            }
            return -1;
        }

        /// <summary>
        /// Lookup order is manual icon, then learned skill or held item, then any skill or item
        /// definition with that name, then the fallback. The first named entry decides the icon,
        /// whichever clause would run.
        /// </summary>
        public static Sprite ResolveIcon(WTMacroDefinition definition)
        {
            if (definition == null) return FallbackIcon();
            // Manual icon wins — conditional Cast shouldn't auto-switch icon.
            if (!string.IsNullOrEmpty(definition.iconId) &&
                WTMacroIconCatalog.Instance != null &&
                WTMacroIconCatalog.Instance.TryGetSprite(definition.iconId, out var manual) &&
                manual != null) return manual;

            if (!WTMacroParser.TryParse(definition.body, out WTMacroCommand command, out _))
                return FallbackIcon();
            string iconName = IconName(command);
            if (string.IsNullOrEmpty(iconName)) return FallbackIcon();

            var player = Player.localPlayer;
            if (command.kind == WTMacroCommandKind.Cast || command.kind == WTMacroCommandKind.CastSequence)
            {
                if (player != null)
                {
                    int s = FindLearnedSkill(player, iconName);
                    if (s >= 0) return player.skills.skills[s].image;
                    // A skill that is not learned still gets its icon by searching all skill
                    // definitions, but only while a local player exists.
                    foreach (var data in ScriptableSkill.All.Values)
                        if (data != null && (WTMacroParser.NamesMatch(data.name, iconName) ||
                                             WTMacroParser.NamesMatch(data.DisplayName, iconName)))
                            return data.image;
                }
            }
            if (command.kind == WTMacroCommandKind.Use && player != null)
            {
                int it = FindUsableItem(player, iconName);
                if (it >= 0)
                {
                    var slot = player.inventory.slots[it];
                    return slot.item.image;
                }
                foreach (var data in ScriptableItem.All.Values)
                    if (data != null && (WTMacroParser.NamesMatch(data.name, iconName) ||
                                         WTMacroParser.NamesMatch(data.DisplayName, iconName)))
                        return data.image;
            }
            return FallbackIcon();
        }

        /// <summary>
        /// A sequence always shows its first step rather than its current one; with steps A, B and
        /// C, the icon stays A.
        /// </summary>
        static string IconName(WTMacroCommand command)
        {
            if (command == null) return null;
            if (command.kind == WTMacroCommandKind.CastSequence &&
                command.sequenceSteps != null && command.sequenceSteps.Length > 0)
                return command.sequenceSteps[0];
            if (command.clauses != null && command.clauses.Length > 0)
                return command.clauses[0].name;
            return command.argument;
        }

        /// <summary>
        /// Builds a bold name line over the trimmed body; a null or empty body leaves only the name
        /// line.
        /// </summary>
        public static string ToolTip(WTMacroDefinition definition)
        {
            if (definition == null) return "";
            string body = string.IsNullOrEmpty(definition.body) ? "" : definition.body.Trim();
            return "<b>" + definition.name + "</b>\n" + body;
        }

        /// <summary>
        /// Built once and cached in fallback; the texture is 1x1 with point filtering and clamping,
        /// so the single colour scales without blending.
        /// </summary>
        static Sprite FallbackIcon()
        {
            if (fallback != null) return fallback;
            var texture = new Texture2D(1, 1, TextureFormat.RGBA32, false);
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.filterMode = FilterMode.Point;
            texture.SetPixel(0, 0, new Color(0.72f, 0.62f, 0.38f, 1f));
            texture.Apply();
            fallback = Sprite.Create(texture, new Rect(0, 0, 1, 1), new Vector2(0.5f, 0.5f), 1f);
            fallback.name = "WTMacroFallback";
            return fallback;
        }
    }
}

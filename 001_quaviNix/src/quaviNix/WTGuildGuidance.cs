/*
 * Builds the Guild guidance panel and the guild NPC overhead markers from a player's quest rows.
 * Select picks a mode from membership and contract history, and CollectActiveContracts filters the
 * rows into a list the caller reuses. FormatBody renders that list for the chosen mode with
 * localized lines, tier badges and next-stage progress. ChooseOverhead and OverheadSymbol pick an
 * NPC's marker, and WTGuildRegistrarMark adds, shows or hides a pulsing mark under an overhead
 * text.
 */
using System.Collections.Generic;
using UnityEngine;

namespace quaviNix
{
    public static class WTGuildGuidance
    {
        public const string AvailableSymbol = "!";
        public const string TurnInSymbol = "?";

        /// <summary>
        /// Each property looks up its key on every read instead of caching the text.
        /// </summary>
        public static string FirstStepsTitle => ElriTec.WTLocalization.Get("guild.guidance.first_steps");
        public static string RegisterLine => ElriTec.WTLocalization.Get("guild.guidance.register");
        public static string RegistrarLine => ElriTec.WTLocalization.Get("guild.guidance.registrar");
        public static string VisitBoardLine => ElriTec.WTLocalization.Get("guild.guidance.visit_board");
        public static string AcceptFirstLine => ElriTec.WTLocalization.Get("guild.guidance.accept_first");
        public static string ContractsTitle => ElriTec.WTLocalization.Get("guild.guidance.contracts");
        public static string AcceptAnotherLine => ElriTec.WTLocalization.Get("guild.guidance.accept_another");
        public static string TurnInAvailableLine => ElriTec.WTLocalization.Get("contract.turn_in_available");

        /// <summary>Chooses guidance from membership and association-contract history.</summary>
        public static WTGuildGuidanceMode Select(bool associationMember, bool hasAssociationContractHistory)
        {
            // Membership is checked first, so a non-member always gets register guidance, whatever
            // their history.
            if (!associationMember) return WTGuildGuidanceMode.Register;
            if (!hasAssociationContractHistory) return WTGuildGuidanceMode.VisitBoard;
            return WTGuildGuidanceMode.Tracker;
        }

        /// <summary>Whether a quest is an association contract.</summary>
        public static bool IsAssociationContract(ScriptableQuest quest)
        {
            return quest != null && quest.IsAssociationContract;
        }

        /// <summary>Active or completed association-contract rows both count as history.</summary>
        public static bool HasAssociationContractHistory(IList<Quest> quests)
        {
            if (quests == null) return false;
            for (int index = 0; index < quests.Count; ++index)
                if (IsAssociationContract(Resolve(quests[index]))) return true;
            return false;
        }

        /// <summary>Collects incomplete, resolvable kill contracts that use tier thresholds.</summary>
        public static void CollectActiveContracts(IList<Quest> quests, List<Quest> active)
        {
            if (active == null) return;
            // Clears before the null check, so a null quest list leaves an empty list rather than
            // stale rows.
            active.Clear();
            if (quests == null) return;
            for (int index = 0; index < quests.Count; ++index)
            {
                Quest row = quests[index];
                if (row.completed) continue;
                KillQuest quest = Resolve(row) as KillQuest;
                // Contracts without tier thresholds are left off the tracker.
                if (quest != null && AdventurerGuildContractTiers.UsesThresholds(quest))
                    active.Add(row);
            }
        }

        /// <summary>Formats the guidance body; the tracker lists at most the first three active contracts.</summary>
        public static string FormatBody(WTGuildGuidanceMode mode, IList<Quest> active, out string title)
        {
            if (mode == WTGuildGuidanceMode.Register)
            {
                title = FirstStepsTitle;
                return RegisterLine + "\n" + RegistrarLine;
            }
            if (mode == WTGuildGuidanceMode.VisitBoard)
            {
                title = FirstStepsTitle;
                return VisitBoardLine + "\n" + AcceptFirstLine;
            }

            title = ContractsTitle;
            // A member with history but no open contracts is pointed back to the board.
            if (active == null || active.Count == 0) return VisitBoardLine + "\n" + AcceptAnotherLine;

            // At most three rows are shown; with five active rows, three are listed and the rest
            // appear as "+2 more".
            int count = active.Count < 3 ? active.Count : 3;
            string text = "";
            for (int index = 0; index < count; ++index)
            {
                int current, required;
                string progress, difficulty;
                bool canTurnIn;
                Quest row = active[index];
                KillQuest quest = Resolve(row) as KillQuest;
                // A row that no longer resolves is skipped but still uses one of the three slots.
                if (quest == null) continue;
                if (text.Length > 0) text += "\n";
                text += AdventurerGuildContractTiers.FormatTrackerCount(quest, row.progress);
                // The badge is shown only for threshold contracts. Tier None uses the in_progress
                // key, and any other tier uses its lowercased enum name as the key suffix.
                difficulty = !AdventurerGuildContractTiers.UsesThresholds(quest) ? ""
                    : "<color=" + AdventurerGuildContractTiers.TrackerBadgeColor(AdventurerGuildContractTiers.TierForProgress(quest, row.progress)) + ">"
                    + ElriTec.WTLocalization.Get("contract.tracker." + (AdventurerGuildContractTiers.TierForProgress(quest, row.progress) == AdventurerGuildContractTier.None ? "in_progress" : AdventurerGuildContractTiers.TierForProgress(quest, row.progress).ToString().ToLowerInvariant()))
                    + "</color>";
                if (difficulty.Length > 0) text += "  " + difficulty;
                if (AdventurerGuildContractTiers.TryNextTrackerStage(quest, row.progress, out current, out required, out progress, out canTurnIn))
                {
                    text += "\n" + progress;
                    // The turn-in line is added when the stage can be turned in, unless the
                    // progress text is exactly the maximum-reached message.
                    if (canTurnIn && progress != "Maximum reached — Return to Guild") text += "\n" + TurnInAvailableLine;
                }
            }
            int hiddenCount = active.Count - count;
            if (hiddenCount > 0) text += "\n+" + hiddenCount + " more";
            return text;
        }

        /// <summary>Chooses the overhead marker for a guild NPC; server guards remain authoritative.</summary>
        public static WTGuildOverheadKind ChooseOverhead(bool isRegistrar, bool associationMember, bool canAccept, bool canTurnIn)
        {
            // The registrar marker wins only for non-members; otherwise, turn-in outranks an
            // available contract.
            if (isRegistrar && !associationMember) return WTGuildOverheadKind.Registrar;
            if (canTurnIn) return WTGuildOverheadKind.TurnIn;
            if (canAccept) return WTGuildOverheadKind.Available;
            return WTGuildOverheadKind.None;
        }

        public static string OverheadSymbol(WTGuildOverheadKind kind)
        {
            if (kind == WTGuildOverheadKind.Available) return AvailableSymbol;
            if (kind == WTGuildOverheadKind.TurnIn) return TurnInSymbol;
            // Registrar and None have no symbol here.
            return "";
        }

        static ScriptableQuest Resolve(Quest quest)
        {
            // A row resolves only when its hash is in ScriptableQuest.All; otherwise it gives
            // null, so unknown quests drop out of every check above.
            return ScriptableQuest.All != null && ScriptableQuest.All.ContainsKey(quest.hash) ? quest.data : null;
        }
    }

    /// <summary>Pulsing registrar mark created under an overhead text; hidden rather than destroyed when not needed.</summary>
    [DisallowMultipleComponent]
    public sealed class WTGuildRegistrarMark : MonoBehaviour
    {
        /// <summary>
        /// The scale swings 14% either way at 2.2 radians per second, about 2.9 seconds per cycle
        /// (2π / 2.2).
        /// </summary>
        const float PulseSpeed = 2.2f, PulseAmount = 0.14f;

        public static void SetVisible(TMPro.TextMeshPro overlay, bool visible)
        {
            if (overlay == null) return;
            // The mark is found by this fixed name, which must match the name given on creation
            // for an existing mark to be reused.
            Transform existing = overlay.transform.Find("WT Registrar Mark");
            if (!visible)
            {
                if (existing != null) existing.gameObject.SetActive(false);
                return;
            }
            if (existing == null)
            {
                // The mark takes the overlay's layer.
                GameObject mark = new GameObject("WT Registrar Mark", typeof(RectTransform), typeof(TMPro.TextMeshPro)) { layer = overlay.gameObject.layer };
                RectTransform rect = mark.GetComponent<RectTransform>();
                rect.SetParent(overlay.transform, false);
                rect.anchorMax = rect.anchorMin = new Vector2(0.5f, 0.5f);
                rect.pivot = new Vector2(0.5f, 0.5f);
                // The mark is centered and raised 2.4 units above the overlay's center.
                rect.anchoredPosition = new Vector2(0, 2.4f);
                rect.sizeDelta = new Vector2(18, 10);
                mark.AddComponent<WTGuildRegistrarMark>();
                TMPro.TextMeshPro text = mark.GetComponent<TMPro.TextMeshPro>();
                text.font = overlay.font;
                text.fontSize = 16;
                text.fontStyle = TMPro.FontStyles.Bold;
                text.alignment = TMPro.TextAlignmentOptions.Center;
                text.color = new Color(1f, 0.78f, 0.22f, 1f);
                // Shows the same "!" as the available marker, in an amber tint.
                text.text = WTGuildGuidance.AvailableSymbol;
                text.raycastTarget = false;
            }
            else existing.gameObject.SetActive(true);
        }

        void LateUpdate()
        {
            // Uses unscaled time, so the pulse keeps running when Time.timeScale is 0; the scale
            // moves between 0.86 and 1.14.
            float scale = 1f + PulseAmount * Mathf.Sin(Time.unscaledTime * PulseSpeed);
            transform.localScale = new Vector3(scale, scale, 1f);
        }
    }
}

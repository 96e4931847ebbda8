using System.Linq;
using UnityEngine;
using TMPro;
using quaviNix;

namespace ElriTec
{
    // Overhead name for a monster: a single "Lv. N  Species" line on the
    // `NameOverlay` text child. The line is shown according to the enemy
    // nameplate setting. Each frame it is re-anchored just above the top of
    // the currently visible body.
    [DisallowMultipleComponent]
    [RequireComponent(typeof(Monster))]
    public sealed class MonsterDisplayName : MonoBehaviour, IEntityDisplayName
    {
        public string displayName = "Monster";   // Species/type, e.g. Dragonkin.
        public string displayNameLocalizationKey;
        public static readonly UnityEngine.Vector2 NameRect = new UnityEngine.Vector2(3.6f, 0.4f);
        public const float NameFontSize = 2.55f;

        public string DisplayName
        {
            get
            {
                // Prefer the localized key, but treat a missing translation (the
                // catalog returns the raw key) as not-translated and fall through.
                string fromKey = string.IsNullOrWhiteSpace(displayNameLocalizationKey)
                    ? "" : WTLocalization.Get(displayNameLocalizationKey);
                // A catalog that echoes the key back counts as untranslated, so the authored name
                // or object name is used instead.
                bool translated = !string.IsNullOrWhiteSpace(fromKey)
                    && fromKey != displayNameLocalizationKey;
                string species = translated ? fromKey
                    : (string.IsNullOrWhiteSpace(displayName)
                        ? this.gameObject.name.Replace("_", " ").Replace("(Clone)", "").Trim()
                        : displayName);
                MonsterThreatController threat = GetComponent<MonsterThreatController>();
                // The tier prefix is only added when a threat controller is present.
                return threat != null ? WTMonsterVariantRules.DisplayPrefix(threat.RuntimeSpawnTier) + species : species;
            }
        }

        // Training dummies are named "<Role> Training Dummy"; over the head the
        // shorter "<Role> Dummy" is used.
        public static string OverheadSpecies(string species)
        {
            switch (species)
            {
                case "Tank Training Dummy": return "Tank Dummy";
                case "Healing Training Dummy": return "Healing Dummy";
                case "Damage Training Dummy": return "Damage Dummy";
                default: return species;
            }
        }

        public static string OverheadLine(string species, int level)
        {
            species = OverheadSpecies(species);
            // An empty species never leaves the label blank.
            if (string.IsNullOrWhiteSpace(species)) species = "Monster";
            // Level 0 or below omits the prefix, e.g. (Rat, 3) gives "Lv. 3  Rat" and (Rat, 0)
            // gives "Rat".
            return level > 0 ? "Lv. " + level + "  " + species : species;
        }

        private TMP_Text cachedOverlay;
        private Monster cachedMonster;

        private void Awake()
        {
            cachedMonster = GetComponent<Monster>();
            ApplyOverheadLabel();
            CompactOverlay();
        }

        // Keep the in-editor / prefab preview labeled without entering play.
        private void OnValidate()
        {
            ApplyOverheadLabel();
        }

        // The prefab's own label. Written at Awake/OnValidate so the authored
        // prefab itself reads "Lv. … Species".
        public void ApplyOverheadLabel()
        {
            TMP_Text overlay = FindOverlay();
            if (overlay != null)
            {
                var monster = GetComponent<Monster>();
                // Level 0 when no level component exists yet, as in edit-mode previews.
                int level = monster != null && monster.level != null ? monster.level.current : 0;
                overlay.text = OverheadLine(DisplayName, level);
            }
        }

        public void CompactOverlay()
        {
            TMP_Text overlay = FindOverlay();
            if (overlay == null) return;
            overlay.fontSize = NameFontSize;
            overlay.fontStyle = FontStyles.Normal;
            overlay.alignment = TextAlignmentOptions.Center;
            overlay.enableWordWrapping = false;
            overlay.overflowMode = TextOverflowModes.Overflow;
            overlay.color = new Color(0.96f, 0.94f, 0.86f, 1f);
            overlay.raycastTarget = false;
            overlay.rectTransform.sizeDelta = NameRect;
            WTPlayerOverhead.ApplyOutline(overlay);
        }

        private TMP_Text FindOverlay()
        {
            if (cachedOverlay == null)
            {
                // Searches inactive children too, so a hidden overlay is still found; only the
                // first "NameOverlay" is cached.
                cachedOverlay = GetComponentsInChildren<TMP_Text>(true).FirstOrDefault(candidate => candidate.gameObject.name == "NameOverlay");
            }
            return cachedOverlay;
        }

        private void LateUpdate()
        {
            RefreshOverhead(Camera.main);
        }

        // Present the overhead name from the local player's state. It is shown
        // per the enemy nameplate setting, e.g. when targeted, or when an
        // attackable monster is within combat range.
        public void RefreshOverhead(Camera view)
        {
            TMP_Text overlay = FindOverlay();
            if (overlay == null || view == null) return;
            Transform rotator = overlay.transform.parent;
            if (rotator == null) return;

            Monster monster = cachedMonster;
            if (monster == null) cachedMonster = monster = GetComponent<Monster>();
            Player player = Player.localPlayer;
            // The pending next target wins over the displayed one, so the name turns red as soon
            // as a click lands.
            bool selected = player != null && monster != null && (player.nextTarget ?? player.DisplayedTarget) == monster;
            // Measured from the camera, not the local player, so the 24-unit cutoff follows what
            // the viewer sees.
            float distance = UnityEngine.Vector3.Distance(view.transform.position, transform.position);
            int mode = WTEnemyNameplates.CurrentMode;
            // Only nameplate modes 2 and above treat an attackable monster in range as worth
            // labelling; lower modes rely on targeting alone.
            bool combatHostile = mode >= 2
                && distance <= 24f
                && player != null && monster != null && player.CanAttack(monster);
            // A dead monster never shows a name, whatever the setting.
            bool show = monster != null && monster.health != null && monster.health.current > 0
                && WTEnemyNameplates.ShowName(mode, selected, combatHostile, distance,
                    24f);
            overlay.enabled = show;
            if (!show) return;

            int level = monster.level != null ? monster.level.current : 0;
            string expected = OverheadLine(DisplayName, level);
            // Assign only on change, since writing TMP text forces a mesh rebuild every frame.
            if (overlay.text != expected) overlay.text = expected;
            // Red while targeted; muted warm cream otherwise.
            overlay.color = selected ? new Color(1f, 0.23f, 0.19f, 1f)
                : new Color(0.92f, 0.8f, 0.75f, 0.92f);
            // Scale is measured to the label itself, not the root, and capped at 1.12 so close-up
            // names do not balloon.
            float scale = WTPlayerOverhead.DistanceScale(UnityEngine.Vector3.Distance(view.transform.position, overlay.transform.position));
            if (scale > 1.12f) scale = 1.12f;
            rotator.localScale = UnityEngine.Vector3.one * scale;
            // Re-anchor every frame to the body top of the model that is
            // currently active, with a fixed clearance above it.
            float top = this.BodyTop();
            UnityEngine.Vector3 p = rotator.localPosition;
            rotator.localPosition = new UnityEngine.Vector3(p.x, top + ClearanceAboveBody, p.z);
        }

        public const float ClearanceAboveBody = 0.34f;

        // Height of the body top above the root: the tallest enabled skinned
        // renderer whose bounds centre lies near this monster's root. Heights
        // are capped at 8 units, scaled up by the variant presentation scale.
        // Falls back to the root collider, then to a default height.
        private float BodyTop()
        {
            float top = 0f;
            bool found = false;
            float maximumHeight = 8f;
            var presentation = this.GetComponent<WTMonsterVariantPresentation>();
            // Enlarged variants get a proportionally higher cap; shrunken ones keep 8.
            if (presentation != null) maximumHeight *= UnityEngine.Mathf.Max(1f, presentation.AppliedScale);
            // Inactive children are included, but disabled renderers are skipped so only the
            // visible model counts.
            foreach (var sk in this.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (sk == null || !sk.enabled) continue;
                // Renderers whose centre lies far from the root, such as detached effects, are
                // ignored.
                if (UnityEngine.Vector3.Distance(sk.bounds.center, this.transform.position) > maximumHeight) continue;
                float h = sk.bounds.max.y - this.transform.position.y;
                // Heights under 0.05 are treated as flat or buried meshes and skipped.
                if (h < 0.05f || h > maximumHeight) continue;
                if (!found || h > top) { top = h; found = true; }
            }
            if (found) return top;
            var col = this.GetComponent<UnityEngine.Collider>();
            if (col != null)
            {
                float h = col.bounds.max.y - this.transform.position.y;
                // The collider fallback keeps the fixed 8 cap regardless of variant scale.
                if (h > 0.2f && h < 8f) return h;
            }
            return 1.4f;
        }

        public bool TryOverlayAnchorLocalPosition(out UnityEngine.Vector3 position)
        {
            position = UnityEngine.Vector3.zero;
            TMP_Text overlay = FindOverlay();
            if (overlay == null || overlay.transform.parent == null) return false;
            // Given in this monster's local space so the health bar can use it directly as its own
            // local position.
            position = this.transform.InverseTransformPoint(overlay.transform.parent.position);
            return true;
        }

        // Resolve a monster's overhead name for floating text / chat. Falls back
        // to the entity's own name so nothing ever reads as null.
        public static string For(Entity entity)
        {
            var nameplate = entity != null ? entity.GetComponent<MonsterDisplayName>() : null;
            // A null entity yields an empty string rather than null.
            return nameplate != null ? nameplate.DisplayName : (entity != null ? entity.name : string.Empty);
        }
    }
}

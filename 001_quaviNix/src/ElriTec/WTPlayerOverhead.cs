/*
 * Restyles a player's name overlay every frame, adds a muted guild line under it and a world-space
 * health bar, and scales the name group by camera distance, changing only client-side display
 * objects. Ensure attaches at most one instance per Player and records the Player's instance ID in
 * a static set, which OnDestroy clears. LateUpdate does the work in order: it compacts and
 * outlines the name, places it once over the skinned meshes, builds the guild line and health bar
 * on first need, then updates the guild text, bar visibility, fill and facing. PresentPreview runs
 * the same setup with supplied guild text and a fixed bar visibility.
 */
using UnityEngine;
using TMPro;
using quaviNix;

namespace ElriTec
{
    /// <summary>
    /// Polishes remote-player overheads without touching synchronized Player state:
    /// a readable name-only first line, a guild line underneath, a thin green
    /// health bar, and distance-based scaling. It owns only client-side UI.
    /// </summary>
    public sealed class WTPlayerOverhead : MonoBehaviour
    {
        /// <summary>
        /// The stored int picks one of the three modes below; LateUpdate reads it every frame and
        /// uses HpWhenTargeted when the key is unset.
        /// </summary>
        public const string HpPrefsKey = "WT_PlayerOverheadHp";
        public const int HpNever = 0;
        public const int HpWhenTargeted = 1;
        public const int HpAlways = 2;

        /// <summary>
        /// The camera distance at which DistanceScale returns 1; nearer plates shrink and farther
        /// ones grow, within its clamp.
        /// </summary>
        public const float GameplayDistance = 12.5f;
        public const float GameplayFov = 45f;
        /// <summary>
        /// CapHeight multiplies a font size by this, so NameFontSize 3.05 gives about 0.234 m.
        /// </summary>
        public const float CapMetersPerFontUnit = 0.0767f;
        public const float NameFontSize = 3.05f;
        // Guild line is deliberately smaller and muted — affiliation context,
        // not headline metadata.
        public const float GuildFontSize = 1.85f;
        /// <summary>
        /// CompactName gives this size to the name overlay rect; the guild line reuses the width
        /// with a height of 0.32.
        /// </summary>
        public static readonly Vector2 NameRect = new(3.6f, 0.46f);
        /// <summary>
        /// Health bar rect in canvas units; with the bar's 0.01 scale this becomes 0.7 by 0.04
        /// world units.
        /// </summary>
        public const float HealthWidth = 70f;
        public const float HealthHeight = 4f;

        /// <summary>
        /// Instance IDs of Players already passed to Ensure, shared by all instances, so repeat
        /// calls return before any GetComponent lookup; OnDestroy removes the owner's ID.
        /// </summary>
        static readonly System.Collections.Generic.HashSet<int> Ensured = new();

        Player player;
        TextMeshPro guildLine;
        UnityEngine.UI.Image healthFill;
        GameObject healthBar;
        /// <summary>
        /// Taken from Camera.main and looked up again on any frame where it is still null.
        /// </summary>
        Camera clientCamera;
        /// <summary>
        /// Set once SettleNameHeight has placed the name group; until then every call tries the
        /// placement again.
        /// </summary>
        bool nameSettled;

        public static void Ensure(Player owner)
        {
            // Add returns false for an ID already in the set, so only the first call for a Player
            // reaches the component check.
            if (owner == null || !Ensured.Add(owner.GetInstanceID())) return;
            // A component that is already present is kept, so a Player never carries two of these.
            if (owner.GetComponent<WTPlayerOverhead>() == null)
                owner.gameObject.AddComponent<WTPlayerOverhead>();
        }

        void Awake()
        {
            player = GetComponent<Player>();
        }

        void OnDestroy()
        {
            if (player != null) Ensured.Remove(player.GetInstanceID());
        }

        void LateUpdate()
        {
            // Without a name overlay there is nothing to anchor to, so the guild line, health bar
            // and scaling all wait for a later frame.
            if (player == null || player.nameOverlay == null) return;
            CompactName(player.nameOverlay);
            ApplyOutline(player.nameOverlay);
            // Lift the name plate clear of the character's current silhouette.
            SettleNameHeight();
            EnsureGuildLine();

            // A blank or whitespace guild name gives empty text, which hides the line; a guild
            // "Ash" shows as "<Ash>".
            string guild = player.guild != null ? player.guild.PublicClanName() : "";
            string guildText = string.IsNullOrWhiteSpace(guild)
                ? "" : "<" + guild + ">";
            if (guildLine != null)
            {
                guildLine.text = guildText;
                guildLine.gameObject.SetActive(guildText.Length > 0);
            }

            // The guild line's active state is set above before HealthPosition runs, so the bar
            // sits 0.55 below the name when a guild shows and 0.30 below it otherwise.
            EnsureHealthBar();
            ApplyReadabilityScale();
            if (healthBar == null) return;

            int mode = PlayerPrefs.GetInt(HpPrefsKey, HpWhenTargeted);
            Player local = Player.localPlayer;
            bool targeted = local != null && local.DisplayedTarget == player;
            // HpAlways shows the bar on everyone, HpWhenTargeted only when the local player's
            // displayed target is this player, and HpNever or any other stored value never shows
            // it.
            bool show = mode == HpAlways || (mode == HpWhenTargeted && targeted);
            // The bar also hides when health is missing or current health is zero or below.
            healthBar.SetActive(show && player.health != null && player.health.current > 0);
            healthBar.transform.localPosition = HealthPosition();
            // The bar is inactive whenever health is null, so the activeSelf test keeps health
            // from being read; a max of zero or less returns before the division.
            if (!healthBar.activeSelf || healthFill == null || player.health.max <= 0) return;

            // Example: 45 of 60 health gives 0.75, so an anchorMax.x of 0.75 stretches the fill
            // over the left three quarters of the background.
            float pct = Mathf.Clamp01((float)player.health.current / player.health.max);
            healthFill.rectTransform.anchorMax = new Vector2(pct, 1f);

            // Keep the plate camera-facing without moving the player's world plate.
            if (clientCamera == null) clientCamera = Camera.main;
            // Copying the camera's forward, rather than looking at the camera, keeps every bar
            // parallel to the view plane.
            if (clientCamera != null) healthBar.transform.forward = clientCamera.transform.forward;
        }

        public static float CapHeight(float fontSize)
        {
            return fontSize * CapMetersPerFontUnit;
        }

        // Vertical pixels -> world meters for a perspective camera.
        public static float WorldHeightForPixels(
            float pixels,
            float distance,
            float verticalFov,
            float screenHeight
        )
        {
            float halfRadians = verticalFov * 0.5f * Mathf.Deg2Rad;
            // Example: 20 px at 12.5 m with a 45° FOV on a 1080 px screen gives
            // 20·2·12.5·0.414/1080 ≈ 0.19 m. Distance is floored at 0.01 and screen height at 1,
            // so zero inputs do not collapse or divide by zero.
            return pixels * 2f * Mathf.Max(0.01f, distance) * Mathf.Tan(halfRadians)
                / Mathf.Max(1f, screenHeight);
        }

        public static float DistanceScale(float distance)
        {
            // Example: 6.25 m gives 0.5, 25 m would give 2 but clamps to 1.6, and 2 m rises to the
            // 0.32 floor.
            return Mathf.Clamp(distance / GameplayDistance, 0.32f, 1.6f);
        }

        void ApplyReadabilityScale()
        {
            if (clientCamera == null) clientCamera = Camera.main;
            if (clientCamera == null || player.nameOverlay == null) return;
            // Distance is measured to the name overlay, not to the player root.
            float scale = DistanceScale(
                Vector3.Distance(clientCamera.transform.position, player.nameOverlay.transform.position));
            Transform nameGroup = player.nameOverlay.transform.parent;
            // Scaling the overlay's parent moves the name, a guild line cloned under the same
            // parent, and the health bar that EnsureHealthBar parents there, all together.
            if (nameGroup != null) nameGroup.localScale = Vector3.one * scale;
            // Called again because the name group may not have been placed yet.
            SettleNameHeight();
            // A guild line in its own container is scaled separately.
            if (guildLine != null && guildLine.transform.parent != null
                && guildLine.transform.parent != nameGroup
                && guildLine.transform.parent != transform)
                guildLine.transform.parent.localScale = Vector3.one * scale;
        }

        // Places the name group just above the highest skinned mesh of this
        // character, ignoring renderers that are far away or implausibly low/high.
        // Renderer.bounds is world space.
        void SettleNameHeight()
        {
            // Once placed, the height is never computed again.
            if (nameSettled || player == null || player.nameOverlay == null) return;
            Transform nameGroup = player.nameOverlay.transform.parent;
            // When the overlay hangs directly off the player root, moving its group would move the
            // player itself, so placement is skipped.
            if (nameGroup == null || nameGroup == transform) return; // shared fallback

            float topAboveRoot = 0f;
            bool any = false;
            // Inactive children are included; the enabled test below then drops disabled
            // renderers.
            foreach (SkinnedMeshRenderer smr in GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (smr == null || !smr.enabled
                    || Vector3.Distance(smr.bounds.center, transform.position) > 4f) continue;
                float top = smr.bounds.max.y - transform.position.y;
                // Only tops between 0.4 and 3.2 above the root are kept; for example, a bounds max
                // of 1.85 with the root at 0 gives 1.85.
                if (top < 0.4f || top > 3.2f) continue;
                if (!any || top > topAboveRoot) { topAboveRoot = top; any = true; }
            }
            if (!any) return; // clothing/avatar still settling; retry next frame

            // Continuing the example, the group target is 2.19; a position already within 0.04 of
            // it is left alone.
            float groupY = topAboveRoot + 0.34f;
            Vector3 p = nameGroup.localPosition;
            if (Mathf.Abs(p.y - groupY) > 0.04f)
                nameGroup.localPosition = new Vector3(p.x, groupY, p.z);
            nameSettled = true;
        }

        void EnsureGuildLine()
        {
            // Built only once; a missing overlay or parent makes a later frame try again.
            if (guildLine != null || player.nameOverlay == null) return;
            Transform parent = player.nameOverlay.transform.parent;
            if (parent == null) return;

            // Reuse an existing guild line child if there is one; otherwise
            // clone the name overlay.
            Transform existing = FindNamed(parent, "GuildOverlay");
            if (existing == null) existing = FindNamed(parent, "WT_GuildLine");
            if (existing == null) existing = FindNamed(transform, "GuildOverlay");
            if (existing == null) existing = FindNamed(transform, "WT_GuildLine");
            GameObject go = existing != null
                ? existing.gameObject
                : Instantiate(player.nameOverlay.gameObject, parent);
            // A reused line is renamed GuildOverlay even when it was found as WT_GuildLine.
            go.name = existing != null ? "GuildOverlay" : "WT_GuildLine";
            guildLine = go.GetComponent<TextMeshPro>();
            if (guildLine == null) return;
            guildLine.fontSize = GuildFontSize;
            guildLine.fontStyle = FontStyles.Normal;
            guildLine.alignment = TextAlignmentOptions.Center;
            guildLine.enableWordWrapping = false;
            guildLine.color = new Color(0.72f, 0.78f, 0.84f, 0.92f);
            guildLine.raycastTarget = false;
            ApplyOutline(guildLine);

            RectTransform rt = guildLine.rectTransform;
            rt.sizeDelta = new Vector2(NameRect.x, 0.32f);
            // A freshly cloned line always takes this branch, because it is created under the name
            // overlay's parent.
            if (guildLine.transform.parent == player.nameOverlay.transform.parent)
            {
                // Shared overlay: keep the guild line locked 0.34 m below the name line.
                rt.anchoredPosition = player.nameOverlay.rectTransform.anchoredPosition
                    + new Vector2(0f, -0.34f);
            }
            else if (guildLine.transform.parent != null && guildLine.transform.parent != transform)
            {
                // Own overlay container directly below the name group.
                Vector3 pp = player.nameOverlay.transform.parent.localPosition;
                guildLine.transform.parent.localPosition =
                    new Vector3(pp.x, pp.y - 0.42f, pp.z);
            }
        }

        // Shows the overhead with a given guild text and health visibility,
        // without a live guild or health state.
        public void PresentPreview(string guildText, bool showHealth)
        {
            // The Player is looked up here as well in case the field is still unset when this is
            // called.
            if (player == null) player = GetComponent<Player>();
            if (player == null || player.nameOverlay == null) return;
            CompactName(player.nameOverlay);
            ApplyOutline(player.nameOverlay);
            SettleNameHeight();
            // The preview writes the GameObject's own name into the overlay; LateUpdate never sets
            // the name text.
            player.nameOverlay.text = player.name;
            EnsureGuildLine();
            if (guildLine != null)
            {
                // Null guild text counts as empty, which hides the guild line.
                guildLine.text = guildText ?? "";
                guildLine.gameObject.SetActive(guildLine.text.Length > 0);
            }
            EnsureHealthBar();
            if (healthBar != null)
            {
                // Only visibility and position follow the flag; the fill is left as it is.
                healthBar.SetActive(showHealth);
                healthBar.transform.localPosition = HealthPosition();
            }
        }

        /// <summary>
        /// Each call overwrites size, weight, alignment, wrapping and rect with the name defaults;
        /// a null overlay is ignored.
        /// </summary>
        public static void CompactName(TextMeshPro overlay)
        {
            if (overlay == null) return;
            overlay.fontSize = NameFontSize;
            overlay.fontStyle = FontStyles.Bold;
            overlay.alignment = TextAlignmentOptions.Center;
            overlay.enableWordWrapping = false;
            overlay.raycastTarget = false;
            overlay.rectTransform.sizeDelta = NameRect;
        }

        public static void ApplyOutline(TMP_Text overlay)
        {
            // Outline settings go through the font material, so an overlay without a font or
            // shared material is left unchanged.
            if (overlay == null || overlay.font == null || overlay.fontSharedMaterial == null) return;
            overlay.outlineColor = new Color(0f, 0f, 0f, 0.92f);
            overlay.outlineWidth = 0.18f;
        }

        Vector3 HealthPosition()
        {
            // This reads the guild line's own active flag, so the result depends on the guild line
            // being updated first.
            float guildOffset = guildLine != null && guildLine.gameObject.activeSelf ? 0.55f : 0.30f;
            // The offset is taken from the overlay's local position; the bar shares the overlay's
            // parent when it has one, so both are in the same local space.
            return player.nameOverlay.transform.localPosition
                + new Vector3(0f, -guildOffset, 0f);
        }

        static Transform FindNamed(Transform root, string childName)
        {
            if (root == null) return null;
            // Inactive descendants are searched too, and the first match in hierarchy order is
            // returned.
            TextMeshPro[] groups = root.GetComponentsInChildren<TextMeshPro>(true);
            for (int i = 0; i < groups.Length; i++)
                if (groups[i].gameObject.name == childName) return groups[i].transform;
            return null;
        }

        void EnsureHealthBar()
        {
            if (healthBar != null || player.nameOverlay == null) return;
            // The player root is the fallback parent when the overlay has none.
            Transform parent = player.nameOverlay.transform.parent != null
                ? player.nameOverlay.transform.parent : transform;

            healthBar = new GameObject("WT_PlayerHealth", typeof(RectTransform), typeof(Canvas));
            // The bar takes the player's layer, so cameras that cull by layer treat the bar like
            // the character.
            healthBar.layer = gameObject.layer;
            // Passing false keeps local values, so the local position set next is relative to the
            // new parent.
            healthBar.transform.SetParent(parent, false);
            healthBar.transform.localPosition = HealthPosition();
            // 70 px at 0.01 m per pixel gives a 0.7 m bar.
            healthBar.transform.localScale = Vector3.one * 0.01f;
            // A world-space canvas places the bar in the scene at the overlay, not in screen
            // space.
            healthBar.GetComponent<Canvas>().renderMode = RenderMode.WorldSpace;
            ((RectTransform)healthBar.transform).sizeDelta = new Vector2(HealthWidth, HealthHeight);

            GameObject back = new GameObject("Background", typeof(RectTransform), typeof(UnityEngine.UI.Image));
            back.transform.SetParent(healthBar.transform, false);
            UnityEngine.UI.Image backImage = back.GetComponent<UnityEngine.UI.Image>();
            backImage.color = new Color(0.05f, 0.05f, 0.05f, 0.80f);
            backImage.raycastTarget = false;
            RectTransform backRT = backImage.rectTransform;
            // Stretch anchors with zero offsets make the background cover the whole 70×4 rect.
            backRT.anchorMin = Vector2.zero;
            backRT.anchorMax = Vector2.one;
            backRT.offsetMin = Vector2.zero;
            backRT.offsetMax = Vector2.zero;

            GameObject fill = new GameObject("Fill", typeof(RectTransform), typeof(UnityEngine.UI.Image));
            fill.transform.SetParent(healthBar.transform, false);
            healthFill = fill.GetComponent<UnityEngine.UI.Image>();
            healthFill.color = new Color(0.20f, 0.75f, 0.28f, 0.95f);
            healthFill.raycastTarget = false;
            RectTransform fillRT = healthFill.rectTransform;
            // The fill starts at full width; LateUpdate shrinks anchorMax.x to the health
            // fraction, so the fill stays pinned to the left edge.
            fillRT.anchorMin = Vector2.zero;
            fillRT.anchorMax = Vector2.one;
            fillRT.offsetMin = Vector2.zero;
            fillRT.offsetMax = Vector2.zero;
            fillRT.pivot = new Vector2(0f, 0.5f);
        }
    }
}

/*
 * Builds unit frames in code and keeps them in sync with game state, for the player, a target or a
 * focused unit. Create assembles the RectTransform tree of panels, bars, labels and buttons and
 * stores the pieces in the public fields. The Refresh methods then fill those pieces from a
 * Player, Entity or Pet and hide or show optional rows. ApplyChrome and the Layout helpers resize
 * the frame and stack the social row, aura strip, target-of-target box and pet box around it from
 * one shared set of height constants. Distance to a monster target is redrawn only when the target
 * changes or a short unscaled-time interval has passed.
 */
using System;
using System.Globalization;
using Mirror;
using quaviNix;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.Rendering;
using UnityEngine.UI;
using TMPro;

namespace ElriTec
{
/// <summary>
/// Only the Create factory fills the public fields; a frame placed any other way needs them
/// assigned before any Refresh call, since the refresh paths use nameText, healthFill and
/// resourceRow without null checks.
/// </summary>
public sealed class WTUnitFrameView : MonoBehaviour
{
    /// <summary>
    /// FrameWidth is the outer width; the inner panel is 2 units narrower (226) and the bars 214,
    /// so a border shows on every side.
    /// </summary>
    public const float FrameWidth = 228f;
    public const float HealthHeight = 18f;
    public const float ResourceHeight = 18f;
    /// <summary>
    /// ChromeHeight adds these spacings up, and the health and resource bar positions in Create
    /// (-22 and -43) are the same sums written as literals, so the two must be changed together.
    /// </summary>
    private const float ChromeTop = 4f, NameHeight = 16f, NameToHealth = 2f, HealthToResource = 3f, ChromeBottom = 4f, OutsideGap = 2f;
    private const float SocialHeight = 16f;
    /// <summary>
    /// DistanceUpdateInterval of 0.2 seconds allows at most five distance recalculations per second
    /// for an unchanged target.
    /// </summary>
    private const float DistanceWidth = 36f, DistanceHeight = 13f, DistanceGap = 4f, DistanceUpdateInterval = 0.2f;
    /// <summary>
    /// One white sprite shared by every frame and every bar; it is created lazily by FillSprite.
    /// </summary>
    private static Sprite fillSprite;

    public WTUnitFrameKind kind;
    public RectTransform rootRect, innerRect;
    public Image background, healthFill, resourceFill;
    public Text nameText, healthText, resourceText;
    public GameObject distanceBox;
    public Text distanceText;
    public GameObject resourceRow, socialRow;
    public Button tradeButton, guildInviteButton, partyInviteButton;
    public WTUnitFrameDragHandle overlay;
    public WTUnitFrameContextTrigger contextTrigger;
    public WTUnitAuraStrip auraStrip;
    public WTAttachedUnitFrame totFrame, petFrame;
    public const float TotWidth = 156f;
    /// <summary>
    /// The pet and target-of-target boxes use their own heights; LayoutPet and
    /// LayoutPlayerAuraStrip offset by PetChromeHeight and PetCommandHeight, so changing these
    /// moves the aura strip as well.
    /// </summary>
    private const float TotNameHeight = 14f, TotHealthHeight = 12f, TotChromeHeight = 36f, PetChromeHeight = 40f, PetCommandHeight = 16f;
    private int maxTargetStatusIcons = 8;
    private UIBuffSlot buffSlotPrefab;

    /// <summary>
    /// Unscaled time before which a same-target distance refresh is skipped.
    /// </summary>
    private float nextDistanceUpdate;
    private uint displayedDistanceNetId;
    /// <summary>
    /// -1 means no distance is on display; HideDistance resets to it so the next monster always
    /// gets a fresh value.
    /// </summary>
    private int displayedDistance = -1;

    /// <summary>
    /// Caps the status icon count to 1..8 before passing it to the aura strip, so 0 becomes 1 and
    /// 12 becomes 8.
    /// </summary>
    public void ConfigureStatusSource(UIBuffSlot prefab, int maximum)
    {
        buffSlotPrefab = prefab;
        maxTargetStatusIcons = Mathf.Clamp(maximum, 1, 8);
        if (auraStrip != null)
        {
            auraStrip.ConfigureTooltip(prefab);
            auraStrip.ConfigureMaximum(maxTargetStatusIcons);
        }
    }

    public void RefreshPlayer(Player player)
    {
        RefreshPlayer(player, null);
    }

    /// <summary>
    /// With null settings both bars show "current / max" without abbreviation. A null player hides
    /// the whole frame and nothing else is touched.
    /// </summary>
    public void RefreshPlayer(Player player, WTUnitFrameTextSettings textSettings)
    {
        if (player == null)
        {
            gameObject.SetActive(false);
            return;
        }

        gameObject.SetActive(true);
        nameText.text = PlayerFacingName(player);
        WTUnitFrameValueDisplayMode healthMode = textSettings != null
            ? textSettings.healthMode : WTUnitFrameValueDisplayMode.CurrentAndMax;
        WTUnitFrameValueDisplayMode resourceMode = textSettings != null
            ? textSettings.resourceMode : WTUnitFrameValueDisplayMode.CurrentAndMax;
        bool abbreviateValues = textSettings != null && textSettings.abbreviateValues;
        SetBar(healthFill, healthText, player.health, healthMode, abbreviateValues);
        // A unit whose mana maximum is 0 loses the resource row, and ApplyChrome(false) then
        // shrinks the frame from 65 to 44 units tall.
        bool showResource = HasResourcePool(player.mana);
        resourceRow.SetActive(showResource);
        if (showResource)
        {
            SetBar(resourceFill, resourceText, player.mana, resourceMode, abbreviateValues);
        }
        if (socialRow != null) socialRow.SetActive(false);
        if (auraStrip != null) auraStrip.RefreshPlayer(player);
        // The player frame never shows a distance badge, so any previous value is cleared.
        HideDistance();
        // Must run after resourceRow is toggled, because LayoutPet reads resourceRow.activeSelf
        // while ApplyChrome gets the flag directly.
        ApplyChrome(showResource);
    }

    /// <summary>
    /// Fills the small box to the right of the target frame with the target's own target; tot is
    /// shown only when it has a network identity, because a click sends that identity to
    /// CmdSetTarget.
    /// </summary>
    public void RefreshTot(Entity tot, Player player)
    {
        if (totFrame == null || totFrame.root == null) return;
        if (tot == null || tot.netIdentity == null)
        {
            totFrame.root.SetActive(false);
            return;
        }
        totFrame.root.SetActive(true);
        totFrame.nameText.text = PlayerFacingName(tot);
        SetBar(totFrame.healthFill, totFrame.healthText, tot.health);
        LayoutTot();
        // The click handler closes over this local copy; the null checks inside run at click time,
        // so a unit destroyed after the refresh makes the click do nothing.
        Entity captured = tot;
        totFrame.clickButton.onClick.SetListener(() =>
        {
            Player p = Player.localPlayer;
            if (p != null && captured != null && captured.netIdentity != null)
                p.CmdSetTarget(captured.netIdentity);
        });
    }

    public void HideTot()
    {
        if (totFrame != null && totFrame.root != null) totFrame.root.SetActive(false);
    }

    /// <summary>
    /// When there is no pet, the box is hidden but layout still runs, so the aura strip moves back
    /// up directly under the player frame.
    /// </summary>
    public void RefreshPet(Player player, Pet pet)
    {
        if (petFrame == null || petFrame.root == null) return;
        if (player == null || pet == null)
        {
            petFrame.root.SetActive(false);
            LayoutPet();
            // The resource row's current state decides the base height here, since no showResource
            // flag is passed in.
            LayoutPlayerAuraStrip(resourceRow != null && resourceRow.activeSelf);
            return;
        }
        petFrame.root.SetActive(true);
        if (petFrame.commands != null) petFrame.commands.SetActive(true);
        // Produces text such as "Wolf - Lv. 3".
        petFrame.nameText.text = string.Format("{0} - Lv. {1}", PlayerFacingName(pet), pet.level.current);
        SetBar(petFrame.healthFill, petFrame.healthText, pet.health);
        LayoutPet();
        LayoutPlayerAuraStrip(resourceRow != null && resourceRow.activeSelf);
        Pet captured = pet;
        petFrame.clickButton.onClick.SetListener(() =>
        {
            Player p = Player.localPlayer;
            if (p != null && captured != null && captured.netIdentity != null)
                p.CmdSetTarget(captured.netIdentity);
        });
        if (petFrame.autoAttackButton != null)
        {
            Text t = petFrame.autoAttackButton.GetComponentInChildren<Text>();
            // Bold caption marks a behaviour that is on; clicking sends the opposite of the pet's
            // current flag, so the button toggles.
            if (t != null) t.fontStyle = pet.autoAttack ? FontStyle.Bold : FontStyle.Normal;
            petFrame.autoAttackButton.onClick.SetListener(() => { if (captured != null) captured.CmdSetAutoAttack(!captured.autoAttack); });
        }
        if (petFrame.defendButton != null)
        {
            Text t = petFrame.defendButton.GetComponentInChildren<Text>();
            if (t != null) t.fontStyle = pet.defendOwner ? FontStyle.Bold : FontStyle.Normal;
            petFrame.defendButton.onClick.SetListener(() => { if (captured != null) captured.CmdSetDefendOwner(!captured.defendOwner); });
        }
        if (petFrame.unsummonButton != null)
        {
            petFrame.unsummonButton.onClick.SetListener(() =>
            {
                Player p = Player.localPlayer;
                // Unsummon goes through the local player's pet control rather than the pet, and
                // only when CanUnsummon allows it at click time.
                if (p != null && p.petControl.CanUnsummon()) p.petControl.CmdUnsummon();
            });
        }
    }

    /// <summary>
    /// Turns off the commands panel as well as the box, because the commands panel is a sibling
    /// under the frame root and does not hide with it.
    /// </summary>
    public void HidePet()
    {
        if (petFrame == null) return;
        if (petFrame.root != null) petFrame.root.SetActive(false);
        if (petFrame.commands != null) petFrame.commands.SetActive(false);
        LayoutPet();
        LayoutPlayerAuraStrip(resourceRow != null && resourceRow.activeSelf);
    }

    /// <summary>
    /// Shows only a label with an empty health bar and no value text, at the short 44-unit height,
    /// with no resource row, social row, auras or distance.
    /// </summary>
    public void RefreshUnlockedPlaceholder(string label)
    {
        gameObject.SetActive(true);
        nameText.text = label;
        healthFill.fillAmount = 0f;
        healthText.text = "";
        if (resourceRow != null) resourceRow.SetActive(false);
        if (socialRow != null) socialRow.SetActive(false);
        if (auraStrip != null) auraStrip.Hide();
        HideDistance();
        ApplyChrome(false);
    }

    public void RefreshTarget(Player player, Entity displayEntity)
    {
        RefreshTarget(player, displayEntity, null);
    }

    public void RefreshTarget(
        Player player,
        Entity displayEntity,
        WTUnitFrameTextSettings textSettings)
    {
        // Passing nulls to the aura strip lets it clear its icons while the frame is hidden.
        if (player == null || displayEntity == null)
        {
            gameObject.SetActive(false);
            HideDistance();
            auraStrip?.Refresh(null, null);
            return;
        }

        gameObject.SetActive(true);
        // Monsters get their level appended, e.g. "Forest Wolf - Lv. 7"; players and other
        // entities show only the name.
        nameText.text = displayEntity is Monster
            ? $"{PlayerFacingName(displayEntity)} - Lv. {displayEntity.level.current}"
            : PlayerFacingName(displayEntity);
        WTUnitFrameValueDisplayMode healthMode = textSettings != null
            ? textSettings.healthMode : WTUnitFrameValueDisplayMode.CurrentAndMax;
        WTUnitFrameValueDisplayMode resourceMode = textSettings != null
            ? textSettings.resourceMode : WTUnitFrameValueDisplayMode.CurrentAndMax;
        bool abbreviateValues = textSettings != null && textSettings.abbreviateValues;
        // Distance is refreshed before the bars; RefreshDistance hides the badge itself for
        // non-monsters or self-targeting.
        RefreshDistance(player, displayEntity);
        SetBar(healthFill, healthText, displayEntity.health, healthMode, abbreviateValues);
        bool showResource = HasResourcePool(displayEntity.mana);
        resourceRow.SetActive(showResource);
        if (showResource)
        {
            SetBar(
                resourceFill,
                resourceText,
                displayEntity.mana,
                resourceMode,
                abbreviateValues);
        }

        // Targeting yourself hides the trade and invite row; any other target goes through
        // RefreshSocialActions, which shows the row only for players.
        if (displayEntity == player)
        {
            if (socialRow != null) socialRow.SetActive(false);
        }
        else
        {
            RefreshSocialActions(player, displayEntity);
        }
        RefreshAuras(player, displayEntity);
        ApplyChrome(showResource);
    }

    public void RefreshObserved(Entity entity)
    {
        RefreshObserved(entity, null);
    }

    /// <summary>
    /// Same bar and name logic as RefreshTarget but without a local player: no distance badge and
    /// no social row, and auras are read against Player.localPlayer.
    /// </summary>
    public void RefreshObserved(Entity entity, WTUnitFrameTextSettings textSettings)
    {
        if (entity == null)
        {
            gameObject.SetActive(false);
            auraStrip?.Refresh(null, null);
            return;
        }

        gameObject.SetActive(true);
        nameText.text = entity is Monster
            ? $"{PlayerFacingName(entity)} - Lv. {entity.level.current}"
            : PlayerFacingName(entity);
        WTUnitFrameValueDisplayMode healthMode = textSettings != null
            ? textSettings.healthMode : WTUnitFrameValueDisplayMode.CurrentAndMax;
        WTUnitFrameValueDisplayMode resourceMode = textSettings != null
            ? textSettings.resourceMode : WTUnitFrameValueDisplayMode.CurrentAndMax;
        bool abbreviateValues = textSettings != null && textSettings.abbreviateValues;
        SetBar(healthFill, healthText, entity.health, healthMode, abbreviateValues);
        bool showResource = HasResourcePool(entity.mana);
        resourceRow.SetActive(showResource);
        if (showResource)
        {
            SetBar(
                resourceFill,
                resourceText,
                entity.mana,
                resourceMode,
                abbreviateValues);
        }
        if (socialRow != null) socialRow.SetActive(false);
        HideDistance();
        RefreshAuras(Player.localPlayer, entity);
        ApplyChrome(showResource);
    }

    /// <summary>
    /// Places a 36 by 13 badge with its top 5.5 units below the inner panel's top and its centre 89
    /// units right of centre; the target's name label is narrowed and shifted left in Create to
    /// leave room for it.
    /// </summary>
    private void BuildDistanceBadge(Transform parent)
    {
        float badgeLeft = 107f - 18f;
        float badgeTop = -5.5f;
        distanceBox = Panel(
            "Distance", parent, Vector2.zero, new Vector2(DistanceWidth, DistanceHeight),
            new Color(0.015f, 0.020f, 0.025f, 0.72f));
        TopAlign(
            distanceBox.transform as RectTransform,
            new Vector2(badgeLeft, badgeTop), new Vector2(DistanceWidth, DistanceHeight));

        // The label is stretched over the whole badge by the anchor lines below, so its zero
        // position and size are overwritten.
        distanceText = Label(distanceBox.transform, "Text", "", 9,
                             Vector2.zero, Vector2.zero, TextAnchor.MiddleCenter);
        distanceText.rectTransform.anchorMin = Vector2.zero;
        distanceText.rectTransform.anchorMax = Vector2.one;
        distanceText.rectTransform.sizeDelta = Vector2.zero;
        distanceText.color = new Color(0.86f, 0.89f, 0.91f, 1f);
        // Starts hidden; only RefreshDistance shows it, and only for a monster target.
        distanceBox.SetActive(false);
    }

    /// <summary>
    /// Hides the badge unless the target is a Monster other than the player. The badge is made
    /// visible before the throttle check, so a newly shown badge appears even on a tick that does
    /// no recalculation.
    /// </summary>
    private void RefreshDistance(Player player, Entity target)
    {
        if (distanceBox == null || distanceText == null) return;
        if (player == null || !(target is Monster) || target == player)
        {
            HideDistance();
            return;
        }
        if (!distanceBox.activeSelf) distanceBox.SetActive(true);
        uint targetNetId = target.netId;
        bool targetChanged = targetNetId != displayedDistanceNetId;
        // For an unchanged target this returns until 0.2 seconds of unscaled time have passed, so
        // pausing or slowing game time does not freeze the counter.
        if (!targetChanged && Time.unscaledTime < nextDistanceUpdate) return;
        nextDistanceUpdate = Time.unscaledTime + DistanceUpdateInterval;

        // Horizontal distance between the two transforms (x and z only).
        Vector3 offset = target.transform.position - player.transform.position;
        // Height is ignored: an offset of (3, 10, 4) gives sqrt(9 + 16) = 5 and shows "5m",
        // however far apart the two are vertically.
        int distance = Mathf.RoundToInt(
            Mathf.Sqrt(offset.x * offset.x + offset.z * offset.z));
        displayedDistanceNetId = targetNetId;

        // Swapping targets always repaints the badge immediately, even when
        // the incoming monster is at the same whole-unit distance.  The timer
        // still limits refreshes for the same target to a few updates per
        // second.
        if (!targetChanged && distance == displayedDistance) return;

        displayedDistance = distance;
        distanceText.text = distance + "m";
    }

    /// <summary>
    /// Clears both the last netId and the last value so that showing the same monster again always
    /// repaints the text.
    /// </summary>
    private void HideDistance()
    {
        if (distanceBox != null) distanceBox.SetActive(false);
        displayedDistance = -1;
        displayedDistanceNetId = 0;
    }

    /// <summary>
    /// The aura strip is optional; frames built without one skip aura work.
    /// </summary>
    private void RefreshAuras(Player player, Entity entity)
    {
        if (auraStrip == null) return;
        auraStrip.Refresh(player, entity);
    }

    /// <summary>
    /// The row is shown only for Player targets. Trade is always visible there; clan and party
    /// invites are visible but greyed out when their checks fail, and the clan button is hidden
    /// when the local player has no guild.
    /// </summary>
    private void RefreshSocialActions(Player player, Entity target)
    {
        if (socialRow == null) return;
        bool isPlayerTarget = target is Player;
        socialRow.SetActive(isPlayerTarget);
        if (!isPlayerTarget) return;

        // One distance is shared by the clan and party range checks so both buttons agree on
        // whether the target is close enough.
        float distance = Utils.ClosestDistance(player, target);

        tradeButton.gameObject.SetActive(true);
        tradeButton.interactable = player.trading.CanStartTradeWith(target);
        tradeButton.onClick.SetListener(() => { player.trading.CmdSendRequest(); });

        Player otherPlayer = target as Player;
        if (otherPlayer != null && player.guild.InGuild())
        {
            guildInviteButton.gameObject.SetActive(true);
            // Clan invite needs all four: the other player does not show a public clan, the guild
            // rules allow this inviter and invitee, the risky-action cooldown has passed on
            // network time, and the target is within interaction range.
            guildInviteButton.interactable =
                !otherPlayer.guild.ShowsPublicClan() &&
                player.guild.guild.CanInvite(player.name, target.name) &&
                NetworkTime.time >= player.nextRiskyActionTime &&
                distance <= player.interactionRange;
            guildInviteButton.onClick.SetListener(() => { player.guild.CmdInviteTarget(); });
        }
        else guildInviteButton.gameObject.SetActive(false);

        if (target is Player playerTarget)
        {
            partyInviteButton.gameObject.SetActive(true);
            // Party invite needs room in the inviter's party (or no party yet), a target outside
            // any party, the same cooldown and the same range.
            partyInviteButton.interactable =
                (!player.party.InParty() || !player.party.party.IsFull()) &&
                (!playerTarget.party.InParty() &&
                NetworkTime.time >= player.nextRiskyActionTime &&
                distance <= player.interactionRange);
            // The invite names the target, so the handler uses target.name as captured at the time
            // of this refresh.
            partyInviteButton.onClick.SetListener(() => { player.party.CmdInvite(target.name); });
        }
        else partyInviteButton.gameObject.SetActive(false);
    }

    /// <summary>
    /// Prefers the first component in GetComponents order that implements IEntityDisplayName with a
    /// non-blank DisplayName. Otherwise it uses the GameObject name, dropping the "(Clone)" suffix
    /// Unity adds to instantiated objects and turning underscores into spaces, so
    /// "Forest_Wolf(Clone)" becomes "Forest Wolf". A null target gives an empty string.
    /// </summary>
    public static string PlayerFacingName(Entity target)
    {
        if (target == null) return string.Empty;
        foreach (MonoBehaviour behaviour in target.GetComponents<MonoBehaviour>())
        {
            if (behaviour is IEntityDisplayName localized &&
                !string.IsNullOrWhiteSpace(localized.DisplayName))
                return localized.DisplayName;
        }
        string n = target.name;
        if (n.EndsWith("(Clone)")) n = n.Substring(0, n.Length - "(Clone)".Length).TrimEnd();
        return n.Replace('_', ' ');
    }
    /// <summary>
    /// A null Energy counts as no resource, so the row hides instead of failing.
    /// </summary>
    private static bool HasResourcePool(Energy energy)
    {
        return energy != null && HasResourcePool(energy.max);
    }

    private static bool HasResourcePool(int maximum) { return maximum > 0; }

    /// <summary>
    /// Sets the fill sprite and horizontal, left-origin fill on every call, so Images not built by
    /// CreateBar still draw as bars. A null Energy gives an empty bar and, unless hidden, "0 / 0"
    /// text.
    /// </summary>
    private static void SetBar(
        Image fill,
        Text label,
        Energy energy,
        WTUnitFrameValueDisplayMode mode = WTUnitFrameValueDisplayMode.CurrentAndMax,
        bool abbreviateValues = false)
    {
        fill.sprite = FillSprite();
        fill.type = Image.Type.Filled;
        fill.fillMethod = Image.FillMethod.Horizontal;
        fill.fillOrigin = (int)Image.OriginHorizontal.Left;
        float percent = energy != null ? energy.Percent() : 0f;
        fill.fillAmount = percent;
        if (label == null) return;

        bool visible = mode != WTUnitFrameValueDisplayMode.Hidden;
        // Hidden mode turns the label object off and clears its text; SetActive is called only
        // when the state changes.
        if (label.gameObject.activeSelf != visible) label.gameObject.SetActive(visible);
        if (!visible)
        {
            label.text = "";
            return;
        }

        long current = energy != null ? energy.current : 0;
        long maximum = energy != null ? energy.max : 0;
        label.text = FormatEnergyText(
            current, maximum, percent, mode, abbreviateValues);
    }

    /// <summary>
    /// Percent is clamped and rounded, so 0.456 gives "46%" and values above 1 give "100%".
    /// PercentAndCurrentMax joins the parts with three spaces, e.g. "46%   456 / 1,000";
    /// CurrentAndMax and any unlisted mode fall to the default "current / max".
    /// </summary>
    private static string FormatEnergyText(
        long current,
        long maximum,
        float percent,
        WTUnitFrameValueDisplayMode mode,
        bool abbreviateValues)
    {
        string currentText = FormatNumber(current, abbreviateValues);
        string maxText = FormatNumber(maximum, abbreviateValues);
        string percentText = Mathf.RoundToInt(Mathf.Clamp01(percent) * 100f) + "%";
        switch (mode)
        {
            case WTUnitFrameValueDisplayMode.Percent: return percentText;
            case WTUnitFrameValueDisplayMode.Current: return currentText;
            case WTUnitFrameValueDisplayMode.PercentAndCurrentMax:
                return percentText + "   " + currentText + " / " + maxText;
            case WTUnitFrameValueDisplayMode.Hidden: return "";
            default: return currentText + " / " + maxText;
        }
    }

    /// <summary>
    /// Unabbreviated numbers use invariant grouping, e.g. "1,234,567". Abbreviated ones pick the
    /// largest matching unit: 1,234,567 becomes 1.234567 and is printed with one optional decimal
    /// as "1.2M", 2,000 as "2k", and 999 stays "999".
    /// </summary>
    private static string FormatNumber(long value, bool abbreviate)
    {
        if (!abbreviate) return value.ToString("N0", CultureInfo.InvariantCulture);
        // Math.Abs throws on long.MinValue, which has no positive counterpart, so that one value
        // is mapped to long.MaxValue before choosing a unit.
        long magnitude = value == long.MinValue ? long.MaxValue : Math.Abs(value);
        if (magnitude >= 1000000000L) return FormatCompact(value, 1000000000d, "B");
        if (magnitude >= 1000000L) return FormatCompact(value, 1000000, "M");
        if (magnitude >= 1000L) return FormatCompact(value, 1000d, "k");
        return value.ToString(CultureInfo.InvariantCulture);
    }

    private static string FormatCompact(long value, double divisor, string suffix)
    {
        // The division is done in double, so the sign is kept and e.g. -1,500 with abbreviation
        // prints "-1.5k".
        return (value / divisor).ToString("0.#", CultureInfo.InvariantCulture) + suffix;
    }

    /// <summary>
    /// Sizes the frame for its current rows and stacks the outside rows below it. With a resource
    /// row the height is 65, so the root is 228 by 65, the inner panel 226 by 63, and the social
    /// row starts at -67; an active social row pushes the aura strip down by 18 more, to -85.
    /// </summary>
    public void ApplyChrome(bool showResource)
    {
        float contentHeight = ChromeHeight(showResource);
        rootRect.sizeDelta = new Vector2(FrameWidth, contentHeight);
        if (innerRect != null) innerRect.sizeDelta = new Vector2(
            226f,
            contentHeight - 2f);
        float nextTop = -contentHeight - 2f;
        if (socialRow != null)
        {
            TopAlign(
                socialRow.transform as RectTransform,
                new Vector2(0f, nextTop), new Vector2(214f, SocialHeight));
            if (socialRow.activeSelf) nextTop -= SocialHeight + OutsideGap;
        }
        if (auraStrip != null)
        {
            RectTransform auraRect = auraStrip.transform as RectTransform;
            // The strip is placed only while it is active and has content; an empty strip keeps
            // its previous position.
            if (auraStrip.gameObject.activeSelf && auraStrip.CurrentHeight > 0f)
            {
                TopAlign(auraRect, new Vector2(0f, nextTop),
                    new Vector2(220f, auraStrip.CurrentHeight));
            }
        }
        // The attached boxes are laid out again because their positions depend on the height just
        // computed.
        LayoutTot();
        LayoutPet();
        // Pets appear after the player's frame has already laid out its strip.
        // Recalculate here too, because ApplyChrome is the player's common
        // layout point for social/resource/pet visibility changes.
        if (kind == WTUnitFrameKind.Player) LayoutPlayerAuraStrip(showResource);
    }

    /// <summary>
    /// Places the player's aura strip under whatever is lowest: the frame itself, the pet box, or
    /// the pet command row. With a resource row and a pet with commands, the pet sits at -67, the
    /// commands at -109, and the strip at -127.
    /// </summary>
    private void LayoutPlayerAuraStrip(bool showResource)
    {
        if (kind != WTUnitFrameKind.Player || auraStrip == null) return;
        if (!auraStrip.gameObject.activeSelf || auraStrip.CurrentHeight <= 0f) return;
        float top = -ChromeHeight(showResource) - OutsideGap;
        if (petFrame != null && petFrame.root != null &&
            petFrame.root.activeSelf && petFrame.rect != null)
        {
            top = petFrame.rect.anchoredPosition.y - PetChromeHeight - OutsideGap;
            if (petFrame.commands != null && petFrame.commands.activeSelf)
                top = ((RectTransform)petFrame.commands.transform).anchoredPosition.y -
                      PetCommandHeight - OutsideGap;
        }
        TopAlign((RectTransform)auraStrip.transform, new Vector2(0f, top),
            new Vector2(220f, auraStrip.CurrentHeight));
    }

    /// <summary>
    /// Anchors the box to the frame's top-right corner with a top-left pivot, so it sits 4 units to
    /// the right of the frame, level with its top.
    /// </summary>
    private void LayoutTot()
    {
        if (totFrame == null || totFrame.rect == null) return;
        totFrame.rect.anchorMin = totFrame.rect.anchorMax = new Vector2(1f, 1f);
        totFrame.rect.pivot = new Vector2(0f, 1f);
        totFrame.rect.anchoredPosition = new Vector2(4f, 0f);
        totFrame.rect.sizeDelta = new Vector2(TotWidth, TotChromeHeight);
    }

    /// <summary>
    /// Puts the pet box 2 units under the frame and its command row 2 units under the pet box,
    /// measured from the frame's top edge.
    /// </summary>
    private void LayoutPet()
    {
        if (petFrame == null || petFrame.rect == null) return;
        float top = -ChromeHeight(resourceRow != null && resourceRow.activeSelf) - OutsideGap;
        TopAlign(petFrame.rect, new Vector2(0f, top), new Vector2(FrameWidth, PetChromeHeight));
        if (petFrame.commands != null) TopAlign(
            petFrame.commands.transform as RectTransform,
            new Vector2(0f, top - PetChromeHeight - OutsideGap),
            new Vector2(220f, PetCommandHeight));
    }

    /// <summary>
    /// Without resource: 4 + 16 + 2 + 18 + 4 = 44; with resource 3 + 18 more, giving 65.
    /// </summary>
    private static float ChromeHeight(bool showResource)
    {
        float height = ChromeTop + NameHeight + NameToHealth + HealthHeight + ChromeBottom;
        if (showResource) height += HealthToResource + ResourceHeight;
        return height;
    }

    /// <summary>
    /// A 1x1 white texture with point filtering and clamping, so each bar shows only its Image
    /// colour; the sprite lives in a static field and is reused by every frame.
    /// </summary>
    private static Sprite FillSprite()
    {
        if (fillSprite != null) return fillSprite;
        Texture2D texture = new Texture2D(1, 1, TextureFormat.RGBA32, false);
        texture.wrapMode = TextureWrapMode.Clamp;
        texture.filterMode = FilterMode.Point;
        texture.SetPixel(0, 0, Color.white);
        texture.Apply();
        fillSprite = Sprite.Create(
            texture, new Rect(0f, 0f, 1f, 1f), new Vector2(0.5f, 0.5f), 1f);
        fillSprite.name = "WTUnitFrameFill";
        return fillSprite;
    }


    /// <summary>
    /// Builds the full-height (65) layout first; a later Refresh or ApplyChrome shrinks it when
    /// there is no resource. Target frames also get the distance badge, social row, aura strip and
    /// target-of-target box; focus frames get an aura strip; player frames get an aura strip and a
    /// hidden pet box.
    /// </summary>
    public static WTUnitFrameView Create(RectTransform canvas, WTUnitFrameKind kind)
    {
        bool isTarget = kind == WTUnitFrameKind.Target;
        float height = ChromeHeight(true);
        GameObject root = new GameObject(
            FrameName(kind), typeof(RectTransform), typeof(WTUnitFrameView),
            typeof(WTUnitFrameContextTrigger), typeof(WTMouseoverFrameTarget));
        root.layer = canvas.gameObject.layer;
        RectTransform rect = root.GetComponent<RectTransform>();
        rect.SetParent(canvas, false);
        // Centred on the canvas; the drag handle created at the end is what moves the frame from
        // here.
        rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
        rect.pivot = new Vector2(0.5f, 0.5f);
        rect.sizeDelta = new Vector2(FrameWidth, height);

        WTUnitFrameView view = root.GetComponent<WTUnitFrameView>();
        view.kind = kind;
        view.rootRect = rect;
        view.contextTrigger = root.GetComponent<WTUnitFrameContextTrigger>();

        Image frameBackground = root.AddComponent<Image>();
        frameBackground.color = new Color(0.22f, 0.2f, 0.17f, 0.95f);
        view.background = frameBackground;

        GameObject panel = Panel("Inner", root.transform,
                                 Vector2.zero,
                                 new Vector2(226f, height - 2f),
                                 new Color(0.055f, 0.048f, 0.042f, 0.96f));
        view.innerRect = panel.transform as RectTransform;

        // The target name is 40 units narrower and shifted 20 left so its right end stops before
        // the distance badge.
        float nameWidth = isTarget ? 174f : 214f;
        float nameX = isTarget ? -20f : 0f;
        view.nameText = Label(panel.transform, "Name", "", 12,
                              new Vector2(nameX, -4f), new Vector2(nameWidth, 16f), TextAnchor.MiddleLeft);
        TopAlign(view.nameText.rectTransform, new Vector2(nameX, -4f), new Vector2(nameWidth, 16f));
        view.nameText.horizontalOverflow = HorizontalWrapMode.Wrap;
        view.nameText.verticalOverflow = VerticalWrapMode.Truncate;

        if (isTarget) view.BuildDistanceBadge(panel.transform);

        float healthY = -22f;
        CreateBar(panel.transform, "Health", new Vector2(0f, healthY), 18f,
                  new Color(0.18f, 0.05f, 0.05f, 0.95f),
                  new Color(0.78f, 0.16f, 0.12f, 1f),
                  out view.healthFill, out view.healthText);

        // -22 - 18 - 3 = -43: one health height plus the health-to-resource gap below the health
        // bar.
        float resourceY = healthY - 18f - 3f;
        view.resourceRow = CreateBar(panel.transform, "Resource", new Vector2(0f, resourceY), 18f,
                                     new Color(0.05f, 0.08f, 0.16f, 0.95f),
                                     new Color(0.22f, 0.48f, 0.86f, 1f),
                                     out view.resourceFill, out view.resourceText);

        if (isTarget)
        {
            // The social row is parented to the frame root rather than the inner panel, so it sits
            // outside the background, just under the frame.
            view.socialRow = Panel("Social", root.transform,
                                    new Vector2(0f, -height - OutsideGap),
                                    new Vector2(214f, SocialHeight),
                                    new Color(0f, 0f, 0f, 0f));
            TopAlign(view.socialRow.transform as RectTransform,
                     new Vector2(0f, -height - OutsideGap), new Vector2(214f, SocialHeight));
            view.tradeButton = SmallButton(view.socialRow.transform, "Trade",
                                   new Vector2(-70f, 0f), new Vector2(64f, 16f));
            view.guildInviteButton = SmallButton(view.socialRow.transform, "Clan",
                                   new Vector2(0f, 0f), new Vector2(64f, 16f));
            Text guildInviteText = view.guildInviteButton.GetComponentInChildren<Text>();
            // The clan caption is handed to a localisation component with the key "ui.clan", so
            // the "Clan" caption is only the initial text.
            guildInviteText.gameObject.AddComponent<WTLocalizedText>().SetKey("ui.clan");
            view.partyInviteButton = SmallButton(view.socialRow.transform, "Party",
                                   new Vector2(70f, 0f), new Vector2(64f, 16f));
            view.socialRow.SetActive(false);
            view.auraStrip = WTUnitAuraStrip.Create(rect);
            view.totFrame = CreateAttachedFrame(rect, "ToT", TotWidth,
                TotChromeHeight, TotNameHeight, TotHealthHeight, false);
            view.LayoutTot();
        }
        if (kind == WTUnitFrameKind.Focus)
            view.auraStrip = WTUnitAuraStrip.Create(rect);
        if (kind == WTUnitFrameKind.Player)
            view.auraStrip = WTUnitAuraStrip.Create(rect);

        if (kind == WTUnitFrameKind.Player)
        {
            view.petFrame = CreateAttachedFrame(rect, "Pet", FrameWidth,
                PetChromeHeight, NameHeight, HealthHeight, true);
            // HidePet hides the pet box and its command row and runs the pet and aura layout once,
            // so the player frame starts without a pet.
            view.HidePet();
        }

        // Created after all other children of the frame root.
        view.overlay = WTUnitFrameDragHandle.Create(rect, kind);
        return view;
    }

    /// <summary>
    /// Builds a clickable box with a name line and a health bar under it. For the pet, the command
    /// row is parented to the main frame rather than to this box, so LayoutPet can place it
    /// separately and HidePet must hide it on its own.
    /// </summary>
    private static WTAttachedUnitFrame CreateAttachedFrame(
        RectTransform parent, string name, float width, float height,
        float nameHeight, float healthHeight, bool commands)
    {
        GameObject root = new GameObject(
            name, typeof(RectTransform), typeof(Image), typeof(Button));
        root.layer = parent.gameObject.layer;
        RectTransform rect = root.GetComponent<RectTransform>();
        rect.SetParent(parent, false);
        rect.sizeDelta = new Vector2(width, height);
        root.GetComponent<Image>().color = new Color(0.22f, 0.2f, 0.17f, 0.95f);
        Button button = root.GetComponent<Button>();
        // Transition None keeps the box colour fixed on hover and press; the Button only supplies
        // the click event.
        button.transition = Selectable.Transition.None;

        GameObject inner = Panel("Inner", root.transform, Vector2.zero,
                                 new Vector2(width - 2f, height - 2f), new Color(0.055f, 0.048f, 0.042f, 0.96f));
        Text nameText = Label(inner.transform, "Name", "", 11,
                              new Vector2(0f, -3f), new Vector2(width - 10f, nameHeight), TextAnchor.MiddleLeft);
        TopAlign(nameText.rectTransform, new Vector2(0f, -3f), new Vector2(width - 10f, nameHeight));
        Image healthFill; Text healthText;
        // The bar starts 3 + name height + 2 below the top: -21 for the pet's 16-unit name, -19
        // for the 14-unit target-of-target name.
        CreateBar(inner.transform, "Health", new Vector2(0f, -(3f + nameHeight + 2f)),
                  healthHeight, new Color(0.18f, 0.05f, 0.05f, 0.95f),
                  new Color(0.78f, 0.16f, 0.12f, 1f), out healthFill, out healthText, width - 10f);

        WTAttachedUnitFrame frame = new WTAttachedUnitFrame
        {
            root = root, rect = rect, nameText = nameText,
            healthFill = healthFill, healthText = healthText, clickButton = button
        };
        if (commands)
        {
            frame.commands = Panel("Commands", parent, Vector2.zero, new Vector2(width - 8f, PetCommandHeight), new Color(0f, 0f, 0f, 0f));
            frame.autoAttackButton = SmallButton(frame.commands.transform, "Auto", new Vector2(-70f, 0f), new Vector2(64f, 16f));
            frame.defendButton = SmallButton(frame.commands.transform, "Defend", new Vector2(0f, 0f), new Vector2(64f, 16f));
            frame.unsummonButton = SmallButton(frame.commands.transform, "Unsummon", new Vector2(70f, 0f), new Vector2(72f, 16f));
        }
        // Only the box root starts hidden; the pet command row stays active until HidePet turns it
        // off.
        root.SetActive(false);
        return frame;
    }

    /// <summary>
    /// Any kind other than Target or Focus, including Player, gets the player frame name.
    /// </summary>
    private static string FrameName(WTUnitFrameKind kind)
    {
        switch (kind)
        {
            case WTUnitFrameKind.Target: return "WT Target Frame";
            case WTUnitFrameKind.Focus: return "WT Focus Frame";
            default: return "WT Player Frame";
        }
    }

    /// <summary>
    /// Anchor and pivot at the parent's top centre, so x is measured from the centre and a negative
    /// y moves the element down from the parent's top edge.
    /// </summary>
    private static void TopAlign(RectTransform rect, Vector2 topPosition, Vector2 size)
    {
        rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 1f);
        rect.pivot = new Vector2(0.5f, 1f);
        rect.anchoredPosition = topPosition;
        rect.sizeDelta = size;
    }

    /// <summary>
    /// Builds a background panel with a stretched left-filled Image and a centred value label over
    /// it. Width 0 or less means the standard 214 units.
    /// </summary>
    private static GameObject CreateBar(Transform parent, string name,
                                        Vector2 topPosition, float height,
                                        Color background, Color fillColor,
                                        out Image fill, out Text label, float width = 0f)
    {
        if (width <= 0f) width = 214f;
        GameObject root = Panel(name, parent, topPosition, new Vector2(width, height), background);
        TopAlign(root.transform as RectTransform, topPosition, new Vector2(width, height));

        GameObject fillObject = new GameObject("Fill", typeof(RectTransform), typeof(Image));
        fillObject.layer = parent.gameObject.layer;
        RectTransform fillRect = fillObject.GetComponent<RectTransform>();
        fillRect.SetParent(root.transform, false);
        fillRect.anchorMin = Vector2.zero;
        fillRect.anchorMax = Vector2.one;
        fillRect.offsetMin = Vector2.zero;
        fillRect.offsetMax = Vector2.zero;

        fill = fillObject.GetComponent<Image>();
        fill.sprite = FillSprite();
        fill.color = fillColor;
        fill.type = Image.Type.Filled;
        fill.fillMethod = Image.FillMethod.Horizontal;
        fill.fillOrigin = (int)Image.OriginHorizontal.Left;
        // Starts full until the first SetBar writes the real fraction.
        fill.fillAmount = 1f;
        fill.raycastTarget = false;

        // Bars at least as tall as the target-of-target name (14) get an 11-point label, so the
        // 12-unit target-of-target bar uses 9 points.
        label = Label(root.transform, "Value", "0 / 0",
                      height >= TotNameHeight ? 11 : 9,
                      Vector2.zero, Vector2.zero, TextAnchor.MiddleCenter);
        label.rectTransform.anchorMin = Vector2.zero;
        label.rectTransform.anchorMax = Vector2.one;
        label.rectTransform.sizeDelta = Vector2.zero;
        label.color = Color.white;
        return root;
    }

    /// <summary>
    /// The panel does not take raycasts, so clicks go through it to the frame and its buttons.
    /// </summary>
    private static GameObject Panel(string name, Transform parent,
                                    Vector2 position, Vector2 size, Color color)
    {
        GameObject panel = new GameObject(name, typeof(RectTransform), typeof(Image));
        panel.layer = parent.gameObject.layer;
        RectTransform rect = panel.GetComponent<RectTransform>();
        rect.SetParent(parent, false);
        rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
        rect.anchoredPosition = position;
        rect.sizeDelta = size;

        Image image = panel.GetComponent<Image>();
        image.color = color;
        image.raycastTarget = false;
        return panel;
    }

    /// <summary>
    /// Labels use Unity's built-in legacy runtime font, are centred-anchored at the given position
    /// and ignore raycasts.
    /// </summary>
    private static Text Label(Transform parent, string name, string text, int size,
                              Vector2 position, Vector2 dimensions, TextAnchor alignment)
    {
        GameObject holder = new GameObject(
            name, typeof(RectTransform), typeof(Text)) { layer = parent.gameObject.layer };
        RectTransform holderRect = holder.GetComponent<RectTransform>();
        holderRect.SetParent(parent, false);
        holderRect.anchorMin = holderRect.anchorMax = new Vector2(0.5f, 0.5f);
        holderRect.anchoredPosition = position;
        holderRect.sizeDelta = dimensions;
        Text label = holder.GetComponent<Text>();
        label.font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
        label.text = text; label.fontSize = size;
        label.alignment = alignment;
        label.color = new Color(0.92f, 0.86f, 0.7f, 1f);
        label.raycastTarget = false;
        return label;
    }

    /// <summary>
    /// Builds a button with a dark background and a stretched caption label; its caption text is
    /// the same string used as the GameObject name.
    /// </summary>
    private static Button SmallButton(Transform parent, string caption, Vector2 position, Vector2 size)
    {
        GameObject holder = new GameObject(
            caption, typeof(RectTransform), typeof(Image), typeof(Button))
        { layer = parent.gameObject.layer };
        RectTransform rect = holder.GetComponent<RectTransform>();
        rect.SetParent(parent, false);
        rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
        rect.anchoredPosition = position;
        rect.sizeDelta = size;
        Image background = holder.GetComponent<Image>();
        background.color = new Color(0.14f, 0.12f, 0.08f, 0.95f);
        Button button = holder.GetComponent<Button>();
        Text label = Label(holder.transform, "Text", caption, 10,
                           Vector2.zero, Vector2.zero, TextAnchor.MiddleCenter);
        label.rectTransform.anchorMin = Vector2.zero;
        label.rectTransform.anchorMax = Vector2.one;
        label.rectTransform.sizeDelta = Vector2.zero;
        return button;
    }
}

}

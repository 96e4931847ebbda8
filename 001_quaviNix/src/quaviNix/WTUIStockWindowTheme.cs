/*
 * Restyles the stock hand-built windows with the current WTUITheme. Every node in a window is
 * tagged with a dotted element path, and theme components are added to recognised panel images,
 * buttons, input fields, scrollbars and legacy Text. Slot icons and drag targets are gathered
 * first as protected images so their art is kept. WTUIThemedWindow calls ApplyChrome from
 * LateUpdate every frame, so each step looks for an existing tag component before adding one.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace quaviNix
{
  /// <summary>Applies a Wandering Tales theme to the stock hand-built windows.</summary>
  public static class WTUIStockWindowTheme
  {
    /// <summary>
    /// Recursively attaches WTUIElementId to a node and its descendants. A child's id is the parent
    /// id plus the child's name with spaces removed, with a counter appended for repeated names,
    /// and subtrees rooted at a WTUIPresentationView are skipped.
    /// </summary>
    public static void Tag(Transform node, string windowId, string id)
    {
      if (node == null || string.IsNullOrEmpty(windowId)) return;
      var element = node.GetComponent<WTUIElementId>();
      if (element == null)
      {
        element = node.gameObject.AddComponent<WTUIElementId>();
        element.id = id;
        element.windowId = windowId;
      }
      else
      {
        // An existing tag keeps its own id, and that id rather than the requested one prefixes the
        // children, so ids assigned earlier stay stable across repeated calls.
        id = string.IsNullOrEmpty(element.id) ? id : element.id;
        if (string.IsNullOrEmpty(element.windowId)) element.windowId = windowId;
      }
      for (int i = 0; i < node.childCount; ++i)
      {
        var child = node.GetChild(i);
        if (child.GetComponent<WTUIPresentationView>() != null) continue;
        // Counts earlier siblings with the same raw name, so three children called Slot under
        // Skills.Root become Skills.Root.Slot, Skills.Root.Slot1 and Skills.Root.Slot2.
        int sameName = 0;
        for (int previous = 0; previous < i; ++previous)
          if (node.GetChild(previous).name == child.name) ++sameName;
        string name = child.name.Replace(" ", string.Empty);
        if (sameName > 0) name += sameName.ToString();
        Tag(child, windowId, id + "." + name);
      }
    }

    public static void ApplyChrome(GameObject panel, string windowId)
    {
      if (panel == null || string.IsNullOrEmpty(windowId)) return;
      WTUITheme theme = WTUIThemeManager.Current;
      if (theme == null) return;
      // Tagging the root as windowId.Root makes every element id in the window start with that
      // prefix.
      Tag(panel.transform, windowId, windowId + ".Root");
      WTUIWindow window = panel.GetComponent<WTUIWindow>();
      if (window == null) window = panel.AddComponent<WTUIWindow>();
      window.ApplyTheme(theme);
      // A child named WTUIWindowFrame, if present, is moved first among its siblings so it renders
      // beneath the rest of the window's content.
      Transform frame = panel.transform.Find("WTUIWindowFrame");
      if (frame != null) frame.SetAsFirstSibling();
      HashSet<Image> protectedImages = ProtectedImages(panel);
      // Only images whose exact names TrySurface recognises get a WTUIPanel surface. The panel
      // root, protected slot art, and images on a button or input field are skipped, because those
      // are styled separately below.
      foreach (Image image in panel.GetComponentsInChildren<Image>(true))
      {
        if (image == null || image.gameObject == panel || protectedImages.Contains(image)) continue;
        WTUIPanelSurface surface;
        if (!TrySurface(image.name, out surface)) continue;
        if (image.GetComponent<Button>() != null || image.GetComponent<InputField>() != null) continue;
        WTUIPanel tag = image.GetComponent<WTUIPanel>();
        if (tag == null) tag = image.gameObject.AddComponent<WTUIPanel>();
        tag.SetSurface(surface);
        tag.ApplyTheme(theme);
      }
      foreach (Button button in panel.GetComponentsInChildren<Button>(true))
        ThemeButton(button, theme, protectedImages);
      foreach (InputField field in panel.GetComponentsInChildren<InputField>(true))
      {
        Image image = field.GetComponent<Image>();
        if (image != null && !protectedImages.Contains(image))
          WTUIApply.Sprite(image, theme.inputField, theme.inputFieldColor, true);
      }
      foreach (Scrollbar scrollbar in panel.GetComponentsInChildren<Scrollbar>(true))
      {
        var track = scrollbar.GetComponent<Image>();
        if (track != null) WTUIApply.Sprite(track, theme.scrollbarTrack, theme.panelDarkColor, true);
        if (scrollbar.handleRect != null)
        {
          var handle = scrollbar.handleRect.GetComponent<Image>();
          if (handle != null) WTUIApply.Sprite(handle, theme.scrollbarHandle, theme.accentPrimary, true);
        }
      }
      foreach (Text text in panel.GetComponentsInChildren<Text>(true))
      {
        // Text inside a button, skill slot or inventory slot keeps its existing styling; all other
        // Text gets a role from RoleFor.
        if (text == null || text.GetComponentInParent<Button>() != null) continue;
        if (text.GetComponentInParent<UISkillSlot>() != null || text.GetComponentInParent<UIInventorySlot>() != null) continue;
        var tag = text.GetComponent<WTUILegacyText>();
        if (tag == null) tag = text.gameObject.AddComponent<WTUILegacyText>();
        tag.SetRole(RoleFor(text));
      }
      ThemeDynamicRows(panel, theme, protectedImages);
    }

    public static void ThemeButton(
      Button button,
      WTUITheme theme,
      HashSet<Image> protectedImages)
    {
      // Trading, inventory and drag-and-drop buttons are left alone, and inside a skill slot only
      // the upgrade button is themed. A button whose target image is protected is also skipped.
      if (button == null || theme == null) return;
      if (button.GetComponentInParent<UINpcTradingSlot>() != null ||
          button.GetComponentInParent<UIInventorySlot>() != null)
        return;
      if (button.GetComponent<UIDragAndDropable>() != null ||
          button.GetComponentInParent<UIDragAndDropable>() != null)
        return;
      UISkillSlot skillSlot = button.GetComponentInParent<UISkillSlot>();
      if (skillSlot != null && button != skillSlot.upgradeButton) return;
      var targetImage = button.targetGraphic as Image;
      if (targetImage != null && protectedImages != null && protectedImages.Contains(targetImage)) return;
      WTUIButton tag = button.GetComponent<WTUIButton>();
      if (tag == null) tag = button.gameObject.AddComponent<WTUIButton>();
      // Variant and icon come from substring tests on the lower-cased object name and the first
      // child Text. A button named BuyButton becomes Primary with no icon, and one labelled x
      // becomes a Danger close button. The Danger tests run first, so a name containing both close
      // and buy is Danger, and any name containing set, such as one with reset in it, is Primary.
      string id = button.name.ToLowerInvariant();
      Text label = button.GetComponentInChildren<Text>(true);
      string text = label != null ? label.text.ToLowerInvariant() : string.Empty;
      bool close = id.Contains("close") || text == "x";
      tag.SetVariant(close || id.Contains("leave") || id.Contains("kick")
        ? WTUIButtonVariant.Danger
        : id.Contains("buy") || id.Contains("repair") || id.Contains("set")
            ? WTUIButtonVariant.Primary
            : WTUIButtonVariant.Secondary);
      WTUIButtonIcon icon = WTUIButtonIcon.None;
      if (close) icon = WTUIButtonIcon.Close;
      else if (text == "+" || id.Contains("plus")) icon = WTUIButtonIcon.Plus;
      else if (text == "-" || id.Contains("minus")) icon = WTUIButtonIcon.Minus;
      tag.SetIcon(icon);
      tag.ApplyTheme(theme);
    }

    /// <summary>
    /// Themes buttons and texts that skill and guild-member slots reference by field. These SetRole
    /// calls run after the RoleFor roles assigned in ApplyChrome, so member names, levels and ranks
    /// end up with these fixed roles.
    /// </summary>
    static void ThemeDynamicRows(
      GameObject panel,
      WTUITheme theme,
      HashSet<Image> protectedImages)
    {
      foreach (UISkillSlot slot in panel.GetComponentsInChildren<UISkillSlot>(true))
        ThemeButton(slot.upgradeButton, theme, protectedImages);
      foreach (UIGuildMemberSlot member in panel.GetComponentsInChildren<UIGuildMemberSlot>(true))
      {
        ThemeButton(member.promoteButton, theme, protectedImages);
        ThemeButton(member.demoteButton, theme, protectedImages);
        ThemeButton(member.kickButton, theme, protectedImages);
        ThemeButton(member.transferButton, theme, protectedImages);
        StyleRowText(member.nameText, theme, WTUITextRole.Primary);
        StyleRowText(member.levelText, theme, WTUITextRole.Muted);
        StyleRowText(member.rankText, theme, WTUITextRole.Secondary);
      }
    }

    static void StyleRowText(Text text, WTUITheme theme, WTUITextRole role)
    {
      if (text == null) return;
      WTUILegacyText tag = text.GetComponent<WTUILegacyText>();
      if (tag == null) tag = text.gameObject.AddComponent<WTUILegacyText>();
      tag.SetRole(role);
    }

    /// <summary>
    /// Collects images owned by slot components: item, skill and trading icons, skill cooldown
    /// overlays, any Image on a drag-and-drop object, and guild online-status indicators.
    /// </summary>
    static HashSet<Image> ProtectedImages(GameObject panel)
    {
      var result = new HashSet<Image>();
      foreach (UIInventorySlot slot in panel.GetComponentsInChildren<UIInventorySlot>(true))
        if (slot.image != null) result.Add(slot.image);
      foreach (UISkillSlot slot in panel.GetComponentsInChildren<UISkillSlot>(true))
      {
        if (slot.image != null) result.Add(slot.image);
        if (slot.cooldownCircle != null) result.Add(slot.cooldownCircle);
      }
      foreach (UINpcTradingSlot slot in panel.GetComponentsInChildren<UINpcTradingSlot>(true))
        if (slot.image != null) result.Add(slot.image);
      foreach (UIDragAndDropable dragSlot in panel.GetComponentsInChildren<UIDragAndDropable>(true))
      {
        Image image = dragSlot.GetComponent<Image>();
        if (image != null) result.Add(image);
      }
      foreach (UIGuildMemberSlot member in panel.GetComponentsInChildren<UIGuildMemberSlot>(true))
        if (member.onlineStatusImage != null) result.Add(member.onlineStatusImage);
      return result;
    }

    /// <summary>
    /// Matches exact, case-sensitive GameObject names, including the space in Scroll View. Unknown
    /// names return false, and ApplyChrome then ignores the Dark value that is still assigned.
    /// </summary>
    static bool TrySurface(string name, out WTUIPanelSurface surface)
    {
      switch (name)
      {
        case "WindowAddon":
        case "PanelTableHeader":
          surface = WTUIPanelSurface.Header; return true;
        case "PanelName":
        case "PanelInfo":
          surface = WTUIPanelSurface.Light; return true;
        case "PanelGold":
        case "PanelBuy":
        case "PanelSell":
        case "Scroll View":
        case "Buyback":
          surface = WTUIPanelSurface.Dark; return true;
        default:
          surface = WTUIPanelSurface.Dark; return false;
      }
    }

    /// <summary>
    /// Checks run in order. Title, Gold, Master or Capacity in the name gives Highlight; then
    /// displayed text ending in a colon gives Muted; then a Placeholder name gives Muted; otherwise
    /// Primary. A Text named GoldLabel showing Gold: is therefore Highlight, because the name test
    /// comes first.
    /// </summary>
    static WTUITextRole RoleFor(Text text)
    {
      string name = text.name;
      if (name.Contains("Title")) return WTUITextRole.Highlight;
      if (name.Contains("Gold") || name.Contains("Master") || name.Contains("Capacity"))
        return WTUITextRole.Highlight;
      if ((text.text ?? string.Empty).EndsWith(":")) return WTUITextRole.Muted;
      if (name.Contains("Placeholder")) return WTUITextRole.Muted;
      return WTUITextRole.Primary;
    }
  }

  /// <summary>
  /// Reapplies chrome, layout and presentation to its target in every LateUpdate. The high
  /// execution order runs it after components with lower order values, so its changes land on top
  /// of theirs within the frame.
  /// </summary>
  [DefaultExecutionOrder(20000)]
  public sealed class WTUIThemedWindow : MonoBehaviour
  {
    public RectTransform target;
    public string windowId = string.Empty;
    public bool themeChrome = true;
    /// <summary>
    /// False after enable and after any LayoutChanged event, and true once ApplyNow completes a
    /// layout pass. It is passed to WTUILayoutApplicator.Apply, telling that call whether a pass
    /// has already finished since the last enable or layout change.
    /// </summary>
    bool layoutApplied;

    void OnEnable()
    {
      WTUILayoutManager.LayoutChanged += OnLayoutChanged;
      layoutApplied = false;
    }

    void OnDisable() { WTUILayoutManager.LayoutChanged -= OnLayoutChanged; }
    void OnLayoutChanged(WTUILayout _) { layoutApplied = false; }

    public void ApplyNow()
    {
      if (target == null) return;
      if (themeChrome) WTUIStockWindowTheme.ApplyChrome(target.gameObject, windowId);
      // The inventory gets no layout until a child named Combined Inventory Presentation exists,
      // and until then layoutApplied stays false.
      if (windowId == "Inventory" && target.Find("Combined Inventory Presentation") == null) return;
      WTUILayout layout = WTUILayoutManager.Current;
      if (layout == null) return;
      WTUILayoutApplicator.Apply(target, layout, windowId, "Default", layoutApplied);
      WTUIPresentationSync.Apply(target, layout, windowId, "Default");
      Transform frame = target.Find("WTUIWindowFrame");
      if (frame != null) frame.SetAsFirstSibling();
      layoutApplied = true;
    }

    void LateUpdate() { ApplyNow(); }
  }
}

/*
 * Holds the process-wide selected theme and a catalog of known themes, loaded lazily from
 * Resources the first time Themes, Current or TrySetTheme needs it. A change of selection raises
 * ThemeChanged, and Refresh raises it again for the current theme. When no theme asset is found,
 * Current builds a hidden in-memory theme with the class defaults and keeps reusing it.
 */
using System.Collections.Generic;
using UnityEngine;

namespace quaviNix
{
  /// <summary>Global paintable-theme selection with a procedural development fallback.</summary>
  public static class WTUIThemeManager
  {
    public const string DefaultResourcePath = "UI/Themes/WT_Default";
    public const string ThemesResourceFolder = "UI/Themes";

    static WTUITheme current;
    static WTUITheme fallback;
    static bool catalogued;
    static readonly List<WTUITheme> themes = new List<WTUITheme>();

    public static event System.Action<WTUITheme> ThemeChanged;

    public static IReadOnlyList<WTUITheme> Themes { get { EnsureCatalog(); return themes; } }
    public static WTUITheme Current
    {
      get
      {
        if (current != null) return current;
        EnsureCatalog();
        // Reached only when catalog loading selected nothing. The fallback is created once and
        // cached, and it also becomes current, so later reads return the same instance.
        if (current == null) current = fallback != null ? fallback : fallback = CreateFallback();
        return current;
      }
    }

    public static void Register(WTUITheme theme)
    {
      if (theme != null && !themes.Contains(theme)) themes.Add(theme);
    }

    /// <summary>Selects the first catalogued theme with the requested stable id.</summary>
    public static bool TrySetTheme(string themeId)
    {
      if (string.IsNullOrEmpty(themeId)) return false;
      EnsureCatalog();
      for (int i = 0; i < themes.Count; ++i)
      {
        WTUITheme candidate = themes[i];
        if (candidate != null && string.Equals(candidate.themeId, themeId, System.StringComparison.Ordinal))
        {
          SetTheme(candidate);
          return true;
        }
      }
      return false;
    }

    public static void SetTheme(WTUITheme theme)
    {
      if (theme == null) return;
      Register(theme);
      // The theme is registered even when it is already current, but the event fires only on an
      // actual change.
      if (current == theme) return;
      current = theme;
      ThemeChanged?.Invoke(current);
    }

    public static void Refresh() { ThemeChanged?.Invoke(Current); }

    static void EnsureCatalog()
    {
      if (catalogued) return;
      // The flag is set before loading, so the scan runs at most once while these statics live.
      // Themes added afterwards arrive only through Register or SetTheme.
      catalogued = true;
      WTUITheme[] resourceThemes = Resources.LoadAll<WTUITheme>(ThemesResourceFolder);
      for (int i = 0; i < resourceThemes.Length; ++i) Register(resourceThemes[i]);
      WTUITheme defaultTheme = Resources.Load<WTUITheme>(DefaultResourcePath);
      Register(defaultTheme);
      // Selection order is the asset at DefaultResourcePath, then the first catalogued theme whose
      // id equals DefaultThemeId, then the first catalogued theme, then none.
      WTUITheme selected = defaultTheme;
      if (selected == null)
      {
        for (int i = 0; i < themes.Count; ++i)
          if (themes[i] != null && themes[i].themeId == WTUITheme.DefaultThemeId) { selected = themes[i]; break; }
      }
      if (selected == null && themes.Count > 0) selected = themes[0];
      current = selected;
    }

    static WTUITheme CreateFallback()
    {
      WTUITheme theme = ScriptableObject.CreateInstance<WTUITheme>();
      theme.hideFlags = HideFlags.HideAndDontSave;
      theme.themeId = WTUITheme.DefaultThemeId;
      theme.displayName = "Wandering Tales";
      return theme;
    }
  }
}

/*
 * Attaches a WTUIThemedWindow to the skills, clan, vendor and inventory controllers found in
 * loaded scenes, reading each controller's public panel field by reflection to find the window
 * root. Installation runs once after the first scene load and again on every later scene load. A
 * hidden persistent bootstrap object also runs it each frame during the first frames, so
 * controllers created shortly after boot are still picked up. Repeated calls are harmless because
 * a controller that already has a WTUIThemedWindow is skipped.
 */
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace quaviNix
{
  /// <summary>Retries the window installer during the first frames after boot.</summary>
  internal sealed class WTUIRuntimeWindowBootstrap : MonoBehaviour
  {
    int frames;

    void Update()
    {
      WTUIRuntimeWindows.InstallLoaded();
      // InstallLoaded runs on 31 updates, because the increment comes before the check: the 31st
      // update makes frames 31, which exceeds 30 and disables the component.
      if (++frames > 30) enabled = false;
    }
  }

  /// <summary>Adds WT layout/theme to legacy controllers instantiated after boot.</summary>
  public static class WTUIRuntimeWindows
  {
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
    static void Install()
    {
      // Unsubscribing first keeps the handler from being attached twice if Install runs more than
      // once.
      SceneManager.sceneLoaded -= OnSceneLoaded;
      SceneManager.sceneLoaded += OnSceneLoaded;
      InstallLoaded();
      GameObject bootstrap = new GameObject("WTUIRuntimeWindows") { hideFlags = HideFlags.HideAndDontSave };
      Object.DontDestroyOnLoad(bootstrap);
      bootstrap.AddComponent<WTUIRuntimeWindowBootstrap>();
    }
    static void OnSceneLoaded(Scene _, LoadSceneMode __) { InstallLoaded(); }

    public static void InstallLoaded()
    {
      Install(FindScene<UISkills>(), "Skills", true);
      Install(FindScene<UIGuild>(), "Clan", true);
      Install(FindScene<UINpcTrading>(), "Vendor", true);
      Install(FindScene<UIInventory>(), "Inventory", false);
    }

    static T FindScene<T>() where T : Component
    {
      // Only objects in a valid scene whose hideFlags share no bits with HideAndDontSave count.
      // The first match wins, so when there are several instances only one is themed per call.
      T[] found = Object.FindObjectsByType<T>(FindObjectsInactive.Include);
      for (int i = 0; i < found.Length; ++i)
        if (found[i] != null && found[i].gameObject.scene.IsValid()
            && (found[i].gameObject.hideFlags & HideFlags.HideAndDontSave) == 0)
          return found[i];
      return null;
    }

    static void Install(Component controller, string windowId, bool themeChrome)
    {
      // Null controllers, controllers already carrying WTUIThemedWindow, and controllers with no
      // public instance field named panel holding a GameObject are left untouched.
      if (controller == null || controller.GetComponent<WTUIThemedWindow>() != null) return;
      FieldInfo field = controller.GetType().GetField("panel");
      GameObject panel = field != null ? field.GetValue(controller) as GameObject : null;
      if (panel == null) return;
      WTUIThemedWindow themed = controller.gameObject.AddComponent<WTUIThemedWindow>();
      themed.windowId = windowId;
      themed.target = panel.GetComponent<RectTransform>();
      themed.themeChrome = themeChrome;
      themed.ApplyNow();
    }
  }
}

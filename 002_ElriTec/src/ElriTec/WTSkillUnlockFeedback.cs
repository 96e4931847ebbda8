/*
 * Tracks, per character, the skills the local player has newly learned but not yet used, and
 * announces each new batch in chat and in an on-screen toast. Learn events add names to a shared
 * static pending set, place each placeable new skill in the first empty slot of the first action
 * bar, save the set as JSON in PlayerPrefs and raise Changed. Activating a skill from the skillbar
 * removes its name and saves again. EnsureLoaded reloads the set whenever the local player's name
 * differs from the last one loaded. The toast is built on demand under a canvas and fades itself
 * out.
 */
using System;
using System.Collections.Generic;
using Mirror;
using UnityEngine;
using quaviNix;
namespace ElriTec
{
public static class WTSkillUnlockFeedback
{
    /// <summary>
    /// Goes into both the storage key and the saved data, and a save with another version is
    /// ignored on load, so changing it drops existing pending sets.
    /// </summary>
    const int SaveVersion = 1;
    /// <summary>
    /// Holds names for loadedCharacter only; EnsureLoaded clears and refills it when the character
    /// changes.
    /// </summary>
    static readonly HashSet<string> pending = new HashSet<string>();
    static string loadedCharacter;
    public static event Action Changed;
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    static void Install()
    {
        // Removing each handler before adding it keeps it from being registered twice if Install
        // runs again.
        PlayerSkills.ClientCoreSkillsLearned -= OnLearned;
        PlayerSkills.ClientCoreSkillsLearned += OnLearned;
        PlayerSkillbar.onSkillActivated -= Acknowledge;
        PlayerSkillbar.onSkillActivated += Acknowledge;
    }
    static void OnLearned(string[] names)
    {
        if (names == null || names.Length == 0) return;
        EnsureLoaded();
        var learnedNames = new List<string>();
        Player player = Player.localPlayer;
        for (int i = 0; i < names.Length; ++i)
        {
            string skillName = names[i];
            // Add returns false for a name already pending, so learning it again before use
            // neither announces nor places it again.
            if (string.IsNullOrEmpty(skillName) || !pending.Add(skillName)) continue;
            learnedNames.Add(DisplayName(player, skillName)); TryPlaceActive(player, skillName);
        }
        PersistPending();
        // One name gives a single sentence such as "You learned Fireball."; two or more are listed
        // one per line; with none, nothing is shown but the set is still saved and Changed still
        // fires.
        if (learnedNames.Count == 1) Notify("You learned " + learnedNames[0] + ".");
        else if (learnedNames.Count > 1) Notify("You learned:\n" + string.Join("\n", learnedNames));
        Changed?.Invoke();
    }
    public static bool IsPending(string skillName)
    {
        EnsureLoaded(); return !string.IsNullOrEmpty(skillName) && pending.Contains(skillName);
    }
    /// <summary>
    /// Also runs on skill activation, so using a skill clears its pending state; an unknown name
    /// returns without saving or raising Changed.
    /// </summary>
    public static void Acknowledge(string skillName)
    {
        if (string.IsNullOrEmpty(skillName)) return;
        EnsureLoaded();
        if (!pending.Remove(skillName)) return;
        PersistPending(); Changed?.Invoke();
    }
    static void TryPlaceActive(Player player, string skillName)
    {
        if (player == null || player.skillbar == null || player.skills == null) return;
        int index = player.skills.GetSkillIndexByName(skillName);
        // Unknown skills and skills that cannot go on the action bar are skipped, as are skills
        // already in any slot.
        if (index < 0 || !PlayerSkillbar.CanPlaceSkillOnActionBar(player.skills.skills[index])) return;
        for (int i = 0; i < player.skillbar.slots.Length; ++i)
            if (player.skillbar.slots[i].reference == skillName) return;
        // Slots 0 to 11 are searched unless an action bar controller with at least one bar exists,
        // in which case that bar's start and visible count are used.
        int first = 0, visible = 12;
        var controller = UnityEngine.Object.FindAnyObjectByType<WTActionBarController>(FindObjectsInactive.Include);
        if (controller != null && controller.BarCount > 0)
        {
            WTActionBarDefinition bar = controller.GetBar(0);
            first = bar.startSlotIndex; visible = bar.visibleSlotCount;
        }
        // Clamped to the real slot count: start 24, 12 visible and 30 slots searches 24 to 29.
        int end = Mathf.Min(first + visible, player.skillbar.slots.Length);
        for (int i = first; i < end; ++i)
            if (string.IsNullOrWhiteSpace(player.skillbar.slots[i].reference))
            {
                // Only the first blank or whitespace slot is filled; if none is free the skill is
                // not placed.
                player.skillbar.slots[i].reference = skillName;
                player.skillbar.PersistSlots();
                return;
            }
    }
    static string DisplayName(Player player, string skillName)
    {
        if (player != null && player.skills != null)
        {
            int index = player.skills.GetSkillIndexByName(skillName);
            if (index >= 0) return player.skills.skills[index].displayName;
        }
        return skillName;
    }
    static void Notify(string message)
    {
        Player player = Player.localPlayer;
        if (player != null && player.chat != null) player.chat.AddMsgInfo(message);
        WTSkillLearnToast.Show(message);
    }
    /// <summary>
    /// A character named Hero gives "Hero_WT_SkillbookNew_v1".
    /// </summary>
    static string Key(string character) { return character + "_WT_SkillbookNew_v" + SaveVersion; }
    static void EnsureLoaded()
    {
        Player player = Player.localPlayer;
        string character = player != null ? player.name : null;
        // Without a named local player the set is emptied and loadedCharacter reset, so the next
        // named player triggers a fresh load.
        if (string.IsNullOrEmpty(character)) { pending.Clear(); loadedCharacter = null; return; }
        if (loadedCharacter == character) return;
        loadedCharacter = character; pending.Clear();
        string json = PlayerPrefs.GetString(Key(character), "");
        if (string.IsNullOrEmpty(json)) return;
        WTSkillNewSave save;
        // Malformed JSON is treated like no save, leaving the set empty.
        try { save = JsonUtility.FromJson<WTSkillNewSave>(json); }
        catch (Exception) { save = null; }
        if (save == null || save.version != SaveVersion || save.names == null) return;
        for (int i = 0; i < save.names.Length; ++i)
            if (!string.IsNullOrEmpty(save.names[i])) pending.Add(save.names[i]);
    }
    static void PersistPending()
    {
        Player player = Player.localPlayer;
        if (player == null) return;
        string[] names = new string[pending.Count]; pending.CopyTo(names);
        // Keyed by the current player's name; if there is no player, the set is not saved.
        PlayerPrefs.SetString(Key(player.name), JsonUtility.ToJson(new WTSkillNewSave { version = SaveVersion, names = names }));
        PlayerPrefs.Save();
    }
    /// <summary>
    /// JsonUtility needs the Serializable attribute and public fields.
    /// </summary>
    [Serializable] sealed class WTSkillNewSave { public string[] names; public int version = SaveVersion; }
}
/// <summary>
/// One toast object is reused; each Show replaces its text and restarts its timer.
/// </summary>
public sealed class WTSkillLearnToast : MonoBehaviour
{
    UnityEngine.UI.Text label;
    CanvasGroup group;
    string source;
    float hideAt;
    /// <summary>
    /// While visible, the toast re-translates its stored source text when the language changes.
    /// </summary>
    void OnLanguageChanged(string _) { if (label != null && group != null && group.alpha > 0f) label.text = WTLocalization.PresentSystem(source); }
    public static void Show(string message)
    {
        WTSkillLearnToast toast = UnityEngine.Object.FindAnyObjectByType<WTSkillLearnToast>(FindObjectsInactive.Include);
        // With no canvas, Create returns null and nothing is shown.
        if (toast == null) toast = Create(); if (toast == null) return;
        toast.gameObject.SetActive(true); toast.source = message; toast.label.text = WTLocalization.PresentSystem(message);
        WTLocalization.LanguageChanged -= toast.OnLanguageChanged; WTLocalization.LanguageChanged += toast.OnLanguageChanged;
        // Unscaled time keeps the 3.2 s hold and the fade running while timeScale is 0; making it
        // the last sibling draws it above its siblings.
        toast.group.alpha = 1f; toast.hideAt = Time.unscaledTime + 3.2f; toast.transform.SetAsLastSibling();
    }
    static WTSkillLearnToast Create()
    {
        quaviNix.UISkills skills = UnityEngine.Object.FindAnyObjectByType<quaviNix.UISkills>(FindObjectsInactive.Include);
        // The canvas holding the skills UI is preferred over any canvas.
        Canvas canvas = skills != null ? skills.GetComponentInParent<Canvas>() : UnityEngine.Object.FindAnyObjectByType<Canvas>();
        if (canvas == null) return null;
        var go = new GameObject("WT Skill Learn Toast", typeof(RectTransform), typeof(UnityEngine.UI.Image), typeof(CanvasGroup), typeof(WTSkillLearnToast)) { layer = canvas.gameObject.layer };
        var rect = go.GetComponent<RectTransform>(); rect.SetParent(canvas.transform, false);
        rect.anchorMin = rect.anchorMax = new Vector2(.5f, .78f); rect.pivot = new Vector2(.5f, .5f); rect.sizeDelta = new Vector2(360, 64);
        go.GetComponent<UnityEngine.UI.Image>().color = new Color(.05f, .045f, .035f, .82f); go.GetComponent<UnityEngine.UI.Image>().raycastTarget = false;
        // The toast never blocks clicks.
        var toast = go.GetComponent<WTSkillLearnToast>(); toast.group = go.GetComponent<CanvasGroup>(); toast.group.blocksRaycasts = false;
        var textGo = new GameObject("Text", typeof(RectTransform), typeof(UnityEngine.UI.Text)) { layer = go.layer };
        var textRect = textGo.GetComponent<RectTransform>(); textRect.SetParent(rect, false);
        textRect.anchorMin = Vector2.zero; textRect.anchorMax = Vector2.one; textRect.offsetMin = new Vector2(12, 8); textRect.offsetMax = new Vector2(-12, -8);
        var text = textGo.GetComponent<UnityEngine.UI.Text>(); text.font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
        text.fontSize = 15; text.alignment = TextAnchor.MiddleCenter; text.color = new Color(.92f, .86f, .70f); text.raycastTarget = false; toast.label = text;
        return toast;
    }
    void Update()
    {
        if (Time.unscaledTime < hideAt) return;
        // Alpha falls by 2.2 per second, so from 1 it fades out in about 0.45 s; the object is
        // then deactivated, Update stops, and Show reactivates it.
        group.alpha = Mathf.MoveTowards(group.alpha, 0f, Time.unscaledDeltaTime * 2.2f);
        if (group.alpha <= 0f) gameObject.SetActive(false);
    }
}
}

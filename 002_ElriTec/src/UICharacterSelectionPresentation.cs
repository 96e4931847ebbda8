/*
 * Builds the scrollable character list for the selection screen whenever the network manager
 * raises its rebuild request. Each rebuild destroys the old rows and clones a hidden template once
 * per available character, stacking them 88 units apart. It then restores a selection by preferred
 * name or previous index and scrolls to it. Selecting a row writes the index to manager.selection
 * and asks the manager to show that character's preview.
 */
using System;
using System.Collections.Generic;
using Mirror;
using quaviNix;
using UnityEngine;
using UnityEngine.UI;

public sealed class UICharacterSelectionPresentation : MonoBehaviour
{
    [Serializable]
    private struct ClassDisplayName
    {
        public string classIdentifier;
        public string displayName;
    }

    [Header("Scene References")]
    [SerializeField] private NetworkManagerMMO manager;
    [SerializeField] private ScrollRect scrollRect;
    [SerializeField] private RectTransform content;
    [SerializeField] private UICharacterSelectionEntry entryTemplate;

    [Header("Presentation Names")]
    [SerializeField] private ClassDisplayName[] classDisplayNames;

    private readonly List<UICharacterSelectionEntry> entries = new List<UICharacterSelectionEntry>();
    private bool subscribed;
    private int lastSelectedIndex = -1;

    private void Awake()
    {
        // Hidden so the template itself never appears as a row. Clones are activated explicitly.
        entryTemplate.gameObject.SetActive(false);
    }

    /// <summary>
    /// Called from both OnEnable and Start. The subscribed flag keeps the handler from being added
    /// twice.
    /// </summary>
    private void OnEnable() { Subscribe(); }
    private void Start() { Subscribe(); }

    private void OnDisable()
    {
        if (subscribed && manager != null)
            manager.CharacterSelectionPresentationRebuildRequested -= Rebuild;
        subscribed = false;
    }

    private void Subscribe()
    {
        // Prefers the live NetworkManager singleton over the serialized reference when it is a
        // NetworkManagerMMO.
        NetworkManagerMMO networkManager = NetworkManager.singleton as NetworkManagerMMO;
        if (networkManager != null && manager != networkManager)
            manager = networkManager;

        if (subscribed || manager == null)
            return;

        manager.CharacterSelectionPresentationRebuildRequested += Rebuild;
        subscribed = true;
    }

    private void Rebuild()
    {
        ClearEntries();
        CharactersAvailableMsg.CharacterPreview[] characters = manager.charactersAvailableMsg.characters;
        if (characters == null || characters.Length == 0)
        {
            // With no characters, the manager's selection is cleared and no rows are built.
            manager.selection = -1;
            return;
        }

        for (int i = 0; i < characters.Length; ++i)
        {
            // Copied per iteration so each click lambda captures its own index.
            int index = i;
            CharactersAvailableMsg.CharacterPreview preview = characters[index];
            UICharacterSelectionEntry entry = Instantiate(entryTemplate, content);
            entry.gameObject.SetActive(true);

            RectTransform rect = entry.transform as RectTransform;
            rect.anchorMin = new Vector2(0, 1);
            rect.anchorMax = new Vector2(1, 1);
            rect.pivot = new Vector2(0.5f, 1);
            // Rows are 78 tall with a 10-unit gap, so row 2 starts at y = -176.
            rect.anchoredPosition = new Vector2(0, -index * 88);
            rect.sizeDelta = new Vector2(0, 78);

            entry.Bind(
                preview.name,
                preview.level,
                GetDisplayClass(preview.className),
                () => Select(index));
            entries.Add(entry);
        }

        content.sizeDelta = new Vector2(content.sizeDelta.x, characters.Length * 88);
        int restored = NetworkManagerMMO.IndexOfNamedCharacter(characters, manager.preferredCharacterName, lastSelectedIndex);
        // The preferred name is cleared once used, so it affects only this rebuild.
        manager.preferredCharacterName = "";
        Select(restored);

        if (scrollRect != null)
            scrollRect.verticalNormalizedPosition = characters.Length <= 1
                ? 1f
                : 1f - (float)restored / (characters.Length - 1);
    }

    private void ClearEntries()
    {
        foreach (UICharacterSelectionEntry entry in entries)
        {
            if (entry != null)
            {
                // Destroy only takes effect at frame end, so deactivating first hides the old row
                // at once.
                entry.gameObject.SetActive(false);
                Destroy(entry.gameObject);
            }
        }
        entries.Clear();
    }

    private void Select(int index)
    {
        // Out-of-range indices, including -1, leave the selection and highlight unchanged.
        if (manager.charactersAvailableMsg.characters == null
            || index < 0
            || index >= manager.charactersAvailableMsg.characters.Length)
            return;

        lastSelectedIndex = index;
        manager.selection = index;
        for (int i = 0; i < entries.Count; ++i)
            entries[i].SetSelected(i == index);

        manager.ShowCharacterSelectionPreview(index);
    }

    private string GetDisplayClass(string classIdentifier)
    {
        // Known base classes use their standard display name. Otherwise the inspector table is
        // searched, then a localized fallback is used.
        PlayerBaseClass baseClass = PlayerSpecializationCatalog.ResolveBaseClass(classIdentifier);
        if (baseClass != PlayerBaseClass.Unknown)
            return PlayerGameplayIdentity.DisplayName(baseClass);

        foreach (ClassDisplayName displayName in classDisplayNames)
            if (displayName.classIdentifier == classIdentifier)
                return displayName.displayName;

        return ElriTec.WTLocalization.Get("ui.unknown_class");
    }
}

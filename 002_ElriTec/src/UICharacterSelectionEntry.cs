/*
 * One row in the character list. Bind stores the name, level and class, writes them to the labels
 * and wires the click callback. The subtitle is rebuilt from the stored values whenever the
 * language changes while the row is enabled.
 */
using UnityEngine;
using UnityEngine.UI;

public sealed class UICharacterSelectionEntry : MonoBehaviour
{
    [SerializeField] private Button button;
    [SerializeField] private Image background;
    [SerializeField] private Text nameText;
    [SerializeField] private Text subtitleText;
    [SerializeField] private Color normalColor = new Color(0.09f, 0.12f, 0.17f, 0.9f);
    [SerializeField] private Color selectedColor = new Color(0.29f, 0.22f, 0.12f, 0.96f);

    private string shownName;
    private int shownLevel;
    private string shownClass;
    private bool bound;

    private void OnEnable()
    {
        ElriTec.WTLocalization.LanguageChanged += OnLanguageChanged;
    }

    private void OnDisable()
    {
        ElriTec.WTLocalization.LanguageChanged -= OnLanguageChanged;
    }

    private void OnLanguageChanged(string _)
    {
        // Ignored until the first Bind, so an unbound row never overwrites its labels.
        if (bound) ApplyPresentation();
    }

    public void Bind(string characterName, int level, string displayClass, System.Action onSelected)
    {
        ElriTec.WTLocalizedText nameTranslation = nameText.GetComponent<ElriTec.WTLocalizedText>();
        // With any WTLocalizedText removed, the name label shows the character name exactly as
        // passed in.
        if (nameTranslation != null) DestroyImmediate(nameTranslation);
        shownName = characterName;
        shownLevel = level;
        shownClass = displayClass;
        bound = true;
        ApplyPresentation();
        // Clearing listeners first keeps a re-bound row from also invoking earlier callbacks.
        button.onClick.RemoveAllListeners();
        button.onClick.AddListener(() => onSelected());
    }

    private void ApplyPresentation()
    {
        nameText.text = shownName;
        subtitleText.text = ElriTec.WTLocalization.Get("ui.level_class", shownLevel, shownClass);
    }

    public void SetSelected(bool selected)
    {
        background.color = selected ? selectedColor : normalColor;
    }
}

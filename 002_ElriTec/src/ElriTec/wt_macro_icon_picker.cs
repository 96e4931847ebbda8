/*
 * Builds and shows a modal icon picker entirely in code: a titled panel with a search field, a
 * scrolling eight-column grid of icon buttons, a hover label and an AUTO button. Open reuses any
 * existing picker, even an inactive one, and builds the UI only when it creates a new one. Every
 * opening clears the search and re-highlights the current id. Typing hides cells whose search text
 * lacks the trimmed query, ignoring case. Clicking a cell or AUTO stores the id, passes it to the
 * owning window's ApplyIconChoice and moves the yellow highlight, with an empty id standing for
 * AUTO; WTMacroIconHover on each cell feeds its search text into the hover label.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ElriTec
{
    // A separate modal grid of icons, filterable by search. Shows only icons the game
    // ships (WTMacroIconCatalog).
    public sealed class WTMacroIconPicker : MonoBehaviour
    {
        /// <summary>
        /// Side in pixels of each square icon cell in the grid layout.
        /// </summary>
        const float Cell = 44f;
        /// <summary>
        /// Fixed column count of the grid; rows are added as needed and the content height follows
        /// through the ContentSizeFitter.
        /// </summary>
        const int Columns = 8;

        /// <summary>
        /// Window that receives every choice; Open replaces it each time, so a reused picker
        /// reports to the latest caller.
        /// </summary>
        WTMacroWindow owner;
        /// <summary>
        /// One record per catalog entry that has a sprite, built once by BuildCells; the filter and
        /// highlight loops walk this list.
        /// </summary>
        readonly List<CellView> cells = new List<CellView>();
        InputField searchField;
        Text hoverLabel;
        /// <summary>
        /// Id of the chosen icon; empty means AUTO, and then no cell is highlighted.
        /// </summary>
        string selectedId = "";
        /// <summary>
        /// Raw query last read by ApplyFilter; Show resets it to empty.
        /// </summary>
        string lastSearch = "";
        /// <summary>
        /// Grid content that CreateCell parents each icon under; Build sets it before calling
        /// BuildCells.
        /// </summary>
        Transform grid;

        public static void Open(WTMacroWindow owner, RectTransform canvas, string currentId)
        {
            // Inactive objects are included because the close button only deactivates the picker,
            // so a closed picker is found and reopened instead of being built again.
            WTMacroIconPicker existing = FindAnyObjectByType<WTMacroIconPicker>(FindObjectsInactive.Include);
            if (existing != null)
            {
                if (existing.GetComponent<quaviNix.UICancelPanel>() == null)
                {
                    existing.gameObject.AddComponent<quaviNix.UICancelPanel>();
                }
                // In the reuse path the canvas argument is not used and Build is not rerun, so the
                // existing cells stay.
                existing.gameObject.SetActive(true);
                existing.owner = owner;
                existing.selectedId = currentId ?? "";
                existing.Show();
                return;
            }
            // With no canvas a new picker has nothing to be parented to, so nothing opens.
            if (canvas == null) return;

            GameObject go = new GameObject("Macro Icon Picker",
                typeof(RectTransform), typeof(Image), typeof(WTMacroIconPicker),
                typeof(quaviNix.UICancelPanel));
            // Layer taken from the canvas; every child created later copies this object's layer in
            // turn.
            go.layer = canvas.gameObject.layer;
            RectTransform rt = go.GetComponent<RectTransform>();
            rt.SetParent(canvas, false);
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            // A 420 by 470 panel centred on the canvas; Build places children as offsets from this
            // centre, so the title at y 210 sits near the top edge 235 above it.
            rt.sizeDelta = new Vector2(420f, 470f);
            go.GetComponent<Image>().color = new Color(0.055f, 0.048f, 0.042f, 0.98f);

            WTMacroIconPicker picker = go.GetComponent<WTMacroIconPicker>();
            picker.owner = owner;
            picker.selectedId = currentId ?? "";
            // Build must run before Show, because Show works on the search field and cells that
            // Build creates.
            picker.Build();
            picker.Show();
        }

        void Build()
        {
            Label(transform, "Title", "Choose Icon", 16, new Vector2(-40f, 210f), new Vector2(260f, 28f), TextAnchor.MiddleLeft);
            // Closing only deactivates the object, keeping the built grid for the next Open.
            Button(transform, "X", new Vector2(180f, 210f), new Vector2(32f, 24f), () => gameObject.SetActive(false));

            searchField = Field(transform, new Vector2(0f, 175f), new Vector2(380f, 26f));
            // Each edit refilters; the passed text is ignored because ApplyFilter reads the field
            // itself.
            searchField.onValueChanged.AddListener((string _) => ApplyFilter());

            GameObject viewport = new GameObject("Viewport", typeof(RectTransform), typeof(Image), typeof(Mask));
            viewport.layer = gameObject.layer;
            RectTransform vr = viewport.GetComponent<RectTransform>();
            vr.SetParent(transform, false);
            vr.anchorMin = vr.anchorMax = new Vector2(0.5f, 0.5f);
            vr.anchoredPosition = new Vector2(0f, 10f);
            vr.sizeDelta = new Vector2(380f, 310f);
            viewport.GetComponent<Image>().color = new Color(0.1f, 0.09f, 0.07f, 1f);
            // The mask clips the grid to the viewport and still draws its own dark fill as the
            // background.
            viewport.GetComponent<Mask>().showMaskGraphic = true;
            ScrollRect scroll = viewport.AddComponent<ScrollRect>();

            GameObject content = new GameObject("Grid", typeof(RectTransform), typeof(GridLayoutGroup), typeof(ContentSizeFitter));
            content.layer = gameObject.layer;
            RectTransform cr = content.GetComponent<RectTransform>();
            cr.SetParent(vr, false);
            // Anchored across the top edge with its pivot at the top, the content keeps the
            // viewport width and grows downward as the fitter sets its height from the grid's
            // preferred size.
            cr.anchorMin = new Vector2(0f, 1f);
            cr.anchorMax = new Vector2(1f, 1f);
            cr.pivot = new Vector2(0.5f, 1f);
            cr.anchoredPosition = Vector2.zero;
            cr.sizeDelta = new Vector2(0f, 0f);
            GridLayoutGroup layout = content.GetComponent<GridLayoutGroup>();
            layout.cellSize = new Vector2(Cell, Cell);
            layout.spacing = new Vector2(4f, 4f);
            layout.padding = new RectOffset(8, 8, 8, 8);
            layout.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            layout.constraintCount = Columns;
            layout.childAlignment = TextAnchor.UpperLeft;
            content.GetComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            scroll.content = cr;
            scroll.viewport = vr;
            scroll.horizontal = false;
            scroll.vertical = true;
            // Clamped movement stops scrolling past the content edges.
            scroll.movementType = ScrollRect.MovementType.Clamped;
            grid = content.transform;

            hoverLabel = Label(transform, "Hover", "", 11, new Vector2(0f, -160f), new Vector2(380f, 22f), TextAnchor.MiddleLeft);

            // AUTO clears the choice instead of picking an icon.
            Button(transform, "AUTO", new Vector2(0f, -195f), new Vector2(120f, 26f), ChooseAuto);
            BuildCells();
        }

        void Show()
        {
            if (searchField != null) searchField.text = "";
            lastSearch = "";
            // ApplyFilter is called directly so all cells are shown even if clearing the text
            // raised no change event.
            ApplyFilter();
            Highlight();
        }

        void BuildCells()
        {
            WTMacroIconCatalog catalog = WTMacroIconCatalog.Instance;
            WTMacroIconEntry[] entries = catalog != null ? catalog.entries : null;
            // A missing catalog or entries array leaves the grid empty without error.
            if (entries == null) return;
            for (int i = 0; i < entries.Length; i++)
            {
                WTMacroIconEntry entry = entries[i];
                // Entries without a sprite get no cell, so they never appear or match a search.
                if (entry == null || entry.sprite == null) continue;
                cells.Add(CreateCell(entry));
            }
        }

        CellView CreateCell(WTMacroIconEntry entry)
        {
            GameObject go = new GameObject("Icon", typeof(RectTransform), typeof(Image), typeof(Button), typeof(WTMacroIconHover));
            go.layer = gameObject.layer;
            RectTransform rt = go.GetComponent<RectTransform>();
            rt.SetParent(grid, false);
            go.GetComponent<Image>().color = new Color(0.14f, 0.12f, 0.08f, 1f);
            Button b = go.GetComponent<Button>();
            // With no transition, the highlight frame is the only visual state a cell shows.
            b.transition = Selectable.Transition.None;
            // The id is copied into a local so each listener keeps the id of its own entry.
            string capturedId = entry.id;
            b.onClick.AddListener(() => Choose(capturedId));

            // Yellow frame shown when this is the chosen icon.
            GameObject highlight = new GameObject("Highlight", typeof(RectTransform), typeof(Image));
            highlight.layer = gameObject.layer;
            RectTransform hr = highlight.GetComponent<RectTransform>();
            // The frame is added before the sprite child, so it draws beneath it and shows only in
            // the 3-pixel border left by the sprite's inset.
            hr.SetParent(rt, false);
            hr.anchorMin = Vector2.zero;
            hr.anchorMax = Vector2.one;
            hr.offsetMin = Vector2.zero;
            hr.offsetMax = Vector2.zero;
            Image hi = highlight.GetComponent<Image>();
            hi.color = new Color(0.9f, 0.74f, 0.28f, 1f);
            // Raycasts are off on the frame and sprite so clicks and pointer events reach the
            // cell's own Image and Button.
            hi.raycastTarget = false;
            hi.enabled = false;

            GameObject child = new GameObject("Sprite", typeof(RectTransform), typeof(Image));
            child.layer = gameObject.layer;
            RectTransform cr = child.GetComponent<RectTransform>();
            cr.SetParent(rt, false);
            cr.anchorMin = Vector2.zero;
            cr.anchorMax = Vector2.one;
            cr.offsetMin = new Vector2(3f, 3f);
            cr.offsetMax = new Vector2(-3f, -3f);
            Image img = child.GetComponent<Image>();
            img.sprite = entry.sprite;
            img.preserveAspect = true;
            img.raycastTarget = false;

            // The hover text is the entry's search text, the same string the filter matches
            // against.
            go.GetComponent<WTMacroIconHover>().Configure(this, entry.search);
            // Null search text is stored as empty so the filter's IndexOf never sees null; such a
            // cell then shows only while the query is blank.
            return new CellView { root = go, icon = img, highlight = hi, entry = entry, search = entry.search ?? "" };
        }

        void ApplyFilter()
        {
            string query = searchField != null ? searchField.text : "";
            lastSearch = query ?? "";
            // Trimming makes a query of only spaces show every cell; a query of " sword " matches
            // any search text containing "sword" in any case.
            string filter = lastSearch.Trim();
            for (int i = 0; i < cells.Count; i++)
            {
                bool show = filter.Length == 0 || cells[i].search.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0;
                // SetActive is called only on change; inactive cells drop out of the
                // GridLayoutGroup, so the visible ones close up.
                if (cells[i].root.activeSelf != show) cells[i].root.SetActive(show);
            }
        }

        void Highlight()
        {
            for (int i = 0; i < cells.Count; i++)
                cells[i].highlight.enabled = !string.IsNullOrEmpty(selectedId) && cells[i].entry.id == selectedId;
        }

        void ChooseAuto()
        {
            selectedId = "";
            // Passes the empty id that selectedId also uses for AUTO; the null check lets the
            // highlight update even with no owner.
            owner?.ApplyIconChoice("");
            Highlight();
        }
        void Choose(string id)
        {
            // A null id is stored as empty, which Highlight treats as no selection.
            selectedId = id ?? "";
            owner?.ApplyIconChoice(selectedId);
            Highlight();
        }
        /// <summary>
        /// Called by WTMacroIconHover on pointer enter and exit; null text clears the label.
        /// </summary>
        internal void SetHover(string text)
        {
            if (hoverLabel != null) hoverLabel.text = text ?? "";
        }

        /// <summary>
        /// Per-cell record tying the cell's GameObject, frame image and entry to the search text
        /// that ApplyFilter tests.
        /// </summary>
        sealed class CellView
        {
            public GameObject root;
            public Image icon;
            public Image highlight;
            public WTMacroIconEntry entry;
            public string search;
        }

        /// <summary>
        /// Builds the search input with its text child inset 6 by 2 pixels from the edges and no
        /// placeholder.
        /// </summary>
        static InputField Field(Transform parent, Vector2 position, Vector2 size)
        {
            GameObject go = new GameObject("Search", typeof(RectTransform), typeof(Image), typeof(InputField));
            go.layer = parent.gameObject.layer;
            RectTransform rt = go.GetComponent<RectTransform>();
            rt.SetParent(parent, false);
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = position;
            rt.sizeDelta = size;
            go.GetComponent<Image>().color = new Color(0.12f, 0.11f, 0.09f, 1f);
            Text text = Label(go.transform, "Text", "", 12, Vector2.zero, Vector2.zero, TextAnchor.MiddleLeft);
            text.rectTransform.anchorMin = Vector2.zero;
            text.rectTransform.anchorMax = Vector2.one;
            text.rectTransform.offsetMin = new Vector2(6f, 2f);
            text.rectTransform.offsetMax = new Vector2(-6f, -2f);
            text.color = new Color(0.92f, 0.86f, 0.7f, 1f);
            text.raycastTarget = true;
            text.supportRichText = false;
            InputField field = go.GetComponent<InputField>();
            field.textComponent = text;
            field.placeholder = null;
            field.customCaretColor = true;
            field.caretColor = Color.white;
            return field;
        }

        /// <summary>
        /// Creates a centre-anchored Text in the built-in legacy font; raycasts are off so labels
        /// never block clicks on what lies below.
        /// </summary>
        static Text Label(Transform parent, string name, string text, int size, Vector2 position, Vector2 dimensions, TextAnchor alignment)
        {
            GameObject go = new GameObject(name, typeof(RectTransform), typeof(Text));
            go.layer = parent.gameObject.layer;
            RectTransform rt = go.GetComponent<RectTransform>();
            rt.SetParent(parent, false);
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = position;
            rt.sizeDelta = dimensions;
            Text t = go.GetComponent<Text>();
            t.font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            t.text = text;
            t.fontSize = size;
            t.alignment = alignment;
            t.color = new Color(0.92f, 0.86f, 0.7f, 1f);
            t.raycastTarget = false;
            return t;
        }

        /// <summary>
        /// Creates a centre-anchored button whose GameObject is named after its caption.
        /// </summary>
        static Button Button(Transform parent, string text, Vector2 position, Vector2 dimensions, UnityEngine.Events.UnityAction action)
        {
            GameObject go = new GameObject(text, typeof(RectTransform), typeof(Image), typeof(Button));
            go.layer = parent.gameObject.layer;
            RectTransform rt = go.GetComponent<RectTransform>();
            rt.SetParent(parent, false);
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = position;
            rt.sizeDelta = dimensions;
            go.GetComponent<Image>().color = new Color(0.14f, 0.12f, 0.08f, 1f);
            Button button = go.GetComponent<Button>();
            button.onClick.AddListener(action);
            Text label = Label(go.transform, "Text", text, 11, Vector2.zero, Vector2.zero, TextAnchor.MiddleCenter);
            label.rectTransform.anchorMin = Vector2.zero;
            label.rectTransform.anchorMax = Vector2.one;
            // Full-stretch anchors with a zero sizeDelta make the caption cover the whole button.
            label.rectTransform.sizeDelta = Vector2.zero;
            return button;
        }
    }

    // Reports which icon is under the pointer.
    internal sealed class WTMacroIconHover : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        /// <summary>
        /// Picker to report to and text to show, both set by Configure right after the cell is
        /// created.
        /// </summary>
        WTMacroIconPicker picker;
        string label;

        public void Configure(WTMacroIconPicker owner, string text)
        {
            picker = owner;
            label = text;
        }
        /// <summary>
        /// The null check makes a cell that was never configured ignore pointer events.
        /// </summary>
        public void OnPointerEnter(PointerEventData eventData) { picker?.SetHover(label); }
        /// <summary>
        /// Leaving a cell clears the label, so it only ever names the cell under the pointer.
        /// </summary>
        public void OnPointerExit(PointerEventData eventData) { picker?.SetHover(""); }
    }
}

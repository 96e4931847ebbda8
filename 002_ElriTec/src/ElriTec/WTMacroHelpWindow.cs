/*
 * Shows a movable, scrollable panel of fixed macro reference text, built in code the first time it
 * is opened and reused after that. Open looks for an existing instance, including inactive ones,
 * and reactivates it. If there is none, it creates the root under the given canvas, builds the
 * header, close button and masked scroll view, then places the panel. The position goes through
 * WTMacroUiPersistence: RestorePosition reads it on every open, and SavePosition is given to the
 * header drag handle as its callback. Closing only deactivates the GameObject, so the next Open
 * finds it and skips Build.
 */
using UnityEngine;
using UnityEngine.UI;

namespace ElriTec
{
    /// <summary>
    /// Read-only macro help window.
    /// </summary>
    public sealed class WTMacroHelpWindow : MonoBehaviour
    {
        /// <summary>
        /// The content Text shows this string exactly as written, and nothing parses it, so editing
        /// it changes only what players read; in this verbatim string a doubled quote ("") prints
        /// as one quote mark.
        /// </summary>
        private const string HelpText =
@"CORE RULE
Each physical button press can perform at most one gameplay action.
Cast sequences require one button press for every step. They never play automatically.

COMMANDS
/cast <ability>
/cast [conditions] <ability>
/castsequence <ability>, <ability>, ...
/castsequence reset=target ...
/castsequence reset=focus ...
/castsequence reset=5 ...
/castsequence reset=target/5 ...
/castsequence reset=focus/5 ...
/use <item>
/target <name>
/targetparty <1-4>
/target [@focus]
/target [@targettarget]
/focus
/clearfocus
/assist

A macro may contain only one command line. Blank lines and # or // comments are allowed.

SELECTORS
@target — Current normal Target.
@focus — Focus. Does not change displayed Target.
@targettarget — Current Target's Target.

CONDITIONS
help — Friendly.
harm — Hostile.
dead — Dead.
nodead — Alive.
mod:shift — Shift held.
mod:ctrl — Ctrl held.
mod:alt — Alt held.
nomod — No Shift/Ctrl/Alt held.
Comma = AND. All listed conditions in one [block] must match.
Semicolon = next conditional alternative. The first matching branch runs. Later branches are ignored on that press.

CAST SEQUENCE
Each press attempts only the current step. If that ability cannot be used, the sequence stays on that step. It does not skip ahead to the next ready ability.
A sequence may include one [selector,conditions] block that applies to every step, for example:
/castsequence [@focus,help,nodead] Mend, Quick Mend
Maximum 12 steps. Per-step condition blocks are not supported.
The sequence advances only when the client accepts the skill through the normal TryUse path and sends the usual use command. Server remains authoritative. Queued, out-of-range approach, cooldown, missing target, and similar local rejects do not advance the step.
reset=target / reset=focus return to step 1 when that unit changes or is cleared. reset=<seconds> returns to step 1 if the sequence has not successfully advanced for that many seconds. Combined forms reset=target/5 and reset=focus/5 are supported. The reset timer never casts anything by itself.
Sequence progress is runtime state for that macro id. Editing the body or deleting the macro resets it to step 1. Relog also starts at step 1. The current step is not saved.

EXAMPLES
BASIC:
/cast Quick Cut

FOCUS HEAL:
/cast [@focus,help,nodead] Mend

CONDITIONAL:
/cast [@focus,help,nodead] Mend; [@target,harm,nodead] Smite
First valid branch only. One action.

MODIFIER:
/cast [mod:shift,@focus,help] Mend; [@target,harm] Smite

TARGET:
/target Field Rat
/targetparty 1
Built-in mouseover casting is configured in Unit Frame settings.

ASSIST:
/assist

ITEM:
/use Health Potion
/use [mod:shift] Greater Health Potion; Health Potion

SEQUENCE:
/castsequence Quick Cut, Low Slash, Precision Strike
Press once → Quick Cut
Press again → Low Slash
Press again → Precision Strike
Press again → Quick Cut

TARGET RESET:
/castsequence reset=target Low Slash, Precision Strike
Changing Target returns the sequence to Low Slash.

TIME RESET:
/castsequence reset=5 Quick Cut, Low Slash, Precision Strike
If not advanced for 5 seconds, the next press starts with Quick Cut again. Nothing executes automatically while waiting.

NOT SUPPORTED
- automatic rotation playback
- waits, sleep, or delay followed by an action
- loops
- scripts / C#
- automatic repeated actions
- multiple gameplay actions per press
- spell + item on the same press
- target + spell on the same press
- automatic ""first spell off cooldown"" rotation
- combat / nocombat for now";

        /// <summary>
        /// Both rects must be set before RestorePosition or SavePosition will do anything, because
        /// each returns early on a null rect.
        /// </summary>
        private RectTransform canvasRect;
        private RectTransform panelRect;

        /// <summary>
        /// A canvas is needed only to create the window; an existing window can be reopened with a
        /// null canvas and keeps its earlier one.
        /// </summary>
        public static void Open(RectTransform canvas)
        {
            // Include is needed because Close deactivates the window; without it a closed window
            // would not be found and a second one would be built.
            WTMacroHelpWindow existing = FindAnyObjectByType<WTMacroHelpWindow>(FindObjectsInactive.Include);
            if (existing != null)
            {
                existing.canvasRect = canvas != null ? canvas : existing.canvasRect;
                existing.panelRect = existing.transform as RectTransform;
                // Windows created below already get UICancelPanel from the constructor's type
                // list; this adds it to an existing instance that lacks it.
                if (existing.GetComponent<quaviNix.UICancelPanel>() == null)
                    existing.gameObject.AddComponent<quaviNix.UICancelPanel>();
                existing.gameObject.SetActive(true);
                existing.RestorePosition();
                // Moving to the last sibling draws the reopened panel above the other UI under the
                // same parent.
                existing.transform.SetAsLastSibling();
                return;
            }
            // With no existing window and no canvas, nothing is created.
            if (canvas == null)
                return;

            GameObject go = new GameObject("Macro Help", typeof(RectTransform), typeof(Image), typeof(WTMacroHelpWindow), typeof(quaviNix.UICancelPanel)) { layer = canvas.gameObject.layer };
            RectTransform rt = go.GetComponent<RectTransform>();
            rt.SetParent(canvas, false);
            // Centred anchors and pivot make anchoredPosition an offset from the canvas centre, so
            // the default (80, 20) puts the panel's centre 80 units right of and 20 up from the
            // canvas centre.
            rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(520f, 460f);
            go.GetComponent<Image>().color = new Color(0.055f, 0.048f, 0.042f, 0.98f);
            WTMacroHelpWindow window = go.GetComponent<WTMacroHelpWindow>();
            window.canvasRect = canvas;
            window.panelRect = rt;
            // Build must run after both rects are assigned, because it hands them to the header
            // drag handle.
            window.Build();
            window.RestorePosition();
        }

        private void RestorePosition()
        {
            if (panelRect == null || canvasRect == null)
                return;
            WTMacroUiSave save = WTMacroUiPersistence.Load();
            // With no saved help position, the fallback is (80, 20); either value is passed
            // through ClampToCanvas before it is applied.
            Vector2 pos = save.hasHelp ? WTMacroUiPersistence.FromNormalized(save.helpNormalized, canvasRect) : new Vector2(80f, 20f);
            panelRect.anchoredPosition = WTMacroUiPersistence.ClampToCanvas(panelRect, canvasRect, pos);
        }

        private void SavePosition()
        {
            if (panelRect == null || canvasRect == null)
                return;
            // The value written here is read back through FromNormalized in RestorePosition, so
            // the two conversions have to stay paired.
            WTMacroUiPersistence.SaveHelp(WTMacroUiPersistence.ToNormalized(panelRect, canvasRect));
        }

        /// <summary>
        /// Runs once per created window, from Open's creation path only; reopening never rebuilds
        /// the hierarchy.
        /// </summary>
        private void Build()
        {
            // The header spans the full width along the top edge and is 36 units high; its drag
            // handle moves panelRect within canvasRect.
            GameObject header = new GameObject("Header", typeof(RectTransform), typeof(Image), typeof(WTMacroPanelDragHandle)) { layer = gameObject.layer };
            RectTransform hrt = header.GetComponent<RectTransform>();
            hrt.SetParent(transform, false);
            hrt.anchorMin = new Vector2(0f, 1f);
            hrt.anchorMax = new Vector2(1f, 1f);
            hrt.pivot = new Vector2(0.5f, 1f);
            hrt.anchoredPosition = Vector2.zero;
            hrt.sizeDelta = new Vector2(0f, 36f);
            header.GetComponent<Image>().color = new Color(0.10f, 0.08f, 0.06f, 1f);
            // SavePosition is passed as the handle's callback; when it runs is decided by
            // WTMacroPanelDragHandle.
            header.GetComponent<WTMacroPanelDragHandle>().Configure(panelRect, canvasRect, SavePosition);

            GameObject title = new GameObject("Title", typeof(RectTransform), typeof(Text)) { layer = gameObject.layer };
            RectTransform trt = title.GetComponent<RectTransform>();
            trt.SetParent(hrt, false);
            trt.anchorMin = Vector2.zero;
            trt.anchorMax = Vector2.one;
            trt.offsetMin = new Vector2(12f, 0f);
            // The title is inset 12 units from the left and 64 from the right; turning
            // raycastTarget off stops it from catching clicks meant for the drag handle or the
            // close button.
            trt.offsetMax = new Vector2(-64f, 0f);
            Text titleText = title.GetComponent<Text>();
            titleText.font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            titleText.text = "WANDERING TALES MACROS";
            // The English text is set first, and then a WTLocalizedText with the key is attached.
            titleText.gameObject.AddComponent<WTLocalizedText>().SetKey("ui.macro_help_title");
            titleText.fontSize = 15;
            titleText.alignment = TextAnchor.MiddleLeft;
            titleText.color = new Color(0.92f, 0.86f, 0.70f, 1f);
            titleText.raycastTarget = false;

            GameObject close = new GameObject("Close", typeof(RectTransform), typeof(Image), typeof(Button)) { layer = gameObject.layer };
            RectTransform crt = close.GetComponent<RectTransform>();
            crt.SetParent(hrt, false);
            // Anchored at the header's top-right corner, 8 units in and 6 down; at 24 high inside
            // the 36-unit header, this leaves 6 units above and 6 below.
            crt.anchorMin = crt.anchorMax = crt.pivot = new Vector2(1f, 1f);
            crt.anchoredPosition = new Vector2(-8f, -6f);
            crt.sizeDelta = new Vector2(78f, 24f);
            close.GetComponent<Image>().color = new Color(0.14f, 0.12f, 0.08f, 1f);
            // Closing only deactivates the window, which keeps its built hierarchy for the next
            // Open.
            close.GetComponent<Button>().onClick.AddListener(() => gameObject.SetActive(false));

            GameObject closeText = new GameObject("Text", typeof(RectTransform), typeof(Text)) { layer = gameObject.layer };
            RectTransform cttrt = closeText.GetComponent<RectTransform>();
            cttrt.SetParent(crt, false);
            cttrt.anchorMin = Vector2.zero;
            cttrt.anchorMax = Vector2.one;
            cttrt.sizeDelta = Vector2.zero;
            Text cttText = closeText.GetComponent<Text>();
            cttText.font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            cttText.text = "Close";
            cttText.gameObject.AddComponent<WTLocalizedText>().SetKey("ui.close");
            cttText.fontSize = 11;
            cttText.alignment = TextAnchor.MiddleCenter;
            cttText.color = new Color(0.92f, 0.86f, 0.70f, 1f);
            cttText.raycastTarget = false;

            GameObject viewport = new GameObject("Viewport", typeof(RectTransform), typeof(Image), typeof(Mask)) { layer = gameObject.layer };
            RectTransform vrt = viewport.GetComponent<RectTransform>();
            vrt.SetParent(transform, false);
            vrt.anchorMin = Vector2.zero;
            vrt.anchorMax = Vector2.one;
            vrt.offsetMin = new Vector2(12f, 12f);
            // The viewport fills the panel, less 12 units on three sides and 44 at the top (the
            // 36-unit header plus an 8-unit gap); the Mask clips the scrolling text to this area.
            vrt.offsetMax = new Vector2(-12f, -44f);
            viewport.GetComponent<Image>().color = new Color(0.080f, 0.070f, 0.050f, 1f);
            // showMaskGraphic keeps the viewport's own background colour visible behind the text.
            viewport.GetComponent<Mask>().showMaskGraphic = true;

            GameObject content = new GameObject("Content", typeof(RectTransform), typeof(Text), typeof(ContentSizeFitter)) { layer = gameObject.layer };
            RectTransform crt2 = content.GetComponent<RectTransform>();
            crt2.SetParent(vrt, false);
            // The content stretches across the viewport's width from its top edge, and the
            // ContentSizeFitter sets its height; when that height is taller than the viewport, the
            // ScrollRect has a range to scroll.
            crt2.anchorMin = new Vector2(0f, 1f);
            crt2.anchorMax = new Vector2(1f, 1f);
            crt2.pivot = new Vector2(0.5f, 1f);
            crt2.anchoredPosition = Vector2.zero;
            crt2.sizeDelta = new Vector2(0f, 0f);
            Text ctext = content.GetComponent<Text>();
            ctext.font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            ctext.fontSize = 12;
            ctext.alignment = TextAnchor.UpperLeft;
            ctext.color = new Color(0.90f, 0.84f, 0.68f, 1f);
            ctext.horizontalOverflow = HorizontalWrapMode.Wrap;
            // Vertical overflow lets the text grow past its rect instead of being cut off, so the
            // fitter can size the rect to the full text.
            ctext.verticalOverflow = VerticalWrapMode.Overflow;
            ctext.raycastTarget = false;
            ctext.text = HelpText;
            content.GetComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            content.GetComponent<ContentSizeFitter>().horizontalFit = ContentSizeFitter.FitMode.Unconstrained;

            // The ScrollRect sits on the panel root and scrolls vertically only; Clamped keeps the
            // content from being dragged past its edges.
            ScrollRect scroll = gameObject.AddComponent<ScrollRect>();
            scroll.viewport = vrt;
            scroll.content = crt2;
            scroll.horizontal = false;
            scroll.vertical = true;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.scrollSensitivity = 24f;
        }
    }
}

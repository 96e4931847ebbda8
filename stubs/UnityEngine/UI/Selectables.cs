// Stand-in for the engine: UI controls (Selectable, Button, Toggle, Slider, Scrollbar, Dropdown, InputField)
// that keep their state and fire their events.
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class Selectable : UIBehaviour
    {
        public enum Transition { None, ColorTint, SpriteSwap, Animation }

        public bool interactable { get; set; } = true;
        public Graphic targetGraphic { get; set; }
        public Transition transition { get; set; } = Transition.ColorTint;
        public ColorBlock colors { get; set; } = ColorBlock.defaultColorBlock;
        public SpriteState spriteState { get; set; }

        // Interactable as the engine decides it: the control and every CanvasGroup above it allow it.
        public virtual bool IsInteractable()
        {
            if (!interactable) return false;
            // Climbs all the way to the root; Unity stops climbing after a CanvasGroup whose
            // ignoreParentGroups is set.
            for (Transform t = transform; t != null; t = t.parent)
            {
                CanvasGroup g = t.GetComponent<CanvasGroup>();
                if (g != null && g.enabled && !g.interactable) return false;
            }
            return true;
        }
    }

    public class Button : Selectable, IPointerClickHandler
    {
        [Serializable] public class ButtonClickedEvent : UnityEvent { }

        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            if (!isActiveAndEnabled || !IsInteractable()) return;
            onClick.Invoke();
        }
    }

    public class Toggle : Selectable, IPointerClickHandler
    {
        [Serializable] public class ToggleEvent : UnityEvent<bool> { }

        public Graphic graphic { get; set; }
        public ToggleEvent onValueChanged { get; set; } = new ToggleEvent();

        bool on;
        public bool isOn
        {
            get => on;
            set
            {
                if (on == value) return;
                on = value;
                // Unity's Toggle also fades its graphic in or out to match; here the graphic is
                // left as it is.
                onValueChanged.Invoke(on);
            }
        }

        public void SetIsOnWithoutNotify(bool value) => on = value;

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            if (!isActiveAndEnabled || !IsInteractable()) return;
            isOn = !isOn;
        }
    }

    public class Slider : Selectable
    {
        [Serializable] public class SliderEvent : UnityEvent<float> { }

        public RectTransform fillRect { get; set; }
        public RectTransform handleRect { get; set; }
        public SliderEvent onValueChanged { get; set; } = new SliderEvent();

        float min, max = 1f, current;
        public float minValue
        {
            get => min;
            // Re-clamps the value silently; Unity's Slider raises onValueChanged when a new limit
            // moves the value.
            set { min = value; SetValueWithoutNotify(current); }
        }
        public float maxValue
        {
            get => max;
            set { max = value; SetValueWithoutNotify(current); }
        }
        public float value
        {
            get => current;
            set
            {
                float before = current;
                SetValueWithoutNotify(value);
                if (current != before) onValueChanged.Invoke(current);
            }
        }

        public void SetValueWithoutNotify(float input) => current = Mathf.Clamp(input, min, max);
    }

    public class Scrollbar : Selectable
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }

        public Direction direction { get; set; }
        public RectTransform handleRect { get; set; }
    }

    public class Dropdown : Selectable
    {
        [Serializable] public class DropdownEvent : UnityEvent<int> { }

        [Serializable]
        public class OptionData
        {
            public string text { get; set; }
            public OptionData(string text) { this.text = text; }
        }

        public RectTransform template { get; set; }
        public Text captionText { get; set; }
        public Text itemText { get; set; }
        public DropdownEvent onValueChanged { get; set; } = new DropdownEvent();

        // New options show at once in the caption, as the engine's dropdown does.
        List<OptionData> optionList = new List<OptionData>();
        public List<OptionData> options
        {
            get => optionList;
            set
            {
                optionList = value;
                RefreshShownValue();
            }
        }

        int current;
        public int value
        {
            get => current;
            set
            {
                int before = current;
                SetValueWithoutNotify(value);
                if (current != before) onValueChanged.Invoke(current);
            }
        }

        public void SetValueWithoutNotify(int input)
        {
            // With no options the value becomes 0; Unity's Dropdown leaves it as it was.
            current = options.Count == 0 ? 0 : Mathf.Clamp(input, 0, options.Count - 1);
            RefreshShownValue();
        }

        public void RefreshShownValue()
        {
            if (captionText != null)
                captionText.text = options.Count > 0 ? options[Mathf.Min(current, options.Count - 1)].text : "";
        }
    }

    public class InputField : Selectable
    {
        public enum ContentType { Standard, Autocorrected, IntegerNumber, DecimalNumber, Alphanumeric, Name, EmailAddress, Password, Pin, Custom }
        public enum LineType { SingleLine, MultiLineSubmit, MultiLineNewline }

        [Serializable] public class OnChangeEvent : UnityEvent<string> { }
        [Serializable] public class SubmitEvent : UnityEvent<string> { }

        public ContentType contentType { get; set; }
        public LineType lineType { get; set; }
        public int characterLimit { get; set; }
        public Color caretColor { get; set; } = Color.white;
        public bool customCaretColor { get; set; }
        public Text textComponent { get; set; }
        public Graphic placeholder { get; set; }
        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();

        string current = "";
        public string text
        {
            get => current;
            set
            {
                string before = current;
                SetTextWithoutNotify(value);
                if (current != before) onValueChanged.Invoke(current);
            }
        }

        public void SetTextWithoutNotify(string input)
        {
            current = input ?? "";
            // Only the character limit is applied; Unity's field also drops characters its content
            // type rejects and strips line breaks from single-line text.
            if (characterLimit > 0 && current.Length > characterLimit) current = current.Substring(0, characterLimit);
            ForceLabelUpdate();
        }

        // The label shows the text, masked for passwords, as the engine's field does.
        public void ForceLabelUpdate()
        {
            if (textComponent != null)
                textComponent.text = contentType == ContentType.Password ? new string('*', current.Length) : current;
        }

        public void ActivateInputField()
        {
            if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(gameObject);
        }

        // What the console's `type` does: the text is entered, then editing ends.
        internal void Type(string input)
        {
            ActivateInputField();
            text = input;
            onEndEdit.Invoke(current);
        }
    }

    [Serializable]
    public struct ColorBlock
    {
        public Color normalColor { get; set; }
        public Color highlightedColor { get; set; }
        public Color pressedColor { get; set; }
        public Color selectedColor { get; set; }
        public Color disabledColor { get; set; }
        public float fadeDuration { get; set; }

        internal static ColorBlock defaultColorBlock => new ColorBlock
        {
            normalColor = Color.white,
            highlightedColor = new Color(0.96f, 0.96f, 0.96f, 1f),
            pressedColor = new Color(0.78f, 0.78f, 0.78f, 1f),
            selectedColor = new Color(0.96f, 0.96f, 0.96f, 1f),
            disabledColor = new Color(0.78f, 0.78f, 0.78f, 0.5f),
            fadeDuration = 0.1f
        };
    }

    [Serializable]
    public struct SpriteState
    {
        public Sprite highlightedSprite { get; set; }
        public Sprite pressedSprite { get; set; }
        public Sprite selectedSprite { get; set; }
        public Sprite disabledSprite { get; set; }
    }
}

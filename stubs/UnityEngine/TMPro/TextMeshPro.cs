// Stand-in for the engine's TextMeshPro package: text components and the input field kept as plain state.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    public abstract class TMP_Text : MaskableGraphic
    {
        public virtual string text { get; set; } = "";
        public TMP_FontAsset font { get; set; }
        public Material fontSharedMaterial { get; set; }
        public float fontSize { get; set; } = 36f;
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public bool enableWordWrapping
        {
            get => textWrappingMode != TextWrappingModes.NoWrap;
            set => textWrappingMode = value ? TextWrappingModes.Normal : TextWrappingModes.NoWrap;
        }
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public TextOverflowModes overflowMode { get; set; }
        public Color32 outlineColor { get; set; } = new Color32(0, 0, 0, 255);
        public float outlineWidth { get; set; }
        public bool extraPadding { get; set; }

        // No glyphs: every character is half the font size wide and a line is the font size high.
        public float preferredHeight => GetRenderedValues(false).y;

        public Vector2 GetRenderedValues(bool onlyVisibleCharacters)
        {
            if (string.IsNullOrEmpty(text)) return Vector2.zero;
            float wrapWidth = textWrappingMode != TextWrappingModes.NoWrap && rectTransform != null ? rectTransform.rect.width : 0f;
            float widest = 0f;
            int lines = 0;
            foreach (string line in text.Split('\n'))
            {
                // Rich-text tags count as characters here. A line that is too wide is split by
                // width alone, not at word breaks as TextMeshPro does, and onlyVisibleCharacters
                // changes nothing.
                float width = line.Length * fontSize * 0.5f;
                lines += wrapWidth > 0f && width > wrapWidth ? Mathf.CeilToInt(width / wrapWidth) : 1;
                widest = Mathf.Max(widest, wrapWidth > 0f ? Mathf.Min(width, wrapWidth) : width);
            }
            return new Vector2(widest, lines * fontSize);
        }

        // The engine rebuilds the glyph mesh here; there is no mesh to build.
        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false)
        {
        }
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }

    public class TextMeshPro : TMP_Text
    {
    }

    public class TMP_InputField : Selectable
    {
        public enum ContentType { Standard, Autocorrected, IntegerNumber, DecimalNumber, Alphanumeric, Name, EmailAddress, Password, Pin, Custom }

        [Serializable] public class OnChangeEvent : UnityEvent<string> { }
        [Serializable] public class SubmitEvent : UnityEvent<string> { }

        public ContentType contentType { get; set; }
        public int characterLimit { get; set; }
        public TMP_Text textComponent { get; set; }
        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
        public SubmitEvent onSubmit { get; set; } = new SubmitEvent();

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
            if (characterLimit > 0 && current.Length > characterLimit) current = current.Substring(0, characterLimit);
            if (textComponent != null)
                textComponent.text = contentType == ContentType.Password || contentType == ContentType.Pin ? new string('*', current.Length) : current;
        }

        // What the console's `type` does: the characters the content type allows are entered, then
        // the field is submitted and editing ends.
        internal void Type(string input)
        {
            var kept = new System.Text.StringBuilder();
            foreach (char c in input ?? "")
            {
                // Only IntegerNumber limits the characters: digits, plus a minus sign when nothing
                // is kept yet. The other content types, which the real field validates as it is
                // typed into, let every character through.
                if (contentType == ContentType.IntegerNumber && !(char.IsDigit(c) || (c == '-' && kept.Length == 0))) continue;
                kept.Append(c);
            }
            text = kept.ToString();
            onSubmit.Invoke(current);
            onEndEdit.Invoke(current);
        }
    }

    public class TMP_FontAsset : ScriptableObject
    {
        public List<TMP_FontAsset> fallbackFontAssetTable { get; set; } = new List<TMP_FontAsset>();

        // No glyph tables: the console shows every character.
        public bool HasCharacter(char character, bool searchFallbacks = false, bool tryAddCharacter = false) => true;
    }

    public class TMP_Settings : ScriptableObject
    {
        // No font assets ship with the stand-in, so there is no default font.
        public static TMP_FontAsset defaultFontAsset => null;
        public static List<TMP_FontAsset> fallbackFontAssets { get; } = new List<TMP_FontAsset>();
    }

    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, Left = 513, Center = 514, Right = 516, BottomLeft = 1025,
        BaselineLeft = 2049, BaselineRight = 2052, MidlineLeft = 4097, MidlineRight = 4100,
        CaplineLeft = 8193, CaplineRight = 8196
    }

    public enum TextOverflowModes { Overflow = 0, Ellipsis = 1 }
    public enum TextWrappingModes { NoWrap = 0, Normal = 1 }
    [Flags] public enum FontStyles { Normal = 0, Bold = 1 }
}

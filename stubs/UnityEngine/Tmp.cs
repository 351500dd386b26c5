// Stand-in for the TextMeshPro UI package (not TextMeshPro itself): text, dropdown and input field
// components that hold their values and fire their events.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft, Top, TopRight, Left, Center, Right, BottomLeft, Bottom, BottomRight,
        MidlineLeft, Midline, MidlineRight, CenterGeoAligned, Justified, Flush, Baseline, BaselineLeft, BaselineRight
    }

    public enum TextWrappingModes { NoWrap = 0, Normal = 1, PreserveWhitespace = 2, PreserveWhitespaceNoWrap = 3 }
    public enum TextOverflowModes { Overflow = 0, Ellipsis = 1, Masking = 2, Truncate = 3, ScrollRect = 4, Page = 5, Linked = 6 }

    public class TMP_FontAsset : UnityEngine.Object { }

    public static class TMP_Settings
    {
        public static TMP_FontAsset defaultFontAsset = new TMP_FontAsset { name = "Default" };
    }

    public class TMP_Text : MaskableGraphic
    {
        public virtual string text { get; set; } = "";
        public float fontSize = 36;
        public float fontSizeMin = 10, fontSizeMax = 72;
        public bool enableAutoSizing;
        public FontStyles fontStyle;
        public TextAlignmentOptions alignment;
        public TextWrappingModes textWrappingMode = TextWrappingModes.Normal;
        public TextOverflowModes overflowMode;
        public TMP_FontAsset font;
        public Material fontSharedMaterial;
        public Vector4 margin;
        public Color faceColor = Color.white;

        /// <summary>A rough size: about half the font size a character, one font size a line.</summary>
        public float preferredWidth
        {
            // Counts characters with no font measurement, unlike TextMeshPro, which measures the
            // font's glyphs and layout.
            get
            {
                int longest = 0;
                foreach (string line in (text ?? "").Split('\n')) longest = Math.Max(longest, line.Length);
                return longest * fontSize * 0.5f;
            }
        }

        public float preferredHeight => (text ?? "").Split('\n').Length * fontSize * 1.2f;
        /// <summary>
        /// Does nothing here; TextMeshPro regenerates the text mesh at once.
        /// </summary>
        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false) { }
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_Dropdown : Selectable
    {
        public class OptionData
        {
            public string text;
            public Sprite image;
            public OptionData() { }
            public OptionData(string text) { this.text = text; }
        }

        public class DropdownEvent : UnityEvent<int> { }

        public List<OptionData> options = new List<OptionData>();
        public DropdownEvent onValueChanged = new DropdownEvent();
        public TMP_Text captionText, itemText;
        public RectTransform template;
        int valueField;

        public int value { get => valueField; set => Set(value, true); }
        public void SetValueWithoutNotify(int v) => Set(v, false);

        void Set(int v, bool notify)
        {
            v = options.Count == 0 ? 0 : Mathf.Clamp(v, 0, options.Count - 1);
            if (valueField == v) { RefreshShownValue(); return; }
            valueField = v;
            RefreshShownValue();
            if (notify) onValueChanged.Invoke(v);
        }

        public void ClearOptions() { options.Clear(); valueField = 0; RefreshShownValue(); }
        public void AddOptions(List<OptionData> add) { options.AddRange(add); RefreshShownValue(); }
        public void AddOptions(List<string> add) { foreach (string s in add) options.Add(new OptionData(s)); RefreshShownValue(); }

        public void RefreshShownValue()
        {
            if (captionText != null) captionText.text = options.Count > valueField ? options[valueField].text : "";
        }

        /// <summary>
        /// Show and Hide do nothing here, where TextMeshPro opens and closes the option list.
        /// </summary>
        public void Show() { }
        public void Hide() { }
    }

    public class TMP_InputField : Selectable
    {
        public class SubmitEvent : UnityEvent<string> { }
        public class OnChangeEvent : UnityEvent<string> { }
        public delegate char OnValidateInput(string text, int charIndex, char addedChar);
        public enum ContentType { Standard, Autocorrected, IntegerNumber, DecimalNumber, Alphanumeric, Name, EmailAddress, Password, Pin, Custom }
        public enum LineType { SingleLine, MultiLineSubmit, MultiLineNewline }

        public OnChangeEvent onValueChanged = new OnChangeEvent();
        public SubmitEvent onEndEdit = new SubmitEvent();
        public OnValidateInput onValidateInput;
        public TMP_Text textComponent;
        public Graphic placeholder;
        public RectTransform textViewport;
        public ContentType contentType;
        public LineType lineType;
        public int characterLimit;
        public bool resetOnDeActivation = true;
        public bool customCaretColor;
        public float caretBlinkRate = 0.85f;
        public float caretWidth = 1;
        public Color caretColor, selectionColor;
        public float pointSize = 36;
        public bool isFocused { get; private set; }
        string textValue = "";

        public string text { get => textValue; set => Set(value, true); }
        public void SetTextWithoutNotify(string v) => Set(v, false);

        void Set(string v, bool notify)
        {
            v = v ?? "";
            if (characterLimit > 0 && v.Length > characterLimit) v = v.Substring(0, characterLimit);
            if (textValue == v) return;
            textValue = v;
            if (textComponent != null) textComponent.text = v;
            if (notify) onValueChanged.Invoke(v);
        }

        /// <summary>Typing as the player does: each character passes the validator, then the field ends editing.</summary>
        public void TypeText(string typed)
        {
            ActivateInputField();
            foreach (char c in typed)
            {
                char added = onValidateInput != null ? onValidateInput(textValue, textValue.Length, c) : c;
                if (added != '\0') text = textValue + added;
            }
            DeactivateInputField();
        }

        /// <summary>
        /// Focus is set at once here, while TextMeshPro's ActivateInputField takes effect on a
        /// later frame update.
        /// </summary>
        public void ActivateInputField() { isFocused = true; }
        public void ReleaseSelection() { }
        public void DeactivateInputField(bool clearSelection) => DeactivateInputField();
        public void DeactivateInputField() { if (isFocused) { isFocused = false; onEndEdit.Invoke(textValue); } }
    }
}

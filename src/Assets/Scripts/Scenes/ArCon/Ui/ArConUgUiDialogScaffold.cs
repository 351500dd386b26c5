/*
 * Builds a dialog's uGUI hierarchy in code and returns the parts that callers fill in later. Every
 * control is made through NewChild, which parents a new RectTransform object. Most controls also
 * get a fixed height through Height, which the parent layout group then honours. All sizes come
 * from the DialogLayoutMetrics passed in, and colours are read from the current style when each
 * control is created. A typical dialog calls EnsureOverlayCanvas on its host, then
 * CreatePanelRoot, then CreateScrollArea on the panel, and finally adds titles, rows and controls
 * under the returned Content. Interactive controls are handed to RegisterFocusable with the
 * dialog's ArConDialogInputScope, which may be null.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Assets.Scripts.Scenes.ArCon.Ui
{
    /// <summary>
    /// Builds the dialogs' uGUI controls in code: an overlay canvas, a panel, a scroll area with a
    /// vertical layout, and labelled rows of buttons, dropdowns, sliders, fields and radio toggles.
    /// A button's text lives in its child "Label".
    /// </summary>
    public static class ArConUgUiDialogScaffold
    {
        /// <summary>
        /// Root is the stretched object that carries the ScrollRect; rows go under Content, which
        /// lies inside a clipping Viewport.
        /// </summary>
        public struct ScrollAreaResult
        {
            public RectTransform Root;
            public ScrollRect ScrollRect;
            public RectTransform Content;
        }

        /// <summary>
        /// Root is the framed outer object whose height sets the list's size; ScrollRect and
        /// Content belong to the scroll area stretched inside it.
        /// </summary>
        public struct InsetScrollListResult
        {
            public RectTransform Root;
            public ScrollRect ScrollRect;
            public RectTransform Content;
        }

        /// <summary>
        /// The Toggle sits on Row itself rather than on the box, and Label is the row's text child.
        /// </summary>
        public struct RadioRowResult
        {
            public RectTransform Row;
            public Toggle Toggle;
            public TextMeshProUGUI Label;
        }

        /// <summary>
        /// A Canvas, CanvasScaler and GraphicRaycaster are added only when the host has no Canvas,
        /// so a second call reuses the first set; render mode and sorting are reset on every call.
        /// With overrideSorting on, sortingOrder sets the draw order even when the host sits under
        /// another canvas, and a higher order draws over a lower one.
        /// </summary>
        public static Canvas EnsureOverlayCanvas(MonoBehaviour host, int sortingOrder)
        {
            host.gameObject.AddComponent<RectTransform>();
            Canvas canvas = host.GetComponent<Canvas>();
            if (canvas == null)
            {
                canvas = host.gameObject.AddComponent<Canvas>();
                host.gameObject.AddComponent<CanvasScaler>();
                host.gameObject.AddComponent<GraphicRaycaster>();
            }
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.overrideSorting = true;
            canvas.sortingOrder = sortingOrder;
            return canvas;
        }

        /// <summary>
        /// The object is created with a RectTransform, and SetParent with worldPositionStays false
        /// keeps its local values, so it is laid out relative to the parent instead of keeping a
        /// world position.
        /// </summary>
        private static RectTransform NewChild(Transform parent, string name)
        {
            var go = new GameObject(name, typeof(RectTransform));
            var rt = go.GetComponent<RectTransform>();
            rt.SetParent(parent, false);
            return rt;
        }

        /// <summary>
        /// Anchors on the parent's corners with zero offsets make the rect fill the parent and
        /// follow its size changes.
        /// </summary>
        private static void Stretch(RectTransform rt)
        {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
        }

        /// <summary>
        /// Reuses a LayoutElement already on the object. Equal minimum and preferred heights make a
        /// layout group that controls child height give exactly this height; the width is left to
        /// the layout.
        /// </summary>
        private static LayoutElement Height(GameObject go, float height)
        {
            LayoutElement le = go.GetComponent<LayoutElement>() ?? go.AddComponent<LayoutElement>();
            le.minHeight = height;
            le.preferredHeight = height;
            return le;
        }

        /// <summary>The dialog's panel: it fills the parent and has the panel background.</summary>
        public static RectTransform CreatePanelRoot(Transform parent, string name)
        {
            RectTransform rt = NewChild(parent, name);
            Stretch(rt);
            ArConUgUiStyles.ApplyPanelBackground(rt.gameObject.AddComponent<Image>());
            return rt;
        }

        /// <summary>
        /// Attach receives the dialog root, and the scope it returns is what the Create methods
        /// take as inputScope.
        /// </summary>
        public static ArConDialogInputScope EnsureInputScope(RectTransform root) => ArConDialogInputScope.Attach(root);

        /// <summary>
        /// A null scope skips registration, so controls can be built without one.
        /// </summary>
        public static void RegisterFocusable(ArConDialogInputScope scope, Selectable selectable)
        {
            scope?.Register(selectable);
        }

        /// <summary>
        /// Builds Root (the ScrollRect, filling the parent), then Viewport (filling Root and
        /// clipping with RectMask2D), then Content, whose height follows its rows. Horizontal
        /// scrolling is always off. When enableVerticalScroll is false the content is still clipped
        /// but cannot be dragged.
        /// </summary>
        public static ScrollAreaResult CreateScrollArea(RectTransform parent, DialogLayoutMetrics metrics, string name,
            bool enableVerticalScroll, ArConDialogInputScope inputScope)
        {
            RectTransform root = NewChild(parent, name);
            Stretch(root);
            ScrollRect scroll = root.gameObject.AddComponent<ScrollRect>();
            scroll.horizontal = false;
            scroll.vertical = enableVerticalScroll;
            RectTransform viewport = NewChild(root, "Viewport");
            Stretch(viewport);
            viewport.gameObject.AddComponent<RectMask2D>();
            RectTransform content = NewChild(viewport, "Content");
            // With its anchors on the top edge across the full width and a top pivot, Content
            // keeps its top at the viewport's top and grows downward as rows are added.
            content.anchorMin = new Vector2(0f, 1f);
            content.anchorMax = new Vector2(1f, 1f);
            content.pivot = new Vector2(0.5f, 1f);
            VerticalLayoutGroup vlg = content.gameObject.AddComponent<VerticalLayoutGroup>();
            // The layout group sets each row's width and height from its layout elements. Because
            // height is not force-expanded, rows keep the heights Height gave them instead of
            // sharing the leftover space.
            vlg.childControlWidth = true;
            vlg.childControlHeight = true;
            vlg.childForceExpandHeight = false;
            // Fits Content's height to the rows' summed preferred height, which the ScrollRect
            // compares with the viewport's height to know how far it can scroll.
            content.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            scroll.viewport = viewport;
            scroll.content = content;
            // Spacing and padding are applied after the layout group exists, because
            // ApplyDialogMetrics does nothing on an object without one.
            ApplyDialogMetrics(content, metrics);
            return new ScrollAreaResult { Root = root, ScrollRect = scroll, Content = content };
        }

        /// <summary>A framed list with its own scrolling, inside a dialog.</summary>
        public static InsetScrollListResult CreateInsetScrollList(RectTransform parent, string name, DialogLayoutMetrics metrics,
            ArConDialogInputScope inputScope)
        {
            // Root is not stretched. Its fill colour frames the list and its fixed height decides
            // how much is visible, while the inner scroll area fills Root and scrolls once its
            // rows are taller. The starting height is TreeViewportHeight, which is 260 layout
            // units.
            RectTransform root = NewChild(parent, name);
            ArConUgUiStyles.ApplySolidFill(root.gameObject.AddComponent<Image>(), ArConUiTheme.FieldBackground);
            ScrollAreaResult inner = CreateScrollArea(root, metrics, name + "Scroll", true, inputScope);
            var result = new InsetScrollListResult { Root = root, ScrollRect = inner.ScrollRect, Content = inner.Content };
            SetInsetScrollListHeight(result, metrics.TreeViewportHeight);
            return result;
        }

        public static void SetInsetScrollListHeight(InsetScrollListResult list, float height)
        {
            // Does nothing on a result whose Root is null, such as a default struct.
            if (list.Root != null)
                Height(list.Root.gameObject, height);
        }

        public static void ApplyDialogMetrics(RectTransform content, DialogLayoutMetrics metrics)
        {
            // Does nothing when content is null or has no VerticalLayoutGroup. Padding is cut to
            // whole pixels: with a layout unit of 0.72, 24 units give 17.28, which becomes a
            // padding of 17.
            if (content == null)
                return;
            var vlg = content.GetComponent<VerticalLayoutGroup>();
            if (vlg == null)
                return;
            vlg.spacing = metrics.Spacing;
            vlg.padding = new RectOffset((int)metrics.PanelPaddingHorizontal, (int)metrics.PanelPaddingHorizontal,
                (int)metrics.PanelPaddingTop, (int)metrics.PanelPaddingBottom);
        }

        public static void ApplyOverlayPanelMetrics(RectTransform panel, DialogLayoutMetrics metrics)
        {
            if (panel == null)
                return;
            // The panel covers the middle 90% of the parent's width and 70% of its height, with
            // zero offsets. The spacing and padding step takes effect only when the panel itself
            // has a VerticalLayoutGroup.
            panel.anchorMin = new Vector2(0.05f, 0.15f);
            panel.anchorMax = new Vector2(0.95f, 0.85f);
            panel.offsetMin = Vector2.zero;
            panel.offsetMax = Vector2.zero;
            ApplyDialogMetrics(panel, metrics);
        }

        private static TextMeshProUGUI CreateText(Transform parent, string name, string text, float fontSize, float rowHeight, Color color)
        {
            RectTransform rt = NewChild(parent, name);
            TextMeshProUGUI label = rt.gameObject.AddComponent<TextMeshProUGUI>();
            // A null text becomes empty; the height is fixed at rowHeight, and the width is left
            // to the parent's layout.
            label.text = text ?? "";
            label.fontSize = fontSize;
            label.color = color;
            Height(rt.gameObject, rowHeight);
            return label;
        }

        public static TextMeshProUGUI CreateTitle(Transform parent, string name, string text, DialogLayoutMetrics metrics)
        {
            // The title colour is read from the style in force now; after a style change,
            // ApplyTitleLabel must be called to recolour it.
            TextMeshProUGUI label = CreateText(parent, name, text, metrics.TitleFontSize, metrics.TitleRowHeight, ArConUiStyleProvider.Current.TitleText);
            label.alignment = TextAlignmentOptions.Center;
            label.fontStyle = FontStyles.Bold;
            return label;
        }

        /// <summary>
        /// The label starts empty, for the caller to fill in later.
        /// </summary>
        public static TextMeshProUGUI CreateLabel(Transform parent, string name, DialogLayoutMetrics metrics)
            => CreateText(parent, name, "", metrics.BodyFontSize, metrics.LabelRowHeight, ArConUiTheme.BodyText);

        public static TextMeshProUGUI CreateDimLabel(Transform parent, string name, string text, DialogLayoutMetrics metrics)
            => CreateText(parent, name, text, metrics.BodyFontSize, metrics.LabelRowHeight, ArConUiTheme.BodyTextDim);

        public static TextMeshProUGUI CreateRadioSizedLabel(Transform parent, string name, string text, DialogLayoutMetrics metrics)
            => CreateText(parent, name, text, metrics.RadioFontSize, metrics.LabelRowHeight, ArConUiTheme.BodyText);

        /// <summary>
        /// Has no padding or ContentSizeFitter; as a layout group it reports its children's
        /// combined height to the parent layout, which then sizes it.
        /// </summary>
        public static GameObject CreateVerticalSection(Transform parent, string name, DialogLayoutMetrics metrics, TextAnchor alignment)
        {
            RectTransform rt = NewChild(parent, name);
            VerticalLayoutGroup vlg = rt.gameObject.AddComponent<VerticalLayoutGroup>();
            vlg.spacing = metrics.Spacing;
            vlg.childAlignment = alignment;
            vlg.childControlWidth = true;
            vlg.childControlHeight = true;
            vlg.childForceExpandHeight = false;
            return rt.gameObject;
        }

        /// <summary>
        /// Holds controls side by side, aligned left and centred vertically, in a row as tall as a
        /// button.
        /// </summary>
        public static RectTransform CreateHorizontalRow(Transform parent, string name, DialogLayoutMetrics metrics)
        {
            RectTransform rt = NewChild(parent, name);
            HorizontalLayoutGroup hlg = rt.gameObject.AddComponent<HorizontalLayoutGroup>();
            hlg.spacing = metrics.Spacing;
            hlg.childAlignment = TextAnchor.MiddleLeft;
            hlg.childControlWidth = true;
            hlg.childControlHeight = true;
            Height(rt.gameObject, metrics.ButtonHeight);
            return rt;
        }

        /// <summary>A button named <paramref name="name"/>; its label is set later with SetButtonLabel.</summary>
        public static Button CreateActionButton(Transform parent, string name, UnityAction onClick, DialogLayoutMetrics metrics,
            ArConDialogInputScope inputScope)
            => CreateActionButton(parent, name, "", onClick, metrics, inputScope);

        /// <summary>
        /// The child "Label" must exist before ApplyMenuActionButton runs, because that method
        /// finds the first text among the button's children to size and colour it, and it also
        /// fills the Image with the button colour. A null onClick leaves the button without a
        /// listener.
        /// </summary>
        public static Button CreateActionButton(Transform parent, string name, string label, UnityAction onClick,
            DialogLayoutMetrics metrics, ArConDialogInputScope inputScope)
        {
            RectTransform rt = NewChild(parent, name);
            Height(rt.gameObject, metrics.ButtonHeight);
            Image image = rt.gameObject.AddComponent<Image>();
            Button button = rt.gameObject.AddComponent<Button>();
            button.targetGraphic = image;
            RectTransform labelRt = NewChild(rt, "Label");
            Stretch(labelRt);
            TextMeshProUGUI text = labelRt.gameObject.AddComponent<TextMeshProUGUI>();
            text.alignment = TextAlignmentOptions.Center;
            text.text = label ?? "";
            MobileUiFontScale.ApplyMenuActionButton(button, metrics);
            if (onClick != null)
                button.onClick.AddListener(onClick);
            RegisterFocusable(inputScope, button);
            return button;
        }

        public static void SetButtonLabel(Button button, string text)
        {
            // Takes the first TMP_Text among the children, inactive ones included. A null button,
            // or a button without text, does nothing; a null text becomes empty.
            TMP_Text label = button != null ? button.GetComponentInChildren<TMP_Text>(true) : null;
            if (label != null)
                label.text = text ?? "";
        }

        /// <summary>
        /// The caption child "Label" shows the chosen option, and the inactive child "Template" is
        /// the model for the open list. The template is handed back through templateRt so the
        /// caller can fill it and size it with ApplyDropdownLayout. ApplyDropdown runs last because
        /// it reads targetGraphic and captionText.
        /// </summary>
        public static TMP_Dropdown CreateDropdown(Transform parent, string name, DialogLayoutMetrics metrics, UnityAction<int> onChanged,
            out RectTransform templateRt, ArConDialogInputScope inputScope)
        {
            RectTransform rt = NewChild(parent, name);
            Height(rt.gameObject, metrics.ButtonHeight);
            Image image = rt.gameObject.AddComponent<Image>();
            TMP_Dropdown dropdown = rt.gameObject.AddComponent<TMP_Dropdown>();
            dropdown.targetGraphic = image;
            RectTransform captionRt = NewChild(rt, "Label");
            Stretch(captionRt);
            dropdown.captionText = captionRt.gameObject.AddComponent<TextMeshProUGUI>();
            dropdown.captionText.fontSize = metrics.BodyFontSize;
            templateRt = NewChild(rt, "Template");
            templateRt.gameObject.SetActive(false);
            dropdown.template = templateRt;
            if (onChanged != null)
                dropdown.onValueChanged.AddListener(onChanged);
            ArConUgUiStyles.ApplyDropdown(dropdown);
            RegisterFocusable(inputScope, dropdown);
            return dropdown;
        }

        /// <summary>Sizes the open list of a dropdown for its number of options.</summary>
        public static void ApplyDropdownLayout(TMP_Dropdown dropdown, RectTransform templateRt, int optionCount, DialogLayoutMetrics metrics)
        {
            if (templateRt == null)
                return;
            // Only the height changes: one LabelRowHeight per option, with at least one row. With
            // 5 options and a row of 28.8 the list is 144 tall; a count of 0 or less gives 28.8.
            templateRt.sizeDelta = new Vector2(templateRt.sizeDelta.x, Mathf.Max(1, optionCount) * metrics.LabelRowHeight);
        }

        /// <summary>A label, a 0 to 100 slider and its value label.</summary>
        public static (TextMeshProUGUI, Slider, TextMeshProUGUI) CreatePercentSlider(Transform parent, string name,
            DialogLayoutMetrics metrics, UnityAction<float> onChanged, ArConDialogInputScope inputScope)
        {
            // The label goes into the parent above the row, and the row holds the slider and its
            // value text side by side.
            TextMeshProUGUI label = CreateDimLabel(parent, name + "Label", "", metrics);
            RectTransform row = CreateHorizontalRow(parent, name + "Row", metrics);
            RectTransform sliderRt = NewChild(row, name + "Slider");
            Slider slider = sliderRt.gameObject.AddComponent<Slider>();
            slider.minValue = 0;
            slider.maxValue = 100;
            slider.wholeNumbers = true;
            TextMeshProUGUI valueLabel = CreateText(row, name + "Value", "", metrics.BodyFontSize, metrics.LabelRowHeight, ArConUiTheme.BodyText);
            // This listener is added before onChanged, so the value text already reads "42 %" for
            // a value of 42 when the caller's handler runs. The value text starts empty and is
            // written only by this listener.
            slider.onValueChanged.AddListener(v => valueLabel.text = Mathf.RoundToInt(v) + " %");
            if (onChanged != null)
                slider.onValueChanged.AddListener(onChanged);
            RegisterFocusable(inputScope, slider);
            return (label, slider, valueLabel);
        }

        /// <summary>A label and a field that takes an integer (digits and a leading minus).</summary>
        public static (TextMeshProUGUI, TMP_InputField) CreateIntegerField(Transform parent, string name, DialogLayoutMetrics metrics,
            UnityAction<string> onEndEdit, ArConDialogInputScope inputScope)
        {
            TextMeshProUGUI label = CreateDimLabel(parent, name + "Label", "", metrics);
            TMP_InputField field = CreateTextFieldRow(parent, name, metrics, inputScope);
            field.contentType = TMP_InputField.ContentType.IntegerNumber;
            // Returning '\0' rejects the typed character. Digits always pass. A '-' passes only at
            // index 0 and only while the text has none, so typing '-' before "12" gives "-12", but
            // a second '-' or one after a digit is dropped.
            field.onValidateInput = (text, index, c) => char.IsDigit(c) || (c == '-' && index == 0 && !text.Contains("-")) ? c : '\0';
            // onEndEdit receives the raw text; parsing it is up to the caller.
            if (onEndEdit != null)
                field.onEndEdit.AddListener(onEndEdit);
            return (label, field);
        }

        public static TMP_InputField CreateTextFieldRow(Transform parent, string name, DialogLayoutMetrics metrics, ArConDialogInputScope inputScope)
        {
            RectTransform rt = NewChild(parent, name);
            // A flexibleWidth of 1 lets the field take the spare width when it sits in a
            // horizontal row.
            Height(rt.gameObject, metrics.ButtonHeight).flexibleWidth = 1f;
            Image image = rt.gameObject.AddComponent<Image>();
            TMP_InputField field = rt.gameObject.AddComponent<TMP_InputField>();
            field.targetGraphic = image;
            RectTransform textRt = NewChild(rt, "Text");
            Stretch(textRt);
            // The text child fills the field, and pointSize is set to the same body font size.
            field.textComponent = textRt.gameObject.AddComponent<TextMeshProUGUI>();
            field.textComponent.fontSize = metrics.BodyFontSize;
            field.pointSize = metrics.BodyFontSize;
            ArConUgUiStyles.ApplyInputField(field);
            RegisterFocusable(inputScope, field);
            return field;
        }

        /// <summary>A radio toggle in a group with its label (child "Label").</summary>
        public static RadioRowResult CreateRadioRow(Transform parent, string name, string text, ToggleGroup group,
            DialogLayoutMetrics metrics, ArConDialogInputScope inputScope)
        {
            // The box is the toggle's target graphic, and its inner "Check" image is the mark
            // shown when the toggle is on; the Toggle itself is on the row.
            RectTransform row = CreateHorizontalRow(parent, name, metrics);
            RectTransform boxRt = NewChild(row, "Box");
            Image box = boxRt.gameObject.AddComponent<Image>();
            box.color = ArConUiTheme.FieldBackground;
            Height(boxRt.gameObject, metrics.RadioButtonSize);
            RectTransform checkRt = NewChild(boxRt, "Check");
            Stretch(checkRt);
            Image check = checkRt.gameObject.AddComponent<Image>();
            check.color = ArConUiTheme.ButtonBackground;
            Toggle toggle = row.gameObject.AddComponent<Toggle>();
            toggle.targetGraphic = box;
            toggle.graphic = check;
            // The mark starts hidden so the row looks unchecked until the Toggle updates it.
            check.enabled = false;
            // Toggles that share a group act as radio buttons; a null group leaves this one as a
            // standalone toggle.
            toggle.group = group;
            TextMeshProUGUI label = CreateRadioSizedLabel(row, "Label", text, metrics);
            RegisterFocusable(inputScope, toggle);
            return new RadioRowResult { Row = row, Toggle = toggle, Label = label };
        }
    }

    /// <summary>Parts shared by the overlays (agreement, about).</summary>
    public static class ArConOverlayWidgets
    {
        /// <summary>A scrolling body text under the title; returns its label.</summary>
        public static TextMeshProUGUI CreateScrollableBody(Transform parent, DialogLayoutMetrics metrics, ArConDialogInputScope inputScope)
        {
            // The host is made here directly. Its flexibleHeight of 10 gives it a larger share of
            // spare height than siblings with a smaller flexible height, and minHeight keeps it at
            // least 200 layout units tall, which is 160 when a unit is 0.8.
            RectTransform host = new GameObject("BodyScroll", typeof(RectTransform)).GetComponent<RectTransform>();
            host.SetParent(parent, false);
            LayoutElement le = host.gameObject.AddComponent<LayoutElement>();
            le.flexibleHeight = 10f;
            le.minHeight = metrics.HeightLayoutUnits(200f);
            ArConUgUiDialogScaffold.ScrollAreaResult scroll = ArConUgUiDialogScaffold.CreateScrollArea(host, metrics, "Scroll", true, inputScope);
            TextMeshProUGUI body = ArConUgUiDialogScaffold.CreateLabel(scroll.Content, "Body", metrics);
            // Wrapping lets long text break into lines across the scroll area's width.
            ArConUgUiStyles.SetWordWrapping(body, true);
            return body;
        }

        /// <summary>Resizes the labels of the buttons in a row for the metrics.</summary>
        public static void RefreshOverlayButtonLabels(Transform row, DialogLayoutMetrics metrics)
        {
            // A null row does nothing. Inactive buttons are included, and each one gets the font
            // size for these metrics and the current style's colours.
            if (row == null)
                return;
            foreach (Button button in row.GetComponentsInChildren<Button>(true))
                MobileUiFontScale.ApplyMenuActionButton(button, metrics);
        }
    }
}

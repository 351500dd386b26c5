/*
 * Builds and keeps up a status bar on the upper menu canvas that shows the current game's message,
 * with two code zones to its right for the allowed-numbers code and the number-representation
 * code. EnsureOn is the entry point: it reuses or creates the bar, then calls Rebind or Build, and
 * both end in the Refresh methods, which pull state from the dispatcher's current game. The whole
 * widget tree is made in code as two sibling roots, and RefreshMode shows one of them by game
 * mode. The player root has a read-only scrollable label and tappable code labels that open
 * self-hiding tooltips; the editor root has a single-line input and two dropdowns. Edits flow back
 * into the game through the input and dropdown handlers, which suppressCallback mutes while code
 * writes values. Message fitting runs straight away and again in LateUpdate, and Update lays the
 * bar out again when the screen size changes.
 */
using System.Collections.Generic;
using Assets.Scripts.Conf;
using Assets.Scripts.Scenes.ArCon;
using Assets.Scripts.Scenes.ArCon.Ui;
using Assets.Scripts.Util;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
#pragma warning disable CS0618

namespace Assets.Scripts.Scenes.ArCon
{
    /// <summary>
    /// Bottom game status bar: message left; representation code at bar corner (mode-selection band).
    /// </summary>
    public class GameMessageBarController : MonoBehaviour
    {
        /// <summary>
        /// RefreshMode picks BarCreatorTint for the background when the game mode is Hexcreator and
        /// BarGreen otherwise.
        /// </summary>
        private static readonly Color BarGreen = new Color(0.75f, 1f, 0.75f, 0.95f);
        private static readonly Color BarCreatorTint = new Color(0.72f, 0.96f, 0.9f, 0.95f);
        /// <summary>
        /// Translucent dark fill for the ‹ and › scroll zones, so they stand out from the bar only
        /// while they are shown.
        /// </summary>
        private static readonly Color EdgeZoneTint = new Color(0f, 0f, 0f, 0.12f);
        /// <summary>
        /// Near-white fill behind the dropdown controls; ReprPopupBackground fills the tooltips and
        /// the dropdown popup, and ReprItemHighlight marks hovered and selected popup items.
        /// </summary>
        private static readonly Color ReprControlBackground = new Color(1f, 1f, 1f, 0.72f);
        private static readonly Color ReprPopupBackground = new Color(0.94f, 0.98f, 0.94f, 0.98f);
        private static readonly Color ReprItemHighlight = new Color(0.78f, 0.92f, 0.38f, 0.85f);

        /// <summary>
        /// EnsureTextAreaStructure compares builtRepresentationWidgetVersion with this value, and a
        /// mismatch destroys and rebuilds every child. Raising it therefore makes a bar that
        /// EnsureOn finds already in the scene rebuild itself with the current widget layout.
        /// </summary>
        private const int RepresentationWidgetVersion = 9;
        /// <summary>
        /// Entry i holds the code for dropdown option i; the change handlers look codes up by the
        /// option index, so each list must be refilled together with its dropdown's options.
        /// </summary>
        private readonly List<string> allowedNumbersDropdownCodes = new List<string>();
        private readonly List<string> representationDropdownCodes = new List<string>();

        /// <summary>
        /// Set by Build and Rebind; most reads go through null-conditional chains, so a missing
        /// dispatcher, controller or game falls back to defaults instead of throwing.
        /// </summary>
        private DispatcherScript disp;
        private RectTransform barRect;
        private Image barBackground;
        private GameObject playerRoot;
        private GameObject editorRoot;
        private ScrollRect readOnlyScroll;
        private RectTransform readOnlyContent;
        private RectTransform readOnlyLabelRt;
        private TextMeshProUGUI readOnlyLabel;
        /// <summary>
        /// Both edge zones are children of the message band and stay hidden until ApplyPlayerFit
        /// finds that the message needs scrolling.
        /// </summary>
        private GameObject scrollLeftZone;
        private GameObject scrollRightZone;
        private RectTransform readOnlyScrollRt;
        private RectTransform editorTextAreaRt;
        private TMP_InputField inputField;
        private TextMeshProUGUI allowedNumbersPlayerLabel;
        private Button allowedNumbersPlayerButton;
        private GameObject allowedNumbersTooltipRoot;
        private TextMeshProUGUI allowedNumbersTooltipLabel;
        /// <summary>
        /// The handle lets a repeated tap restart the 3-second hide timer and lets
        /// HideAllowedNumbersTooltip cancel a timer that is still pending.
        /// </summary>
        private Coroutine allowedNumbersTooltipHideRoutine;
        private TMP_Dropdown allowedNumbersEditorDropdown;
        private RectTransform allowedNumbersEditorTemplateRt;
        private TextMeshProUGUI representationPlayerLabel;
        private Button representationPlayerButton;
        private GameObject representationTooltipRoot;
        private TextMeshProUGUI representationTooltipLabel;
        private Coroutine representationTooltipHideRoutine;
        private TMP_Dropdown representationEditorDropdown;
        private RectTransform representationEditorTemplateRt;
        private int builtRepresentationWidgetVersion;
        /// <summary>
        /// True while code writes the input text or dropdown selections, so OnInputChanged and the
        /// dropdown handlers ignore those writes instead of sending them back to the game.
        /// </summary>
        private bool suppressCallback;
        /// <summary>
        /// Asks LateUpdate to run RefreshMessageFit once more, after this frame's layout has
        /// settled.
        /// </summary>
        private bool pendingFitRefresh;
        /// <summary>
        /// Set by ApplyLayout; Update compares these values with Screen.width and Screen.height to
        /// notice a resize.
        /// </summary>
        private int lastScreenWidth;
        private int lastScreenHeight;
        /// <summary>
        /// When non-null, this text replaces the game's message in both the input and the read-only
        /// label.
        /// </summary>
        private string competitionStatusOverride;

        /// <summary>Creates bar on Upper canvas if missing.</summary>
        public static GameMessageBarController EnsureOn(DispatcherScript dispatcher)
        {
            // Returns null when there is no dispatcher or no menu canvas, so callers must handle
            // null.
            if (dispatcher == null)
            {
                return null;
            }

            var menuRoot = FindMenuCanvasRect(dispatcher);
            if (menuRoot == null)
            {
                return null;
            }

            // Inactive objects are included in the search, so a hidden bar is reused instead of a
            // second one being created.
            var existing = dispatcher.UpperMenuControllerGO.GetComponentInChildren<GameMessageBarController>(true);
            if (existing != null)
            {
                // SetParent with worldPositionStays false keeps the bar's local anchors, so it
                // lays out against the new parent.
                if (existing.transform.parent != menuRoot)
                {
                    existing.transform.SetParent(menuRoot, false);
                }

                // Rebind, not Build, because the children already exist; EnsureTextAreaStructure
                // inside Rebind rebuilds them only if they are incomplete or stamped with an older
                // version.
                existing.Rebind(dispatcher);
                // This runs after Rebind, whose RefreshFromGame moves the bar to the last sibling,
                // so this call decides the bar's final sibling position.
                AwardsBarController.PlaceBelowOverlays(existing.transform, menuRoot);
                return existing;
            }

            // Layer 5 is Unity's built-in UI layer; CreateChildRect puts every child on the same
            // layer.
            var go = new GameObject("GameMessageBar", typeof(RectTransform));
            go.layer = 5;
            go.transform.SetParent(menuRoot, false);
            var bar = go.AddComponent<GameMessageBarController>();
            // Build runs after the bar is parented, so ApplyLayout sizes it against the menu
            // canvas.
            bar.Build(dispatcher);
            AwardsBarController.PlaceBelowOverlays(go.transform, menuRoot);
            return bar;
        }

        /// <summary>
        /// Even hiding goes through EnsureOn, which may create or rebind the bar; the refresh
        /// inside it activates the bar, and the requested visibility is applied after that.
        /// </summary>
        public static void SetBarVisible(DispatcherScript dispatcher, bool visible)
        {
            var bar = EnsureOn(dispatcher);
            if (bar != null)
            {
                bar.gameObject.SetActive(visible);
            }
        }

        /// <summary>
        /// Uses the first Canvas found under UpperMenuControllerGO, inactive ones included, and
        /// falls back to the controller object's own RectTransform.
        /// </summary>
        private static RectTransform FindMenuCanvasRect(DispatcherScript dispatcher)
        {
            if (dispatcher?.UpperMenuControllerGO == null)
            {
                return null;
            }

            var canvas = dispatcher.UpperMenuControllerGO.GetComponentInChildren<Canvas>(true);
            if (canvas != null)
            {
                return canvas.GetComponent<RectTransform>();
            }

            return dispatcher.UpperMenuControllerGO.GetComponent<RectTransform>();
        }

        /// <summary>
        /// disp and barRect must be set before ApplyLayout reads them. The background Image sits on
        /// the bar itself with raycasts off, so it never swallows taps. The version is stamped
        /// before the first EnsureTextAreaStructure call in RefreshMode, so that call does not
        /// rebuild what BuildTextAreas has just made.
        /// </summary>
        private void Build(DispatcherScript dispatcher)
        {
            disp = dispatcher;
            barRect = GetComponent<RectTransform>();
            ApplyLayout();

            barBackground = gameObject.AddComponent<Image>();
            barBackground.raycastTarget = false;
            builtRepresentationWidgetVersion = RepresentationWidgetVersion;

            BuildTextAreas();
            RefreshMode();
            RefreshFromGame();
        }

        private void EnsureTextAreaStructure()
        {
            // The tree is rebuilt when any core reference is gone (for example, children destroyed
            // from outside) or when the stored version differs from RepresentationWidgetVersion.
            if (readOnlyScroll != null && inputField != null && editorTextAreaRt != null && readOnlyLabelRt != null
                && allowedNumbersPlayerLabel != null && allowedNumbersEditorDropdown != null
                && representationPlayerLabel != null && representationEditorDropdown != null
                && builtRepresentationWidgetVersion == RepresentationWidgetVersion)
            {
                return;
            }

            // Destroy takes effect at the end of the frame, so the old children linger briefly
            // beside the new ones; nothing looks them up again, because every field is reassigned
            // below.
            for (var i = transform.childCount - 1; i >= 0; i--)
            {
                Destroy(transform.GetChild(i).gameObject);
            }

            // Hiding first stops the hide coroutines while their handles are still held, before
            // the fields are cleared.
            HideAllowedNumbersTooltip();
            HideRepresentationTooltip();
            readOnlyScroll = null;
            inputField = null;
            allowedNumbersPlayerLabel = null;
            allowedNumbersPlayerButton = null;
            allowedNumbersTooltipRoot = null;
            allowedNumbersTooltipLabel = null;
            allowedNumbersTooltipHideRoutine = null;
            allowedNumbersEditorDropdown = null;
            allowedNumbersEditorTemplateRt = null;
            representationPlayerLabel = null;
            representationPlayerButton = null;
            representationTooltipRoot = null;
            representationTooltipLabel = null;
            representationTooltipHideRoutine = null;
            representationEditorDropdown = null;
            representationEditorTemplateRt = null;
            // The version is stamped before rebuilding, so the next call's check passes once
            // BuildTextAreas has filled the references again.
            builtRepresentationWidgetVersion = RepresentationWidgetVersion;
            BuildTextAreas();
        }

        private void BuildTextAreas()
        {
            // Both trees are always built, and RefreshMode activates exactly one of them, so
            // switching modes needs no rebuild.
            BuildPlayerArea();
            BuildEditorArea();
        }

        private void BuildPlayerArea()
        {
            playerRoot = CreateChildRect("PlayerRoot", transform);
            // Stretches over the bar with insets of 10 on the left, 8 on the right and 2 at the
            // top and bottom.
            StretchRect(playerRoot.GetComponent<RectTransform>(), left: 10f, bottom: 2f, right: 8f, top: 2f);

            // The band covers 0 to 0.82 of the width; the allowed-numbers zone takes 0.82 to 0.90
            // and the representation zone 0.90 to 1.0.
            var band = CreateChildRect("MessageBand", playerRoot.transform);
            SetMessageBandAnchors(band.GetComponent<RectTransform>());

            // The left zone covers the band's first tenth and scrolls back toward the start of the
            // message; it starts out inactive.
            scrollLeftZone = CreateEdgeZone(band.transform, "ScrollLeftZone",
                new Vector2(0f, 0f), new Vector2(0.1f, 1f), "‹", () => ScrollReadOnly(false), out var leftBtn);

            var scrollGo = CreateChildRect("ReadOnlyScroll", band.transform);
            readOnlyScrollRt = scrollGo.GetComponent<RectTransform>();
            // The scroll view starts out spanning the whole band; ApplyPlayerFit narrows it to
            // 0.1–0.9 when the edge zones appear, so the arrows do not cover the text.
            SetCenterBandAnchors(readOnlyScrollRt, false);
            readOnlyScroll = scrollGo.AddComponent<ScrollRect>();
            // Both axes start off; ApplyPlayerFit turns horizontal scrolling on only when the text
            // overflows.
            ConfigureHorizontalScroll(readOnlyScroll);

            var viewport = CreateChildRect("Viewport", scrollGo.transform);
            var viewportRt = viewport.GetComponent<RectTransform>();
            StretchRect(viewportRt, left: 0f, bottom: 0f, right: 0f, top: 0f);
            // A clear image that still takes raycasts lets drags over the text reach the
            // ScrollRect, and the RectMask2D clips text that runs past the viewport.
            var viewportImg = viewport.AddComponent<Image>();
            viewportImg.color = Color.clear;
            viewportImg.raycastTarget = true;
            viewport.AddComponent<RectMask2D>();

            var content = CreateChildRect("Content", viewport.transform);
            readOnlyContent = content.GetComponent<RectTransform>();
            // Content and label hang from the left edge at full height with a left-middle pivot.
            // Their widths are set by SetContentWidth and SetLabelWidth, and a negative
            // anchoredPosition.x shifts the text left while scrolling.
            readOnlyContent.anchorMin = new Vector2(0f, 0f);
            readOnlyContent.anchorMax = new Vector2(0f, 1f);
            readOnlyContent.pivot = new Vector2(0f, 0.5f);
            readOnlyContent.anchoredPosition = Vector2.zero;
            readOnlyContent.offsetMin = Vector2.zero;
            readOnlyContent.offsetMax = Vector2.zero;

            var labelGo = CreateChildRect("ReadOnlyLabel", content.transform);
            readOnlyLabelRt = labelGo.GetComponent<RectTransform>();
            readOnlyLabelRt.anchorMin = new Vector2(0f, 0f);
            readOnlyLabelRt.anchorMax = new Vector2(0f, 1f);
            readOnlyLabelRt.pivot = new Vector2(0f, 0.5f);
            readOnlyLabelRt.anchoredPosition = Vector2.zero;
            readOnlyLabelRt.offsetMin = Vector2.zero;
            readOnlyLabelRt.offsetMax = Vector2.zero;

            readOnlyLabel = labelGo.AddComponent<TextMeshProUGUI>();
            readOnlyLabel.raycastTarget = false;
            // The label starts with the shared auto-size range, which the fit passes later may
            // lock to its minimum.
            GameMessageBarTextFit.ApplyAutoSizeRange(readOnlyLabel);

            readOnlyScroll.viewport = viewportRt;
            readOnlyScroll.content = readOnlyContent;

            scrollRightZone = CreateEdgeZone(band.transform, "ScrollRightZone",
                new Vector2(0.9f, 0f), new Vector2(1f, 1f), "›", () => ScrollReadOnly(true), out var rightBtn);

            var allowedNumbersZone = CreateChildRect("AllowedNumbersZone", playerRoot.transform);
            SetAllowedNumbersZoneAnchors(allowedNumbersZone.GetComponent<RectTransform>());
            // The invisible image gives the zone a raycast target so the Button receives taps, and
            // Transition.None gives the tap no visual press state.
            var allowedNumbersBg = allowedNumbersZone.AddComponent<Image>();
            allowedNumbersBg.color = Color.clear;
            allowedNumbersBg.raycastTarget = true;
            allowedNumbersPlayerButton = allowedNumbersZone.AddComponent<Button>();
            allowedNumbersPlayerButton.targetGraphic = allowedNumbersBg;
            allowedNumbersPlayerButton.transition = Selectable.Transition.None;
            allowedNumbersPlayerButton.onClick.AddListener(OnAllowedNumbersPlayerClicked);
            // The player shows the code as a right-aligned label, while the editor offers a
            // dropdown in the same zone.
            allowedNumbersPlayerLabel = CreateRepresentationLabel(allowedNumbersZone.transform, "AllowedNumbersLabel");
            BuildAllowedNumbersTooltip(allowedNumbersZone.transform);

            var representationZone = CreateChildRect("RepresentationZone", playerRoot.transform);
            SetRepresentationZoneAnchors(representationZone.GetComponent<RectTransform>());
            var representationBg = representationZone.AddComponent<Image>();
            representationBg.color = Color.clear;
            representationBg.raycastTarget = true;
            representationPlayerButton = representationZone.AddComponent<Button>();
            representationPlayerButton.targetGraphic = representationBg;
            representationPlayerButton.transition = Selectable.Transition.None;
            representationPlayerButton.onClick.AddListener(OnRepresentationPlayerClicked);
            representationPlayerLabel = CreateRepresentationLabel(representationZone.transform, "RepresentationLabel");
            BuildRepresentationTooltip(representationZone.transform);
        }

        private void BuildEditorArea()
        {
            editorRoot = CreateChildRect("EditorRoot", transform);
            StretchRect(editorRoot.GetComponent<RectTransform>(), left: 10f, bottom: 2f, right: 8f, top: 2f);

            var band = CreateChildRect("MessageBand", editorRoot.transform);
            SetMessageBandAnchors(band.GetComponent<RectTransform>());

            var inputGo = CreateChildRect("MessageInput", band.transform);
            StretchRect(inputGo.GetComponent<RectTransform>(), left: 0f, bottom: 0f, right: 0f, top: 0f);
            var inputBg = inputGo.AddComponent<Image>();
            inputBg.color = Color.clear;
            inputBg.raycastTarget = true;

            var area = CreateChildRect("TextArea", inputGo.transform);
            editorTextAreaRt = area.GetComponent<RectTransform>();
            StretchRect(editorTextAreaRt, left: 0f, bottom: 0f, right: 0f, top: 0f);
            area.AddComponent<RectMask2D>();

            // TMP_InputField is added after its viewport exists. characterLimit caps typing at
            // GameMessage.MaxLength, and OnInputChanged also clamps through GameMessage.Clamp
            // before storing.
            inputField = inputGo.AddComponent<TMP_InputField>();
            inputField.characterLimit = GameMessage.MaxLength;
            inputField.lineType = TMP_InputField.LineType.SingleLine;
            inputField.targetGraphic = inputBg;
            inputField.textViewport = editorTextAreaRt;

            var textChild = CreateChildRect("Text", area.transform);
            var textRt = textChild.GetComponent<RectTransform>();
            textRt.anchorMin = Vector2.zero;
            textRt.anchorMax = Vector2.one;
            textRt.offsetMin = new Vector2(4f, 0f);
            textRt.offsetMax = new Vector2(-4f, 0f);

            var tmp = textChild.AddComponent<TextMeshProUGUI>();
            tmp.raycastTarget = false;
            GameMessageBarTextFit.ApplyAutoSizeRange(tmp);
            inputField.textComponent = tmp;
            inputField.customCaretColor = true;
            inputField.caretColor = ArConUiTheme.ButtonText;
            // 2f * scale / 2f equals the scale, rounded and then floored at 2: a scale of 3.4
            // gives width 3, and 1.5 rounds to 2.
            inputField.caretWidth = Mathf.Max(2, Mathf.RoundToInt(2f * MobileUiDpiScale.ComputeScale() / 2f));
            inputField.caretBlinkRate = 0.85f;
            inputField.selectionColor = new Color(0.35f, 0.55f, 0.95f, 0.35f);
            // Keeps the typed text when the field loses focus, instead of resetting it.
            inputField.resetOnDeActivation = false;
            // Every change to the value, typed keystrokes included, is written straight into the
            // current game's message.
            inputField.onValueChanged.AddListener(OnInputChanged);

            var allowedNumbersZone = CreateChildRect("AllowedNumbersZone", editorRoot.transform);
            SetAllowedNumbersZoneAnchors(allowedNumbersZone.GetComponent<RectTransform>());
            // The editor zones use the same anchors as the player zones, so the codes sit in the
            // same place in both modes.
            allowedNumbersEditorDropdown = CreateRepresentationDropdown(
                allowedNumbersZone.transform,
                "AllowedNumbersDropdown",
                OnAllowedNumbersDropdownChanged,
                out allowedNumbersEditorTemplateRt);

            var repZone = CreateChildRect("RepresentationZone", editorRoot.transform);
            SetRepresentationZoneAnchors(repZone.GetComponent<RectTransform>());
            representationEditorDropdown = CreateRepresentationDropdown(
                repZone.transform,
                "RepresentationDropdown",
                OnRepresentationDropdownChanged,
                out representationEditorTemplateRt);
        }

        /// <summary>
        /// Each code label stretches over its zone with 2-unit side insets and uses the fixed,
        /// non-wrapping code style at RepresentationCodeFontSize.
        /// </summary>
        private static TextMeshProUGUI CreateRepresentationLabel(Transform parent, string goName)
        {
            var labelGo = CreateChildRect(goName, parent);
            StretchRect(labelGo.GetComponent<RectTransform>(), left: 2f, bottom: 0f, right: 2f, top: 0f);
            var tmp = labelGo.AddComponent<TextMeshProUGUI>();
            tmp.raycastTarget = false;
            ApplyRepresentationCodeTextStyle(tmp, TextAlignmentOptions.MidlineRight,
                GameMessageBarTextFit.RepresentationCodeFontSize());
            return tmp;
        }

        private void BuildRepresentationTooltip(Transform anchorParent)
        {
            BuildCodeTooltip(anchorParent, "RepresentationTooltip", out representationTooltipRoot, out representationTooltipLabel);
        }

        private void BuildAllowedNumbersTooltip(Transform anchorParent)
        {
            BuildCodeTooltip(anchorParent, "AllowedNumbersTooltip", out allowedNumbersTooltipRoot, out allowedNumbersTooltipLabel);
        }

        /// <summary>
        /// The tooltip is anchored to the bottom-right corner of its zone with a top-right pivot,
        /// so it hangs 4 units below the zone, right-aligned. The 280×40 size is only a start; each
        /// Show call resizes it to fit its text.
        /// </summary>
        private void BuildCodeTooltip(
            Transform anchorParent,
            string goName,
            out GameObject tooltipRoot,
            out TextMeshProUGUI tooltipLabel)
        {
            var tooltipGo = CreateChildRect(goName, anchorParent);
            tooltipRoot = tooltipGo;
            var tooltipRt = tooltipGo.GetComponent<RectTransform>();
            tooltipRt.anchorMin = new Vector2(1f, 0f);
            tooltipRt.anchorMax = new Vector2(1f, 0f);
            tooltipRt.pivot = new Vector2(1f, 1f);
            tooltipRt.anchoredPosition = new Vector2(0f, -4f);
            tooltipRt.sizeDelta = new Vector2(280f, 40f);

            var tooltipBg = tooltipGo.AddComponent<Image>();
            tooltipBg.color = ReprPopupBackground;
            tooltipBg.raycastTarget = false;
            var tooltipOutline = tooltipGo.AddComponent<Outline>();
            tooltipOutline.effectColor = ArConUiTheme.ButtonBorder;
            tooltipOutline.effectDistance = new Vector2(1f, -1f);

            var tooltipLabelGo = CreateChildRect("Label", tooltipGo.transform);
            StretchRect(tooltipLabelGo.GetComponent<RectTransform>(),
                left: 8f, bottom: 6f, right: 8f, top: 6f);

            tooltipLabel = tooltipLabelGo.AddComponent<TextMeshProUGUI>();
            tooltipLabel.raycastTarget = false;
            // Falls back to the TMP default font asset when the new label has no font assigned.
            if (tooltipLabel.font == null && TMP_Settings.defaultFontAsset != null)
            {
                tooltipLabel.font = TMP_Settings.defaultFontAsset;
            }

            tooltipLabel.color = ArConUiTheme.ButtonText;
            tooltipLabel.alignment = TextAlignmentOptions.TopLeft;
            // Text wraps inside the popup, and the Show methods grow the popup's height from
            // preferredHeight, so long names stay readable.
            tooltipLabel.textWrappingMode = TextWrappingModes.Normal;
            tooltipLabel.overflowMode = TextOverflowModes.Overflow;
            tooltipLabel.enableAutoSizing = false;
            tooltipLabel.fontSize = GameMessageBarTextFit.RepresentationTooltipFontSize();
            // Created inactive; only a tap on the code zone shows it.
            tooltipGo.SetActive(false);
        }

        /// <summary>
        /// The normalized code, lowercased, completes the key
        /// "settings.number_representation.&lt;code&gt;"; for example, if NormalizeCode returns
        /// "10" the key ends in ".10". The name found there fills the "name" slot of the
        /// "game.representation_tooltip" template.
        /// </summary>
        public static string FormatRepresentationTooltip(string code)
        {
            var normalized = NumberRepresentation.NormalizeCode(code);
            var name = HexLocalization.Get(
                "settings.number_representation." + normalized.ToLowerInvariant());
            return HexLocalization.Format("game.representation_tooltip", "name", name);
        }

        /// <summary>
        /// The display-name key comes from AllowedNumbers.DisplayNameKey, and the name fills the
        /// "name" slot of "game.allowed_numbers_tooltip".
        /// </summary>
        public static string FormatAllowedNumbersTooltip(string code)
        {
            var name = HexLocalization.Get(AllowedNumbers.DisplayNameKey(code));
            return HexLocalization.Format("game.allowed_numbers_tooltip", "name", name);
        }

        /// <summary>
        /// Opening one tooltip closes the other, so the two never overlap.
        /// </summary>
        private void OnAllowedNumbersPlayerClicked()
        {
            HideRepresentationTooltip();
            ShowAllowedNumbersTooltip();
        }

        private void OnRepresentationPlayerClicked()
        {
            HideAllowedNumbersTooltip();
            ShowRepresentationTooltip();
        }

        private void ShowRepresentationTooltip()
        {
            if (representationTooltipRoot == null || representationTooltipLabel == null)
            {
                return;
            }

            // The code comes from the active representation first, then from the current game's
            // RepresentationCode, then from the fallback "10"; RefreshRepresentationWidget
            // resolves it the same way.
            var code = NumberRepresentation.Active?.Code
                ?? disp?.GameControllerSCR?.MyGameLogic?.CurrentGame?.RepresentationCode
                ?? "10";
            var appWidth = ResolveAppWidth();
            representationTooltipLabel.text = FormatRepresentationTooltip(code);
            representationTooltipLabel.fontSize = GameMessageBarTextFit.RepresentationTooltipFontSize();
            // The mesh is forced to update after setting the text and font size, so preferredWidth
            // and preferredHeight measure the new text.
            representationTooltipLabel.ForceMeshUpdate(true, false);
            // The width is the text width plus 24 of padding, clamped to the range from min(160,
            // maxWidth) to maxWidth. With maxWidth 300, a preferredWidth of 100 gives 160 and one
            // of 400 gives 300. The height is at least 32, otherwise the text height plus 12.
            var maxWidth = GameMessageBarTextFit.RepresentationTooltipMaxWidth(appWidth);
            var width = Mathf.Clamp(
                representationTooltipLabel.preferredWidth + 24f,
                Mathf.Min(160f, maxWidth),
                maxWidth);
            var height = Mathf.Max(32f, representationTooltipLabel.preferredHeight + 12f);
            representationTooltipRoot.GetComponent<RectTransform>().sizeDelta = new Vector2(width, height);

            representationTooltipRoot.SetActive(true);
            // Moving the tooltip to the last sibling draws it above the zone's label.
            representationTooltipRoot.transform.SetAsLastSibling();

            // A repeated tap stops the running timer, so the tooltip gets a fresh 3 seconds.
            if (representationTooltipHideRoutine != null)
            {
                StopCoroutine(representationTooltipHideRoutine);
            }

            representationTooltipHideRoutine = StartCoroutine(HideRepresentationTooltipAfterDelay());
        }

        private void ShowAllowedNumbersTooltip()
        {
            if (allowedNumbersTooltipRoot == null || allowedNumbersTooltipLabel == null)
            {
                return;
            }

            // The code comes from the allowed-numbers session when one exists, then from the
            // current game's AllowedNumbersCode, then from the fallback "Z";
            // RefreshAllowedNumbersWidget resolves it the same way.
            var code = AllowedNumbers.HasSession
                ? AllowedNumbers.ActiveCode
                : (disp?.GameControllerSCR?.MyGameLogic?.CurrentGame?.AllowedNumbersCode
                    ?? "Z");
            var appWidth = ResolveAppWidth();
            allowedNumbersTooltipLabel.text = FormatAllowedNumbersTooltip(code);
            allowedNumbersTooltipLabel.fontSize = GameMessageBarTextFit.RepresentationTooltipFontSize();
            allowedNumbersTooltipLabel.ForceMeshUpdate(true, false);
            var maxWidth = GameMessageBarTextFit.RepresentationTooltipMaxWidth(appWidth);
            var width = Mathf.Clamp(
                allowedNumbersTooltipLabel.preferredWidth + 24f,
                Mathf.Min(160f, maxWidth),
                maxWidth);
            var height = Mathf.Max(32f, allowedNumbersTooltipLabel.preferredHeight + 12f);
            allowedNumbersTooltipRoot.GetComponent<RectTransform>().sizeDelta = new Vector2(width, height);

            allowedNumbersTooltipRoot.SetActive(true);
            allowedNumbersTooltipRoot.transform.SetAsLastSibling();

            if (allowedNumbersTooltipHideRoutine != null)
            {
                StopCoroutine(allowedNumbersTooltipHideRoutine);
            }

            allowedNumbersTooltipHideRoutine = StartCoroutine(HideAllowedNumbersTooltipAfterDelay());
        }

        private System.Collections.IEnumerator HideRepresentationTooltipAfterDelay()
        {
            // WaitForSecondsRealtime counts unscaled time, so the 3-second delay holds even when
            // Time.timeScale is 0.
            yield return new WaitForSecondsRealtime(3f);
            HideRepresentationTooltip();
        }

        /// <summary>
        /// Every step is null-checked, so this can run before the tooltip exists and can run
        /// repeatedly; it clears the handle so the next Show does not stop a finished routine.
        /// </summary>
        private void HideRepresentationTooltip()
        {
            if (representationTooltipHideRoutine != null)
            {
                StopCoroutine(representationTooltipHideRoutine);
                representationTooltipHideRoutine = null;
            }

            if (representationTooltipRoot != null)
            {
                representationTooltipRoot.SetActive(false);
            }
        }

        private System.Collections.IEnumerator HideAllowedNumbersTooltipAfterDelay()
        {
            yield return new WaitForSecondsRealtime(3f);
            HideAllowedNumbersTooltip();
        }

        private void HideAllowedNumbersTooltip()
        {
            if (allowedNumbersTooltipHideRoutine != null)
            {
                StopCoroutine(allowedNumbersTooltipHideRoutine);
                allowedNumbersTooltipHideRoutine = null;
            }

            if (allowedNumbersTooltipRoot != null)
            {
                allowedNumbersTooltipRoot.SetActive(false);
            }
        }

        /// <summary>
        /// Unity stops this object's coroutines when its GameObject is deactivated, so the handles
        /// are cleared and the tooltips hidden here; otherwise a tooltip could stay open with no
        /// timer when the bar comes back.
        /// </summary>
        private void OnDisable()
        {
            HideAllowedNumbersTooltip();
            HideRepresentationTooltip();
        }

        private static void ApplyRepresentationCodeTextStyle(
            TMP_Text tmp,
            TextAlignmentOptions alignment,
            float fontSize)
        {
            if (tmp == null)
            {
                return;
            }

            if (tmp.font == null && TMP_Settings.defaultFontAsset != null)
            {
                tmp.font = TMP_Settings.defaultFontAsset;
            }

            // The size is floored at 10 and copied into fontSizeMin and fontSizeMax, so the size
            // cannot change even if auto-sizing is switched back on.
            var size = Mathf.Max(10f, fontSize);
            tmp.enableAutoSizing = false;
            tmp.fontSize = size;
            tmp.fontSizeMin = size;
            tmp.fontSizeMax = size;
            tmp.color = ArConUiTheme.ButtonText;
            tmp.alignment = alignment;
            tmp.textWrappingMode = TextWrappingModes.NoWrap;
            tmp.overflowMode = TextOverflowModes.Overflow;
            tmp.raycastTarget = false;
            tmp.margin = Vector4.zero;
        }

        /// <summary>
        /// The code labels, the dropdown captions and the popup items all take their size from
        /// here, both when built and when refreshed.
        /// </summary>
        private float CaptionFontSizeForControl()
        {
            return GameMessageBarTextFit.RepresentationCodeFontSize();
        }

        /// <summary>
        /// Uses the bar's own width once layout has given it more than 1 unit. Before that, it uses
        /// the virtual screen width computed from the user's minimal Y/X ratio, or from the
        /// standard settings' ratio when no user settings are there, floored at 1.
        /// </summary>
        private float ResolveAppWidth()
        {
            if (barRect != null)
            {
                var w = barRect.rect.width;
                if (w > 1f)
                {
                    return w;
                }
            }

            var ratio = disp?.MyUserConf?.MyGameSettings?.MinimalYXRatioPercent;
            var virtualRect = VirtualScreen.ComputeCurrent(
                ratio ?? GameSettings.Standard().MinimalYXRatioPercent);
            return Mathf.Max(1f, virtualRect.Width);
        }

        /// <summary>
        /// Builds a TMP_Dropdown by hand: a caption label, an arrow, and an inactive Template with
        /// a ScrollRect, Viewport, Content and an Item holding a Toggle, a background and a label.
        /// ApplyCodeDropdownLayout finds Content and Item by the names "Viewport/Content/Item", so
        /// renaming these objects stops the popup from being resized.
        /// </summary>
        private TMP_Dropdown CreateRepresentationDropdown(
            Transform parent,
            string goName,
            UnityAction<int> onChanged,
            out RectTransform templateRt)
        {
            var go = CreateChildRect(goName, parent);
            StretchRect(go.GetComponent<RectTransform>(), left: 1f, bottom: 1f, right: 1f, top: 1f);
            var bg = go.AddComponent<Image>();
            bg.color = ReprControlBackground;
            var dropdown = go.AddComponent<TMP_Dropdown>();

            var labelGo = CreateChildRect("Label", go.transform);
            var labelRt = labelGo.GetComponent<RectTransform>();
            labelRt.anchorMin = Vector2.zero;
            labelRt.anchorMax = Vector2.one;
            labelRt.offsetMin = new Vector2(3f, 0f);
            // The caption's right inset of 14 leaves room for the 12-unit arrow placed 2 units
            // from the right edge.
            labelRt.offsetMax = new Vector2(-14f, 0f);
            var label = labelGo.AddComponent<TextMeshProUGUI>();
            ApplyRepresentationCodeTextStyle(label, TextAlignmentOptions.MidlineLeft,
                GameMessageBarTextFit.RepresentationCodeFontSize());

            var arrowGo = CreateChildRect("Arrow", go.transform);
            var arrowRt = arrowGo.GetComponent<RectTransform>();
            arrowRt.anchorMin = new Vector2(1f, 0.5f);
            arrowRt.anchorMax = new Vector2(1f, 0.5f);
            arrowRt.pivot = new Vector2(1f, 0.5f);
            arrowRt.sizeDelta = new Vector2(12f, 12f);
            arrowRt.anchoredPosition = new Vector2(-2f, 0f);
            var arrow = arrowGo.AddComponent<TextMeshProUGUI>();
            arrow.text = "▼";
            arrow.fontSize = 11f;
            arrow.color = ArConUiTheme.ButtonText;
            arrow.alignment = TextAlignmentOptions.Center;
            arrow.raycastTarget = false;

            var templateGo = CreateChildRect("Template", go.transform);
            // The template stays inactive; the dropdown makes its own copy of it when the list
            // opens.
            templateGo.SetActive(false);
            templateRt = templateGo.GetComponent<RectTransform>();
            // The popup is anchored at the control's bottom-right with a top-right pivot, so it
            // opens downward, right-aligned, overlapping the control by 2 units.
            templateRt.anchorMin = new Vector2(1f, 0f);
            templateRt.anchorMax = new Vector2(1f, 0f);
            templateRt.pivot = new Vector2(1f, 1f);
            templateRt.anchoredPosition = new Vector2(0f, 2f);
            templateRt.sizeDelta = new Vector2(108f, 120f);

            var templateBg = templateGo.AddComponent<Image>();
            templateBg.color = ReprPopupBackground;
            var scroll = templateGo.AddComponent<ScrollRect>();
            scroll.horizontal = false;
            scroll.vertical = true;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.inertia = false;
            scroll.scrollSensitivity = 50f;

            var templateViewport = CreateChildRect("Viewport", templateGo.transform);
            var templateViewportRt = templateViewport.GetComponent<RectTransform>();
            StretchRect(templateViewportRt, left: 1f, bottom: 1f, right: 1f, top: 1f);
            templateViewport.AddComponent<RectMask2D>();
            var templateViewportBg = templateViewport.AddComponent<Image>();
            templateViewportBg.color = ReprPopupBackground;

            var templateContent = CreateChildRect("Content", templateViewport.transform);
            var templateContentRt = templateContent.GetComponent<RectTransform>();
            templateContentRt.anchorMin = new Vector2(0f, 1f);
            templateContentRt.anchorMax = new Vector2(1f, 1f);
            templateContentRt.pivot = new Vector2(0.5f, 1f);
            templateContentRt.anchoredPosition = Vector2.zero;

            var templateItem = CreateChildRect("Item", templateContent.transform);
            var itemRt = templateItem.GetComponent<RectTransform>();
            itemRt.anchorMin = new Vector2(0f, 1f);
            itemRt.anchorMax = new Vector2(1f, 1f);
            itemRt.pivot = new Vector2(0.5f, 1f);
            var itemFontSize = CaptionFontSizeForControl();
            // The item height follows the item font size; ApplyCodeDropdownLayout recomputes it on
            // every refresh, so a size change between build and refresh is picked up.
            var itemHeight = GameMessageBarTextFit.RepresentationDropdownItemHeight(itemFontSize);
            itemRt.sizeDelta = new Vector2(0f, itemHeight);

            // The dropdown drives each option through this Toggle; its colours tint the item
            // background on hover, press and selection.
            var itemToggle = templateItem.AddComponent<Toggle>();
            var itemColors = itemToggle.colors;
            itemColors.normalColor = ReprPopupBackground;
            itemColors.highlightedColor = ReprItemHighlight;
            itemColors.pressedColor = ArConUiTheme.ButtonBackgroundPressed;
            itemColors.selectedColor = ReprItemHighlight;
            itemColors.disabledColor = new Color(0.8f, 0.8f, 0.8f, 0.5f);
            itemToggle.colors = itemColors;

            var itemBg = CreateChildRect("Item Background", templateItem.transform);
            StretchRect(itemBg.GetComponent<RectTransform>(), left: 0f, bottom: 0f, right: 0f, top: 0f);
            var itemBgImg = itemBg.AddComponent<Image>();
            itemBgImg.color = ReprPopupBackground;
            itemToggle.targetGraphic = itemBgImg;

            var itemLabelGo = CreateChildRect("Item Label", templateItem.transform);
            StretchRect(itemLabelGo.GetComponent<RectTransform>(),
                left: 8f, bottom: 2f, right: 8f, top: 2f);
            var itemLabel = itemLabelGo.AddComponent<TextMeshProUGUI>();
            ApplyRepresentationCodeTextStyle(itemLabel, TextAlignmentOptions.MidlineLeft, itemFontSize);

            // Wires the caption, the item text and the template into the dropdown, and gives the
            // popup's ScrollRect its viewport and content.
            dropdown.template = templateRt;
            dropdown.captionText = label;
            dropdown.itemText = itemLabel;
            dropdown.targetGraphic = bg;
            scroll.viewport = templateViewportRt;
            scroll.content = templateContentRt;

            dropdown.onValueChanged.AddListener(onChanged);
            return dropdown;
        }

        /// <summary>
        /// Despite the name, both axes start off; ApplyPlayerFit switches horizontal scrolling on
        /// when needed. Turning off inertia makes the content stop exactly where ScrollReadOnly
        /// places it.
        /// </summary>
        private static void ConfigureHorizontalScroll(ScrollRect scroll)
        {
            scroll.horizontal = false;
            scroll.vertical = false;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.scrollSensitivity = 50f;
            scroll.inertia = false;
        }

        private static GameObject CreateChildRect(string name, Transform parent)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.layer = 5;
            go.transform.SetParent(parent, false);
            return go;
        }

        /// <summary>
        /// The insets count inward from each edge: right 8 becomes offsetMax.x = -8, and top 2
        /// becomes offsetMax.y = -2.
        /// </summary>
        private static void StretchRect(RectTransform rt, float left, float bottom, float right, float top)
        {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = new Vector2(left, bottom);
            rt.offsetMax = new Vector2(-right, -top);
        }

        private static void SetMessageBandAnchors(RectTransform rt)
        {
            // Message band (~82%); the code zones are full-height on the right.
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = new Vector2(0.82f, 1f);
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
        }

        private static void SetAllowedNumbersZoneAnchors(RectTransform rt)
        {
            // Allowed-numbers zone sits between the message band and the representation zone.
            var msgMaxX = 0.82f;
            // 0.82 + 0.08 = 0.90, exactly where SetRepresentationZoneAnchors starts, so the two
            // zones meet with no gap.
            var zoneMaxX = msgMaxX + 0.08f;
            rt.anchorMin = new Vector2(msgMaxX, 0f);
            rt.anchorMax = new Vector2(zoneMaxX, 1f);
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
        }

        private static void SetRepresentationZoneAnchors(RectTransform rt)
        {
            rt.anchorMin = new Vector2(0.9f, 0f);
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
        }

        /// <summary>
        /// The edge zones cover 0–0.1 and 0.9–1 of the band; with them shown, the scroll view
        /// shrinks to 0.1–0.9, and otherwise it spans 0–1.
        /// </summary>
        private static void SetCenterBandAnchors(RectTransform rt, bool edgeZonesVisible)
        {
            var edgeZoneW = 0.1f;
            rt.anchorMin = new Vector2(edgeZonesVisible ? edgeZoneW : 0f, 0f);
            rt.anchorMax = new Vector2(edgeZonesVisible ? 1f - edgeZoneW : 1f, 1f);
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
        }

        private GameObject CreateEdgeZone(
            Transform parent,
            string name,
            Vector2 anchorMin,
            Vector2 anchorMax,
            string glyph,
            UnityAction onClick,
            out Button button)
        {
            var go = CreateChildRect(name, parent);
            var rt = go.GetComponent<RectTransform>();
            rt.anchorMin = anchorMin;
            rt.anchorMax = anchorMax;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;

            var bg = go.AddComponent<Image>();
            bg.color = EdgeZoneTint;
            bg.raycastTarget = true;
            button = go.AddComponent<Button>();
            button.targetGraphic = bg;
            // Clicks call the given scroll action; the glyph child takes no raycasts, so taps land
            // on the zone's image.
            button.onClick.AddListener(onClick);

            var glyphGo = CreateChildRect("Glyph", go.transform);
            StretchRect(glyphGo.GetComponent<RectTransform>(), 0f, 0f, 0f, 0f);
            var glyphTmp = glyphGo.AddComponent<TextMeshProUGUI>();
            glyphTmp.text = glyph;
            // The 16-point glyph size is scaled for mobile screens through MobileUiFontScale.
            glyphTmp.fontSize = MobileUiFontScale.ScaledTmpFontSize(16f);
            glyphTmp.color = ArConUiTheme.ButtonText;
            glyphTmp.alignment = TextAlignmentOptions.Center;
            glyphTmp.raycastTarget = false;

            // Each edge zone is returned inactive, and SetEdgeZonesVisible controls it after that.
            go.SetActive(false);
            return go;
        }

        private void OnInputChanged(string value)
        {
            // Writes made while suppressCallback is set, and any change when no current game
            // exists, are ignored.
            if (suppressCallback || disp?.GameControllerSCR?.MyGameLogic?.CurrentGame == null)
            {
                return;
            }

            // The game stores the clamped text; RefreshMessageFit then fits the font to the new
            // length.
            disp.GameControllerSCR.MyGameLogic.CurrentGame.msg = GameMessage.Clamp(value);
            RefreshMessageFit();
        }

        private void OnAllowedNumbersDropdownChanged(int index)
        {
            if (suppressCallback)
            {
                return;
            }

            // Ignores out-of-range indices, including any index while the code list is empty.
            if (index < 0 || index >= allowedNumbersDropdownCodes.Count)
            {
                return;
            }

            var code = allowedNumbersDropdownCodes[index];
            disp?.GameControllerSCR?.ApplyAllowedNumbers(code);
        }

        private void OnRepresentationDropdownChanged(int index)
        {
            if (suppressCallback)
            {
                return;
            }

            if (index < 0 || index >= representationDropdownCodes.Count)
            {
                return;
            }

            var code = representationDropdownCodes[index];
            disp?.GameControllerSCR?.ApplyRepresentation(code);
        }

        /// <summary>
        /// Steps the content by a quarter of the viewport width, clamped between -maxOffset and 0.
        /// With viewport 400 and content 1000, maxOffset is 600 and the step is 100: forward from 0
        /// goes to -100, forward from -550 stops at -600, and back from -50 stops at 0. Nothing
        /// happens while horizontal scrolling is off or the overflow is at most 1 unit.
        /// </summary>
        private void ScrollReadOnly(bool forward)
        {
            if (readOnlyScroll == null || readOnlyContent == null || readOnlyScroll.viewport == null)
            {
                return;
            }

            if (!readOnlyScroll.horizontal)
            {
                return;
            }

            var viewportW = readOnlyScroll.viewport.rect.width;
            var contentW = readOnlyContent.rect.width;
            var maxOffset = Mathf.Max(0f, contentW - viewportW);
            if (maxOffset <= 1f)
            {
                return;
            }

            var step = viewportW * 0.25f;
            var pos = readOnlyContent.anchoredPosition;
            pos.x = forward
                ? Mathf.Clamp(pos.x - step, -maxOffset, 0f)
                : Mathf.Clamp(pos.x + step, -maxOffset, 0f);
            readOnlyContent.anchoredPosition = pos;
            // Clears any leftover scroll velocity so the ScrollRect does not move the content on
            // after the step.
            readOnlyScroll.velocity = Vector2.zero;
        }

        /// <summary>
        /// First makes sure the widgets exist, then sets the bar's layout, then the mode, then the
        /// displayed content, so each step works on objects that the one before it has prepared.
        /// </summary>
        public void Rebind(DispatcherScript dispatcher)
        {
            disp = dispatcher;
            EnsureTextAreaStructure();
            ApplyLayout();
            RefreshMode();
            RefreshFromGame();
        }

        public void RefreshMode()
        {
            EnsureTextAreaStructure();
            // Editor mode applies exactly when GameMode is Hexcreator; with no dispatcher the bar
            // shows the player view.
            var editor = disp != null && disp.GameMode == GameModeType.Hexcreator;
            if (editorRoot != null)
            {
                editorRoot.SetActive(editor);
            }

            if (playerRoot != null)
            {
                playerRoot.SetActive(!editor);
            }

            if (barBackground != null)
            {
                barBackground.color = editor ? BarCreatorTint : BarGreen;
            }

            // The tooltips live under the player root, so they are closed and their timers stopped
            // when switching to the editor.
            if (editor)
            {
                HideAllowedNumbersTooltip();
                HideRepresentationTooltip();
            }

            RefreshAllowedNumbersWidget();
            RefreshRepresentationWidget();
            RefreshMessageFit();
        }

        public void SetCompetitionStatus(string statusOrNull)
        {
            // Blank or whitespace-only input clears the override, and the game's own message shows
            // again.
            competitionStatusOverride = string.IsNullOrWhiteSpace(statusOrNull) ? null : statusOrNull;
            RefreshFromGame();
        }

        public void RefreshFromGame()
        {
            EnsureTextAreaStructure();
            var game = disp?.GameControllerSCR?.MyGameLogic?.CurrentGame;
            // The message shown is the competition override when set, otherwise the game's msg,
            // and an empty string when there is no game.
            var msg = string.IsNullOrEmpty(competitionStatusOverride)
                ? game?.msg ?? ""
                : competitionStatusOverride;
            // Every refresh re-activates the bar; SetBarVisible applies its own value after this.
            gameObject.SetActive(true);

            // The flag brackets the programmatic writes so that the handlers do not push the same
            // text back into the game.
            suppressCallback = true;
            if (inputField != null)
            {
                inputField.SetTextWithoutNotify(msg);
                // Removing the placeholder leaves an empty message showing nothing.
                inputField.placeholder = null;
                if (inputField.textComponent != null)
                {
                    GameMessageBarTextFit.ApplyAutoSizeRange(inputField.textComponent);
                }
            }

            if (readOnlyLabel != null)
            {
                readOnlyLabel.text = msg;
            }

            suppressCallback = false;

            RefreshAllowedNumbersWidget();
            RefreshRepresentationWidget();
            RefreshMessageFit();
            // The fit just above may measure before layout has settled, so LateUpdate runs it once
            // more this frame.
            pendingFitRefresh = true;
            // Moving the bar to the last sibling draws it above the canvas's other children;
            // EnsureOn then calls PlaceBelowOverlays after this.
            transform.SetAsLastSibling();
        }

        public void RefreshAllowedNumbersWidget()
        {
            var code = AllowedNumbers.HasSession
                ? AllowedNumbers.ActiveCode
                : (disp?.GameControllerSCR?.MyGameLogic?.CurrentGame?.AllowedNumbersCode
                    ?? "Z");
            // The player label shows the normalized code, and the same code picks the selected
            // dropdown entry.
            code = AllowedNumbers.NormalizeCode(code);

            if (allowedNumbersPlayerLabel != null)
            {
                allowedNumbersPlayerLabel.text = code;
                ApplyRepresentationCodeTextStyle(allowedNumbersPlayerLabel,
                    TextAlignmentOptions.MidlineRight, CaptionFontSizeForControl());
            }

            if (allowedNumbersEditorDropdown == null)
            {
                return;
            }

            // The playfield's integer values, or null when there is no game logic, limit which
            // codes the dropdown offers; the current code is passed along with them.
            var values = disp?.GameControllerSCR?.MyGameLogic?.CollectPlayFieldIntegerValues();
            var codes = AllowedNumbers.GetCodesCompatibleWith(values, code);

            suppressCallback = true;
            allowedNumbersDropdownCodes.Clear();
            allowedNumbersDropdownCodes.AddRange(codes);

            var options = new List<TMP_Dropdown.OptionData>(codes.Count);
            for (var i = 0; i < codes.Count; i++)
            {
                options.Add(new TMP_Dropdown.OptionData(codes[i]));
            }

            allowedNumbersEditorDropdown.ClearOptions();
            allowedNumbersEditorDropdown.AddOptions(options);

            // The current code is selected when it is in the list; otherwise the first option is
            // selected.
            var idx = allowedNumbersDropdownCodes.IndexOf(code);
            if (idx < 0)
            {
                idx = 0;
            }

            allowedNumbersEditorDropdown.SetValueWithoutNotify(idx);
            allowedNumbersEditorDropdown.RefreshShownValue();
            ApplyCodeDropdownLayout(allowedNumbersEditorDropdown, allowedNumbersEditorTemplateRt, codes.Count);
            if (allowedNumbersEditorDropdown.captionText != null)
            {
                ApplyRepresentationCodeTextStyle(allowedNumbersEditorDropdown.captionText,
                    TextAlignmentOptions.MidlineLeft, CaptionFontSizeForControl());
                // The caption is restyled and written straight from the selected entry of the code
                // list, so it shows the chosen code in the fixed code style.
                allowedNumbersEditorDropdown.captionText.text = allowedNumbersDropdownCodes[idx];
                allowedNumbersEditorDropdown.captionText.ForceMeshUpdate(true, false);
            }

            suppressCallback = false;
        }

        public void RefreshRepresentationWidget()
        {
            var code = NumberRepresentation.Active?.Code
                ?? disp?.GameControllerSCR?.MyGameLogic?.CurrentGame?.RepresentationCode
                ?? "10";
            code = NumberRepresentation.NormalizeCode(code);

            if (representationPlayerLabel != null)
            {
                representationPlayerLabel.text = code;
                ApplyRepresentationCodeTextStyle(representationPlayerLabel,
                    TextAlignmentOptions.MidlineRight, CaptionFontSizeForControl());
            }

            if (representationEditorDropdown == null)
            {
                return;
            }

            var values = disp?.GameControllerSCR?.MyGameLogic?.CollectPlayFieldIntegerValues();
            // The third argument excludes complement representations whenever the allowed-numbers
            // setting does not allow them.
            var codes = NumberRepresentation.GetCodesCompatibleWith(
                values,
                code,
                !AllowedNumbers.AllowsComplementRepresentations);

            suppressCallback = true;
            representationDropdownCodes.Clear();
            representationDropdownCodes.AddRange(codes);

            var options = new List<TMP_Dropdown.OptionData>(codes.Count);
            for (var i = 0; i < codes.Count; i++)
            {
                options.Add(new TMP_Dropdown.OptionData(codes[i]));
            }

            representationEditorDropdown.ClearOptions();
            representationEditorDropdown.AddOptions(options);

            var idx = representationDropdownCodes.IndexOf(code);
            if (idx < 0)
            {
                idx = 0;
            }

            representationEditorDropdown.SetValueWithoutNotify(idx);
            representationEditorDropdown.RefreshShownValue();
            ApplyCodeDropdownLayout(representationEditorDropdown, representationEditorTemplateRt, codes.Count);
            if (representationEditorDropdown.captionText != null)
            {
                ApplyRepresentationCodeTextStyle(representationEditorDropdown.captionText,
                    TextAlignmentOptions.MidlineLeft, CaptionFontSizeForControl());
                representationEditorDropdown.captionText.text = representationDropdownCodes[idx];
                representationEditorDropdown.captionText.ForceMeshUpdate(true, false);
            }

            suppressCallback = false;
        }

        /// <summary>
        /// Sizes the popup for the current options. The height is max(1, count) × itemHeight + 4,
        /// and the width is the largest of 108, the control width + 36, and fontSize × 4 × 0.55 +
        /// 24. With itemHeight 30 and 3 options, the height is 94; with fontSize 20 and a 50-wide
        /// control, the candidates are 108, 86 and 68, so the width is 108.
        /// </summary>
        private void ApplyCodeDropdownLayout(
            TMP_Dropdown dropdown,
            RectTransform templateRt,
            int optionCount)
        {
            if (dropdown == null || templateRt == null)
            {
                return;
            }

            var fontSize = CaptionFontSizeForControl();
            var itemHeight = GameMessageBarTextFit.RepresentationDropdownItemHeight(fontSize);
            var viewportPadding = 4f;
            var viewportH = Mathf.Max(1, optionCount) * itemHeight + viewportPadding;
            var controlW = dropdown.GetComponent<RectTransform>().rect.width;
            var popupW = Mathf.Max(108f, controlW + 36f, fontSize * 4f * 0.55f + 24f);

            templateRt.anchorMin = new Vector2(1f, 0f);
            templateRt.anchorMax = new Vector2(1f, 0f);
            templateRt.pivot = new Vector2(1f, 1f);
            templateRt.anchoredPosition = new Vector2(0f, 2f);
            templateRt.sizeDelta = new Vector2(popupW, viewportH);

            if (dropdown.itemText != null)
            {
                ApplyRepresentationCodeTextStyle(dropdown.itemText, TextAlignmentOptions.MidlineLeft, fontSize);
            }

            // These paths match the object names given in CreateRepresentationDropdown; if the
            // lookup fails, that size is simply not updated.
            var itemRt = templateRt.Find("Viewport/Content/Item")?.GetComponent<RectTransform>();
            if (itemRt != null)
            {
                itemRt.sizeDelta = new Vector2(0f, itemHeight);
            }

            var contentRt = templateRt.Find("Viewport/Content")?.GetComponent<RectTransform>();
            if (contentRt != null)
            {
                // The content height is exactly count × itemHeight; the extra 4 in the viewport
                // height covers the viewport's 1-unit insets.
                contentRt.sizeDelta = new Vector2(0f, optionCount * itemHeight);
            }
        }

        private void RefreshMessageFit()
        {
            if (readOnlyScroll == null)
            {
                return;
            }

            // In editor mode the scroll arrows are always hidden and only the input's font is
            // fitted.
            if (disp != null && disp.GameMode == GameModeType.Hexcreator)
            {
                SetEdgeZonesVisible(false);
                ApplyEditorFit();
                return;
            }

            ApplyPlayerFit();
        }

        private void ApplyEditorFit()
        {
            var tmp = inputField?.textComponent as TextMeshProUGUI;
            if (tmp == null || editorTextAreaRt == null)
            {
                return;
            }

            // Forcing a canvas update makes the rect widths reflect the current layout; a width of
            // 1 or less means layout has not happened yet, and the LateUpdate pass tries again.
            Canvas.ForceUpdateCanvases();
            var width = editorTextAreaRt.rect.width;
            if (width <= 1f)
            {
                return;
            }

            // Tries the auto-size range first; only if the text is still wider than the area is
            // the font locked to its minimum, after which the input field scrolls its own text
            // inside the viewport.
            GameMessageBarTextFit.ApplyAutoSizeRange(tmp);
            tmp.ForceMeshUpdate(true, false);
            var preferredWidth = tmp.preferredWidth;
            if (!GameMessageBarTextFit.NeedsHorizontalScroll(preferredWidth, width, 1f))
            {
                return;
            }

            GameMessageBarTextFit.LockToMinFontSize(tmp);
            tmp.ForceMeshUpdate(true, false);
        }

        /// <summary>
        /// Ends in one of three states: the text fits at auto size; it fits once locked to the
        /// minimum font size; or it still overflows, and scrolling with edge arrows is turned on.
        /// </summary>
        private void ApplyPlayerFit()
        {
            if (readOnlyLabel == null || readOnlyScroll == null || readOnlyContent == null)
            {
                return;
            }

            Canvas.ForceUpdateCanvases();
            var viewportW = readOnlyScroll.viewport != null ? readOnlyScroll.viewport.rect.width : 0f;
            if (viewportW <= 1f)
            {
                return;
            }

            GameMessageBarTextFit.ApplyAutoSizeRange(readOnlyLabel);
            readOnlyLabel.ForceMeshUpdate(true, false);
            var preferredWidth = readOnlyLabel.preferredWidth;

            // The text fits, so the content is as wide as the viewport, the label as wide as the
            // text, the arrows are hidden and the scroll view spans the whole band.
            if (!GameMessageBarTextFit.NeedsHorizontalScroll(preferredWidth, viewportW, 1f))
            {
                readOnlyScroll.horizontal = false;
                SetContentWidth(readOnlyContent, viewportW);
                SetLabelWidth(preferredWidth);
                readOnlyContent.anchoredPosition = Vector2.zero;
                SetEdgeZonesVisible(false);
                SetCenterBandAnchors(readOnlyScrollRt, false);
                return;
            }

            // Second try: the smallest allowed font, measured again after a fresh mesh update.
            GameMessageBarTextFit.LockToMinFontSize(readOnlyLabel);
            readOnlyLabel.ForceMeshUpdate(true, false);
            preferredWidth = readOnlyLabel.preferredWidth;

            if (!GameMessageBarTextFit.NeedsHorizontalScroll(preferredWidth, viewportW, 1f))
            {
                readOnlyScroll.horizontal = false;
                SetContentWidth(readOnlyContent, viewportW);
                SetLabelWidth(preferredWidth);
                readOnlyContent.anchoredPosition = Vector2.zero;
                SetEdgeZonesVisible(false);
                SetCenterBandAnchors(readOnlyScrollRt, false);
                return;
            }

            // The text still overflows, so the content grows to the text width and starts scrolled
            // to the left edge, and the arrows appear while the scroll view narrows to the band's
            // middle 80%.
            readOnlyScroll.horizontal = true;
            SetLabelWidth(preferredWidth);
            SetContentWidth(readOnlyContent, preferredWidth);
            readOnlyContent.anchoredPosition = Vector2.zero;
            readOnlyScroll.horizontalNormalizedPosition = 0f;
            SetEdgeZonesVisible(true);
            SetCenterBandAnchors(readOnlyScrollRt, true);
            // Rebuilds the content's layout at once, so the new widths apply before the next
            // scroll step.
            UnityEngine.UI.LayoutRebuilder.ForceRebuildLayoutImmediate(readOnlyContent);
        }

        private void SetLabelWidth(float width)
        {
            if (readOnlyLabelRt == null)
            {
                return;
            }

            // Widths are floored at 1, so empty text never gives a zero or negative size.
            readOnlyLabelRt.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, Mathf.Max(1f, width));
        }

        private static void SetContentWidth(RectTransform content, float width)
        {
            content.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, Mathf.Max(1f, width));
        }

        private void SetEdgeZonesVisible(bool visible)
        {
            if (scrollLeftZone != null)
            {
                scrollLeftZone.SetActive(visible);
            }

            if (scrollRightZone != null)
            {
                scrollRightZone.SetActive(visible);
            }
        }

        /// <summary>
        /// Runs the fit requested by pendingFitRefresh once, after Update and layout in the same
        /// frame, then clears the request.
        /// </summary>
        private void LateUpdate()
        {
            if (!pendingFitRefresh)
            {
                return;
            }

            pendingFitRefresh = false;
            RefreshMessageFit();
        }

        private void Update()
        {
            if (barRect == null || disp?.MyUserConf?.MyGameSettings == null)
            {
                return;
            }

            // Nothing happens unless the screen size differs from the size that ApplyLayout last
            // recorded.
            if (Screen.width == lastScreenWidth && Screen.height == lastScreenHeight)
            {
                return;
            }

            ApplyLayout();
            // After a resize the bar is laid out again and the code widgets are refreshed, because
            // the popup width depends on the control's width; the message fit waits for
            // LateUpdate.
            RefreshAllowedNumbersWidget();
            RefreshRepresentationWidget();
            pendingFitRefresh = true;
        }

        /// <summary>
        /// Records the screen size only once settings are there, so Update lays the bar out again
        /// when they appear.
        /// </summary>
        private void ApplyLayout()
        {
            if (disp?.MyUserConf?.MyGameSettings == null)
            {
                return;
            }

            // The size is recorded only past the settings check, so Update keeps seeing a mismatch
            // until settings exist and layout has run.
            lastScreenWidth = Screen.width;
            lastScreenHeight = Screen.height;

            // The bar's vertical span is read as fractions of the screen height from the static
            // percentages; a value of 90, for example, becomes 0.9.
            var fromY = GameSettings.GameMessageBarFromYPercent / 100f;
            var toY = GameSettings.GameMessageBarToYPercent / 100f;
            var minYX = disp.MyUserConf.MyGameSettings.MinimalYXRatioPercent;
            // The horizontal bounds come from VirtualScreenUiLayout, using the user's minimal Y/X
            // ratio.
            VirtualScreenUiLayout.ApplyHorizontalBounds(barRect, fromY, toY, minYX);
        }
    }
}

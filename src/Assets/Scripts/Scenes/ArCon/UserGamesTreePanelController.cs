/*
 * Builds and runs a modal overlay dialog for browsing a tree of stored user games: it lets the
 * user pick a save kind, name and describe a game, and load, save, copy, paste and reorganise
 * entries. The component owns only the uGUI widgets. Every decision and action goes to a
 * UserGamesTreePresenter, which calls back through the delegates wired in Init to show messages,
 * refresh the tree, ask for a yes/no confirmation, hide the panel and read or write the name and
 * message fields. Init must run first; Open then passes the caller's callbacks to the presenter
 * and shows the panel. While the panel is open, tree, toggle and button events feed the presenter,
 * UpdateButtonStates re-reads its answers, and Update redoes the layout when the screen size
 * changes.
 */
using System;
using Assets.Scripts;
using Assets.Scripts.Conf;
using Assets.Scripts.Scenes.ArCon.Ui;
using Assets.Scripts.Util;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Assets.Scripts.Scenes.ArCon {
    public class UserGamesTreePanelController : MonoBehaviour {
        /// <summary>
        /// Name of the single root that holds every widget; a rebuild destroys this root as a whole
        /// and creates it again.
        /// </summary>
        private const string ContentRootName = "VirtualScreenUserGamesContent";
        /// <summary>
        /// Compared with builtUiVersion; if the component built its widgets under a different
        /// value, BuildUiIfNeeded throws them away and builds again.
        /// </summary>
        private const int UiBuildVersion = 11;

        private DispatcherScript disp;
        private Canvas panelCanvas;
        private RectTransform contentRoot;
        private RectTransform scrollContent;
        /// <summary>
        /// uiBuilt and builtUiVersion are set only at the very end of BuildUiIfNeeded, so a build
        /// that stops partway is retried on the next call.
        /// </summary>
        private bool uiBuilt;
        private int builtUiVersion;
        /// <summary>
        /// Logical open flag. IsPanelOpen also checks the GameObject and the canvas.
        /// </summary>
        private bool isOpen;
        /// <summary>
        /// Screen size seen by the last ApplyVirtualScreenLayout; Update compares the live size
        /// against it every frame.
        /// </summary>
        private int lastScreenWidth;
        private int lastScreenHeight;
        /// <summary>
        /// Recomputed from the minimal Y/X ratio setting in BuildUiIfNeeded and
        /// ApplyVirtualScreenLayout, and passed to every scaffold call that sizes a widget.
        /// </summary>
        private DialogLayoutMetrics dialogMetrics;

        private TextMeshProUGUI headerLabel;
        private TextMeshProUGUI currentFolderLabel;
        private UserGamesTreeListView treeListView;
        private RectTransform treeListRoot;
        private TMP_InputField nameField;
        private TextMeshProUGUI nameLabel;
        private TMP_InputField msgField;
        private TextMeshProUGUI msgLabel;
        private GameObject msgRow;
        private TextMeshProUGUI messageLabel;
        private GameObject saveKindSection;
        private Toggle saveKindTaskToggle;
        private Toggle saveKindSolutionToggle;
        private Toggle saveKindStateToggle;
        private GameObject saveKindTaskRow;
        private GameObject saveKindSolutionRow;
        private GameObject saveKindStateRow;
        private TextMeshProUGUI saveKindTaskLabel;
        private TextMeshProUGUI saveKindSolutionLabel;
        private TextMeshProUGUI saveKindStateLabel;
        private TextMeshProUGUI saveKindTitleLabel;
        private ToggleGroup saveKindGroup;
        private Button newFolderButton;
        private Button deleteButton;
        private Button renameButton;
        private Button moveHereButton;
        private Button shareButton;
        private Button pasteButton;
        private Button importLatestButton;
        private Button importAllButton;
        private Button loadButton;
        private Button saveButton;
        private Button cancelButton;
        /// <summary>
        /// The main scope drives the whole dialog; the confirm scope is activated on top of it only
        /// while a confirmation is showing.
        /// </summary>
        private ArConDialogInputScope inputScope;
        private ArConDialogInputScope confirmInputScope;
        /// <summary>
        /// Button added to the tree list background so the list area itself can take keyboard
        /// focus.
        /// </summary>
        private Button treeFocusButton;
        private Button confirmNoButton;
        private Button confirmYesButton;
        private ScrollRect outerScrollRect;
        private ScrollRect treeScrollRect;
        private GameObject confirmOverlay;
        private TextMeshProUGUI confirmLabel;
        /// <summary>
        /// Action waiting for Yes. It is set by ShowConfirmDialog and cleared by HideConfirmDialog,
        /// so No, Cancel and closing the panel all drop it.
        /// </summary>
        private Action pendingConfirmAction;
        /// <summary>
        /// Created with the component and shared by every handler; all game logic and session state
        /// live here.
        /// </summary>
        private readonly UserGamesTreePresenter presenter = new UserGamesTreePresenter();

        /// <summary>
        /// The presenter delegates are wired before the UI exists. Each delegate null-checks its
        /// widget, so early calls do nothing harmful. ThemeChanged is a static event, so it keeps
        /// this component alive and reachable until OnDestroy removes the handler. The closing
        /// HidePanel finds isOpen false, so no closed callback fires during Init.
        /// </summary>
        public void Init(DispatcherScript dispatcher) {
            disp = dispatcher;
            presenter.Init(dispatcher);
            WirePresenter();
            ArConUiStyleProvider.ThemeChanged += OnThemeChanged;
            BuildUiIfNeeded();
            HidePanel();
        }

        private void OnDestroy() {
            ArConUiStyleProvider.ThemeChanged -= OnThemeChanged;
        }

        /// <summary>
        /// Theme changes while closed are ignored; OpenPanel calls ApplyUnifiedUi anyway, so the
        /// panel picks up the current state the next time it opens.
        /// </summary>
        private void OnThemeChanged() {
            if (!isOpen) {
                return;
            }
            ApplyUnifiedUi();
        }

        /// <summary>
        /// The setters use SetTextWithoutNotify, so values written by the presenter do not fire the
        /// fields' change events. A null value becomes an empty string. The getters return "" if
        /// the fields have not been built yet.
        /// </summary>
        private void WirePresenter() {
            presenter.ShowMessage = msg => {
                if (messageLabel != null) {
                    messageLabel.text = msg;
                }
            };
            presenter.RequestTreeRefresh = RefreshTree;
            presenter.RequestHide = HidePanel;
            presenter.RequestConfirm = ShowConfirmDialog;
            presenter.GetNameFieldValue = () => nameField != null ? nameField.text : "";
            presenter.SetNameFieldValue = value => {
                if (nameField != null) {
                    nameField.SetTextWithoutNotify(value ?? "");
                }
            };
            presenter.GetMsgFieldValue = () => msgField != null ? msgField.text : "";
            presenter.SetMsgFieldValue = value => {
                if (msgField != null) {
                    msgField.SetTextWithoutNotify(value ?? "");
                }
            };
        }

        /// <summary>
        /// presenter.Open must run before OpenPanel. ApplyUnifiedUi and RefreshTree ask the
        /// presenter for CanSave, the save kind and the selected path, and those must already
        /// reflect this session's callbacks and options.
        /// </summary>
        public void Open(
            Action<Game, string> onLoaded,
            Func<GameSaveKind, string, string> jsonProvider = null,
            SaveGameOptions options = null,
            string defaultName = null,
            string initialMsg = null,
            Action<string> onSaved = null,
            Action onClosed = null)
        {
            presenter.Open(onLoaded, jsonProvider, options, defaultName, initialMsg, onSaved, onClosed);
            OpenPanel();
        }

        public void ClosePanel() {
            HidePanel();
        }

        /// <summary>
        /// All four conditions must hold. If something outside this class deactivated the object,
        /// this reads false, and HidePanel then skips the closed callback.
        /// </summary>
        public bool IsPanelOpen {
            get {
                return isOpen
                       && gameObject.activeInHierarchy
                       && panelCanvas != null
                       && panelCanvas.enabled;
            }
        }

        /// <summary>
        /// Unlike HidePanel, this only flips the flag and hides the canvas and object. Input scopes
        /// stay as they are, the confirm overlay is untouched, and the closed callback is never
        /// fired.
        /// </summary>
        public void ForceHideForQuit() {
            isOpen = false;
            if (panelCanvas != null) {
                panelCanvas.enabled = false;
            }
            gameObject.SetActive(false);
        }

        /// <summary>
        /// Does nothing while closed. ApplyUnifiedUi clears the message label and hides the confirm
        /// overlay, so a pending confirmation is dropped when the language changes.
        /// </summary>
        public void RefreshLocalizedUi() {
            if (!isOpen) {
                return;
            }
            ApplyUnifiedUi();
            UpdateButtonStates();
        }

        /// <summary>
        /// Clipboard text from the web build is passed straight to the presenter, which parses it
        /// as game JSON.
        /// </summary>
        public void OnWebClipboardPasteResult(string text) {
            presenter.HandlePastedGameJson(text);
        }

        /// <summary>
        /// Order matters. Widgets must exist before texts are applied, the tree must be filled
        /// before layout metrics are pushed into it, and the input scope is activated last so focus
        /// lands on a visible, enabled dialog.
        /// </summary>
        private void OpenPanel() {
            disp?.GameAudioSCR?.StopSfx();
            BuildUiIfNeeded();
            ApplyUnifiedUi();
            RefreshTree();
            ApplyVirtualScreenLayout();
            isOpen = true;
            if (panelCanvas != null) {
                panelCanvas.enabled = true;
            }
            gameObject.SetActive(true);
            inputScope?.Activate();
        }

        /// <summary>
        /// Returns early only when the widgets were built under the current UiBuildVersion.
        /// Otherwise it destroys the old root with DestroyImmediate, because a plain Destroy would
        /// wait until the end of the frame and leave two roots with the same name side by side. The
        /// references into the old tree are nulled at the same time.
        /// </summary>
        private void BuildUiIfNeeded() {
            if (uiBuilt && builtUiVersion == UiBuildVersion) {
                return;
            }
            if (contentRoot != null) {
                DestroyImmediate(contentRoot.gameObject);
                contentRoot = null;
                treeListView = null;
                treeListRoot = null;
                nameField = null;
            }
            uiBuilt = false;

            // Metrics must exist before any widget, because every scaffold call below sizes itself
            // from them.
            dialogMetrics = DialogLayoutMetrics.Compute(GetMinimalYXRatioPercent());

            ArConUgUiDialogScaffold.EnsureOverlayCanvas(this, 100);
            // Read after EnsureOverlayCanvas so it finds the canvas that call added or kept.
            panelCanvas = GetComponent<Canvas>();
            contentRoot = ArConUgUiDialogScaffold.CreatePanelRoot(transform, ContentRootName);
            inputScope = ArConUgUiDialogScaffold.EnsureInputScope(contentRoot);
            // The Cancel key in the main scope and the Cancel button both go to
            // presenter.OnCancel.
            inputScope.SetCancelAction(presenter.OnCancel);

            // The scroll content's children are added in the order of the calls below, and that
            // order becomes their sibling order: header, folder label, tree list, save kind
            // section, name row, message row, toolbar, message label, then the Cancel, Load and
            // Save buttons.
            ArConUgUiDialogScaffold.ScrollAreaResult scroll = ArConUgUiDialogScaffold.CreateScrollArea(
                contentRoot,
                dialogMetrics,
                "UserGamesScroll",
                true,
                inputScope);
            scrollContent = scroll.Content;
            outerScrollRect = scroll.ScrollRect;
            headerLabel = ArConUgUiDialogScaffold.CreateTitle(scrollContent, "Header", "", dialogMetrics);
            currentFolderLabel = ArConUgUiDialogScaffold.CreateDimLabel(scrollContent, "Folder", "", dialogMetrics);

            ArConUgUiDialogScaffold.InsetScrollListResult insetList =
                ArConUgUiDialogScaffold.CreateInsetScrollList(scrollContent, "TreeList", dialogMetrics, inputScope);
            treeListRoot = insetList.Root;
            treeScrollRect = insetList.ScrollRect;
            treeListView = new UserGamesTreeListView(insetList.Content, insetList.ScrollRect);
            treeListView.SetLayoutMetrics(dialogMetrics);
            // Arrow keys go to the tree list view first, so the list can move its own selection.
            inputScope.SetDirectionalKeyHandler(treeListView.TryHandleDirectionalKey);

            // The existing background image becomes the target graphic, and the transition is
            // None, so focusing the list changes nothing visually. The button is registered with
            // the scope and given first focus, so the tree is focused when the dialog opens.
            Image treeBg = treeListRoot.GetComponent<Image>();
            treeFocusButton = treeListRoot.gameObject.AddComponent<Button>();
            treeFocusButton.targetGraphic = treeBg;
            treeFocusButton.transition = Selectable.Transition.None;
            ArConUgUiDialogScaffold.RegisterFocusable(inputScope, treeFocusButton);
            inputScope.SetFirstFocus(treeFocusButton);

            // The presenter learns of the selection first. The list then marks the node's path,
            // but only if the path is non-empty. Button states are re-read last, so they reflect
            // the new selection.
            treeListView.SelectionChanged += node => {
                presenter.OnTreeNodeSelected(node);
                if (!string.IsNullOrEmpty(node.FullPath)) {
                    treeListView.SetSelectedPath(node.FullPath);
                }
                UpdateButtonStates();
            };
            // Expanding or collapsing any node rebuilds the whole tree through RefreshTree.
            treeListView.ExpandToggled += _ => RefreshTree();

            BuildSaveKindSection();
            BuildNameRow();
            BuildMsgRow();
            BuildToolbar();

            messageLabel = ArConUgUiDialogScaffold.CreateLabel(scrollContent, "Message", dialogMetrics);
            ArConUgUiStyles.ApplyWarningLabel(messageLabel);
            MobileUiFontScale.ApplyTmpLabel(messageLabel, dialogMetrics, ArConUiStyleProvider.Current.WarningText);
            // A fixed height keeps rows below from moving when the message text changes length or
            // becomes empty.
            LayoutElement messageLE = messageLabel.gameObject.AddComponent<LayoutElement>();
            messageLE.minHeight = dialogMetrics.MessageHeight;
            messageLE.preferredHeight = dialogMetrics.MessageHeight;

            cancelButton = ArConUgUiDialogScaffold.CreateActionButton(scrollContent.transform, "Cancel", presenter.OnCancel, dialogMetrics, inputScope);
            loadButton = ArConUgUiDialogScaffold.CreateActionButton(scrollContent.transform, "Load", presenter.OnLoad, dialogMetrics, inputScope);
            saveButton = ArConUgUiDialogScaffold.CreateActionButton(scrollContent.transform, "Save", presenter.OnSave, dialogMetrics, inputScope);

            // The overlay is built last, so it is the last child of contentRoot. uGUI draws later
            // siblings on top, so it covers the whole dialog.
            BuildConfirmOverlay();

            uiBuilt = true;
            builtUiVersion = UiBuildVersion;
        }

        /// <summary>
        /// Three radio rows share one ToggleGroup. Each listener reacts only when its toggle turns
        /// on, because the group also fires the others with false. ApplySaveKindUI sets the toggles
        /// without notify, so those updates never reach these listeners.
        /// </summary>
        private void BuildSaveKindSection() {
            saveKindSection = ArConUgUiDialogScaffold.CreateVerticalSection(
                scrollContent,
                "SaveKindSection",
                dialogMetrics,
                TextAnchor.UpperLeft);

            saveKindTitleLabel = ArConUgUiDialogScaffold.CreateDimLabel(
                saveKindSection.transform,
                "SaveKindTitle",
                HexLocalization.Get("panel.save_kind_header"),
                dialogMetrics);
            saveKindTitleLabel.alignment = TextAlignmentOptions.Left;

            saveKindGroup = saveKindSection.AddComponent<ToggleGroup>();

            ArConUgUiDialogScaffold.RadioRowResult taskRow = ArConUgUiDialogScaffold.CreateRadioRow(
                saveKindSection.transform,
                "SaveKindTask",
                HexLocalization.Get("panel.save_kind_task"),
                saveKindGroup,
                dialogMetrics,
                inputScope);
            saveKindTaskRow = taskRow.Row.gameObject;
            saveKindTaskLabel = taskRow.Label;
            saveKindTaskToggle = taskRow.Toggle;
            saveKindTaskToggle.onValueChanged.AddListener(on => {
                if (on) {
                    presenter.SelectSaveKind(GameSaveKind.TaskOnly);
                }
            });

            ArConUgUiDialogScaffold.RadioRowResult solutionRow = ArConUgUiDialogScaffold.CreateRadioRow(
                saveKindSection.transform,
                "SaveKindSolution",
                HexLocalization.Get("panel.save_kind_solution"),
                saveKindGroup,
                dialogMetrics,
                inputScope);
            saveKindSolutionRow = solutionRow.Row.gameObject;
            saveKindSolutionLabel = solutionRow.Label;
            saveKindSolutionToggle = solutionRow.Toggle;
            saveKindSolutionToggle.onValueChanged.AddListener(on => {
                if (on) {
                    presenter.SelectSaveKind(GameSaveKind.WithSolution);
                }
            });

            ArConUgUiDialogScaffold.RadioRowResult stateRow = ArConUgUiDialogScaffold.CreateRadioRow(
                saveKindSection.transform,
                "SaveKindState",
                HexLocalization.Get("panel.save_kind_state"),
                saveKindGroup,
                dialogMetrics,
                inputScope);
            saveKindStateRow = stateRow.Row.gameObject;
            saveKindStateLabel = stateRow.Label;
            saveKindStateToggle = stateRow.Toggle;
            saveKindStateToggle.onValueChanged.AddListener(on => {
                if (on) {
                    presenter.SelectSaveKind(GameSaveKind.WithState);
                }
            });

            ApplySaveKindLabelSizes();
        }

        /// <summary>
        /// Uses the metrics' radio font size when it is positive; otherwise it falls back to 16 run
        /// through the mobile font scale. The same size goes to all three row labels and the
        /// section title, so they match.
        /// </summary>
        private void ApplySaveKindLabelSizes() {
            float labelSize = dialogMetrics.RadioFontSize > 0f
                ? dialogMetrics.RadioFontSize
                : MobileUiFontScale.ScaledTmpFontSize(16f);

            if (saveKindTaskRow != null) {
                ApplyLabelSizeInRow(saveKindTaskRow, labelSize);
            }
            if (saveKindSolutionRow != null) {
                ApplyLabelSizeInRow(saveKindSolutionRow, labelSize);
            }
            if (saveKindStateRow != null) {
                ApplyLabelSizeInRow(saveKindStateRow, labelSize);
            }
            if (saveKindTitleLabel != null) {
                saveKindTitleLabel.fontSize = labelSize;
            }
        }

        /// <summary>
        /// Finds a direct child named "Label" under the row. A row without such a child, or one
        /// whose child has no TMP text, is skipped silently.
        /// </summary>
        private static void ApplyLabelSizeInRow(GameObject row, float fontSize) {
            if (row == null) {
                return;
            }
            Transform labelTransform = row.transform.Find("Label");
            if (labelTransform == null) {
                return;
            }
            TextMeshProUGUI tmp = labelTransform.GetComponent<TextMeshProUGUI>();
            if (tmp != null) {
                tmp.fontSize = fontSize;
            }
        }

        /// <summary>
        /// The label and the field sit side by side in one horizontal row. The field's text is read
        /// and written only through the presenter delegates.
        /// </summary>
        private void BuildNameRow() {
            RectTransform row = ArConUgUiDialogScaffold.CreateHorizontalRow(scrollContent, "NameRow", dialogMetrics);
            nameLabel = ArConUgUiDialogScaffold.CreateRadioSizedLabel(
                row,
                "NameLabel",
                HexLocalization.Get("panel.name_label"),
                dialogMetrics);
            nameField = ArConUgUiDialogScaffold.CreateTextFieldRow(row, "NameField", dialogMetrics, inputScope);
        }

        /// <summary>
        /// A vertical section puts the label above the field. The whole section is shown or hidden
        /// by ApplyUnifiedUi according to presenter.CanSave, and the field accepts at most 255
        /// characters.
        /// </summary>
        private void BuildMsgRow() {
            GameObject rowObj = ArConUgUiDialogScaffold.CreateVerticalSection(
                scrollContent,
                "MsgRow",
                dialogMetrics,
                TextAnchor.UpperLeft);
            msgRow = rowObj;
            msgLabel = ArConUgUiDialogScaffold.CreateRadioSizedLabel(
                rowObj.transform,
                "MsgLabel",
                HexLocalization.Get("panel.game_message"),
                dialogMetrics);
            msgField = ArConUgUiDialogScaffold.CreateTextFieldRow(rowObj.transform, "MsgField", dialogMetrics, inputScope);
            if (msgField != null) {
                msgField.characterLimit = 255;
            }
        }

        /// <summary>
        /// Eight buttons in creation order. Paste goes through OnPasteClicked rather than straight
        /// to the presenter. Both import buttons are built but then hidden by
        /// ApplyPlatformToolbarButtons.
        /// </summary>
        private void BuildToolbar() {
            GameObject toolbar = ArConUgUiDialogScaffold.CreateVerticalSection(
                scrollContent,
                "Toolbar",
                dialogMetrics,
                TextAnchor.UpperCenter);
            newFolderButton = ArConUgUiDialogScaffold.CreateActionButton(toolbar.transform, "NewFolder", presenter.OnNewFolder, dialogMetrics, inputScope);
            deleteButton = ArConUgUiDialogScaffold.CreateActionButton(toolbar.transform, "Delete", presenter.OnDelete, dialogMetrics, inputScope);
            renameButton = ArConUgUiDialogScaffold.CreateActionButton(toolbar.transform, "Rename", presenter.OnRename, dialogMetrics, inputScope);
            moveHereButton = ArConUgUiDialogScaffold.CreateActionButton(toolbar.transform, "MoveHere", presenter.OnMoveHere, dialogMetrics, inputScope);
            shareButton = ArConUgUiDialogScaffold.CreateActionButton(toolbar.transform, "Share", presenter.OnShare, dialogMetrics, inputScope);
            pasteButton = ArConUgUiDialogScaffold.CreateActionButton(toolbar.transform, "Paste", OnPasteClicked, dialogMetrics, inputScope);
            importLatestButton = ArConUgUiDialogScaffold.CreateActionButton(toolbar.transform, "ImportLatest", presenter.OnImportLatest, dialogMetrics, inputScope);
            importAllButton = ArConUgUiDialogScaffold.CreateActionButton(toolbar.transform, "ImportAll", presenter.OnImportAll, dialogMetrics, inputScope);
        }

        private void OnPasteClicked() {
            presenter.OnPasteFromClipboard();
        }

        /// <summary>
        /// The overlay stretches over all of contentRoot with the modal colour. Its Image is a
        /// raycast target by default, so clicks cannot reach the dialog underneath. It has its own
        /// input scope, and Cancel there only closes the overlay. A fixed 600 by 340 box sits at
        /// its centre with a vertical layout that sizes the label and buttons. No is created first
        /// and gets first focus, so focus must be moved to Yes before confirming.
        /// </summary>
        private void BuildConfirmOverlay() {
            GameObject overlay = new GameObject("ConfirmOverlay", typeof(RectTransform));
            RectTransform overlayRT = overlay.GetComponent<RectTransform>();
            overlayRT.SetParent(contentRoot, false);
            overlayRT.anchorMin = Vector2.zero;
            overlayRT.anchorMax = Vector2.one;
            overlayRT.offsetMin = Vector2.zero;
            overlayRT.offsetMax = Vector2.zero;
            Image overlayImage = overlay.AddComponent<Image>();
            overlayImage.color = ArConUiTheme.ModalOverlay;
            confirmOverlay = overlay;
            confirmOverlay.SetActive(false);

            confirmInputScope = ArConDialogInputScope.Attach(overlayRT);
            confirmInputScope.SetCancelAction(HideConfirmDialog);

            GameObject boxObj = new GameObject("ConfirmBox", typeof(RectTransform));
            RectTransform boxRT = boxObj.GetComponent<RectTransform>();
            boxRT.SetParent(overlayRT, false);
            boxRT.anchorMin = new Vector2(0.5f, 0.5f);
            boxRT.anchorMax = new Vector2(0.5f, 0.5f);
            boxRT.sizeDelta = new Vector2(600f, 340f);
            ArConUgUiStyles.ApplyPanelBackground(boxObj.AddComponent<Image>());
            VerticalLayoutGroup vlg = boxObj.AddComponent<VerticalLayoutGroup>();
            vlg.padding = new RectOffset(24, 24, 20, 20);
            vlg.spacing = 16f;
            vlg.childAlignment = TextAnchor.UpperCenter;
            vlg.childControlWidth = true;
            vlg.childForceExpandWidth = true;
            vlg.childControlHeight = true;
            vlg.childForceExpandHeight = false;

            confirmLabel = ArConUgUiDialogScaffold.CreateLabel(boxObj.transform, "ConfirmText", dialogMetrics);
            ArConUgUiStyles.ApplyBodyLabel(confirmLabel);
            ArConUgUiStyles.SetWordWrapping(confirmLabel, true);
            LayoutElement confirmLE = confirmLabel.GetComponent<LayoutElement>();
            if (confirmLE != null) {
                // With one label row per line, the text gets a minimum of two rows and prefers
                // three; the flexible height lets it take up any spare space in the box.
                confirmLE.minHeight = dialogMetrics.LabelRowHeight * 2f;
                confirmLE.preferredHeight = dialogMetrics.LabelRowHeight * 3f;
                confirmLE.flexibleHeight = 1f;
            }

            confirmNoButton = ArConUgUiDialogScaffold.CreateActionButton(boxObj.transform, "No", HexLocalization.Get("panel.no"), HideConfirmDialog, dialogMetrics, confirmInputScope);
            confirmYesButton = ArConUgUiDialogScaffold.CreateActionButton(boxObj.transform, "Yes", HexLocalization.Get("panel.yes"), OnConfirmYes, dialogMetrics, confirmInputScope);
            EnsureConfirmButtonWidth(confirmNoButton);
            EnsureConfirmButtonWidth(confirmYesButton);
            confirmInputScope.SetFirstFocus(confirmNoButton);
        }

        /// <summary>
        /// A flexible width of 1 on both buttons makes them share the box width equally, and the
        /// 120 minimum keeps either from collapsing. A LayoutElement is added if the scaffold did
        /// not create one.
        /// </summary>
        private static void EnsureConfirmButtonWidth(Button button) {
            if (button == null) {
                return;
            }
            LayoutElement le = button.GetComponent<LayoutElement>();
            if (le == null) {
                le = button.gameObject.AddComponent<LayoutElement>();
            }
            le.flexibleWidth = 1f;
            le.minWidth = 120f;
        }

        /// <summary>
        /// If the overlay was never built, the action runs at once without asking. Otherwise the
        /// message and action are stored, the overlay is shown, and the confirm scope takes input.
        /// </summary>
        private void ShowConfirmDialog(string message, Action onYes) {
            if (confirmOverlay == null) {
                onYes?.Invoke();
                return;
            }
            confirmLabel.text = message;
            pendingConfirmAction = onYes;
            confirmOverlay.SetActive(true);
            confirmInputScope?.Activate();
        }

        /// <summary>
        /// Clearing the pending action here is what makes No, Cancel and closing the panel discard
        /// it.
        /// </summary>
        private void HideConfirmDialog() {
            confirmInputScope?.Deactivate();
            if (confirmOverlay != null) {
                confirmOverlay.SetActive(false);
            }
            pendingConfirmAction = null;
        }

        /// <summary>
        /// The action is copied before HideConfirmDialog clears the field and is run only after the
        /// overlay is hidden. If the action opens a new confirmation, that confirmation is not
        /// closed again right away.
        /// </summary>
        private void OnConfirmYes() {
            Action action = pendingConfirmAction;
            HideConfirmDialog();
            action?.Invoke();
        }

        /// <summary>
        /// Does nothing before the UI is built. The root is expanded, and the presenter's selected
        /// file path is pushed into the list before Rebuild, so the rebuilt rows can show that
        /// selection. Button states are re-read afterwards.
        /// </summary>
        private void RefreshTree() {
            if (treeListView == null) {
                return;
            }
            treeListView.EnsureRootExpanded();
            StringStore store = presenter.GetStore();
            if (!string.IsNullOrEmpty(presenter.SelectedFilePath)) {
                treeListView.SetSelectedPath(presenter.SelectedFilePath);
            }
            treeListView.Rebuild(store);
            UpdateButtonStates();
        }

        /// <summary>
        /// Re-reads the folder label and the enabled state of six buttons from the presenter on
        /// every call. The current message text is passed to GetMoveHintIfNeeded, and the label is
        /// replaced only when a non-empty hint comes back. The save kind section is refreshed at
        /// the end.
        /// </summary>
        private void UpdateButtonStates() {
            if (currentFolderLabel != null) {
                currentFolderLabel.text = presenter.GetFolderLabelText();
            }
            if (deleteButton != null) {
                deleteButton.interactable = presenter.CanDelete();
            }
            if (renameButton != null) {
                renameButton.interactable = presenter.CanRename();
            }
            if (moveHereButton != null) {
                moveHereButton.interactable = presenter.CanMove();
            }
            if (loadButton != null) {
                loadButton.interactable = presenter.CanLoad();
            }
            if (saveButton != null) {
                saveButton.interactable = presenter.CanSave();
            }
            if (shareButton != null) {
                shareButton.interactable = presenter.CanCopyOrShare();
            }
            if (messageLabel != null) {
                string moveHint = presenter.GetMoveHintIfNeeded(messageLabel.text);
                if (!string.IsNullOrEmpty(moveHint)) {
                    messageLabel.text = moveHint;
                }
            }
            ApplySaveKindUI();
        }

        /// <summary>
        /// Resets every text and visibility from scratch. The message label is cleared to "", and
        /// then the closing UpdateButtonStates passes that "" to GetMoveHintIfNeeded, so a move
        /// hint can come back right away. Any open confirmation is hidden.
        /// </summary>
        private void ApplyUnifiedUi() {
            if (headerLabel != null) {
                headerLabel.text = HexLocalization.Get("panel.manage_games");
            }
            if (loadButton != null) {
                loadButton.gameObject.SetActive(true);
                ArConUgUiDialogScaffold.SetButtonLabel(loadButton, HexLocalization.Get("panel.load"));
            }
            if (saveButton != null) {
                saveButton.gameObject.SetActive(true);
                ArConUgUiDialogScaffold.SetButtonLabel(saveButton, HexLocalization.Get("panel.save"));
            }
            if (cancelButton != null) {
                ArConUgUiDialogScaffold.SetButtonLabel(cancelButton, HexLocalization.Get("panel.close"));
            }
            if (nameField != null) {
                nameField.interactable = true;
            }
            if (msgRow != null) {
                // The message row's visibility follows CanSave only here, not in
                // UpdateButtonStates. It changes on open, on a theme change or on a localization
                // refresh, but not on every selection.
                msgRow.SetActive(presenter.CanSave());
            }
            if (newFolderButton != null) {
                newFolderButton.gameObject.SetActive(true);
            }
            if (deleteButton != null) {
                deleteButton.gameObject.SetActive(true);
            }
            if (renameButton != null) {
                renameButton.gameObject.SetActive(true);
            }
            if (moveHereButton != null) {
                moveHereButton.gameObject.SetActive(true);
            }
            ApplyPlatformToolbarButtons();
            ApplySaveKindUI();
            if (messageLabel != null) {
                messageLabel.text = "";
            }
            ApplySaveKindLabelSizes();
            HideConfirmDialog();
            LocalizeFormLabels();
            LocalizeToolbarButtons();
            UpdateButtonStates();
        }

        private void LocalizeFormLabels() {
            if (saveKindTitleLabel != null) {
                saveKindTitleLabel.text = HexLocalization.Get("panel.save_kind_header");
            }
            SetRadioRowLabel(saveKindTaskRow, HexLocalization.Get("panel.save_kind_task"));
            SetRadioRowLabel(saveKindSolutionRow, HexLocalization.Get("panel.save_kind_solution"));
            SetRadioRowLabel(saveKindStateRow, HexLocalization.Get("panel.save_kind_state"));
            if (nameLabel != null) {
                nameLabel.text = HexLocalization.Get("panel.name_label");
            }
            if (msgLabel != null) {
                msgLabel.text = HexLocalization.Get("panel.game_message");
            }
            if (confirmNoButton != null) {
                ArConUgUiDialogScaffold.SetButtonLabel(confirmNoButton, HexLocalization.Get("panel.no"));
            }
            if (confirmYesButton != null) {
                ArConUgUiDialogScaffold.SetButtonLabel(confirmYesButton, HexLocalization.Get("panel.yes"));
            }
        }

        /// <summary>
        /// Uses the same child "Label" lookup as ApplyLabelSizeInRow and skips rows that lack it.
        /// </summary>
        private static void SetRadioRowLabel(GameObject row, string text) {
            if (row == null) {
                return;
            }
            Transform labelTransform = row.transform.Find("Label");
            if (labelTransform == null) {
                return;
            }
            TextMeshProUGUI tmp = labelTransform.GetComponent<TextMeshProUGUI>();
            if (tmp != null) {
                tmp.text = text;
            }
        }

        /// <summary>
        /// The Share and Paste labels are set in ApplyPlatformToolbarButtons instead. The import
        /// buttons get labels here even though they are kept hidden.
        /// </summary>
        private void LocalizeToolbarButtons() {
            if (newFolderButton != null) {
                ArConUgUiDialogScaffold.SetButtonLabel(newFolderButton, HexLocalization.Get("panel.new_folder"));
            }
            if (deleteButton != null) {
                ArConUgUiDialogScaffold.SetButtonLabel(deleteButton, HexLocalization.Get("panel.delete"));
            }
            if (renameButton != null) {
                ArConUgUiDialogScaffold.SetButtonLabel(renameButton, HexLocalization.Get("panel.rename"));
            }
            if (moveHereButton != null) {
                ArConUgUiDialogScaffold.SetButtonLabel(moveHereButton, HexLocalization.Get("panel.move_here"));
            }
            if (importLatestButton != null) {
                ArConUgUiDialogScaffold.SetButtonLabel(importLatestButton, HexLocalization.Get("panel.import_shared_latest"));
            }
            if (importAllButton != null) {
                ArConUgUiDialogScaffold.SetButtonLabel(importAllButton, HexLocalization.Get("panel.import_shared_all"));
            }
        }

        /// <summary>
        /// Share and Paste are always shown, Share labelled as copy. Both import buttons are always
        /// hidden.
        /// </summary>
        private void ApplyPlatformToolbarButtons() {
            if (shareButton != null) {
                shareButton.gameObject.SetActive(true);
                ArConUgUiDialogScaffold.SetButtonLabel(shareButton, HexLocalization.Get("panel.copy"));
            }
            if (pasteButton != null) {
                pasteButton.gameObject.SetActive(true);
                ArConUgUiDialogScaffold.SetButtonLabel(pasteButton, HexLocalization.Get("panel.paste_clipboard"));
            }
            if (importLatestButton != null) {
                importLatestButton.gameObject.SetActive(false);
            }
            if (importAllButton != null) {
                importAllButton.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Section and row visibility and each row's enabled look come from the presenter's
        /// SaveKindUiState. Each toggle is set without notify to whether it matches
        /// presenter.SelectedSaveKind; only one enum value can match, so at most one toggle ends up
        /// on. The tree height is reset through a temporary result that carries only Root.
        /// </summary>
        private void ApplySaveKindUI() {
            SaveKindUiState state = presenter.GetSaveKindUiState();

            if (saveKindSection != null) {
                saveKindSection.SetActive(state.Visible);
            }
            if (saveKindTaskRow != null) {
                saveKindTaskRow.SetActive(state.ShowTask);
            }
            if (saveKindSolutionRow != null) {
                saveKindSolutionRow.SetActive(state.ShowSolution);
            }
            if (saveKindStateRow != null) {
                saveKindStateRow.SetActive(state.ShowState);
            }

            ApplySaveKindRowVisual(saveKindTaskToggle, saveKindTaskLabel, state.CanSelectTask);
            ApplySaveKindRowVisual(saveKindSolutionToggle, saveKindSolutionLabel, state.CanSelectSolution);
            ApplySaveKindRowVisual(saveKindStateToggle, saveKindStateLabel, state.CanSelectState);

            if (saveKindTaskToggle != null) {
                saveKindTaskToggle.SetIsOnWithoutNotify(presenter.SelectedSaveKind == GameSaveKind.TaskOnly);
            }
            if (saveKindSolutionToggle != null) {
                saveKindSolutionToggle.SetIsOnWithoutNotify(presenter.SelectedSaveKind == GameSaveKind.WithSolution);
            }
            if (saveKindStateToggle != null) {
                saveKindStateToggle.SetIsOnWithoutNotify(presenter.SelectedSaveKind == GameSaveKind.WithState);
            }

            if (treeListRoot != null) {
                ArConUgUiDialogScaffold.SetInsetScrollListHeight(
                    new ArConUgUiDialogScaffold.InsetScrollListResult { Root = treeListRoot },
                    dialogMetrics.TreeViewportHeight);
            }
        }

        /// <summary>
        /// Enabled rows use BodyText and disabled rows use BodyTextDim on the label, the toggle
        /// background and the checkmark; the last two change only if they are Images. The label is
        /// recoloured even when the toggle is null.
        /// </summary>
        private static void ApplySaveKindRowVisual(Toggle toggle, TextMeshProUGUI label, bool enabled) {
            if (toggle != null) {
                toggle.interactable = enabled;
            }
            if (label != null) {
                label.color = enabled ? ArConUiTheme.BodyText : ArConUiTheme.BodyTextDim;
            }
            if (toggle == null) {
                return;
            }
            Image bg = toggle.targetGraphic as Image;
            if (bg != null) {
                bg.color = enabled ? ArConUiTheme.BodyText : ArConUiTheme.BodyTextDim;
            }
            Image check = toggle.graphic as Image;
            if (check != null) {
                check.color = enabled ? ArConUiTheme.BodyText : ArConUiTheme.BodyTextDim;
            }
        }

        /// <summary>
        /// wasOpen is read before isOpen is cleared, so the closed callback fires only on a real
        /// open-to-closed change; a second call fires nothing. The name field drops focus and
        /// selection before the object is deactivated. The callback runs last, after the panel is
        /// fully hidden.
        /// </summary>
        private void HidePanel() {
            bool wasOpen = IsPanelOpen;
            inputScope?.Deactivate();
            confirmInputScope?.Deactivate();
            isOpen = false;
            HideConfirmDialog();
            if (nameField != null) {
                nameField.DeactivateInputField(false);
                nameField.ReleaseSelection();
            }
            if (panelCanvas != null) {
                panelCanvas.enabled = false;
            }
            gameObject.SetActive(false);
            if (wasOpen) {
                presenter.FireClosedCallback();
            }
        }

        /// <summary>
        /// Uses the user's setting when the dispatcher, user config and game settings all exist,
        /// and the standard settings otherwise.
        /// </summary>
        private float GetMinimalYXRatioPercent() {
            if (disp?.MyUserConf?.MyGameSettings != null) {
                return disp.MyUserConf.MyGameSettings.MinimalYXRatioPercent;
            }
            return GameSettings.Standard().MinimalYXRatioPercent;
        }

        /// <summary>
        /// The screen size is stored first, so Update does not run this again for the same size.
        /// The metrics are recomputed, the root is bounded horizontally between 0 and 1 by the
        /// ratio setting, and the new metrics are pushed into the scroll content and tree, which is
        /// then rebuilt.
        /// </summary>
        private void ApplyVirtualScreenLayout() {
            lastScreenWidth = Screen.width;
            lastScreenHeight = Screen.height;
            dialogMetrics = DialogLayoutMetrics.Compute(GetMinimalYXRatioPercent());

            if (contentRoot != null) {
                VirtualScreenUiLayout.ApplyHorizontalBounds(contentRoot, 0f, 1f, GetMinimalYXRatioPercent());
            }
            if (scrollContent != null) {
                ArConUgUiDialogScaffold.ApplyDialogMetrics(scrollContent, dialogMetrics);
            }
            if (treeListView != null) {
                treeListView.SetLayoutMetrics(dialogMetrics);
                RefreshTree();
            }
        }

        /// <summary>
        /// While the panel is open, the screen size is checked every frame and any change in width
        /// or height redoes the layout. While it is closed nothing is checked, since OpenPanel lays
        /// out again anyway.
        /// </summary>
        private void Update() {
            if (!isOpen) {
                return;
            }
            if (Screen.width != lastScreenWidth || Screen.height != lastScreenHeight) {
                ApplyVirtualScreenLayout();
            }
        }
    }
}

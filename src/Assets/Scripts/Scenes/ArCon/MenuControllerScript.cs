using System;
using Assets.Scripts.Conf;
using Assets.Scripts.Scenes.ArCon.Ui;
using Assets.Scripts.Util;
using UnityEngine;
using UnityEngine.UI;

namespace Assets.Scripts.Scenes.ArCon
{
    /// <summary>
    /// The main menu, a single column of action buttons built from code inside a
    /// scrollable dialog. The legacy scene UI (Canvas, level levers, old buttons)
    /// is hidden on init, and the layout follows the virtual screen whenever the
    /// screen size changes.
    /// The menu rows cover new game, back to game, creator/player switch, game
    /// management (load and save), tutorial, about and quit. About and tutorial
    /// presenters live on an overlay canvas beside the menu.
    /// </summary>
    public class MenuControllerScript : MonoBehaviour
    {
        /// <summary>
        /// Assigned only in Init; most handlers dereference it without a null check, so Init must
        /// run before any button is used.
        /// </summary>
        private DispatcherScript Disp;                 // the main dispatcher scene-script;

        public GameSettings gamset;                    // the game settings of the user;

        public Button NewGameButton;
        public Button LevelDownButton;                 // legacy scene lever, hidden on init;
        public Button LevelUpButton;                   // legacy scene lever, hidden on init;
        public Button BackToGameButton;
        public Button CreatorPlayerButton;
        public Button ManageGamesButton;               // user games panel: load and save;
        private Button quitButton;                     // asks the dispatcher to quit;
        private Button aboutButton;                    // overlay about window;
        private Button tutorialButton;                 // start the mode tutorial (always starts at step 1);
        private AboutOverlayController aboutOverlay;   // about overlay, built lazily;
        private TutorialOverlayPresenter menuTutorialPresenter; // tutorial presenter mounted to the menu overlay;
        private Canvas menuOverlayCanvas;              // overlay canvas hosting the menu overlays;
        private RectTransform menuOverlayRoot;         // root rect for overlay presenters;
        public UserGamesTreePanelController userGamesPanel; // user games list + resume;

        private const string ContentRootName = "VirtualScreenMenuContent";

        private Canvas menuCanvas;
        private RectTransform contentRoot;
        private RectTransform scrollContent;
        private bool uiBuilt;
        private Transform menuPanelTransform;          // MenuPanel border we fit to virtual screen;
        private int lastScreenWidth;
        private int lastScreenHeight;
        private DialogLayoutMetrics dialogMetrics;
        private ArConDialogInputScope inputScope;
        private TMPro.TextMeshProUGUI menuTitleLabel;

        /// <summary>
        /// Wires the menu to the dispatcher. The order matters: the legacy objects are hidden
        /// before the new buttons are built, so name lookups here only find the scene originals and
        /// not the new rows, which reuse some of the same names. Labels are set before
        /// arrangeButtons, which then overwrites the creator/player label for the current mode.
        /// </summary>
        public void Init(DispatcherScript argDisp)
        {
            Disp = argDisp;
            gamset = Disp.MyUserConf.MyGameSettings;

            // Lookups may return null when the scene lacks the lever, so each result is checked
            // before use.
            GameObject upDownGo = HierarchyUtil.FindByNameInHierarchy(gameObject, "B_LevelDown");
            GameObject upUpGo = HierarchyUtil.FindByNameInHierarchy(gameObject, "B_LevelUp");
            LevelDownButton = upDownGo != null ? upDownGo.GetComponent<Button>() : null;
            LevelUpButton = upUpGo != null ? upUpGo.GetComponent<Button>() : null;
            if (upDownGo != null)
            {
                upDownGo.SetActive(false);
            }
            if (upUpGo != null)
            {
                upUpGo.SetActive(false);
            }
            HideLegacySceneUi();
            // Paired with the unsubscribe in OnDestroy; the static event would otherwise keep
            // calling a destroyed menu.
            ArConUiStyleProvider.ThemeChanged += OnThemeChanged;
            BuildUiIfNeeded();
            EnsureMenuOverlays();
            ApplyLocalizedMenuLabels();
            arrangeButtons();
            ApplyVirtualScreenMenuLayout();
            // A menu already enabled before Init takes its input from here.
            if (gameObject.activeInHierarchy)
            {
                inputScope.Activate();
            }
        }

        /// <summary>
        /// Apply the active language to every menu label. Sets the title TMP text
        /// directly and routes the button labels through
        /// <see cref="ArConUgUiDialogScaffold.SetButtonLabel"/>.
        /// </summary>
        public void ApplyLocalizedMenuLabels()
        {
            if (menuTitleLabel != null)
            {
                menuTitleLabel.text = HexLocalization.Get("menu.title");
            }
            ArConUgUiDialogScaffold.SetButtonLabel(NewGameButton, HexLocalization.Get("menu.new_game"));
            ArConUgUiDialogScaffold.SetButtonLabel(BackToGameButton, HexLocalization.Get("menu.back_to_game"));
            ArConUgUiDialogScaffold.SetButtonLabel(ManageGamesButton, HexLocalization.Get("menu.manage_games"));
            ArConUgUiDialogScaffold.SetButtonLabel(tutorialButton, HexLocalization.Get("menu.tutorial"));
            ArConUgUiDialogScaffold.SetButtonLabel(aboutButton, HexLocalization.Get("menu.about"));
            ArConUgUiDialogScaffold.SetButtonLabel(quitButton, HexLocalization.Get("menu.quit"));
            aboutOverlay?.RefreshLocalizedLabels();
        }

        /// <summary>
        /// Polls the screen size each frame but rebuilds the layout only when it changed;
        /// ApplyVirtualScreenMenuLayout records the new size, so it runs once per change.
        /// </summary>
        private void Update()
        {
            if (Screen.width == lastScreenWidth && Screen.height == lastScreenHeight)
            {
                return;
            }
            ApplyVirtualScreenMenuLayout();
        }

        /// <summary>
        /// Idempotent through uiBuilt, because both Init and OnEnable call it and the rows must not
        /// be created twice.
        /// </summary>
        private void BuildUiIfNeeded()
        {
            if (uiBuilt)
            {
                return;
            }
            // Sort order 100 keeps the menu below the overlay canvas (250), so about and tutorial
            // windows draw on top of it.
            ArConUgUiDialogScaffold.EnsureOverlayCanvas(this, 100);
            menuCanvas = GetComponent<Canvas>();
            contentRoot = ArConUgUiDialogScaffold.CreatePanelRoot(menuCanvas.transform, ContentRootName);
            inputScope = ArConUgUiDialogScaffold.EnsureInputScope(contentRoot);
            // Cancel (for example Escape or back) behaves like the back-to-game row, and like it
            // does nothing while that row is disabled.
            inputScope.SetCancelAction(() =>
            {
                if (BackToGameButton.interactable)
                {
                    BackToGame();
                }
            });
            // Computed once here for building; ApplyVirtualScreenMenuLayout recomputes it on every
            // size change.
            dialogMetrics = DialogLayoutMetrics.Compute(gamset.MinimalYXRatioPercent);
            scrollContent = ArConUgUiDialogScaffold.CreateScrollArea(
                contentRoot,
                dialogMetrics,
                "MenuScroll",
                true,
                inputScope).Content;
            // Created with an empty text; ApplyLocalizedMenuLabels fills it in afterwards.
            menuTitleLabel = ArConUgUiDialogScaffold.CreateTitle(
                scrollContent,
                "MenuTitle",
                "",
                dialogMetrics);
            // Rows appear in creation order inside the scroll content, so reordering these calls
            // reorders the menu.
            NewGameButton = ArConUgUiDialogScaffold.CreateActionButton(
                scrollContent, "B_NewGame", () => NewGame(), dialogMetrics, inputScope);
            BackToGameButton = ArConUgUiDialogScaffold.CreateActionButton(
                scrollContent, "B_BackToGame", () => BackToGame(), dialogMetrics, inputScope);
            CreatorPlayerButton = ArConUgUiDialogScaffold.CreateActionButton(
                scrollContent, "B_CreatorPlayer", () => ToCreatorPlayer(), dialogMetrics, inputScope);
            ManageGamesButton = ArConUgUiDialogScaffold.CreateActionButton(
                scrollContent, "B_ManageGames", () => ManageGames(), dialogMetrics, inputScope);
            tutorialButton = ArConUgUiDialogScaffold.CreateActionButton(
                scrollContent, "B_Tutorial", () => OnTutorialClicked(), dialogMetrics, inputScope);
            aboutButton = ArConUgUiDialogScaffold.CreateActionButton(
                scrollContent, "B_About", () => OnAboutClicked(), dialogMetrics, inputScope);
            quitButton = ArConUgUiDialogScaffold.CreateActionButton(
                scrollContent, "B_Quit", () => OnQuitClicked(), dialogMetrics, inputScope);
            // Keyboard or controller focus starts on the first row.
            inputScope.SetFirstFocus(NewGameButton);

            // The MenuPanel sprite is kept only as a transform to fit; its border renderer is
            // turned off so it does not draw behind the new dialog.
            if (menuPanelTransform == null)
            {
                GameObject panelGo = HierarchyUtil.FindByNameInHierarchy(gameObject, "MenuPanel");
                if (panelGo != null)
                {
                    menuPanelTransform = panelGo.transform;
                    var border = menuPanelTransform.GetComponent<SpriteRenderer>();
                    if (border != null)
                    {
                        border.enabled = false;
                    }
                }
            }

            uiBuilt = true;
        }

        /// <summary>
        /// Disables the scene Canvas and every old button by name. Missing objects are skipped, so
        /// the list may name buttons the scene no longer has.
        /// </summary>
        private void HideLegacySceneUi()
        {
            GameObject sceneCanvas = HierarchyUtil.FindByNameInHierarchy(gameObject, "Canvas");
            if (sceneCanvas != null)
            {
                sceneCanvas.SetActive(false);
            }
            string[] legacyButtons =
            {
                "B_NewGame", "B_LoadGame", "B_BackToGame", "B_CreatorPlayer",
                "B_SaveGame", "B_ManageGames", "B_About", "B_Tutorial", "B_Quit"
            };
            foreach (string buttonName in legacyButtons)
            {
                GameObject go = HierarchyUtil.FindByNameInHierarchy(gameObject, buttonName);
                if (go != null)
                {
                    go.SetActive(false);
                }
            }
        }

        /// <summary>
        /// Stores the size first so Update stops retrying even when the content root or settings
        /// are not ready yet.
        /// </summary>
        private void ApplyVirtualScreenMenuLayout()
        {
            lastScreenWidth = Screen.width;
            lastScreenHeight = Screen.height;
            if (contentRoot != null && gamset != null)
            {
                // Metrics depend on the screen size, so they are recomputed here before the scroll
                // content is re-styled.
                dialogMetrics = DialogLayoutMetrics.Compute(gamset.MinimalYXRatioPercent);
                VirtualScreenUiLayout.ApplyHorizontalBounds(
                    contentRoot, 0f, 1f, gamset.MinimalYXRatioPercent);
                if (scrollContent != null)
                {
                    ArConUgUiDialogScaffold.ApplyDialogMetrics(scrollContent, dialogMetrics);
                }
            }
            if (menuPanelTransform != null)
            {
                VirtualScreenWorldLayout.FitSpriteToVirtualScreen(
                    menuPanelTransform, gamset.MinimalYXRatioPercent);
            }
        }

        /// <summary>
        /// Each overlay is created only when missing, so repeated calls are harmless. The overlay
        /// canvas must exist before the tutorial presenter, which is mounted on its root.
        /// </summary>
        private void EnsureMenuOverlays()
        {
            if (menuOverlayCanvas == null)
            {
                var ovGo = new GameObject("MenuOverlays");
                // Parented to the dispatcher rather than to the menu, so deactivating the menu
                // object does not hide the overlays.
                ovGo.transform.SetParent(Disp.transform, false);
                menuOverlayCanvas = ovGo.AddComponent<Canvas>();
                menuOverlayCanvas.renderMode = RenderMode.ScreenSpaceOverlay;
                menuOverlayCanvas.sortingOrder = 250;
                CanvasScaler ovScaler = ovGo.AddComponent<CanvasScaler>();
                ovScaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
                // Scales against a 1080x1920 portrait reference; a match of 0.5 weighs width and
                // height equally.
                ovScaler.referenceResolution = new Vector2(1080f, 1920f);
                ovScaler.matchWidthOrHeight = 0.5f;
                ovGo.AddComponent<GraphicRaycaster>();

                var rootGo = new GameObject("MenuOverlayRoot", typeof(RectTransform));
                menuOverlayRoot = rootGo.GetComponent<RectTransform>();
                menuOverlayRoot.SetParent(ovGo.transform, false);
                // Stretches the root to fill the whole canvas with zero margins.
                menuOverlayRoot.anchorMin = Vector2.zero;
                menuOverlayRoot.anchorMax = Vector2.one;
                menuOverlayRoot.offsetMin = Vector2.zero;
                menuOverlayRoot.offsetMax = Vector2.zero;
            }

            if (aboutOverlay == null)
            {
                var aboutGo = new GameObject("AboutOverlay");
                aboutGo.transform.SetParent(Disp.transform, false);
                aboutOverlay = aboutGo.AddComponent<AboutOverlayController>();
                aboutOverlay.EnsureBuilt(Disp.transform);
            }

            if (menuTutorialPresenter == null)
            {
                menuTutorialPresenter = new TutorialOverlayPresenter(menuOverlayRoot);
                menuTutorialPresenter.EnsureBuilt();
            }
        }

        private void OnAboutClicked()
        {
            aboutOverlay?.Show();
        }

        /// <summary>
        /// The tutorial always begins at the "START" step, after any open panel or running tutorial
        /// is closed, so an old session cannot carry over.
        /// </summary>
        private void OnTutorialClicked()
        {
            CloseUserGamesPanelIfOpen();
            StopTutorialIfRunning();
            Disp.PendingTutorialName = "START";
            Disp.GameAudioSCR?.StopSfx();
            Disp.SetMainStateGameMode(MainStateType.NewGame, GameModeType.Tutorial);
            Disp.GameControllerGO.SetActive(true);
            Disp.MenuControllerGO.SetActive(false);
            Disp.SettingsControllerGO.SetActive(false);
            Disp.LoginProfileControllerGO.SetActive(false);
        }

        private void OnQuitClicked()
        {
            Disp.RequestQuit();
        }

        /// <summary>
        /// Applies the level defaults, refreshes the upper-menu level info and
        /// updates the back-to-game and creator/player buttons for the current state.
        /// </summary>
        public void arrangeButtons()
        {
            gamset.ApplyLevelDefaults();
            Disp.UpperMenuControllerSCR?.RefreshLevelInfo();
            // Back-to-game is enabled only while a game is running.
            if (Disp.MainState == MainStateType.InGame)
            {
                BackToGameButton.interactable = true;
            }
            else
            {
                BackToGameButton.interactable = false;
            }
            // The label names the mode the button switches to, not the current one.
            if (Disp.GameMode == GameModeType.Hexcreator)
            {
                ArConUgUiDialogScaffold.SetButtonLabel(
                    CreatorPlayerButton, HexLocalization.Get("menu.to_player"));
            }
            else
            {
                ArConUgUiDialogScaffold.SetButtonLabel(
                    CreatorPlayerButton, HexLocalization.Get("menu.to_creator"));
            }
        }

        /// <summary>
        /// Gets a value indicating whether the current game may be saved from the
        /// menu at all. Hexcreator games can always be saved; Hexplayer saves are
        /// only allowed in a saving state while a game with a target or state
        /// cells on the field is around.
        /// </summary>
        /// <returns><c>true</c> when a save route is plausible; otherwise <c>false</c>.</returns>
        private bool CanSaveCurrentGame()
        {
            // In the creator mode saving is always allowed. In the player mode the state must
            // allow it and there must be something to store: a target, or state cells on the
            // field.
            if (Disp.GameMode == GameModeType.Hexcreator)
            {
                return true;
            }
            if (Disp.GameMode == GameModeType.Hexplayer
                && AllowsHexplayerSave(Disp.MainState))
            {
                GameLogic gl = Disp.GameControllerSCR?.MyGameLogic;
                Game g = gl?.CurrentGame;
                return g != null
                    && (g.TargetExists() || (gl != null && gl.HasStateCellsOnField()));
            }
            return false;
        }

        /// <summary>
        /// Returns whether the main state allows a Hexplayer save at all.
        /// </summary>
        /// <param name="mainState">Current main state.</param>
        /// <returns><c>true</c> when saving is allowed in that state; otherwise <c>false</c>.</returns>
        public static bool AllowsHexplayerSave(MainStateType mainState)
        {
            // Only the in-game and outer-game states allow saving in the player mode.
            return mainState == MainStateType.InGame || mainState == MainStateType.OuterGame;
        }

        /// <summary>
        /// Selects the default save kind: with solution in the outer game or while
        /// the field holds a valid solution, otherwise task only.
        /// </summary>
        /// <param name="mainState">Current main state.</param>
        /// <param name="hasValidSolutionOnField">Whether the player field is still solved after edits.</param>
        /// <returns>The default kind stored in the picker options.</returns>
        public static GameSaveKind DefaultSaveKind(MainStateType mainState, bool hasValidSolutionOnField)
        {
            // The outer game defaults to WithSolution even when the field check would fail;
            // SerializeGameForSave then returns null for that kind.
            if (mainState == MainStateType.OuterGame || hasValidSolutionOnField)
            {
                return GameSaveKind.WithSolution;
            }
            return GameSaveKind.TaskOnly;
        }

        /// <summary>
        /// Starts a new Hexplayer game.
        /// </summary>
        public void NewGame()
        {
            // Clears panels, the tutorial, the end-of-game UI, sound and the competition session
            // before the mode switch, so the new game starts without leftovers.
            CloseUserGamesPanelIfOpen();
            StopTutorialIfRunning();
            Disp.DismissEndOfGameUi();
            Disp.GameAudioSCR?.StopSfx();
            Disp.CompetitionSessionSCR?.Clear();
            Disp.StartCoroutine(Disp.RefreshCompetitionUiRoutine());
            Disp.SetMainStateGameMode(MainStateType.NewGame, GameModeType.Hexplayer);
            Disp.GameControllerGO.SetActive(true);
            Disp.MenuControllerGO.SetActive(false);
            Disp.SettingsControllerGO.SetActive(false);
            Disp.LoginProfileControllerGO.SetActive(false);
        }

        /// <summary>
        /// A null game from the panel is ignored and the menu stays as it is.
        /// </summary>
        private void OnGameLoadedFromPanel(Game loaded, string path)
        {
            if (loaded == null)
            {
                return;
            }
            StopTutorialIfRunning();
            // The mode is resolved before the solution is stripped, because stripping depends on
            // it.
            GameModeType mode = ResolveLoadGameMode(Disp.GameMode);
            // Only Hexcreator loads keep the serialized solution.
            if (mode == GameModeType.Hexplayer)
            {
                loaded.StripSolution();
            }
            CloseUserGamesPanelIfOpen();
            Disp.GameAudioSCR?.StopSfx();
            // The dispatcher picks up the loaded game when the game controller starts the NewGame
            // state.
            Disp.PendingPresetGame = loaded;
            Disp.SetMainStateGameMode(MainStateType.NewGame, mode);
            Disp.GameControllerGO.SetActive(true);
            Disp.MenuControllerGO.SetActive(false);
            Disp.SettingsControllerGO.SetActive(false);
            Disp.LoginProfileControllerGO.SetActive(false);
        }

        /// <summary>
        /// Resume mode for a loaded file: when leaving the Hexcreator the game stays
        /// editable, otherwise it is played as a Hexplayer game.
        /// </summary>
        /// <param name="currentMode">
        /// Game mode of the screen the user is leaving (creator vs. anything else).
        /// </param>
        /// <returns>Hexcreator or Hexplayer, whichever the loaded file should run under.</returns>
        public static GameModeType ResolveLoadGameMode(GameModeType currentMode)
        {
            // Only the creator stays the creator. Every other mode, the tutorial included, loads
            // as the player mode.
            return currentMode == GameModeType.Hexcreator
                ? GameModeType.Hexcreator
                : GameModeType.Hexplayer;
        }

        public void BackToGame()
        {
            CloseUserGamesPanelIfOpen();
            Disp.GameControllerGO.SetActive(true);
            Disp.MenuControllerGO.SetActive(false);
            Disp.SettingsControllerGO.SetActive(false);
            Disp.LoginProfileControllerGO.SetActive(false);
        }

        private void CloseUserGamesPanelIfOpen()
        {
            userGamesPanel?.ClosePanel();
        }

        private void StopTutorialIfRunning()
        {
            Disp?.AbortTutorialSession(false);
        }

        public void ToCreatorPlayer()
        {
            StopTutorialIfRunning();
            // Toggles between the two modes and always starts a new game in the target mode.
            if (Disp.GameMode == GameModeType.Hexcreator)
            {
                Disp.SetMainStateGameMode(MainStateType.NewGame, GameModeType.Hexplayer);
            }
            else
            {
                Disp.SetMainStateGameMode(MainStateType.NewGame, GameModeType.Hexcreator);
            }
            BackToGame();
        }

        private SaveGameOptions BuildSaveGameOptions(GameLogic gl)
        {
            bool hasSol = gl != null && gl.HasValidSolutionOnField();
            // canSelect rules: TaskOnly is always selectable; WithSolution needs a valid solved
            // field; WithState needs state cells. For example, an unsolved field with state cells
            // allows TaskOnly and WithState only.
            return new SaveGameOptions
            {
                showTaskOnly = true,
                showWithSolution = true,
                showWithState = true,
                defaultKind = DefaultSaveKind(Disp.MainState, hasSol),
                canSelect = kind => kind == GameSaveKind.WithSolution
                    ? gl.HasValidSolutionOnField()
                    : kind != GameSaveKind.WithState || gl.HasStateCellsOnField()
            };
        }

        /// <summary>
        /// Returns null when there is nothing valid to write: no logic, no game, a failed solution
        /// check or no state cells. The caller gets no text in that case.
        /// </summary>
        private string SerializeGameForSave(GameSaveKind kind, GameLogic gl, string msg)
        {
            if (gl == null)
            {
                return null;
            }
            Game g = gl.CurrentGame;
            if (g == null)
            {
                return null;
            }
            int[][] states = null;
            bool isCreator = Disp.GameMode == GameModeType.Hexcreator;

            // In the creator mode the edited play field is copied into the game first, so a
            // task-only save matches what is on screen.
            if (kind == GameSaveKind.TaskOnly && isCreator)
            {
                gl.SyncGameFromPlayField();
                g = gl.CurrentGame;
            }

            if (kind == GameSaveKind.WithSolution)
            {
                // Nothing is saved when the field holds no valid solution.
                if (!gl.CheckSolutionAndWriteToGame())
                {
                    return null;
                }
                // The game is re-read after each sync or check, since those calls may replace
                // CurrentGame.
                g = gl.CurrentGame;
            }
            else if (kind == GameSaveKind.WithState)
            {
                // In the creator mode the field is synced before the states are collected, so the
                // states and the task come from the same field.
                if (isCreator)
                {
                    gl.SyncGameFromPlayField();
                }
                states = gl.CollectStateCellsFromPlayField();
                if (states == null || states.Length == 0)
                {
                    return null;
                }
                g = gl.CurrentGame;
            }
            return GameRecordIo.Serialize(g, kind, states, msg,
                Disp.MyUserConf.MyGameSettings.ShareFormat);
        }

        /// <summary>
        /// The panel is created lazily once and then reused; it is parented to the dispatcher.
        /// </summary>
        private void EnsureUserGamesPanel()
        {
            if (userGamesPanel != null)
            {
                return;
            }
            var go = new GameObject("UserGamesTreePanel");
            go.transform.SetParent(Disp.transform, false);
            userGamesPanel = go.AddComponent<UserGamesTreePanelController>();
            userGamesPanel.Init(Disp);
        }

        public void ManageGames()
        {
            EnsureUserGamesPanel();

            // These stay null when saving is not possible, and the panel is opened with only the
            // load callback filled in.
            Func<GameSaveKind, string, string> serializeForSave = null;
            SaveGameOptions saveOptions = null;
            string defaultFileName = null;
            string defaultMessage = null;
            GameLogic gl = Disp.GameControllerSCR?.MyGameLogic;
            if (CanSaveCurrentGame() && gl != null && gl.CurrentGame != null)
            {
                // Writes the solution into the game first, so the default message and the save
                // options see the checked state.
                if (Disp.MainState == MainStateType.OuterGame || gl.HasValidSolutionOnField())
                {
                    gl.CheckSolutionAndWriteToGame();
                }
                Game g = gl.CurrentGame;
                // The default name is the local time to the second, such as 20240131_142305; two
                // saves in the same second get the same name.
                defaultFileName = DateTime.Now.ToString("yyyyMMdd_HHmmss");
                defaultMessage = g.msg;
                saveOptions = BuildSaveGameOptions(gl);
                serializeForSave = (kind, msg) => SerializeGameForSave(kind, gl, msg);
            }

            userGamesPanel.Open(
                OnGameLoadedFromPanel,
                serializeForSave,
                saveOptions,
                defaultFileName,
                defaultMessage,
                savedPath => { },
                null);
        }

        /// <summary>
        /// The save kind is locked to WithSolution. When the check fails, the serializer returns
        /// null and nothing is written. Closing the panel leads back to the main menu through
        /// GoToMainMenuFromEndOfGame.
        /// </summary>
        public void SaveCurrentGameWithSolution()
        {
            GameLogic gl = Disp.GameControllerSCR?.MyGameLogic;
            if (gl == null)
            {
                return;
            }
            Game g = gl.CurrentGame;
            if (g == null)
            {
                return;
            }

            // Check the field's solution and write it into the game before the export.
            gl.CheckSolutionAndWriteToGame();

            EnsureUserGamesPanel();
            string defaultFileName = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            userGamesPanel.Open(
                OnGameLoadedFromPanel,
                (kind, msg) => SerializeGameForSave(GameSaveKind.WithSolution, gl, msg),
                SaveGameOptions.ForcedKind(GameSaveKind.WithSolution),
                defaultFileName,
                g.msg,
                savedPath => { },
                GoToMainMenuFromEndOfGame);
        }

        /// <summary>
        /// Hides the end-of-game UI and returns to the main menu.
        /// </summary>
        private void GoToMainMenuFromEndOfGame()
        {
            Disp.DismissEndOfGameUi();
            Disp.GameControllerGO.SetActive(false);
            Disp.MenuControllerGO.SetActive(true);
            Disp.SettingsControllerGO.SetActive(false);
            Disp.LoginProfileControllerGO.SetActive(false);
        }

        /// <summary>
        /// Does nothing before Init, which builds the menu itself. Layout, labels and button
        /// states are refreshed on every entry, because the screen, the language or the game state
        /// may have changed while the menu was hidden.
        /// </summary>
        public void OnEnable()
        {
            // Entering the main menu (e.g. after Quit Game) silences any playback.
            Disp?.GameAudioSCR?.StopSfx();
            if (Disp == null)
            {
                return;
            }
            if (!uiBuilt)
            {
                BuildUiIfNeeded();
            }
            ApplyVirtualScreenMenuLayout();
            ApplyLocalizedMenuLabels();
            arrangeButtons();
            // Input is taken only while the menu is enabled; OnDisable releases it.
            inputScope?.Activate();
        }

        private void OnDisable()
        {
            inputScope?.Deactivate();
        }

        private void OnDestroy()
        {
            ArConUiStyleProvider.ThemeChanged -= OnThemeChanged;
        }

        private void OnThemeChanged()
        {
            RefreshTheme();
        }

        /// <summary>
        /// Does nothing before the UI is built; the styles are applied again on every theme change.
        /// </summary>
        public void RefreshTheme()
        {
            if (!uiBuilt || contentRoot == null)
            {
                return;
            }
            ArConUgUiStyles.ApplyPanelBackground(contentRoot.GetComponent<Image>());
            ArConUgUiStyles.ApplyTitleLabel(menuTitleLabel);
            MobileUiFontScale.ApplyMenuActionButton(NewGameButton);
            MobileUiFontScale.ApplyMenuActionButton(BackToGameButton);
            MobileUiFontScale.ApplyMenuActionButton(CreatorPlayerButton);
            MobileUiFontScale.ApplyMenuActionButton(ManageGamesButton);
            MobileUiFontScale.ApplyMenuActionButton(tutorialButton);
            MobileUiFontScale.ApplyMenuActionButton(aboutButton);
            MobileUiFontScale.ApplyMenuActionButton(quitButton);
        }
    }

    /// <summary>
    /// DPI-scale computation for mobile UI. Reads the reported screen DPI through
    /// <see cref="Screen.dpi"/>, normalises it against a 160 DPI baseline and clamps
    /// the result to a 1.5×-3× range. When no DPI is reported (0) the scale falls
    /// back to <see cref="FallbackScale"/>.
    /// </summary>
    public static class MobileUiDpiScale
    {
        public const float ReferenceDpi = 160f;
        public const float MinScale = 1.5f;
        public const float MaxScale = 3f;
        public const float FallbackScale = 2f;

        // Design width of the menu in virtual screen units.
        private const float DesignVirtualWidth = 400f;
        private const float MinVirtualScreenScale = 1f;

        /// <summary>
        /// Example: 480 DPI gives 480/160 = 3, the maximum; 200 DPI gives 1.25, raised to 1.5. A
        /// reported DPI of 0 gives 2.
        /// </summary>
        public static float ComputeScale()
        {
            float reportedDpi = Screen.dpi;
            if (reportedDpi <= 0f)
            {
                return FallbackScale;
            }
            // Values above 3x are capped so that very dense screens do not inflate the UI.
            return Mathf.Clamp(reportedDpi / ReferenceDpi, MinScale, MaxScale);
        }

        /// <summary>
        /// DPI scale constrained to the virtual screen width:
        /// <c>Mathf.Min(DpiScale, VirtualWidth / 400f)</c>, clamped between
        /// <see cref="MinVirtualScreenScale"/> and <see cref="MaxScale"/>.
        /// </summary>
        /// <param name="minimalYXRatioPercent">
        /// Virtual screen height-to-width ratio as a whole percent.
        /// </param>
        public static float ComputeScaleForVirtualScreen(float minimalYXRatioPercent)
        {
            return ComputeScaleForVirtualScreen(
                Screen.width, Screen.height, minimalYXRatioPercent);
        }

        /// <summary>
        /// Testable overload of <see cref="ComputeScaleForVirtualScreen(float)"/>.
        /// </summary>
        /// <param name="minimalYXRatioPercent">
        /// Virtual screen height-to-width ratio as a whole percent.
        /// </param>
        public static float ComputeScaleForVirtualScreen(
            float physicalWidth, float physicalHeight, float minimalYXRatioPercent)
        {
            // Example: a DPI scale of 2 with a virtual width of 600 gives min(2, 1.5) = 1.5. A
            // virtual width of 300 gives 0.75, raised to 1, so narrow screens never go below 1x.
            float dpiScale = ComputeScale();
            VirtualScreenRect vs = VirtualScreen.Compute(
                physicalWidth, physicalHeight, minimalYXRatioPercent);
            float virtualWidthScale = vs.Width / DesignVirtualWidth;
            return Mathf.Clamp(
                Mathf.Min(dpiScale, virtualWidthScale),
                MinVirtualScreenScale, MaxScale);
        }
    }
}

/*
 * Acts as the scene's central coordinator. Awake finds each child controller by name, calls Init
 * on it with this dispatcher, and prepares a StartupFlowController, whose Run is called from
 * Start. Main state and game mode change only through SetMainStateGameMode, which raises a static
 * flag. Update consumes that flag one frame later: it either reinitializes the game controller for
 * a new game or starts quitting. On other frames it feeds input to the game controller unless
 * startup or an open overlay blocks it. Connectivity events drive a reconnect coroutine, which
 * does nothing until MarkStartupComplete has been called.
 */
using System.Collections;
using Assets.Scripts.Auth;
using Assets.Scripts.App;
using Assets.Scripts.Conf;
using Assets.Scripts.Scenes.ArCon.Tutorial;
using Assets.Scripts.Scenes.ArCon.Ui;
using Assets.Scripts.Util;
using UnityEngine;

namespace Assets.Scripts.Scenes.ArCon
{
    public class DispatcherScript : MonoBehaviour
    {
        /// <summary>
        /// Awake overwrites this and the other controller fields by looking each object up by name,
        /// so any values assigned in the Inspector are replaced.
        /// </summary>
        public GameObject UpperMenuControllerGO;
        public UpperMenuControllerScript UpperMenuControllerSCR;

        public GameObject GameControllerGO;
        public GameControllerScript GameControllerSCR;

        public GameObject MenuControllerGO;
        public MenuControllerScript MenuControllerSCR;

        public GameObject SettingsControllerGO;
        public SettingsControllerScript SettingsControllerSCR;

        public GameObject LoginProfileControllerGO;
        public LoginProfileControllerScript LoginProfileControllerSCR;

        public GameAudioController GameAudioSCR;

        /// <summary>
        /// Found under this object or created in Awake; its IsBlockingGameInput gates input in
        /// Update, and its BrandCurtain is used when quitting.
        /// </summary>
        private StartupFlowController startupFlowControllerSCR;
        private OfflineSyncPromptPresenter offlineSyncPromptPresenter;
        private RectTransform offlineSyncPromptParent;
        /// <summary>
        /// Last connectivity state recorded by OnOnlineStateChanged; comparing against it detects
        /// an offline-to-online transition.
        /// </summary>
        private bool wasOnline;
        /// <summary>
        /// Stops a second reconnect routine from running its body while one is already in progress;
        /// it is cleared when the routine reaches its end.
        /// </summary>
        private bool reconnectHandling;
        /// <summary>
        /// The first connectivity event only records the state, so the initial report of being
        /// online is not treated as a reconnect.
        /// </summary>
        private bool connectivityInitialized;
        private bool startupComplete;
        /// <summary>
        /// Lets the offline-sync prompt appear at most once per online period: it is cleared when
        /// the prompt is shown and set again when the connection drops.
        /// </summary>
        private bool syncPromptEligible = true;

        public bool IsStartupComplete => startupComplete;

        /// <summary>
        /// Awake assigns this again before loading settings.
        /// </summary>
        public UserConf MyUserConf = UserConf.Instance;
        private InputState inputState;

        public InputState GetInputState()
        {
            return inputState;
        }

        private MainStateType _mainState;
        public MainStateType MainState => _mainState;

        /// <summary>
        /// Static, so it is shared by every instance; it is a one-shot signal set by
        /// FireStateChangeEvent and cleared by CheckStateChangeEvent.
        /// </summary>
        private static bool mainStateChangeEvent = false;

        private GameModeType _gameMode = GameModeType.Classic;
        public GameModeType GameMode => _gameMode;
        /// <summary>
        /// True for three modes: Classic, Tutorial and Hexplayer.
        /// </summary>
        public bool IsPlayLikeMode => _gameMode == GameModeType.Classic || _gameMode == GameModeType.Tutorial || _gameMode == GameModeType.Hexplayer;

        public Game PendingPresetGame;
        public string PendingTutorialName;
        public Assets.Scripts.Scenes.ArCon.Tutorial.TutorialSessionController TutorialSession;
        public CompetitionSessionController CompetitionSessionSCR;

        private CompetitionMailboxOverlayPresenter competitionMailboxPresenter;
        private RectTransform uiOverlayRootRt;
        private bool uiOverlaysBuilt;

        /// <summary>
        /// Reads and clears the flag in one step, so a change raised once is reported to only one
        /// caller.
        /// </summary>
        private static bool CheckStateChangeEvent()
        {
            if (mainStateChangeEvent)
            {
                mainStateChangeEvent = false;
                return true;
            }
            else
            {
                return false;
            }
        }

        private static void FireStateChangeEvent()
        {
            mainStateChangeEvent = true;
        }

        /// <summary>
        /// The order matters here. Settings are loaded before localization starts with their
        /// language code, and InputState exists before any controller Init runs. The game and
        /// upper-menu objects are deactivated before the startup flow is initialized.
        /// </summary>
        private void Awake()
        {
            Debug.Log("DispatcherScript.Awake-1");

            // Registered before any controller Init call, so code run from those calls already
            // sees this host.
            AuthRuntime.CoroutineHost = this;
            MyUserConf = UserConf.Instance;
            MyUserConf.LoadGameSettings();

            Debug.Log("DispatcherScript.Awake-2");

            HexLocalization.Initialize(MyUserConf.MyGameSettings.LanguageCode);

            inputState = new InputState(this);

            // None of the five controller lookups is checked for null; each named object must
            // exist under this one.
            UpperMenuControllerGO = Assets.Scripts.Util.HierarchyUtil.FindByNameInHierarchy(gameObject, "UpperMenuController");
            UpperMenuControllerSCR = UpperMenuControllerGO.GetComponent<UpperMenuControllerScript>();
            UpperMenuControllerSCR.Init(this);

            Debug.Log("DispatcherScript.Awake-3");

            GameControllerGO = Assets.Scripts.Util.HierarchyUtil.FindByNameInHierarchy(gameObject, "GameController");
            GameControllerSCR = GameControllerGO.GetComponent<GameControllerScript>();
            GameControllerSCR.Init(this);

            Debug.Log("DispatcherScript.Awake-4");

            MenuControllerGO = Assets.Scripts.Util.HierarchyUtil.FindByNameInHierarchy(gameObject, "MenuController");
            MenuControllerSCR = MenuControllerGO.GetComponent<MenuControllerScript>();
            MenuControllerSCR.Init(this);

            Debug.Log("DispatcherScript.Awake-5");

            SettingsControllerGO = Assets.Scripts.Util.HierarchyUtil.FindByNameInHierarchy(gameObject, "SettingsController");
            SettingsControllerSCR = SettingsControllerGO.GetComponent<SettingsControllerScript>();
            SettingsControllerSCR.Init(this);

            Debug.Log("DispatcherScript.Awake-6");

            LoginProfileControllerGO = Assets.Scripts.Util.HierarchyUtil.FindByNameInHierarchy(gameObject, "LoginProfileController");
            LoginProfileControllerSCR = LoginProfileControllerGO.GetComponent<LoginProfileControllerScript>();
            LoginProfileControllerSCR.Init(this);

            // The startup controller is optional in the hierarchy. If it is missing, a child
            // object and the component are created here.
            GameObject startupGO = Assets.Scripts.Util.HierarchyUtil.FindByNameInHierarchy(gameObject, "StartupFlowController");
            if (startupGO == null)
            {
                startupGO = new GameObject("StartupFlowController");
                startupGO.transform.SetParent(transform, false);
            }

            startupFlowControllerSCR = startupGO.GetComponent<StartupFlowController>();
            if (startupFlowControllerSCR == null)
            {
                startupFlowControllerSCR = startupGO.AddComponent<StartupFlowController>();
            }

            Debug.Log("DispatcherScript.Awake-8");

            // Update only processes game input while GameControllerGO is active, so no game input
            // runs until something reactivates it.
            GameControllerGO.SetActive(false);
            UpperMenuControllerGO.SetActive(false);

            startupFlowControllerSCR.Init(this);
            // Runs after UpperMenuControllerGO is deactivated; the overlay parent search includes
            // inactive children for this reason.
            EnsureUiOverlays();

            Debug.Log("DispatcherScript.Awake-9");

            // Falls back to this object's transform, which is null if this object has no
            // RectTransform.
            offlineSyncPromptParent = UpperMenuControllerGO.GetComponent<RectTransform>();
            if (offlineSyncPromptParent == null)
                offlineSyncPromptParent = transform as RectTransform;

            Debug.Log("DispatcherScript.Awake-10");

            offlineSyncPromptPresenter = new OfflineSyncPromptPresenter(offlineSyncPromptParent, this, this);
            // Paired with the unsubscribe in OnDestroy. Monitoring itself starts only later, from
            // MarkStartupComplete.
            GServerConnectivityService.OnlineStateChanged += OnOnlineStateChanged;
            EnsureGameAudioController();

            Debug.Log("DispatcherScript.Awake-11");
        }

        /// <summary>
        /// Reuses an existing GameAudioController on this object or adds one; Init is called in
        /// both cases.
        /// </summary>
        private void EnsureGameAudioController()
        {
            GameAudioSCR = GetComponent<GameAudioController>();
            if (GameAudioSCR == null)
            {
                GameAudioSCR = gameObject.AddComponent<GameAudioController>();
            }
            GameAudioSCR.Init(this);
        }

        public void StartConnectivityMonitoring()
        {
            GServerConnectivityService.StartMonitoring(this);
        }

        private void OnDestroy()
        {
            GServerConnectivityService.OnlineStateChanged -= OnOnlineStateChanged;
            GServerConnectivityService.StopMonitoring();
        }

        /// <summary>
        /// Asks for a fresh connectivity check each time the application regains focus.
        /// </summary>
        private void OnApplicationFocus(bool hasFocus)
        {
            if (hasFocus)
                GServerConnectivityService.ProbeNow();
        }

        /// <summary>
        /// The status icon and the login panel are refreshed on every event, including the first.
        /// For example, events false then true: the first only records false, and the second starts
        /// the reconnect routine. Events true then true start nothing.
        /// </summary>
        private void OnOnlineStateChanged(bool online)
        {
            UpperMenuControllerSCR?.RefreshOnlineStatusIcon();
            LoginProfileControllerSCR?.OnConnectivityChanged();

            if (!connectivityInitialized)
            {
                connectivityInitialized = true;
                wasOnline = online;
                return;
            }

            if (online && !wasOnline)
                StartCoroutine(HandleReconnectRoutine());

            // Going offline makes the sync prompt eligible again for the next reconnect.
            if (!online)
                syncPromptEligible = true;

            wasOnline = online;
        }

        /// <summary>
        /// Exits at once if startup is incomplete or another run is active. A reconnect that
        /// arrives before startup completes is not replayed, because OnOnlineStateChanged has
        /// already recorded the new state.
        /// </summary>
        private IEnumerator HandleReconnectRoutine()
        {
            if (!startupComplete || reconnectHandling)
                yield break;

            reconnectHandling = true;

            yield return UserPrefsSyncService.TryRestoreOnlineSessionRoutine(MyUserConf);

            // Falls back to 0 when there is no current user, which fails the userId > 0 check
            // below.
            int userId = AuthSession.Instance.CurrentUser?.id ?? 0;
            // The prompt needs all four conditions. The flag is cleared before showing it, so a
            // reconnect during the prompt cannot queue a second one.
            if (syncPromptEligible
                && AuthSession.Instance.IsLoggedIn
                && userId > 0
                && UserOfflinePrefsCache.HasPendingChanges(userId))
            {
                syncPromptEligible = false;
                offlineSyncPromptPresenter.EnsureBuilt();
                yield return offlineSyncPromptPresenter.RunUntilResolved();
            }

            // These refreshes run whether or not the prompt was shown.
            UpperMenuControllerSCR?.RefreshLevelInfo();
            RefreshLocalizedUi();
            yield return RefreshCompetitionUiRoutine();

            reconnectHandling = false;
        }

        private void Start()
        {
            startupFlowControllerSCR.Run();
        }

        /// <summary>
        /// Keeps the current game mode.
        /// </summary>
        public void SetMainState(MainStateType state)
        {
            SetMainStateGameMode(state, _gameMode);
        }

        /// <summary>
        /// Fires the change event only when the state or the mode actually differs; repeating the
        /// same values only logs.
        /// </summary>
        public void SetMainStateGameMode(MainStateType state, GameModeType gameMode)
        {
            Debug.Log("DispatcherScript.SetMainStateGameMode, NewState: <state:" + state + ", gameMode:" + gameMode + ">");

            if (state != _mainState || gameMode != _gameMode)
            {
                _mainState = state;
                _gameMode = gameMode;
                FireStateChangeEvent();
            }
        }

        /// <summary>
        /// True when this frame has a click, a drag, a drop or a key press.
        /// </summary>
        public bool isInputEvent()
        {
            return inputState.derClick0 || inputState.derDrag0 || inputState.derDrop0 || inputState.keyDown != KeyCode.None;
        }

        /// <summary>
        /// The input branch is skipped on any frame that consumes a state change. Trace:
        /// SetMainState(NewGame) on frame N; frame N+1 reinitializes the game and sets InGame,
        /// which raises the flag again; frame N+2 consumes it and does nothing else; input resumes
        /// on frame N+3. If the game object is inactive, NewGame is consumed and the state stays
        /// NewGame.
        /// </summary>
        private void Update()
        {
            if (CheckStateChangeEvent())
            {
                if (_mainState == MainStateType.NewGame)
                {
                    if (GameControllerGO.activeSelf)
                    {
                        GameControllerSCR.Init(this);
                        SetMainState(MainStateType.InGame);
                        if (GameAudioSCR != null)
                            GameAudioSCR.RefreshMusicState();
                        if (!string.IsNullOrEmpty(PendingTutorialName))
                            StartCoroutine(BeginPendingTutorial());
                    }
                }
                else if (_mainState == MainStateType.End)
                {
                    RequestQuit();
                }
            }
            else
            {
                // Only game input is blocked; the tutorial tick, the music state and the mailbox
                // layout still update every frame.
                bool blockGameInput = IsStartupBlockingGameInput() || IsBlockingGameInputForOverlay();
                if (GameControllerGO.activeSelf && !blockGameInput)
                {
                    inputState.Update();
                    if (isInputEvent())
                    {
                        GameControllerSCR.ProcessEvent();
                    }
                    GameControllerSCR.TickChangingAutoConfirm();
                }
                if (TutorialSession != null && TutorialSession.IsRunning)
                    TutorialSession.Tick(Time.deltaTime);
                if (GameAudioSCR != null)
                    GameAudioSCR.RefreshMusicState();
                competitionMailboxPresenter?.TickLayout();
            }
        }

        /// <summary>
        /// The pending name is cleared before the tutorial starts, so the same name cannot start a
        /// second session.
        /// </summary>
        private IEnumerator BeginPendingTutorial()
        {
            string tutorial = PendingTutorialName;
            PendingTutorialName = null;
            TutorialSession = TutorialSessionController.EnsureOn(this);
            yield return TutorialSession.StartTutorialRoutine(tutorial);
        }

        public bool IsBlockingOverlayForAudio()
        {
            return IsBlockingGameInputForOverlay();
        }

        public void DismissEndOfGameUi()
        {
            GameControllerSCR?.MyGameLogic?.StopEndOfGameSequence();
            EndOfGameOverlayController.HideHostedUnder(transform);
        }

        /// <summary>
        /// Stop is called only on a running session. Both the pending name and the session
        /// reference are cleared either way; completion is recorded only on request.
        /// </summary>
        public void AbortTutorialSession(bool markCompleted = false)
        {
            if (TutorialSession != null && TutorialSession.IsRunning)
                TutorialSession.Stop();
            PendingTutorialName = null;
            TutorialSession = null;
            if (markCompleted)
                TutorialService.MarkCompleted();
        }

        /// <summary>
        /// Any one of these blocks input: an active menu, settings or login panel, an open dialog
        /// scope, an open user-games panel, or a visible end-of-game overlay that is a direct child
        /// named EndOfGameOverlay.
        /// </summary>
        private bool IsBlockingGameInputForOverlay()
        {
            if (MenuControllerGO.activeSelf || SettingsControllerGO.activeSelf || LoginProfileControllerGO.activeSelf)
                return true;

            if (ArConDialogInputHub.HasActiveScope)
                return true;

            if (MenuControllerSCR != null && MenuControllerSCR.userGamesPanel != null && MenuControllerSCR.userGamesPanel.IsPanelOpen)
                return true;

            Transform eogTr = transform.Find("EndOfGameOverlay");
            if (eogTr != null)
            {
                EndOfGameOverlayController eog = eogTr.GetComponent<EndOfGameOverlayController>();
                if (eog != null && eog.IsVisible)
                    return true;
            }
            return false;
        }

        private bool IsStartupBlockingGameInput()
        {
            return startupFlowControllerSCR != null && startupFlowControllerSCR.IsBlockingGameInput;
        }

        /// <summary>
        /// The code is normalized before comparing. If both the stored setting and the active
        /// localization already match, only the labels are refreshed. Otherwise both are updated
        /// and the settings are saved unless persistSettings is false.
        /// </summary>
        public void ApplyLanguage(string languageCode, bool persistSettings = true)
        {
            languageCode = GameSettings.NormalizeLanguageCode(languageCode);
            if (MyUserConf.MyGameSettings.LanguageCode == languageCode && HexLocalization.CurrentLanguageCode == languageCode)
            {
                RefreshLocalizedUi();
                return;
            }

            MyUserConf.MyGameSettings.LanguageCode = languageCode;
            HexLocalization.Initialize(languageCode);

            if (persistSettings)
                MyUserConf.SaveGameSettings();

            RefreshLocalizedUi();
        }

        /// <summary>
        /// Allows reconnect handling, starts connectivity monitoring and refreshes the competition
        /// UI, in that order.
        /// </summary>
        public void MarkStartupComplete()
        {
            startupComplete = true;
            StartConnectivityMonitoring();
            StartCoroutine(RefreshCompetitionUiRoutine());
        }

        /// <summary>
        /// The overlays are normally built in Awake already, so EnsureUiOverlays returns early
        /// here; the mailbox is refreshed before it is shown.
        /// </summary>
        public void OpenCompetitionMailbox()
        {
            EnsureUiOverlays();
            StartCoroutine(OpenCompetitionMailboxRoutine());
        }

        private IEnumerator OpenCompetitionMailboxRoutine()
        {
            yield return CompetitionMailboxService.RefreshRoutine(null);
            competitionMailboxPresenter?.Show();
        }

        /// <summary>
        /// Each step waits for the one before it, so the mailbox icon is refreshed only after the
        /// mailbox and awards data have been refreshed.
        /// </summary>
        public IEnumerator RefreshCompetitionUiRoutine()
        {
            yield return CompetitionMailboxService.RefreshRoutine(null);
            yield return AwardsBarController.RefreshRoutine(this);
            UpperMenuControllerSCR?.RefreshMailboxIcon();
        }

        /// <summary>
        /// Builds the overlays once, guarded by uiOverlaysBuilt. The root uses layer 5, Unity's
        /// built-in UI layer. It stretches over its parent with zero offsets and is made the last
        /// sibling, so it draws above earlier siblings.
        /// </summary>
        private void EnsureUiOverlays()
        {
            if (uiOverlaysBuilt)
                return;

            RectTransform parent = ResolveUiOverlayParent();
            var overlayGo = new GameObject("UiOverlayRoot", typeof(RectTransform));
            overlayGo.layer = 5;
            uiOverlayRootRt = overlayGo.GetComponent<RectTransform>();
            uiOverlayRootRt.SetParent(parent, false);
            uiOverlayRootRt.anchorMin = Vector2.zero;
            uiOverlayRootRt.anchorMax = Vector2.one;
            uiOverlayRootRt.offsetMin = Vector2.zero;
            uiOverlayRootRt.offsetMax = Vector2.zero;
            uiOverlayRootRt.SetAsLastSibling();

            // Reuses a CompetitionSessionController on this object or adds one, then passes it to
            // the mailbox presenter.
            CompetitionSessionSCR = gameObject.GetComponent<CompetitionSessionController>();
            if (CompetitionSessionSCR == null)
                CompetitionSessionSCR = gameObject.AddComponent<CompetitionSessionController>();
            CompetitionSessionSCR.Init(this);

            competitionMailboxPresenter = new CompetitionMailboxOverlayPresenter(uiOverlayRootRt, this, this, CompetitionSessionSCR);
            competitionMailboxPresenter.EnsureBuilt();

            AwardsBarController.EnsureOn(this);
            uiOverlaysBuilt = true;
        }

        /// <summary>
        /// Tries, in order: a Canvas under the upper menu (inactive ones included), the upper
        /// menu's own RectTransform, then the dispatcher's transform as a RectTransform. Returns
        /// null if none of these exists.
        /// </summary>
        private static RectTransform ResolveUiOverlayParent(DispatcherScript dispatcher)
        {
            if (dispatcher?.UpperMenuControllerGO != null)
            {
                var canvas = dispatcher.UpperMenuControllerGO.GetComponentInChildren<Canvas>(true);
                if (canvas != null)
                    return canvas.GetComponent<RectTransform>();
                var rt = dispatcher.UpperMenuControllerGO.GetComponent<RectTransform>();
                if (rt != null)
                    return rt;
            }

            return dispatcher != null ? dispatcher.transform as RectTransform : null;
        }

        private RectTransform ResolveUiOverlayParent()
        {
            return ResolveUiOverlayParent(this);
        }

        /// <summary>
        /// Settings come from local storage, so they are not written back when the language is
        /// applied.
        /// </summary>
        public void ReloadLocalPrefsAndApplyLanguage()
        {
            MyUserConf.LoadGameSettings();
            MyUserConf.LoadUserGames();
            ApplyLanguage(MyUserConf.MyGameSettings.LanguageCode, persistSettings: false);
        }

        /// <summary>
        /// Restores the snapshot and reapplies UI styles before the language, so relabeling happens
        /// on the restored style.
        /// </summary>
        public void RestoreLocalSnapshotAndApplyLanguage()
        {
            MyUserConf.RestoreLocalSnapshot();
            ArConUiStyleProvider.ApplyFromGameSettings(MyUserConf.MyGameSettings);
            ArConUiStyleProvider.ApplyAndRefresh();
            ApplyLanguage(MyUserConf.MyGameSettings.LanguageCode, persistSettings: false);
        }

        /// <summary>
        /// Each controller is null-checked. The menu buttons are rearranged after their labels
        /// change, and the end-of-game overlay is looked up only among direct children.
        /// </summary>
        public void RefreshLocalizedUi()
        {
            if (MenuControllerSCR != null)
            {
                MenuControllerSCR.ApplyLocalizedMenuLabels();
                MenuControllerSCR.arrangeButtons();
                if (MenuControllerSCR.userGamesPanel != null)
                    MenuControllerSCR.userGamesPanel.RefreshLocalizedUi();
            }

            if (GameControllerSCR != null)
                GameControllerSCR.RefreshChoiceFieldLabels();

            if (SettingsControllerSCR != null)
                SettingsControllerSCR.ApplyLocalizedLabels();

            if (LoginProfileControllerSCR != null)
                LoginProfileControllerSCR.ApplyLocalizedLabels();

            if (TutorialSession != null)
                TutorialSession.ApplyLocalizedLabels();

            UpperMenuControllerSCR?.RefreshLevelInfo();

            Transform eogTr = transform.Find("EndOfGameOverlay");
            if (eogTr != null)
            {
                EndOfGameOverlayController eog = eogTr.GetComponent<EndOfGameOverlayController>();
                eog?.RefreshLocalizedLabels();
            }
        }

        /// <summary>
        /// Runs as a coroutine so the curtain animation can finish before the application quits.
        /// </summary>
        public void RequestQuit()
        {
            StartCoroutine(QuitAfterHideRoutine());
        }

        public IEnumerator ShowAccountAgreementIfNeeded()
        {
            if (startupFlowControllerSCR == null)
                yield break;
            yield return startupFlowControllerSCR.ShowAccountAgreementIfNeeded();
        }

        /// <summary>
        /// If a brand curtain exists, its fall and hold routines complete before AppLifecycle.Quit.
        /// Without one, Quit is called before the coroutine's first yield, so in the same frame.
        /// </summary>
        private IEnumerator QuitAfterHideRoutine()
        {
            HideAllUiForQuit();

            BrandCurtainOverlay curtain = startupFlowControllerSCR?.BrandCurtain;
            if (curtain != null)
            {
                yield return curtain.FallRoutine(1.5f);
                yield return curtain.HoldAfterFallRoutine(2f);
            }

            AppLifecycle.Quit();
        }

        /// <summary>
        /// The user-games panel is hidden first, then each panel object that is present; the game
        /// controller object is left as it is.
        /// </summary>
        private void HideAllUiForQuit()
        {
            HideUserGamesPanel();

            if (MenuControllerGO != null)
                MenuControllerGO.SetActive(false);

            if (SettingsControllerGO != null)
                SettingsControllerGO.SetActive(false);

            if (LoginProfileControllerGO != null)
                LoginProfileControllerGO.SetActive(false);

            if (UpperMenuControllerGO != null)
                UpperMenuControllerGO.SetActive(false);
        }

        /// <summary>
        /// If the menu controller holds no panel reference, it looks for a direct child named
        /// UserGamesTreePanel.
        /// </summary>
        private void HideUserGamesPanel()
        {
            var panel = MenuControllerSCR?.userGamesPanel;
            if (panel == null)
            {
                Transform panelRoot = transform.Find("UserGamesTreePanel");
                if (panelRoot != null)
                    panel = panelRoot.GetComponent<UserGamesTreePanelController>();
            }
            if (panel != null)
                panel.ForceHideForQuit();
        }
    }
}

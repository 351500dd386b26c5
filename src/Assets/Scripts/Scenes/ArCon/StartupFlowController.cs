using System.Collections;
using Assets.Scripts.App;
using Assets.Scripts.Auth;
using Assets.Scripts.Scenes.ArCon.Ui;
using TMPro;
using UnityEngine;

namespace Assets.Scripts.Scenes.ArCon
{
    /// <summary>
    /// The launch: restores the stored session and the user's games, asks for the user agreement on
    /// the first run (cancel quits), takes a share link given at launch, then shows the game and the
    /// upper menu and marks the startup complete.
    /// </summary>
    public class StartupFlowController : MonoBehaviour
    {
        private DispatcherScript disp;
        private AccountAgreementOverlayPresenter agreement;
        private bool agreementCancelled;

        public bool IsBlockingGameInput { get; private set; } = true;
        public BrandCurtainOverlay BrandCurtain { get; private set; }

        public void Init(DispatcherScript dispatcher)
        {
            disp = dispatcher;
            ArConUgUiDialogScaffold.EnsureOverlayCanvas(this, 300);
            BrandCurtain = gameObject.GetComponent<BrandCurtainOverlay>() ?? gameObject.AddComponent<BrandCurtainOverlay>();
        }

        public void Run()
        {
            StartCoroutine(RunRoutine());
        }

        private IEnumerator RunRoutine()
        {
            IsBlockingGameInput = true;
            disp.MyUserConf.LoadUserGames();
            AuthSession.Instance.LoadPersistedRefreshToken();
            AuthSession.Instance.LoadOfflineSessionIfNeeded();
            // A kept session is taken up again when the server answers.
            yield return UserPrefsSyncService.TryRestoreOnlineSessionRoutine(disp.MyUserConf);

            yield return ShowAccountAgreementIfNeeded();
            if (agreementCancelled)
            {
                disp.RequestQuit();
                yield break;
            }

            GameDeepLinkLoader.TryCaptureFromApplicationUrl();
            if (!GameDeepLinkLoader.TryConsumePendingGame(disp))
                disp.SetMainStateGameMode(MainStateType.NewGame, GameModeType.Hexplayer);
            disp.UpperMenuControllerGO.SetActive(true);
            disp.GameControllerGO.SetActive(true);
            IsBlockingGameInput = false;
            disp.MarkStartupComplete();
        }

        /// <summary>Shows the agreement until it is accepted or cancelled, unless it was accepted before.</summary>
        public IEnumerator ShowAccountAgreementIfNeeded()
        {
            agreementCancelled = false;
            if (UserAgreementService.HasAccepted)
                yield break;
            if (agreement == null)
                agreement = new AccountAgreementOverlayPresenter((RectTransform)transform, this, () => agreementCancelled = true);
            agreement.EnsureBuilt();
            do
            {
                // The panel shows the first-run legal text (with both links) in place of its own body.
                Coroutine shown = StartCoroutine(agreement.RunUntilResolved());
                TMP_Text body = Util.HierarchyUtil.FindByNameInHierarchy(gameObject, "Body")?.GetComponent<TMP_Text>();
                if (body != null)
                    body.text = Conf.LegalDocumentLoader.BuildFirstRunLegalBody(disp.MyUserConf.MyGameSettings.LanguageCode);
                yield return shown;
            } while (!agreement.WasAccepted && !agreementCancelled);
        }
    }

    /// <summary>The brand curtain that falls over the screen when the game ends.</summary>
    public class BrandCurtainOverlay : MonoBehaviour
    {
        private GameObject curtain;

        /// <summary>How far the curtain has fallen, 0 to 1.</summary>
        public float Fallen { get; private set; }

        private void EnsureBuilt()
        {
            if (curtain != null)
                return;
            RectTransform rt = ArConUgUiDialogScaffold.CreatePanelRoot(transform, "BrandCurtain");
            curtain = rt.gameObject;
            var label = new GameObject("BrandName", typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
            label.transform.SetParent(rt, false);
            label.text = Conf.HexLocalization.Get("app.title");
            label.alignment = TextAlignmentOptions.Center;
        }

        public IEnumerator FallRoutine(float seconds)
        {
            EnsureBuilt();
            curtain.SetActive(true);
            for (float t = 0f; t < seconds; t += Time.deltaTime)
            {
                Fallen = Mathf.Clamp01(t / seconds);
                yield return null;
            }
            Fallen = 1f;
        }

        public IEnumerator HoldAfterFallRoutine(float seconds)
        {
            yield return new WaitForSeconds(seconds);
        }
    }
}

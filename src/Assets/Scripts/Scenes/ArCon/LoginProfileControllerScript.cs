/*
 * Builds a login and profile dialog once, during Init, in an overlay canvas, and shows it while
 * its object is active. On enable it clears the message, restores the stay-logged-in toggle and
 * activates dialog input. ApplyLocalizedLabels sets the texts and enables buttons by login state,
 * anonymous mode and connectivity. Each account action changes the session, then calls
 * AfterAccountChange to refresh the labels, level info and competition UI. Close hides the dialog
 * and reactivates the game controller.
 */
using System.Collections;
using System.Collections.Generic;
using Assets.Scripts.App;
using Assets.Scripts.Auth;
using Assets.Scripts.Conf;
using Assets.Scripts.Scenes.ArCon.Ui;
using Newtonsoft.Json;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Assets.Scripts.Scenes.ArCon
{
    /// <summary>
    /// The login and profile screen: log in or register with a user name and password (POST
    /// /auth/login, /auth/register), stay logged in, play anonymously, log out, or go offline with
    /// the stored profile when the server cannot be reached.
    /// </summary>
    public class LoginProfileControllerScript : MonoBehaviour
    {
        private DispatcherScript disp;
        private RectTransform contentRoot;
        private ArConDialogInputScope inputScope;
        private TextMeshProUGUI titleLabel, statusLabel, messageLabel, userNameLabel, passwordLabel;
        private TMP_InputField userNameField, passwordField;
        private Toggle stayLoggedInToggle;
        private TextMeshProUGUI stayLoggedInLabel;
        private Button loginButton, registerButton, anonymousButton, offlineButton, logoutButton, closeButton;
        /// <summary>
        /// Blocks a second login or register request while one is pending; it is cleared once the
        /// response arrives.
        /// </summary>
        private bool busy;

        public void Init(DispatcherScript dispatcher)
        {
            disp = dispatcher;
            // A repeated Init does not build the dialog again, and the object always starts
            // hidden.
            if (contentRoot == null)
                Build();
            gameObject.SetActive(false);
        }

        private void Build()
        {
            ArConUgUiDialogScaffold.EnsureOverlayCanvas(this, 100);
            // The layout metrics here come from the user's game settings, not from
            // GameSettings.Standard() as in the overlays.
            DialogLayoutMetrics m = DialogLayoutMetrics.Compute(disp.MyUserConf.MyGameSettings.MinimalYXRatioPercent);
            contentRoot = ArConUgUiDialogScaffold.CreatePanelRoot(transform, "VirtualScreenLoginContent");
            inputScope = ArConUgUiDialogScaffold.EnsureInputScope(contentRoot);
            inputScope.SetCancelAction(Close);
            RectTransform c = ArConUgUiDialogScaffold.CreateScrollArea(contentRoot, m, "LoginScroll", true, inputScope).Content;
            titleLabel = ArConUgUiDialogScaffold.CreateTitle(c, "Title", "", m);
            statusLabel = ArConUgUiDialogScaffold.CreateLabel(c, "Status", m);
            userNameLabel = ArConUgUiDialogScaffold.CreateDimLabel(c, "UserNameLabel", "", m);
            userNameField = ArConUgUiDialogScaffold.CreateTextFieldRow(c, "UserNameField", m, inputScope);
            passwordLabel = ArConUgUiDialogScaffold.CreateDimLabel(c, "PasswordLabel", "", m);
            passwordField = ArConUgUiDialogScaffold.CreateTextFieldRow(c, "PasswordField", m, inputScope);
            passwordField.contentType = TMP_InputField.ContentType.Password;
            ArConUgUiDialogScaffold.RadioRowResult stay = ArConUgUiDialogScaffold.CreateRadioRow(c, "StayLoggedIn", "", null, m, inputScope);
            stayLoggedInToggle = stay.Toggle;
            stayLoggedInLabel = stay.Label;
            // Login and register share one routine and differ only in the request path.
            loginButton = ArConUgUiDialogScaffold.CreateActionButton(c, "LoginButton", () => StartCoroutine(AuthenticateRoutine("/auth/login")), m, inputScope);
            registerButton = ArConUgUiDialogScaffold.CreateActionButton(c, "RegisterButton", () => StartCoroutine(AuthenticateRoutine("/auth/register")), m, inputScope);
            anonymousButton = ArConUgUiDialogScaffold.CreateActionButton(c, "AnonymousButton", PlayAnonymously, m, inputScope);
            offlineButton = ArConUgUiDialogScaffold.CreateActionButton(c, "OfflineButton", GoOffline, m, inputScope);
            logoutButton = ArConUgUiDialogScaffold.CreateActionButton(c, "LogoutButton", Logout, m, inputScope);
            closeButton = ArConUgUiDialogScaffold.CreateActionButton(c, "CloseButton", Close, m, inputScope);
            messageLabel = ArConUgUiDialogScaffold.CreateLabel(c, "Message", m);
            ArConUgUiStyles.ApplyWarningLabel(messageLabel);
            inputScope.SetFirstFocus(userNameField);
            ApplyLocalizedLabels();
        }

        private void OnEnable()
        {
            // OnEnable can run before Init. Build happens only in Init after disp is set, so a
            // null disp means the fields do not exist yet.
            if (disp == null)
                return;
            messageLabel.text = "";
            // SetIsOnWithoutNotify restores the stored choice without firing the toggle's
            // value-changed listeners.
            stayLoggedInToggle.SetIsOnWithoutNotify(StayLoggedInStorage.Enabled);
            ApplyLocalizedLabels();
            inputScope.Activate();
        }

        private void OnDisable()
        {
            // The ?. covers a disable before Build has created the scope.
            inputScope?.Deactivate();
        }

        public void OnConnectivityChanged()
        {
            ApplyLocalizedLabels();
        }

        public void ApplyLocalizedLabels()
        {
            if (contentRoot == null)
                return;
            AuthSession session = AuthSession.Instance;
            bool loggedIn = session.IsLoggedIn;
            bool online = GServerConnectivityService.IsOnline;
            titleLabel.text = HexLocalization.Get("login.title");
            // Logged in shows the user or offline-user text with the user name. Otherwise an
            // active anonymous user shows its long name. Otherwise the text depends on
            // connectivity.
            statusLabel.text = loggedIn
                ? HexLocalization.Format(session.IsOfflineSession ? "login.status_offline_user" : "login.status_user", "name", session.CurrentUser?.username)
                : AnonymousUserService.IsAnonymousActive()
                    ? HexLocalization.Format("login.status_anonymous", "name", AnonymousUserService.LongName)
                    : HexLocalization.Get(online ? "login.status_none" : "login.status_server_offline");
            userNameLabel.text = HexLocalization.Get("login.user_name");
            passwordLabel.text = HexLocalization.Get("login.password");
            stayLoggedInLabel.text = HexLocalization.Get("login.stay_logged_in");
            ArConUgUiDialogScaffold.SetButtonLabel(loginButton, HexLocalization.Get("login.login"));
            ArConUgUiDialogScaffold.SetButtonLabel(registerButton, HexLocalization.Get("login.register"));
            ArConUgUiDialogScaffold.SetButtonLabel(anonymousButton, HexLocalization.Get("login.anonymous"));
            ArConUgUiDialogScaffold.SetButtonLabel(offlineButton, HexLocalization.Get("login.offline"));
            ArConUgUiDialogScaffold.SetButtonLabel(logoutButton, HexLocalization.Get("login.logout"));
            ArConUgUiDialogScaffold.SetButtonLabel(closeButton, HexLocalization.Get("panel.close"));
            // For example, when online and logged out, login and register are enabled and offline
            // is not. When offline and logged out, only offline and, unless already anonymous,
            // anonymous are enabled. Logout needs a login or anonymous mode.
            loginButton.interactable = registerButton.interactable = online && !loggedIn;
            anonymousButton.interactable = !loggedIn && !AnonymousUserService.IsAnonymousActive();
            offlineButton.interactable = !online && !loggedIn;
            logoutButton.interactable = loggedIn || AnonymousUserService.IsAnonymousActive();
        }

        private IEnumerator AuthenticateRoutine(string path)
        {
            if (busy)
                yield break;
            busy = true;
            string body = JsonConvert.SerializeObject(new Dictionary<string, string>
            {
                { "username", userNameField.text.Trim() }, { "password", passwordField.text }
            });
            ApiResult result = null;
            yield return GServerAPIClient.PostJson(path, body, r => result = r, false);
            // busy is cleared before the result is checked, so a failed attempt can be retried.
            busy = false;
            if (result == null || !result.Success)
            {
                // A status code of 0 shows the server-unreachable text. A null result or any other
                // failure shows the generic failure text.
                messageLabel.text = HexLocalization.Get(result != null && result.StatusCode == 0 ? "login.server_unreachable" : "login.failed");
                yield break;
            }
            ApiTokenResponse tokens = JsonConvert.DeserializeObject<ApiTokenResponse>(result.Body);
            // The toggle's state is both stored for later launches and passed to SetTokens.
            StayLoggedInStorage.Enabled = stayLoggedInToggle.isOn;
            AnonymousUserService.SetActive(false);
            AuthSession session = AuthSession.Instance;
            // Any offline session is left before the new tokens and user are set.
            session.ExitOfflineSession();
            session.SetTokens(tokens.access_token, tokens.refresh_token, stayLoggedInToggle.isOn);
            session.SetCurrentUser(tokens.user);
            // The password field is cleared only after success; after a failure it keeps its text.
            passwordField.text = "";
            messageLabel.text = HexLocalization.Format("login.welcome", "name", tokens.user?.username);
            AfterAccountChange();
        }

        private void PlayAnonymously()
        {
            AnonymousUserService.SetActive(true);
            AnonymousUserService.EnsureInstallationId();
            AfterAccountChange();
        }

        private void GoOffline()
        {
            AuthSession.Instance.EnterOfflineSession();
            // EnterOfflineSession can leave no user logged in. In that case the message explains
            // why, and AfterAccountChange still runs.
            if (!AuthSession.Instance.IsLoggedIn)
                messageLabel.text = HexLocalization.Get("login.no_stored_profile");
            AfterAccountChange();
        }

        private void Logout()
        {
            AuthSession.Instance.Clear();
            AnonymousUserService.SetActive(false);
            messageLabel.text = "";
            // The local snapshot is restored after the session and anonymous mode are cleared.
            disp.RestoreLocalSnapshotAndApplyLanguage();
            AfterAccountChange();
        }

        private void AfterAccountChange()
        {
            ApplyLocalizedLabels();
            disp.UpperMenuControllerSCR?.RefreshLevelInfo();
            // The dispatcher hosts this coroutine, so deactivating this dialog does not stop it.
            disp.StartCoroutine(disp.RefreshCompetitionUiRoutine());
        }

        private void Close()
        {
            // Deactivating the object triggers OnDisable, which deactivates the input scope.
            gameObject.SetActive(false);
            disp.GameControllerGO.SetActive(true);
        }
    }
}

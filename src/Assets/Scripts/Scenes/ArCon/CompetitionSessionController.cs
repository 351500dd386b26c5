/*
 * Plays competition games taken from the mailbox and reports their solves, and presents the two
 * overlays that go with them. The session controller deserializes a mailbox item's game, strips
 * its solution and hands it to the dispatcher as the preset for a new Hexplayer game. It keeps the
 * item until the solve has been posted, any award applied and the item cleared. The mailbox
 * overlay lists the items, marks unread ones read as it shows them, and starts a game through the
 * session. The sync prompt holds a waiting coroutine until the player chooses to push the local
 * preferences or pull the account's.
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
    /// A competition game taken from the mailbox: while it runs the message bar shows its status
    /// line, and its solve is reported to the server (POST /competition/{id}/solve).
    /// </summary>
    public class CompetitionSessionController : MonoBehaviour
    {
        [System.Serializable]
        private class SolveResponse
        {
            /// <summary>
            /// The field names match the JSON keys of the solve response. A missing key leaves the
            /// default: null for the code, 0 for the quantity.
            /// </summary>
            public string award_code;
            public int award_quantity;
        }

        private DispatcherScript disp;
        private CompetitionMailboxService.MailboxItem item;

        /// <summary>
        /// The stored item doubles as the flag for a running competition game; Clear resets it.
        /// </summary>
        public bool IsActive => item != null;

        public void Init(DispatcherScript dispatcher)
        {
            disp = dispatcher;
        }

        /// <summary>Starts the item's game as a competition game.</summary>
        public bool Begin(CompetitionMailboxService.MailboxItem mailboxItem)
        {
            // Returns false without changing any state when the item is null, carries no game
            // text, or its text does not deserialize. The second out value is discarded.
            if (mailboxItem == null || string.IsNullOrEmpty(mailboxItem.game) || !GameRecordIo.TryDeserialize(mailboxItem.game, out Game game, out _))
                return false;
            game.StripSolution();
            // The item is stored only after a successful parse, so IsActive turns true only for a
            // game that is actually started.
            item = mailboxItem;
            // The game is handed over as the pending preset first. Then the state becomes NewGame
            // in Hexplayer mode, and the game controller replaces the menu.
            disp.PendingPresetGame = game;
            disp.SetMainStateGameMode(MainStateType.NewGame, GameModeType.Hexplayer);
            disp.MenuControllerGO.SetActive(false);
            disp.GameControllerGO.SetActive(true);
            return true;
        }

        public void Clear()
        {
            item = null;
            // EnsureOn can yield null, in which case the ?. skips the status update. Null is the
            // status passed when no competition runs.
            GameMessageBarController.EnsureOn(disp)?.SetCompetitionStatus(null);
        }

        public string FormatStatusLine()
        {
            // Returns null when no item is held; otherwise the localized competition.status text
            // with the item's title filled in.
            return item == null ? null : HexLocalization.Format("competition.status", "title", item.title);
        }

        public IEnumerator HandleSolveRoutine(Game game, int solutionValue)
        {
            // Without an item nothing is posted, so solves of ordinary games are not reported.
            if (item == null)
                yield break;
            // The body looks like {"game_id": <computed id>, "solution_value": 42}.
            string body = JsonConvert.SerializeObject(new Dictionary<string, object>
            {
                { "game_id", GamePayload.ComputeGameId(game) }, { "solution_value", solutionValue }
            });
            ApiResult result = null;
            // The callback stores the result, and the coroutine waits for PostJson to finish
            // before reading it.
            yield return GServerAPIClient.PostJson("/competition/" + item.id + "/solve", body, r => result = r, true);
            if (result != null && result.Success)
            {
                SolveResponse response = JsonConvert.DeserializeObject<SolveResponse>(result.Body);
                // A body that deserializes to null passes a null code and a quantity of 0.
                AwardsBarController.ApplyGrantedAward(response?.award_code, response?.award_quantity ?? 0);
                AwardsBarController.EnsureOn(disp)?.RefreshDisplay();
            }
            // Clear runs after both success and failure, so the session ends either way. The game
            // controller, if present, then refreshes its message bar.
            Clear();
            disp.GameControllerSCR?.RefreshGameMessageBar();
        }
    }

    /// <summary>The mailbox overlay: the player's mailbox items, each readable and, with a game, playable.</summary>
    public class CompetitionMailboxOverlayPresenter
    {
        private readonly RectTransform parent;
        private readonly MonoBehaviour host;
        private readonly DispatcherScript disp;
        private readonly CompetitionSessionController session;
        private GameObject root;
        private RectTransform list;
        private Button closeButton;
        private ArConDialogInputScope inputScope;
        private DialogLayoutMetrics metrics;

        public CompetitionMailboxOverlayPresenter(RectTransform parent, MonoBehaviour host, DispatcherScript disp, CompetitionSessionController session)
        {
            this.parent = parent;
            this.host = host;
            this.disp = disp;
            this.session = session;
        }

        public bool IsVisible => root != null && root.activeSelf;

        public void EnsureBuilt()
        {
            // Built once; the metrics are kept in a field because Rebuild needs them on every
            // Show.
            if (root != null)
                return;
            metrics = DialogLayoutMetrics.Compute(GameSettings.Standard().MinimalYXRatioPercent);
            RectTransform rt = ArConUgUiDialogScaffold.CreatePanelRoot(parent, "CompetitionMailbox");
            root = rt.gameObject;
            inputScope = ArConUgUiDialogScaffold.EnsureInputScope(rt);
            inputScope.SetCancelAction(Hide);
            // Only the scroll content is kept, and Rebuild fills it with rows.
            list = ArConUgUiDialogScaffold.CreateScrollArea(rt, metrics, "MailboxScroll", true, inputScope).Content;
            root.SetActive(false);
        }

        public void Show()
        {
            EnsureBuilt();
            // Rebuilding on every Show makes the list match the current
            // CompetitionMailboxService.Items.
            Rebuild();
            root.SetActive(true);
            inputScope.Activate();
        }

        public void Hide()
        {
            inputScope.Deactivate();
            root.SetActive(false);
            disp.UpperMenuControllerSCR?.RefreshMailboxIcon();
        }

        /// <summary>Keeps the overlay over the game while it is open.</summary>
        public void TickLayout()
        {
            // Moving the root to the last sibling draws it above the other children of the same
            // parent. While hidden, nothing changes.
            if (IsVisible)
                root.transform.SetAsLastSibling();
        }

        private void Rebuild()
        {
            // Object.Destroy takes effect at the end of the frame, so the old rows still count as
            // children while this loop runs.
            for (int i = list.childCount - 1; i >= 0; i--)
                Object.Destroy(list.GetChild(i).gameObject);
            ArConUgUiDialogScaffold.CreateTitle(list, "MailboxTitle", HexLocalization.Get("mailbox.title"), metrics);
            if (CompetitionMailboxService.Items.Count == 0)
                ArConUgUiDialogScaffold.CreateDimLabel(list, "MailboxEmpty", HexLocalization.Get("mailbox.empty"), metrics);
            foreach (CompetitionMailboxService.MailboxItem item in CompetitionMailboxService.Items)
            {
                // The Play button's lambda captures this per-item copy.
                CompetitionMailboxService.MailboxItem captured = item;
                TextMeshProUGUI label = ArConUgUiDialogScaffold.CreateLabel(list, "MailItem_" + item.id, metrics);
                // Unread items get a "* " prefix, for example "* Weekly\nbody". The text is set
                // once here, so the star remains until the next Rebuild.
                label.text = (item.read ? "" : "* ") + item.title + "\n" + item.body;
                if (!string.IsNullOrEmpty(item.game))
                {
                    ArConUgUiDialogScaffold.CreateActionButton(list, "MailPlay_" + item.id,
                        HexLocalization.Get("mailbox.play"), () => Play(captured), metrics, inputScope);
                }
                if (!item.read)
                    host.StartCoroutine(CompetitionMailboxService.MarkReadRoutine(item));
            }
            closeButton = ArConUgUiDialogScaffold.CreateActionButton(list, "MailboxClose", HexLocalization.Get("dialog.close"), Hide, metrics, inputScope);
            inputScope.SetFirstFocus(closeButton);
        }

        private void Play(CompetitionMailboxService.MailboxItem item)
        {
            // Hide runs before Begin, so the overlay closes and the mailbox icon refreshes
            // whatever Begin returns.
            Hide();
            session.Begin(item);
        }
    }

    /// <summary>
    /// After a reconnect, when the user changed settings or games offline: send them to the account,
    /// or take the account's over this device's.
    /// </summary>
    public class OfflineSyncPromptPresenter
    {
        private readonly RectTransform parent;
        private readonly MonoBehaviour host;
        private readonly DispatcherScript disp;
        private GameObject root;
        private TextMeshProUGUI textLabel;
        private Button uploadButton, keepServerButton;
        private ArConDialogInputScope inputScope;
        /// <summary>
        /// ResolveRoutine sets this, and RunUntilResolved checks it each frame.
        /// </summary>
        private bool resolved;

        public OfflineSyncPromptPresenter(RectTransform parent, MonoBehaviour host, DispatcherScript disp)
        {
            this.parent = parent;
            this.host = host;
            this.disp = disp;
        }

        public bool IsVisible => root != null && root.activeSelf;

        public void EnsureBuilt()
        {
            if (root != null)
                return;
            DialogLayoutMetrics m = DialogLayoutMetrics.Compute(GameSettings.Standard().MinimalYXRatioPercent);
            RectTransform rt = ArConUgUiDialogScaffold.CreatePanelRoot(parent, "OfflineSyncPrompt");
            root = rt.gameObject;
            inputScope = ArConUgUiDialogScaffold.EnsureInputScope(rt);
            // Unlike the other dialogs here, no cancel action is set on this scope.
            RectTransform c = ArConUgUiDialogScaffold.CreateScrollArea(rt, m, "SyncScroll", true, inputScope).Content;
            textLabel = ArConUgUiDialogScaffold.CreateLabel(c, "SyncText", m);
            uploadButton = ArConUgUiDialogScaffold.CreateActionButton(c, "SyncUpload", () => Resolve(true), m, inputScope);
            keepServerButton = ArConUgUiDialogScaffold.CreateActionButton(c, "SyncKeepServer", () => Resolve(false), m, inputScope);
            inputScope.SetFirstFocus(uploadButton);
            root.SetActive(false);
        }

        /// <summary>
        /// The caller yields on this routine. It shows the prompt on top, waits frame by frame
        /// until a choice's routine has finished, and then hides the prompt.
        /// </summary>
        public IEnumerator RunUntilResolved()
        {
            EnsureBuilt();
            // The flag is reset on each run so that a repeated prompt waits again.
            resolved = false;
            textLabel.text = HexLocalization.Get("sync.prompt");
            ArConUgUiDialogScaffold.SetButtonLabel(uploadButton, HexLocalization.Get("sync.upload"));
            ArConUgUiDialogScaffold.SetButtonLabel(keepServerButton, HexLocalization.Get("sync.keep_server"));
            root.transform.SetAsLastSibling();
            root.SetActive(true);
            inputScope.Activate();
            while (!resolved)
                yield return null;
            inputScope.Deactivate();
            root.SetActive(false);
        }

        private void Resolve(bool upload)
        {
            // The work runs on the host because this class cannot start coroutines itself.
            host.StartCoroutine(ResolveRoutine(upload));
        }

        private IEnumerator ResolveRoutine(bool upload)
        {
            bool ok = false;
            if (upload)
                yield return UserPrefsSyncService.PushRoutine(disp.MyUserConf, r => ok = r);
            else
                yield return UserPrefsSyncService.PullRoutine(disp.MyUserConf, r => ok = r);
            // Only a successful pull reloads the local preferences and language. A push leaves
            // them as they are.
            if (!upload && ok)
                disp.ReloadLocalPrefsAndApplyLanguage();
            // The id is 0 when no user is set, so the offline cache is cleared only after a
            // success with a logged-in user.
            int userId = AuthSession.Instance.CurrentUser?.id ?? 0;
            if (ok && userId > 0)
                UserOfflinePrefsCache.Clear(userId);
            // The flag is set even when the push or pull fails, so the prompt closes in every
            // case.
            resolved = true;
        }
    }
}

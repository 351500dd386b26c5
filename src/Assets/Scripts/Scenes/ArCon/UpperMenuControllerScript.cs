/*
 * Builds and lays out the upper status bar under this object's "UpperPanel". It creates or reuses
 * icons, labels and buttons there and places each in a horizontal slot given as (start, end)
 * fractions of the panel width. Init must run first: it stores the dispatcher and the panel's
 * starting vertical anchors, which ApplyVirtualScreenLayout reuses whenever Update sees a new
 * screen size. RefreshLevelInfo pulls level, score and user name from the dispatcher's settings
 * and the auth state, then refreshes the online and mailbox icons. The click handlers choose which
 * controller object the dispatcher shows.
 */
using Assets.Scripts.Auth;
using Assets.Scripts.App;
using Assets.Scripts.Conf;
using Assets.Scripts.Util;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace Assets.Scripts.Scenes.ArCon {
    public class UpperMenuControllerScript : MonoBehaviour {
        /// <summary>
        /// Each slot holds the left anchor fraction in x and the right one in y, not a position.
        /// For example, OnlineSlot spans 0.5% to 5.5% of the panel width. Neighbouring slots share
        /// edges, so the online icon, level icon, level value and user name sit side by side.
        /// </summary>
        private static readonly Vector2 OnlineSlot = new Vector2(0.005f, 0.055f);
        private static readonly Vector2 LevelIconSlot = new Vector2(0.055f, 0.105f);
        private static readonly Vector2 LevelValueSlot = new Vector2(0.105f, 0.165f);
        private static readonly Vector2 UserSlot = new Vector2(0.165f, 0.42f);
        /// <summary>
        /// The action-button slots come from UpperMenuActionLayout, which UpperMenuScoreLayout also
        /// reads. The score value is therefore capped at the same x where the mailbox slot starts.
        /// </summary>
        private static readonly Vector2 MailboxSlot = UpperMenuActionLayout.MailboxSlot;

        private static readonly Vector2 LoginSlot = UpperMenuActionLayout.LoginSlot;

        private static readonly Vector2 SettingsSlot = UpperMenuActionLayout.SettingsSlot;
        private static readonly Vector2 MenuSlot = UpperMenuActionLayout.MenuSlot;

        [SerializeField] private Sprite onlineStatusOnlineSprite;
        [SerializeField] private Sprite onlineStatusOfflineSprite;
        [SerializeField] private Sprite levelIconSprite;
        [SerializeField] private Sprite scoreIconSprite;

        private DispatcherScript disp;
        private RectTransform upperPanelRect;
        private Image onlineStatusIcon;
        private Image mailboxIcon;
        private Button mailboxButton;
        private Image levelIcon;
        private Image scoreIcon;
        private TextMeshProUGUI levelValueLabel;
        private TextMeshProUGUI userLabel;
        private TextMeshProUGUI scoreValueLabel;
        /// <summary>
        /// These are the panel's vertical anchors as they were at Init. They are passed to every
        /// layout pass, so each resize starts from these values.
        /// </summary>
        private float originalAnchorMinY;
        private float originalAnchorMaxY;
        /// <summary>
        /// This is the screen size recorded at the last layout pass. Update compares it with the
        /// current size so it lays out again only after a change.
        /// </summary>
        private int lastScreenWidth;
        private int lastScreenHeight;

        public void Init(DispatcherScript disp) {
            this.disp = disp;

            GameObject upperPanelGO = HierarchyUtil.FindByNameInHierarchy(gameObject, "UpperPanel");
            if (upperPanelGO == null) {
                return;
            }
            upperPanelRect = upperPanelGO.GetComponent<RectTransform>();
            if (upperPanelRect == null) {
                return;
            }
            originalAnchorMinY = upperPanelRect.anchorMin.y;
            originalAnchorMaxY = upperPanelRect.anchorMax.y;

            ApplyVirtualScreenLayout();
            // Init returns early if the panel or its RectTransform is missing, and then nothing
            // below runs. The later steps depend on this order: elements are ensured first, then
            // laid out, then filled.
            WireUpperBarButton("SettingsButton", SettingsButtonClick);
            WireUpperBarButton("LoginProfileButton", LoginProfileButtonClick);
            EnsureOnlineStatusIcon(upperPanelGO);
            EnsureMailboxIcon(upperPanelGO);
            EnsureLevelIcon(upperPanelGO);
            EnsureScoreIcon(upperPanelGO);
            EnsureInfoLabels(upperPanelGO);
            LayoutScoreGroup();
            LayoutActionButtons();
            RefreshLevelInfo();
            RefreshOnlineStatusIcon();
            RefreshMailboxIcon();
        }

        public void RefreshLevelInfo() {
            // With no settings, no label changes, and the online and mailbox refreshes at the end
            // are skipped too.
            if (disp?.MyUserConf?.MyGameSettings == null) {
                return;
            }
            disp.MyUserConf.MyGameSettings.ApplyLevelDefaults();
            if (levelValueLabel != null) {
                levelValueLabel.text = HexLocalization.Format("menu.level", "level", disp.MyUserConf.MyGameSettings.CurrentGameLevel);
            }
            if (scoreValueLabel != null) {
                scoreValueLabel.text = HexLocalization.Format("menu.score", "score", disp.MyUserConf.MyGameSettings.TotalScore);
            }
            if (userLabel != null) {
                string text;
                FontStyles style;
                // The user counts as logged in only when an AuthSession instance exists and
                // reports IsLoggedIn. A null username comes through the null-conditional chain,
                // and Resolve turns it into the placeholder. For example, a logged-out user in
                // active anonymous mode gets the long anonymous name in italics.
                UpperMenuUserDisplay.Resolve(
                    AuthSession.Instance != null && AuthSession.Instance.IsLoggedIn,
                    AuthSession.Instance?.CurrentUser?.username,
                    AnonymousUserService.IsAnonymousActive(),
                    AnonymousUserService.LongName,
                    AnonymousUserService.ShortName,
                    out text,
                    out style);
                userLabel.fontStyle = style;
                userLabel.text = text;
            }
            // Refreshing the icons here lets one call from OnEnable update the whole bar.
            RefreshOnlineStatusIcon();
            RefreshMailboxIcon();
        }

        private void OnEnable() {
            // disp is null until Init runs, so an enable that comes before Init does nothing.
            if (disp != null) {
                RefreshLevelInfo();
            }
        }

        public void RefreshOnlineStatusIcon() {
            if (onlineStatusIcon == null) {
                return;
            }
            // The sprite follows connectivity. The icon hides when the chosen sprite is not
            // assigned in the inspector.
            onlineStatusIcon.sprite = GServerConnectivityService.IsOnline
                ? onlineStatusOnlineSprite
                : onlineStatusOfflineSprite;
            onlineStatusIcon.enabled = onlineStatusIcon.sprite != null;
        }

        public void RefreshMailboxIcon() {
            if (mailboxIcon == null) {
                return;
            }

            Sprite emptyMailbox = Resources.Load<Sprite>("UpperMenu/empty_mailbox_256x256");
            Sprite fullMailbox = Resources.Load<Sprite>("UpperMenu/full_mailbox_256x256");

            bool fullMailboxActive = CompetitionMailboxService.HasUnreadMailboxItems;
            mailboxIcon.sprite = fullMailboxActive ? fullMailbox : emptyMailbox;
            mailboxIcon.enabled = mailboxIcon.sprite != null;

            if (mailboxButton != null) {
                // The button is clickable only while online. This flag changes only on refresh,
                // which is why MailboxButtonClick checks connectivity again.
                mailboxButton.interactable = GServerConnectivityService.IsOnline;
            }
        }

        private void EnsureMailboxIcon(GameObject upperPanelGO) {
            // Transform.Find matches only direct children of the panel by name. Reusing an
            // existing child avoids adding a second mailbox on a later Init.
            Transform existing = upperPanelGO.transform.Find("MailboxButton");
            if (existing != null) {
                mailboxIcon = existing.GetComponent<Image>();
                mailboxButton = existing.GetComponent<Button>();
                if (mailboxIcon != null) {
                    mailboxIcon.preserveAspect = true;
                    mailboxIcon.useSpriteMesh = false;
                }
                // ApplyButtonSlot looks the button up by name under this object, not through
                // existing. It gives the button the full panel height.
                ApplyButtonSlot("MailboxButton", MailboxSlot);
                WireMailboxButton();
                return;
            }

            GameObject go = new GameObject(
                "MailboxButton",
                typeof(RectTransform),
                typeof(CanvasRenderer),
                typeof(Image),
                typeof(Button));
            // worldPositionStays is false, so the new object's anchors are read relative to the
            // panel.
            go.transform.SetParent(upperPanelGO.transform, false);
            mailboxIcon = go.GetComponent<Image>();
            mailboxIcon.preserveAspect = true;
            mailboxIcon.useSpriteMesh = false;
            mailboxButton = go.GetComponent<Button>();
            mailboxButton.targetGraphic = mailboxIcon;

            ApplyButtonSlot("MailboxButton", MailboxSlot);
            WireMailboxButton();
            RefreshMailboxIcon();
        }

        private void WireMailboxButton() {
            if (mailboxButton == null) {
                return;
            }
            // The runtime listeners are cleared before adding this one, so repeated Init calls
            // leave a single handler. Listeners set in the inspector are not removed.
            mailboxButton.onClick.RemoveAllListeners();
            mailboxButton.onClick.AddListener(MailboxButtonClick);
        }

        private void EnsureOnlineStatusIcon(GameObject upperPanelGO) {
            // A null sprite leaves the sprite to be chosen by RefreshOnlineStatusIcon.
            onlineStatusIcon = EnsureIcon(
                upperPanelGO,
                "OnlineStatusIcon",
                OnlineSlot,
                null);
        }

        private void EnsureLevelIcon(GameObject upperPanelGO) {
            levelIcon = EnsureIcon(
                upperPanelGO,
                "LevelIcon",
                LevelIconSlot,
                levelIconSprite);
        }

        private void EnsureScoreIcon(GameObject upperPanelGO) {
            // LayoutScoreGroup replaces this fixed slot with one computed from the panel width.
            scoreIcon = EnsureIcon(
                upperPanelGO,
                "ScoreIcon",
                new Vector2(0.50f, 0.55f),
                scoreIconSprite);
        }

        /// <summary>
        /// An existing child is reused and only its slot is reapplied. Its sprite is replaced only
        /// when a non-null one is given, so an authored sprite stays otherwise. A new icon ignores
        /// raycasts, so clicks pass through to whatever is beneath it.
        /// </summary>
        private Image EnsureIcon(GameObject upperPanelGO, string name, Vector2 xSlot, Sprite sprite) {
            Transform existing = upperPanelGO.transform.Find(name);
            if (existing != null) {
                Image image = existing.GetComponent<Image>();
                ApplyHorizontalSlot(existing.GetComponent<RectTransform>(), xSlot);
                if (sprite != null) {
                    image.sprite = sprite;
                    image.enabled = true;
                }
                return image;
            }

            GameObject go = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            go.transform.SetParent(upperPanelGO.transform, false);
            RectTransform rt = go.GetComponent<RectTransform>();
            ApplyHorizontalSlot(rt, xSlot);

            Image result = go.GetComponent<Image>();
            result.preserveAspect = true;
            result.raycastTarget = false;
            if (sprite != null) {
                result.sprite = sprite;
                result.enabled = true;
            }
            return result;
        }

        private void EnsureInfoLabels(GameObject upperPanelGO) {
            // The label is searched under the dispatcher's object and then renamed "UserInfo". A
            // later Init no longer finds it and keeps the userLabel reference it already has.
            GameObject legacyUser = HierarchyUtil.FindByNameInHierarchy(disp.gameObject, "LevelInfo");
            if (legacyUser != null) {
                userLabel = legacyUser.GetComponent<TextMeshProUGUI>();
                ApplyHorizontalSlot(legacyUser.GetComponent<RectTransform>(), UserSlot);
                ConfigureInfoLabel(userLabel, TextAlignmentOptions.Center);
                legacyUser.name = "UserInfo";
            }

            levelValueLabel = EnsureTmpLabel(upperPanelGO, "LevelValue", LevelValueSlot, TextAlignmentOptions.Left);
            // This slot is also replaced by LayoutScoreGroup.
            scoreValueLabel = EnsureTmpLabel(upperPanelGO, "ScoreValue", new Vector2(0.55f, 0.70f), TextAlignmentOptions.Left);
            if (userLabel != null) {
                // A new label may have no font. In that case it copies the user label's font and
                // shared material so all bar texts match.
                if (levelValueLabel != null && levelValueLabel.font == null) {
                    levelValueLabel.font = userLabel.font;
                    levelValueLabel.fontSharedMaterial = userLabel.fontSharedMaterial;
                }
                if (scoreValueLabel != null && scoreValueLabel.font == null) {
                    scoreValueLabel.font = userLabel.font;
                    scoreValueLabel.fontSharedMaterial = userLabel.fontSharedMaterial;
                }
            }
        }

        /// <summary>
        /// This follows the same reuse-or-create pattern as EnsureIcon. Both branches apply the
        /// shared label styling.
        /// </summary>
        private TextMeshProUGUI EnsureTmpLabel(GameObject upperPanelGO, string name, Vector2 xSlot, TextAlignmentOptions alignment) {
            Transform existing = upperPanelGO.transform.Find(name);
            if (existing != null) {
                TextMeshProUGUI label = existing.GetComponent<TextMeshProUGUI>();
                ApplyHorizontalSlot(existing.GetComponent<RectTransform>(), xSlot);
                ConfigureInfoLabel(label, alignment);
                return label;
            }

            GameObject go = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(TextMeshProUGUI));
            go.transform.SetParent(upperPanelGO.transform, false);
            RectTransform rt = go.GetComponent<RectTransform>();
            ApplyHorizontalSlot(rt, xSlot);

            TextMeshProUGUI result = go.GetComponent<TextMeshProUGUI>();
            ConfigureInfoLabel(result, alignment);
            return result;
        }

        private void LayoutScoreGroup() {
            if (upperPanelRect == null) {
                return;
            }
            float panelWidthPx = ResolveUpperPanelWidthPx();
            // Example with a 1080 px panel: startX = 0.5 + 20/1080 ≈ 0.5185, the icon ends at
            // about 0.5685, and the value ends at about 0.7085 unless the mailbox slot's start
            // caps it.
            UpperMenuScoreLayout.ComputeSlots(panelWidthPx, out Vector2 iconSlot, out Vector2 valueSlot);
            if (scoreIcon != null) {
                ApplyHorizontalSlot(scoreIcon.rectTransform, iconSlot);
            }
            if (scoreValueLabel != null) {
                ApplyHorizontalSlot(scoreValueLabel.rectTransform, valueSlot);
            }
        }

        private float ResolveUpperPanelWidthPx() {
            // Before the first layout pass the rect width can be 0. In that case the width is
            // estimated as the anchor span times the screen width, so anchors 0 to 1 on a 1920 px
            // screen give 1920. A result of exactly 1 makes ComputeSlots use its 1080 px fallback.
            float layoutWidth = upperPanelRect.rect.width;
            if (layoutWidth > 1f) {
                return layoutWidth;
            }
            float fraction = upperPanelRect.anchorMax.x - upperPanelRect.anchorMin.x;
            return Mathf.Max(1f, Screen.width * fraction);
        }

        private static void ConfigureInfoLabel(TextMeshProUGUI label, TextAlignmentOptions alignment) {
            if (label == null) {
                return;
            }
            label.raycastTarget = false;
            // Text auto-sizes between 5 and 72 and stays on one line, ending in an ellipsis. A
            // long name shrinks or is cut off rather than wrapping beyond the bar's height.
            label.enableAutoSizing = true;
            label.fontSizeMin = 5f;
            label.fontSizeMax = 72f;
            label.alignment = alignment;
            label.color = Color.white;
            label.textWrappingMode = TextWrappingModes.NoWrap;
            label.overflowMode = TextOverflowModes.Ellipsis;
        }

        private void LayoutActionButtons() {
            // Buttons that are not found are skipped silently.
            ApplyButtonSlot("MailboxButton", MailboxSlot);
            ApplyButtonSlot("LoginProfileButton", LoginSlot);
            ApplyButtonSlot("SettingsButton", SettingsSlot);
            ApplyButtonSlot("MenuButton", MenuSlot);
        }

        private void ApplyButtonSlot(string buttonName, Vector2 xSlot) {
            GameObject go = HierarchyUtil.FindByNameInHierarchy(gameObject, buttonName);
            if (go == null) {
                return;
            }
            RectTransform rt = go.GetComponent<RectTransform>();
            if (rt == null) {
                return;
            }
            // Buttons fill the full panel height, y from 0 to 1. Zeroing the offsets, position and
            // size makes the rect match its anchor box exactly.
            rt.anchorMin = new Vector2(xSlot.x, 0f);
            rt.anchorMax = new Vector2(xSlot.y, 1f);
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
            rt.anchoredPosition = Vector2.zero;
            rt.sizeDelta = Vector2.zero;
        }

        private static void ApplyHorizontalSlot(RectTransform rt, Vector2 xSlot) {
            if (rt == null) {
                return;
            }
            // An inset of 0.1 keeps icons and labels between 10% and 90% of the panel height,
            // which is 80% of the bar.
            const float insetY = 0.1f;
            rt.anchorMin = new Vector2(xSlot.x, insetY);
            rt.anchorMax = new Vector2(xSlot.y, 1f - insetY);
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
            rt.anchoredPosition = Vector2.zero;
            rt.sizeDelta = Vector2.zero;
        }

        private void WireUpperBarButton(string buttonName, UnityEngine.Events.UnityAction handler) {
            GameObject go = HierarchyUtil.FindByNameInHierarchy(gameObject, buttonName);
            if (go == null) {
                Debug.LogWarning($"UpperMenuController: button not found: {buttonName}");
                return;
            }
            Button btn = go.GetComponent<Button>();
            // A Button is added when the object has none. It uses the existing Image, if any, as
            // its target graphic for the visual transitions.
            if (btn == null) {
                btn = go.AddComponent<Button>();
                Image img = go.GetComponent<Image>();
                if (img != null) {
                    btn.targetGraphic = img;
                }
            }
            btn.onClick.RemoveAllListeners();
            btn.onClick.AddListener(handler);
        }

        private void Update() {
            // A null panel means Init did not finish, so no layout is attempted.
            if (upperPanelRect == null) {
                return;
            }
            if (Screen.width == lastScreenWidth && Screen.height == lastScreenHeight) {
                return;
            }
            ApplyVirtualScreenLayout();
        }

        private void ApplyVirtualScreenLayout() {
            // The size is recorded first, so Update sees this pass as current.
            lastScreenWidth = Screen.width;
            lastScreenHeight = Screen.height;
            float minimalYXRatioPercent = disp.MyUserConf.MyGameSettings.MinimalYXRatioPercent;
            // The panel's bounds are set from the original vertical anchors and the user's minimal
            // Y/X ratio. The score group is then recomputed because the panel width may have
            // changed.
            VirtualScreenUiLayout.ApplyHorizontalBounds(
                upperPanelRect,
                originalAnchorMinY,
                originalAnchorMaxY,
                minimalYXRatioPercent);
            LayoutScoreGroup();
        }

        public void MenuButtonClick() {
            // Each screen switch follows the same order: dismiss end-of-game UI, stop sound
            // effects, deactivate the other controllers, then activate the target. Only the target
            // of the four controller objects is left active.
            disp.DismissEndOfGameUi();
            disp.GameAudioSCR?.StopSfx();
            disp.GameControllerGO.SetActive(false);
            disp.SettingsControllerGO.SetActive(false);
            disp.LoginProfileControllerGO.SetActive(false);
            disp.MenuControllerGO.SetActive(true);
        }

        public void SettingsButtonClick() {
            disp.DismissEndOfGameUi();
            disp.GameAudioSCR?.StopSfx();
            disp.GameControllerGO.SetActive(false);
            disp.MenuControllerGO.SetActive(false);
            disp.LoginProfileControllerGO.SetActive(false);
            disp.SettingsControllerGO.SetActive(true);
            // This runs after activation. The null-conditional skips it when the dispatcher holds
            // no settings script.
            disp.SettingsControllerSCR?.ApplyLocalizedLabels();
        }

        public void LoginProfileButtonClick() {
            disp.DismissEndOfGameUi();
            disp.GameAudioSCR?.StopSfx();
            disp.GameControllerGO.SetActive(false);
            disp.MenuControllerGO.SetActive(false);
            disp.SettingsControllerGO.SetActive(false);
            disp.LoginProfileControllerGO.SetActive(true);
        }

        public void MailboxButtonClick() {
            // Connectivity is checked again because the button's interactable flag is updated only
            // on refresh.
            if (!GServerConnectivityService.IsOnline) {
                return;
            }
            disp.OpenCompetitionMailbox();
        }
    }
}

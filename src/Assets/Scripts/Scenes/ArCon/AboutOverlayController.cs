/*
 * Builds the About overlay once, on first need, under an overlay canvas on this object: a panel
 * holding a scroll area with a title, a wrapped body and a Close button. The panel stays hidden
 * until Show, which refreshes the localized texts before activating the panel and its input scope;
 * Hide deactivates them in reverse order, and the cancel action also hides. A second class builds
 * a semi-transparent tutorial text box in a strip near the top of a given parent, on its first
 * Show.
 */
using Assets.Scripts.Conf;
using Assets.Scripts.Scenes.ArCon.Ui;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Assets.Scripts.Scenes.ArCon
{
    /// <summary>The About overlay: AboutContentFormatter's title and body, and a Close button.</summary>
    public class AboutOverlayController : MonoBehaviour
    {
        private RectTransform panel;
        private TextMeshProUGUI titleLabel;
        private TextMeshProUGUI bodyLabel;
        private Button closeButton;
        private ArConDialogInputScope inputScope;

        public bool IsVisible => panel != null && panel.gameObject.activeSelf;

        public void EnsureBuilt(Transform dispatcherTransform)
        {
            // Later calls return here, so the overlay is built only once however often this is
            // called.
            if (panel != null)
                return;
            ArConUgUiDialogScaffold.EnsureOverlayCanvas(this, 260);
            DialogLayoutMetrics metrics = DialogLayoutMetrics.Compute(GameSettings.Standard().MinimalYXRatioPercent);
            panel = ArConUgUiDialogScaffold.CreatePanelRoot(transform, "AboutPanel");
            inputScope = ArConUgUiDialogScaffold.EnsureInputScope(panel);
            // Cancel inside the dialog closes it the same way the Close button does.
            inputScope.SetCancelAction(Hide);
            ArConUgUiDialogScaffold.ScrollAreaResult scroll = ArConUgUiDialogScaffold.CreateScrollArea(panel, metrics, "AboutScroll", true, inputScope);
            titleLabel = ArConUgUiDialogScaffold.CreateTitle(scroll.Content, "AboutTitle", "", metrics);
            bodyLabel = ArConUgUiDialogScaffold.CreateLabel(scroll.Content, "AboutBody", metrics);
            ArConUgUiStyles.SetWordWrapping(bodyLabel, true);
            closeButton = ArConUgUiDialogScaffold.CreateActionButton(scroll.Content, "AboutClose", Hide, metrics, inputScope);
            inputScope.SetFirstFocus(closeButton);
            // Texts are filled at build time so the panel is never empty; it then stays hidden
            // until Show.
            RefreshLocalizedLabels();
            panel.gameObject.SetActive(false);
        }

        /// <summary>
        /// Show and Hide need EnsureBuilt to have run; before that panel and inputScope are null
        /// and these calls throw.
        /// </summary>
        public void Show()
        {
            // Texts are rebuilt on every Show, so a language change made while the overlay was
            // hidden appears.
            RefreshLocalizedLabels();
            panel.gameObject.SetActive(true);
            inputScope.Activate();
        }

        public void Hide()
        {
            inputScope.Deactivate();
            panel.gameObject.SetActive(false);
        }

        public void RefreshLocalizedLabels()
        {
            // Before EnsureBuilt there are no labels, so a call does nothing.
            if (panel == null)
                return;
            titleLabel.text = AboutContentFormatter.BuildTitleText();
            bodyLabel.text = AboutContentFormatter.BuildBodyText();
            ArConUgUiDialogScaffold.SetButtonLabel(closeButton, HexLocalization.Get("dialog.close"));
        }
    }

    /// <summary>A text box over the game that explains the current tutorial step.</summary>
    public class TutorialOverlayPresenter
    {
        private readonly RectTransform parent;
        private GameObject root;
        private TextMeshProUGUI label;

        public TutorialOverlayPresenter(RectTransform parent)
        {
            this.parent = parent;
        }

        public bool IsVisible => root != null && root.activeSelf;
        public string Text => label != null ? label.text : "";

        public void EnsureBuilt()
        {
            if (root != null)
                return;
            DialogLayoutMetrics metrics = DialogLayoutMetrics.Compute(GameSettings.Standard().MinimalYXRatioPercent);
            root = new GameObject("TutorialOverlay", typeof(RectTransform));
            var rt = root.GetComponent<RectTransform>();
            rt.SetParent(parent, false);
            // The box spans 5% to 95% of the parent's width and 82% to 90% of its height. The zero
            // offsets make it fill exactly that strip near the top.
            rt.anchorMin = new Vector2(0.05f, 0.82f);
            rt.anchorMax = new Vector2(0.95f, 0.9f);
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
            ArConUgUiStyles.ApplySolidFill(root.AddComponent<Image>(), ArConUiTheme.PanelBackgroundSemiTransparent);
            label = ArConUgUiDialogScaffold.CreateLabel(rt, "TutorialText", metrics);
            ArConUgUiStyles.SetWordWrapping(label, true);
            root.SetActive(false);
        }

        public void Show(string text)
        {
            // Show builds the box on demand, so it can be the first call. A null text shows as
            // empty.
            EnsureBuilt();
            label.text = text ?? "";
            root.SetActive(true);
        }

        public void Hide()
        {
            // Calling Hide before anything was built is a no-op.
            if (root != null)
                root.SetActive(false);
        }
    }
}

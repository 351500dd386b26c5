/*
 * Builds a canvas overlay in code, once, with a bottom bar that holds two action buttons, and
 * shows or hides it on request. Init stores the two click actions, builds the UI and hides it.
 * Show lays the UI out for the current screen, enables the canvas and activates the input scope.
 * Hide turns off the canvas and the scope. Layout sizes come from DialogLayoutMetrics, computed
 * from the minimal Y/X ratio setting, and the same bar geometry is applied at build time and again
 * on every relayout. While the overlay is open, Update lays it out again whenever the screen size
 * differs from the size recorded at the last layout.
 */
using System;
using Assets.Scripts.Scenes.ArCon.Ui;
using Assets.Scripts.Util;
using UnityEngine;
using UnityEngine.UI;

namespace Assets.Scripts.Scenes.ArCon
{
    /// <summary>
    /// A visual copy of the end-of-game screen inside the dispatcher's virtual screen.
    /// The same buttons: "Save current solution" and "New game".
    /// The fields that enter or show the task, the solution and the guess are not shown.
    /// </summary>
    public class EndOfGameOverlayController : MonoBehaviour
    {
        private const string ContentRootName = "VirtualScreenEndOfGameContent";

        private Canvas overlayCanvas;
        private RectTransform contentRoot;
        private RectTransform bottomBar;
        private Button saveSolutionButton;
        private Button newGameButton;
        /// <summary>
        /// Guards BuildUiIfNeeded, so repeated Init or Show calls never create a second bar or a
        /// second pair of buttons.
        /// </summary>
        private bool uiBuilt;
        /// <summary>
        /// Set by Show and cleared by Hide. IsVisible reads it, and Update uses it to decide
        /// whether to track resolution changes.
        /// </summary>
        private bool isOpen;
        /// <summary>
        /// Screen size recorded by ApplyVirtualScreenLayout. Update compares against it, so each
        /// size change triggers one relayout.
        /// </summary>
        private int lastScreenWidth;
        private int lastScreenHeight;
        private DialogLayoutMetrics dialogMetrics;
        private ArConDialogInputScope inputScope;

        /// <summary>
        /// The button delegates read these fields at click time, so a later Init call swaps the
        /// actions without rebuilding the buttons.
        /// </summary>
        private Action onSaveSolutionClicked;
        private Action onNewGameClicked;

        public void Init(Action saveSolutionAction, Action newGameAction)
        {
            this.onSaveSolutionClicked = saveSolutionAction;
            this.onNewGameClicked = newGameAction;
            // The UI is built up front and then hidden, so the overlay stays invisible until Show.
            BuildUiIfNeeded();
            Hide();
        }

        public bool IsVisible => isOpen;

        public void Show()
        {
            BuildUiIfNeeded();
            // Layout runs before the canvas is enabled, so the first visible frame already uses
            // the current screen size and settings.
            ApplyVirtualScreenLayout();
            isOpen = true;
            if (overlayCanvas != null)
            {
                overlayCanvas.enabled = true;
            }
            // Show sets the GameObject active as well as enabling the canvas, while Hide turns off
            // only the canvas.
            gameObject.SetActive(true);
            RefreshLocalizedLabels();
            inputScope?.Activate();
        }

        /// <summary>
        /// Can be called from outside after a language change. Before the buttons exist it does
        /// nothing.
        /// </summary>
        public void RefreshLocalizedLabels()
        {
            if (saveSolutionButton != null)
            {
                ArConUgUiDialogScaffold.SetButtonLabel(saveSolutionButton, Assets.Scripts.Conf.HexLocalization.Get("overlay.save_solution"));
            }
            if (newGameButton != null)
            {
                ArConUgUiDialogScaffold.SetButtonLabel(newGameButton, Assets.Scripts.Conf.HexLocalization.Get("overlay.new_game"));
            }
        }

        public void Hide()
        {
            // The GameObject stays active, so Update keeps running while hidden but returns early
            // because isOpen is false.
            isOpen = false;
            inputScope?.Deactivate();
            if (overlayCanvas != null)
            {
                overlayCanvas.enabled = false;
            }
        }

        /// <summary>
        /// Hides the overlay if it was left inside the given dispatcher after a scene switch.
        /// Call it on dispose or when the screen is replaced.
        /// </summary>
        public static void HideHostedUnder(Transform dispatcherRoot)
        {
            if (dispatcherRoot == null)
            {
                return;
            }

            // Transform.Find without a slash checks only direct children, so the overlay's
            // GameObject must be named exactly EndOfGameOverlay and sit directly under the
            // dispatcher root.
            Transform overlayTransform = dispatcherRoot.Find("EndOfGameOverlay");
            if (overlayTransform == null)
            {
                return;
            }

            EndOfGameOverlayController overlay = overlayTransform.GetComponent<EndOfGameOverlayController>();
            // An overlay that is already hidden is left untouched.
            if (overlay != null && overlay.IsVisible)
            {
                overlay.Hide();
            }
        }

        private void BuildUiIfNeeded()
        {
            if (uiBuilt)
            {
                return;
            }

            // Sorting order 50 draws this canvas above canvases with a lower order.
            ArConUgUiDialogScaffold.EnsureOverlayCanvas(this, sortingOrder: 50);
            overlayCanvas = GetComponent<Canvas>();

            // The content root stretches over the whole parent with zero offsets.
            // ApplyVirtualScreenLayout later narrows it horizontally.
            GameObject contentGo = new GameObject(ContentRootName, typeof(RectTransform));
            contentRoot = contentGo.GetComponent<RectTransform>();
            contentRoot.SetParent(transform, false);
            contentRoot.anchorMin = Vector2.zero;
            contentRoot.anchorMax = Vector2.one;
            contentRoot.offsetMin = Vector2.zero;
            contentRoot.offsetMax = Vector2.zero;

            // The buttons created below register with this scope, which hangs on the content root.
            inputScope = ArConUgUiDialogScaffold.EnsureInputScope(contentRoot);
            // The end-of-game screen does not close with Back.
            inputScope.SetCancelAction(() => { });

            float minimalYx = GetMinimalYXRatioPercent();
            dialogMetrics = DialogLayoutMetrics.Compute(minimalYx);

            // Reserves room for two buttons and three spacing gaps. For example, with ButtonHeight
            // 80 and Spacing 12 the bar is 160 + 36 = 196 tall. ApplyVirtualScreenLayout repeats
            // this formula, so both places must change together.
            float barHeight = dialogMetrics.ButtonHeight * 2f + dialogMetrics.Spacing * 3f;
            GameObject barGo = new GameObject("BottomBar", typeof(RectTransform));
            bottomBar = barGo.GetComponent<RectTransform>();
            bottomBar.SetParent(contentRoot, false);
            // The bar spans the band's full width.
            bottomBar.anchorMin = new Vector2(0f, 0f);
            bottomBar.anchorMax = new Vector2(1f, 0f);
            // With bottom anchors and a bottom pivot, the bar is inset by the horizontal padding
            // on both sides and lifted PanelPaddingBottom above the bottom edge. Its top sits
            // barHeight higher.
            bottomBar.pivot = new Vector2(0.5f, 0f);
            bottomBar.offsetMin = new Vector2(dialogMetrics.PanelPaddingHorizontal, dialogMetrics.PanelPaddingBottom);
            bottomBar.offsetMax = new Vector2(-dialogMetrics.PanelPaddingHorizontal, dialogMetrics.PanelPaddingBottom + barHeight);

            Image barBg = barGo.AddComponent<Image>();
            ArConUgUiStyles.ApplySolidFill(barBg, ArConUiTheme.PanelBackgroundSemiTransparent);

            VerticalLayoutGroup vlg = barGo.AddComponent<VerticalLayoutGroup>();
            // One spacing serves as top padding and one goes between the buttons. The group sets
            // the buttons' widths but leaves their own heights.
            vlg.padding = new RectOffset(0, 0, Mathf.RoundToInt(dialogMetrics.Spacing), 0);
            vlg.spacing = dialogMetrics.Spacing;
            vlg.childAlignment = TextAnchor.MiddleCenter;
            vlg.childControlWidth = true;
            vlg.childControlHeight = false;
            vlg.childForceExpandWidth = true;
            vlg.childForceExpandHeight = false;

            // The save button is created first, so it sits above the new-game button in the
            // vertical layout and receives first focus below.
            saveSolutionButton = ArConUgUiDialogScaffold.CreateActionButton(
                bottomBar,
                "SaveSolution",
                Assets.Scripts.Conf.HexLocalization.Get("overlay.save_solution"),
                delegate { onSaveSolutionClicked?.Invoke(); },
                dialogMetrics,
                inputScope);

            newGameButton = ArConUgUiDialogScaffold.CreateActionButton(
                bottomBar,
                "NewGame",
                Assets.Scripts.Conf.HexLocalization.Get("overlay.new_game"),
                delegate { onNewGameClicked?.Invoke(); },
                dialogMetrics,
                inputScope);

            inputScope.SetFirstFocus(saveSolutionButton);

            RefreshLocalizedLabels();

            uiBuilt = true;
        }

        /// <summary>
        /// Falls back to the standard game settings when there is no user configuration or it has
        /// no game settings.
        /// </summary>
        private float GetMinimalYXRatioPercent()
        {
            Conf.UserConf userConf = Conf.UserConf.Instance;
            if (userConf?.MyGameSettings != null)
            {
                return userConf.MyGameSettings.MinimalYXRatioPercent;
            }

            return Conf.GameSettings.Standard().MinimalYXRatioPercent;
        }

        private void ApplyVirtualScreenLayout()
        {
            // Recording the size here keeps Update from relaying out again until the screen
            // actually changes.
            lastScreenWidth = Screen.width;
            lastScreenHeight = Screen.height;

            float minimalYx = GetMinimalYXRatioPercent();
            dialogMetrics = DialogLayoutMetrics.Compute(minimalYx);

            if (contentRoot != null)
            {
                // Bounds 0 to 1 together with minimalYx confine the content root horizontally to
                // the virtual screen area.
                VirtualScreenUiLayout.ApplyHorizontalBounds(contentRoot, 0f, 1f, minimalYx);
            }

            if (bottomBar != null)
            {
                // Same geometry as in BuildUiIfNeeded, recomputed from the fresh metrics and then
                // pushed to the buttons through ApplyDialogMetrics.
                float barHeight = dialogMetrics.ButtonHeight * 2f + dialogMetrics.Spacing * 3f;
                bottomBar.offsetMin = new Vector2(dialogMetrics.PanelPaddingHorizontal, dialogMetrics.PanelPaddingBottom);
                bottomBar.offsetMax = new Vector2(-dialogMetrics.PanelPaddingHorizontal, dialogMetrics.PanelPaddingBottom + barHeight);
                ArConUgUiDialogScaffold.ApplyDialogMetrics(bottomBar, dialogMetrics);
            }
        }

        /// <summary>Lays out the open overlay again when the screen resolution changes.</summary>
        private void Update()
        {
            if (!isOpen)
            {
                return;
            }

            if (Screen.width != lastScreenWidth || Screen.height != lastScreenHeight)
            {
                ApplyVirtualScreenLayout();
            }
        }
    }
}

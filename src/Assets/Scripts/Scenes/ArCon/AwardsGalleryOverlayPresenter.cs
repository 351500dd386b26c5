/*
 * Builds a hidden, full-screen panel under the given parent, containing a title, a scrolling list
 * and a close button, and shows and hides it on demand. EnsureBuilt builds the panel only once.
 * Show recomputes the dialog metrics, sets the localized title, rebuilds one row per cached entry
 * with a quantity above zero, and brings the panel to the front with its input scope active. Hide
 * deactivates the input scope and the panel, and both the close button and the cancel action call
 * it. The rows come from AwardsBarController.CachedEntries, so they reflect changes from
 * ApplyGrantedAward without a bar redraw.
 */
using Assets.Scripts.Conf;
using Assets.Scripts.Scenes.ArCon.Ui;
using Assets.Scripts.Util;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using static Assets.Scripts.Auth.CollectibleApi;

namespace Assets.Scripts.Scenes.ArCon
{
    /// <summary>
    /// Full-screen gallery of the held collectibles with their current quantity.
    /// </summary>
    public class AwardsGalleryOverlayPresenter
    {
        private readonly Transform parent;
        private readonly DispatcherScript disp;
        private readonly MonoBehaviour host;

        private GameObject root;
        private Transform listContent;
        private TextMeshProUGUI titleLabel;
        private DialogLayoutMetrics dialogMetrics;
        private ArConDialogInputScope inputScope;

        public AwardsGalleryOverlayPresenter(Transform parent, DispatcherScript dispatcher, MonoBehaviour host)
        {
            this.parent = parent;
            disp = dispatcher;
            this.host = host;
        }

        public void EnsureBuilt()
        {
            // Repeated calls do nothing once the root exists.
            if (root != null)
            {
                return;
            }

            root = BuildUi();
        }

        /// <summary>
        /// The metrics are recomputed on each show, so the spacing used at build time may differ.
        /// Like BuildUi, it falls back to the standard settings while none are loaded.
        /// </summary>
        public void Show()
        {
            EnsureBuilt();
            dialogMetrics = DialogLayoutMetrics.Compute(
                disp.MyUserConf?.MyGameSettings?.MinimalYXRatioPercent
                ?? Conf.GameSettings.Standard().MinimalYXRatioPercent);

            if (titleLabel != null)
            {
                titleLabel.text = HexLocalization.Get("awards.gallery_title");
            }

            RebuildList();
            // Activation comes after RebuildList, so the new rows appear together with the panel.
            root.SetActive(true);
            // Moving the panel to the last sibling draws it above the bar and any other roots on
            // the canvas.
            root.transform.SetAsLastSibling();
            inputScope?.Activate();
        }

        public void Hide()
        {
            if (root == null)
            {
                return;
            }

            // The input scope is released before the panel is hidden, which keeps input in step
            // with visibility.
            inputScope?.Deactivate();
            root.SetActive(false);
        }

        private void RebuildList()
        {
            if (listContent == null)
            {
                return;
            }

            for (var i = listContent.childCount - 1; i >= 0; i--)
            {
                // Old rows are destroyed at the end of the frame, so they never appear mixed with
                // the new rows on screen.
                Object.Destroy(listContent.GetChild(i).gameObject);
            }

            foreach (var entry in AwardsBarController.CachedEntries)
            {
                if (entry.quantity <= 0)
                {
                    continue;
                }

                CreateRow(entry);
            }
        }

        private void CreateRow(CollectibleEntry entry)
        {
            // Each row is an icon at least 36 square next to a label, in a row at least 40 high.
            var row = new GameObject($"AwardRow_{entry.code}", typeof(RectTransform));
            row.transform.SetParent(listContent, false);
            var rowLayout = row.AddComponent<HorizontalLayoutGroup>();
            rowLayout.spacing = 10f;
            rowLayout.childAlignment = TextAnchor.MiddleLeft;
            var rowLe = row.AddComponent<LayoutElement>();
            rowLe.minHeight = 40f;

            var iconGo = new GameObject("Icon", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            iconGo.transform.SetParent(row.transform, false);
            var iconLayout = iconGo.AddComponent<LayoutElement>();
            iconLayout.minWidth = 36f;
            iconLayout.minHeight = 36f;

            var icon = iconGo.GetComponent<Image>();
            icon.preserveAspect = true;
            icon.color = Color.white;
            icon.sprite = CollectibleImageCache.GetSprite(entry.image_url, entry.code, refreshed =>
            {
                // The check skips images that a later RebuildList has already destroyed.
                if (icon != null)
                {
                    icon.sprite = refreshed;
                }
            });

            var labelGo = new GameObject("Label", typeof(RectTransform), typeof(CanvasRenderer), typeof(TextMeshProUGUI));
            labelGo.transform.SetParent(row.transform, false);
            var label = labelGo.GetComponent<TextMeshProUGUI>();
            if (label.font == null && TMP_Settings.defaultFontAsset != null)
            {
                label.font = TMP_Settings.defaultFontAsset;
            }

            // For example, an entry named Gem with quantity 3 shows "Gem  x3", with two spaces
            // before the x.
            label.text = $"{entry.name}  x{entry.quantity}";
            // Auto-sizing shrinks long names down to 12 before they overflow, and text grows to at
            // most 28.
            label.enableAutoSizing = true;
            label.fontSizeMin = 12;
            label.fontSizeMax = 28;
            label.alignment = TextAlignmentOptions.Left;
            ArConUgUiStyles.ApplyBodyLabel(label);
        }

        private GameObject BuildUi()
        {
            dialogMetrics = DialogLayoutMetrics.Compute(
                disp.MyUserConf?.MyGameSettings?.MinimalYXRatioPercent
                ?? Conf.GameSettings.Standard().MinimalYXRatioPercent);
            // This name matches one that AwardsBarController.PlaceBelowOverlays keeps above the
            // bar.
            var rootGo = new GameObject("AwardsGalleryRoot", typeof(RectTransform));
            var rootRt = rootGo.GetComponent<RectTransform>();
            rootRt.SetParent(parent, false);
            StretchFullScreen(rootRt);

            inputScope = ArConDialogInputScope.Attach(rootRt);
            // The input scope's cancel action closes the gallery just like the close button does.
            inputScope.SetCancelAction(Hide);

            var bg = rootGo.AddComponent<Image>();
            ArConUgUiStyles.ApplySolidFill(bg, ArConUiTheme.PanelBackground);
            // The background takes raycasts, so clicks behind the open gallery do not reach the
            // bar.
            bg.raycastTarget = true;

            var outerLayout = rootGo.AddComponent<VerticalLayoutGroup>();
            outerLayout.padding = new RectOffset(16, 16, 16, 16);
            outerLayout.spacing = dialogMetrics.Spacing;
            outerLayout.childAlignment = TextAnchor.UpperCenter;
            outerLayout.childControlWidth = true;
            outerLayout.childControlHeight = true;
            outerLayout.childForceExpandWidth = true;
            outerLayout.childForceExpandHeight = false;

            var titleGo = new GameObject("Title", typeof(RectTransform));
            titleGo.transform.SetParent(rootGo.transform, false);
            var titleLe = titleGo.AddComponent<LayoutElement>();
            titleLe.minHeight = dialogMetrics.TitleRowHeight;
            // The title text stays empty until Show sets it.
            titleLabel = titleGo.AddComponent<TextMeshProUGUI>();
            titleLabel.fontSize = dialogMetrics.TitleFontSize;
            titleLabel.fontStyle = FontStyles.Bold;
            titleLabel.alignment = TextAlignmentOptions.Center;
            ArConUgUiStyles.ApplyTitleLabel(titleLabel);

            var scrollHostGo = new GameObject("ScrollHost", typeof(RectTransform));
            scrollHostGo.transform.SetParent(rootGo.transform, false);
            var scrollHostLe = scrollHostGo.AddComponent<LayoutElement>();
            // The scroll host takes all height left over by the title and the button, and never
            // drops below 30 height units.
            scrollHostLe.flexibleHeight = 1f;
            scrollHostLe.minHeight = dialogMetrics.HeightLayoutUnits(30f);
            var scrollArea = ArConUgUiDialogScaffold.CreateScrollArea(
                scrollHostGo.GetComponent<RectTransform>(),
                dialogMetrics,
                "AwardsScroll",
                true,
                inputScope);
            listContent = scrollArea.Content;

            ArConUgUiDialogScaffold.CreateActionButton(
                rootGo.transform,
                "CloseAwardsGallery",
                HexLocalization.Get("dialog.close"),
                Hide,
                dialogMetrics,
                inputScope);

            // Built inactive; only Show makes it visible.
            rootGo.SetActive(false);
            return rootGo;
        }

        private static void StretchFullScreen(RectTransform rt)
        {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
        }
    }
}

/*
 * Keeps a static, shared list of the player's collectibles and draws it as a clickable bar on the
 * upper menu's canvas, with one chip (an icon plus a count) for each entry whose quantity is above
 * zero. EnsureOn finds or creates the single bar and keeps it just below the overlay roots. Build
 * gives the bar its background, a click handler that opens the gallery, and a horizontal content
 * row. RefreshRoutine replaces the list from the server and redraws it, while ApplyGrantedAward
 * changes only the list. Whenever the screen size changes, the bar is laid out again and its chips
 * are rebuilt at sizes that AwardsBarLayout derives from the bar height.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using static Assets.Scripts.Auth.CollectibleApi;

namespace Assets.Scripts.Scenes.ArCon
{
    /// <summary>
    /// Horizontal bar between AwardsBarFromYPercent and AwardsBarToYPercent of virtual screen height.
    /// One entry per held collectible with quantity &gt; 0.
    /// </summary>
    public class AwardsBarController : MonoBehaviour
    {
        /// <summary>
        /// Shared by every bar and by the gallery presenter. Entries whose quantity is zero or less
        /// stay in the list but are never drawn.
        /// </summary>
        private static readonly List<CollectibleEntry> cachedEntries = new List<CollectibleEntry>();
        private static readonly Color CountTextColor = new Color(0.165f, 0.165f, 0.165f, 1f);

        private DispatcherScript disp;
        private RectTransform barRect;
        private RectTransform contentRect;
        private Button barButton;
        private AwardsGalleryOverlayPresenter gallery;

        private int lastScreenWidth;
        private int lastScreenHeight;

        public static IReadOnlyList<CollectibleEntry> CachedEntries => cachedEntries;

        internal static void ClearCachedEntriesForTests()
        {
            cachedEntries.Clear();
        }

        /// <summary>
        /// Returns null when there is no upper menu object or no rect can be found for its canvas.
        /// An existing bar is found even when it is inactive; it is moved to the canvas if needed
        /// and rebound.
        /// </summary>
        public static AwardsBarController EnsureOn(DispatcherScript dispatcher)
        {
            if (dispatcher?.UpperMenuControllerGO == null)
            {
                return null;
            }

            var canvasRt = FindMenuCanvasRect(dispatcher);
            if (canvasRt == null)
            {
                return null;
            }

            var existing = dispatcher.UpperMenuControllerGO.GetComponentInChildren<AwardsBarController>(true);
            if (existing != null)
            {
                if (existing.transform.parent != canvasRt)
                {
                    existing.transform.SetParent(canvasRt, false);
                }

                existing.Rebind(dispatcher);
                PlaceBelowOverlays(existing.transform, canvasRt);
                return existing;
            }

            // Layer 5 is Unity's built-in UI layer.
            var go = new GameObject("AwardsBar", typeof(RectTransform))
            {
                layer = 5
            };
            go.transform.SetParent(canvasRt, false);
            var controller = go.AddComponent<AwardsBarController>();
            // Build must run before the bar is used, because it sets barRect, contentRect and the
            // gallery.
            controller.Build(dispatcher);
            PlaceBelowOverlays(go.transform, canvasRt);
            return controller;
        }

        private static RectTransform FindMenuCanvasRect(DispatcherScript dispatcher)
        {
            // Inactive children are searched too. Without a Canvas it falls back to the menu's own
            // RectTransform, which can be null, and EnsureOn then gives up.
            var canvas = dispatcher.UpperMenuControllerGO.GetComponentInChildren<Canvas>(true);
            if (canvas != null)
            {
                return canvas.GetComponent<RectTransform>();
            }

            return dispatcher.UpperMenuControllerGO.GetComponent<RectTransform>();
        }

        public static void SetBarVisible(DispatcherScript dispatcher, bool visible)
        {
            // Because this goes through EnsureOn, hiding a bar that does not exist yet first
            // creates it.
            var bar = EnsureOn(dispatcher);
            if (bar != null)
            {
                bar.gameObject.SetActive(visible);
            }
        }

        /// <summary>
        /// Moves the bar to the end of the canvas, then keeps the overlay roots above it.
        /// </summary>
        public static void PlaceBelowOverlays(Transform bar, RectTransform canvasRt)
        {
            if (bar == null || canvasRt == null)
            {
                return;
            }

            bar.SetAsLastSibling();

            // Moving a child to the end shifts the later indices down by one, so the children are
            // taken in their order before any is moved.
            var children = new List<Transform>();
            for (var i = 0; i < canvasRt.childCount; i++)
            {
                children.Add(canvasRt.GetChild(i));
            }

            // Each matching root is moved to the end in turn, so the roots keep their relative
            // order and all end up after the bar. The names must match the roots' GameObject
            // names, such as the gallery's "AwardsGalleryRoot".
            foreach (var child in children)
            {
                if (child == null || child == bar)
                {
                    continue;
                }

                var name = child.name;
                if (name == "UiOverlayRoot" ||
                    name == "AwardsGalleryRoot" ||
                    name == "CompetitionMailboxRoot")
                {
                    child.SetAsLastSibling();
                }
            }
        }

        private void Build(DispatcherScript dispatcher)
        {
            disp = dispatcher;
            barRect = GetComponent<RectTransform>();
            // contentRect is still null here, so this call sets only the bar bounds; the padding
            // is applied once Content exists.
            ApplyLayout();

            var bg = gameObject.AddComponent<Image>();
            bg.color = new Color(0.75f, 1f, 0.75f, 0.92f);
            // Clips chips that run past the bar's width.
            gameObject.AddComponent<RectMask2D>();

            barButton = gameObject.AddComponent<Button>();
            barButton.targetGraphic = bg;
            // The whole bar is one button tinted through its background, so a click anywhere on it
            // opens the gallery.
            barButton.onClick.AddListener(OpenGallery);

            var contentGo = new GameObject("Content", typeof(RectTransform));
            contentGo.transform.SetParent(transform, false);
            contentRect = contentGo.GetComponent<RectTransform>();
            ApplyContentPadding();

            var hlg = contentGo.AddComponent<HorizontalLayoutGroup>();
            hlg.spacing = 10f;
            hlg.childAlignment = TextAnchor.MiddleLeft;
            // Force-expand is off, so each chip keeps the preferred width from its LayoutElement
            // instead of being stretched.
            hlg.childControlWidth = true;
            hlg.childControlHeight = true;
            hlg.childForceExpandWidth = false;
            hlg.childForceExpandHeight = false;
            hlg.padding = new RectOffset(4, 2, 0, 0);

            var canvasRt = FindMenuCanvasRect(dispatcher);
            // The gallery is built now, hidden, on the same canvas as the bar.
            gallery = new AwardsGalleryOverlayPresenter(canvasRt, dispatcher, this);
            gallery.EnsureBuilt();
        }

        public void Rebind(DispatcherScript dispatcher)
        {
            disp = dispatcher;
            // Rebind re-adds the mask if it is missing and lays the bar out again; the background,
            // content and gallery are left as they are.
            if (GetComponent<RectMask2D>() == null)
            {
                gameObject.AddComponent<RectMask2D>();
            }

            ApplyLayout();
        }

        private void Update()
        {
            // Layout waits until the user's game settings are loaded.
            if (barRect == null || disp?.MyUserConf?.MyGameSettings == null)
            {
                return;
            }

            // Relayout happens only when the screen size differs from the one that ApplyLayout
            // last recorded.
            if (Screen.width == lastScreenWidth && Screen.height == lastScreenHeight)
            {
                return;
            }

            ApplyLayout();
        }

        private void ApplyLayout()
        {
            if (barRect == null)
            {
                return;
            }

            // The size is recorded first, so Update does not run the layout again until the size
            // changes.
            lastScreenWidth = Screen.width;
            lastScreenHeight = Screen.height;

            var fromPct = Conf.GameSettings.AwardsBarFromYPercent / 100f;
            var toPct = Conf.GameSettings.AwardsBarToYPercent / 100f;
            var ratio = disp?.MyUserConf?.MyGameSettings?.MinimalYXRatioPercent
                ?? Conf.GameSettings.Standard().MinimalYXRatioPercent;

            Util.VirtualScreenUiLayout.ApplyHorizontalBounds(barRect, fromPct, toPct, ratio);
            ApplyContentPadding();
            if (contentRect != null)
            {
                // Chip sizes come from the bar height, so every relayout rebuilds the chips.
                RefreshDisplay();
            }
        }

        private void ApplyContentPadding()
        {
            if (contentRect == null)
            {
                return;
            }

            var barHeight = ResolveBarHeight();
            // For example, a bar 50 high gets a vertical pad of max(2, 4) = 4 and a side pad of
            // max(6, 6) = 6. A bar 20 high gets 2 and 6.
            var bottomPad = Mathf.Max(2f, barHeight * 0.08f);
            var sidePad = Mathf.Max(6f, barHeight * 0.12f);
            Stretch(contentRect, sidePad, bottomPad, sidePad, bottomPad);
        }

        private void OpenGallery()
        {
            gallery?.Show();
        }

        public static void ApplyGrantedAward(string collectibleCode, int grantedQuantity)
        {
            // An empty code or a quantity of zero or less is ignored.
            if (string.IsNullOrEmpty(collectibleCode) || grantedQuantity <= 0)
            {
                return;
            }

            CollectibleEntry existing = null;
            foreach (var entry in cachedEntries)
            {
                if (entry.code == collectibleCode)
                {
                    existing = entry;
                    break;
                }
            }

            // A code that is not yet held gets a new entry named by its code, with its other
            // fields left at their defaults.
            if (existing != null)
            {
                existing.quantity += grantedQuantity;
            }
            else
            {
                cachedEntries.Add(new CollectibleEntry
                {
                    code = collectibleCode,
                    name = collectibleCode,
                    quantity = grantedQuantity
                });
            }

            // Only the cache is changed; the bar shows the new award on its next RefreshDisplay.
            cachedEntries.Sort((a, b) => a.rating.CompareTo(b.rating));
        }

        public static IEnumerator RefreshRoutine(DispatcherScript dispatcher)
        {
            // While offline, both the cache and the bar stay unchanged.
            if (!Auth.GServerConnectivityService.IsOnline)
            {
                yield break;
            }

            if (!Auth.AuthSession.Instance.IsLoggedIn && !App.AnonymousUserService.IsAnonymousActive())
            {
                // With no signed-in or anonymous user, the cache is emptied and the bar is redrawn
                // empty.
                cachedEntries.Clear();
                EnsureOn(dispatcher)?.RefreshDisplay();
                yield break;
            }

            Auth.ApiResult result = null;
            List<CollectibleEntry> items = null;
            // The nested request runs to completion before the callback's values are read.
            yield return Auth.CollectibleApi.GetCollectibles((r, list) =>
            {
                result = r;
                items = list;
            });

            // A failed request keeps the previous entries, but the bar is still redrawn.
            if (result != null && result.Success && items != null)
            {
                cachedEntries.Clear();
                cachedEntries.AddRange(items);
            }

            EnsureOn(dispatcher)?.RefreshDisplay();
        }

        public void RefreshDisplay()
        {
            if (contentRect == null)
            {
                return;
            }

            // Redrawing also reactivates a bar that SetBarVisible hid.
            gameObject.SetActive(true);
            for (var i = contentRect.childCount - 1; i >= 0; i--)
            {
                // Destroy takes effect at the end of the frame, so the old chips are gone before
                // the next frame is drawn.
                Destroy(contentRect.GetChild(i).gameObject);
            }

            foreach (var entry in cachedEntries)
            {
                if (entry.quantity <= 0)
                {
                    continue;
                }

                CreateAwardChip(entry);
            }
        }

        private void CreateAwardChip(CollectibleEntry entry)
        {
            // Sizes follow the current bar height, or the computed height before the first layout
            // pass.
            var barHeight = ResolveBarHeight();
            var iconSize = AwardsBarLayout.IconSize(barHeight);
            var countFontSize = AwardsBarLayout.CountFontSize(barHeight);
            var countWidth = Mathf.Max(countFontSize * 0.8f, countFontSize);

            var chip = new GameObject($"Award_{entry.code}", typeof(RectTransform));
            chip.transform.SetParent(contentRect, false);

            var chipLayout = chip.AddComponent<HorizontalLayoutGroup>();
            chipLayout.spacing = Mathf.Max(4f, iconSize * 0.08f);
            chipLayout.childAlignment = TextAnchor.MiddleLeft;
            chipLayout.childControlWidth = true;
            chipLayout.childControlHeight = true;
            chipLayout.childForceExpandWidth = false;
            chipLayout.childForceExpandHeight = false;

            var chipLe = chip.AddComponent<LayoutElement>();
            // For example, with a 41 icon, a count font of 30 and a spacing of max(4, 3.28) = 4,
            // the chip is 41 + 30 + 4 = 75 wide.
            chipLe.minWidth = iconSize + countWidth + chipLayout.spacing;
            chipLe.preferredWidth = iconSize + countWidth + chipLayout.spacing;
            chipLe.minHeight = iconSize;
            chipLe.preferredHeight = iconSize;
            chipLe.flexibleHeight = 0f;

            var iconGo = new GameObject("Icon", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            iconGo.transform.SetParent(chip.transform, false);
            var iconRt = iconGo.GetComponent<RectTransform>();
            iconRt.anchorMin = new Vector2(0.5f, 0.5f);
            iconRt.anchorMax = new Vector2(0.5f, 0.5f);
            iconRt.pivot = new Vector2(0.5f, 0.5f);
            iconRt.sizeDelta = new Vector2(iconSize, iconSize);
            var iconLayout = iconGo.AddComponent<LayoutElement>();
            iconLayout.minWidth = iconSize;
            iconLayout.minHeight = iconSize;
            iconLayout.preferredWidth = iconSize;
            iconLayout.preferredHeight = iconSize;
            iconLayout.flexibleWidth = 0f;
            iconLayout.flexibleHeight = 0f;

            var icon = iconGo.GetComponent<Image>();
            icon.preserveAspect = true;
            icon.raycastTarget = false;
            icon.color = Color.white;
            icon.sprite = CollectibleImageCache.GetSprite(entry.image_url, entry.code, refreshed =>
            {
                // Unity's null check is also true for a destroyed Image, so an image that loads
                // after a redraw is dropped.
                if (icon == null)
                {
                    return;
                }

                icon.sprite = refreshed;
                iconRt.sizeDelta = new Vector2(iconSize, iconSize);
            });

            var countGo = new GameObject("Count", typeof(RectTransform), typeof(CanvasRenderer), typeof(TextMeshProUGUI));
            countGo.transform.SetParent(chip.transform, false);
            var countLayout = countGo.AddComponent<LayoutElement>();
            countLayout.minWidth = countWidth;
            countLayout.preferredWidth = countWidth;
            countLayout.minHeight = iconSize;
            countLayout.preferredHeight = iconSize;
            countLayout.flexibleWidth = 0f;
            countLayout.flexibleHeight = 0f;

            var count = countGo.GetComponent<TextMeshProUGUI>();
            // A freshly added text component may have no font, so the TMP default is used.
            if (count.font == null && TMP_Settings.defaultFontAsset != null)
            {
                count.font = TMP_Settings.defaultFontAsset;
            }

            count.text = entry.quantity.ToString();
            count.color = CountTextColor;
            // Auto-sizing is off and the min and max match, so the count always renders at exactly
            // countFontSize.
            count.enableAutoSizing = false;
            count.fontSize = countFontSize;
            count.fontSizeMin = countFontSize;
            count.fontSizeMax = countFontSize;
            count.alignment = TextAlignmentOptions.Left;
            count.raycastTarget = false;
        }

        private float ResolveBarHeight()
        {
            // Before the first layout pass the rect height can be 0. Below 1, the height is
            // computed from the virtual screen instead.
            var h = barRect != null ? barRect.rect.height : 0f;
            if (h >= 1f)
            {
                return h;
            }

            var ratio = disp?.MyUserConf?.MyGameSettings?.MinimalYXRatioPercent
                ?? Conf.GameSettings.Standard().MinimalYXRatioPercent;
            var virtualSize = Util.VirtualScreen.ComputeCurrent(ratio);
            return AwardsBarLayout.BarHeightFromVirtualScreen(virtualSize.Height);
        }

        /// <summary>
        /// Anchors the rect to fill its parent, inset by the given margins.
        /// </summary>
        private static void Stretch(RectTransform rt, float left, float bottom, float right, float top)
        {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = new Vector2(left, bottom);
            rt.offsetMax = new Vector2(-right, -top);
        }
    }

    /// <summary>
    /// Turns the configured bar band and the bar height into chip sizes; each result is clamped
    /// through a floor of 1.
    /// </summary>
    public static class AwardsBarLayout
    {
        public const float IconHeightFraction = 0.82f;

        public static float BarHeightFromVirtualScreen(float virtualScreenHeight)
        {
            var bandPercent = Conf.GameSettings.AwardsBarToYPercent
                              - Conf.GameSettings.AwardsBarFromYPercent;
            // For example, a band from 90 to 95 percent on a virtual screen 1000 high gives 1000 *
            // 5 / 100 = 50.
            return Mathf.Max(1f, virtualScreenHeight * bandPercent / 100f);
        }

        public static float IconSize(float barHeight)
        {
            // A 50-high bar gives an icon of 41.
            return Mathf.Max(1f, barHeight) * IconHeightFraction;
        }

        public static float CountFontSize(float barHeight)
        {
            var maxFont = GameMessageBarTextFit.ScaledFontSizeMax();
            var h = Mathf.Max(1f, barHeight);
            // A 50-high bar gives 45, unless the message bar's scaled maximum font is smaller.
            return Mathf.Min(maxFont, h * 0.9f);
        }
    }
}

/*
 * Builds a scrollable tree list under a given content RectTransform, recreating one row GameObject
 * for each visible node every time Rebuild runs. Rows come from UserGamesTreeFlatRows.Build, fed
 * with the store and the set of expanded folder paths. Selection and expansion are kept as path
 * strings, so they survive each rebuild. Row clicks, expand-button clicks and arrow keys update
 * that state, raise SelectionChanged or ExpandToggled, then rebuild from the store last passed to
 * Rebuild.
 */
using Assets.Scripts.Conf;
using Assets.Scripts.Scenes.ArCon.Ui;
using System;
using System.Collections.Generic;

using TMPro;

using UnityEngine;

using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Assets.Scripts.Scenes.ArCon
{
    /// <summary>Scrollable user games tree.</summary>
    public sealed class UserGamesTreeListView
    {
        /// <summary>
        /// Added once per depth level to a base left pad of 8, so a row at depth 2 starts its
        /// content at 8 + 2 * 16 = 40.
        /// </summary>
        private const float DepthIndent = 16f;
        /// <summary>
        /// The expand button is at least 28 wide and otherwise 55% of the row height: a 40 row
        /// gives 22, clamped to 28, and an 80 row gives 44.
        /// </summary>
        private static float ExpandButtonWidthForRow(float rowHeight) => Mathf.Max(28f, rowHeight * 0.55f);

        private readonly RectTransform content;
        private readonly ScrollRect scrollRect;
        /// <summary>
        /// Keyed by node FullPath, and the path "TetCreator" starts out expanded.
        /// </summary>
        private readonly HashSet<string> expandedFolders = new HashSet<string> { "TetCreator" };
        /// <summary>
        /// This may name a node hidden inside a collapsed folder, in which case FindSelectedIndex
        /// reports -1.
        /// </summary>
        private string selectedPath;
        /// <summary>
        /// Every click and key handler rebuilds from this store; it stays null until Rebuild is
        /// called, so TryHandleDirectionalKey returns false until then.
        /// </summary>
        private StringStore currentStore;

        /// <summary>Row height / font size; derived from the Standard() settings when not set.</summary>
        private Ui.DialogLayoutMetrics layoutMetrics;

        /// <summary>
        /// Raised after selectedPath is updated and before the list is rebuilt.
        /// </summary>
        public event Action<NodeInfo> SelectionChanged;
        /// <summary>
        /// Raised after expandedFolders has changed and before the list is rebuilt.
        /// </summary>
        public event Action<NodeInfo> ExpandToggled;

        /// <summary>
        /// A null scroll only skips the scroll reset, while a null listContent makes Rebuild and
        /// ClearRows do nothing.
        /// </summary>
        public UserGamesTreeListView(RectTransform listContent, ScrollRect scroll = null)
        {
            content = listContent;
            scrollRect = scroll;
        }

        /// <summary>
        /// A TreeRowHeight or TreeFontSize of zero or less makes Rebuild compute that value itself.
        /// </summary>
        public void SetLayoutMetrics(Ui.DialogLayoutMetrics metrics) => layoutMetrics = metrics;

        public string SelectedPath => selectedPath;

        /// <summary>KeyCode.UpArrow / DownArrow / left(collapse) / right(expand)</summary>
        public bool TryHandleDirectionalKey(KeyCode key)
        {
            if (currentStore == null) return false;
            // The flat rows are recomputed here rather than cached, so the indices follow the
            // current expanded set.
            var rows = UserGamesTreeFlatRows.Build(currentStore, expandedFolders);
            if (rows.Count == 0) return false;
            int idx = FindSelectedIndex(rows);
            // With no selection, or a selection that is not visible, the first row counts as
            // current, so Down selects the second row and Up returns false.
            if (idx < 0) idx = 0;

            switch (key)
            {
                case KeyCode.UpArrow:
                    // Returning false at either end leaves the key for the caller to handle.
                    if (idx <= 0) return false;
                    SelectRow(rows[idx - 1]);
                    return true;
                case KeyCode.DownArrow:
                    if (idx >= rows.Count - 1) return false;
                    SelectRow(rows[idx + 1]);
                    return true;
                case KeyCode.LeftArrow:
                {
                    var row = rows[idx];
                    // Left only collapses an expanded folder; on a leaf or a collapsed folder it
                    // does not move to the parent and returns false.
                    if (row.CanExpand && row.IsExpanded)
                    {
                        expandedFolders.Remove(row.Node.FullPath);
                        ExpandToggled?.Invoke(row.Node);
                        Rebuild(currentStore);
                        return true;
                    }
                    return false;
                }
                case KeyCode.RightArrow:
                {
                    var row = rows[idx];
                    if (row.CanExpand && !row.IsExpanded)
                    {
                        expandedFolders.Add(row.Node.FullPath);
                        ExpandToggled?.Invoke(row.Node);
                        Rebuild(currentStore);
                        return true;
                    }
                    return false;
                }
                default:
                    return false;
            }
        }

        /// <summary>
        /// Linear search by path; returns -1 for a null or empty selection, or when the selected
        /// node is not among the visible rows.
        /// </summary>
        private int FindSelectedIndex(List<TreeFlatRow> rows)
        {
            if (string.IsNullOrEmpty(selectedPath)) return -1;
            for (int i = 0; i < rows.Count; i++)
            {
                if (rows[i].Node.FullPath == selectedPath) return i;
            }
            return -1;
        }

        /// <summary>
        /// Arrow-key selection follows the same steps as the row click listener in CreateRow.
        /// </summary>
        private void SelectRow(TreeFlatRow row)
        {
            selectedPath = row.Node.FullPath;
            SelectionChanged?.Invoke(row.Node);
            Rebuild(currentStore);
        }

        /// <summary>
        /// The list is not rebuilt here, so the highlight changes only on the next Rebuild.
        /// </summary>
        public void SetSelectedPath(string path)
        {
            selectedPath = path;
        }

        /// <summary>
        /// The path is only added to the set; the tree shows it expanded after the next Rebuild.
        /// </summary>
        public void EnsureRootExpanded()
        {
            expandedFolders.Add("TetCreator");
        }

        public void Rebuild(StringStore store)
        {
            currentStore = store;
            // Old rows are cleared before the null check, so passing a null store empties the
            // list.
            ClearRows();
            if (store == null || content == null) return;

            // Without an explicit height, the value is derived from the standard settings' minimal
            // Y/X ratio, and the font size then follows from that height.
            float rowHeight = layoutMetrics.TreeRowHeight > 0f
                ? layoutMetrics.TreeRowHeight
                : MobileUiFontScale.ScaledTreeRowHeight(Ui.DialogLayoutMetrics.Compute(GameSettings.Standard().MinimalYXRatioPercent));
            float fontSize = layoutMetrics.TreeFontSize > 0f
                ? layoutMetrics.TreeFontSize
                : MobileUiFontScale.FontSizeFromControlHeight(rowHeight);
            var rows = UserGamesTreeFlatRows.Build(store, expandedFolders);
            foreach (var row in rows)
            {
                CreateRow(row, rowHeight, fontSize);
            }

            // An empty tree still keeps the height of one row: with 0 rows and a height of 36, the
            // content is 36 tall.
            float totalHeight = Mathf.Max(rows.Count, 1) * rowHeight;
            content.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, totalHeight);
            LayoutRebuilder.ForceRebuildLayoutImmediate(content);
            if (scrollRect != null)
            {
                // A value of 1 is the top, so every rebuild, including those after a click or key,
                // scrolls the list back to the top.
                scrollRect.verticalNormalizedPosition = 1f;
            }
            Canvas.ForceUpdateCanvases();
        }

        private void CreateRow(TreeFlatRow row, float rowHeight, float fontSize)
        {
            float leftPad = 8f + row.Depth * DepthIndent;
            var go = new GameObject("TreeRow_" + row.Node.Name, typeof(RectTransform));
            go.transform.SetParent(content, false);
            var layout = go.AddComponent<LayoutElement>();
            layout.minHeight = rowHeight;
            layout.preferredHeight = rowHeight;

            var bg = go.AddComponent<Image>();
            // The selected row gets the border colour at 0.65 alpha, while the other rows get the
            // opaque field background.
            bool isSelected = !string.IsNullOrEmpty(selectedPath) && selectedPath == row.Node.FullPath;
            ArConUgUiStyles.ApplySolidFill(bg, isSelected
                ? new Color(ArConUiStyleProvider.Current.FieldBorder.r, ArConUiStyleProvider.Current.FieldBorder.g, ArConUiStyleProvider.Current.FieldBorder.b, 0.65f)
                : new Color(ArConUiStyleProvider.Current.FieldBackground.r, ArConUiStyleProvider.Current.FieldBackground.g, ArConUiStyleProvider.Current.FieldBackground.b, 1f));
            var rowButton = go.AddComponent<Button>();
            rowButton.targetGraphic = bg;
            var rowColors = rowButton.colors;
            // The tint multiplies the fill, so the normal and selected states tint with white and
            // keep the fill colour; a clicked button does not keep a highlight that hides the
            // selected-row tint.
            rowColors.normalColor = Color.white;
            rowColors.highlightedColor = new Color(ArConUiStyleProvider.Current.FieldBorder.r, ArConUiStyleProvider.Current.FieldBorder.g, ArConUiStyleProvider.Current.FieldBorder.b, 0.45f);
            rowColors.pressedColor = rowColors.highlightedColor;
            rowColors.selectedColor = Color.white;
            rowButton.colors = rowColors;

            // The label starts past the expand-button slot even on rows without a button, so leaf
            // names line up with folder names at the same depth.
            float labelLeft = leftPad + ExpandButtonWidthForRow(rowHeight);
            var labelObj = new GameObject("Label", typeof(RectTransform));
            labelObj.transform.SetParent(go.transform, false);
            var labelRect = labelObj.GetComponent<RectTransform>();
            labelRect.anchorMin = Vector2.zero;
            labelRect.anchorMax = Vector2.one;
            labelRect.offsetMin = new Vector2(labelLeft, 4f);
            labelRect.offsetMax = new Vector2(-6f, -4f);

            var label = labelObj.AddComponent<TextMeshProUGUI>();
            label.text = row.Node.Name;
            label.alignment = TextAlignmentOptions.MidlineLeft;
            label.fontStyle = row.Node.IsFolder ? FontStyles.Bold : FontStyles.Normal;
            ArConUgUiStyles.SetWordWrapping(label, false);
            // The label ignores raycasts so that clicks on the text reach the row button
            // underneath.
            label.raycastTarget = false;
            MobileUiFontScale.ApplyTmpLabel(label, fontSize, ArConUiStyleProvider.Current.BodyText);

            var capturedNode = row.Node;
            rowButton.onClick.AddListener(() =>
            {
                selectedPath = capturedNode.FullPath;
                SelectionChanged?.Invoke(capturedNode);
                Rebuild(currentStore);
            });

            // The button is added after the label, so as a later sibling it draws on top and
            // receives the clicks.
            if (row.CanExpand)
            {
                CreateExpandButton(go.transform, row, rowHeight, fontSize, leftPad);
            }
        }

        private void CreateExpandButton(Transform parent, TreeFlatRow row, float rowHeight, float fontSize, float leftPad)
        {
            var btnObj = new GameObject("Expand", typeof(RectTransform));
            btnObj.transform.SetParent(parent, false);
            var btnRect = btnObj.GetComponent<RectTransform>();
            // Anchored to the left edge and stretched over the full row height; the width comes
            // from ExpandButtonWidthForRow and the x position from the row's indent.
            btnRect.anchorMin = new Vector2(0f, 0f);
            btnRect.anchorMax = new Vector2(0f, 1f);
            btnRect.pivot = new Vector2(0f, 0.5f);
            btnRect.sizeDelta = new Vector2(ExpandButtonWidthForRow(rowHeight), 0f);
            btnRect.anchoredPosition = new Vector2(leftPad, 0f);

            var img = btnObj.AddComponent<Image>();
            ArConUgUiStyles.ApplySolidFill(img, ArConUiStyleProvider.Current.FieldBorder);
            var button = btnObj.AddComponent<Button>();
            button.targetGraphic = img;

            var txtObj = new GameObject("Text", typeof(RectTransform));
            txtObj.transform.SetParent(btnObj.transform, false);
            var txtRect = txtObj.GetComponent<RectTransform>();
            txtRect.anchorMin = Vector2.zero;
            txtRect.anchorMax = Vector2.one;
            txtRect.offsetMin = Vector2.zero;
            txtRect.offsetMax = Vector2.zero;
            var txt = txtObj.AddComponent<TextMeshProUGUI>();
            // The glyph reflects the expansion state when the row was built, and every toggle
            // rebuilds the row to match.
            txt.text = row.IsExpanded ? "−" : "+";
            txt.alignment = TextAlignmentOptions.Center;
            txt.raycastTarget = false;
            MobileUiFontScale.ApplyTmpLabel(txt, fontSize, ArConUiStyleProvider.Current.BodyText);

            var capturedNode = row.Node;
            button.onClick.AddListener(() =>
            {
                // The toggle checks the live set rather than row.IsExpanded, so it acts on the
                // current state.
                if (expandedFolders.Contains(capturedNode.FullPath))
                {
                    expandedFolders.Remove(capturedNode.FullPath);
                }
                else
                {
                    expandedFolders.Add(capturedNode.FullPath);
                }
                ExpandToggled?.Invoke(capturedNode);
                Rebuild(currentStore);
            });
        }

        private void ClearRows()
        {
            if (content == null) return;
            // Iterating backwards keeps the indices valid, because DestroyImmediate detaches each
            // child at once and shrinks childCount.
            for (int i = content.childCount - 1; i >= 0; i--)
            {
                var child = content.GetChild(i);
                if (child == null) continue;
                // Immediate destruction removes the old rows before the new ones are laid out in
                // the same Rebuild call, so they do not add to the layout.
                UnityEngine.Object.DestroyImmediate(child.gameObject);
            }
        }
    }
}

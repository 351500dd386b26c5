using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Assets.Scripts.Scenes.ArCon.Ui
{
    /// <summary>Font sizes of the UI, scaled for the screen's density.</summary>
    public static class MobileUiFontScale
    {
        /// <summary>A size given for a 160 DPI screen, scaled for this one.</summary>
        public static float ScaledTmpFontSize(float baseSize) => baseSize * MobileUiDpiScale.ComputeScale();

        /// <summary>The font size that fits a control of that height.</summary>
        public static float FontSizeFromControlHeight(float controlHeight) => Mathf.Max(8f, controlHeight * 0.55f);

        public static float ScaledTreeRowHeight(DialogLayoutMetrics metrics) => metrics.TreeRowHeight;

        public static void ApplyTmpLabel(TMP_Text label, DialogLayoutMetrics metrics, Color color) => ApplyTmpLabel(label, metrics.BodyFontSize, color);

        public static void ApplyTmpLabel(TMP_Text label, float fontSize, Color color)
        {
            if (label == null)
                return;
            label.enableAutoSizing = false;
            label.fontSize = fontSize;
            label.color = color;
        }

        /// <summary>Sizes a button's label for a menu action button (of the given metrics, or the standard ones).</summary>
        public static void ApplyMenuActionButton(Button button, DialogLayoutMetrics? metrics = null)
        {
            if (button == null)
                return;
            DialogLayoutMetrics m = metrics ?? DialogLayoutMetrics.Compute(Conf.GameSettings.Standard().MinimalYXRatioPercent);
            TMP_Text label = button.GetComponentInChildren<TMP_Text>(true);
            if (label != null)
            {
                label.fontSize = FontSizeFromControlHeight(m.ButtonHeight);
                label.color = ArConUiTheme.ButtonText;
            }
            ArConUgUiStyles.ApplySolidFill(button.targetGraphic as Image, ArConUiTheme.ButtonBackground);
        }
    }
}

namespace Assets.Scripts.Scenes.ArCon
{
    /// <summary>Font sizes and widths of the game's message bar and its representation widgets.</summary>
    public static class GameMessageBarTextFit
    {
        public const float BaseFontSizeMin = 12f;
        public const float BaseFontSizeMax = 22f;

        public static float ScaledFontSizeMax() => Ui.MobileUiFontScale.ScaledTmpFontSize(BaseFontSizeMax);
        public static float ScaledFontSizeMin() => Ui.MobileUiFontScale.ScaledTmpFontSize(BaseFontSizeMin);

        public static void ApplyAutoSizeRange(TMP_Text label)
        {
            if (label == null)
                return;
            label.enableAutoSizing = true;
            label.fontSizeMin = ScaledFontSizeMin();
            label.fontSizeMax = ScaledFontSizeMax();
        }

        /// <summary>Fixes the size at the smallest, for text that scrolls instead of shrinking.</summary>
        public static void LockToMinFontSize(TMP_Text label)
        {
            if (label == null)
                return;
            label.enableAutoSizing = false;
            label.fontSize = ScaledFontSizeMin();
        }

        public static bool NeedsHorizontalScroll(float preferredWidth, float availableWidth, float tolerance)
            => preferredWidth > availableWidth + tolerance;

        public static float RepresentationCodeFontSize() => Ui.MobileUiFontScale.ScaledTmpFontSize(16f);
        public static float RepresentationTooltipFontSize() => Ui.MobileUiFontScale.ScaledTmpFontSize(14f);
        public static float RepresentationDropdownItemHeight(float fontSize) => fontSize * 1.8f;
        public static float RepresentationTooltipMaxWidth(float appWidth) => Mathf.Max(100f, appWidth * 0.8f);
    }

    /// <summary>The upper menu's action buttons, as (from, to) fractions of its width.</summary>
    public static class UpperMenuActionLayout
    {
        public static readonly Vector2 MailboxSlot = new Vector2(0.72f, 0.79f);
        public static readonly Vector2 LoginSlot = new Vector2(0.79f, 0.86f);
        public static readonly Vector2 SettingsSlot = new Vector2(0.86f, 0.93f);
        public static readonly Vector2 MenuSlot = new Vector2(0.93f, 0.995f);
    }
}

namespace Assets.Scripts.Scenes.ArCon {
    using UnityEngine;

    /// <summary>
    /// Score header slots: chained icon→value, start 20 px right of panel center, icon 5% / value 14%
    /// of width, value end capped at <see cref="MaxValueEndFraction"/> (mailbox left edge).
    /// </summary>
    public static class UpperMenuScoreLayout {
        public static float MaxValueEndFraction => UpperMenuActionLayout.MailboxSlot.x;

        public const float PanelCenterFraction = 0.50f;
        public const float StartOffsetPx = 20f;
        public const float IconWidthFraction = 0.05f;
        public const float ValueWidthFraction = 0.14f;

        /// <summary>
        /// Example: for a width of 1080, startX = 0.5 + 20/1080 ≈ 0.5185, iconEnd ≈ 0.5685, and
        /// valueEnd ≈ 0.7085 before the mailbox cap is applied.
        /// </summary>
        public static void ComputeSlots(float panelWidthPx, out Vector2 iconSlot, out Vector2 valueSlot) {
            // A width of 1 or less is treated as 1080 so the pixel offset never divides by zero or
            // grows huge.
            float w = panelWidthPx > 1f ? panelWidthPx : 1080f;
            float startX = PanelCenterFraction + StartOffsetPx / w;
            float iconEnd = startX + IconWidthFraction;
            float valueEnd = iconEnd + ValueWidthFraction;
            if (valueEnd > MaxValueEndFraction) {
                valueEnd = MaxValueEndFraction;
            }
            // Keeps the value slot from being inverted when the cap falls left of the icon end.
            // The slot then has zero width.
            if (valueEnd < iconEnd) {
                valueEnd = iconEnd;
            }
            iconSlot = new Vector2(startX, iconEnd);
            valueSlot = new Vector2(iconEnd, valueEnd);
        }
    }
}

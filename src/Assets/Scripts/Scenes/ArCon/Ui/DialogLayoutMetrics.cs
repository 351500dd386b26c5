/*
 * Derives every dialog size from the virtual screen's height. Compute divides that height by 1000
 * to get a layout unit, then multiplies fixed unit counts by it. For a height of 1080 the unit is
 * 1.08, so a button is 64.8 tall and body text is 25.92. The struct is copied by value, so a
 * dialog keeps the sizes it was given until Compute is called again.
 */
using Assets.Scripts.Util;

namespace Assets.Scripts.Scenes.ArCon.Ui
{
    /// <summary>
    /// Sizes of the dialogs' controls in canvas pixels, worked out from the virtual screen's height
    /// (a layout unit is a thousandth of it).
    /// </summary>
    public struct DialogLayoutMetrics
    {
        public float LayoutUnit;
        public float TitleFontSize;
        public float BodyFontSize;
        public float RadioFontSize;
        public float TitleRowHeight;
        public float LabelRowHeight;
        public float ButtonHeight;
        public float RadioButtonSize;
        public float MessageHeight;
        public float TreeViewportHeight;
        public float TreeRowHeight;
        public float TreeFontSize;
        public float Spacing;
        public float PanelPaddingHorizontal;
        public float PanelPaddingTop;
        public float PanelPaddingBottom;

        public static DialogLayoutMetrics Compute(float minimalYXRatioPercent)
        {
            // The ratio goes to VirtualScreen.ComputeCurrent, and only the height of the rect it
            // returns is used. A zero height makes every size zero.
            VirtualScreenRect vs = VirtualScreen.ComputeCurrent(minimalYXRatioPercent);
            float u = vs.Height / 1000f;
            return new DialogLayoutMetrics
            {
                LayoutUnit = u,
                TitleFontSize = 34f * u,
                BodyFontSize = 24f * u,
                RadioFontSize = 24f * u,
                TitleRowHeight = 56f * u,
                LabelRowHeight = 36f * u,
                ButtonHeight = 60f * u,
                RadioButtonSize = 30f * u,
                MessageHeight = 48f * u,
                TreeViewportHeight = 260f * u,
                TreeRowHeight = 40f * u,
                TreeFontSize = 22f * u,
                Spacing = 10f * u,
                PanelPaddingHorizontal = 24f * u,
                PanelPaddingTop = 24f * u,
                PanelPaddingBottom = 24f * u,
            };
        }

        /// <summary>A length given in layout units, in canvas pixels.</summary>
        public float HeightLayoutUnits(float units) => units * LayoutUnit;
    }
}

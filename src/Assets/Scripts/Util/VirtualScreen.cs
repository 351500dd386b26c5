using UnityEngine;

namespace Assets.Scripts.Util
{
    /// <summary>The part of the physical screen the game uses, in screen pixels.</summary>
    public struct VirtualScreenRect
    {
        public float Left, Right, Bottom, Top;
        public float PhysicalWidth, PhysicalHeight;
        public float Width => Right - Left;
        public float Height => Top - Bottom;
        /// <summary>True when the screen is wider than the virtual screen, so margins fill its sides.</summary>
        public bool UsesSideMargins => Left > 0f;
    }

    /// <summary>
    /// The virtual screen: the full height of the screen, and a width of at most 100/ratio of it,
    /// centred, so its height is at least minimalYXRatioPercent percent of its width.
    /// </summary>
    public static class VirtualScreen
    {
        public static VirtualScreenRect Compute(float physicalWidth, float physicalHeight, float minimalYXRatioPercent)
        {
            float width = physicalWidth;
            if (minimalYXRatioPercent > 0f)
                width = Mathf.Min(physicalWidth, physicalHeight * 100f / minimalYXRatioPercent);
            float left = (physicalWidth - width) / 2f;
            return new VirtualScreenRect
            {
                Left = left,
                Right = left + width,
                Bottom = 0f,
                Top = physicalHeight,
                PhysicalWidth = physicalWidth,
                PhysicalHeight = physicalHeight
            };
        }

        public static VirtualScreenRect ComputeCurrent(float minimalYXRatioPercent)
        {
            return Compute(Screen.width, Screen.height, minimalYXRatioPercent);
        }
    }

    public static class VirtualScreenUiLayout
    {
        /// <summary>Anchors a UI rectangle to the virtual screen's width and to the given height fractions (0 to 1).</summary>
        public static void ApplyHorizontalBounds(RectTransform rt, float fromY, float toY, float minimalYXRatioPercent)
        {
            if (rt == null)
                return;
            VirtualScreenRect vs = VirtualScreen.ComputeCurrent(minimalYXRatioPercent);
            rt.anchorMin = new Vector2(vs.Left / vs.PhysicalWidth, fromY);
            rt.anchorMax = new Vector2(vs.Right / vs.PhysicalWidth, toY);
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
        }
    }

    public static class VirtualScreenWorldLayout
    {
        /// <summary>Places and scales a one-unit sprite so it covers the virtual screen in the world.</summary>
        public static void FitSpriteToVirtualScreen(Transform t, float minimalYXRatioPercent)
        {
            if (t == null || Camera.main == null)
                return;
            VirtualScreenRect vs = VirtualScreen.ComputeCurrent(minimalYXRatioPercent);
            Vector3 bl = Camera.main.ScreenToWorldPoint(new Vector3(vs.Left, vs.Bottom, 0f));
            Vector3 tr = Camera.main.ScreenToWorldPoint(new Vector3(vs.Right, vs.Top, 0f));
            t.position = new Vector3((bl.x + tr.x) / 2f, (bl.y + tr.y) / 2f, t.position.z);
            t.localScale = new Vector3(tr.x - bl.x, tr.y - bl.y, 1f);
        }
    }
}

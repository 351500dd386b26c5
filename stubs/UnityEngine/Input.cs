// Stand-in for the Unity engine (not Unity itself): keyboard and pointer input, fed by the start
// program (or a test) one frame at a time.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Return = 13, Escape = 27, Minus = 45,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, M = 109, R = 114, S, T,
        Delete = 127,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, PageUp = 280, PageDown,
        Mouse0 = 323
    }

    public static class Input
    {
        static readonly HashSet<KeyCode> down = new HashSet<KeyCode>();
        static readonly HashSet<int> mouseDown = new HashSet<int>(), mouseUp = new HashSet<int>();
        public static Vector3 mousePosition;

        public static bool GetKeyDown(KeyCode k) => down.Contains(k);
        public static bool GetMouseButtonDown(int b) => mouseDown.Contains(b);
        public static bool GetMouseButton(int b) => mouseDown.Contains(b);
        public static bool GetMouseButtonUp(int b) => mouseUp.Contains(b);

        /// <summary>A key pressed in the next frame.</summary>
        public static void PressKey(KeyCode k) { down.Add(k); }

        /// <summary>The primary button pressed and released at a screen point in the next frame.</summary>
        public static void Click(Vector3 screenPoint)
        {
            mousePosition = screenPoint;
            mouseDown.Add(0);
            mouseUp.Add(0);
        }

        /// <summary>Called by the engine after each frame: this frame's presses are over.</summary>
        internal static void EndFrame()
        {
            down.Clear();
            mouseDown.Clear();
            mouseUp.Clear();
        }
    }
}

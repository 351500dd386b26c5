/*
 * Tracks the primary mouse button from frame to frame. A press records its position, movement
 * while the button is held marks a drag, and the release reports a drop after a drag or a click
 * otherwise. The flags are cleared at the start of each Update, so each one holds for a single
 * frame. The first keyboard key pressed this frame is recorded as well.
 */
using System;
using UnityEngine;

namespace Assets.Scripts.Scenes.ArCon
{
    /// <summary>
    /// The player's input of one frame, read from the engine's Input: a click, drag or drop of the
    /// primary pointer, and the key pressed (KeyCode.None when none).
    /// </summary>
    public class InputState
    {
        /// <summary>
        /// The KeyCode values are fetched once for all instances and then scanned on every Update.
        /// </summary>
        private static readonly KeyCode[] AllKeys = (KeyCode[])Enum.GetValues(typeof(KeyCode));
        private readonly DispatcherScript disp;
        private bool dragging;

        public bool derClick0;
        public bool derDrag0;
        public bool derDrop0;
        public KeyCode keyDown = KeyCode.None;
        public Vector3 lastDownPos0;

        public InputState(DispatcherScript disp)
        {
            this.disp = disp;
        }

        public void Update()
        {
            derClick0 = false;
            derDrag0 = false;
            derDrop0 = false;
            keyDown = KeyCode.None;

            if (Input.GetMouseButtonDown(0))
            {
                lastDownPos0 = Input.mousePosition;
                dragging = false;
            }
            // Any difference from the press position counts as a drag, even one pixel.
            if (Input.GetMouseButton(0) && !Input.GetMouseButtonUp(0) && Input.mousePosition != lastDownPos0)
            {
                dragging = true;
                derDrag0 = true;
            }
            if (Input.GetMouseButtonUp(0))
            {
                if (dragging) derDrop0 = true;
                else derClick0 = true;
                dragging = false;
            }

            foreach (KeyCode key in AllKeys)
            {
                // Codes from Mouse0 upward, the mouse and joystick buttons, are skipped. Only the
                // first match in enum order is kept: with A and B pressed together, keyDown is A.
                if (key != KeyCode.None && key < KeyCode.Mouse0 && Input.GetKeyDown(key))
                {
                    keyDown = key;
                    break;
                }
            }
        }
    }
}

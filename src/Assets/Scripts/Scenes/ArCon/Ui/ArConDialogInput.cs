using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Assets.Scripts.Scenes.ArCon.Ui
{
    /// <summary>
    /// Keyboard input of one dialog: while it is the active dialog it takes Escape (cancel), the
    /// arrow keys (focus, or its directional handler first) and Return (presses the focused control).
    /// </summary>
    public class ArConDialogInputScope : MonoBehaviour
    {
        private readonly List<Selectable> focusables = new List<Selectable>();
        private UnityAction cancelAction;
        private Func<KeyCode, bool> directionalKeyHandler;
        private Selectable firstFocus;

        public Selectable Focused { get; private set; }

        public static ArConDialogInputScope Attach(RectTransform root)
        {
            ArConDialogInputScope scope = root.GetComponent<ArConDialogInputScope>();
            return scope != null ? scope : root.gameObject.AddComponent<ArConDialogInputScope>();
        }

        public void SetCancelAction(UnityAction action) { cancelAction = action; }
        public void SetDirectionalKeyHandler(Func<KeyCode, bool> handler) { directionalKeyHandler = handler; }
        public void SetFirstFocus(Selectable selectable) { firstFocus = selectable; }

        public void Register(Selectable selectable)
        {
            if (selectable != null && !focusables.Contains(selectable))
                focusables.Add(selectable);
        }

        public void Activate()
        {
            ArConDialogInputHub.Push(this);
            Focused = firstFocus != null ? firstFocus : (focusables.Count > 0 ? focusables[0] : null);
        }

        public void Deactivate()
        {
            ArConDialogInputHub.Remove(this);
        }

        private void OnDestroy()
        {
            ArConDialogInputHub.Remove(this);
        }

        private void Update()
        {
            // A key press is handled once: not again by the dialog that a handled key uncovers,
            // nor by a dialog opened in the same frame.
            if (ArConDialogInputHub.Top != this || ArConDialogInputHub.KeysTakenFrame == Time.frameCount)
                return;
            if (HandleKeys())
                ArConDialogInputHub.KeysTakenFrame = Time.frameCount;
        }

        private bool HandleKeys()
        {
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                cancelAction?.Invoke();
                return true;
            }
            foreach (KeyCode key in new[] { KeyCode.UpArrow, KeyCode.DownArrow, KeyCode.LeftArrow, KeyCode.RightArrow })
            {
                if (!Input.GetKeyDown(key))
                    continue;
                if (directionalKeyHandler == null || !directionalKeyHandler(key))
                    MoveFocus(key == KeyCode.UpArrow || key == KeyCode.LeftArrow ? -1 : 1);
                return true;
            }
            if (!Input.GetKeyDown(KeyCode.Return))
                return false;
            Press(Focused);
            return true;
        }

        private void MoveFocus(int step)
        {
            List<Selectable> usable = focusables.FindAll(s => s != null && s.IsInteractable());
            if (usable.Count == 0)
                return;
            int index = usable.IndexOf(Focused);
            index = index < 0 ? 0 : (index + step + usable.Count) % usable.Count;
            Focused = usable[index];
        }

        private static void Press(Selectable selectable)
        {
            if (selectable == null || !selectable.IsInteractable())
                return;
            if (selectable is Button button)
                button.onClick.Invoke();
            else if (selectable is Toggle toggle)
                toggle.isOn = !toggle.isOn;
            else if (selectable is TMPro.TMP_InputField field)
                field.ActivateInputField();
        }
    }

    /// <summary>The open dialogs' input scopes; the last activated one takes the keys.</summary>
    public static class ArConDialogInputHub
    {
        private static readonly List<ArConDialogInputScope> scopes = new List<ArConDialogInputScope>();

        public static ArConDialogInputScope Top
        {
            get
            {
                scopes.RemoveAll(s => s == null);
                for (int i = scopes.Count - 1; i >= 0; i--)
                    if (scopes[i].gameObject.activeInHierarchy)
                        return scopes[i];
                return null;
            }
        }

        /// <summary>True while a dialog takes the keys, so the board gets no input.</summary>
        public static bool HasActiveScope => Top != null;

        /// <summary>The frame whose key press a dialog has taken, or in which a dialog opened.</summary>
        internal static int KeysTakenFrame = -1;

        internal static void Push(ArConDialogInputScope scope)
        {
            KeysTakenFrame = Time.frameCount;
            scopes.Remove(scope);
            scopes.Add(scope);
        }

        internal static void Remove(ArConDialogInputScope scope) => scopes.Remove(scope);
    }
}

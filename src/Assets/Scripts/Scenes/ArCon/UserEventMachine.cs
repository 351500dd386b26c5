/*
 * Turns clicks on play-field cells and choice-field buttons into edits of one focused play-field
 * cell and into game events, using a two-state machine. In INIT, a click can move the focus,
 * navigate, undo or redo history, toggle source or target, or start an edit. A digit, minus or
 * delete starts an edit: the cell's text and state are saved and the machine enters CHANGING. In
 * CHANGING, typed digits are appended. A commit normalises the text and fires an event against the
 * saved text and state; a commit comes from another cell click, an arrow, OK/redo, the menu or the
 * auto-confirm timer. Undo or escape restores the saved values instead. Buttons are identified by
 * comparing a cell's Purpose with the purpose resolved from the controller's key-to-text table.
 */
using System.Collections.Generic;
using Assets.Scripts.Conf;
using Assets.Scripts.Scenes.ArCon.Tutorial;
using Prefabs;
using UnityEngine;

namespace Assets.Scripts.Scenes.ArCon
{
    public class UserEventMachine
    {
        /// <summary>
        /// INIT means a cell may be focused but holds no pending input; CHANGING means the focused
        /// cell shows typed text that has not yet been fired as an event.
        /// </summary>
        private enum UEM_STATE
        {
            INIT,
            CHANGING
        }

        private GameControllerScript gCtr;
        private GameSettings gset;
        /// <summary>
        /// The enlarged play-field cell, or null when nothing has focus; every edit, toggle and
        /// fired event in this class refers to it.
        /// </summary>
        private HexaScript focusedPfCell;
        /// <summary>
        /// Snapshot taken at focus time and again when an edit starts; commits fire against it and
        /// cancelling restores it.
        /// </summary>
        private HexaState focusedPfCellOldState;
        /// <summary>
        /// Scale before enlargement, restored when focus leaves; it must be read before scaling, or
        /// focusing twice would compound the factor.
        /// </summary>
        private Vector3 focusedPfCellOldLocalScale;
        private UEM_STATE currentStateOfMachine;
        /// <summary>
        /// Receives NoteEdit on each change while CHANGING and Cancel on every exit from that
        /// state, so a stale window cannot auto-confirm a later edit.
        /// </summary>
        private readonly ChangingInputAutoConfirmTimer changingAutoConfirmTimer = new ChangingInputAutoConfirmTimer();
        private string focusedPfCellOldText = "";
        /// <summary>
        /// Shared by all callers of GetInstance, so focus, machine state and timer survive across
        /// calls.
        /// </summary>
        private static UserEventMachine instance;

        /// <summary>
        /// Reads the third tuple item for the key; a missing controller, table or key all yield the
        /// empty string.
        /// </summary>
        public string ChoiceFieldText(KeyCode key)
        {
            if (gCtr?.ChoiceFieldKeysAndTexts == null) return "";
            return gCtr.ChoiceFieldKeysAndTexts.GetValueOrDefault(key, (0, 0, "")).Item3;
        }

        /// <summary>
        /// Every Clicked* check compares a cell's Purpose with this resolved value, so a button
        /// matches exactly when its purpose equals the localized purpose of its key.
        /// </summary>
        public string ChoiceFieldPurpose(KeyCode key) => HexLocalization.ResolvePurpose(ChoiceFieldText(key));

        /// <summary>
        /// Accepts an enabled cell whose purpose is one character that the active number
        /// representation allows after invariant lower-casing; for example, purpose "A" is checked
        /// as 'a'.
        /// </summary>
        public bool ClickedDigit(HexaScript hex)
        {
            if (hex == null || hex.MyState == HexaState.Disabled) return false;
            if (hex.Purpose == null || hex.Purpose.Length != 1) return false;
            char p = char.ToLowerInvariant(hex.Purpose[0]);
            return NumberRepresentation.Active.IsDigitAllowed(p);
        }

        /// <summary>
        /// Unlike the plain button checks below, minus also rejects disabled cells.
        /// </summary>
        public bool ClickedMinus(HexaScript hex) =>
            hex != null && hex.MyState != HexaState.Disabled && hex.Purpose != null && hex.Purpose == ChoiceFieldPurpose(KeyCode.Minus);

        public bool ClickedDigitOrMinus(HexaScript hex) => ClickedDigit(hex) || ClickedMinus(hex);

        public bool ClickedDel(HexaScript hex) => hex != null && hex.Purpose != null && hex.Purpose == ChoiceFieldPurpose(KeyCode.Delete);
        public bool ClickedDigitOrMinusOrDel(HexaScript hex) => ClickedDigit(hex) || ClickedMinus(hex) || ClickedDel(hex);

        /// <summary>
        /// PageUp and PageDown serve as undo and redo, so these combined checks let one branch
        /// treat escape/undo and OK/redo alike.
        /// </summary>
        public bool ClickedEscapeOrUndo(HexaScript hex) =>
            hex != null && hex.Purpose != null && (hex.Purpose == ChoiceFieldPurpose(KeyCode.Escape) || hex.Purpose == ChoiceFieldPurpose(KeyCode.PageUp));

        public bool ClickedOKOrRedo(HexaScript hex) =>
            hex != null && hex.Purpose != null && (hex.Purpose == ChoiceFieldPurpose(KeyCode.Return) || hex.Purpose == ChoiceFieldPurpose(KeyCode.PageDown));

        public bool ClickedUndo(HexaScript hex) => hex != null && hex.Purpose != null && hex.Purpose == ChoiceFieldPurpose(KeyCode.PageUp);
        public bool ClickedRedo(HexaScript hex) => hex != null && hex.Purpose != null && hex.Purpose == ChoiceFieldPurpose(KeyCode.PageDown);
        public bool ClickedRight(HexaScript hex) => hex != null && hex.Purpose != null && hex.Purpose == ChoiceFieldPurpose(KeyCode.RightArrow);
        public bool ClickedLeft(HexaScript hex) => hex != null && hex.Purpose != null && hex.Purpose == ChoiceFieldPurpose(KeyCode.LeftArrow);
        public bool ClickedUp(HexaScript hex) => hex != null && hex.Purpose != null && hex.Purpose == ChoiceFieldPurpose(KeyCode.UpArrow);
        public bool ClickedDown(HexaScript hex) => hex != null && hex.Purpose != null && hex.Purpose == ChoiceFieldPurpose(KeyCode.DownArrow);
        public bool ClickedEscape(HexaScript hex) => hex != null && hex.Purpose != null && hex.Purpose == ChoiceFieldPurpose(KeyCode.Escape);
        public bool ClickedOK(HexaScript hex) => hex != null && hex.Purpose != null && hex.Purpose == ChoiceFieldPurpose(KeyCode.Return);

        /// <summary>
        /// Letter keys M, T, S and R select menu, target, source and reset through the same key
        /// table.
        /// </summary>
        public bool ClickedMenu(HexaScript hex) => hex != null && hex.Purpose != null && hex.Purpose == ChoiceFieldPurpose(KeyCode.M);
        public bool ClickedTarget(HexaScript hex) => hex != null && hex.Purpose != null && hex.Purpose == ChoiceFieldPurpose(KeyCode.T);
        public bool ClickedSource(HexaScript hex) => hex != null && hex.Purpose != null && hex.Purpose == ChoiceFieldPurpose(KeyCode.S);
        public bool ClickedReset(HexaScript hex) => hex != null && hex.Purpose != null && hex.Purpose == ChoiceFieldPurpose(KeyCode.R);

        /// <summary>
        /// Drops a "0" typed into an empty focused cell when only positive numbers are allowed, so
        /// no value starts with a zero; "1" then "0" still gives "10" because the text is no longer
        /// empty.
        /// </summary>
        private bool ShouldIgnoreDigitInput(HexaScript cfCell)
        {
            if (cfCell == null || focusedPfCell == null) return false;
            if (!ClickedDigit(cfCell) || cfCell.Text != "0") return false;
            return string.IsNullOrEmpty(focusedPfCell.Text) && gset.EffectiveNumberSignMode == NumberSignMode.PositiveOnly;
        }

        /// <summary>
        /// Refuses null, the cell already focused, disabled cells and cells a running tutorial
        /// locks. Otherwise the old cell is restored and the new one is saved, enlarged and raised.
        /// </summary>
        public void DoFocusPlayFieldCell(HexaScript pfCell)
        {
            if (pfCell == null) return;
            if (focusedPfCell == pfCell) return;
            if (pfCell.MyState == HexaState.Disabled) return;
            TutorialSessionController tutorial = gCtr?.Disp?.TutorialSession;
            if (tutorial != null && tutorial.IsRunning && !tutorial.AllowsEditingCell(pfCell.X, pfCell.Y))
                return;
            if (focusedPfCell != null)
            {
                // The previous cell gets back its own saved scale, and the sorting boost is
                // removed before the saved fields are overwritten for the new cell.
                focusedPfCell.transform.localScale = focusedPfCellOldLocalScale;
                AdjustFocusedCellSortingOrder(focusedPfCell, -100);
            }

            focusedPfCell = pfCell;
            // This overwrites the saved text and state, so any event that needs the previous
            // snapshot must be fired before this method runs.
            focusedPfCellOldText = pfCell.Text;
            focusedPfCellOldState = pfCell.MyState;
            focusedPfCellOldLocalScale = pfCell.transform.localScale;
            // For example, factor 1.2 on scale (1, 1, 1) gives (1.2, 1.2, 1.2).
            focusedPfCell.transform.localScale = new Vector3(
                focusedPfCellOldLocalScale.x * gset.FocusScaleFactor,
                focusedPfCellOldLocalScale.y * gset.FocusScaleFactor,
                focusedPfCellOldLocalScale.z * gset.FocusScaleFactor);
            // The +100 here pairs with the -100 on unfocus; both must stay equal or sorting orders
            // drift on each focus change.
            AdjustFocusedCellSortingOrder(focusedPfCell, 100);
            PlayClickIfAllowed();

            // The lens is optional; the focus itself and the click are already done when this
            // returns.
            if (gCtr.FocusLensGO == null) return;
            FocusLensGeometry.SetVisible(gCtr.FocusLensGO, true);
            Transform lensTr = gCtr.FocusLensGO.transform;
            lensTr.position = focusedPfCell.transform.position;
            SpriteRenderer ringRenderer = gCtr.FocusLensGO.GetComponent<SpriteRenderer>();
            // The radius comes from the ring sprite, or from null when there is no renderer; the
            // lens size uses the unscaled cell scale and keeps z at 1.
            float ringStrokeRadius = FocusLensGeometry.ResolveRingStrokeRadius(ringRenderer != null ? ringRenderer.sprite : null);
            float lensScale = FocusLensGeometry.ComputeFocusLensScale(
                gset.FocusScaleFactor,
                focusedPfCellOldLocalScale,
                ringStrokeRadius);
            lensTr.localScale = new Vector3(lensScale, lensScale, 1f);
        }

        /// <summary>
        /// Adds the delta to each of the two background renderers and the text renderer that exist,
        /// skipping null ones.
        /// </summary>
        private static void AdjustFocusedCellSortingOrder(HexaScript cell, int delta)
        {
            if (cell.RendererBg1 != null)
            {
                var r = cell.RendererBg1;
                r.sortingOrder += delta;
            }
            if (cell.RendererBg2 != null)
            {
                var r = cell.RendererBg2;
                r.sortingOrder += delta;
            }
            if (cell.MyTextObj != null)
            {
                cell.MyTextObj.sortingOrder += delta;
            }
        }

        private void PlayClickIfAllowed()
        {
            // The click sounds only in a play-like mode and only when an audio component exists.
            if (gCtr?.Disp?.IsPlayLikeMode == true)
                gCtr.Disp.GameAudioSCR?.PlayClick();
        }

        /// <summary>
        /// Gate used before every edit, navigation, history and toggle command.
        /// </summary>
        private bool CanEditFocusedPlayFieldCell()
        {
            TutorialSessionController tutorial = gCtr?.Disp?.TutorialSession;
            // No cell has focus: nothing to edit. With no running tutorial every edit is allowed.
            if (focusedPfCell == null) return false;
            if (tutorial == null || !tutorial.IsRunning) return true;
            return tutorial.AllowsEditingCell(focusedPfCell.X, focusedPfCell.Y);
        }

        /// <summary>
        /// While a tutorial runs and names a target row and column, focus is moved there before
        /// each user event is handled. Nothing happens when that cell is missing or already
        /// focused, and DoFocusPlayFieldCell may still refuse it.
        /// </summary>
        private void EnsureTutorialRecValFocus()
        {
            TutorialSessionController tutorial = gCtr?.Disp?.TutorialSession;
            if (tutorial == null || !tutorial.IsRunning) return;
            if (!tutorial.TryGetRecValTarget(out int tr, out int tc)) return;
            HexaScript target = gCtr?.PlayFieldScript?.HpArr?.GetObj(tr, tc);
            if (target == null || target == focusedPfCell) return;
            DoFocusPlayFieldCell(target);
        }

        /// <summary>
        /// The first call constructs the instance. Later calls swap in the new controller and its
        /// settings but keep focus, machine state and timer. Both paths read gCtr.Disp.MyUserConf
        /// without null checks.
        /// </summary>
        public static UserEventMachine GetInstance(GameControllerScript gCtr)
        {
            if (instance == null)
                instance = new UserEventMachine(gCtr);
            else
            {
                instance.gCtr = gCtr;
                instance.gset = gCtr.Disp.MyUserConf.MyGameSettings;
            }

            return instance;
        }

        private UserEventMachine(GameControllerScript gCtr)
        {
            this.gCtr = gCtr;
            gset = gCtr.Disp.MyUserConf.MyGameSettings;
        }

        public void Init(HexaScript firstInFocus)
        {
            // Clearing first sets the focused cell to null, so DoFocusPlayFieldCell does not skip
            // firstInFocus when it was already focused.
            ClearFocusPreservingCellLayout();
            DoFocusPlayFieldCell(firstInFocus);
            // Any pending edit is dropped here without firing an event.
            currentStateOfMachine = UEM_STATE.INIT;
            changingAutoConfirmTimer.Cancel();
        }

        /// <summary>
        /// Clears the play-field focus without events: only the cell size and sorting are reset.
        /// </summary>
        public void ClearPlayFieldFocus()
        {
            ClearFocusPreservingCellLayout();
        }

        private void ClearFocusPreservingCellLayout()
        {
            // Scale and sorting are undone, but the cell's text and state stay as they are.
            if (focusedPfCell == null) return;
            Transform tr = focusedPfCell.transform;
            // A Unity object whose transform is gone can still be referenced here, so the layout
            // reset is skipped in that case while focus is still cleared.
            if (tr != null)
            {
                tr.localScale = focusedPfCellOldLocalScale;
                AdjustFocusedCellSortingOrder(focusedPfCell, -100);
            }
            focusedPfCell = null;
        }

        /// <summary>
        /// Used while typing; minus is kept only when the caller permits it and the active
        /// representation uses a minus sign.
        /// </summary>
        private string correctTextForInteger(string text, bool allowMinus = false)
            => NumberRepresentation.Active.SanitizeTyping(text, allowMinus && NumberRepresentation.Active.UsesMinus);

        /// <summary>
        /// Used on commit, with the same minus rule as correctTextForInteger.
        /// </summary>
        private string correctTextForCommit(string text, bool allowMinus = false)
            => NumberRepresentation.Active.CommitTyping(text, allowMinus && NumberRepresentation.Active.UsesMinus);

        /// <summary>
        /// Handles the current gCtr.MyUserEvent according to the machine state and returns whether
        /// the event container reports a fired event.
        /// </summary>
        public bool ProcessUserEventCheckGameEvent()
        {
            EnsureTutorialRecValFocus();
            var ue = gCtr.MyUserEvent;

            bool PfCellClicked() => ue.EventType == UserEventType.PLAY_FIELD_CLICKED;

            var gevCtr = gCtr.MyGameEventContainer;

            switch (currentStateOfMachine)
            {
                case UEM_STATE.INIT:

                    // In INIT a play-field click only moves focus; it neither edits nor fires.
                    if (PfCellClicked() && ue.ClickedCell != null)
                    {
                        DoFocusPlayFieldCell(ue.ClickedCell);
                    }
                    else if (ClickedLeft(ue.ClickedCell) || ClickedUp(ue.ClickedCell) || ClickedRight(ue.ClickedCell) || ClickedDown(ue.ClickedCell))
                    {
                        if (CanEditFocusedPlayFieldCell())
                        {
                            HexaScript next = NavigateFromFocused(ue.ClickedCell);
                            if (next != null)
                                DoFocusPlayFieldCell(next);
                        }
                    }
                    else if (ClickedUndo(ue.ClickedCell))
                    {
                        // AfterLastEventIndex > 0 means at least one event lies before the history
                        // pointer; afterwards focus follows the cell of the now current event.
                        if (CanEditFocusedPlayFieldCell() && (gevCtr.AfterLastEventIndex > 0))
                        {
                            gevCtr.UndoGameEvent();
                            DoFocusPlayFieldCell(gevCtr.CurrentGameEvent.PlayFieldObj);
                        }
                    }
                    else if (ClickedRedo(ue.ClickedCell))
                    {
                        // Redo is possible only while the pointer is below the stack count, that
                        // is, while undone events remain.
                        if (CanEditFocusedPlayFieldCell() && (gevCtr.AfterLastEventIndex < gevCtr.GameEventStack.Count))
                        {
                            gevCtr.RedoGameEvent();
                            DoFocusPlayFieldCell(gevCtr.CurrentGameEvent.PlayFieldObj);
                        }
                    }
                    else if (ClickedDel(ue.ClickedCell))
                    {
                        // Read-only cells can be cleared only in Hexcreator mode.
                        if (CanEditFocusedPlayFieldCell() && (!focusedPfCell.IsReadOnly() || gCtr.Disp.GameMode == GameModeType.Hexcreator))
                        {
                            // The snapshot must be taken before Text changes; the focus may have
                            // survived an earlier confirm, so the values saved at focus time can
                            // be stale.
                            TakeFocusedCellAsOld();
                            focusedPfCell.Text = "";
                            focusedPfCell.MyState = HexaState.Changing;
                            currentStateOfMachine = UEM_STATE.CHANGING;
                            NoteChangingEdit();
                            PlayClickIfAllowed();
                        }
                    }
                    else if (ClickedDigitOrMinus(ue.ClickedCell))
                    {
                        if (CanEditFocusedPlayFieldCell()
                            && (!focusedPfCell.IsReadOnly() || gCtr.Disp.GameMode == GameModeType.Hexcreator)
                            && !ShouldIgnoreDigitInput(ue.ClickedCell)
                            && (!ClickedMinus(ue.ClickedCell) || gset.AllowsNegativeInput()))
                        {
                            TakeFocusedCellAsOld();
                            // The first typed character replaces the cell's text; only later
                            // characters in CHANGING are appended.
                            focusedPfCell.Text = ue.ClickedCell.Text;
                            focusedPfCell.MyState = HexaState.Changing;
                            currentStateOfMachine = UEM_STATE.CHANGING;
                            NoteChangingEdit();
                            PlayClickIfAllowed();
                        }
                    }
                    else if (ClickedMenu(ue.ClickedCell))
                    {
                        // The menu opens even with no focused cell, since this branch does not
                        // call CanEditFocusedPlayFieldCell.
                        PlayClickIfAllowed();
                        gCtr.Disp.UpperMenuControllerSCR.MenuButtonClick();
                    }
                    else if (ClickedTarget(ue.ClickedCell))
                    {
                        if (CanEditFocusedPlayFieldCell())
                        {
                            // Target toggles off to None with Target as old state. From any other
                            // state the cell becomes Target, and the old state is reported as
                            // Source only if it was Source and as None otherwise.
                            var oldState = focusedPfCell.MyState;
                            if (oldState == HexaState.Target)
                            {
                                focusedPfCell.MyState = HexaState.None;
                                gevCtr.FireNewEvent(focusedPfCell, oldState);
                                PlayClickIfAllowed();
                            }
                            else
                            {
                                focusedPfCell.MyState = HexaState.Target;
                                gevCtr.FireNewEvent(focusedPfCell, oldState == HexaState.Source ? HexaState.Source : HexaState.None);
                                PlayClickIfAllowed();
                            }
                        }
                    }
                    else if (ClickedSource(ue.ClickedCell))
                    {
                        if (CanEditFocusedPlayFieldCell())
                        {
                            // Mirrors the target toggle with the roles of Source and Target
                            // swapped.
                            var oldState = focusedPfCell.MyState;
                            if (oldState == HexaState.Source)
                            {
                                focusedPfCell.MyState = HexaState.None;
                                gevCtr.FireNewEvent(focusedPfCell, oldState);
                                PlayClickIfAllowed();
                            }
                            else
                            {
                                focusedPfCell.MyState = HexaState.Source;
                                gevCtr.FireNewEvent(focusedPfCell, oldState == HexaState.Target ? HexaState.Target : HexaState.None);
                                PlayClickIfAllowed();
                            }
                        }
                    }
                    else if (ClickedReset(ue.ClickedCell))
                    {
                        // Reset acts only on Source or Target cells and fires with that state as
                        // the old one.
                        if (CanEditFocusedPlayFieldCell() && (focusedPfCell.MyState == HexaState.Source || focusedPfCell.MyState == HexaState.Target))
                        {
                            var oldState = focusedPfCell.MyState;
                            focusedPfCell.MyState = HexaState.None;
                            gevCtr.FireNewEvent(focusedPfCell, oldState);
                            PlayClickIfAllowed();
                        }
                    }
                    break;
                case UEM_STATE.CHANGING:
                    // Here the play-field click is read through ClickedPfCell. Arrows, undo, redo
                    // and OK use ClickedCell, while delete, digits and menu use ClickedCfCell.
                    if (ue.IsPfCellClicked() && ue.ClickedPfCell != null)
                    {
                        if (CanEditFocusedPlayFieldCell())
                        {
                            // Clicking another play-field cell commits the normalised text, fires
                            // it against the text and state saved when the edit began, then moves focus.
                            focusedPfCell.Text = correctTextForCommit(focusedPfCell.Text, gset.AllowsNegativeInput());
                            // The event must fire before DoFocusPlayFieldCell, which overwrites
                            // the saved old text and state with those of the newly clicked cell.
                            gevCtr.FireNewEvent(focusedPfCell, focusedPfCellOldText, focusedPfCellOldState);
                            DoFocusPlayFieldCell(ue.ClickedPfCell);
                            // If the tutorial forbids editing, the click is ignored and the
                            // machine stays in CHANGING.
                            LeaveChangingState();
                        }
                    }
                    else
                    {
                        if (ClickedLeft(ue.ClickedCell) || ClickedUp(ue.ClickedCell) || ClickedRight(ue.ClickedCell) || ClickedDown(ue.ClickedCell))
                        {
                            if (CanEditFocusedPlayFieldCell())
                            {
                                // This commits first, for the same reason as the cell-click
                                // branch, and then moves along the arrow; at the field edge the
                                // focus stays put.
                                focusedPfCell.Text = correctTextForCommit(focusedPfCell.Text, gset.AllowsNegativeInput());
                                gevCtr.FireNewEvent(focusedPfCell, focusedPfCellOldText, focusedPfCellOldState);
                                HexaScript next = NavigateFromFocused(ue.ClickedCell);
                                if (next != null)
                                    DoFocusPlayFieldCell(next);
                                LeaveChangingState();
                            }
                        }
                        // Cancelling restores the text and state from the start of the edit and
                        // fires no event.
                        if (ClickedUndo(ue.ClickedCell) || ClickedEscape(ue.ClickedCell))
                        {
                            if (CanEditFocusedPlayFieldCell())
                            {
                                // PageUp in this state cancels the pending edit rather than
                                // stepping back through history, and no event fires.
                                focusedPfCell.Text = focusedPfCellOldText;
                                focusedPfCell.MyState = focusedPfCellOldState;
                                LeaveChangingState();
                            }
                        }
                        else if (ClickedRedo(ue.ClickedCell) || ClickedOK(ue.ClickedCell))
                        {
                            if (CanEditFocusedPlayFieldCell())
                            {
                                // OK and PageDown commit while keeping the focus, so the next
                                // digit starts a fresh edit on the same cell.
                                ConfirmChangingKeepFocus();
                                PlayClickIfAllowed();
                            }
                        }
                        else if (ClickedDel(ue.ClickedCfCell))
                        {
                            if (CanEditFocusedPlayFieldCell())
                            {
                                // The text is cleared but the machine stays in CHANGING, and the
                                // auto-confirm window restarts.
                                focusedPfCell.Text = "";
                                NoteChangingEdit();
                                PlayClickIfAllowed();
                            }
                        }
                        else if (ClickedDigitOrMinus(ue.ClickedCfCell))
                        {
                            if (CanEditFocusedPlayFieldCell() && !ShouldIgnoreDigitInput(ue.ClickedCfCell))
                            {
                                // The new character is appended first and the whole text is then
                                // sanitized, so the sanitizer decides whether the extra digit or
                                // minus survives.
                                focusedPfCell.Text = focusedPfCell.Text + ue.ClickedCfCell.Text;
                                focusedPfCell.Text = correctTextForInteger(focusedPfCell.Text, gset.AllowsNegativeInput());
                                NoteChangingEdit();
                                PlayClickIfAllowed();
                            }
                        }
                        else if (ClickedMenu(ue.ClickedCfCell))
                        {
                            if (CanEditFocusedPlayFieldCell())
                            {
                                // The edit is committed before the menu opens, so no input is left
                                // pending behind it.
                                ConfirmChangingKeepFocus();
                                PlayClickIfAllowed();
                                gCtr.Disp.UpperMenuControllerSCR.MenuButtonClick();
                            }
                        }
                    }
                    break;
            }
            return gevCtr.CheckEventIsFired();
        }

        /// <summary>
        /// When the entry window after <see cref="NoteChangingEdit"/> has run out and the machine is still in the
        /// <see cref="UEM_STATE.CHANGING"/> state: the cell keeps the focus, the event fires, and a signal if any.
        /// </summary>
        public bool TickChangingAutoConfirm(System.DateTime now)
        {
            if (currentStateOfMachine != UEM_STATE.CHANGING)
                return false;
            // The user setting wins; the class constant is used only when no settings are loaded.
            int ms = gset != null
                ? gset.ChangingInputAutoConfirmMilliseconds
                : GameSettings.CHANGING_INPUT_AUTO_CONFIRM_MILLISECONDS;
            // The timer decides from the last NoteEdit stamp and the window length whether the
            // entry period has run out.
            if (!changingAutoConfirmTimer.ShouldConfirm(now, ms))
                return false;
            // A tutorial lock leaves the edit pending in CHANGING rather than confirming it.
            if (!CanEditFocusedPlayFieldCell())
                return false;
            ConfirmChangingKeepFocus();
            PlayClickIfAllowed();
            return gCtr.MyGameEventContainer.CheckEventIsFired();
        }

        /// <summary>As arrow/OK: the normalised cell with its old state goes into the event; the focus stays.</summary>
        private void ConfirmChangingKeepFocus()
        {
            if (focusedPfCell == null)
                return;
            // Same commit path as arrows and OK: normalise, fire against the saved snapshot, then
            // return to INIT.
            focusedPfCell.Text = correctTextForCommit(focusedPfCell.Text, gset.AllowsNegativeInput());
            gCtr.MyGameEventContainer.FireNewEvent(focusedPfCell, focusedPfCellOldText, focusedPfCellOldState);
            LeaveChangingState();
        }

        /// <summary>The cell as it stands before an edit begins (a confirm may have kept the focus).</summary>
        private void TakeFocusedCellAsOld()
        {
            // No null check here; every caller has already passed CanEditFocusedPlayFieldCell,
            // which requires a focused cell.
            focusedPfCellOldText = focusedPfCell.Text;
            focusedPfCellOldState = focusedPfCell.MyState;
        }

        private void LeaveChangingState()
        {
            // Cancelling together with the state change keeps a later tick from confirming an edit
            // that was already committed or cancelled.
            currentStateOfMachine = UEM_STATE.INIT;
            changingAutoConfirmTimer.Cancel();
        }

        /// <summary>
        /// Maps an arrow button to the neighbour of the focused cell; callers skip a null result,
        /// so focus stays put at a field edge or on a non-arrow cell.
        /// </summary>
        private HexaScript NavigateFromFocused(HexaScript choiceCell)
        {
            if (focusedPfCell == null || choiceCell == null) return null;
            if (ClickedUp(choiceCell)) return focusedPfCell.UpObj();
            if (ClickedDown(choiceCell)) return focusedPfCell.DownObj();
            if (ClickedLeft(choiceCell)) return focusedPfCell.LeftObj();
            if (ClickedRight(choiceCell)) return focusedPfCell.RightObj();
            return null;
        }

        private void NoteChangingEdit()
        {
            // The stamp is UTC, so the now passed to TickChangingAutoConfirm is measured against a
            // UTC time.
            changingAutoConfirmTimer.NoteEdit(System.DateTime.UtcNow);
        }
    }
}

using System.Collections.Generic;
using Prefabs;

namespace Assets.Scripts.Scenes.ArCon
{
    /// <summary>
    /// One move: the play-field cell the player changed, its text and state before and after, and
    /// the other cells the move changed with it.
    /// </summary>
    public class GameEvent
    {
        public GameEventType EventType;
        public HexaScript PlayFieldObj;
        public string OldValue;
        public string NewValue;
        public HexaState OldState;
        public HexaState NewState;
        public bool OldGrounded;
        public bool NewGrounded;
        public List<CellChange> Changes = new List<CellChange>();
        /// <summary>The number system the move's texts are written in.</summary>
        public NumberRepresentation.Spec Representation = NumberRepresentation.Active;

        public class CellChange
        {
            public HexaScript Cell;
            public string OldText, NewText;
            public HexaState OldState, NewState;
            public bool OldGrounded, NewGrounded;
        }

        public void CopyFrom(GameEvent other)
        {
            EventType = other.EventType;
            PlayFieldObj = other.PlayFieldObj;
            OldValue = other.OldValue;
            NewValue = other.NewValue;
            OldState = other.OldState;
            NewState = other.NewState;
            OldGrounded = other.OldGrounded;
            NewGrounded = other.NewGrounded;
            Changes = other.Changes;
            Representation = other.Representation;
        }

        /// <summary>Writes the move's texts in the number system shown now, which may have changed since.</summary>
        public void ToActiveRepresentation()
        {
            NumberRepresentation.Spec from = Representation, to = NumberRepresentation.Active;
            if (from == to)
                return;
            string Convert(string text) => from.TryParse(text, out int value) ? to.Format(value) : text;
            OldValue = Convert(OldValue);
            NewValue = Convert(NewValue);
            foreach (CellChange c in Changes)
            {
                c.OldText = Convert(c.OldText);
                c.NewText = Convert(c.NewText);
            }
            Representation = to;
        }
    }

    /// <summary>
    /// The moves of a game with an undo cursor. <see cref="CurrentGameEvent"/> is one object for the
    /// container's life (the game logic keeps it) and holds a copy of the move last fired, undone or
    /// redone.
    /// </summary>
    public class GameEventContainer
    {
        public GameEvent CurrentGameEvent { get; } = new GameEvent();
        public List<GameEvent> GameEventStack { get; } = new List<GameEvent>();
        /// <summary>Index after the last move that is in effect; moves above it can be redone.</summary>
        public int AfterLastEventIndex { get; private set; }
        public bool LastMutationWasUndoRedo { get; private set; }

        private bool fired;
        private bool lastMutationWasUndo;

        public void Init()
        {
            GameEventStack.Clear();
            AfterLastEventIndex = 0;
            LastMutationWasUndoRedo = false;
            fired = false;
            CurrentGameEvent.CopyFrom(new GameEvent());
        }

        /// <summary>A state change of the cell (its text stays).</summary>
        public void FireNewEvent(HexaScript cell, HexaState oldState)
        {
            Push(new GameEvent
            {
                EventType = GameEventType.STATE_CHANGED,
                PlayFieldObj = cell,
                OldValue = cell.Text,
                NewValue = cell.Text,
                OldState = oldState,
                NewState = cell.MyState,
                OldGrounded = cell.IsGrounded,
                NewGrounded = cell.IsGrounded
            });
        }

        /// <summary>A value change of the cell: its text and state before the edit.</summary>
        public void FireNewEvent(HexaScript cell, string oldText, HexaState oldState)
        {
            Push(new GameEvent
            {
                EventType = GameEventType.VALUE_CHANGED,
                PlayFieldObj = cell,
                OldValue = oldText ?? "",
                NewValue = cell.Text,
                OldState = oldState,
                NewState = cell.MyState,
                OldGrounded = cell.IsGrounded,
                NewGrounded = cell.IsGrounded
            });
        }

        private void Push(GameEvent ev)
        {
            // A new move drops the moves that were undone.
            GameEventStack.RemoveRange(AfterLastEventIndex, GameEventStack.Count - AfterLastEventIndex);
            GameEventStack.Add(ev);
            AfterLastEventIndex = GameEventStack.Count;
            LastMutationWasUndoRedo = false;
            CurrentGameEvent.CopyFrom(ev);
            fired = true;
        }

        /// <summary>True once after each fired, undone or redone move.</summary>
        public bool CheckEventIsFired()
        {
            bool result = fired;
            fired = false;
            return result;
        }

        public void UndoGameEvent()
        {
            if (AfterLastEventIndex <= 0)
                return;
            AfterLastEventIndex--;
            Mutate(GameEventStack[AfterLastEventIndex], undo: true);
        }

        public void RedoGameEvent()
        {
            if (AfterLastEventIndex >= GameEventStack.Count)
                return;
            AfterLastEventIndex++;
            Mutate(GameEventStack[AfterLastEventIndex - 1], undo: false);
        }

        private void Mutate(GameEvent ev, bool undo)
        {
            LastMutationWasUndoRedo = true;
            lastMutationWasUndo = undo;
            ev.ToActiveRepresentation();
            CurrentGameEvent.CopyFrom(ev);
            ApplyGroup(ev, undo);
            fired = true;
        }

        /// <summary>Sets the cells of the move last undone or redone to its recorded texts and states again.</summary>
        public void ReapplyLastMutatedGroup()
        {
            if (LastMutationWasUndoRedo && CurrentGameEvent.PlayFieldObj != null)
                ApplyGroup(CurrentGameEvent, lastMutationWasUndo);
        }

        private static void ApplyGroup(GameEvent ev, bool undo)
        {
            // The other cells first, so the primary cell's state is the last one set.
            for (int i = ev.Changes.Count - 1; i >= 0; i--)
            {
                GameEvent.CellChange c = ev.Changes[i];
                Apply(c.Cell, undo ? c.OldText : c.NewText, undo ? c.OldState : c.NewState, undo ? c.OldGrounded : c.NewGrounded);
            }
            Apply(ev.PlayFieldObj, undo ? ev.OldValue : ev.NewValue, undo ? ev.OldState : ev.NewState, undo ? ev.OldGrounded : ev.NewGrounded);
        }

        private static void Apply(HexaScript cell, string text, HexaState state, bool grounded)
        {
            if (cell == null)
                return;
            cell.Text = text;
            cell.MyState = state;
            cell.IsGrounded = grounded;
        }

        private GameEvent LastInEffect => AfterLastEventIndex > 0 ? GameEventStack[AfterLastEventIndex - 1] : null;

        public bool IsCellRecordedInCurrentMove(HexaScript cell)
        {
            GameEvent ev = LastInEffect;
            return ev != null && (ev.PlayFieldObj == cell || ev.Changes.Exists(c => c.Cell == cell));
        }

        /// <summary>Records another cell the current move changed: its values before, and as they are now.</summary>
        public void RecordCellChangeInCurrentMove(HexaScript cell, string oldText, HexaState oldState, bool oldGrounded)
        {
            GameEvent ev = LastInEffect;
            if (ev == null || cell == null)
                return;
            ev.ToActiveRepresentation();
            ev.Changes.Add(new GameEvent.CellChange
            {
                Cell = cell,
                OldText = oldText,
                OldState = oldState,
                OldGrounded = oldGrounded,
                NewText = cell.Text,
                NewState = cell.MyState,
                NewGrounded = cell.IsGrounded
            });
        }

        /// <summary>Takes the primary cell's text and state after the move was processed as the move's new values.</summary>
        public void CaptureNewAttributesOnCurrentPrimary()
        {
            GameEvent ev = LastInEffect;
            if (ev?.PlayFieldObj == null)
                return;
            ev.ToActiveRepresentation();
            ev.NewValue = ev.PlayFieldObj.Text;
            ev.NewState = ev.PlayFieldObj.MyState;
            ev.NewGrounded = ev.PlayFieldObj.IsGrounded;
            CurrentGameEvent.CopyFrom(ev);
        }
    }
}

using Assets.Scripts.Conf;
using Prefabs;

namespace Assets.Scripts.Scenes.ArCon
{
    /// <summary>Points for a solved game, from the best known complexity of its solution and the player's.</summary>
    public static class ScoreAward
    {
        /// <summary>The lowest known complexity: the game's gv and the server's best, else the player's.</summary>
        public static int ResolveCBest(Game g, int cUser, int? serverBest)
        {
            int? best = g?.gv;
            if (serverBest.HasValue && (!best.HasValue || serverBest.Value < best.Value))
                best = serverBest;
            return best ?? cUser;
        }

        /// <summary>The best complexity in points, plus what the player's solution undercuts it by.</summary>
        public static int ComputePoints(int cBest, int cUser)
        {
            int points = cBest + (cUser < cBest ? cBest - cUser : 0);
            return points < 1 ? 1 : points;
        }

        /// <summary>Generated and competition games score; the player's own games and edits do not.</summary>
        public static bool ShouldAwardPoints(FieldSessionMode mode)
        {
            return mode == FieldSessionMode.GeneratedPlay || mode == FieldSessionMode.CompetitionPlay;
        }
    }

    public static class GameMoveSoundResolver
    {
        /// <summary>The sound of a move by the cell's state after it; no sound outside play-like modes or on undo and redo.</summary>
        public static MoveSoundOutcome Resolve(bool isPlayLike, bool wasUndoRedo, GameEventType eventType,
            string oldValue, string newValue, HexaState newState)
        {
            if (!isPlayLike || wasUndoRedo || eventType != GameEventType.VALUE_CHANGED)
                return MoveSoundOutcome.None;
            if (string.IsNullOrEmpty(newValue))
                return MoveSoundOutcome.CellDeleted;
            switch (newState)
            {
                case HexaState.Error:
                case HexaState.Conflict:
                    return MoveSoundOutcome.WrongMove;
                case HexaState.SetAndUngrounded:
                    return MoveSoundOutcome.UnconnectedMove;
                case HexaState.Set:
                case HexaState.SetAndGrounded:
                    return MoveSoundOutcome.GoodMove;
                default:
                    return MoveSoundOutcome.None;
            }
        }
    }
}

/*
 * Reports what a game record carries, namely solution cells and saved state, either from a Game or
 * from raw shared text decoded through GameRecordIo. From that it picks the richest save kind.
 */
using Assets.Scripts.Conf;

namespace Assets.Scripts.Scenes.ArCon
{
    public static class GameSaveKindSupport
    {
        public static bool HasSolution(Game game)
        {
            return game?.sol != null && game.sol.Length > 0;
        }

        public static bool HasState(Game game)
        {
            return game?.st != null && game.st.Length > 0;
        }

        public static bool TryInspectRaw(string raw, out bool hasSolution, out bool hasState)
        {
            hasSolution = false;
            hasState = false;
            if (!GameRecordIo.TryDeserialize(raw, out Game game, out _))
                return false;

            hasSolution = HasSolution(game);
            hasState = HasState(game);
            return true;
        }

        /// <summary>
        /// Saved state wins over a solution, and a solution wins over the bare task. A null game
        /// yields TaskOnly.
        /// </summary>
        public static GameSaveKind InferPreferredKind(Game game)
        {
            if (HasState(game))
                return GameSaveKind.WithState;
            if (HasSolution(game))
                return GameSaveKind.WithSolution;
            return GameSaveKind.TaskOnly;
        }
    }
}

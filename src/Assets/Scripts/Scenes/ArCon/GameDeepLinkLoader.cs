/*
 * Reads the URL the app was opened with, decodes a shared puzzle from its g parameter and holds it
 * in one static slot until a dispatcher takes it. TryCaptureFromApplicationUrl has to run first.
 * TryConsumePendingGame then hands the game over once and empties the slot.
 */
using UnityEngine;

namespace Assets.Scripts.Scenes.ArCon
{
    /// <summary>Load a shared puzzle from arco.t v2 (Base64url gzip) or absoluteURL / ?g=.</summary>
    public static class GameDeepLinkLoader
    {
        private static Game pendingGame;

        public static bool HasPendingGame
        {
            get { return pendingGame != null; }
        }

        public static void TryCaptureFromApplicationUrl()
        {
            // The slot is cleared first so that a failed or absent link never leaves an older game
            // pending.
            pendingGame = null;
            string url = Application.absoluteURL;
            if (string.IsNullOrWhiteSpace(url))
                return;

            // A URL without a g value is ignored without reporting anything.
            if (string.IsNullOrEmpty(GameShareCodec.ExtractGParam(url)))
                return;

            if (!GameRecordIo.TryDeserialize(url, out Game game, out _))
                return;

            game?.StripSolution();
            pendingGame = game;
        }

        public static bool TryConsumePendingGame(DispatcherScript disp)
        {
            if (disp == null || pendingGame == null)
                return false;

            Game g = pendingGame;
            // The slot is cleared before the hand-off, so a second call returns false.
            pendingGame = null;

            disp.SetMainStateGameMode(MainStateType.NewGame, GameModeType.Hexplayer);
            disp.PendingPresetGame = g;
            return true;
        }
    }
}

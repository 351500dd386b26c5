/*
 * Converts games to and from their shared text forms. Serialize builds a payload and emits either
 * a share URL carrying compact JSON or plain JSON. TryDeserialize accepts raw JSON, a share URL or
 * a bare g value, decodes it, and lets GamePayload parse either record layout.
 */
using Assets.Scripts.Conf;

namespace Assets.Scripts.Scenes.ArCon
{
    public static class GameRecordIo
    {
        public static string Serialize(Game game, GameSaveKind saveKind, int[][] stateCells, string msg,
                                       GameShareFormat format)
        {
            var payload = GamePayload.FromGame(game, saveKind, stateCells, msg);
            if (format == GameShareFormat.Base64Url)
                return GameShareCodec.BuildShareUrl(payload.ToCompactUrlJson());
            return payload.ToJson();
        }

        public static bool TryDeserialize(string raw, out Game game, out string error)
        {
            game = null;
            error = null;

            if (string.IsNullOrWhiteSpace(raw))
            {
                error = Assets.Scripts.Conf.HexLocalization.Get("clipboard.empty");
                return false;
            }

            // The codec's own error text is dropped, and the caller sees only the localized
            // message.
            if (!GameShareCodec.TryDecodeToJson(raw, out string decodedJson, out string decodeError))
            {
                error = Assets.Scripts.Conf.HexLocalization.Get("clipboard.no_arcohex");
                return false;
            }

            return GamePayload.TryParseGameFromLegacyOrPayload(decodedJson, out game, out error);
        }
    }
}

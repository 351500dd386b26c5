using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

/// <summary>
/// A saved or shared game: the legacy <see cref="Game.ToJson"/> shape, with the save kind ("k"),
/// the play state ("st") of a state save and the game id.
/// </summary>
public class GamePayload
{
    public Game Game;
    public GameSaveKind Kind;

    /// <summary>Id of the task: a hash of its targets and sources, whatever else the game holds.</summary>
    public static string ComputeGameId(Game game)
    {
        var sb = new StringBuilder();
        AppendTriples(sb, game.t);
        sb.Append('|');
        AppendTriples(sb, game.s);
        using (var sha = SHA256.Create())
        {
            byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(sb.ToString()));
            return BitConverter.ToString(hash, 0, 16).Replace("-", "").ToLowerInvariant();
        }
    }

    private static void AppendTriples(StringBuilder sb, int[][] triples)
    {
        foreach (int[] cell in triples ?? Array.Empty<int[]>())
            sb.Append(cell[0]).Append(',').Append(cell[1]).Append(',').Append(cell[2]).Append(';');
    }

    /// <summary>The game as it is saved for the kind: the task, plus the solution or the state cells.</summary>
    public static GamePayload FromGame(Game game, GameSaveKind kind, int[][] stateCells, string msg)
    {
        // A JSON round trip copies a creator game that has no target yet too.
        Game copy = Game.FromJson(game.ToJson());
        copy.msg = GameMessage.Clamp(msg);
        copy.st = stateCells;
        copy.ApplyLoadSaveKind(kind);
        return new GamePayload { Game = copy, Kind = kind };
    }

    public string ToJson()
    {
        string legacy = Game.ToJson();
        var sb = new StringBuilder(legacy, 0, legacy.Length - 1, legacy.Length + 64);
        sb.Append(",\"k\":").Append((int)Kind);
        if (Game.st != null)
        {
            sb.Append(",\"st\":[");
            for (int i = 0; i < Game.st.Length; i++)
            {
                if (i > 0) sb.Append(',');
                int[] c = Game.st[i];
                sb.Append('[').Append(c[0]).Append(',').Append(c[1]).Append(',');
                if (Game.IsDecimalRepresentation) sb.Append(c[2]);
                else sb.Append(MyJsonUtil.ToJson(Game.FormatValue(c[2])));
                sb.Append(']');
            }
            sb.Append(']');
        }
        sb.Append(",\"id\":").Append(MyJsonUtil.ToJson(ComputeGameId(Game)));
        return sb.Append('}').ToString();
    }

    /// <summary>The JSON for a share link: no white space and no id, which the reader can compute.</summary>
    public string ToCompactUrlJson()
    {
        var obj = Newtonsoft.Json.Linq.JObject.Parse(ToJson());
        obj.Remove("id");
        return obj.ToString(Newtonsoft.Json.Formatting.None);
    }

    /// <summary>
    /// Reads a game from the legacy game JSON or a payload; a state save also fills st.
    /// Returns false with the user's error text when the JSON holds no game.
    /// </summary>
    public static bool TryParseGameFromLegacyOrPayload(string json, out Game game, out string error)
    {
        game = null;
        error = null;
        try
        {
            game = Game.FromJson(json);
            Dictionary<string, object> obj = MyJsonUtil.FromJson(json);
            if (obj.TryGetValue("st", out object st) && st != null)
                game.st = Game.ParseTriplesList((List<object>)st, game.Representation);
            return true;
        }
        catch (Exception ex) when (ex is InvalidOperationException || ex is InvalidCastException
                                   || ex is FormatException || ex is OverflowException
                                   || ex is ArgumentException || ex is NullReferenceException)
        {
            game = null;
            error = Assets.Scripts.Conf.HexLocalization.Get("clipboard.no_arcohex");
            return false;
        }
    }
}

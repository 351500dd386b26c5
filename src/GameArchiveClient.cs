/*
 * Builds a JSON body from a game's task (t, s), its reference solution (sol) and a solution value,
 * then posts it to the archive endpoint from a coroutine. PostSolveRoutine returns without sending
 * when the game lacks t or s, or has a null or empty sol. It builds the body through
 * BuildSolveRequestJson and logs only failed requests.
 */
using System;
using System.Collections;
using System.Text;
using Assets.Scripts.App;
using Assets.Scripts.Auth;
using UnityEngine;

/// <summary>
/// Archive client: sends the puzzle and its solution to the server (POST /games/archive/solve).
/// </summary>
public static class GameArchiveClient
{
    /// <summary>Builds and sends (task, solution) to the archive.</summary>
    public static IEnumerator PostSolveRoutine(Game game, int solutionValue)
    {
        if (game == null || game.t == null || game.s == null || game.sol == null || game.sol.Length == 0)
            yield break;

        // The body is built before any yield inside a try/catch, because C# forbids yield return
        // in a try block that has a catch clause. A build error ends the coroutine with a warning.
        string reqJson;
        try
        {
            reqJson = BuildSolveRequestJson(game, solutionValue);
        }
        catch (Exception exc)
        {
            Debug.LogWarning("GameArchiveClient: failed to build request: " + exc.Message);
            yield break;
        }

        string path = "/games/archive/solve?app=" + Uri.EscapeDataString(ApplicationSettings.AppCode);

        yield return GServerAPIClient.PostJson(path, reqJson, res =>
        {
            // A null result or a success stays silent. A failure logs the status and the error
            // detail, or the response body when there is no detail.
            if (res == null || res.Success)
                return;
            Debug.LogWarning("GameArchiveClient: archive upsert failed status=" + res.StatusCode
                             + " detail=" + (res.ErrorDetail ?? res.Body));
        }, false);
    }

    /// <summary>Public for tests: builds the /games/archive/solve body by the protocol.</summary>
    public static string BuildSolveRequestJson(Game game, int solutionValue)
    {
        if (game == null) throw new ArgumentNullException(nameof(game));
        // Negative solution values are sent as 0.
        if (solutionValue < 0) solutionValue = 0;

        // The id is computed from a fresh Game carrying only t and s. Its sol, msg, gv, r and n
        // take the constructor's values, so those parts of the source game do not affect the id.
        string gameId = GamePayload.ComputeGameId(new Game { t = game.t, s = game.s });
        StringBuilder sb = new StringBuilder();
        // Output shape: {"game_id":"…","task":{"t":[[x, y,
        // v]],"s":[…]},"solution":{"sol":[…]},"solution_value":N}.
        sb.Append('{');
        sb.Append("\"game_id\":").Append(MyJsonUtil.ToJson(gameId));
        sb.Append(",\"task\":{");
        sb.Append("\"t\":"); AppendXyValueArr(sb, game.t);
        sb.Append(",\"s\":"); AppendXyValueArr(sb, game.s);
        sb.Append('}');
        sb.Append(",\"solution\":{");
        sb.Append("\"sol\":"); AppendXyValueArr(sb, game.sol);
        sb.Append('}');
        sb.Append(",\"solution_value\":").Append(solutionValue);
        sb.Append('}');
        return sb.ToString();
    }

    private static void AppendXyValueArr(StringBuilder sb, int[][] arr)
    {
        sb.Append('[');
        if (arr != null)
        {
            for (int i = 0; i < arr.Length; i++)
            {
                if (i > 0) sb.Append(", ");
                var item = arr[i];
                // A null triple or one with fewer than three entries is written as [0, 0, 0]
                // instead of throwing. Values are written as plain decimal integers, unlike
                // Game.AppendXyValueArr, which formats values when the representation is not
                // decimal.
                if (item == null || item.Length < 3) item = new int[3];
                sb.Append('[').Append(item[0]).Append(", ").Append(item[1])
                    .Append(", ").Append(item[2]).Append(']');
            }
        }
        sb.Append(']');
    }
}

using Assets.Scripts.Scenes.ArCon;
using Assets.Scripts.Util.HexagonUtil;
using System;
using System.Collections.Generic;
using System.Text;


[Serializable]
public class Game
{

    /// <summary>
    /// Triples of the target: its coordinates and the value to be reached.
    /// </summary>
    public int[][] t;

    /// <summary>
    /// The values present in the game. Each entry holds three values: the x coordinate, the y coordinate and the cell's value.
    /// </summary>
    public int[][] s;

    /// <summary>
    /// The puzzle's reference solution (triples of x, y, value).
    /// </summary>
    public int[][] sol;

    /// <summary>
    /// The game session: the current state of the cells.
    /// </summary>
    public int[][] st;

    /// <summary>
    /// A message from the server to show to the user.
    /// </summary>
    public string msg;

    /// <summary>The <see cref="NumberRepresentation"/> code for t/s/sol. Missing in the JSON = decimal.</summary>
    public string r;

    /// <summary>The allowed cell values (<see cref="AllowedNumbers"/>). Missing in the JSON = "Z".</summary>
    public string n;

    /// <summary>The representation code, with a missing field taken as the default.</summary>
    public string RepresentationCode => NumberRepresentation.NormalizeCode(r);

    /// <summary>true when the numbers in the JSON are in the neutral decimal representation.</summary>
    public bool IsDecimalRepresentation => NumberRepresentation.IsDecimalCode(r);

    /// <summary>The spec of the current representation.</summary>
    public NumberRepresentation.Spec Representation => NumberRepresentation.Get(RepresentationCode);

    /// <summary>The allowed-values code, with a missing field taken as the default.</summary>
    public string AllowedNumbersCode => AllowedNumbers.NormalizeCode(n);

    /// <summary>true when the field n is missing or "Z": all integers.</summary>
    public bool IsDefaultAllowedNumbers => AllowedNumbers.IsAllIntegersCode(n);

    /// <summary>
    /// The generator version for which the server issued this puzzle.
    /// null: no version given.
    /// </summary>
    public int? gv;

    public Game()
    {
        this.t = new int[0][];
        this.s = new int[0][];
        this.sol = null;
        this.st = null;
        this.gv = null;
        this.r = "10";
        this.n = "Z";
    }

    /// <summary>
    /// Copies a game.
    /// </summary>
    /// <param name="src">The game to copy.</param>
    public Game(Game src)
    {
        // Only the first target triple is copied; any further targets in src are dropped. src.t
        // must have at least one element. st is not copied.
        this.t = new int[1][];

        this.t[0] = new int[3];
        this.t[0][0] = src.t[0][0];
        this.t[0][1] = src.t[0][1];
        this.t[0][2] = src.t[0][2];

        this.s = new int[src.s.Length][];

        for (int i = 0; i < src.s.Length; i++)
        {
            this.s[i] = new int[3];
            this.s[i][0] = src.s[i][0];
            this.s[i][1] = src.s[i][1];
            this.s[i][2] = src.s[i][2];
        }

        if (src.sol != null)
        {
            this.sol = new int[src.sol.Length][];
            for (int i = 0; i < src.sol.Length; i++)
            {
                this.sol[i] = new int[3];
                this.sol[i][0] = src.sol[i][0];
                this.sol[i][1] = src.sol[i][1];
                this.sol[i][2] = src.sol[i][2];
            }
        }

        this.gv = src.gv;
        this.msg = src.msg;
        // A null r or n in the source is replaced by the defaults for decimal and all integers.
        this.r = src.r ?? "10";
        this.n = src.n ?? "Z";
    }

    public bool TargetExists()
    {
        return t != null && t.Length > 0;
    }

    public (int x, int y, int v) getTarget(int tIdx)
    {
        return (t[tIdx][0], t[tIdx][1], t[tIdx][2]);
    }

    public (int x, int y, int v) getTarget()
    {
        return getTarget(0);
    }

    public (int x, int y) getTargetHexCoord(int tIdx)
    {
        return (t[tIdx][0], t[tIdx][1]);
    }

    public (int x, int y) getTargetHexCoord()
    {
        return getTargetHexCoord(0);
    }

    public int getTargetX(int tIdx)
    { return t[tIdx][0]; }
    public int getTargetY(int tIdx)
    { return t[tIdx][1]; }

    public int getTargetValue(int tIdx)
    { return t[tIdx][2]; }

    public int getTargetX()
    { return getTargetX(0); }
    public int getTargetY()
    { return getTargetY(0); }

    public int getTargetValue()
    { return getTargetValue(0); }

    public int getSourceCount()
    { return s.Length; }

    public (int x, int y, int v) getSource(int sourceIdx)
    {
        return (s[sourceIdx][0], s[sourceIdx][1], s[sourceIdx][2]);
    }

    public (int x, int y) getSourceHexCoord(int sourceIdx)
    {
        return (s[sourceIdx][0], s[sourceIdx][1]);
    }

    public int getSourceX(int sourceIdx)
    { return s[sourceIdx][0]; }
    public int getSourceY(int sourceIdx)
    { return s[sourceIdx][1]; }

    public int getSourceValue(int sourceIdx)
    { return s[sourceIdx][2]; }


    string XyValueToString(int[] arr)
    {
        if (arr == null || arr.Length != 3)
            return "ERROR";

        return "{x:" + arr[0].ToString() + ",y:" + arr[1].ToString() + ",v:" + arr[2].ToString() + "}";

    }

    string XyValueArrToString(int[][] arr)
    {
        if (arr == null)
            return "-arr-error-";

        string outString = "[";
        bool bFirst = true;
        for (int i = 0; i < arr.Length; i++)
        {
            if (bFirst)
                bFirst = false;
            else
                outString += ",";
            outString += XyValueToString(arr[i]);
        }

        outString += "]";

        return outString;
    }

    /// <summary>
    /// The index bounds of the cells of the target t[0], s and sol.
    /// </summary>
    public (int idxXMin, int idxYMin, int idxXMax, int idxYMax) GetIdxBounds()
    {
        // Bounds start from the first target only, so t must not be empty. Extra targets are
        // ignored.
        int xMin = t[0][0];
        int xMax = t[0][0];
        int yMin = t[0][1];
        int yMax = t[0][1];

        for (int i = 0; i < s.Length; i++)
        {
            int six = s[i][0];
            int siy = s[i][1];

            if (six < xMin)
                xMin = six;
            if (siy < yMin)
                yMin = siy;
            if (six > xMax)
                xMax = six;
            if (siy > yMax)
                yMax = siy;
        }

        if (sol != null)
        {
            for (int i = 0; i < sol.Length; i++)
            {
                int six = sol[i][0];
                int siy = sol[i][1];

                if (six < xMin)
                    xMin = six;
                if (siy < yMin)
                    yMin = siy;
                if (six > xMax)
                    xMax = six;
                if (siy > yMax)
                    yMax = siy;
            }
        }

        return (xMin, yMin, xMax, yMax);
    }

    /// <summary>
    /// The outermost cells in x (with their y) and in y (with their x) among t[0], s and sol.
    /// </summary>
    public (int idxXMin, int idxYMin, int idxXPostMin,
            int idxYPostMin, int idxXMax, int idxYMax,
            int idxXPostMax, int idxYPostMax)
        GetIdxBoundCoords()
    {
        #region start values

        int t0x = t[0][0];
        int t0y = t[0][1];

        // Start values of the results
        int xMinCd = t0x;
        int idxXPostMin = t0x;
        int idxYMin = t0y;
        int idxYPostMin = t0y;

        int xMaxCd = t0x;
        int idxXPostMax = t0x;
        int idxYMax = t0y;
        int idxYPostMax = t0y;

        #endregion


        // from s
        #region s coords

        for (int i = 0; i < s.Length; i++)
        {
            int six = s[i][0];
            int siy = s[i][1];

            // x bounds with the matching cell coordinate
            if (six < xMinCd)
            {
                xMinCd = six;
                idxYMin = siy;
            }
            if (six > xMaxCd)
            {
                xMaxCd = six;
                idxYMax = siy;
            }

            // y bounds with the matching cell coordinate
            if (siy < idxYPostMin || siy == idxYPostMin && six % 2 == 0)
            {
                idxXPostMin = six;
                idxYPostMin = siy;
            }
            if (siy > idxYPostMax || siy == idxYPostMax && six % 2 != 0)
            {
                idxXPostMax = six;
                idxYPostMax = siy;
            }

        }

        #endregion


        // from sol (if any)
        #region solution coords

        if (sol != null)
        {
            for (int i = 0; i < sol.Length; i++)
            {
                int six = sol[i][0];
                int siy = sol[i][1];

                // x bounds with the matching cell coordinate
                if (six < xMinCd)
                {
                    xMinCd = six;
                    idxYMin = siy;
                }
                if (six > xMaxCd)
                {
                    xMaxCd = six;
                    idxYMax = siy;
                }

                // y bounds with the matching cell coordinate
                if (siy < idxYPostMin || siy == idxYPostMin && six % 2 == 0)
                {
                    idxXPostMin = six;
                    idxYPostMin = siy;
                }
                if (siy > idxYPostMax || siy == idxYPostMax && six % 2 != 0)
                {
                    idxXPostMax = six;
                    idxYPostMax = siy;
                }

            }
        }

        #endregion


        return (xMinCd, idxYMin, idxXPostMin, idxYPostMin,
            xMaxCd, idxYMax, idxXPostMax, idxYPostMax);
    }

    /// <summary>
    /// The middle of the puzzle's index box (absolute, rounded).
    /// </summary>
    public (int xAbs, int yAbs) GetRoundedCenterIdx()
    {
        var (xMinAbs, yMinAbs, xMaxAbs, yMaxAbs) = GetIdxBounds();

        // The midpoint is rounded to nearest even on .5 by Math.Round. For example, bounds 1 and 4
        // give 2.5, which rounds to 2. The +0.1 guards the int cast against values just below an
        // integer.
        int xAbs = (int)(Math.Round((xMinAbs + xMaxAbs) / 2.0f) + 0.1);
        int yAbs = (int)(Math.Round((yMinAbs + yMaxAbs) / 2.0f) + 0.1);

        return (xAbs, yAbs);
    }

    public override String ToString()
    {
        return "{TARGET:" + XyValueArrToString(t) + ", SOURCE:" + XyValueArrToString(s) + "}";
    }

    /// <summary>Triples (x, y, value) in the chosen representation.</summary>
    void AppendXyValueArr(StringBuilder sb, int[][] arr)
    {
        NumberRepresentation.Spec spec = Representation;
        // Decimal games write values as JSON numbers. Other representations write formatted
        // strings, so any digits they use survive.
        bool escapeValues = !IsDecimalRepresentation;
        sb.Append('[');
        if (arr != null)
        {
            for (int i = 0; i < arr.Length; i++)
            {
                if (i > 0)
                    sb.Append(", ");
                int[] item = arr[i];
                sb.Append('[').Append(item[0]).Append(", ").Append(item[1]).Append(", ");
                if (escapeValues)
                {
                    string preciseValue = spec.Format(item[2]);
                    sb.Append(MyJsonUtil.ToJson(preciseValue));
                }
                else
                {
                    sb.Append(item[2]);
                }
                sb.Append(']');
            }
        }
        sb.Append(']');
    }

    public string ToJson()
    {
        StringBuilder sb = new StringBuilder();
        sb.Append('{');
        sb.Append("\"t\":");
        AppendXyValueArr(sb, t);
        sb.Append(",\"s\":");
        AppendXyValueArr(sb, s);
        if (sol != null)
        {
            sb.Append(",\"sol\":");
            AppendXyValueArr(sb, sol);
        }
        // r, n, gv and msg are written only when they differ from their defaults, matching
        // FromJson, which treats a missing field as the default.
        if (!IsDecimalRepresentation)
        {
            sb.Append(",\"r\":");
            sb.Append(MyJsonUtil.ToJson(RepresentationCode));
        }
        if (!IsDefaultAllowedNumbers)
        {
            sb.Append(",\"n\":");
            sb.Append(MyJsonUtil.ToJson(AllowedNumbersCode));
        }
        // st is never serialised here.
        if (gv != null)
            sb.Append(",\"gv\":").Append(gv.Value);
        if (!string.IsNullOrEmpty(msg))
        {
            sb.Append(",\"msg\":");
            sb.Append(MyJsonUtil.ToJson(msg));
        }

        sb.Append('}');

        return sb.ToString();
    }

    /// <summary>Formats a value in the chosen representation (for display, the overlay and so on).</summary>
    public string FormatValue(int value)
    {
        return Representation.Format(value);
    }

    /// <summary>Parses a string the user typed in the chosen representation into a number.</summary>
    public bool TryParseValue(string text, out int value)
    {
        return Representation.TryParse(text, out value);
    }

    /// <summary>Removes the reference solution (sol).</summary>
    public void StripSolution()
    {
        this.sol = null;
    }

    /// <summary>Removes the game session (the cell state).</summary>
    public void StripState()
    {
        this.st = null;
    }

    /// <summary>
    /// TaskOnly keeps just the task. WithSolution drops the play state and WithState drops the
    /// solution. Other kinds leave everything.
    /// </summary>
    public void ApplyLoadSaveKind(GameSaveKind kind)
    {
        switch (kind)
        {
            case GameSaveKind.TaskOnly:
                StripSolution();
                StripState();
                break;
            case GameSaveKind.WithSolution:
                StripState();
                break;
            case GameSaveKind.WithState:
                StripSolution();
                break;
        }
    }

    public static Game FromJson(String str)
    {
        var obj = MyJsonUtil.FromJson(str);
        if (obj == null)
        {
            throw new InvalidOperationException("String " + str + " cannot be parsed to the game");
        }

        string representationCode = "10";
        if (obj.TryGetValue("r", out object r) && r != null)
        {
            // An unknown representation code fails the whole load instead of falling back to
            // decimal.
            representationCode = NumberRepresentation.NormalizeCode(r.ToString());
            if (!NumberRepresentation.TryGet(representationCode, out _))
            {
                throw new InvalidOperationException("Unknown number representation r=" + r);
            }
        }

        NumberRepresentation.Spec spec = NumberRepresentation.Get(representationCode);

        string allowedCode = "Z";
        if (obj.TryGetValue("n", out object n) && n != null)
        {
            allowedCode = AllowedNumbers.ParseCodeOrThrow(n);
        }

        obj.TryGetValue("t", out object t);
        if (t == null)
            throw new InvalidOperationException("There is no key \"t\" (=target) in the String:" + str);

        // The cast throws if t is not a JSON array.
        int[][] target = ParseTriplesList((List<object>)t, spec);

        obj.TryGetValue("s", out object s);
        if (s == null)
            throw new InvalidOperationException("There is no key \"s\" (=source) in the String:" + str);


        int[][] source = ParseTriplesList((List<object>)s, spec);

        obj.TryGetValue("sol", out object sol);

        int[][] solCoords = null;
        if (sol != null)
            solCoords = ParseTriplesList((List<object>)sol, spec);

        obj.TryGetValue("msg", out object msg);
        // The server message is clamped before it is stored.
        String msgFromServer = msg == null ? null : GameMessage.Clamp(msg.ToString());

        obj.TryGetValue("gv", out object gvObj);
        // gv must be an integer string, or int.Parse throws.
        int? gvValue = gvObj == null ? (int?)null : int.Parse(gvObj.ToString());

        var game = new Game()
        {
            t = target,
            s = source,
            sol = solCoords,
            msg = msgFromServer,
            gv = gvValue,
            r = representationCode,
            n = allowedCode
        };
        return game;
    }


    /// <summary>
    /// Parses a list of triples [[x,y,value] × N].
    /// </summary>
    internal static int[][] ParseTriplesList(List<object> list, NumberRepresentation.Spec spec)
    {
        if (list == null)
            return Array.Empty<int[]>();

        int[][] retval = new int[list.Count][];
        for (int i = 0; i < list.Count; i++)
        {
            var listBySecondLevel = (List<object>)list[i];

            retval[i] = new int[3];
            retval[i][0] = int.Parse(listBySecondLevel[0].ToString());
            retval[i][1] = int.Parse(listBySecondLevel[1].ToString());
            retval[i][2] = ParseValueToken(listBySecondLevel[2], spec);
        }

        return retval;
    }

    /// <summary>Returns the number of a cell value's JSON token, read by spec only; a decimal spec also takes a plain int.</summary>
    internal static int ParseValueToken(object token, NumberRepresentation.Spec spec)
    {
        if (token == null)
        {
            throw new InvalidOperationException("Missing cell value.");
        }

        // Numeric tokens are taken as they are. A long or double is truncated by the cast without
        // a range check.
        if (token is int intTok)
        {
            return intTok;
        }
        if (token is long longTok)
        {
            return (int)longTok;
        }
        if (token is double doubleTok)
        {
            return (int)doubleTok;
        }

        string text = token.ToString();
        if (spec.TryParse(text, out int value))
        {
            return value;
        }
        // In decimal, a plain integer string is also accepted when the spec rejects it.
        if (spec.Code == "10" && int.TryParse(text, out int decimalValue))
        {
            return decimalValue;
        }
        throw new InvalidOperationException("Cannot parse cell value '" + text + "' for representation " + spec.Code);
    }


} // class Game

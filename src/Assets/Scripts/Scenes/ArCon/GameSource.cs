/*
 * Generates random puzzles on the shared play field. Source cells come from a random layout
 * pattern that is flipped, rotated and moved near the board centre. The layout is redrawn until
 * its links are not all parallel, and its values are divided by their common divisor. The sources
 * are written into the field through GameLogic, and moves are then added one random valid cell at
 * a time until the target's path complexity reaches the level's minimum. The result is checked
 * against allowed values and the row limit, packed into a Game and centred; failed attempts retry
 * and then fall back to lower levels.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Prefabs;
using Assets.Scripts.Util.HexagonUtil;

namespace Assets.Scripts.Scenes.ArCon
{
    /// <summary>
    /// A source cell before it is placed, holding grid position, value and move number. Generated
    /// sources use move number 0, and ToString leaves the move number out.
    /// </summary>
    public class PrimitiveCell
    {
        public int x;
        public int y;

        public int value;
        public int moveNr;

        public PrimitiveCell(int x, int y, int value, int moveNr)
        {
            this.x = x;
            this.y = y;
            this.value = value;
            this.moveNr = moveNr;
        }

        public override string ToString()
        {
            return "[" + x + ", " + y + ", " + value + "]";
        }
    }

    class GameSource
    {
        /// <summary>
        /// The field and settings are taken from the GameLogic once, in the constructor. Every
        /// generation step reads and changes this shared field state.
        /// </summary>
        GameLogic gl;
        FieldScript pf;
        Assets.Scripts.Conf.GameSettings gamset;

        /// <summary>
        /// Alternative source layouts given as [x, y] offsets. Each has three cells except the
        /// last, which has four.
        /// </summary>
        internal static readonly int[][][] HexSourceGeoPattern =
        {
            new[] { new[] { 0, 0 }, new[] { 0, 1 }, new[] { 1, 0 } },
            new[] { new[] { 0, 0 }, new[] { 0, 2 }, new[] { 1, 0 } },
            new[] { new[] { 0, 1 }, new[] { 0, 2 }, new[] { 1, 0 } },
            new[] { new[] { 0, 1 }, new[] { 0, 3 }, new[] { 1, 0 } },
            new[] { new[] { 0, 0 }, new[] { 0, 2 }, new[] { 2, 1 } },
            new[] { new[] { 0, 1 }, new[] { 0, 3 }, new[] { 2, 0 } },
            new[] { new[] { 0, 0 }, new[] { 1, 0 }, new[] { 4, 1 }, new[] { 5, 1 } }
        };

        /// <summary>
        /// Square-grid source layouts given as [x, y] offsets of three cells each. Generation picks
        /// one at random and transforms it before placing it.
        /// </summary>
        internal static readonly int[][][] SquareSourceGeoPattern =
        {
            new[] { new[] { 0, 0 }, new[] { 1, 0 }, new[] { 0, 1 } },
            new[] { new[] { 0, 0 }, new[] { 1, 0 }, new[] { 0, 2 } },
            new[] { new[] { 0, 0 }, new[] { 2, 0 }, new[] { 0, 2 } },
            new[] { new[] { 0, 0 }, new[] { 1, 0 }, new[] { 2, 2 } },
            new[] { new[] { 0, 0 }, new[] { 2, 0 }, new[] { 1, 1 } },
            new[] { new[] { 1, 0 }, new[] { 2, 0 }, new[] { 0, 1 } },
            new[] { new[] { 1, 0 }, new[] { 3, 0 }, new[] { 0, 1 } },
            new[] { new[] { 2, 0 }, new[] { 3, 0 }, new[] { 0, 2 } },
            new[] { new[] { 2, 0 }, new[] { 4, 0 }, new[] { 0, 2 } },
            new[] { new[] { 0, 0 }, new[] { 4, 0 }, new[] { 2, 2 } },
            new[] { new[] { 3, 0 }, new[] { 0, 1 }, new[] { 1, 2 } }
        };

        public GameSource(GameLogic argGL)
        {
            gl = argGL;
            pf = gl.PlayFieldScript;
            gamset = gl.MyGameSettings;
        }

        /// <summary>
        /// Number of tries at one level before dropping to the next lower level.
        /// </summary>
        internal const int AttemptsBeforeComplexityReduction = 50;

        /// <summary>
        /// Tries each level from the requested one downward, with 50 random attempts per level, and
        /// returns the first game built. A result below the requested level is logged as a warning.
        /// If every level fails, or the level is below 1 so no level is tried, the method throws.
        /// </summary>
        public Game CreateGameByLevel(int level, int colCnt, int halfRowCnt)
        {
            foreach (int actualLevel in ComplexityFallbackLevels(level))
            {
                for (int attempt = 0; attempt < AttemptsBeforeComplexityReduction; attempt++)
                {
                    var game = TryCreateGameByLevel(actualLevel, colCnt, halfRowCnt);
                    if (game != null)
                    {
                        if (actualLevel < level)
                            Debug.LogWarning(
                                "CreateGameByLevel: could not reach complexity level " + level
                                + " with the 3-cell row limit; using level " + actualLevel
                                + " (min complexity " + MinComplexityByLevel(actualLevel) + ").");
                        return game;
                    }
                }
            }

            throw new InvalidOperationException(
                "CreateGameByLevel: could not generate a game satisfying target and non-negative constraints.");
        }

        /// <summary>
        /// Lists the requested level and every lower level down to 1; for example, 3 gives [3, 2,
        /// 1]. Levels below 1 give an empty list.
        /// </summary>
        internal static int[] ComplexityFallbackLevels(int requestedLevel)
        {
            if (requestedLevel < 1)
                return Array.Empty<int>();

            int[] levels = new int[requestedLevel];
            for (int i = 0; i < requestedLevel; i++)
                levels[i] = requestedLevel - i;
            return levels;
        }

        /// <summary>
        /// Builds one game, or returns null when this random attempt fails; null makes
        /// CreateGameByLevel try again.
        /// </summary>
        private Game TryCreateGameByLevel(int level, int colCnt, int halfRowCnt)
        {
            int actualComplexity;

            List<PrimitiveCell> sl = generateRandomSourceInCenter(level, colCnt, halfRowCnt);

            // The field is cleared before sources are placed, because every attempt reuses the
            // same field.
            pf.ResetHexas();

            // default values for sources
            foreach (PrimitiveCell pc in sl)
            {   HexaScript h = pf.getHpArr().GetObj(pc.x, pc.y);
                h.Text = NumberRepresentation.Active.Format(pc.value);
                h.MyState = HexaState.Source;
                gl.ProcessCell(h);
            }

            HexaScript target;

            List<HexaScript> pathFromStartToTarget = new List<HexaScript>();
            List<(int x, int y, bool isMiddle)> pathSoFar = new List<(int x, int y, bool isMiddle)>();

            actualComplexity = 0;

            HexaScript lastCreatedHexa = null;
            // Caps the number of added moves at the board size, so an attempt that never reaches
            // the complexity ends instead of looping.
            int cellCnt = colCnt * halfRowCnt;
            int countSteps = 0;
            // The second condition keeps adding moves until complexity is at least 2 even when the
            // level's minimum is lower, for example at level 0, where MinComplexityByLevel gives
            // 0.
            while (actualComplexity < MinComplexityByLevel(level) || actualComplexity <= 1)
            {
                if (countSteps >= cellCnt)
                    return null;

                lastCreatedHexa = generateNewMove(pathSoFar, colCnt, halfRowCnt);
                if (lastCreatedHexa == null)
                    return null;

                pathFromStartToTarget.Add(lastCreatedHexa);
                // Each placed cell's skip-2 flag is recorded with its coordinates for the
                // row-limit checks.
                pathSoFar.Add((lastCreatedHexa.X, lastCreatedHexa.Y, lastCreatedHexa.LastPlacedViaSkip2));
                // Recomputes the path behind the newest cell and its complexity. The newest cell
                // is the target candidate, so the last cell placed when the loop ends becomes the
                // target.
                gl.CalculatePathOfTargetCell(lastCreatedHexa);
                actualComplexity = gl.SortPathCalculateComplexity(lastCreatedHexa);
                countSteps++;

                if (lastCreatedHexa.MyState == HexaState.Error
                    || lastCreatedHexa.GetValue() == null)
                    return null;
            }
            target = lastCreatedHexa;

            int? targetVal = target.GetValue();
            // The target is checked with realMove set, while the path cells below are checked with
            // the plain allowed-value rule.
            if (!targetVal.HasValue || !gamset.IsAllowedGeneratedCellValue(targetVal.Value, realMove: true))
                return null;

            // solution cells must respect the allowed values
            foreach (HexaScript h in lastCreatedHexa.Path)
            {
                int? pv = h.GetValue();
                if (pv.HasValue && !gamset.IsAllowedCellValue(pv.Value))
                    return null;
            }

            // Maps generated moves by coordinate to their skip-2 flag, so the flags can be
            // reattached in path order below.
            var pathMoveMiddleByCoord = new Dictionary<(int x, int y), bool>();
            foreach ((int x, int y, bool isMiddle) pmm in pathSoFar)
                pathMoveMiddleByCoord[(pmm.x, pmm.y)] = pmm.isMiddle;

            var pathMoveMiddleFlags = new List<(int x, int y, bool isMiddle)>();
            foreach (HexaScript h in lastCreatedHexa.Path)
            {
                // A path cell with no entry in the map counts as not placed via skip 2.
                bool isMiddle = pathMoveMiddleByCoord.TryGetValue((h.X, h.Y), out bool m) && m;
                pathMoveMiddleFlags.Add((h.X, h.Y, isMiddle));
            }

            // The row limit is checked again on the whole path in path order, because
            // CandidateAllowed checked each move only against the moves placed before it.
            if (!RowSegmentLimit.PathSatisfiesRowLimit(pathMoveMiddleFlags, colCnt, halfRowCnt))
                return null;

            NumberRepresentation.Spec actualReprType = NumberRepresentation.Active;

            // copy the solution into an array in ArCon transitional game format
            var tmpSol = new List<int[]>();
            // the target cell will not be included
            foreach (HexaScript h in lastCreatedHexa.Path)
            {   int? val = h.GetValue();
                if (val != null)
                {   tmpSol.Add(new[] { h.X, h.Y, (int)val });
                }
            }

            Game g = new Game();
            // Records the number representation active during generation, which is the same one
            // used to format the cell texts above.
            g.r = actualReprType.Code;
            // there is only one target value
            g.t = new[] { new[] { target.X, target.Y, targetVal.Value } };
            g.s = new int[sl.Count][];
            for (int i = 0; i < sl.Count; i++)
            {   PrimitiveCell pr = sl[i];
                g.s[i] = new[] { pr.x, pr.y, pr.value };
            }
            g.sol = tmpSol.ToArray();
            // gv stores the complexity actually reached, which can exceed the level's minimum.
            g.gv = actualComplexity;

            return centralizeGame(g, colCnt, halfRowCnt);
        }

        /// <summary>
        /// The minimum path complexity is the smaller of round(level × 1.75) and a value from a
        /// table for levels 3 to 7, or max(3, round(level × 1.15)) otherwise. For example, level 4
        /// gives min(7, 6) = 6 and level 8 gives min(14, 9) = 9. Math.Round rounds halves to even,
        /// so level 2 gives min(round(3.5) = 4, 3) = 3.
        /// </summary>
        internal static int MinComplexityByLevel(int level)
        {
            int complexityByScale = (int)Math.Round(level * 1.75);
            int complexityByLevel = level switch
            {
                3 => 5,
                4 => 6,
                5 => 7,
                6 => 8,
                7 => 8,
                _ => Math.Max(3, (int)Math.Round(level * 1.15))
            };

            return Math.Min(complexityByScale, complexityByLevel);
        }

        private Game centralizeGame(Game g, int colCnt, int halfRowCnt)
        {
            return CentralizeSquareGame(g, colCnt, halfRowCnt);
        }

        /// <summary>
        /// Shifts the game so that the centre of its coordinate bounds lands on the board centre.
        /// For example, with colCnt 9 and x spanning 2 to 4, vX = (8 − 6) / 2 = 1, which moves x to
        /// 3–5 around column 4. Integer division truncates, so an odd difference leaves the game
        /// half a cell off centre.
        /// </summary>
        private Game CentralizeSquareGame(Game g, int colCnt, int rowCnt)
        {
            (int minX, int minY, int maxX, int maxY) = g.GetIdxBounds();

            int vX = (colCnt - 1 - ((minX) + maxX)) / 2;
            int vY = (rowCnt - 1 - ((minY) + maxY)) / 2;
            SquareTransformer st = new SquareTransformer();
            st.addTransformElement(SquareTransformType.MoveByVector, vX, vY);
            return CreateTransformedSquareGame(g, st);
        }

        /// <summary>
        /// Transforms the x and y of every target, source and solution entry, reading from orig and
        /// writing into the copy built by the Game copy constructor. Values are left untouched, and
        /// a null solution is skipped.
        /// </summary>
        public Game CreateTransformedSquareGame(Game orig, SquareTransformer st)
        {
            Game tgt = new Game(orig);
            for (int i = 0; i < tgt.t.Length; i++)
            {   (tgt.t[i][0], tgt.t[i][1]) = st.doTransform(orig.t[i][0], orig.t[i][1]);
            }

            for (int i = 0; i < tgt.s.Length; i++)
            {   (tgt.s[i][0], tgt.s[i][1]) = st.doTransform(orig.s[i][0], orig.s[i][1]);
            }

            if (tgt.sol != null)
            {   for (int i = 0; i < tgt.sol.Length; i++)
                {   (tgt.sol[i][0], tgt.sol[i][1]) = st.doTransform(orig.sol[i][0], orig.sol[i][1]);
                }
            }
            return tgt;
        }

        /// <summary>
        /// Works the same way as CreateTransformedSquareGame, but with a hex-grid transformer.
        /// </summary>
        public Game CreateTransformedGame(Game orig, HexaTransformer ht)
        {
            Game tgt = new Game(orig);
            for (int i = 0; i < tgt.t.Length; i++)
            {   (tgt.t[i][0], tgt.t[i][1]) = ht.doTransform(orig.t[i][0], orig.t[i][1]);
            }

            for (int i = 0; i < tgt.s.Length; i++)
            {   (tgt.s[i][0], tgt.s[i][1]) = ht.doTransform(orig.s[i][0], orig.s[i][1]);
            }

            if (tgt.sol != null)
            {   for (int i = 0; i < tgt.sol.Length; i++)
                {   (tgt.sol[i][0], tgt.sol[i][1]) = ht.doTransform(orig.sol[i][0], orig.sol[i][1]);
                }
            }
            return tgt;
        }

        /// <summary>
        /// Candidates are drawn only from empty cells that their pairs mark Set (one agreeing value)
        /// and that pass the row limit, so each valid cell has the same chance.
        /// </summary>
        private HexaScript generateNewMove(List<(int x, int y, bool isMiddle)> pathSoFar, int colCnt, int halfRowCnt)
        {   var none = pf.HexasByState.GetValueOrDefault(HexaState.Set, new SortedSet<HexaScript>());

            // Pick valid candidates first, then draw uniformly from them.
            var candidates = new List<(HexaScript hex, int value, bool isMiddle)>();
            // The loop runs over the cells in the Set state, read from the field's state index; if
            // that state has no entry, the empty default yields no candidates.
            foreach (HexaScript h in none)
            {
                if (TryPickGeneratedMove(h, out int attachedValue, out bool isMiddle)
                    && RowSegmentLimit.CandidateAllowed(pathSoFar, h.X, h.Y, isMiddle, colCnt, halfRowCnt))
                {
                    candidates.Add((h, attachedValue, isMiddle));
                }
            }

            // With no candidate the path cannot grow, and the caller abandons the attempt.
            if (candidates.Count == 0)
                return null;

            int idx = UnityEngine.Random.Range(0, candidates.Count);
            var (selected, value, selectedIsMiddle) = candidates[idx];
            // The skip-2 flag and the text are set before ProcessCell. TryCreateGameByLevel later
            // reads the flag back into pathSoFar.
            selected.LastPlacedViaSkip2 = selectedIsMiddle;
            selected.Text = NumberRepresentation.Active.Format(value);
            gl.ProcessCell(selected);
            return selected;
        }

        /// <summary>
        /// Accepts a cell only if every pair touching it with an allowed value proposes the same
        /// value; pairs with no value or a disallowed value are ignored. For example, pairs giving
        /// 5, 5 and a disallowed value yield 5, while pairs giving 5 and 7 reject the cell. One
        /// agreeing pair is then chosen at random, and its link type decides whether the move
        /// counts as a skip-2 move.
        /// </summary>
        private bool TryPickGeneratedMove(HexaScript hex, out int value, out bool isMiddle)
        {
            value = 0;
            isMiddle = false;
            var relatedPairs = new List<HexaPair>();
            int? commonValue = null;

            foreach (HexaPair r in hex.GetAssociatedPairList())
            {
                int? relatedValue = r.GetAssociatedValue();
                if (!relatedValue.HasValue || !gamset.IsAllowedGeneratedCellValue(relatedValue.Value))
                    continue;

                if (!commonValue.HasValue)
                    commonValue = relatedValue;
                else if (commonValue.Value != relatedValue.Value)
                    return false;

                relatedPairs.Add(r);
            }

            if (relatedPairs.Count == 0 || !commonValue.HasValue)
                return false;

            var pair = relatedPairs[UnityEngine.Random.Range(0, relatedPairs.Count)];
            value = commonValue.Value;
            var linkValueType = GridLinks.GetLinkValueType(pair.as1.X, pair.as1.Y, pair.as2.X, pair.as2.Y);
            isMiddle = RowSegmentLimit.IsSkip2Link(linkValueType);
            return true;
        }

        // will find the middle point of a chosenPattern
        // (or near it)
        private int[] findMiddlePointOfCoordinates(int[][] chosenGeoPattern)
        {   int minX = int.MaxValue;
            int minY = int.MaxValue;
            int maxX = int.MinValue;
            int maxY = int.MinValue;

            for (int i = 0; i < chosenGeoPattern.Length; i++)
            {
                int x = chosenGeoPattern[i][0];
                int y = chosenGeoPattern[i][1];
                if (x < minX)
                {   minX = x;
                }
                if (y < minY)
                {
                    minY = y;
                }

                if (x > maxX)
                {   maxX = x;
                }
                if (y > maxY)
                {
                    maxY = y;
                }
            }
            // Takes the centre of the bounding box, truncated. For example, offsets spanning x 0
            // to 3 and y 0 to 1 give (1, 0).
            int middleX = (minX + maxX) / 2;
            int middleY = (minY + maxY) / 2;

            return new[] { middleX, middleY};
        }

        /// <summary>
        /// Accepts a layout only if it has at least two sources and two linked source pairs, and
        /// succeeds as soon as two links are not parallel. If every pair link is parallel, the
        /// layout still passes when some source is unlinked from, or linked non-parallel to, the
        /// first linked pair's first cell.
        /// </summary>
        internal static bool CheckSourcePlausibility(List<PrimitiveCell> sourceList)
        {
            if (sourceList == null || sourceList.Count < 2)
                return false;

            var linkedPairs = new List<(PrimitiveCell a, PrimitiveCell b, LinkValueType linkType)>();
            for (int i = 0; i < sourceList.Count - 1; i++)
            {
                for (int j = i + 1; j < sourceList.Count; j++)
                {
                    LinkValueType linkType = GridLinks.GetLinkValueType(
                        sourceList[i].x, sourceList[i].y, sourceList[j].x, sourceList[j].y);
                    if (linkType != LinkValueType.None)
                        linkedPairs.Add((sourceList[i], sourceList[j], linkType));
                }
            }

            if (linkedPairs.Count < 2)
                return false;

            for (int i = 0; i < linkedPairs.Count - 1; i++)
            {
                for (int j = i + 1; j < linkedPairs.Count; j++)
                {
                    if (!GridLinks.LinkValuesAreParallel(linkedPairs[i].linkType, linkedPairs[j].linkType))
                        return true;
                }
            }

            var anchor = linkedPairs[0].a;
            var anchorLink = linkedPairs[0].linkType;

            foreach (var cell in sourceList)
            {
                if (cell.x == anchor.x && cell.y == anchor.y)
                    continue;

                LinkValueType link = GridLinks.GetLinkValueType(anchor.x, anchor.y, cell.x, cell.y);
                if (link == LinkValueType.None || !GridLinks.LinkValuesAreParallel(anchorLink, link))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Each rejected layout is discarded whole, and a fresh pattern, transform and set of
        /// values are drawn.
        /// </summary>
        private List<PrimitiveCell> generateRandomSourceInCenter(int level, int colCnt, int halfRowCnt)
        {
            List<PrimitiveCell> sourceList = null;

            bool plausible = false;

            while (!plausible)
            {
                sourceList = generateRandomSourceInCenterUnchecked(level, colCnt, halfRowCnt);
                plausible = CheckSourcePlausibility(sourceList);
            }
            return sourceList;
        }

        private List<PrimitiveCell> generateRandomSourceInCenterUnchecked(int level, int colCnt, int halfRowCnt)
        {
            int[][][] geoPatternList = SquareSourceGeoPattern;

            // chose random a geopattern
            int idxOfGeoPattern = UnityEngine.Random.Range(0, geoPatternList.Length);

            int[][] chosenGeoPattern = geoPatternList[idxOfGeoPattern];

            // get its middle point
            int[] middlePoint = findMiddlePointOfCoordinates(chosenGeoPattern);


            // calculate the transformations parameter for the random element
            bool flipIt = UnityEngine.Random.Range(0, 2) == 0;
            // Integer Random.Range excludes its upper bound, so this gives 0 to 2·level − 1
            // quarter turns, for example 0 to 5 at level 3. The flip is a coin toss.
            int rotationCnt = UnityEngine.Random.Range(0, 2 * level);

            // the adjustments to the center of the board. Thereby will the border lines
            //  move some cells outside of the field
            int vX = colCnt / 2;
            // For example, colCnt 9 and halfRowCnt 8 move the pattern by (4, 2).
            int vY = halfRowCnt / 4;

            // transform to to the center point
            var st = new SquareTransformer();

            // flip it
            if (flipIt)
            {   st.addTransformElement(SquareTransformType.FlipAroundHorizontalAxis, middlePoint[0], middlePoint[1]);
            }

            // do random rotation
            for (int i = 0; i < rotationCnt; i++)
            {   st.addTransformElement(SquareTransformType.Rotate90AroundPoint, middlePoint[0], middlePoint[1]);
            }

            // The move is added after the flip and the rotations, which pivot on the pattern's
            // middle point.
            st.addTransformElement(SquareTransformType.MoveByVector, vX, vY);
            return BuildSourceListFromTransformedPattern(chosenGeoPattern, st.doTransform);
        }

        /// <summary>
        /// Turns pattern offsets into sources with random values from the effective minimum to the
        /// effective maximum, both inclusive. Once a zero is drawn, every later value is redrawn
        /// until it is non-zero, so at most one source is zero. All values are then divided by
        /// their common divisor, so that, for example, 4, −6, 0 becomes 2, −3, 0.
        /// </summary>
        private List<PrimitiveCell> BuildSourceListFromTransformedPattern(
            int[][] chosenGeoPattern,
            Func<int[], (int, int)> transformPoint)
        {
            var sourceList = new List<PrimitiveCell>();

            bool allowNegativeSourceValues = false;

            int seedGcd = 0;

            int minSourceValue = gamset.EffectiveMinSourceValue();
            int maxSourceValue = gamset.EffectiveMaxSourceValue();

            for (int i = 0; i < chosenGeoPattern.Length; i++)
            {
                (int x, int y) = transformPoint(chosenGeoPattern[i]);

                int value;

                if (allowNegativeSourceValues)
                {
                    // source may not be a 0
                    do
                    {
                        value = UnityEngine.Random.Range(minSourceValue, maxSourceValue + 1);
                    } while (value == 0);
                }
                else
                {
                    // now the source can be a 0, but then everything
                    // following has to be non-zero
                    value = UnityEngine.Random.Range(minSourceValue, maxSourceValue + 1);
                    if (value == 0)
                    {
                        allowNegativeSourceValues = true;
                    }
                }

                sourceList.Add(new PrimitiveCell(x, y, value, 0));

                if (value != 0)
                {
                    // Starting from 0 works because Gcd(0, v) is |v|, so the first non-zero value
                    // seeds the divisor.
                    seedGcd = Gcd(seedGcd, value);
                }
            }

            if (seedGcd != 1)
            {
                foreach (var item in sourceList)
                {
                    item.value /= seedGcd;
                }
            }

            return sourceList;
        }

        /// <summary>
        /// Euclid's algorithm on absolute values. For example, Gcd(4, −6) goes (4, 6) → (6, 4) →
        /// (4, 2) → (2, 0) and gives 2.
        /// </summary>
        private static int Gcd(int a, int b)
        {
            a = a < 0 ? -a : a;
            b = b < 0 ? -b : b;
            while (b != 0)
            {
                int t = a % b;
                a = b;
                b = t;
            }

            return a;
        }

        /// <summary>
        /// Returns a fixed game parsed from inline JSON, with a target entry, three sources and no
        /// solution.
        /// </summary>
        public Game GetGame()
        {
            return Game
            .FromJson(@"
                {
                    ""t"":[2, 0, -2]
                   ,""s"":[[4, 2, 1], [3, 2, -1], [3, 1, -1]]
                }
             ");

        }

    }
}

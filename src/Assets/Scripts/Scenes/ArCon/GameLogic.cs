/*
 * Runs the rules of the hexagon puzzle on the play field. SetGame loads a Game record's targets
 * and sources onto the grid. Each input then reaches ProcessEvent, which calls ProcessCell to
 * re-evaluate cell states, recompute which filled cells are grounded (reachable from sources
 * through pairs), apply the strict-construction treatments and record the cells a move changed for
 * undo. After that, checkEndOfGame tests the first target; on a solve, the target's path and
 * complexity are computed, the score and archive are updated, and the end-of-game coroutine and
 * overlay start. SetGame must run before ProcessEvent, because g is dereferenced there.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Assets.Scripts.Auth;
using Assets.Scripts.App;
using Assets.Scripts.Conf;
using Assets.Scripts.Scenes.ArCon.Tutorial;
using Assets.Scripts.Util.HexagonUtil;
using Prefabs;
using UnityEngine;

namespace Assets.Scripts.Scenes.ArCon
{
    /// <summary>
    /// Plain class, not a component, built around one GameControllerScript. It keeps the grid, the
    /// current Game and the event object read at construction, and ProcessEvent works with that
    /// same event object on every call.
    /// </summary>
    public class GameLogic
    {
        /// <summary>
        /// Copy of one cell taken before a regular move, so that RecordPlayFieldDiffsFromSnapshot
        /// can find every cell the status and grounding cascade changed, not only the cell that was
        /// edited.
        /// </summary>
        private struct CellSnapshot
        {
            public string Text;
            public HexaState State;
            public bool IsGrounded;
        }
        GameControllerScript ctr;
        FieldScript pf;
        /// <summary>
        /// Cell grid of the play field, read once in the constructor; every scan below walks its
        /// data rows and skips null rows and cells.
        /// </summary>
        ICellGrid<HexaScript> ha;
        FieldScript cf;
        /// <summary>
        /// Current puzzle: sources in s, targets in t, solution in sol, each entry being {x, y,
        /// value}; stays null until SetGame.
        /// </summary>
        Game g;
        /// <summary>
        /// Read once from the event container in the constructor, so ProcessEvent and
        /// PlayMoveSoundIfNeeded see whatever that object holds when they are called.
        /// </summary>
        GameEvent ge;
        MainStateType mainState;
        /// <summary>
        /// Kept so that StopEndOfGameSequence can stop the running end-of-game coroutine; cleared
        /// once it has been stopped.
        /// </summary>
        private EndOfGameCOR currentEogCoroutine;
        /// <summary>
        /// Overlay cached by EnsureEndOfGameOverlay, so it is looked up or created only once per
        /// GameLogic.
        /// </summary>
        private EndOfGameOverlayController currentEogOverlay;
        /// <summary>
        /// Rebuilt by SnapshotPlayField at the start of each recorded move and read by
        /// RecordPlayFieldDiffsFromSnapshot at its end.
        /// </summary>
        private Dictionary<HexaScript, CellSnapshot> playFieldSnapshot;

        private bool NullOrEmpty(HexaScript obj)
        {
            return obj == null || string.IsNullOrEmpty(obj.Text);
        }

        /// <summary>
        /// Treats a cell in Error state like an empty one.
        /// </summary>
        private bool NullOrEmptyOrError(HexaScript obj)
        {
            return obj == null
                || string.IsNullOrEmpty(obj.Text)
                || obj.MyState == HexaState.Error;
        }

        private bool NullOrEmptyString(string str)
        {
            return string.IsNullOrEmpty(str);
        }

        /// <summary>
        /// Dereferences the controller chain without null checks; TryGameSettings is the
        /// null-tolerant variant used by the presentation code.
        /// </summary>
        public GameSettings MyGameSettings
        {
            get
            {
                return ctr.Disp.MyUserConf.MyGameSettings;
            }
        }

        public void SetMainState(MainStateType state)
        {
            ctr.Disp.SetMainState(state);
        }

        public FieldScript PlayFieldScript
        {
            get { return pf; }
        }

        public ICellGrid<HexaScript> Ha
        {
            get { return ha; }
        }

        public Game CurrentGame
        {
            get { return g; }
        }

        /// <summary>
        /// Wiring happens before ResetHexas, so the field is cleared only after the grid reference
        /// has been taken. SetGame then fills it.
        /// </summary>
        public GameLogic(GameControllerScript gameCtr)
        {
            this.ctr = gameCtr;
            this.mainState = ctr.Disp.MainState;
            this.pf = gameCtr.PlayFieldScript;
            this.ha = pf.getHpArr();
            this.cf = gameCtr.ChoiceFieldScript;
            this.ge = ctr.MyGameEventContainer.CurrentGameEvent;
            pf.ResetHexas();
        }

        /// <summary>
        /// Writes all targets first and then all sources. It then calls ProcessCell on every cell
        /// the helpers reach through pairs built from the source cells, so states and grounding
        /// match the loaded puzzle before the message bar is refreshed.
        /// </summary>
        public void SetGame(Game game)
        {
            this.g = game;


            List<HexaScript> tlst = new List<HexaScript>();
            // Each g.t entry is read as {x, y, value}; g.s uses the same layout in the loop below.
            for (int i = 0; i < g.t.Length; i++)
            {
                SetTarget(g.t[i][0], g.t[i][1], g.t[i][2]);
                tlst.Add(ha.GetObj(g.t[i][0], g.t[i][1]));
            }
            List<HexaScript> slst = new List<HexaScript>();
            for (int i = 0; i < g.s.Length; i++)
            {
                SetSource(g.s[i][0], g.s[i][1], g.s[i][2]);
                slst.Add(ha.GetObj(g.s[i][0], g.s[i][1]));
            }

            HashSet<HexaScript> lstSet = HexaScriptHelper.FindConnectedHexasByPairList(
                HexaScriptHelper.FindConnectedPairs(slst));

            foreach (HexaScript hex in lstSet)
            {
                ProcessCell(hex);
            }

            ctr.RefreshGameMessageBar();
        }

        /// <summary>
        /// Coordinates outside the grid are ignored. The value is formatted with the active
        /// NumberRepresentation, so the text matches the current number spec.
        /// </summary>
        private void SetTarget(int x, int y, int value)
        {
            HexaScript hex = pf.getHpArr().GetObj(x, y);
            if (hex != null)
            {
                hex.Text = NumberRepresentation.Active.Format(value);
                hex.MyState = HexaState.Target;
            }
        }
        private void SetSource(int x, int y, int value)
        {
            HexaScript hex = pf.getHpArr().GetObj(x, y);
            if (hex != null)
            {
                hex.Text = NumberRepresentation.Active.Format(value);
                hex.MyState = HexaState.Source;
            }
        }

        private enum STATUS
        {
            OK, ERROR, EMPTY
        };

        /// <summary>
        /// Grounds hex only when at least one of its associated pairs reports itself as grounded;
        /// otherwise it returns false and leaves the cell unchanged. A grounded cell then tries
        /// both members of each of its pairs. IsGrounded is set before this recursion, so a
        /// grounded cell is not entered again, and empty cells are never tried.
        /// </summary>
        private bool trySetGroundedRecursively(HexaScript hex)
        {
            List<HexaPair> hpLst = hex.GetAssociatedPairList();
            bool ok = false;

            foreach (HexaPair hp in hpLst)
            {
                if (hp.IsGrounded())
                {
                    ok = true;
                    break;
                }
            }

            if (!ok)
            {
                return false;
            }

            hex.MyState = HexaState.SetAndGrounded;
            hex.IsGrounded = true;

            foreach (HexaPair hp in hpLst)
            {
                if (!hp.as1.IsGrounded && !String.IsNullOrEmpty(hp.as1.Text))
                {
                    trySetGroundedRecursively(hp.as1);
                }
                if (!hp.as2.IsGrounded && !String.IsNullOrEmpty(hp.as2.Text))
                {
                    trySetGroundedRecursively(hp.as2);
                }

            }

            return true;
        }

        /// <summary>
        /// Joins the ToString output of the elements in enumeration order. For example, two cells
        /// give "{a,b}" and an empty collection gives "{}".
        /// </summary>
        public string Collection2String(ICollection<HexaScript> lst)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("{");
            string delim = "";
            foreach (var h in lst)
            {
                sb.Append(delim).Append(h.ToString());
                delim = ",";
            }
            return sb.Append("}").ToString();
        }

        public string Collection2String(ICollection<HexaPair> lst)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("{");
            string delim = "";
            foreach (var h in lst)
            {
                sb.Append(delim).Append(h.ToString());
                delim = ",";
            }
            return sb.Append("}").ToString();
        }

        /// <summary>
        /// Recomputes IsGrounded and the grounded state for the whole grid. Filled non-error cells
        /// start out as unreached in setNoSol, and sources form the first frontier. On each round,
        /// pairs are found from the connected set and the current frontier, the frontier joins
        /// connectedSet, and the cells those pairs reach are taken out of setNoSol to form the next
        /// frontier. The loop ends once a round reaches nothing new.
        /// </summary>
        private void setGroundedFlagGlobally()
        {
            // SortedSet uses HexaScript's own ordering, so cells that this ordering treats as
            // equal count only once.
            SortedSet<HexaScript> setNoSol = new SortedSet<HexaScript>();
            SortedSet<HexaScript> sourceSet = new SortedSet<HexaScript>();

            foreach (HexaScript[] hSrl in ha.data)
            {
                foreach (HexaScript h in hSrl)
                {
                    // Set cells are checked before Source, so a cell that is set and not in error
                    // goes to setNoSol even if it is a source.
                    if (h.IsSet() && h.MyState != HexaState.Error)
                    {
                        setNoSol.Add(h);
                    }
                    else if (h.MyState == HexaState.Source)
                    {
                        sourceSet.Add(h);
                    }
                }
            }

            SortedSet<HexaScript> connectedSet = new SortedSet<HexaScript>();
            HashSet<HexaPair> connLst = new HashSet<HexaPair>();

            int won = 1;
            do
            {
                connLst = HexaScriptHelper.FindConnectedPairsByOptAndMandSet(connectedSet, sourceSet);
                foreach (HexaScript s in sourceSet)
                {
                    connectedSet.Add(s);
                }

                sourceSet = HexaScriptHelper.FindRemoveCellsConnectedByPairs(setNoSol, connLst);
                won++;
            } while (sourceSet.Count > 0);

            // Sources keep their Source state; every other reached cell becomes SetAndGrounded.
            foreach (HexaScript h in connectedSet)
            {
                if (h.MyState != HexaState.Source)
                {
                    h.IsGrounded = true;
                    h.MyState = HexaState.SetAndGrounded;
                }
            }

            // Cells left unreached get the ungrounded state that PlayFieldPresentation chooses for
            // the current settings and mode, so the state is not always SetAndUngrounded.
            bool isPlayLike = ctr?.Disp?.IsPlayLikeMode == true;
            HexaState ungroundedFill = PlayFieldPresentation.UngroundedFilledState(
                TryGameSettings(), isPlayLike);
            foreach (HexaScript h in setNoSol)
            {
                h.IsGrounded = false;
                h.MyState = ungroundedFill;
            }
        }

        private void debugLogAllSets(string mark, SortedSet<HexaScript> prevLevelsInclLastLevelSet, SortedSet<HexaScript> lastLevelSet, SortedSet<HexaScript> newLevelSet, SortedSet<HexaScript> candidateSet)
        {
        }


        /// <summary>
        /// Builds a level for every valued, non-error cell. Sources are at level 0 and the others
        /// start at -1, and all their paths are emptied. Each round, addNewLevelWithPaths moves
        /// candidates that pairs from lower levels can reach into the next level. The search stops
        /// as soon as the target enters a level, or when a round adds nothing or no candidates
        /// remain. An unreachable target is left with Lev -1 and an empty Path.
        /// </summary>
        public void CalculatePathOfTargetCell(HexaScript targetCell)
        {
            SortedSet<HexaScript> prevLevelsInclLastLevelSet = new SortedSet<HexaScript>();
            SortedSet<HexaScript> lastLevelSet = new SortedSet<HexaScript>();
            SortedSet<HexaScript> newLevelSet = new SortedSet<HexaScript>();
            SortedSet<HexaScript> candidateSet = new SortedSet<HexaScript>();


            for (int i = 0; i < pf.getHpArr().data.Length; i++)
            {
                for (int j = 0; j < pf.getHpArr().data[i].Length; j++)
                {
                    HexaScript h = pf.getHpArr().data[i][j];
                    // The target has a value and is not a Source, so it starts in candidateSet
                    // like any filled cell.
                    if (h.GetValue() != null && h.MyState != HexaState.Error)
                    {
                        if (h.MyState == HexaState.Source)
                        {
                            lastLevelSet.Add(h);
                            prevLevelsInclLastLevelSet.Add(h);
                            h.Lev = 0;
                        }
                        else
                        {
                            candidateSet.Add(h);
                            h.Lev = -1;
                        }
                        h.Path.Clear();
                    }
                }
            }
            debugLogAllSets("initialisiert", prevLevelsInclLastLevelSet, lastLevelSet, newLevelSet, candidateSet);

            int w = 1;
            do
            {
                addNewLevelWithPaths(prevLevelsInclLastLevelSet, lastLevelSet, newLevelSet, candidateSet, w);
                if (newLevelSet.Contains(targetCell))
                {
                    return;
                }

                lastLevelSet.Clear();
                prevLevelsInclLastLevelSet.UnionWith(newLevelSet);
                lastLevelSet.UnionWith(newLevelSet);
                newLevelSet.Clear();
                debugLogAllSets("Level " + w + " processed", prevLevelsInclLastLevelSet, lastLevelSet, newLevelSet, candidateSet);
                w++;
            } while (lastLevelSet.Count > 0 && candidateSet.Count > 0);
        }

        /// <summary>
        /// Replaces hex.Path with a copy ordered by HexaScriptLevelComparer, so later readers of
        /// Path (the solution list and the end-of-game coroutine) see that order. It then adds
        /// n(n+1)/2 for the n path cells on each level. For example, two cells on level 1 and one
        /// on level 2 give 3 + 1 = 4. A null cell or path gives 0.
        /// </summary>
        public int SortPathCalculateComplexity(HexaScript hex)
        {
            if (hex == null || hex.Path == null)
            {
                return 0;
            }

            SortedSet<HexaScript> newPath = new SortedSet<HexaScript>(hex.Path, new HexaScriptLevelComparer());
            hex.Path = newPath;

            Dictionary<int, int> cntDict = new Dictionary<int, int>();
            foreach (HexaScript h in hex.Path)
            {
                if (!cntDict.ContainsKey(h.Lev))
                {
                    cntDict[h.Lev] = 0;
                }
                cntDict[h.Lev]++;
            }

            int cnt = 0;
            foreach (int lev in cntDict.Keys)
            {
                int n = cntDict[lev];
                cnt += n * (n + 1) / 2;
            }

            return cnt;
        }

        /// <summary>
        /// A candidate joins level newLevelNr when one of its pairs has one member in the last
        /// level and the other in any level so far, so the new level is one more than the highest
        /// level in that pair. Its path is the union of both members' paths plus itself. Sources
        /// have empty paths, so for sources A and B and a cell C made from them, C's path is {C}. A
        /// cell D made from (C, A) then gets {C, D}.
        /// </summary>
        private void addNewLevelWithPaths(
            SortedSet<HexaScript> prevLevelsInclLastLevelSet,
            SortedSet<HexaScript> lastLevelSet,
            SortedSet<HexaScript> newLevelSet,
            SortedSet<HexaScript> candidateSet,
            int newLevelNr)
        {
            foreach (HexaScript h in candidateSet)
            {
                int? av = h.GetValue();
                // Cells whose value the settings do not allow never join a level; they stay
                // candidates until the search ends.
                if (av == null || ctr.Disp.MyUserConf.MyGameSettings.IsAllowedCellValue(av.Value))
                {
                    List<SortedSet<HexaScript>> pathPossibilities = new List<SortedSet<HexaScript>>();
                    foreach (HexaPair hp in h.GetAssociatedPairList())
                    {
                        if ((lastLevelSet.Contains(hp.as1) && prevLevelsInclLastLevelSet.Contains(hp.as2))
                         || (lastLevelSet.Contains(hp.as2) && prevLevelsInclLastLevelSet.Contains(hp.as1)))
                        {
                            SortedSet<HexaScript> path = new SortedSet<HexaScript>();
                            path.UnionWith(hp.as1.Path);
                            path.UnionWith(hp.as2.Path);
                            path.Add(h);
                            pathPossibilities.Add(path);
                        }
                    }

                    if (pathPossibilities.Count > 0)
                    {
                        SortedSet<HexaScript> path = null;
                        int pathMinSize = int.MaxValue;
                        foreach (SortedSet<HexaScript> pp in pathPossibilities)
                        {
                            // Strict less-than: among paths of equal size, the first pair found
                            // wins.
                            if (pp.Count < pathMinSize)
                            {
                                path = pp;
                                pathMinSize = pp.Count;
                            }
                        }

                        h.Lev = newLevelNr;
                        h.Path.UnionWith(path);
                        newLevelSet.Add(h);
                    }
                }
            }

            // Removed only after the scan; a cell added in this round is not in lastLevelSet, so
            // it cannot serve as a pair member until the next round.
            candidateSet.ExceptWith(newLevelSet);
        }


        /// <summary>
        /// Checks only the first target, g.t[0]. It looks at every pair of that target whose two
        /// members are both grounded or sources. Any such pair whose associated value differs from
        /// the target's value gives false at once. True needs at least one such pair, and all of
        /// them must match. For example, target 7 with a grounded pair of value 7 gives true, but
        /// one more grounded pair of value 8 makes it false.
        /// </summary>
        private bool hasValidSolutionOnField()
        {
            bool groundedOrSource(HexaScript hex)
            {
                return hex.IsGrounded || hex.MyState == HexaState.Source;
            }

            if (!g.TargetExists())
            {
                return false;
            }

            HexaScript target = pf.getHpArr().GetObj(g.t[0][0], g.t[0][1]);
            if (target == null)
            {
                return false;
            }

            bool result = false;

            foreach (HexaPair hp in target.GetAssociatedPairList())
            {
                if (groundedOrSource(hp.as1) && groundedOrSource(hp.as2))
                {
                    if (hp.GetAssociatedValue() == target.GetValue())
                    {
                        result = true;
                    }
                    else
                    {
                        return false;
                    }
                }
            }

            return result;
        }

        private bool checkEndOfGame()
        {
            // Never reports an end in Hexcreator mode, or when the controller or its dispatcher is
            // missing.
            if (ctr == null || ctr.Disp == null || ctr.Disp.GameMode == GameModeType.Hexcreator)
            {
                return false;
            }
            return hasValidSolutionOnField();
        }

        /// <summary>
        /// Computes the target cell's path and the remaining complexity c_user.
        /// With an incomplete field: sol = null.
        /// </summary>
        public bool CheckSolutionAndWriteToGame()
        {
            // Cleared first, so that a failed check leaves no stale solution from an earlier
            // state.
            g.sol = null; // initially, even when there is no valid solution.
            if (!hasValidSolutionOnField())
            {
                return false;
            }

            HexaScript target = pf.getHpArr().GetObj(g.t[0][0], g.t[0][1]);
            // Recomputes the path and sorts it, so the list written below follows the level order
            // and includes the target cell itself, because the target adds itself to its own path.
            CalculatePathOfTargetCell(target);
            SortPathCalculateComplexity(target);

            List<int[]> solList = new List<int[]>();
            foreach (HexaScript h in target.Path)
            {
                int? hv = h.GetValue();
                if (hv.HasValue)
                {
                    solList.Add(new int[] { h.X, h.Y, hv.Value });
                }
            }
            g.sol = solList.ToArray();
            return true;
        }

        /// <summary>Puts the current solution on the field (an archive move with a solution).</summary>
        public void ApplySolutionCellsToPlayField(int[][] solCells)
        {
            if (solCells == null)
            {
                return;
            }
            if (ha == null)
            {
                return;
            }

            // All values are written first and ProcessCell then runs for each cell written, so
            // every one of them and its neighbours gets its status.
            List<HexaScript> processed = new List<HexaScript>();

            // Each entry is read as {x, y, value}; null entries, short entries and coordinates
            // outside the grid are skipped.
            foreach (int[] cell in solCells)
            {
                if (cell == null || cell.Length < 3)
                {
                    continue;
                }

                HexaScript hex = ha.GetObj(cell[0], cell[1]);
                if (hex == null)
                {
                    continue;
                }

                // Sources and targets are not overwritten
                if (hex.MyState == HexaState.Source || hex.MyState == HexaState.Target)
                {
                    continue;
                }

                // Written with the active number format; a cell that was empty or already set
                // becomes a plain Set cell before its status is re-evaluated.
                hex.Text = NumberRepresentation.Active.Format(cell[2]);
                hex.MyState = HexaState.Set;

                processed.Add(hex);
            }

            if (processed.Count > 0)
            {
                // Each ProcessCell call runs the full global grounding again, and it does nothing
                // while the tutorial freeze is active.
                processed.ForEach(ProcessCell);
            }
            else
            {
                // The grounded state is updated even when nothing was set.
                setGroundedFlagGlobally();
            }
        }

        /// <summary>Checks whether the field holds a valid solution for the target.</summary>
        public bool HasValidSolutionOnField()
        {
            return hasValidSolutionOnField();
        }

        /// <summary>State b: a field with at least one number in a play cell.</summary>
        public bool HasStateCellsOnField()
        {
            // CollectStateCellsFromPlayField returns an empty array rather than null when there is
            // no grid, so this gives false in that case.
            int[][] cells = CollectStateCellsFromPlayField();
            return cells != null && cells.Length > 0;
        }

        /// <summary>
        /// Collects every cell of the game field that holds a number and is no source or target.
        /// The numbers may be grounded, ungrounded, solved or in error.
        /// </summary>
        public int[][] CollectStateCellsFromPlayField()
        {
            // Each entry is {x, y, value}, the same layout that ApplySolutionCellsToPlayField and
            // ApplyStateCellsToPlayField read, so the result can be applied back later. Cells
            // whose GetValue is null are left out.
            if (ha == null)
            {
                return Array.Empty<int[]>();
            }

            List<int[]> result = new List<int[]>();
            foreach (HexaScript[] row in ha.data)
            {
                if (row == null)
                {
                    continue;
                }
                foreach (HexaScript hex in row)
                {
                    if (hex == null)
                    {
                        continue;
                    }
                    if (hex.MyState == HexaState.Source || hex.MyState == HexaState.Target)
                    {
                        continue;
                    }
                    int? v = hex.GetValue();
                    if (v == null)
                    {
                        continue;
                    }
                    result.Add(new[] { hex.X, hex.Y, v.Value });
                }
            }
            return result.ToArray();
        }

        /// <summary>Puts the numbers of a state (b) on the field.</summary>
        public void ApplyStateCellsToPlayField(int[][] stCells)
        {
            // The same "pop-up" as for a solution, with sources and targets unchanged
            ApplySolutionCellsToPlayField(stCells);
        }

        /// <summary>
        /// State b (hexcreator): play field → g.s, g.t.
        /// Source (S) → g.s, target (T) → g.t; g.sol is reset.
        /// </summary>
        public void SyncGameFromPlayField()
        {
            List<int[]> sourceList = new List<int[]>();
            List<int[]> targetList = new List<int[]>();

            foreach (HexaScript[] row in ha.data)
            {
                if (row == null)
                {
                    continue;
                }
                foreach (HexaScript hex in row)
                {
                    if (hex == null)
                    {
                        continue;
                    }
                    int? v = hex.GetValue();
                    if (v == null)
                    {
                        continue;
                    }
                    if (hex.MyState == HexaState.Source)
                    {
                        sourceList.Add(new[] { hex.X, hex.Y, v.Value });
                    }
                    else if (hex.MyState == HexaState.Target)
                    {
                        targetList.Add(new[] { hex.X, hex.Y, v.Value });
                    }
                }
            }

            g.s = sourceList.ToArray();
            g.t = targetList.ToArray();
            g.sol = null;
        }

        /// <summary>
        /// Unlike CollectStateCellsFromPlayField, this list includes sources and targets. It
        /// follows grid order and keeps duplicate values.
        /// </summary>
        public System.Collections.Generic.List<int> CollectPlayFieldIntegerValues()
        {
            var values = new System.Collections.Generic.List<int>();
            if (ha?.data == null)
            {
                return values;
            }
            foreach (var row in ha.data)
            {
                if (row == null)
                {
                    continue;
                }
                foreach (Prefabs.HexaScript hex in row)
                {
                    if (hex == null)
                    {
                        continue;
                    }
                    int? v = hex.GetValue();
                    if (v.HasValue)
                    {
                        values.Add(v.Value);
                    }
                }
            }
            return values;
        }

        /// <summary>
        /// Re-renders every non-empty cell on the play field in the given spec.
        /// Parses all cells under the current spec, replaces NumberRepresentation.Active,
        /// writes the values back and runs ProcessCell once on the last reformatted cell.
        /// Empty field → only the grounded flags are recomputed.
        /// </summary>
        public void ReformatPlayFieldTo(NumberRepresentation.Spec newSpec)
        {
            // A null spec or a missing grid returns before Active is changed.
            if (newSpec == null || ha?.data == null)
            {
                return;
            }

            // First pass under the spec we're switching away from: collect (cell, int) pairs
            // while the old spec is still Active.
            NumberRepresentation.Spec oldSpec = NumberRepresentation.Active;
            var collected = new System.Collections.Generic.List<(HexaScript cell, int value)>();
            foreach (var row in ha.data)
            {
                if (row == null)
                {
                    continue;
                }
                foreach (Prefabs.HexaScript hex in row)
                {
                    if (hex == null || string.IsNullOrEmpty(hex.Text))
                    {
                        continue;
                    }
                    // Cells whose text does not parse under the old spec are not collected, so
                    // they keep their old text after Active changes.
                    if (oldSpec.TryParse(hex.Text, out int v))
                    {
                        collected.Add((hex, v));
                    }
                }
            }

            // Flip Active, then write everything back in the new spec.
            NumberRepresentation.SetActive(newSpec);

            HexaScript firstProcessed = null;
            foreach (var (hex, v) in collected)
            {
                hex.Text = newSpec.Format(v);
                firstProcessed = hex;
            }

            // Single ProcessCell call re-runs the grounded / path-update machinery once.
            // If the field was empty there's no cell to process — fall back to a bare
            // setGroundedFlagGlobally.
            if (firstProcessed != null)
            {
                ProcessCell(firstProcessed);
            }
            else
            {
                setGroundedFlagGlobally();
            }
        }

        /// <summary>
        /// Entering OuterGame makes ProcessEvent ignore further input until the state changes
        /// again.
        /// </summary>
        public void SetOuterGame()
        {
            this.ctr.Disp.SetMainState(MainStateType.OuterGame);
        }

        /// <summary>
        /// Moves only from OuterGame to NewGame; in any other state this does nothing.
        /// </summary>
        public void SetNewGameWhenOuterGame()
        {
            DispatcherScript d = this.ctr.Disp;
            if(d.MainState == MainStateType.OuterGame)
            {
                d.SetMainState(MainStateType.NewGame);
            }
        }

        /// <summary>
        /// Reuses a child named "EndOfGameOverlay" under the dispatcher and adds the controller
        /// component when it is missing; otherwise it creates that child. Init binds the callbacks
        /// of this GameLogic, so a new instance that finds an existing overlay rebinds it to
        /// itself. The overlay starts hidden.
        /// </summary>
        private EndOfGameOverlayController EnsureEndOfGameOverlay()
        {
            if (currentEogOverlay != null)
            {
                return currentEogOverlay;
            }

            Transform existing = ctr.Disp.transform.Find("EndOfGameOverlay");
            EndOfGameOverlayController controller;
            if (existing != null)
            {
                controller = existing.GetComponent<EndOfGameOverlayController>();
                if (controller == null)
                {
                    controller = existing.gameObject.AddComponent<EndOfGameOverlayController>();
                }
            }
            else
            {
                GameObject go = new GameObject("EndOfGameOverlay");
                // The false argument keeps the new object's local transform values instead of
                // preserving its world position.
                go.transform.SetParent(ctr.Disp.transform, false);
                controller = go.AddComponent<EndOfGameOverlayController>();
            }

            controller.Init(OnSaveSolutionFromEndOfGame, OnNewGameFromEndOfGame);
            controller.Hide();
            currentEogOverlay = controller;
            return controller;
        }

        /// <summary>
        /// Without a menu controller the save request is dropped.
        /// </summary>
        private void OnSaveSolutionFromEndOfGame()
        {
            MenuControllerScript menu = ctr.Disp.MenuControllerSCR;
            if (menu == null)
            {
                return;
            }
            menu.SaveCurrentGameWithSolution();
        }

        /// <summary>
        /// The sequence is stopped before the state changes, so the sound, coroutine and overlay
        /// are gone before a new game starts.
        /// </summary>
        private void OnNewGameFromEndOfGame()
        {
            StopEndOfGameSequence();
            ctr.Disp.SetMainState(MainStateType.NewGame);
        }

        public void StopEndOfGameSequence()
        {
            // Stop any still-playing sound effect before tearing down the coroutine.
            // Safe to call when the COR was never started.
            ctr.Disp.GameAudioSCR?.StopSfx();

            // The reference is cleared, so a second call does not stop the same coroutine again;
            // the overlay stays cached and is only hidden.
            if (currentEogCoroutine != null)
            {
                currentEogCoroutine.Stop();
                currentEogCoroutine = null;
            }
            if (currentEogOverlay != null)
            {
                currentEogOverlay.Hide();
            }
        }

        /// <summary>
        /// The order matters. In Hexcreator the Game record is synced first, then the event cell is
        /// processed, and the move sound uses the processed state. A frozen tutorial stops here.
        /// Only after that is the end-of-game check run.
        /// </summary>
        public void ProcessEvent()
        {
            if (ctr.Disp.MainState == MainStateType.OuterGame) // after the puzzle ends no further input is evaluated
            {
                return;
            }

            if (ctr.Disp.GameMode == GameModeType.Hexcreator && ge.EventType == GameEventType.STATE_CHANGED)
            {
                SyncGameFromPlayField(); // load the state from the play field into the Game record
            }

            ProcessCell(ge.PlayFieldObj);

            PlayMoveSoundIfNeeded();

            // A frozen tutorial grid is not checked for victory.
            if (TutorialGameLogicFreeze.ShouldFreeze(ctr?.Disp?.TutorialSession))
            {
                return;
            }

            if (checkEndOfGame()) // start the end-of-game music
            {
                ctr.Disp.GameAudioSCR?.PlayVictory();

                // Only the first target is used, matching hasValidSolutionOnField.
                HexaScript target = pf.getHpArr().GetObj(g.t[0][0], g.t[0][1]);
                CalculatePathOfTargetCell(target);
                int cUser = SortPathCalculateComplexity(target);

                // Inside, CheckSolutionAndWriteToGame computes the path again, so target.Path,
                // handed to the coroutine below, is that recomputed and sorted set.
                AwardScoreAndArchive(cUser);

                // In competition mode the end-of-game overlay is not shown.
                bool isCompetition = ctr.Disp.CompetitionSessionSCR != null
                                     && ctr.Disp.CompetitionSessionSCR.IsActive;
                if (isCompetition)
                {
                    // Report the solve to the competition session right away.
                    ctr.Disp.StartCoroutine(
                        ctr.Disp.CompetitionSessionSCR
                            .HandleSolveRoutine(g, cUser));
                }

                SetOuterGame();

                // -1 outside competition. In competition it is the fanfare length, or the default
                // constant when there is no audio controller, and it goes to EndOfGameCOR as the
                // start of the solution phase.
                float solutionPhaseStart = !isCompetition
                    ? -1f
                    : (ctr.Disp.GameAudioSCR?.VictoryFanfareDurationSeconds ?? GameAudioController.DefaultVictoryFanfareDurationSeconds);

                EndOfGameCOR eogCor = EndOfGameCOR.GetInstance(ctr, null, null, solutionPhaseStart, target.Path, target, ctr.Disp.MyUserConf.MyGameSettings);
                currentEogCoroutine = eogCor;
                eogCor.Start();

                if (!isCompetition)
                {
                    EnsureEndOfGameOverlay().Show();
                }
            }
        }

        /// <summary>
        /// After a finished game, awards the score points, updates the game's best value,
        /// writes the solution into g.sol and sends the game online to the archive.
        /// In anonymous mode the score is added only online and then pushed.
        /// </summary>
        private void AwardScoreAndArchive(int cUser)
        {
            // Points are computed while g.gv still holds the earlier best value, since gv is
            // updated further down.
            int points = ScoreAward.ComputePoints(
                ScoreAward.ResolveCBest(g, cUser, null), cUser);

            GameSettings gs = MyGameSettings;
            // Points are added only when settings exist and the session mode allows them; an
            // anonymous player who is offline gets only a log notice.
            if (gs != null && ScoreAward.ShouldAwardPoints(ctr.CurrentFieldSessionMode))
            {
                bool anon = AnonymousUserService.IsAnonymousActive();
                // Anonymous and offline: no push, nothing added.
                if (anon && !GServerConnectivityService.IsOnline)
                {
                    Debug.Log(HexLocalization.Get("anonymous_score.offline_notice"));
                }
                else
                {
                    // The total is saved locally before any anonymous push, so a failed push still
                    // leaves the local total raised.
                    gs.TotalScore += points;
                    ctr.Disp.MyUserConf.SaveTotalScore();
                    if (anon)
                    {
                        ctr.Disp.StartCoroutine(
                            PushAnonymousScoreRoutine(gs.TotalScore));
                    }
                    ctr.Disp.UpperMenuControllerSCR?.RefreshLevelInfo();
                }
            }

            if (g != null)
            {
                // gv keeps the lowest complexity so far. For example, with gv 9, a cUser of 6
                // makes it 6, while a cUser of 12 leaves it at 9.
                if (!g.gv.HasValue || cUser < g.gv.Value)
                {
                    g.gv = cUser;
                }
            }
            // Runs before the post, so the archived game carries the new gv and the fresh sol.
            CheckSolutionAndWriteToGame();
            if (GServerConnectivityService.IsOnline && ctr?.Disp != null)
            {
                ctr.Disp.StartCoroutine(
                    GameArchiveClient.PostSolveRoutine(g, cUser));
            }
        }

        /// <summary>
        /// Anonymous score push. On failure the score stays local and only a warning is logged.
        /// </summary>
        private static System.Collections.IEnumerator PushAnonymousScoreRoutine(
            long totalScore)
        {
            // Yielding the API enumerator makes this coroutine wait for the request; the callback
            // only logs, and the score is not retried.
            string uid = AnonymousUserService.EnsureInstallationId();
            yield return AnonymousUserApi.PutScore(uid, totalScore,
                (result, profile) =>
                {
                    if (result == null || !result.Success || profile == null)
                    {
                        Debug.LogWarning("Anonymous score push failed: "
                            + (result?.ErrorDetail ?? "unknown"));
                    }
                });
        }

        /// <summary>
        /// Runs the central computations for a cell after a value was set or changed
        /// </summary>
        /// <param name="hex"></param>
        public void ProcessCell(HexaScript hex)
        {
            // The order below matters. The snapshot is taken before any status change, so that all
            // changes from the cascade show up as diffs. The edited cell and its connected cells
            // are re-evaluated, grounding is recomputed for the whole grid, the treatments run,
            // and only then are the diffs recorded.
            if (hex == null)
            {
                return;
            }

            if (TutorialGameLogicFreeze.ShouldFreeze(ctr?.Disp?.TutorialSession))
            {
                return;
            }

            // Undo/Redo: restore the last mutated group instead of running the state machine.
            if (ctr?.MyGameEventContainer?.LastMutationWasUndoRedo == true)
            {
                ProcessCellAfterUndoRedo();
                return;
            }

            var recordMoveDiffs = ShouldRecordMoveDiffs();
            if (recordMoveDiffs)
            {
                SnapshotPlayField();
            }

            hex.CheckMyStatus();

            List<HexaScript> affectedCells = hex.GetConnectedCells();
            foreach (HexaScript cell in affectedCells)
            {
                cell.CheckMyStatus();
            }

            setGroundedFlagGlobally();

            ApplyPlayFieldTreatments(false);

            if (recordMoveDiffs)
            {
                RecordPlayFieldDiffsFromSnapshot();
                // Runs after the diffs are recorded, so the primary cell's new values are taken
                // once the cascade has settled.
                ctr.MyGameEventContainer.CaptureNewAttributesOnCurrentPrimary();
            }
        }

        /// <summary>
        /// Undo/Redo path: restore cells that were already processed when applied as a group.
        /// No CheckMyStatus cascade; only empty play cells get a fresh CheckMyStatus.
        /// </summary>
        private void ProcessCellAfterUndoRedo()
        {
            ctr.MyGameEventContainer?.ReapplyLastMutatedGroup();
            RecheckEmptyPlayFieldCells();
            // Passing true skips the cascade, so cells that undo or redo has just restored are not
            // cleared again by the strict treatment.
            ApplyPlayFieldTreatments(true);
        }

        private void RecheckEmptyPlayFieldCells()
        {
            if (ha?.data == null)
            {
                return;
            }
            foreach (HexaScript[] row in ha.data)
            {
                if (row == null)
                {
                    continue;
                }
                foreach (HexaScript hex in row)
                {
                    if (hex == null)
                    {
                        continue;
                    }
                    // Only empty play cells are re-evaluated; filled cells, sources and targets
                    // keep the states the reapplied group restored.
                    if (!hex.IsSet() && hex.MyState != HexaState.Source && hex.MyState != HexaState.Target)
                    {
                        hex.CheckMyStatus();
                    }
                }
            }
        }

        private void SnapshotPlayField()
        {
            // A new dictionary for each move, keyed by cell, so no entries remain from an earlier
            // move.
            playFieldSnapshot = new Dictionary<HexaScript, CellSnapshot>();
            if (ha?.data == null)
            {
                return;
            }
            foreach (HexaScript[] row in ha.data)
            {
                if (row == null)
                {
                    continue;
                }
                foreach (HexaScript hex in row)
                {
                    if (hex == null)
                    {
                        continue;
                    }
                    playFieldSnapshot[hex] = new CellSnapshot
                    {
                        Text = hex.Text,
                        State = hex.MyState,
                        IsGrounded = hex.IsGrounded
                    };
                }
            }
        }

        private void RecordPlayFieldDiffsFromSnapshot()
        {
            GameEventContainer geHelper = ctr?.MyGameEventContainer;
            if (geHelper == null || playFieldSnapshot == null || ha?.data == null)
            {
                return;
            }
            HexaScript primary = geHelper.CurrentGameEvent?.PlayFieldObj;

            foreach (HexaScript[] row in ha.data)
            {
                if (row == null)
                {
                    continue;
                }
                foreach (HexaScript hex in row)
                {
                    // The primary cell is skipped because the move event already holds it. Cells
                    // missing from the snapshot are not compared.
                    if (hex == null || hex == primary || !playFieldSnapshot.TryGetValue(hex, out CellSnapshot before))
                    {
                        continue;
                    }
                    if (hex.Text == before.Text
                        && hex.MyState == before.State
                        && hex.IsGrounded == before.IsGrounded)
                    {
                        continue;
                    }
                    // A cell already recorded in this move keeps its first before-values, so undo
                    // restores the state from before the move.
                    if (geHelper.IsCellRecordedInCurrentMove(hex))
                    {
                        continue;
                    }
                    // The before-values are stored so that undo can put this cell back, even
                    // though the player never touched it.
                    geHelper.RecordCellChangeInCurrentMove(
                        hex,
                        before.Text,
                        before.State,
                        before.IsGrounded);
                }
            }
        }

        /// <summary>
        /// Recomputes all play-field cell presentation from the current game
        /// settings without changing values or the history.
        /// </summary>
        public void ReapplyPlayFieldPresentation()
        {
            if (ha?.data == null)
            {
                return;
            }
            foreach (HexaScript[] row in ha.data)
            {
                if (row == null)
                {
                    continue;
                }
                foreach (HexaScript hex in row)
                {
                    if (hex == null)
                    {
                        continue;
                    }
                    hex.CheckMyStatus();
                    hex.RefreshPresentation();
                }
            }
            setGroundedFlagGlobally();
            ApplyPlayFieldTreatments(false);
        }

        private GameSettings TryGameSettings()
        {
            return ctr?.Disp?.MyUserConf?.MyGameSettings;
        }

        /// <summary>
        /// True when the current event is a regular (non undo/redo) move with a
        /// primary play-field cell.
        /// </summary>
        private bool ShouldRecordMoveDiffs()
        {
            GameEventContainer geHelper = ctr?.MyGameEventContainer;
            return geHelper != null
                   && !geHelper.LastMutationWasUndoRedo
                   && geHelper.AfterLastEventIndex > 0
                   && geHelper.CurrentGameEvent?.PlayFieldObj != null;
        }

        /// <summary>
        /// Strict construction applies only in play-like mode with the Disable treatment; missing
        /// settings count as ShowAndBackpropagate. In every other case, all locks are lifted and
        /// the cascade does not run.
        /// </summary>
        private void ApplyPlayFieldTreatments(bool skipCascade)
        {
            GameSettings gs = TryGameSettings();
            bool isPlayLike = ctr?.Disp?.IsPlayLikeMode == true;
            BaselessCellTreatment baseless =
                gs?.BaselessCellTreatment
                    ?? BaselessCellTreatment.ShowAndBackpropagate;

            if (!isPlayLike || baseless != BaselessCellTreatment.Disable)
            {
                ClearStrictConstructionLocks();
                return;
            }

            if (!skipCascade)
            {
                CascadeClearUngroundedFilled();
            }

            ApplyStrictConstructionLocks();
        }

        /// <summary>
        /// Iteratively clears ungrounded filled cells until fixpoint.
        /// Each pass resets filled cells in the ungrounded state to empty,
        /// then re-evaluates them and their neighbours.
        /// </summary>
        private void CascadeClearUngroundedFilled()
        {
            if (ha?.data == null)
            {
                return;
            }

            // Safety cap to prevent infinite loops in pathological cases.
            const int maxIterations = 64;
            // Clearing cells can unground their neighbours, which the next pass then clears; the
            // loop stops when a pass finds nothing or after 64 passes.
            for (int iter = 0; iter < maxIterations; iter++)
            {
                var toClear = CollectFilledUngroundedCells();
                if (toClear.Count == 0)
                {
                    break;
                }

                foreach (var cell in toClear)
                {
                    cell.Text = "";
                    cell.MyState = HexaState.None;
                    cell.IsGrounded = false;
                }

                // Re-evaluate all cleared cells and their neighbours.
                foreach (var cell in toClear)
                {
                    cell.CheckMyStatus();
                    foreach (var connected in cell.GetConnectedCells())
                    {
                        connected.CheckMyStatus();
                    }
                }

                setGroundedFlagGlobally();
            }
        }

        /// <summary>
        /// Collects only cells whose state is exactly SetAndUngrounded, whatever ungrounded state
        /// setGroundedFlagGlobally chose.
        /// </summary>
        private List<HexaScript> CollectFilledUngroundedCells()
        {
            var result = new List<HexaScript>();
            foreach (HexaScript[] row in ha.data)
            {
                if (row == null)
                {
                    continue;
                }
                foreach (HexaScript hex in row)
                {
                    if (hex == null)
                    {
                        continue;
                    }
                    if (hex.IsSet() && hex.MyState == HexaState.SetAndUngrounded)
                    {
                        result.Add(hex);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Applies strict-construction lock state to empty hexagonal play cells.
        /// Conflict cells and cells implied by grounded pairs remain editable.
        /// </summary>
        private void ApplyStrictConstructionLocks()
        {
            if (ha?.data == null)
            {
                return;
            }

            HashSet<HexaScript> vectorImplied = CollectCellsImpliedByGroundedPairs();

            foreach (HexaScript[] row in ha.data)
            {
                if (row == null)
                {
                    continue;
                }
                foreach (HexaScript hex in row)
                {
                    if (hex == null)
                    {
                        continue;
                    }

                    // Every cell is recomputed on each call, so locks from an earlier call are
                    // lifted when a cell stops qualifying. Only empty, editable, non-conflict
                    // cells that no grounded pair reaches get locked.
                    bool locked = hex.IsEditable()
                                  && string.IsNullOrEmpty(hex.Text)
                                  && hex.MyState != HexaState.Conflict
                                  && !vectorImplied.Contains(hex);

                    hex.IsStrictConstructionLocked = locked;
                }
            }
        }

        private void ClearStrictConstructionLocks()
        {
            if (ha?.data == null)
            {
                return;
            }
            foreach (HexaScript[] row in ha.data)
            {
                if (row == null)
                {
                    continue;
                }
                foreach (HexaScript hex in row)
                {
                    if (hex != null)
                    {
                        hex.IsStrictConstructionLocked = false;
                    }
                }
            }
        }

        /// <summary>
        /// Starts from all sources and grounded cells and returns the cells the helpers reach
        /// through pairs built from them; without a grid the set is empty.
        /// </summary>
        private HashSet<HexaScript> CollectCellsImpliedByGroundedPairs()
        {
            SortedSet<HexaScript> startCells = new SortedSet<HexaScript>();
            if (ha?.data == null)
            {
                return new HashSet<HexaScript>();
            }

            foreach (HexaScript[] row in ha.data)
            {
                if (row == null)
                {
                    continue;
                }
                foreach (HexaScript hex in row)
                {
                    if (hex == null)
                    {
                        continue;
                    }
                    if (hex.MyState == HexaState.Source || hex.IsGrounded)
                    {
                        startCells.Add(hex);
                    }
                }
            }

            return HexaScriptHelper.FindConnectedHexasByPairList(HexaScriptHelper.FindConnectedPairs(new List<HexaScript>(startCells)));
        }

        private void PlayMoveSoundIfNeeded()
        {
            GameEventContainer geHelper = ctr.MyGameEventContainer;
            // Runs after ProcessCell, so the state passed in is the cell's state after evaluation.
            MoveSoundOutcome outcome = GameMoveSoundResolver.Resolve(
                ctr.Disp.IsPlayLikeMode,
                geHelper.LastMutationWasUndoRedo,
                ge.EventType,
                ge.OldValue,
                ge.NewValue,
                ge.PlayFieldObj.MyState);
            ctr.Disp.GameAudioSCR?.OnMoveOutcome(outcome);
        }

        public HexaScript GetFirstFocus()
        {
            if (ctr.Disp.GameMode == GameModeType.Hexcreator && g != null && g.s != null && g.s.Length > 0)
            {
                (int x, int y, _) = g.getSource(0);
                return ha.GetObj(x, y);
            }

            // Without a Hexcreator source, focus goes to the middle cell by integer division. For
            // example, 9 columns and a half-row count of 6 give (4, 3).
            return ha.GetObj(ctr.PlayFieldColumnCount / 2, ctr.PlayFieldHalfRowCount / 2);
        }
    }
}

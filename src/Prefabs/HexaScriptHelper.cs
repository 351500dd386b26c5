/*
 * Static helpers that build HexaPair objects from cell collections and use them to select cells.
 * Two cells count as connected when GridLinks reports any link type other than None, the same test
 * HexaPair.IsConnected uses. The pair finders produce input for FindConnectedHexasByPairList,
 * which gathers the cells each pair's GetConnectedCells returns, and
 * FindRemoveCellsConnectedByPairs uses that to move matching cells out of a caller's set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Prefabs;
using Assets.Scripts.Util;
using HexagonUtil = Assets.Scripts.Util.HexagonUtil;

namespace Prefabs
{
    public class HexaScriptHelper
    {
        public static bool TwoCellsAreConnected(HexaScript h1, HexaScript h2)
        {
            return HexagonUtil.GridLinks.GetLinkValueType(h1.X, h1.Y, h2.X, h2.Y) != HexagonUtil.LinkValueType.None;
        }

        public static List<HexaPair> FindConnectedPairs(List<HexaScript> hexas)
        {
            List<HexaPair> result = new List<HexaPair>();
            // Each unordered pair is checked once (j > i) with the earlier list element as as1, so
            // n cells cost n(n-1)/2 link lookups.
            for (int i = 0; i < hexas.Count; i++)
            {
                for(int j = i + 1; j < hexas.Count; j++)
                {
                    HexaScript h1 = hexas[i];
                    HexaScript h2 = hexas[j];
                    if(TwoCellsAreConnected(h1, h2))
                    {
                        result.Add(new HexaPair(h1, h2));
                    }
                }
            }
            return result;
        }

        public static HashSet<HexaScript> FindConnectedHexasByPairList(ICollection<HexaPair> pairs)
        {
            HashSet<HexaScript> result = new HashSet<HexaScript>();
            foreach (HexaPair pair in pairs)
            { 
                foreach(HexaScript s in pair.GetConnectedCells())
                {
                    // The set drops cells reached through more than one pair.
                    result.Add(s);
                }
            }
            return result;
        }

        public static HashSet<HexaPair> FindConnectedPairsByOptAndMandSet (SortedSet<HexaScript> good1Cells, SortedSet<HexaScript> good2Cells)
        {
            HashSet<HexaPair> result = new HashSet<HexaPair>();
            // Cross pairs put the good1Cells cell first; pairs inside good2Cells follow, while
            // pairs inside good1Cells are never formed.
            foreach (HexaScript h1 in good1Cells)
                foreach (HexaScript h2 in good2Cells)
                {
                    // HexaPair does not override equality, so the set keeps separate pairs even
                    // when they hold the same two cells.
                    if (TwoCellsAreConnected(h1, h2)) result.Add(new HexaPair(h1, h2));
                }
            for (int i = 0; i < good2Cells.Count - 1; i++)
            {
                HexaScript h1 = good2Cells.ElementAt(i);
                for (int j = i + 1; j < good2Cells.Count; j++)
                {
                    HexaScript h2 = good2Cells.ElementAt(j);
                    if (TwoCellsAreConnected(h1, h2))
                    {
                        result.Add(new HexaPair(h1, h2));
                    }
                }
            }
            return result;
        }

        public static SortedSet<HexaScript> FindRemoveCellsConnectedByPairs(ISet<HexaScript> badCells, ISet<HexaPair> pairs)
        {
            SortedSet<HexaScript> resCells = new SortedSet<HexaScript>();
            HashSet<HexaScript> possible = HexaScriptHelper.FindConnectedHexasByPairList(pairs);
            foreach (HexaScript hs in possible) {
                if (badCells.Contains(hs))
                {
                    resCells.Add(hs);
                    // Mutates the caller's badCells: each returned cell is removed from it, so a
                    // second call with the same pairs returns nothing further.
                    badCells.Remove(hs);
                }
            }
            return resCells;
        }
    }
}

using System.Collections.Generic;
using Prefabs;

namespace Assets.Scripts.Util.HexagonUtil
{
    /// <summary>Orders cells by level, then by position, so a SortedSet keeps every cell.</summary>
    public class HexaScriptLevelComparer : IComparer<HexaScript>
    {
        public int Compare(HexaScript a, HexaScript b)
        {
            int byLevel = a.Lev.CompareTo(b.Lev);
            return byLevel != 0 ? byLevel : a.CompareTo(b);
        }
    }
}

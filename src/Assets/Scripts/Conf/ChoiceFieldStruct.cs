/*
 * Builds the keyboard layouts of the choice field, where each key maps to a (column, row, text)
 * cell on an 8-column grid. StandardLayouts calls Build once for each combination of play-like or
 * create mode and decimal or base-16 digits. It stores each result under the key
 * GameApp.ChoiceFieldKey gives. Rows 0 and 1 hold digits and letters, row 2 holds commands, and
 * row 3 holds the arrows plus the extra create-mode keys.
 */
using System.Collections.Generic;
using Assets.Scripts.App;
using UnityEngine;

namespace Assets.Scripts.Conf
{
    /// <summary>
    /// A layout of the choice field: where it lies (percent of the virtual screen), its grid, and the
    /// key of each cell with the cell's text ("@key" texts are resolved by <see cref="HexLocalization"/>).
    /// </summary>
    public class ChoiceFieldStruct
    {
        /// <summary>
        /// The background spans 1 to 99 percent, a little wider than the 3 to 97 grid on the next
        /// line, so it frames the cells.
        /// </summary>
        public double BackgroundFromXPercent = 1, BackgroundToXPercent = 99, BackgroundFromYPercent = 1, BackgroundToYPercent = 29;
        public double FromXPercent = 3, ToXPercent = 97, FromYPercent = 2, ToYPercent = 28;
        public int ColumnCount = 8;
        public int HalfRowCount = 4;
        /// <summary>
        /// The tuple holds the column, the row and the text, which is a literal digit or letter or
        /// an "@" localization key.
        /// </summary>
        public Dictionary<KeyCode, (int, int, string)> KeysAndTexts = new Dictionary<KeyCode, (int, int, string)>();

        /// <summary>The four layouts: play or create, decimal or base-16 digits.</summary>
        public static Dictionary<string, ChoiceFieldStruct> StandardLayouts()
        {
            var layouts = new Dictionary<string, ChoiceFieldStruct>();
            foreach (bool isPlayLike in new[] { true, false })
                foreach (bool base16 in new[] { false, true })
                    layouts[GameApp.ChoiceFieldKey(isPlayLike, base16)] = Build(isPlayLike, base16);
            return layouts;
        }

        private static ChoiceFieldStruct Build(bool isPlayLike, bool base16)
        {
            var s = new ChoiceFieldStruct();
            var k = s.KeysAndTexts;
            for (int d = 0; d <= 9; d++)
                k[KeyCode.Alpha0 + d] = (d % 8, d / 8, d.ToString());
            if (base16)
                for (int d = 0; d < 6; d++)
                    k[KeyCode.A + d] = (2 + d, 1, ((char)('A' + d)).ToString());
            k[KeyCode.Minus] = (0, 2, "@choice.minus");
            k[KeyCode.Delete] = (1, 2, "@choice.delete");
            k[KeyCode.Escape] = (2, 2, "@choice.escape");
            k[KeyCode.Return] = (3, 2, "@choice.ok");
            k[KeyCode.PageUp] = (4, 2, "@choice.undo");
            k[KeyCode.PageDown] = (5, 2, "@choice.redo");
            k[KeyCode.M] = (7, 2, "@choice.menu");
            k[KeyCode.LeftArrow] = (0, 3, "@choice.left");
            k[KeyCode.UpArrow] = (1, 3, "@choice.up");
            k[KeyCode.DownArrow] = (2, 3, "@choice.down");
            k[KeyCode.RightArrow] = (3, 3, "@choice.right");
            // Seed, target and reset keys exist only in the create layouts.
            if (!isPlayLike)
            {
                k[KeyCode.S] = (5, 3, "@choice.seed");
                k[KeyCode.T] = (6, 3, "@choice.target");
                k[KeyCode.R] = (7, 3, "@choice.reset");
            }
            return s;
        }
    }
}

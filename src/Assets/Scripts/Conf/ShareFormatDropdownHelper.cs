using System;

namespace Assets.Scripts.Conf
{
    /// <summary>
    /// Pure mapping between <see cref="GameShareFormat"/> values and the legacy
    /// classic/base64 dropdown row ordering used on the Options panel.
    /// </summary>
    public static class ShareFormatDropdownHelper
    {
        /// <summary>
        /// Row order is the dropdown order; the index is also the clamp range for ShareFormat in
        /// GameSettingsPlayerPrefs.
        /// </summary>
        public static readonly GameShareFormat[] Formats = new GameShareFormat[]
        {
            GameShareFormat.Classic,
            GameShareFormat.Base64Url,
        };

        public static int IndexOf(GameShareFormat format)
        {
            int index = Array.IndexOf(Formats, format);
            // Unknown formats select the first row (Classic) instead of returning -1.
            return index >= 0 ? index : 0;
        }

        public static GameShareFormat FormatAt(int index)
        {
            if (index < 0 || index >= Formats.Length)
                return GameShareFormat.Classic;

            return Formats[index];
        }
    }
}

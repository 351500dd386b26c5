/*
 * Chooses the user label's text and font style from plain arguments. It keeps no state and touches
 * no scene objects. A logged-in state takes priority over anonymous mode. Even when logged in, an
 * empty username shows the placeholder.
 */
using Assets.Scripts.App;
using TMPro;

namespace Assets.Scripts.Scenes.ArCon {
    /// <summary>
    /// User label: placeholder when no one is logged in,
    /// italic anonymous name when anonymous mode is active, else server username.
    /// </summary>
    public static class UpperMenuUserDisplay {
        public const string Placeholder = "-";

        public static void Resolve(
            bool isLoggedIn,
            string username,
            bool isAnonymous,
            string longName,
            string shortName,
            out string text,
            out FontStyles style) {
            if (isLoggedIn) {
                text = string.IsNullOrEmpty(username) ? Placeholder : username;
                style = FontStyles.Normal;
                return;
            }
            if (isAnonymous) {
                // The anonymous name falls back from long to short to the placeholder. For
                // example, an empty long name with a short name set shows the short name in
                // italics.
                if (!string.IsNullOrEmpty(longName)) {
                    text = longName;
                } else if (!string.IsNullOrEmpty(shortName)) {
                    text = shortName;
                } else {
                    text = Placeholder;
                }
                style = FontStyles.Italic;
                return;
            }
            text = Placeholder;
            style = FontStyles.Normal;
        }
    }
}

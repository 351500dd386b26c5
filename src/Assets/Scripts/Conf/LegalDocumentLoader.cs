/*
 * Builds the rich-text body of the first-run legal notice for one language. Localized intro and
 * footer text surround two TMP link tags whose targets come from ApplicationSettings. The result
 * is stored per normalised language code, so later calls return the same string.
 */
using System.Collections.Generic;
using Assets.Scripts.App;

namespace Assets.Scripts.Conf
{
    /// <summary>
    /// Composes the first-run legal notice body (intro + clickable URLs + footer)
    /// as TMP rich text, caching the result by language.
    /// </summary>
    public static class LegalDocumentLoader
    {
        private const string LinkColor = "#88CCFF";
        private static readonly Dictionary<string, string> BodyCache = new Dictionary<string, string>();

        public static void ResetCacheForTests()
        {
            BodyCache.Clear();
        }

        public static string BuildFirstRunLegalBody(string languageCode)
        {
            // Normalising first means that codes which normalise alike share one cache entry.
            string normalized = GameSettings.NormalizeLanguageCode(languageCode);
            if (BodyCache.TryGetValue(normalized, out string cached))
                return cached;

            string body = BuildFullBody(normalized);
            BodyCache[normalized] = body;
            return body;
        }

        private static string BuildFullBody(string languageCode)
        {
            // Side effect: switches HexLocalization's app-wide active language to languageCode
            // before the Get calls below read from it.
            HexLocalization.Initialize(languageCode);

            string intro = HexLocalization.Get("device_agreement.urls_intro");
            string footer = HexLocalization.Get("device_agreement.footer");

            string eulaUrl = ApplicationSettings.GetEulaUrl(languageCode);
            string privacyUrl = ApplicationSettings.GetPrivacyPolicyUrl(languageCode);

            string eulaLabel = HexLocalization.Get("about.button.eula");
            string privacyLabel = HexLocalization.Get("about.button.privacy");

            string eulaLink = BuildTmpLink(eulaUrl, eulaLabel);
            string privacyLink = BuildTmpLink(privacyUrl, privacyLabel);

            // Layout is the intro, a blank line, the EULA link, the privacy link on the next line,
            // a blank line, then the footer.
            return intro + "\n\n" + eulaLink + "\n" + privacyLink + "\n\n" + footer;
        }

        private static string BuildTmpLink(string url, string label)
        {
            return "<link=\"" + url + "\"><color=" + LinkColor + ">" + label + "</color></link>";
        }
    }
}

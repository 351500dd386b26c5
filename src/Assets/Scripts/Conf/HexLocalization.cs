using System;
using System.Collections.Generic;
using SimpleJSON;
using UnityEngine;

namespace Assets.Scripts.Conf
{
    /// <summary>
    /// Static, app-wide localization service. UI labels, validation chips, share
    /// header lines, and hint prose request English strings through this class
    /// instead of embedding literals in C#.
    /// </summary>
    /// <remarks>
    /// Loading sources:
    /// 1. English dictionary at Resources/Localization/ArCon/en.json
    /// 2. Active language overlay from Resources/Localization/ArCon/{code}.json
    /// 3. Fallback to English when a key is missing in the active overlay.
    /// Missing keys resolve to the marker <c>[{key}]</c> rather than throwing.
    /// </remarks>
    public static class HexLocalization
    {
        /// <summary>
        /// Resources.Load paths are relative to a Resources folder and omit the .json extension, so
        /// "de" loads Localization/ArCon/de.json.
        /// </summary>
        private const string ResourcePathPrefix = "Localization/ArCon/";
        private const string FallbackLanguageCode = "en";
        private const string KeyPrefix = "@";

        private static Dictionary<string, string> primary = new Dictionary<string, string>();
        private static Dictionary<string, string> fallback = new Dictionary<string, string>();
        private static string currentLanguageCode = FallbackLanguageCode;
        private static bool initialized;

        /// <summary>Active language code (e.g. "en" or "de").</summary>
        public static string CurrentLanguageCode => currentLanguageCode;

        /// <summary>
        /// Loads the English baseline and, for non-English codes, an overlay
        /// dictionary. Safe to call repeatedly when switching languages at runtime.
        /// </summary>
        public static void Initialize(string languageCode)
        {
            // The code is normalised first so the English comparison below and the resource path
            // use the same form as the rest of the settings.
            currentLanguageCode = GameSettings.NormalizeLanguageCode(languageCode);
            fallback = LoadDictionary(FallbackLanguageCode);
            // For English, primary and fallback are the same instance, so English is loaded once
            // and a lookup miss falls through to the same dictionary.
            primary = currentLanguageCode == FallbackLanguageCode
                ? fallback
                : LoadDictionary(currentLanguageCode);
            // Set only after both dictionaries exist; a load failure still yields empty
            // dictionaries, so Get returns markers instead of retrying on every call.
            initialized = true;
        }

        /// <summary>Clears cached dictionaries; intended for editor/runtime fixture scenes only.</summary>
        public static void ResetForTests()
        {
            primary = new Dictionary<string, string>();
            fallback = new Dictionary<string, string>();
            currentLanguageCode = FallbackLanguageCode;
            initialized = false;
        }

        /// <summary>
        /// Returns the localized string for <paramref name="key"/>, an English
        /// fallback, or a <c>[key]</c> marker when neither dictionary has an entry.
        /// </summary>
        public static string Get(string key)
        {
            EnsureInitialized();
            key = NormalizeLocalizationKey(key);

            // An empty translation counts as missing, so a blank overlay entry falls back to
            // English rather than showing nothing.
            if (primary != null && primary.TryGetValue(key, out string value) && !string.IsNullOrEmpty(value))
                return value;

            if (fallback != null && fallback.TryGetValue(key, out value) && !string.IsNullOrEmpty(value))
                return value;

            // Brackets make an untranslated key visible on screen without throwing; Format then
            // runs on the marker unchanged.
            return "[" + key + "]";
        }

        private static string NormalizeLocalizationKey(string key)
        {
            // "choice.seed" is read as "choice.source", so both keys hit the same dictionary
            // entry.
            if (key == "choice.seed")
                return "choice.source";

            return key;
        }

        /// <summary>
        /// Localized string with <c>{name}</c> placeholders replaced by the
        /// arguments in <paramref name="nameValuePairs"/> (name, value, name, value, …).
        /// </summary>
        public static string Format(string key, params object[] nameValuePairs)
        {
            string template = Get(key);
            if (nameValuePairs == null)
                return template;

            // Reads arguments in name/value pairs; an odd trailing argument is ignored. Example:
            // Format(k, "n", 3, "x") replaces {n} with 3 and drops "x".
            for (int i = 0; i + 1 < nameValuePairs.Length; i += 2)
            {
                string placeholder = nameValuePairs[i]?.ToString() ?? string.Empty;
                string replacement = nameValuePairs[i + 1]?.ToString() ?? string.Empty;
                // Replaces every occurrence, and a replacement containing another placeholder can
                // be substituted again by a later pair.
                template = template.Replace("{" + placeholder + "}", replacement);
            }

            return template;
        }

        /// <summary>
        /// Resolves compressed blob fields that may carry a <c>@key</c> localization
        /// token. Plain strings pass through unchanged (legacy compatibility).
        /// </summary>
        public static string ResolveDisplayText(string raw)
        {
            if (string.IsNullOrEmpty(raw))
                return raw ?? string.Empty;

            // Ordinal comparison so the "@" test does not vary with the device culture.
            if (raw.StartsWith(KeyPrefix, StringComparison.Ordinal))
                return Get(raw.Substring(KeyPrefix.Length));

            return raw;
        }

        public static string ResolvePurpose(string rawToken)
        {
            if (string.IsNullOrEmpty(rawToken))
                return string.Empty;

            // Returns the bare key, with or without "@", after aliasing, without looking up any
            // text.
            return NormalizeLocalizationKey(rawToken.StartsWith(KeyPrefix, StringComparison.Ordinal)
                ? rawToken.Substring(KeyPrefix.Length)
                : rawToken);
        }

        /// <summary>Diagnostic hook for triage overlays; lists keys loaded for the active language.</summary>
        public static IReadOnlyCollection<string> GetLoadedKeys()
        {
            EnsureInitialized();
            if (primary == null)
                return Array.Empty<string>();

            return primary.Keys;
        }

        /// <summary>Diagnostic hook listing English fallback keys; mirrors <see cref="GetLoadedKeys"/>.</summary>
        public static IReadOnlyCollection<string> GetFallbackKeys()
        {
            EnsureInitialized();
            if (fallback == null)
                return Array.Empty<string>();

            return fallback.Keys;
        }

        /// <summary>
        /// Lazy start in English so Get works even when nothing has called Initialize yet.
        /// </summary>
        private static void EnsureInitialized()
        {
            if (!initialized)
                Initialize(FallbackLanguageCode);
        }

        private static Dictionary<string, string> LoadDictionary(string languageCode)
        {
            var dictionary = new Dictionary<string, string>();
            string resourcePath = ResourcePathPrefix + languageCode;
            TextAsset asset = Resources.Load<TextAsset>(resourcePath);

            if (asset == null)
            {
                Debug.LogWarning("HexLocalization: missing dictionary at Resources/" + resourcePath);
                return dictionary;
            }

            try
            {
                JObject root = JSONDecoder.Decode(asset.text);
                // Only a top-level JSON object is accepted; other roots give an empty dictionary
                // and a warning.
                if (root == null || root.Kind != JObjectKind.Object || root.ObjectValue == null)
                {
                    Debug.LogWarning("HexLocalization: invalid dictionary JSON at Resources/" + resourcePath);
                    return dictionary;
                }

                foreach (KeyValuePair<string, JObject> entry in root.ObjectValue)
                {
                    // Non-string values such as numbers or nested objects are skipped, not
                    // converted.
                    if (entry.Value != null && entry.Value.Kind == JObjectKind.String)
                        dictionary[entry.Key] = entry.Value.StringValue ?? string.Empty;
                }
            }
            catch (Exception ex)
            {
                // Parse errors are logged, not rethrown, so a broken language file degrades to
                // fallback text instead of blocking startup.
                Debug.LogWarning("HexLocalization: failed to parse Resources/" + resourcePath + ": " + ex.Message);
            }

            return dictionary;
        }
    }
}

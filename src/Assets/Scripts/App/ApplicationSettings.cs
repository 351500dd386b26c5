using System;
using Assets.Scripts.Conf;

namespace Assets.Scripts.App
{
    /// <summary>The application's fixed facts and where its server is.</summary>
    public static class ApplicationSettings
    {
        public const string AppCode = "arcon";

        /// <summary>Names the environment variable that holds the game server's base URL.</summary>
        public const string ServerUrlVariable = "ARCON_SERVER_URL";

        private const string SiteUrl = "https://games.example/";

        /// <summary>The game server's base URL without a trailing slash; empty when none is set.</summary>
        public static string ServerBaseUrl => (Environment.GetEnvironmentVariable(ServerUrlVariable) ?? "").TrimEnd('/');

        public static string GetEulaUrl(string languageCode)
        {
            return SiteUrl + "eula?lang=" + GameSettings.NormalizeLanguageCode(languageCode);
        }

        public static string GetPrivacyPolicyUrl(string languageCode)
        {
            return SiteUrl + "privacy?lang=" + GameSettings.NormalizeLanguageCode(languageCode);
        }
    }

    public static class BuildInfo
    {
        public const string VersionLabel = "1.0.0";
        public const string BuildLabel = "1";
    }

    public static class AppLifecycle
    {
        /// <summary>Ends the application.</summary>
        public static void Quit()
        {
            UnityEngine.Application.Quit();
        }
    }
}

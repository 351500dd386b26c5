using Assets.Scripts.Auth;
using UnityEngine;

namespace Assets.Scripts.Conf
{
    /// <summary>
    /// The user's configuration on this device: the game settings and the score, and the user's
    /// game store (USER_GAMES), kept in PlayerPrefs. Loading updates <see cref="MyGameSettings"/> in
    /// place, so whoever holds it sees the loaded values.
    /// </summary>
    public class UserConf
    {
        public const string GameSettingsKey = "GAME_SETTINGS";
        public const string TotalScoreKey = "TOTAL_SCORE";
        public const string UserGamesKey = "USER_GAMES";

        public static UserConf Instance { get; } = new UserConf();

        public GameSettings MyGameSettings = new GameSettings();
        public StringStore MyUserGames = new StringStore();

        public void LoadGameSettings()
        {
            string json = PlayerPrefs.GetString(GameSettingsKey, "");
            GameSettingsPlayerPrefs prefs = string.IsNullOrEmpty(json)
                ? GameSettingsPlayerPrefs.FromGameSettings(GameSettings.Standard())
                : JsonUtility.FromJson<GameSettingsPlayerPrefs>(json);
            prefs.ApplyTo(MyGameSettings);
            MyGameSettings.ApplyLevelDefaults();
            MyGameSettings.TotalScore = long.TryParse(PlayerPrefs.GetString(TotalScoreKey, "0"), out long score) ? score : 0;
        }

        public void SaveGameSettings()
        {
            PlayerPrefs.SetString(GameSettingsKey, JsonUtility.ToJson(GameSettingsPlayerPrefs.FromGameSettings(MyGameSettings)));
            UserOfflinePrefsCache.NoteLocalChange();
            PlayerPrefs.Save();
        }

        public void SaveTotalScore()
        {
            PlayerPrefs.SetString(TotalScoreKey, MyGameSettings.TotalScore.ToString());
            UserOfflinePrefsCache.NoteLocalChange();
            PlayerPrefs.Save();
        }

        /// <summary>Reads the store; a broken one is reported and leaves the store as it was.</summary>
        public void LoadUserGames()
        {
            if (MyUserGames == null)
                MyUserGames = new StringStore();
            if (!StringStoreJson.TryPopulateFromJson(PlayerPrefs.GetString(UserGamesKey, ""), MyUserGames, out string error))
                Debug.LogWarning("UserConf: USER_GAMES not loaded: " + error);
        }

        public void SaveUserGames()
        {
            PlayerPrefs.SetString(UserGamesKey, StringStoreJson.ToJson(MyUserGames));
            UserOfflinePrefsCache.NoteLocalChange();
            PlayerPrefs.Save();
        }

        /// <summary>Takes back the settings, score and games saved on this device.</summary>
        public void RestoreLocalSnapshot()
        {
            LoadGameSettings();
            MyUserGames = new StringStore();
            LoadUserGames();
        }
    }
}

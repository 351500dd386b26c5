using System;
using System.Collections;
using System.Collections.Generic;
using Assets.Scripts.App;
using Assets.Scripts.Conf;
using Newtonsoft.Json;
using UnityEngine;

namespace Assets.Scripts.Auth
{
    /// <summary>A user's profile as the server gives it.</summary>
    [Serializable]
    public class ApiUserProfileResponse
    {
        public int id;
        public string username;
        public long total_score;
        public string agreement_version;
    }

    /// <summary>The server's answer to a login, a registration or a token refresh.</summary>
    [Serializable]
    public class ApiTokenResponse
    {
        public string access_token;
        public string refresh_token;
        public ApiUserProfileResponse user;
    }

    /// <summary>Whether the player wants to stay logged in across restarts.</summary>
    public static class StayLoggedInStorage
    {
        private const string Key = "AUTH_STAY_LOGGED_IN";

        public static bool Enabled
        {
            get => PlayerPrefs.GetInt(Key, 1) == 1;
            set
            {
                PlayerPrefs.SetInt(Key, value ? 1 : 0);
                PlayerPrefs.Save();
            }
        }

        public static void ResetForTests() => PlayerPrefs.DeleteKey(Key);
    }

    /// <summary>Marks, per user, that settings or games changed while that user played offline.</summary>
    public static class UserOfflinePrefsCache
    {
        private static string Key(int userId) => "USER_OFFLINE_PENDING_" + userId;

        public static bool HasPendingChanges(int userId) => PlayerPrefs.GetInt(Key(userId), 0) == 1;

        /// <summary>Called on every local save; it counts only in an offline session.</summary>
        public static void NoteLocalChange()
        {
            AuthSession session = AuthSession.Instance;
            if (session.IsOfflineSession && session.CurrentUser != null && session.CurrentUser.id > 0)
                PlayerPrefs.SetInt(Key(session.CurrentUser.id), 1);
        }

        public static void Clear(int userId)
        {
            PlayerPrefs.DeleteKey(Key(userId));
            PlayerPrefs.Save();
        }
    }

    /// <summary>The user's settings, score and games on the server (GET and PUT /users/me/prefs).</summary>
    public static class UserPrefsSyncService
    {
        [Serializable]
        private class PrefsPayload
        {
            public string settings;
            public long total_score;
            public string user_games;
        }

        /// <summary>
        /// After a reconnect: an offline session, or a kept refresh token, becomes an online
        /// session again through POST /auth/refresh.
        /// </summary>
        public static IEnumerator TryRestoreOnlineSessionRoutine(UserConf conf)
        {
            AuthSession session = AuthSession.Instance;
            if (!string.IsNullOrEmpty(session.AccessToken))
                yield break;
            session.LoadPersistedRefreshToken();
            if (string.IsNullOrEmpty(session.RefreshToken) || !StayLoggedInStorage.Enabled)
                yield break;

            ApiResult result = null;
            string body = JsonConvert.SerializeObject(new Dictionary<string, string> { { "refresh_token", session.RefreshToken } });
            yield return GServerAPIClient.PostJson("/auth/refresh", body, r => result = r, false);
            if (result == null || !result.Success)
                yield break;
            ApiTokenResponse tokens = JsonConvert.DeserializeObject<ApiTokenResponse>(result.Body);
            session.ExitOfflineSession();
            session.SetTokens(tokens.access_token, tokens.refresh_token, StayLoggedInStorage.Enabled);
            session.SetCurrentUser(tokens.user);
        }

        /// <summary>Sends this device's settings, score and games to the user's account.</summary>
        public static IEnumerator PushRoutine(UserConf conf, Action<bool> done)
        {
            var payload = new PrefsPayload
            {
                settings = JsonUtility.ToJson(GameSettingsPlayerPrefs.FromGameSettings(conf.MyGameSettings)),
                total_score = conf.MyGameSettings.TotalScore,
                user_games = StringStoreJson.ToJson(conf.MyUserGames)
            };
            ApiResult result = null;
            yield return GServerAPIClient.PutJson("/users/me/prefs", JsonConvert.SerializeObject(payload), r => result = r, true);
            done?.Invoke(result != null && result.Success);
        }

        /// <summary>Takes the account's settings, score and games over this device's.</summary>
        public static IEnumerator PullRoutine(UserConf conf, Action<bool> done)
        {
            ApiResult result = null;
            yield return GServerAPIClient.GetJson("/users/me/prefs", r => result = r, true);
            PrefsPayload payload = result != null && result.Success ? JsonConvert.DeserializeObject<PrefsPayload>(result.Body) : null;
            if (payload == null || string.IsNullOrEmpty(payload.settings))
            {
                done?.Invoke(false);
                yield break;
            }
            JsonUtility.FromJson<GameSettingsPlayerPrefs>(payload.settings).ApplyTo(conf.MyGameSettings);
            conf.MyGameSettings.TotalScore = payload.total_score;
            StringStoreJson.TryPopulateFromJson(payload.user_games, conf.MyUserGames, out _);
            conf.SaveGameSettings();
            conf.SaveTotalScore();
            conf.SaveUserGames();
            done?.Invoke(true);
        }
    }

    /// <summary>The anonymous player's score on the server (PUT /anonymous/{id}/score).</summary>
    public static class AnonymousUserApi
    {
        public static IEnumerator PutScore(string installationId, long totalScore, Action<ApiResult, ApiUserProfileResponse> callback)
        {
            ApiResult result = null;
            string body = JsonConvert.SerializeObject(new Dictionary<string, object>
            {
                { "total_score", totalScore }, { "name", AnonymousUserService.LongName }
            });
            yield return GServerAPIClient.PutJson("/anonymous/" + Uri.EscapeDataString(installationId) + "/score", body, r => result = r, false);
            ApiUserProfileResponse profile = result != null && result.Success
                ? JsonConvert.DeserializeObject<ApiUserProfileResponse>(result.Body)
                : null;
            callback?.Invoke(result, profile);
        }
    }

    /// <summary>The awards (collectibles) the server holds for the player (GET /collectibles).</summary>
    public static class CollectibleApi
    {
        [Serializable]
        public class CollectibleEntry
        {
            public string code;
            public string name;
            public int quantity;
            public int rating;
            public string image_url;
        }

        public static IEnumerator GetCollectibles(Action<ApiResult, List<CollectibleEntry>> callback)
        {
            ApiResult result = null;
            yield return GServerAPIClient.GetJson("/collectibles", r => result = r, true);
            List<CollectibleEntry> list = result != null && result.Success
                ? JsonConvert.DeserializeObject<List<CollectibleEntry>>(result.Body)
                : null;
            callback?.Invoke(result, list);
        }

        /// <summary>Award images by code; the stand-in images are the blank award placeholder.</summary>
        public static class CollectibleImageCache
        {
            private static readonly Dictionary<string, Sprite> Sprites = new Dictionary<string, Sprite>();

            /// <summary>The cached sprite of the award, loaded from the resources on first use.</summary>
            public static Sprite GetSprite(string imageUrl, string code, Action<Sprite> onRefreshed)
            {
                string key = code ?? "";
                if (!Sprites.TryGetValue(key, out Sprite sprite))
                {
                    sprite = Resources.Load<Sprite>("Awards/" + key) ?? Resources.Load<Sprite>("Awards/award");
                    Sprites[key] = sprite;
                }
                return sprite;
            }
        }
    }
}

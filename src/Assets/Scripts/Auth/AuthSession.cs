/*
 * Keeps the signed-in session as a lazily created singleton. Tokens and the current profile live
 * in memory, while the refresh token, the profile as JSON, an offline flag and a pending-import
 * flag are mirrored to PlayerPrefs. Online sign-in calls SetTokens and SetCurrentUser. Offline
 * mode rebuilds the user from the profile stored by an earlier SetCurrentUser, so it fails if no
 * online session ever saved one. Clear wipes both memory and the stored session keys.
 */
using UnityEngine;

namespace Assets.Scripts.Auth {
    public class AuthSession
    {
        private static AuthSession instance;

        public static AuthSession Instance => instance ?? (instance = new AuthSession());

        public string AccessToken { get; private set; }
        public string RefreshToken { get; private set; }
        public ApiUserProfileResponse CurrentUser { get; private set; }

        public bool IsOfflineSession { get; private set; }

        /// <summary>
        /// True whenever an access token is set; in offline mode it needs a loaded profile instead.
        /// </summary>
        public bool IsLoggedIn => !string.IsNullOrEmpty(AccessToken) || (IsOfflineSession && CurrentUser != null);

        private const string RefreshTokenKey = "AUTH_REFRESH_TOKEN";
        private const string PendingImportKey = "AUTH_PENDING_LOCAL_IMPORT";
        private const string LocalProfileKey = "AUTH_LOCAL_PROFILE";
        private const string OfflineSessionKey = "AUTH_OFFLINE_SESSION";

        public bool PendingLocalImport {
            get => PlayerPrefs.GetInt(PendingImportKey, 0) == 1;
            set {
                PlayerPrefs.SetInt(PendingImportKey, value ? 1 : 0);
                PlayerPrefs.Save();
            }
        }

        public void SetTokens(string accessToken, string refreshToken, bool persistSession = true) {
            AccessToken = accessToken;
            RefreshToken = refreshToken;
            // With persistSession false, any previously stored refresh token is deleted, so the
            // next launch cannot restore this session.
            if (persistSession)
                PersistRefreshToken();
            else {
                PlayerPrefs.DeleteKey(RefreshTokenKey);
                PlayerPrefs.Save();
            }
        }

        public void SetCurrentUser(ApiUserProfileResponse user) {
            CurrentUser = user;
            Assets.Scripts.App.UserAgreementService.SyncFromProfile(user);
            // The profile is saved on every call so that EnterOfflineSession can restore it later;
            // a null user deletes the stored copy.
            PersistLocalProfile(user);
        }

        public void EnterOfflineSession() {
            if (!TryRestoreLocalProfile(out var profile))
                return;

            CurrentUser = profile;
            IsOfflineSession = true;
            // The access token is dropped so that, offline, IsLoggedIn rests only on the restored
            // profile.
            AccessToken = null;
            PlayerPrefs.SetInt(OfflineSessionKey, 1);
            PlayerPrefs.Save();
        }

        public void ExitOfflineSession() {
            IsOfflineSession = false;
            PlayerPrefs.DeleteKey(OfflineSessionKey);
            PlayerPrefs.Save();
        }

        public void LoadOfflineSessionIfNeeded() {
            // The offline flag survives restarts; if it is set but no valid profile can be
            // restored, the session stays online and the flag is left in place.
            if (PlayerPrefs.GetInt(OfflineSessionKey, 0) != 1)
                return;

            if (TryRestoreLocalProfile(out var profile)) {
                CurrentUser = profile;
                IsOfflineSession = true;
            }
        }

        public void LoadPersistedRefreshToken() {
            if (!PlayerPrefs.HasKey(RefreshTokenKey)) {
                // With no stored key, a null token becomes an empty string, but a token already in
                // memory is kept.
                if (RefreshToken == null)
                    RefreshToken = "";
                return;
            }

            RefreshToken = PlayerPrefs.GetString(RefreshTokenKey, "");
        }

        public void PersistRefreshToken() {
            if (string.IsNullOrEmpty(RefreshToken))
                PlayerPrefs.DeleteKey(RefreshTokenKey);
            else
                PlayerPrefs.SetString(RefreshTokenKey, RefreshToken);
            PlayerPrefs.Save();
        }

        public void Clear() {
            // The id is captured before CurrentUser is nulled; the per-user cache is cleared only
            // for a positive id.
            var userId = CurrentUser?.id ?? 0;
            AccessToken = null;
            RefreshToken = null;
            CurrentUser = null;
            IsOfflineSession = false;
            PlayerPrefs.DeleteKey(RefreshTokenKey);
            PlayerPrefs.DeleteKey(LocalProfileKey);
            PlayerPrefs.DeleteKey(OfflineSessionKey);
            PlayerPrefs.Save();
            if (userId > 0)
                UserOfflinePrefsCache.Clear(userId);
        }

        public static void ResetForTests() {
            instance = new AuthSession();
            PlayerPrefs.DeleteKey(RefreshTokenKey);
            // Unlike Clear, this also removes the pending-import flag.
            PlayerPrefs.DeleteKey(PendingImportKey);
            PlayerPrefs.DeleteKey(LocalProfileKey);
            PlayerPrefs.DeleteKey(OfflineSessionKey);
            StayLoggedInStorage.ResetForTests();
            GServerConnectivityService.ResetForTests();
        }

        public static void ResetInMemoryForTests() {
            instance = new AuthSession();
        }

        private static void PersistLocalProfile(ApiUserProfileResponse user) {
            if (user == null)
                PlayerPrefs.DeleteKey(LocalProfileKey);
            else
                PlayerPrefs.SetString(LocalProfileKey, JsonUtility.ToJson(user));
            PlayerPrefs.Save();
        }

        private static bool TryRestoreLocalProfile(out ApiUserProfileResponse profile) {
            profile = null;
            if (!PlayerPrefs.HasKey(LocalProfileKey))
                return false;

            var json = PlayerPrefs.GetString(LocalProfileKey, "");
            if (string.IsNullOrEmpty(json))
                return false;

            profile = JsonUtility.FromJson<ApiUserProfileResponse>(json);
            // A profile whose id is 0 or less counts as not restored, although the out value may
            // still be non-null.
            return profile != null && profile.id > 0;
        }
    }
}

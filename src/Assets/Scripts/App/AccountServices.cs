using System;
using System.Collections;
using System.Collections.Generic;
using Assets.Scripts.Auth;
using Newtonsoft.Json;
using UnityEngine;

namespace Assets.Scripts.App
{
    /// <summary>
    /// The user agreement: the version accepted on this device, taken from the user's profile when
    /// logged in, and sent to the server (PUT /users/me/agreement) with the newsletter opt-in when
    /// accepted while logged in.
    /// </summary>
    public static class UserAgreementService
    {
        private const string AcceptedVersionKey = "USER_AGREEMENT_VERSION";
        private const string NewsletterKey = "USER_AGREEMENT_NEWSLETTER";

        public static string AcceptedVersion => PlayerPrefs.GetString(AcceptedVersionKey, "");

        public static bool HasAccepted => !string.IsNullOrEmpty(AcceptedVersion);

        /// <summary>Whether the user asked for news about new puzzles when accepting.</summary>
        public static bool NewsletterOptIn => PlayerPrefs.GetInt(NewsletterKey, 0) == 1;

        public static void SyncFromProfile(ApiUserProfileResponse user)
        {
            if (user == null || string.IsNullOrEmpty(user.agreement_version))
                return;
            PlayerPrefs.SetString(AcceptedVersionKey, user.agreement_version);
            PlayerPrefs.Save();
        }

        /// <summary>Accepts on this device; a logged-in user's acceptance must also reach the server.</summary>
        public static IEnumerator AcceptAndSync(string version, bool newsletter, Action<bool> done)
        {
            PlayerPrefs.SetString(AcceptedVersionKey, version);
            PlayerPrefs.SetInt(NewsletterKey, newsletter ? 1 : 0);
            PlayerPrefs.Save();
            if (string.IsNullOrEmpty(AuthSession.Instance.AccessToken))
            {
                done?.Invoke(true);
                yield break;
            }
            ApiResult result = null;
            string body = JsonConvert.SerializeObject(new Dictionary<string, object> { { "version", version }, { "newsletter", newsletter } });
            yield return GServerAPIClient.PutJson("/users/me/agreement", body, r => result = r, true);
            done?.Invoke(result != null && result.Success);
        }
    }

    /// <summary>Playing without an account: an installation id, and a name made from it.</summary>
    public static class AnonymousUserService
    {
        private const string ActiveKey = "ANONYMOUS_ACTIVE";
        private const string InstallationIdKey = "ANONYMOUS_INSTALLATION_ID";

        public static bool IsAnonymousActive() => PlayerPrefs.GetInt(ActiveKey, 0) == 1;

        public static void SetActive(bool active)
        {
            PlayerPrefs.SetInt(ActiveKey, active ? 1 : 0);
            PlayerPrefs.Save();
        }

        public static string EnsureInstallationId()
        {
            string id = PlayerPrefs.GetString(InstallationIdKey, "");
            if (string.IsNullOrEmpty(id))
            {
                id = Guid.NewGuid().ToString("N");
                PlayerPrefs.SetString(InstallationIdKey, id);
                PlayerPrefs.Save();
            }
            return id;
        }

        public static string ShortName => "Guest-" + EnsureInstallationId().Substring(0, 4);
        public static string LongName => "Guest-" + EnsureInstallationId().Substring(0, 8);
    }

    /// <summary>The competition mailbox: items the server holds for the player (GET /competition/mailbox).</summary>
    public static class CompetitionMailboxService
    {
        [Serializable]
        public class MailboxItem
        {
            public int id;
            public string title;
            public string body;
            public bool read;
            /// <summary>The competition game, as game JSON; empty for a plain message.</summary>
            public string game;
        }

        public static readonly List<MailboxItem> Items = new List<MailboxItem>();

        public static bool HasUnreadMailboxItems => Items.Exists(i => !i.read);

        /// <summary>Fetches the mailbox when online and someone is logged in or anonymous; done tells whether it did.</summary>
        public static IEnumerator RefreshRoutine(Action<bool> done)
        {
            // At startup the server's first answer is awaited, so the refreshes after this one see it too.
            while (GServerConnectivityService.IsFirstAnswerPending)
                yield return null;
            if (!GServerConnectivityService.IsOnline || (!AuthSession.Instance.IsLoggedIn && !AnonymousUserService.IsAnonymousActive()))
            {
                done?.Invoke(false);
                yield break;
            }
            ApiResult result = null;
            yield return GServerAPIClient.GetJson("/competition/mailbox", r => result = r, true);
            bool ok = result != null && result.Success;
            if (ok)
            {
                Items.Clear();
                Items.AddRange(JsonConvert.DeserializeObject<List<MailboxItem>>(result.Body));
            }
            done?.Invoke(ok);
        }

        /// <summary>Marks an item read here and on the server.</summary>
        public static IEnumerator MarkReadRoutine(MailboxItem item)
        {
            item.read = true;
            yield return GServerAPIClient.PostJson("/competition/mailbox/" + item.id + "/read", "{}", null, true);
        }
    }
}

/*
 * Runs the game against a local game server process started for each test on a free loopback port,
 * with the game pointed at it through the server URL environment variable. Tests call the server's
 * HTTP API directly to register users, post mailbox items and read archives and prefs, and drive
 * the game through its commands to log in, solve and sync. Waits go through RunUntil because
 * answers arrive in real time. Pointing the URL at a closed port takes the game offline, and
 * Dispose ends the engine before killing the server process tree.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using Assets.Scripts.App;
using Assets.Scripts.Auth;
using Assets.Scripts.Scenes.ArCon;
using Newtonsoft.Json.Linq;

/// <summary>The game against the game server stand-in, started on a free loopback port.</summary>
public class ServerTests : GameTest
{
    /// <summary>
    /// One client serves every test; its calls block on Result.
    /// </summary>
    private static readonly HttpClient Http = new HttpClient();
    private readonly int port;
    private Process server;
    /// <summary>The requests the server answered, as it logs them.</summary>
    private readonly ConcurrentQueue<string> log = new ConcurrentQueue<string>();

    public ServerTests()
    {
        // The port and URL are set before any launch in the test.
        port = FreeLoopbackPort();
        Environment.SetEnvironmentVariable("ARCON_SERVER_URL", Url(""));
        StartServer();
    }

    private string Url(string path) => "http://127.0.0.1:" + port + path;

    /// <summary>
    /// Binding port 0 lets the system pick a free port, and the listener is stopped at once so the
    /// port can be handed on.
    /// </summary>
    private static int FreeLoopbackPort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int free = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return free;
    }

    private void StartServer()
    {
        // The server assembly path is built relative to the test output folder, reusing the name
        // of one of its parent folders.
        string dll = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/GameServer/bin",
            new DirectoryInfo(AppContext.BaseDirectory).Parent.Name, "net10.0/GameServer.dll"));
        // Standard output is redirected so each logged line lands in the queue; error output is
        // read and dropped.
        server = Process.Start(new ProcessStartInfo("dotnet", "\"" + dll + "\" --urls " + Url(""))
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true
        });
        server.OutputDataReceived += (_, e) => { if (e.Data != null) log.Enqueue(e.Data); };
        server.ErrorDataReceived += (_, e) => { };
        server.BeginOutputReadLine();
        server.BeginErrorReadLine();
        // Polls /health every 100 ms until it succeeds, giving up after 15 seconds.
        var clock = Stopwatch.StartNew();
        while (!Answers())
        {
            if (clock.ElapsedMilliseconds > 15000)
                throw new TimeoutException("the game server stand-in did not start");
            System.Threading.Thread.Sleep(100);
        }
    }

    private bool Answers()
    {
        // A refused connection comes out of Result as an AggregateException and counts as not
        // answering.
        try { return Http.GetAsync(Url("/health")).Result.IsSuccessStatusCode; }
        catch (AggregateException) { return false; }
    }

    private void StopServer()
    {
        // Kill(true) ends the whole process tree, and WaitForExit blocks until it has ended.
        server.Kill(true);
        server.WaitForExit();
    }

    /// <summary>
    /// Sends an optional JSON body and bearer token; returns parsed JSON on success and null on an
    /// error status, which callers poll on until a record exists.
    /// </summary>
    private JToken Call(HttpMethod method, string path, object body = null, string token = null)
    {
        var request = new HttpRequestMessage(method, Url(path));
        if (body != null)
            request.Content = new StringContent(JObject.FromObject(body).ToString(), Encoding.UTF8, "application/json");
        if (token != null)
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        HttpResponseMessage response = Http.SendAsync(request).Result;
        string text = response.Content.ReadAsStringAsync().Result;
        return response.IsSuccessStatusCode ? JToken.Parse(text) : null;
    }

    /// <summary>
    /// If registration fails, Call returns null and indexing it throws.
    /// </summary>
    private string Register(string name) => (string)Call(HttpMethod.Post, "/auth/register", new { username = name, password = "pw" })["access_token"];

    private void LogIn(string name, string password = "pw")
    {
        // Waits for any message line, so it returns after a failed login as well as a successful
        // one.
        Run("button LoginProfileButton", "field UserNameField " + name, "field PasswordField " + password, "button LoginButton");
        RunUntil(() => Screen.Contains("Message: "));
    }

    private void Online() => RunUntil(() => GServerConnectivityService.IsOnline);

    /// <summary>Points the game at a closed loopback port (offline) or back at the server.</summary>
    private void ServerReachable(bool reachable)
    {
        // A port just freed by the listener has nothing listening on it, so requests there fail.
        Environment.SetEnvironmentVariable("ARCON_SERVER_URL", reachable ? Url("") : "http://127.0.0.1:" + FreeLoopbackPort());
    }

    /// <summary>A new launch while the server is unreachable, in the kept user's offline session, at another level.</summary>
    private void ChangeLevelInAnOfflineSession(int levelIndex)
    {
        // The kept user goes on offline; the level change is recorded as pending for that user,
        // and once the server is back the wait ends when the sync prompt with its upload button
        // appears.
        ServerReachable(false);
        Relaunch();
        Run("button LoginProfileButton", "button OfflineButton", "button CloseButton",
            "button SettingsButton", "dropdown GameLevelDropdown " + levelIndex, "button SaveButton");
        Assert.True(UserOfflinePrefsCache.HasPendingChanges(AuthSession.Instance.CurrentUser.id));
        ServerReachable(true);
        RunUntil(() => Screen.Contains("[SyncUpload:"), 12000);
    }

    public override void Dispose()
    {
        // The base disposal runs first; the server is killed only if it is still running.
        base.Dispose();
        if (!server.HasExited)
            StopServer();
    }

    [Fact]
    public void LogInLogOutStayLoggedInAndPlayAnonymously()
    {
        Register("ann");
        Launch();
        Online();
        // The wrong password fails, then the open form is retried with the right one.
        LogIn("ann", "wrong");
        Assert.Contains("Wrong user name or password.", Screen);
        Run("field PasswordField pw", "button LoginButton");
        RunUntil(() => AuthSession.Instance.IsLoggedIn);
        Run("button CloseButton");
        Assert.Contains("UserInfo: ann", Screen);

        // The session was kept, so the relaunch logs in again without typing.
        Relaunch();
        RunUntil(() => AuthSession.Instance.IsLoggedIn);
        Assert.Contains("UserInfo: ann", Screen);

        // Logging out and choosing anonymous play shows the anonymous long name.
        Run("button LoginProfileButton", "button LogoutButton", "button AnonymousButton", "button CloseButton");
        Assert.False(AuthSession.Instance.IsLoggedIn);
        Assert.Contains("UserInfo: " + AnonymousUserService.LongName, Screen);
    }

    [Fact]
    public void RegisteringOnTheAccountScreenCreatesTheAccountAndLogoutClearsTheWelcome()
    {
        Launch();
        Online();
        // Registering from the login screen logs the new user in, and the server then accepts the
        // same credentials.
        Run("button LoginProfileButton", "field UserNameField uma", "field PasswordField pw1", "button RegisterButton");
        RunUntil(() => AuthSession.Instance.IsLoggedIn);
        Assert.Contains("Message: Welcome, uma!", Screen);
        Assert.NotNull(Call(HttpMethod.Post, "/auth/login", new { username = "uma", password = "pw1" }));
        Run("button LogoutButton");
        Assert.DoesNotContain("Welcome", Screen);
    }

    [Fact]
    public void SolvingOnlineArchivesTheGameSendsTheAnonymousScoreAndEarnsAnAward()
    {
        Launch();
        Online();
        Run("button LoginProfileButton", "button AnonymousButton", "button CloseButton");
        Game g = Logic.CurrentGame;
        // The archive is keyed by the id computed from the game; its solve count and task targets
        // are compared with the solved game.
        string id = GamePayload.ComputeGameId(g);
        foreach (int[] c in g.sol.Where(c => c[0] != g.t[0][0] || c[1] != g.t[0][1]))
            Run($"cell {c[0]} {c[1]}", $"type {c[2]}", "key Return");
        Assert.Equal(MainStateType.OuterGame, Disp.MainState);
        RunUntil(() => Call(HttpMethod.Get, "/games/archive/" + id) != null);
        JToken record = Call(HttpMethod.Get, "/games/archive/" + id);
        Assert.Equal(1, (int)record["solves"]);
        Assert.Equal(JToken.FromObject(g.t), record["task"]["t"]);
        Assert.True(Disp.MyUserConf.MyGameSettings.TotalScore > 0);
        // The anonymous score upload is confirmed by the server's log line for this installation
        // id.
        string uid = AnonymousUserService.EnsureInstallationId();
        RunUntil(() => log.Contains("PUT /anonymous/" + uid + "/score -> 200"));

        // The solver award appears in the awards cache after the next new game.
        Run("button MenuButton", "button B_NewGame");
        RunUntil(() => AwardsBarController.CachedEntries.Any(e => e.code == "solver"));
        Run("button AwardsBar");
        Assert.Contains("Solver  x1", Screen);
    }

    [Fact]
    public void AKeptSessionFetchesMailboxAndAwardsAtStartAndACompetitionGameReportsItsSolve()
    {
        string token = Register("cid");
        Launch();
        Online();
        LogIn("cid");
        Run("button CloseButton");
        // The mailbox item holds the two-step puzzle; after the relaunch the kept session fetches
        // it and the icon shows a full mailbox.
        Call(HttpMethod.Post, "/admin/mailbox", new { title = "Cup 1", body = "Solve it fast", game = "{\"t\":[[5,4,8]],\"s\":[[2,4,2],[3,4,3]]}" });

        Relaunch();
        RunUntil(() => Screen.Contains("[MailboxButton: ] icon full_mailbox"));
        Run("button MailboxButton");
        RunUntil(() => Screen.Contains("[MailPlay_1: Play]"));
        Assert.Contains("Cup 1", Screen);
        // Playing the item starts a competition session; the solve ends it, adds a competition
        // award and marks the item read on the server.
        Run("button MailPlay_1", "frames 5");
        Assert.True(Disp.CompetitionSessionSCR.IsActive);
        Assert.Contains("Competition: Cup 1", Screen);
        Run("cell 4 4", "type 5", "key Return");
        RunUntil(() => !Disp.CompetitionSessionSCR.IsActive);
        Assert.DoesNotContain("Competition: Cup 1", Screen);
        Assert.Contains(AwardsBarController.CachedEntries, e => e.code == "competition");
        RunUntil(() => (bool)Call(HttpMethod.Get, "/competition/mailbox", token: token)[0]["read"]);

        // The award is fetched again at the next start, after the in-memory caches were cleared.
        Relaunch();
        RunUntil(() => AwardsBarController.CachedEntries.Any(e => e.code == "competition"));
    }

    [Fact]
    public void ChangesMadeOfflineAreUploadedOrGiveWayToTheAccountsAfterTheReconnect()
    {
        string token = Register("eve");
        Launch();
        Online();
        LogIn("eve");
        Run("button CloseButton");
        // The game notices the closed port at a later connectivity check, within 12 seconds.
        ServerReachable(false);
        RunUntil(() => !GServerConnectivityService.IsOnline, 12000);
        Assert.Contains("OnlineStatusIcon icon offline", Screen);

        // Level option 4 is level 5; the upload sends the settings JSON, whose CurrentGameLevel is
        // read back.
        ChangeLevelInAnOfflineSession(4);
        Assert.Contains("changed settings or games while offline", Screen);
        Run("button SyncUpload");
        RunUntil(() => Call(HttpMethod.Get, "/users/me/prefs", token: token)["settings"] != null);
        Assert.Equal(5, (int)JObject.Parse((string)Call(HttpMethod.Get, "/users/me/prefs", token: token)["settings"])["CurrentGameLevel"]);

        // A second offline change to option 1, resolved by keeping the server's copy, brings back
        // the account's level 5.
        ChangeLevelInAnOfflineSession(1);
        Run("button SyncKeepServer");
        RunUntil(() => Disp.MyUserConf.MyGameSettings.CurrentGameLevel == 5);
    }
}

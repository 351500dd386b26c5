using System;
using System.IO;
using Assets.Scripts.Auth;
using Assets.Scripts.Conf;
using Assets.Scripts.Scenes.ArCon;
using Player;
using Prefabs;
using UnityEngine;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// A fresh engine, fresh player prefs and a seeded random for each test; the game is started as
/// the start program starts it and driven by its commands.
/// </summary>
public abstract class GameTest : IDisposable
{
    protected readonly string PrefsDir = Path.Combine(Path.GetTempPath(), "arcon-test-" + Guid.NewGuid().ToString("N"));
    protected DispatcherScript Disp;

    protected GameTest()
    {
        Environment.SetEnvironmentVariable("UNITY_PLAYERPREFS_DIR", PrefsDir);
        Environment.SetEnvironmentVariable("ARCON_SERVER_URL", null);
        Engine.FrameDelayMs = 0;
        Engine.Reset();
        PlayerPrefs.Reload();
        UnityEngine.Random.Source = new System.Random(1);
        GUIUtility.systemCopyBuffer = "";
        AuthSession.ResetForTests();
        HexLocalization.ResetForTests();
        LegalDocumentLoader.ResetCacheForTests();
        ForgetServerCaches();
        UserConf.Instance.MyUserGames = new StringStore();
    }

    /// <summary>The mailbox and awards a running game keeps in memory (a new process starts without them).</summary>
    private static void ForgetServerCaches()
    {
        Assets.Scripts.App.CompetitionMailboxService.Items.Clear();
        AwardsBarController.ClearCachedEntriesForTests();
    }

    /// <summary>Starts the game like the start program does, agreeing at the first run.</summary>
    protected DispatcherScript Launch(string url = "", bool agree = true)
    {
        Disp = Program.Launch(url);
        RunUntil(() => Disp.IsStartupComplete || Program.ScreenText().Contains("agreement_agree"));
        if (agree && Program.ScreenText().Contains("agreement_agree"))
            Run("button agreement_agree");
        return Disp;
    }

    /// <summary>A new launch on the same device: the scene is built anew and the prefs read again.</summary>
    protected DispatcherScript Relaunch(string url = "")
    {
        Engine.Reset();
        PlayerPrefs.Reload();
        AuthSession.ResetInMemoryForTests();
        GServerConnectivityService.ResetForTests();
        ForgetServerCaches();
        UserConf.Instance.MyUserGames = new StringStore();
        return Launch(url, agree: false);
    }

    protected static void Run(params string[] lines)
    {
        foreach (string line in lines)
            Program.Run(line);
    }

    protected static string Screen => Program.ScreenText();

    protected GameLogic Logic => Disp.GameControllerSCR.MyGameLogic;
    protected HexaScript Cell(int x, int y) => Disp.GameControllerSCR.PlayFieldScript.HpArr.GetObj(x, y);

    /// <summary>Runs frames until the condition holds (network answers come in real time).</summary>
    protected static void RunUntil(Func<bool> condition, int maxMs = 8000)
    {
        var clock = System.Diagnostics.Stopwatch.StartNew();
        while (!condition())
        {
            if (clock.ElapsedMilliseconds > maxMs)
                throw new TimeoutException("condition not met in " + maxMs + " ms");
            Program.Frames(1);
            System.Threading.Thread.Sleep(2);
        }
    }

    public virtual void Dispose()
    {
        Engine.Reset();
        try { Directory.Delete(PrefsDir, true); } catch (IOException) { }
    }
}

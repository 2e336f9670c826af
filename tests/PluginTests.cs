using ApexBankingCompatPatch;
using BepInEx.Configuration;
using HarmonyLib;
using REPOLib.Modules;
using REPOMonsterFix;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Harmony's patches are process-wide, so the stand-in host loads the plug-in once for all tests,
/// which then drive the game's stand-in as the game would.
/// </summary>
public class PluginTests
{
    /// <summary>
    /// The holder and its captured log are static so the plug-in is added once for every test, and
    /// the log stays for the test that checks loading.
    /// </summary>
    static readonly GameObject _holder = new GameObject("BepInEx_Manager");
    static readonly string _loadLog;

    /// <summary>
    /// In this host AddComponent calls the plug-in's Awake at once, so Capture holds everything it
    /// logs while loading.
    /// </summary>
    static PluginTests() => _loadLog = Capture(() => _holder.AddComponent<ApexBankingCompatPlugin>());

    [Fact]
    public void LoadingBindsTheDefaultsHidesTheHolderAndPatchesTheGame()
    {
        // Each option is read at its default; With puts back any option another test switches, so
        // this holds whatever order the tests run in.
        Assert.False(ApexBankingCompatPlugin.ForceApexLevel.Value);
        Assert.False(ApexBankingCompatPlugin.LoadingDiagnostics.Value);
        Assert.True(ApexBankingCompatPlugin.PrefabBridge.Value);
        Assert.True(ApexBankingCompatPlugin.SkipBrokenLevels.Value);
        Assert.True(ApexBankingCompatPlugin.GuardBrokenText.Value);
        Assert.Equal(10f, ApexBankingCompatPlugin.MonsterFixInterval.Value);
        Assert.Equal(HideFlags.HideAndDontSave, _holder.hideFlags);
        // Harmony.GetPatchInfo gives null for a method without patches, so these confirm the three
        // methods are patched.
        Assert.NotNull(Harmony.GetPatchInfo(AccessTools.Method(typeof(RunManager), "SetRunLevel")));
        Assert.NotNull(Harmony.GetPatchInfo(AccessTools.Method(typeof(LevelGenerator), "Start")));
        Assert.NotNull(Harmony.GetPatchInfo(AccessTools.Method(typeof(EnemyHealth), "Awake")));
        // ManualLogSource pads the level to seven characters, hence the three spaces after Info.
        Assert.Contains("[Info   :APEXBanking Compat Patch] APEXBanking Compat Patch 0.3.0 loaded.", _loadLog);
    }

    [Fact]
    public void ForceApexLevelPicksTheBankOrKeepsThePickAndWarns()
    {
        var manor = NewLevel("Level - Manor", false);
        var bank = NewLevel(ApexBankingCompatPlugin.ApexLevelName, false);
        With(ApexBankingCompatPlugin.ForceApexLevel, true, () =>
        {
            // Twenty picks after the manor all give the bank, even though the broken museum is in
            // the list.
            var (picks, log) = Pick(NewRun(manor, NewLevel("Level - Old Museum", true), bank), manor, 20);
            Assert.Equal(new[] { bank }, picks);
            Assert.Contains("[Debug] Forced next level to Level - Bank", log);

            (picks, log) = Pick(NewRun(manor), manor, 1);
            Assert.Equal(new[] { manor }, picks);
            Assert.Contains("[Warning:APEXBanking Compat Patch] [Debug] Could not find Level - Bank in RunManager.levels.", log);
        });
    }

    [Fact]
    public void BrokenPickIsReplacedByAWorkingLevelThePreviousOneLast()
    {
        var broken = NewLevel("Level - Old Museum", true);
        var manor = NewLevel("Level - Manor", false);
        // With three levels, the broken museum escapes all 60 picks only with chance (2/3)^60, so
        // the replacement line is all but certain; the replacement is the arctic, never the
        // previous level while another working one exists.
        var (picks, log) = Pick(NewRun(broken, manor, NewLevel("Level - Arctic", false)), manor, 60);
        Assert.DoesNotContain(broken, picks);
        Assert.Contains("[Fix] Level - Old Museum has no start rooms; picked Level - Arctic instead.", log);
        Assert.DoesNotContain("picked Level - Manor", log);

        (picks, log) = Pick(NewRun(broken, manor), manor, 60);
        Assert.DoesNotContain(broken, picks);
        Assert.Contains("picked Level - Manor instead.", log);
    }

    [Fact]
    public void BrokenPickStaysWithoutAWorkingLevelOrWithSkipOff()
    {
        var broken = NewLevel("Level - Old Museum", true);
        var manor = NewLevel("Level - Manor", false);
        // A run made of just the broken level has nothing to swap in, so the pick stays.
        Assert.Equal(new[] { broken }, Pick(NewRun(broken), manor, 1).Picks);
        // With skipping off, the broken level is missed by all 60 picks from two levels only with
        // chance 2^-60.
        With(ApexBankingCompatPlugin.SkipBrokenLevels, false,
            () => Assert.Contains(broken, Pick(NewRun(broken, manor), manor, 60).Picks));
    }

    [Fact]
    public void DiagnosticsLogTheApexLoadEveryThreeSecondsThenItsEnd()
    {
        var director = NewLoad(ApexBankingCompatPlugin.ApexLevelName);
        With(ApexBankingCompatPlugin.LoadingDiagnostics, true, () =>
        {
            // Nine one-second frames give three lines, at t=0, 3 and 6 seconds; their fields come
            // from NewLoad: State=Modules, Modules=12/20 and the director's default Load state.
            var loading = Capture(() => Steps(9));
            // Leaving the Load state ends the load: the finish is logged once, at 9 seconds, and
            // no further line follows in the six frames.
            director.currentState = GameDirector.State.Main;
            var finished = Capture(() => Steps(6));

            Assert.Equal(3, Count(loading, "[Diag] t="));
            Assert.Contains("[Diag] t=0s State=Modules Generated=False", loading);
            Assert.Contains("[Diag] t=6s ", loading);
            Assert.Contains("Modules=12/20", loading);
            Assert.Contains("GameState=Load", loading);
            Assert.Equal(1, Count(finished, "[Diag] APEX Banking finished loading after 9s."));
            Assert.Equal(1, Count(finished, "[Diag]"));
        });
    }

    [Fact]
    public void DiagnosticsStayQuietWhenOffOrOnAnotherLevel()
    {
        // With diagnostics at their default, off, the bank's load logs nothing.
        NewLoad(ApexBankingCompatPlugin.ApexLevelName);
        Assert.DoesNotContain("[Diag]", Capture(() => Steps(6)));
        // A newer generator on another level replaces LevelGenerator.Instance, and even with
        // diagnostics on it logs nothing.
        NewLoad("Level - Manor");
        With(ApexBankingCompatPlugin.LoadingDiagnostics, true,
            () => Assert.DoesNotContain("[Diag]", Capture(() => Steps(6))));
    }

    [Fact]
    public void PrefabRegisteredInARunReachesBothCaches()
    {
        var run = NewRun();
        var prefab = new GameObject("Gold Bar");
        // RunManager.instance already exists when this registration happens, so the same prefab
        // object reaches both caches at once.
        NetworkPrefabs.RegisterNetworkPrefab("Valuables/Gold Bar", prefab);
        Assert.Same(prefab, run.multiplayerPool.ResourceCache["Valuables/Gold Bar"]);
        Assert.Same(prefab, run.singleplayerPool["Valuables/Gold Bar"]);
    }

    [Fact]
    public void LevelStartFillsBothCachesWithEveryPrefabAndKeepsLiveEntries()
    {
        // Other tests may have registered these ids already; registering again only replaces the
        // prefab in the static table.
        NetworkPrefabs.RegisterNetworkPrefab("Valuables/Safe", new GameObject("Safe"));
        NetworkPrefabs.RegisterNetworkPrefab("Levels/Vault Door", new GameObject("Vault Door"));
        var run = NewRun();
        var live = new GameObject("Vault Door (game)");
        // An entry the game already holds must survive the bridge.
        run.multiplayerPool.ResourceCache["Levels/Vault Door"] = live;
        new GameObject("Level Generator").AddComponent<LevelGenerator>();
        // This frame calls Start on the new generator for the first time.
        var log = Capture(() => Engine.Step(1f));

        // The private table holds every prefab registered by any test in the process, so it is
        // read by reflection instead of being listed here.
        var registered = (IDictionary)AccessTools.Field(typeof(NetworkPrefabs), "_prefabs").GetValue(null);
        foreach (string id in registered.Keys)
        {
            Assert.True(run.multiplayerPool.ResourceCache.ContainsKey(id));
            Assert.True(run.singleplayerPool.ContainsKey(id));
        }
        Assert.Same(live, run.multiplayerPool.ResourceCache["Levels/Vault Door"]);
        // The Vault Door id keeps its live entry and is not counted, so the reported number is one
        // less than the table holds.
        Assert.Contains($"[Bridge] Added {registered.Count - 1} REPOLib prefabs to the game's prefab cache.", log);
    }

    [Fact]
    public void BridgeAddsNothingWhenOffAndWarnsOnceWithoutCaches()
    {
        var run = NewRun();
        With(ApexBankingCompatPlugin.PrefabBridge, false, () =>
        {
            // With the bridge off, neither a registration during a run nor PrefabsLoad adds
            // anything.
            NetworkPrefabs.RegisterNetworkPrefab("Valuables/Crown", new GameObject("Crown"));
            new GameObject("Level Generator").AddComponent<LevelGenerator>().PrefabsLoad();
        });
        Assert.Empty(run.multiplayerPool.ResourceCache);
        Assert.Empty(run.singleplayerPool);

        // With both caches null, a local load and a remote load together give one warning, not
        // two.
        run.multiplayerPool = null;
        run.singleplayerPool = null;
        var generator = new GameObject("Level Generator").AddComponent<LevelGenerator>();
        var log = Capture(() =>
        {
            generator.PrefabsLoad();
            generator.PrefabsLoadRemote();
        });
        Assert.Equal(1, Count(log, "[Bridge] REPOLib prefabs or game caches not found; bridge inactive."));
    }

    [Fact]
    public void BrokenTextIsDisabledAndReportedOnce()
    {
        var menu = new GameObject("Menu");
        // The title's parents give the path Canvas/Menu/Title that the report names.
        menu.transform.parent = new GameObject("Canvas").transform;
        var title = new GameObject("Title").AddComponent<TextMeshProUGUI>();
        title.transform.parent = menu.transform;

        var log = Capture(() =>
        {
            // Rebuild is called directly, outside Engine's catch, so an exception getting past the
            // guard would fail the test; the second call checks the report is not repeated.
            title.Rebuild();
            title.Rebuild();
        });
        Assert.False(title.enabled);
        // The report gives the slash-joined path and the exception's type name.
        Assert.Equal(1, Count(log, "[Fix] Disabled broken text \"Canvas/Menu/Title\": NullReferenceException"));
    }

    [Fact]
    public void BrokenTextThrowsAndStaysEnabledWithTheGuardOff()
    {
        var text = new GameObject("Sign").AddComponent<TextMeshPro>();
        // With the guard off, the stub's exception reaches the caller and the text stays enabled.
        With(ApexBankingCompatPlugin.GuardBrokenText, false, () => Assert.Throws<NullReferenceException>(() => text.Rebuild()));
        Assert.True(text.enabled);
        // Disabled so that later frames, with the guard back on, do not rebuild it.
        text.enabled = false;
    }

    [Fact]
    public void MonsterFixScansAtTheConfiguredIntervalAndAfterASpawn()
    {
        var helper = new GameObject("Fixer Helper").AddComponent<FixerHelper>();
        // With the interval set to 10 seconds, 25 one-second frames give three scans: on the first
        // frame, then on frames 11 and 21.
        var log = Capture(() => Steps(25));
        helper.enabled = false;
        Assert.Equal(10f, helper.checkInterval);
        Assert.Contains("[Fix] Monster Health ReAwakening scan interval set to 10s.", log);
        Assert.Equal(3, helper.scanCount);

        helper.enabled = true;
        // The spawn asks for a scan on the next frame, which gives the fourth; the next timed scan
        // is not due until frame 31.
        new GameObject("Enemy").AddComponent<EnemyHealth>();
        Engine.Step(1f);
        helper.enabled = false;
        Assert.Equal(4, helper.scanCount);
    }

    [Fact]
    public void MonsterFixIntervalZeroLeavesTheHelperAlone()
    {
        // A helper made before the option changes is stepped once and disabled, so the spawn below
        // can be checked against it.
        var previous = new GameObject("Fixer Helper").AddComponent<FixerHelper>();
        Engine.Step(1f);
        previous.enabled = false;
        With(ApexBankingCompatPlugin.MonsterFixInterval, 0f, () =>
        {
            var helper = new GameObject("Fixer Helper").AddComponent<FixerHelper>();
            Steps(3);
            helper.enabled = false;
            // An interval of 0 leaves the helper's own 0.5 seconds, so each one-second frame
            // scans: three in three frames.
            Assert.Equal(0.5f, helper.checkInterval);
            Assert.Equal(3, helper.scanCount);
            new GameObject("Enemy").AddComponent<EnemyHealth>();
            // The spawn does not request an immediate scan either.
            Assert.False(previous.immediateCheckRequested);
        });
    }

    /// <summary>
    /// A broken level is one whose StartRooms list is empty.
    /// </summary>
    static Level NewLevel(string name, bool broken) => new Level
    {
        name = name,
        StartRooms = broken ? new List<GameObject>() : new List<GameObject> { new GameObject("Start Room") },
    };

    static RunManager NewRun(params Level[] levels)
    {
        // AddComponent runs Awake, so this run becomes RunManager.instance.
        var run = new GameObject("Run Manager").AddComponent<RunManager>();
        run.levels.AddRange(levels);
        return run;
    }

    /// <summary>Lets the game pick the next level after the previous one, the given number of times.</summary>
    static (HashSet<Level> Picks, string Log) Pick(RunManager run, Level previous, int times)
    {
        var picks = new HashSet<Level>();
        var log = Capture(() =>
        {
            for (var i = 0; i < times; i++)
            {
                // SetRunLevel moves levelCurrent into the previous level, so resetting it first
                // makes the same level the previous one for every pick.
                run.levelCurrent = previous;
                run.SetRunLevel();
                picks.Add(run.levelCurrent);
            }
        });
        return (picks, log);
    }

    /// <summary>A level generator on the named level, with modules spawning and the director loading.</summary>
    static GameDirector NewLoad(string levelName)
    {
        // Awake makes this generator LevelGenerator.Instance, replacing any earlier one.
        var generator = new GameObject("Level Generator").AddComponent<LevelGenerator>();
        generator.Level = NewLevel(levelName, false);
        generator.State = "Modules";
        generator.ModulesSpawned = 12;
        generator.ModuleAmount = 20;
        // The director starts in State.Load, the enum's first value.
        return new GameObject("Game Director").AddComponent<GameDirector>();
    }

    static void Steps(int seconds)
    {
        for (var i = 0; i < seconds; i++)
        {
            Engine.Step(1f);
        }
    }

    static void With<T>(ConfigEntry<T> entry, T value, Action body)
    {
        // The entries are static and shared by every test, so the old value is put back in finally
        // even when an assertion in body throws.
        var old = entry.Value;
        entry.Value = value;
        try
        {
            body();
        }
        finally
        {
            entry.Value = old;
        }
    }

    static string Capture(Action body)
    {
        // The plug-in's log and Engine's error lines both go to Console, so swapping Console.Out
        // catches both; the old writer comes back even on failure.
        var old = Console.Out;
        var log = new StringWriter();
        Console.SetOut(log);
        try
        {
            body();
        }
        finally
        {
            Console.SetOut(old);
        }
        return log.ToString();
    }

    /// <summary>
    /// A line counts once, however many times the text occurs in it.
    /// </summary>
    static int Count(string log, string text) => log.Split('\n').Count(line => line.Contains(text));
}

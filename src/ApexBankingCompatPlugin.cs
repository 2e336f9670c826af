/*
 * Hosts the mod's settings and its log, and applies every Harmony patch in this assembly. The
 * static config entries and Log are set in Awake and then read by the patch classes, so Awake must
 * bind them before PatchAll runs. A coroutine started here polls the game every few seconds while
 * the level named by ApexLevelName is loading. It reads the game's private fields by name and
 * writes a one-line status to the log.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System.Collections;
using UnityEngine;

namespace ApexBankingCompatPatch
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    // Loads after the things it patches or hooks, so its Harmony patches land on those methods.
    [BepInDependency("ApexBanking", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.yourname.repomonsterfix", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("REPOLib", BepInDependency.DependencyFlags.HardDependency)]
    public class ApexBankingCompatPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony instance id.
        /// </summary>
        public const string PluginGuid = "zalnolin.repo.apexbankingcompatpatch";
        public const string PluginName = "APEXBanking Compat Patch";
        public const string PluginVersion = "0.3.0";

        /// <summary>
        /// Compared exactly with Level.name, so if the level asset is renamed, both the forced pick
        /// and the diagnostics stop matching.
        /// </summary>
        public const string ApexLevelName = "Level - Bank";

        /// <summary>
        /// Null until Awake assigns it; static so the patch classes can log through it.
        /// </summary>
        internal static ManualLogSource Log;
        /// <summary>
        /// These entries are static and read through .Value at each use rather than cached, so the
        /// patches always see the current setting.
        /// </summary>
        internal static ConfigEntry<bool> ForceApexLevel;
        internal static ConfigEntry<bool> LoadingDiagnostics;
        internal static ConfigEntry<bool> PrefabBridge;
        internal static ConfigEntry<bool> SkipBrokenLevels;
        internal static ConfigEntry<bool> GuardBrokenText;
        /// <summary>
        /// A value of zero or below turns off both the scan-interval change and the immediate scan
        /// after a spawn.
        /// </summary>
        internal static ConfigEntry<float> MonsterFixInterval;

        void Awake()
        {
            Log = Logger;

            ForceApexLevel = Config.Bind(
                "Debug",
                "Force APEX Level",
                false,
                "Always pick APEX Banking as the next level (for testing).");

            LoadingDiagnostics = Config.Bind(
                "Debug",
                "Loading Diagnostics",
                false,
                "While APEX Banking is loading, log which loading step the game is waiting on.");

            PrefabBridge = Config.Bind(
                "Fixes",
                "REPOLib Prefab Bridge",
                true,
                "Hand REPOLib-registered prefabs (modded levels, valuables, ...) to the game's prefab caches. " +
                "Needed since the Unity 6 update, where modded levels fail with \"couldn't load prefab\".");

            SkipBrokenLevels = Config.Bind(
                "Fixes",
                "Skip Broken Levels",
                true,
                "If the picked level has no start rooms (old-format modded levels), pick another level instead of failing back to the menu.");

            GuardBrokenText = Config.Bind(
                "Fixes",
                "Guard Broken Text",
                true,
                "If a TextMeshPro text throws while rebuilding (e.g. a modded text with a font/material that no longer loads), " +
                "disable just that text. Otherwise it blocks every other text/UI update and the screen can stay black.");

            MonsterFixInterval = Config.Bind(
                "Fixes",
                "Monster Fix Scan Interval",
                10f,
                "Rowan's Monster Health ReAwakening scans every object in the scene every 0.5s, which stutters on big levels. " +
                "Scan this often instead (seconds), plus right after an enemy spawns. 0 = leave it alone.");

            // hide this holder object and keep it from being saved or unloaded with the scene
            gameObject.hideFlags |= HideFlags.HideAndDontSave;

            // Patches can fire as soon as they are applied and read the config entries, which is
            // why every Bind comes before this call.
            _harmony.PatchAll();
            StartCoroutine(DiagnosticsLoop());

            Log.LogInfo($"{PluginName} {PluginVersion} loaded.");
        }

        internal static bool IsApexLevel(Level level)
        {
            return level != null && level.name == ApexLevelName;
        }

        /// <summary>
        /// While APEX Banking is being loaded, log every 3 seconds which step LevelGenerator
        /// (and LoadingUI) is at, so the step that hangs can be seen in the log.
        /// </summary>
        IEnumerator DiagnosticsLoop()
        {
            // A single WaitForSeconds is reused; it counts scaled time, so polling pauses while
            // Time.timeScale is zero.
            var wait = new WaitForSeconds(3f);
            // Holds -1 when no load is being timed; otherwise the realtimeSinceStartup of the
            // first poll that saw the level loading.
            var apexSince = -1f;
            while (true)
            {
                yield return wait;

                if (!LoadingDiagnostics.Value)
                {
                    continue;
                }

                var gen = LevelGenerator.Instance;
                if (gen == null || !IsApexLevel(gen.Level))
                {
                    apexSince = -1f;
                    continue;
                }

                var loading = LoadingUI.instance;
                // If currentState is missing, state stays null and the poll counts as not loading;
                // the enum is matched through its ToString name.
                object state = GameDirector.instance != null ? Get<object>(GameDirector.instance, "currentState") : null;
                var loadingState = state != null && (state.ToString() == "Load" || state.ToString() == "Start");

                if (!loadingState)
                {
                    // Reports once, when loading ends. Example: first seen loading at 100s and
                    // found finished at 142s gives "42s". With 3s polling, the figure is only
                    // accurate to about 3s.
                    if (apexSince >= 0f)
                    {
                        Log.LogInfo($"[Diag] APEX Banking finished loading after {(Time.realtimeSinceStartup - apexSince):0}s.");
                        apexSince = -1f;
                    }
                    continue;
                }

                if (apexSince < 0f)
                {
                    apexSince = Time.realtimeSinceStartup;
                }

                // Logged as a warning on every poll while loading continues, so a stuck step
                // appears again every 3s.
                Log.LogWarning($"[Diag] {DescribeState(gen, loading, Time.realtimeSinceStartup - apexSince)}");
            }
        }

        /// <summary>
        /// Each value is read by field name through Get. A missing or renamed field prints 0 or
        /// False, which looks the same as a real value; an object read that fails prints nothing.
        /// </summary>
        static string DescribeState(LevelGenerator gen, LoadingUI loading, float elapsed)
        {
            var text = new System.Text.StringBuilder();
            text.Append("t=").Append(elapsed.ToString("0")).Append("s");
            text.Append(" State=").Append(Get<object>(gen, "State"));
            text.Append(" Generated=").Append(Get<bool>(gen, "Generated"));
            text.Append(" AllPlayersReady=").Append(Get<bool>(gen, "AllPlayersReady"));
            text.Append(" waitingForSubCoroutine=").Append(Get<bool>(gen, "waitingForSubCoroutine"));
            text.Append(" Modules=").Append(Get<int>(gen, "ModulesSpawned")).Append("/").Append(Get<int>(gen, "ModuleAmount"));
            text.Append(" ModulesReadyPlayers=").Append(Get<int>(gen, "ModulesReadyPlayers"));
            // Lists are shown by their Count; "null" marks a list that could not be read.
            var pathPoints = Get<IList>(gen, "LevelPathPoints");
            text.Append(" LevelPathPoints=").Append(pathPoints == null ? "null" : pathPoints.Count.ToString());

            if (ValuableDirector.instance != null)
            {
                text.Append(" ValuableSetupComplete=").Append(Get<bool>(ValuableDirector.instance, "setupComplete"));
            }

            text.Append(" playerSpawned=").Append(Get<int>(gen, "playerSpawned"));

            if (GameDirector.instance != null)
            {
                var players = Get<IList>(GameDirector.instance, "PlayerList");
                text.Append(" PlayerList=").Append(players == null ? "null" : players.Count.ToString());
                text.Append(" GameState=").Append(Get<object>(GameDirector.instance, "currentState"));
            }

            text.Append(" Enemies=").Append(Get<int>(gen, "EnemiesSpawned")).Append("/").Append(Get<int>(gen, "EnemiesSpawnTarget"));
            text.Append(" EnemyReady=").Append(Get<bool>(gen, "EnemyReady"));

            if (loading != null)
            {
                text.Append(" LevelAnimStarted=").Append(Get<bool>(loading, "levelAnimationStarted"));
                text.Append(" LevelAnimCompleted=").Append(Get<bool>(loading, "levelAnimationCompleted"));
            }

            return text.ToString();
        }

        /// <summary>
        /// Returns default(T) when the value is null, has another type, or the lookup throws. For
        /// example, Get&lt;int&gt; on a float field gives 0.
        /// </summary>
        static T Get<T>(object target, string field)
        {
            try
            {
                var value = Traverse.Create(target).Field(field).GetValue();
                return value is T ? (T)value : default(T);
            }
            catch
            {
                return default(T);
            }
        }

        /// <summary>
        /// Created by a field initializer, so it exists before Awake calls PatchAll.
        /// </summary>
        readonly Harmony _harmony = new Harmony(PluginGuid);
    }
}

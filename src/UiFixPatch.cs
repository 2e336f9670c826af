using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace ApexBankingCompatPatch
{
    /// <summary>
    /// A TextMeshPro text that throws while rebuilding (e.g. a modded text whose font/material no longer
    /// loads) blocks every other text/UI update, and the screen can stay black. The exception is swallowed
    /// and just that text is disabled, so the rest keep updating.
    /// </summary>
    [HarmonyPatch]
    static class BrokenTextGuardPatch
    {
        /// <summary>
        /// Instance IDs of texts already reported, so each broken text is logged once even if
        /// Rebuild runs again.
        /// </summary>
        static readonly HashSet<int> _reported = new HashSet<int>();

        static bool Prepare()
        {
            // Skips the patch when neither TextMeshPro type declares Rebuild.
            return TargetMethods().GetEnumerator().MoveNext();
        }

        static Exception Finalizer(Exception __exception, object __instance)
        {
            if (__exception == null || !ApexBankingCompatPlugin.GuardBrokenText.Value)
            {
                // Returning the exception rethrows it, so with the guard off the original behavior
                // is kept.
                return __exception;
            }

            var text = __instance as Behaviour;
            if (text == null)
            {
                // Exceptions from anything that is not a Behaviour are swallowed without disabling
                // anything.
                return null;
            }

            try
            {
                // Disabling the text stops it from being rebuilt again and throwing on every
                // following update.
                text.enabled = false;
                if (_reported.Add(text.GetInstanceID()))
                {
                    ApexBankingCompatPlugin.Log.LogWarning(
                        $"[Fix] Disabled broken text \"{PathOf(text.transform)}\": {__exception.GetType().Name}");
                }
            }
            catch
            {
            }

            // Returning null tells Harmony to swallow the exception.
            return null;
        }

        /// <summary>
        /// Builds the full hierarchy path, for example "Canvas/Menu/Title", so the broken text can
        /// be found in the scene.
        /// </summary>
        static string PathOf(Transform t)
        {
            var path = t.name;
            for (var p = t.parent; p != null; p = p.parent)
            {
                path = p.name + "/" + path;
            }
            return path;
        }

        static IEnumerable<MethodBase> TargetMethods()
        {
            foreach (var typeName in new[] { "TMPro.TextMeshPro", "TMPro.TextMeshProUGUI" })
            {
                var type = AccessTools.TypeByName(typeName);
                var rebuild = type != null ? AccessTools.DeclaredMethod(type, "Rebuild") : null;
                if (rebuild != null)
                {
                    yield return rebuild;
                }
            }
        }
    }

    /// <summary>
    /// Monster Health ReAwakening ("REPOMonsterFix.FixerHelper") scans every object in the scene
    /// every 0.5s, which stutters on big levels. Its scan interval is set to the configured value instead.
    /// </summary>
    [HarmonyPatch]
    static class MonsterFixThrottlePatch
    {
        /// <summary>
        /// The last FixerHelper instance seen; the spawn patch uses it to request an immediate
        /// scan.
        /// </summary>
        internal static object Helper;

        static bool Prepare() => TargetMethod() != null;

        static MethodBase TargetMethod()
        {
            var type = AccessTools.TypeByName("REPOMonsterFix.FixerHelper");
            return type == null ? null : AccessTools.Method(type, "Update");
        }

        static void Prefix(object __instance)
        {
            var interval = ApexBankingCompatPlugin.MonsterFixInterval.Value;
            if (interval <= 0f)
            {
                return;
            }

            // The interval is written once per helper instance, so a changed config value applies
            // only to a new helper.
            if (!ReferenceEquals(Helper, __instance))
            {
                Helper = __instance;
                Traverse.Create(__instance).Field("checkInterval").SetValue(interval);
                ApexBankingCompatPlugin.Log.LogInfo($"[Fix] Monster Health ReAwakening scan interval set to {interval}s.");
            }
        }
    }

    /// <summary>New enemies are fixed right after they spawn instead of waiting for the next scheduled scan.</summary>
    [HarmonyPatch(typeof(EnemyHealth), "Awake")]
    static class MonsterFixSpawnScanPatch
    {
        static void Postfix()
        {
            var helper = MonsterFixThrottlePatch.Helper;
            // Does nothing before a helper has run Update, or when throttling is off and the
            // helper keeps its own schedule.
            if (helper == null || ApexBankingCompatPlugin.MonsterFixInterval.Value <= 0f)
            {
                return;
            }

            try
            {
                // Errors are ignored so a change in the other mod can never break enemy spawning.
                Traverse.Create(helper).Field("immediateCheckRequested").SetValue(true);
            }
            catch
            {
            }
        }
    }

}

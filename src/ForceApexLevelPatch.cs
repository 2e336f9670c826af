using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;

namespace ApexBankingCompatPatch
{
    /// <summary>
    /// Forces the level that's about to be played to be APEX Banking.
    /// Used for testing. Toggle "Force APEX Level" in the plugin config.
    /// </summary>
    [HarmonyPatch(typeof(RunManager), "SetRunLevel")]
    static class ForceApexLevelPatch
    {
        static void Postfix(RunManager __instance)
        {
            // The broken-level check runs first, so a forced APEX choice below can still override
            // whatever replacement it picked.
            SkipBrokenLevel(__instance);

            // Forcing only works if "Level - Bank" is in RunManager.levels; otherwise the current
            // level stays as picked and a warning is logged.
            if (!ApexBankingCompatPlugin.ForceApexLevel.Value || __instance.levels == null)
            {
                return;
            }

            foreach (var level in __instance.levels)
            {
                if (ApexBankingCompatPlugin.IsApexLevel(level))
                {
                    __instance.levelCurrent = level;
                    ApexBankingCompatPlugin.Log.LogInfo($"[Debug] Forced next level to {level.name}");
                    return;
                }
            }

            ApexBankingCompatPlugin.Log.LogWarning("[Debug] Could not find Level - Bank in RunManager.levels.");
        }

        /// <summary>
        /// Old-format modded levels have no start rooms. Loading one makes the game fail back to
        /// the menu, so pick another level instead, preferring one other than the previous level.
        /// </summary>
        static void SkipBrokenLevel(RunManager run)
        {
            if (!ApexBankingCompatPlugin.SkipBrokenLevels.Value || run.levels == null || !IsBroken(run.levelCurrent))
            {
                return;
            }

            // The previous level is left out first so the same level is not chosen twice in a row.
            var excluded = Traverse.Create(run).Field("previousRunLevel").GetValue() as Level;
            var candidates = new List<Level>();
            foreach (var level in run.levels)
            {
                if (!IsBroken(level) && level != excluded)
                {
                    candidates.Add(level);
                }
            }

            // If the previous level was the only working one, it is allowed after all.
            if (candidates.Count == 0)
            {
                foreach (var level in run.levels)
                {
                    if (!IsBroken(level))
                    {
                        candidates.Add(level);
                    }
                }
            }

            // With no working level at all the broken pick is kept unchanged.
            if (candidates.Count == 0)
            {
                return;
            }

            var replacement = candidates[Random.Range(0, candidates.Count)];
            ApexBankingCompatPlugin.Log.LogWarning(
                $"[Fix] {run.levelCurrent.name} has no start rooms; picked {replacement.name} instead.");
            run.levelCurrent = replacement;
        }

        static bool IsBroken(Level level)
        {
            // A null level does not count as broken, so it is never replaced here.
            return level != null && (level.StartRooms == null || level.StartRooms.Count == 0);
        }
    }
}

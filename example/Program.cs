// The host's part: the mod loader adds the plug-in to a GameObject, then the game sets up its
// objects and plays frames. What shows is the plug-in's own log.
using ApexBankingCompatPatch;
using REPOLib.Modules;
using REPOMonsterFix;
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;

new GameObject("BepInEx_Manager").AddComponent<ApexBankingCompatPlugin>();

// Another mod registers its prefabs, two of them before the game's RunManager exists.
NetworkPrefabs.RegisterNetworkPrefab("Valuables/Gold Bar", new GameObject("Gold Bar"));
NetworkPrefabs.RegisterNetworkPrefab("Valuables/Safe", new GameObject("Safe"));
var run = new GameObject("Run Manager").AddComponent<RunManager>();
NetworkPrefabs.RegisterNetworkPrefab("Levels/Vault Door", new GameObject("Vault Door"));

// Level choice: the bank, one other working level and one old-format level without start rooms.
Level NewLevel(string name, bool broken) =>
    new Level { name = name, StartRooms = broken ? new List<GameObject>() : new List<GameObject> { new GameObject("Start Room") } };
var bank = NewLevel(ApexBankingCompatPlugin.ApexLevelName, false);
run.levels.AddRange(new[] { bank, NewLevel("Level - Manor", false), NewLevel("Level - Old Museum", true) });
for (var i = 0; i < 6; i++)
{
    run.SetRunLevel();
    Console.WriteLine($"Next level: {run.levelCurrent.name}");
}

// The level loads: its LevelGenerator starts on the first frame and loads its prefabs.
var director = new GameObject("Game Director").AddComponent<GameDirector>();
var generator = new GameObject("Level Generator").AddComponent<LevelGenerator>();
generator.Level = bank;
generator.State = "ModuleGeneration";
generator.ModuleAmount = 20;
Engine.Step(0.5f);
generator.PrefabsLoad();
Console.WriteLine($"Prefab caches hold {run.multiplayerPool.ResourceCache.Count} and {run.singleplayerPool.Count} prefabs.");

// A menu text whose font no longer loads, beside a working one.
var canvas = new GameObject("Canvas");
var menu = new GameObject("Menu");
menu.transform.parent = canvas.transform;
var title = new GameObject("Title").AddComponent<TextMeshProUGUI>();
title.transform.parent = menu.transform;
var score = new GameObject("Score").AddComponent<TextMeshProUGUI>();
score.font = new TMP_FontAsset();

// The monster-fix mod's helper runs while modules spawn; an enemy spawns halfway.
var helper = new GameObject("Fixer Helper").AddComponent<FixerHelper>();
for (var second = 1; second <= 24; second++)
{
    generator.ModulesSpawned = Math.Min(20, second * 2);
    director.currentState = second < 12 ? GameDirector.State.Load : GameDirector.State.Main;
    if (second == 15)
    {
        new GameObject("Enemy").AddComponent<EnemyHealth>();
    }
    Engine.Step(1f);
}

Console.WriteLine($"Title enabled: {title.enabled}; Score enabled: {score.enabled}, rebuilt {score.rebuildCount} times.");
Console.WriteLine($"Monster fix scans: {helper.scanCount} in 24 s.");

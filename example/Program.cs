// The start: does the mod loader's and the game's part with the stand-ins in stubs/, loads the plugin
// and runs one day on the moon named by the first argument, printing the clock each in-game hour.
using System;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using DynamicLongerDays;
using GameNetcodeStuff;
using UnityEngine;

const float Delta = 0.1f;

// The mod loader: an entry for the plugin, then its component, whose Awake binds the config and hooks the game.
Chainloader.PluginInfos[Plugin.Guid] = new PluginInfo { Metadata = new BepInPlugin(Plugin.Guid, Plugin.Name, Plugin.Version) };
new GameObject("BepInEx_Manager").AddComponent<Plugin>();
EngineHost.LoadScene("MainMenu");

// The game: three moons, easy, average and hard by their enemies, and a round with one player.
SelectableLevel[] moons =
{
    Moon("41 Experimentation", 4, new[] { (30, 1f), (10, 2f) }, 4, 2f),
    Moon("56 Vow", 8, new[] { (20, 2f), (20, 3f) }, 5, 3f),
    Moon("85 Rend", 12, new[] { (10, 3f), (30, 2f) }, 10, 3f),
};
var game = new GameObject("Game");
var round = game.AddComponent<StartOfRound>();
var day = game.AddComponent<TimeOfDay>();
game.AddComponent<HUDManager>();
game.AddComponent<RoundManager>().currentMaxInsidePower = 10f;
var player = new GameObject("Player").AddComponent<PlayerControllerB>();
player.isPlayerControlled = true;
round.allPlayerScripts = new[] { player };
round.levels = moons;
round.currentLevel = args.Length > 0
    ? moons.FirstOrDefault(m => m.PlanetName.EndsWith(" " + args[0], StringComparison.OrdinalIgnoreCase))
      ?? throw new ArgumentException("No moon named " + args[0] + "; try Experimentation, Vow or Rend.")
    : moons[0];

Console.WriteLine($"Landing on {round.currentLevel.PlanetName}; vanilla speed takes {day.lengthOfDaySeconds / day.numberOfHours:0} s an hour.");
round.inShipPhase = false;
day.currentDayTimeStarted = true;
int shownHour = 6;
float hourStarted = Time.realtimeSinceStartup;
while (day.normalizedTimeOfDay < 1f)
{
    EngineHost.RunFrame(Delta);
    int hour = 6 + (int)(day.normalizedTimeOfDay * day.numberOfHours);
    if (hour == shownHour) continue;
    Console.WriteLine($"{HUDManager.Instance.clockNumber.text,-6} speed {SpeedController.Applied:0.00}x  hour took {Time.realtimeSinceStartup - hourStarted:0.0} s");
    shownHour = hour;
    hourStarted = Time.realtimeSinceStartup;
}

static SelectableLevel Moon(string name, int insideCap, (int rarity, float power)[] inside, int outsideCap, float outsidePower)
{
    var level = new SelectableLevel { PlanetName = name, maxEnemyPowerCount = insideCap, maxOutsideEnemyPowerCount = outsideCap };
    foreach (var (rarity, power) in inside)
        level.Enemies.Add(new SpawnableEnemyWithRarity { rarity = rarity, enemyType = new EnemyType { PowerLevel = power } });
    level.OutsideEnemies.Add(new SpawnableEnemyWithRarity { rarity = 10, enemyType = new EnemyType { PowerLevel = outsidePower } });
    return level;
}

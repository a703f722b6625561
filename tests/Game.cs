using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using DynamicLongerDays;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace Tests
{
    // The plugin keeps static state and installs its patches once, so it is loaded once and every test
    // runs in this one collection, one after another.
    [CollectionDefinition("Game")]
    public sealed class GameCollection : ICollectionFixture<Loader>
    {
    }

    /// <summary>Does the mod loader's part once: LongerDays and a third plugin patch the game, then
    /// this plugin is loaded and the game loads its first scene.</summary>
    public sealed class Loader
    {
        public const string LongerDaysGuid = "examplemodder.LongerDays";
        public const string OtherGuid = "other.Plugin";

        public Loader()
        {
            Console.SetOut(Game.Log);
            string folder = Path.Combine(Path.GetTempPath(), "dld-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            Directory.SetCurrentDirectory(folder);

            Chainloader.PluginInfos[LongerDaysGuid] = new PluginInfo();
            var noop = new HarmonyMethod(typeof(Loader), nameof(Noop));
            new Harmony(LongerDaysGuid).Patch(AccessTools.Method(typeof(TimeOfDay), "MoveGlobalTime"), postfix: noop);
            new Harmony(LongerDaysGuid).Patch(AccessTools.Method(typeof(HUDManager), "SetClock"), postfix: noop);
            new Harmony(OtherGuid).Patch(AccessTools.Method(typeof(HUDManager), "SetClock"), postfix: noop);

            Chainloader.PluginInfos[Plugin.Guid] = new PluginInfo { Metadata = new BepInPlugin(Plugin.Guid, Plugin.Name, Plugin.Version) };
            new GameObject("BepInEx_Manager").AddComponent<Plugin>();
            EngineHost.LoadScene("MainMenu");
            // The moon list is logged on the first frame that has levels.
            StartupLog = Game.Reset();
        }

        public static string StartupLog { get; private set; }

        private static void Noop()
        {
        }
    }

    /// <summary>The game's side: a round in orbit over Game.Moons with four players off the ship.</summary>
    internal static class Game
    {
        public const float Dt = 0.1f;
        public static readonly StringWriter Log = new StringWriter();

        // Rated by capacity x power: 10 (easy), 27.5 (between easy and average) and 60 (hard), listed out of order.
        public static readonly SelectableLevel Hard = Moon("85 Rend", 20, 3f);
        public static readonly SelectableLevel Easy = Moon("41 Experimentation", 10, 1f);
        public static readonly SelectableLevel Between = Moon("Vow", 11, 2.5f);

        public static StartOfRound Round;
        public static TimeOfDay Day;
        public static HUDManager Hud;
        public static RoundManager Enemies;
        public static PlayerControllerB[] Players;

        public static SelectableLevel Moon(string name, int insideCap, float power)
        {
            var level = new SelectableLevel { PlanetName = name, maxEnemyPowerCount = insideCap };
            level.Enemies.Add(new SpawnableEnemyWithRarity { rarity = 10, enemyType = new EnemyType { PowerLevel = power } });
            return level;
        }

        /// <summary>Sets up a new round in orbit and returns what was logged until then.</summary>
        public static string Reset()
        {
            foreach (var field in typeof(DynamicLongerDays.Config).GetFields().Where(f => f.FieldType.Name == "ConfigEntry`1"))
            {
                var entry = field.GetValue(Plugin.Cfg);
                field.FieldType.GetProperty("Value").SetValue(entry, ((BepInEx.Configuration.ConfigEntryBase)entry).DefaultValue);
            }
            NetworkManager.Singleton = null;
            Hard.currentWeather = LevelWeatherType.None;
            // A frame in orbit ends the last day, then the next scene drops the last test's objects.
            if (Round != null) Round.inShipPhase = true;
            Frames(1);
            EngineHost.LoadScene("SampleScene");

            var game = new GameObject("Game");
            Round = game.AddComponent<StartOfRound>();
            Day = game.AddComponent<TimeOfDay>();
            Hud = game.AddComponent<HUDManager>();
            Enemies = game.AddComponent<RoundManager>();
            Enemies.currentMaxInsidePower = Enemies.currentMaxOutsidePower = 10f;
            Round.levels = new[] { Hard, Easy, Between };
            Round.currentLevel = Hard;
            Round.shipBounds = new GameObject("Ship").AddComponent<Collider>();
            Round.shipBounds.bounds = new Bounds(new Vector3(0f, 0f, 0f), new Vector3(10f, 10f, 10f));
            Players = new PlayerControllerB[4];
            for (int i = 0; i < Players.Length; i++)
            {
                Players[i] = new GameObject("Player").AddComponent<PlayerControllerB>();
                Players[i].playerClientId = (ulong)i;
                Players[i].isPlayerControlled = true;
                Players[i].transform.position = new Vector3(100f, 0f, 0f);
            }
            Round.allPlayerScripts = Players;
            Frames(1);
            string logged = Log.ToString();
            Log.GetStringBuilder().Clear();
            return logged;
        }

        /// <summary>Lands at the given hour of a 24-hour clock and runs the day's first frame.</summary>
        public static void Land(float hour = 7f)
        {
            Day.normalizedTimeOfDay = (hour - 6f) / Day.numberOfHours;
            Round.inShipPhase = false;
            Day.currentDayTimeStarted = true;
            Frames(1);
        }

        /// <summary>Moves the clock to the given hour and returns the speed the plugin then aims for.</summary>
        public static float At(float hour)
        {
            Day.normalizedTimeOfDay = (hour - 6f) / Day.numberOfHours;
            Frames(3);
            return DiagnosticsTelemetry.Target;
        }

        /// <summary>Ends the day in orbit and lands again at the given hour.</summary>
        public static void NextDay(float hour = 7f)
        {
            Round.inShipPhase = true;
            Frames(1);
            Land(hour);
        }

        public static void Frames(int count)
        {
            for (int i = 0; i < count; i++) EngineHost.RunFrame(Dt);
        }

        public static EnemyAI Spawn(float power, bool outside = false)
        {
            var enemy = new GameObject("Enemy").AddComponent<EnemyAI>();
            enemy.enemyType = new EnemyType { PowerLevel = power };
            enemy.isOutside = outside;
            Enemies.SpawnedEnemies.Add(enemy);
            return enemy;
        }

        public static int Count(string text) =>
            Log.ToString().Split('\n').Count(line => line.Contains(text));
    }
}

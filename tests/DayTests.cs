/*
 * Checks the plugin's day speed against a small hand-built game. Each test resets the shared game
 * and config, lands on a moon, runs frames or jumps to an hour, then asserts on SpeedController,
 * the DiagnosticsTelemetry terms or the log. The expected numbers recur across tests: a morning
 * speed of 1.6 easing to 0.7 by evening, and an enemy term of +0.2 on an empty moon at 14:00 and
 * −0.35 on a full one. The tests write Plugin.Cfg values directly, so they rely on the reset that
 * runs before each test.
 */
using System.Linq;
using DynamicLongerDays;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The tests share static game state and config, so they sit in one xUnit collection, and xUnit
    /// does not run tests of one collection in parallel.
    /// </summary>
    [Collection("Game")]
    public sealed class DayTests
    {
        private static Config Cfg => Plugin.Cfg;

        /// <summary>
        /// xUnit builds a new instance for each test, so this constructor resets the game before
        /// every one.
        /// </summary>
        public DayTests()
        {
            Game.Reset();
        }

        [Fact]
        public void LandedMorningRunsTheClockFasterThanVanilla()
        {
            // The startup line reports both clock patches as working.
            Assert.Contains("Dynamic Longer Days 1.1.0 loaded (clock hook: ok, 24h clock: ok)", Loader.StartupLog);
            // The moon's own day speed stays the game's, and the plugin's speed is applied on top of it.
            Game.Day.globalTimeSpeedMultiplier = 1.4f;
            Game.Land();
            float before = Game.Day.normalizedTimeOfDay;
            Game.Frames(100);

            // With 1.4 as the moon's own multiplier, the day advances 1.7 times the vanilla
            // amount, yet the field reads 1.4 after the frames.
            float vanilla = 100 * Game.Dt * 1.4f / Game.Day.lengthOfDaySeconds;
            Assert.Equal(1.7f * vanilla, Game.Day.normalizedTimeOfDay - before, 1e-4f);
            Assert.Equal(1.4f, Game.Day.globalTimeSpeedMultiplier);
        }

        [Fact]
        public void MorningEasesIntoEvening()
        {
            Cfg.EnemyEffectEnabled.Value = false;
            Game.Land(7f);
            Assert.Equal(1.6f, SpeedController.Applied, 0.001f);
            // 1.15 is halfway between the morning 1.6 and the evening 0.7, and the clock reaches
            // it at 10.75.
            Assert.Equal(1.15f, Game.At(10.75f), 0.01f);
            Assert.Equal(0.7f, Game.At(14f), 0.001f);
        }

        [Fact]
        public void SlowDownEndingBeforeItStartsSwitchesAtTheStart()
        {
            Cfg.EnemyEffectEnabled.Value = false;
            Cfg.TransitionEndHourE.Value = 8f;
            // With the end hour moved to 8, the speed is still the morning 1.6 at 8.4 and already
            // exactly the evening 0.7 at 8.5, with no blend between.
            Game.Land(8.4f);
            Assert.Equal(1.6f, SpeedController.Applied, 0.001f);
            Assert.Equal(0.7f, SpeedController.Baseline(8.5f));
        }

        [Fact]
        public void VanillaSpeedWhenOffInOrbitOrOnAMoonWithoutTime()
        {
            Cfg.Enabled.Value = false;
            Game.Land();
            float before = Game.Day.normalizedTimeOfDay;
            Game.Frames(10);
            Assert.Equal(1f, SpeedController.Applied);
            // With the plugin off, the day advances exactly as vanilla: ten frames of Dt over
            // lengthOfDaySeconds.
            Assert.Equal(10 * Game.Dt / Game.Day.lengthOfDaySeconds, Game.Day.normalizedTimeOfDay - before, 1e-6f);

            Cfg.Enabled.Value = true;
            // Back in orbit, one frame is enough to bring the speed back to 1.
            Game.Round.inShipPhase = true;
            Game.Frames(1);
            Assert.Equal(1f, SpeedController.Applied);

            // A moon whose planetHasTime is false also keeps the speed at 1.
            Game.Round.currentLevel = new SelectableLevel { planetHasTime = false };
            Game.Land();
            Assert.Equal(1f, SpeedController.Applied);
        }

        [Fact]
        public void MorningSpeedFollowsTheMoonsRating()
        {
            // Each moon gets a fresh day, and its morning speed follows its rating: 1.0 for the
            // easy moon, 1.2 for the middle one and 1.6 for the hard one.
            foreach (var (moon, speed) in new[] { (Game.Easy, 1.0f), (Game.Between, 1.2f), (Game.Hard, 1.6f) })
            {
                Game.Round.currentLevel = moon;
                Game.NextDay();
                Assert.Equal(speed, DiagnosticsTelemetry.MorningSpeed, 0.001f);
            }

            // Listed once, at the first frame with levels, easiest first.
            string log = Loader.StartupLog;
            Assert.Single(log.Split('\n'), line => line.Contains("Moon difficulty"));
            Assert.True(log.IndexOf("Experimentation") < log.IndexOf("Vow") && log.IndexOf("Vow") < log.IndexOf("Rend"));
            Assert.Equal(0, Game.Count("Moon difficulty"));
        }

        [Fact]
        public void OverridesWinAndUnreadableMoonsCountAsAverage()
        {
            // Rend's override of 1.3 replaces its rated speed; "Vow" has no value and "Titan=9" is
            // not applied, and each is logged as ignored exactly once.
            Cfg.MorningSpeedOverrides.Value = "Rend=1.3, Vow, Titan=9";
            Game.Land();
            Assert.Equal(1.3f, DiagnosticsTelemetry.MorningSpeed, 0.001f);
            Assert.Equal(1, Game.Count("ignored \"Vow\""));
            Assert.Equal(1, Game.Count("ignored \"Titan=9\""));

            // Its one listed enemy can't spawn, so the moon has no readable enemy data.
            var moon = Game.Moon("Modded", 20, 3f);
            moon.Enemies[0].enemyType.spawningDisabled = true;
            Game.Round.currentLevel = moon;
            Game.NextDay();
            // A moon with no readable enemy data gets 1.4, the average speed the test name refers
            // to, and one log line saying so.
            Assert.Equal(1.4f, DiagnosticsTelemetry.MorningSpeed, 0.001f);
            Assert.Equal(1, Game.Count("Modded: no readable enemy data"));
        }

        [Fact]
        public void EnemiesSpeedUpAnEmptyMoonAndSlowDownAFullOne()
        {
            Game.Land(14f);
            // An empty moon at 14:00 gives +0.2; ten power inside and ten outside turn it to
            // −0.35.
            Assert.Equal(0.2f, DiagnosticsTelemetry.EnemyEffect, 0.001f);
            Game.Spawn(10f);
            Game.Spawn(10f, outside: true);
            Game.At(14f);
            Assert.Equal(-0.35f, DiagnosticsTelemetry.EnemyEffect, 0.001f);
        }

        [Fact]
        public void OnlyLivingNightEnemiesCountWeighedBySide()
        {
            // Both are spawned before landing: a dead enemy and a daytime outside enemy leave the
            // moon counted as empty, so the term stays +0.2.
            Game.Spawn(10f).isEnemyDead = true;
            Game.Spawn(10f, outside: true).enemyType.isDaytimeEnemy = true;
            Game.Land(14f);
            Assert.Equal(0.2f, DiagnosticsTelemetry.EnemyEffect, 0.001f);

            // A full inside and an empty outside, with the outside weighing a quarter: danger 0.75.
            Cfg.OutsideShareE.Value = 0.25f;
            Game.Spawn(10f);
            Game.At(14f);
            // The expected term works out to −0.225, between the empty moon's +0.2 and the full
            // moon's −0.35.
            Assert.Equal(-0.35f * 0.45f / 0.7f, DiagnosticsTelemetry.EnemyEffect, 0.001f);
        }

        [Fact]
        public void DeathsSlowTimeByTheirShareAndRevivesOnlyWhileAllowed()
        {
            Game.Land(14f);
            Game.Players[0].isPlayerDead = true;
            Game.Frames(3);
            // Three frames with one dead player give −0.03, and reviving that player clears it
            // while RevivesRemovePenalty is on.
            Assert.Equal(-0.03f, DiagnosticsTelemetry.DeadPlayerEffect, 0.001f);
            Game.Players[0].isPlayerDead = false;
            Game.Frames(3);
            Assert.Equal(0f, DiagnosticsTelemetry.DeadPlayerEffect, 0.001f);

            Cfg.RevivesRemovePenalty.Value = false;
            Game.Players[0].isPlayerDead = true;
            Game.Frames(3);
            Game.Players[0].isPlayerDead = false;
            Game.Frames(3);
            // With RevivesRemovePenalty off, the same death and revive leave the −0.03 in place.
            Assert.Equal(-0.03f, DiagnosticsTelemetry.DeadPlayerEffect, 0.001f);
        }

        [Fact]
        public void PullingTheApparatusSlowsTheRestOfTheDay()
        {
            var lung = new GameObject("Apparatus").AddComponent<LungProp>();
            lung.isLungDocked = true;
            Game.Land(14f);
            lung.isLungDocked = false;
            Game.Frames(12);
            // Undocking during the day sets −0.15, and docking the apparatus again does not lift
            // it.
            Assert.Equal(-0.15f, DiagnosticsTelemetry.ApparatusEffect);
            lung.isLungDocked = true;
            Game.Frames(12);
            Assert.Equal(-0.15f, DiagnosticsTelemetry.ApparatusEffect);

            // The next day first sees it undocked.
            lung.isLungDocked = false;
            Game.NextDay(14f);
            Game.Frames(12);
            // The apparatus was already undocked when the new day began, so no pull is seen and
            // the term stays 0.
            Assert.Equal(0f, DiagnosticsTelemetry.ApparatusEffect);
        }

        [Fact]
        public void LeaveEarlyVoteRaisesTheSpeedWhileEveryLivingPlayerIsAboard()
        {
            Game.Day.votesForShipToLeaveEarly = 1;
            Game.Day.shipLeaveAutomaticallyTime = 0.5f;
            foreach (var p in Game.Players) p.isInHangarShipRoom = true;
            Game.Land(14f);
            // One vote, with every player in the ship room, raises the speed to 2.
            Assert.Equal(2f, SpeedController.Applied, 0.001f);

            var last = Game.Players.Last();
            last.isInHangarShipRoom = false;
            // Once one player is outside the ship, the speed falls back to 0.9, the same as with
            // no vote.
            Assert.Equal(0.9f, Game.At(14f), 0.001f);
            // The catwalks: within ShipAreaMargin of the ship's bounds.
            last.transform.position = new Vector3(7f, 0f, 0f);
            Assert.Equal(2f, Game.At(14f), 0.001f);
        }

        [Fact]
        public void EclipsedRunsAtOneFixedSpeed()
        {
            Game.Hard.currentWeather = LevelWeatherType.Eclipsed;
            Cfg.MinSpeedE.Value = 1f;
            Game.Players[0].isPlayerDead = true;
            Game.Land();
            // The eclipse fixes the speed at 0.7 at landing and at 14:00; neither the minimum of 1
            // nor the dead player moves it.
            Assert.Equal(0.7f, SpeedController.Applied, 0.001f);
            Assert.Equal(0.7f, Game.At(14f), 0.001f);
        }

        [Fact]
        public void SpeedLimitsClampTheTotalEvenSetTheWrongWayRound()
        {
            Cfg.MinSpeedE.Value = 1.2f;
            Cfg.MaxSpeedE.Value = 0.6f;
            Game.Land(7f);
            // Reversed limits act as the range 0.6 to 1.2: the morning speed is held down to 1.2,
            // and a full moon in the evening is held up to 0.6.
            Assert.Equal(1.2f, SpeedController.Applied, 0.001f);
            Game.Spawn(10f);
            Game.Spawn(10f, outside: true);
            Assert.Equal(0.6f, Game.At(14f), 0.001f);
        }

        [Fact]
        public void DebugLogWritesTheSpeedAndItsReasonsEveryTenSeconds()
        {
            Cfg.DebugLog.Value = true;
            Game.Land();
            Game.Frames(250);
            // Over the 250 frames this speed line, with its reasons, is written three times.
            Assert.Equal(3, Game.Count("speed 1.70x → 1.70x (base 1.60 enemies +0.20"));
        }
    }
}

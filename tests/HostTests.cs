/*
 * Tests the plugin as host and as client, its removal of LongerDays patches at startup, and its
 * config migration. The tests run in the shared Game collection, so each starts from Game.Reset.
 * Host and client are simulated by setting NetworkManager.Singleton and using
 * CustomMessagingManager instances with ids 0 (host side) and 1 (client side); the tests rely on a
 * message sent from one being handled by the other. Each test advances frames through Game, then
 * checks the HUD, SpeedController.Applied, the log or the saved config file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;
using DynamicLongerDays;
using HarmonyLib;
using Unity.Collections;
using Unity.Netcode;
using Xunit;

namespace Tests
{
    [Collection("Game")]
    public sealed class HostTests
    {
        private const string SpeedMessage = "gardero.DynamicLongerDays.Speed";

        public HostTests()
        {
            // Reset restores every config entry to its default and builds a fresh round in orbit,
            // so no test sees another test's settings or objects.
            Game.Reset();
        }

        [Fact]
        public void ClockReadsTwentyFourHoursUnlessTurnedOff()
        {
            // 14.51 hours is 14:30.6, and the clock shows 14:30, so the minutes are not rounded
            // up.
            Game.Land(14.51f);
            Assert.Equal("14:30", Game.Hud.clockNumber.text);
            // 3/18 of an 18-hour day is three hours after the 6:00 start, which gives 09:00.
            Assert.Equal("09:00", Game.Hud.GetClockTimeFormatted(3f / 18f, 18f, true));
            // The very end of the day reads 24:00, not 00:00.
            Game.Day.normalizedTimeOfDay = 1f;
            Game.Frames(1);
            Assert.Equal("24:00", Game.Hud.clockNumber.text);

            Plugin.Cfg.Clock24h.Value = false;
            // At runs three frames, so the HUD redraws with the changed clock setting.
            Game.At(14.51f);
            Assert.Equal("2:30\nPM", Game.Hud.clockNumber.text);
            Assert.Equal("9:00 AM", Game.Hud.GetClockTimeFormatted(3f / 18f, 18f, false));
        }

        [Fact]
        public void HostSendsItsSpeedOnlyWhenOthersAreConnected()
        {
            var host = new NetworkManager { IsListening = true, IsServer = true, CustomMessagingManager = new CustomMessagingManager(0) };
            // Only the host itself is connected, so nothing should be sent yet.
            host.ConnectedClientsIds.Add(0);
            NetworkManager.Singleton = host;
            var received = new List<float>();
            new CustomMessagingManager(1).RegisterNamedMessageHandler(SpeedMessage, (sender, reader) =>
            {
                reader.ReadValueSafe(out float speed);
                received.Add(speed);
            });
            Game.Land();
            Game.Frames(10);
            Assert.Empty(received);

            // Once client 1 connects, the host starts sending, and the last value is the speed it
            // aims for after landing at the default hour.
            host.ConnectedClientsIds.Add(1);
            Game.Frames(10);
            Assert.NotEmpty(received);
            Assert.Equal(1.7f, received[^1], 0.001f);
        }

        [Fact]
        public void ClientFollowsAFreshValidHostSpeed()
        {
            var host = Client();
            Game.Land();
            // Sends from manager 0, acting as the host, to the client's handler on id 1.
            Send(host, 1.3f);
            Game.Frames(1);
            Assert.Equal(1.3f, SpeedController.Applied);
            // NaN, zero, negative and too-large speeds are ignored, and the last valid speed stays
            // applied.
            foreach (float bad in new[] { float.NaN, 0f, -1f, 25f })
            {
                Send(host, bad);
                Game.Frames(1);
                Assert.Equal(1.3f, SpeedController.Applied);
            }

            // After 30 frames (3 seconds at Dt 0.1) with no fresh message, the client falls back
            // to normal speed.
            Game.Frames(30);
            Assert.Equal(1f, SpeedController.Applied);
        }

        [Fact]
        public void ClientWarnsOnceWhenTheHostSendsNoSpeed()
        {
            Client();
            // A client that never hosted has no clock hour of its own.
            DiagnosticsTelemetry.ClockHour = 0f;
            Game.Land();
            Game.Frames(20);
            // Twenty frames without a message must log the warning exactly once.
            Assert.Equal(1, Game.Count("No time speed received from the host"));
        }

        [Fact]
        public void LongerDaysTimeAndClockPatchesAreRemovedAndOthersKept()
        {
            // Loader patched both methods under the LongerDays id before this plugin loaded.
            var moveTime = Harmony.GetPatchInfo(AccessTools.Method(typeof(TimeOfDay), "MoveGlobalTime"));
            var setClock = Harmony.GetPatchInfo(AccessTools.Method(typeof(HUDManager), "SetClock"));
            Assert.DoesNotContain(Loader.LongerDaysGuid, moveTime.Owners);
            Assert.Contains(Plugin.Guid, moveTime.Owners);
            Assert.DoesNotContain(Loader.LongerDaysGuid, setClock.Owners);
            // The other plugin's SetClock patch must survive the removal.
            Assert.Contains(Loader.OtherGuid, setClock.Owners);
            Assert.Contains(Plugin.Guid, setClock.Owners);
            Assert.Contains("removed 2 of its patches", Loader.StartupLog);
        }

        [Fact]
        public void OldConfigMovesOldDefaultsAndCarriesOverMovedSettings()
        {
            string path = Path.GetTempFileName();
            File.WriteAllText(path, string.Join("\n",
                "[2. Day rhythm]", "SlowDownStartHour = 10", "SlowDownEndHour = 15", "EveningSpeed = 0.65",
                "[4. Enemies]", "InsideWeight = 1", "OutsideWeight = 3",
                "[7. Leave early]", "ShipAreaMargin = 4",
                "[9. Clock]", "Use24HourClock = false",
                "[10. Advanced]", "DebugLog = true", "SmoothingSeconds = 3",
                "[Internal]", "ConfigVersion = 1"));
            // A version 1 file: values equal to an old default move to the new default (0.65 to
            // 0.7, 10 to 8.5), while a changed value such as the end hour 15 is kept.
            var cfg = new Config(new ConfigFile(path));

            Assert.Equal(8.5f, cfg.TransitionStartHour);
            Assert.Equal(15f, cfg.TransitionEndHour);
            Assert.Equal(0.7f, cfg.EveningSpeed);
            Assert.False(cfg.Clock24h.Value);
            Assert.True(cfg.DebugLog.Value);
            Assert.Equal(0.75f, cfg.OutsideWeight);
            // Saving drops the removed sections and keys and writes ConfigVersion 5.
            string saved = File.ReadAllText(path);
            foreach (string gone in new[] { "[9. Clock]", "[10. Advanced]", "InsideWeight", "ShipAreaMargin", "SmoothingSeconds" })
                Assert.DoesNotContain(gone, saved);
            Assert.Contains("ConfigVersion = 5", saved);
        }

        [Fact]
        public void CurrentConfigKeepsValuesThatMatchAnOldDefault()
        {
            string path = Path.GetTempFileName();
            // At version 5 no migration runs, so 0.65 stays even though it matches an old default.
            File.WriteAllText(path, "[2. Day rhythm]\nEveningSpeed = 0.65\n[Internal]\nConfigVersion = 5\n");
            Assert.Equal(0.65f, new Config(new ConfigFile(path)).EveningSpeed);
        }

        private static CustomMessagingManager Client()
        {
            // This side listens but is not the server, so it acts as a client with messaging id 1.
            NetworkManager.Singleton = new NetworkManager { IsListening = true, CustomMessagingManager = new CustomMessagingManager(1) };
            return new CustomMessagingManager(0);
        }

        private static void Send(CustomMessagingManager host, float speed)
        {
            // Four bytes hold the single float, and using releases the temporary buffer after
            // sending.
            using var writer = new FastBufferWriter(4, Allocator.Temp);
            writer.WriteValueSafe(speed);
            host.SendNamedMessageToAll(SpeedMessage, writer, NetworkDelivery.Unreliable);
        }
    }
}

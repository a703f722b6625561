/*
 * Computes the day clock's speed multiplier and publishes it in SpeedController.Applied for the
 * time patch. Each frame, Update checks that a timed day is running. On the authority it
 * re-evaluates a target four times a second: an hour-based baseline plus enemy, apparatus and
 * dead-player offsets, clamped, then optionally raised by a leave-early speed. Applied then eases
 * exponentially toward that target. Other peers copy Net.HostSpeed while it is fresh and fall back
 * to 1 otherwise. StartDay resets the per-day state: dock tracking, deaths, crew size and the
 * cached morning speed. DiagnosticsTelemetry holds the latest inputs and results.
 */
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;

namespace DynamicLongerDays
{
    /// <summary>Read-only snapshot of the speed math, exposed for diagnostics tools.</summary>
    public static class DiagnosticsTelemetry
    {
        /// <summary>
        /// Only SpeedController writes these fields. Target is also the value Update's smoothing
        /// glides toward, so it is control state as well as a readout.
        /// </summary>
        public static bool Active;
        public static float EnemyEffect, ApparatusEffect, DeadPlayerEffect;
        public static int DeadPlayers, Players;
        public static bool LeaveEarlyVoted, LeaveEarlyBoost;
        public static int AlivePlayers, AliveOnShip;
        public static float Danger, InsideDanger, OutsideDanger;
        public static float ClockHour;
        public static bool Eclipsed, FromHost;
        public static float MoonScore, MorningSpeed;
        public static float Speed = 1f, Target = 1f, Baseline = 1f;
    }

    /// <summary>
    /// The day clock's speed is a baseline from the current hour, adjusted by how
    /// dangerous the day looks right now: spawned enemies, a pulled apparatus and dead
    /// players. The host computes it; clients follow the host's value.
    /// </summary>
    internal static class SpeedController
    {
        /// <summary>
        /// MovePrefix reads this on every clock advance; 1 leaves the game's speed unchanged.
        /// </summary>
        public static float Applied = 1f;
        /// <summary>
        /// This is the host's eased speed. EndDay resets it to 1, and StartDay snaps it to the
        /// first target so a new day does not glide from the previous one.
        /// </summary>
        private static float _smoothed = 1f;
        private static bool _wasRunning;
        private static double _nextEval, _nextLog, _nextApparatusScan;
        private static readonly Dictionary<int, bool> ApparatusDocked = new Dictionary<int, bool>();
        /// <summary>
        /// -1 means no apparatus has been pulled yet today.
        /// </summary>
        private static float _apparatusPulledAtHour = -1f;
        private static readonly HashSet<ulong> DeadThisRound = new HashSet<ulong>();
        private static int _maxPlayersThisRound;
        /// <summary>
        /// -1 means today's moon hasn't been rated yet; TodaysMorningSpeed fills this in.
        /// </summary>
        private static float _morningSpeed = -1f;
        /// <summary>
        /// Safe clears a flag when its factor throws, which turns that factor off for the rest of
        /// the session. Nothing here sets a flag back to true.
        /// </summary>
        public static bool HasEnemyData = true, HasApparatusData = true, HasPlayerData = true, HasShipData = true;

        private static Config Cfg => Plugin.Cfg;

        private static bool DayRunning(out TimeOfDay tod)
        {
            tod = TimeOfDay.Instance;
            var sor = StartOfRound.Instance;
            // A day counts as running only when both singletons exist, inShipPhase is false, the
            // day clock has started, and the current level has time.
            if (tod == null || sor == null || sor.inShipPhase || !tod.currentDayTimeStarted) return false;
            var level = sor.currentLevel;
            return level != null && level.planetHasTime;
        }

        public static void Update()
        {
            if (!DayRunning(out var tod) || !Cfg.Enabled.Value)
            {
                // _wasRunning detects the change out of a running day, so EndDay runs once per
                // day. Disabling the mod in config mid-day takes the same path.
                if (_wasRunning) EndDay();
                Applied = 1f;
                DiagnosticsTelemetry.Active = false;
                return;
            }
            if (!_wasRunning) StartDay();

            if (!Net.IsAuthority)
            {
                // Clients never call Evaluate. They use the host's speed only while it is fresh.
                Applied = Net.HostSpeedFresh ? Net.HostSpeed : 1f;
                DiagnosticsTelemetry.Active = Net.HostSpeedFresh;
                DiagnosticsTelemetry.FromHost = true;
                DiagnosticsTelemetry.Speed = Applied;
                // Net.Update reads the clock hour to warn when a running day gets no host speed.
                DiagnosticsTelemetry.ClockHour = 6f + tod.normalizedTimeOfDay * tod.numberOfHours;
                return;
            }

            float rt = Time.realtimeSinceStartup;
            // Evaluation is throttled to every 0.25 s of real time, but the smoothing below still
            // runs every frame.
            if (rt >= _nextEval)
            {
                _nextEval = rt + 0.25f;
                Evaluate(tod);
            }

            float k = Cfg.SmoothingSeconds;                 // time constant -> exponential glide
            // Each frame closes the fraction 1 − e^(−dt/k) of the gap to the target. Example: with
            // k = 2, dt = 0.02 and a gap of 0.5, the step is about 0.005.
            _smoothed += (DiagnosticsTelemetry.Target - _smoothed) * (1f - Mathf.Exp(-Time.deltaTime / k));
            Applied = _smoothed;
            DiagnosticsTelemetry.Speed = Applied;
            DiagnosticsTelemetry.Active = true;
            DiagnosticsTelemetry.FromHost = false;

            if (Cfg.DebugLog.Value && rt >= _nextLog)
            {
                // When debug logging is on, a summary is written every 10 real seconds. On an
                // eclipsed day the summary reads only "eclipsed", because the factor breakdown is
                // skipped.
                _nextLog = rt + 10.0;
                string why = DiagnosticsTelemetry.Eclipsed ? "eclipsed"
                    : $"base {DiagnosticsTelemetry.Baseline:0.00} enemies {DiagnosticsTelemetry.EnemyEffect:+0.00;-0.00} (danger "
                      + $"{DiagnosticsTelemetry.Danger:P0}: in {DiagnosticsTelemetry.InsideDanger:P0} out {DiagnosticsTelemetry.OutsideDanger:P0}) apparatus "
                      + $"{DiagnosticsTelemetry.ApparatusEffect:+0.00;-0.00} deaths {DiagnosticsTelemetry.DeadPlayers}/{DiagnosticsTelemetry.Players} "
                      + $"{DiagnosticsTelemetry.DeadPlayerEffect:+0.00;-0.00}"
                      + (DiagnosticsTelemetry.LeaveEarlyBoost ? " LEAVE-EARLY BOOST"
                         : DiagnosticsTelemetry.LeaveEarlyVoted
                             ? $" (leave-early voted, {DiagnosticsTelemetry.AliveOnShip}/{DiagnosticsTelemetry.AlivePlayers} on ship)" : "");
                Plugin.Log.LogInfo($"{FormatHour(DiagnosticsTelemetry.ClockHour)} speed {Applied:0.00}x → {DiagnosticsTelemetry.Target:0.00}x ({why})");
            }
        }

        private static void StartDay()
        {
            _wasRunning = true;
            ApparatusDocked.Clear();
            _apparatusPulledAtHour = -1f;
            _nextApparatusScan = 0.0;
            DeadThisRound.Clear();
            _maxPlayersThisRound = 0;
            _morningSpeed = -1f;
            // The authority evaluates at once and snaps _smoothed, so the first frame of the day
            // already runs at the target.
            if (Net.IsAuthority && DayRunning(out var tod)) { Evaluate(tod); _smoothed = DiagnosticsTelemetry.Target; }
        }

        private static void EndDay()
        {
            _wasRunning = false;
            _smoothed = 1f;
        }

        private static void Evaluate(TimeOfDay tod)
        {
            var sor = StartOfRound.Instance;
            // The clock starts at 6:00, so the hour runs from 6 to 6 + numberOfHours across the
            // day.
            float hour = 6f + tod.normalizedTimeOfDay * tod.numberOfHours;
            DiagnosticsTelemetry.ClockHour = hour;
            DiagnosticsTelemetry.Target = NormalTarget(sor, hour);
            // Safe works on floats, so the bool is wrapped as 1 or 0 and tested against 0.5. The
            // boost is applied after NormalTarget's clamp, and Max only ever raises the target.
            bool boost = Cfg.LeaveEarlyBoostEnabled.Value && HasShipData
                         && Safe(() => LeaveEarlyApplies(tod, sor) ? 1f : 0f, 0f, ref HasShipData) > 0.5f;
            DiagnosticsTelemetry.LeaveEarlyBoost = boost;
            if (boost)
                DiagnosticsTelemetry.Target = Mathf.Max(DiagnosticsTelemetry.Target, Cfg.LeaveEarlySpeed);
        }

        /// <summary>Baseline plus the enemy, apparatus and dead-player effects, clamped to the configured range.</summary>
        private static float NormalTarget(StartOfRound sor, float hour)
        {
            // The eclipsed override replaces the whole sum with EclipsedSpeed, bypassing the
            // baseline, the offsets and the Min/Max clamp.
            bool eclipsed = Cfg.EclipsedOverride.Value && sor.currentLevel.currentWeather == LevelWeatherType.Eclipsed;
            DiagnosticsTelemetry.Eclipsed = eclipsed;
            if (eclipsed)
            {
                DiagnosticsTelemetry.Baseline = Cfg.EclipsedSpeed;
                DiagnosticsTelemetry.EnemyEffect = DiagnosticsTelemetry.ApparatusEffect = DiagnosticsTelemetry.DeadPlayerEffect = 0f;
                return Cfg.EclipsedSpeed;
            }
            float baseline = Baseline(hour);
            // Each factor is computed only when it is enabled in config and hasn't been disabled
            // by an earlier error; otherwise it adds 0.
            float enemies = Cfg.EnemyEffectEnabled.Value && HasEnemyData ? Safe(EnemyEffect, 0f, ref HasEnemyData) : 0f;
            float apparatus = Cfg.ApparatusEffectEnabled.Value && HasApparatusData
                ? Safe(() => ApparatusEffect(hour), 0f, ref HasApparatusData) : 0f;
            float deaths = Cfg.DeadPlayerEffectEnabled.Value && HasPlayerData ? Safe(DeadPlayerEffect, 0f, ref HasPlayerData) : 0f;
            DiagnosticsTelemetry.Baseline = baseline;
            DiagnosticsTelemetry.EnemyEffect = enemies;
            DiagnosticsTelemetry.ApparatusEffect = apparatus;
            DiagnosticsTelemetry.DeadPlayerEffect = deaths;
            // The offsets add to the baseline. Example: baseline 1.0, enemies +0.2, apparatus −0.3
            // and deaths −0.25 give 0.65, which is then clamped to [MinSpeed, MaxSpeed]. A
            // non-finite sum becomes 1 first.
            float total = baseline + enemies + apparatus + deaths;
            if (float.IsNaN(total) || float.IsInfinity(total)) total = 1f;
            return Mathf.Clamp(total, Cfg.MinSpeed, Cfg.MaxSpeed);
        }

        /// <summary>True when a leave-early vote is in and every living player is aboard the ship.</summary>
        private static bool LeaveEarlyApplies(TimeOfDay tod, StartOfRound sor)
        {
            bool voted = tod.votesForShipToLeaveEarly > 0 && tod.shipLeaveAutomaticallyTime < 0.99f;
            DiagnosticsTelemetry.LeaveEarlyVoted = voted;
            int alive = 0, onShip = 0;
            // Counting is skipped when there is no vote or when shipIsLeaving is set. Alive then
            // stays 0, so the result is false.
            if (voted && sor.allPlayerScripts != null && !sor.shipIsLeaving)
            {
                var area = default(Bounds);
                bool hasArea = sor.shipBounds != null;
                if (hasArea)
                {
                    area = sor.shipBounds.bounds;
                    // Bounds.Expand grows the total size, so doubling the margin adds
                    // ShipAreaMargin on each side of the box.
                    area.Expand(Cfg.ShipAreaMargin * 2f);
                }
                foreach (PlayerControllerB p in sor.allPlayerScripts)
                {
                    if (p == null || !p.isPlayerControlled || p.isPlayerDead) continue;
                    alive++;
                    // Any of the three signals counts a player as aboard; the box test also
                    // catches players standing just around the ship.
                    if (p.isInHangarShipRoom || p.isInElevator || (hasArea && area.Contains(p.transform.position)))
                        onShip++;
                }
            }
            DiagnosticsTelemetry.AlivePlayers = alive;
            DiagnosticsTelemetry.AliveOnShip = onShip;
            // Requiring alive > 0 keeps an empty or all-dead crew from passing, since 0 == 0 would
            // otherwise hold.
            return voted && alive > 0 && onShip == alive;
        }

        /// <summary>
        /// Runs one speed factor; a non-finite result becomes the fallback.
        /// </summary>
        private static float Safe(Func<float> f, float fallback, ref bool available)
        {
            try
            {
                float v = f();
                return float.IsNaN(v) || float.IsInfinity(v) ? fallback : v;
            }
            catch (Exception e)
            {
                // A game update renamed/removed something; stop using this one speed factor
                // for the rest of the session rather than erroring every evaluation.
                available = false;
                Plugin.Log.LogWarning("Disabled a speed factor after an error (game update?): " + e.Message);
                return fallback;
            }
        }

        private static float DeadPlayerEffect()
        {
            var sor = StartOfRound.Instance;
            if (sor == null || sor.allPlayerScripts == null) return 0f;
            int crew = 0;
            foreach (var p in sor.allPlayerScripts)
            {
                // A slot counts as crew when it is controlled or dead. DeadThisRound keeps client
                // ids for the whole day, so a death stays counted unless RevivesRemovePenalty
                // removes a player who is seen alive again.
                if (p == null || (!p.isPlayerControlled && !p.isPlayerDead)) continue;   // unused player slot
                crew++;
                if (p.isPlayerDead) DeadThisRound.Add(p.playerClientId);
                else if (Cfg.RevivesRemovePenalty.Value) DeadThisRound.Remove(p.playerClientId);
            }
            // The crew size is the largest count seen today, so a slot that later empties still
            // counts in the denominator. The floor of 1 prevents division by zero. Example: 4
            // crew, 1 dead and a DeadPlayersMaxSlowDown of 0.4 give −0.1.
            _maxPlayersThisRound = Math.Max(_maxPlayersThisRound, crew);
            int players = Math.Max(1, _maxPlayersThisRound);
            DiagnosticsTelemetry.Players = players;
            DiagnosticsTelemetry.DeadPlayers = DeadThisRound.Count;
            return -Cfg.DeadPlayersMaxSlowDown * Math.Min(DeadThisRound.Count, players) / players;  // linear in the fraction of the crew dead
        }

        /// <summary>The daytime base speed, morning easing to evening across the configured hours.</summary>
        public static float Baseline(float hour)
        {
            float start = Cfg.TransitionStartHour;
            float end = Cfg.TransitionEndHour;
            float morning = TodaysMorningSpeed();
            float evening = Cfg.EveningSpeed;
            // When end is not after start, the transition becomes an instant switch at start.
            // Otherwise it is linear. Example: start 12, end 18, morning 0.8, evening 1.2 at hour
            // 15 gives t = 0.5 and a speed of 1.0.
            if (end <= start) return hour < start ? morning : evening;
            if (hour <= start) return morning;
            if (hour >= end) return evening;
            return Mathf.Lerp(morning, evening, (hour - start) / (end - start));
        }

        /// <summary>Rated from the moon once per day and cached.</summary>
        private static float TodaysMorningSpeed()
        {
            // With moon difficulty off, the config value is returned each call and nothing is
            // cached.
            if (!Cfg.MoonDifficultyEnabled.Value) return Cfg.MorningSpeed;
            if (_morningSpeed < 0f)
            {
                // MorningSpeedNormal is preset before rating, so if Rate throws, that value stays
                // cached and the moon isn't rated again until StartDay clears the cache.
                _morningSpeed = Cfg.MorningSpeedNormal;
                try
                {
                    var level = StartOfRound.Instance != null ? StartOfRound.Instance.currentLevel : null;
                    var rating = MoonDifficulty.Rate(level, Cfg);
                    _morningSpeed = rating.MorningSpeed;
                    DiagnosticsTelemetry.MoonScore = float.IsNaN(rating.Score) ? -1f : rating.Score;
                    string why = rating.Source == MoonDifficulty.Source.Rated
                        ? $"difficulty {rating.Score:0.0}" : rating.Note;
                    if (rating.Source == MoonDifficulty.Source.Unknown)
                        Plugin.Log.LogInfo($"{level?.PlanetName}: {why}. Morning speed {_morningSpeed:0.00}x (can be set with MorningSpeedOverrides).");
                    else if (Cfg.DebugLog.Value)
                        Plugin.Log.LogInfo($"{level?.PlanetName}: {why}, morning speed {_morningSpeed:0.00}x");
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("Could not rate this moon, using MorningSpeedNormal: " + e.Message);
                }
                DiagnosticsTelemetry.MorningSpeed = _morningSpeed;
            }
            return _morningSpeed;
        }

        /// <summary>
        /// Danger from spawned enemies, as a weighted fill of the inside and outside power
        /// caps. Below NeutralDanger time speeds up, above it time slows down. Daytime
        /// enemies are ignored.
        /// </summary>
        private static float EnemyEffect()
        {
            var rm = RoundManager.Instance;
            if (rm == null || rm.SpawnedEnemies == null) return 0f;
            float inside = 0f, outside = 0f;   // raw power of each side
            foreach (var e in rm.SpawnedEnemies)
            {
                // Dead, typeless and daytime enemies are skipped. Each remaining enemy adds its
                // PowerLevel to the inside or outside total.
                if (e == null || e.isEnemyDead || e.enemyType == null || e.enemyType.isDaytimeEnemy) continue;
                if (e.isOutside) outside += e.enemyType.PowerLevel; else inside += e.enemyType.PowerLevel;
            }
            float capIn = rm.currentMaxInsidePower, capOut = rm.currentMaxOutsidePower;
            // Each side's fill is clamped to 0..1, and a side with no cap gets weight 0 so it
            // doesn't dilute the average. Example: inside 3 of a cap of 6 (0.5) and outside 0 of
            // 10, with equal weights, give a danger of 0.25.
            float dIn = capIn > 0f ? Mathf.Clamp01(inside / capIn) : 0f;    // how full each cap is
            float dOut = capOut > 0f ? Mathf.Clamp01(outside / capOut) : 0f;
            float wIn = capIn > 0f ? Mathf.Max(0f, Cfg.InsideWeight) : 0f;
            float wOut = capOut > 0f ? Mathf.Max(0f, Cfg.OutsideWeight) : 0f;
            float danger = (wIn + wOut) > 0f ? (dIn * wIn + dOut * wOut) / (wIn + wOut) : 0f;
            DiagnosticsTelemetry.InsideDanger = dIn;
            DiagnosticsTelemetry.OutsideDanger = dOut;
            DiagnosticsTelemetry.Danger = danger;

            // The effect is piecewise linear. Danger 0 gives +MaxSpeedUp, danger at the pivot
            // gives 0, and danger 1 gives −MaxSlowDown. The clamp keeps both divisions away from
            // zero. Example: a pivot of 0.5, danger 0.25 and MaxSpeedUp 0.4 give +0.2.
            float pivot = Mathf.Clamp(Cfg.NeutralDanger, 0.001f, 0.999f);
            if (danger >= pivot) return -Cfg.MaxSlowDown * ((danger - pivot) / (1f - pivot));   // bad: up to -MaxSlowDown
            return Cfg.MaxSpeedUp * (1f - danger / pivot);                                        // safe: up to +MaxSpeedUp
        }

        /// <summary>
        /// Once an apparatus is pulled from its dock, time slows by ApparatusSlowDown for
        /// the rest of the day. Docking state is polled once a second.
        /// </summary>
        private static float ApparatusEffect(float hour)
        {
            float rt = Time.realtimeSinceStartup;
            // FindObjectsByType searches the whole scene, so the scan runs at most once per real
            // second. Between scans the cached result below is returned.
            if (rt >= _nextApparatusScan)
            {
                _nextApparatusScan = rt + 1.0;
                var lungs = UnityEngine.Object.FindObjectsByType<LungProp>(FindObjectsSortMode.None);
                foreach (var lung in lungs)
                {
                    if (lung == null) continue;
                    int id = lung.GetInstanceID();
                    bool docked = lung.isLungDocked;
                    // A pull is recognised only as a change from docked to undocked on an
                    // apparatus seen docked in an earlier scan; one first seen undocked never
                    // triggers. Only the first pull of the day is recorded.
                    if (ApparatusDocked.TryGetValue(id, out bool was) && was && !docked && _apparatusPulledAtHour < 0f)
                    {
                        _apparatusPulledAtHour = hour;
                        if (Cfg.DebugLog.Value) Plugin.Log.LogInfo("Apparatus pulled at " + FormatHour(hour) + ": slowing time.");
                    }
                    ApparatusDocked[id] = docked;
                }
            }
            // From the pull on, the slowdown is a flat offset. The recorded hour only feeds the
            // log line.
            return _apparatusPulledAtHour < 0f ? 0f : -Cfg.ApparatusSlowDown;
        }

        public static string FormatHour(float hour)
        {
            // Hours wrap at 24 through % 24, so times past midnight show as 00:xx. Example: hour
            // 25.5 gives 1530 minutes, which prints "01:30".
            int total = Mathf.FloorToInt(hour * 60f);
            return (total / 60 % 24).ToString("00") + ":" + (total % 60).ToString("00");
        }
    }
}

using BepInEx.Configuration;

namespace DynamicLongerDays
{
    internal sealed class Config
    {
        // Bump this when a setting's default is changed: Migrate() notices that a value
        // still has its previous default and updates it. A value the player actually
        // chose is kept.
        private const int CurrentConfigVersion = 5;

        public readonly ConfigEntry<bool>  Enabled;

        public readonly ConfigEntry<float> MorningSpeedE;
        public readonly ConfigEntry<float> EveningSpeedE;
        public readonly ConfigEntry<float> TransitionStartHourE;
        public readonly ConfigEntry<float> TransitionEndHourE;

        public readonly ConfigEntry<bool>   MoonDifficultyEnabled;
        public readonly ConfigEntry<float>  MorningSpeedNormalE;
        public readonly ConfigEntry<float>  MorningSpeedEasyE;
        public readonly ConfigEntry<string> MorningSpeedOverrides;

        public readonly ConfigEntry<float> MinSpeedE;
        public readonly ConfigEntry<float> MaxSpeedE;

        public readonly ConfigEntry<bool>  EnemyEffectEnabled;
        public readonly ConfigEntry<float> MaxSpeedUpE;
        public readonly ConfigEntry<float> MaxSlowDownE;
        public readonly ConfigEntry<float> NeutralDangerE;
        public readonly ConfigEntry<float> OutsideShareE;

        public readonly ConfigEntry<bool>  DeadPlayerEffectEnabled;
        public readonly ConfigEntry<float> DeadPlayersMaxSlowDownE;
        public readonly ConfigEntry<bool>  RevivesRemovePenalty;

        public readonly ConfigEntry<bool>  LeaveEarlyBoostEnabled;
        public readonly ConfigEntry<float> LeaveEarlySpeedE;

        public readonly ConfigEntry<bool>  ApparatusEffectEnabled;
        public readonly ConfigEntry<float> ApparatusSlowDownE;

        public readonly ConfigEntry<bool>  EclipsedOverride;
        public readonly ConfigEntry<float> EclipsedSpeedE;

        public readonly ConfigEntry<bool>  DebugLog;
        public readonly ConfigEntry<bool>  Clock24h;

        // Used by Migrate.
        private readonly ConfigEntry<int>  _version;

        // Slider range for a setting.
        private static AcceptableValueRange<float> R(float a, float b) =>
            new AcceptableValueRange<float>(a, b);

        public Config(ConfigFile c)
        {
            // ---- 1. General ------------------------------------------------------------
            Enabled              = c.Bind("1. General", "Enabled",               true,  "Turns the whole mod on or off. When off, days run at their normal speed.\n1.0 is normal speed, 2.0 is twice as fast, 0.5 is half as fast. Applied on top of the moon's own day speed. In multiplayer, the host's settings are used for everyone.");

            // ---- 2. Day rhythm ---------------------------------------------------------
            MorningSpeedE        = c.Bind("2. Day rhythm", "MorningSpeed",       1.6f,  new ConfigDescription("How fast time runs from landing until the slow-down begins, on the hardest moons.\nIf MoonDifficulty is turned off, this is used on every moon.", R(0.1f, 5f)));
            MoonDifficultyEnabled = c.Bind("2. Day rhythm", "MoonDifficulty",   true,  "Mornings go by slower on easier moons, since fewer and weaker enemies spawn there. Works with modded moons too.\nThe log shows how every installed moon is rated when the game loads.");
            MorningSpeedNormalE  = c.Bind("2. Day rhythm", "MorningSpeedNormal", 1.4f,  new ConfigDescription("Morning speed on an average moon. Moons in between easy, average and hard get a speed in between.", R(0.1f, 5f)));
            MorningSpeedEasyE    = c.Bind("2. Day rhythm", "MorningSpeedEasy",   1.0f,  new ConfigDescription("Morning speed on the easiest moons.", R(0.1f, 5f)));
            MorningSpeedOverrides = c.Bind("2. Day rhythm", "MorningSpeedOverrides", "", "Set the morning speed of specific moons yourself, instead of using their rating. Separate moons with commas.\nExample: Synthesis=1.3, Experimentation=1\nMoons that can't be rated (some modded moons) count as an average moon unless they're listed here.");
            TransitionStartHourE = c.Bind("2. Day rhythm", "SlowDownStartHour",  8.5f,  new ConfigDescription("In-game time at which the day starts to slow down, on a 24-hour clock. Use decimals for minutes: 8.5 = 8:30.", R(6f, 24f)));
            TransitionEndHourE   = c.Bind("2. Day rhythm", "SlowDownEndHour",    13f,  new ConfigDescription("In-game time at which the slow-down is complete (13 = 13:00, 13.5 = 13:30). Between the start and end time the speed changes gradually.\nIf this is not later than the start time, the speed changes in one step at the start time.", R(6f, 24f)));
            EveningSpeedE        = c.Bind("2. Day rhythm", "EveningSpeed",       0.7f,  new ConfigDescription("How fast time runs after the slow-down, until midnight.", R(0.1f, 5f)));

            // ---- 3. Speed limits -------------------------------------------------------
            MinSpeedE            = c.Bind("3. Speed limits", "MinSpeed",         0.5f, new ConfigDescription("The slowest time can ever run, no matter how the effects below add up.", R(0.1f, 5f)));
            MaxSpeedE            = c.Bind("3. Speed limits", "MaxSpeed",         1.7f, new ConfigDescription("The fastest time can normally run, outside of the leave-early boost. If MaxSpeed is set lower than MinSpeed, the two values are swapped.", R(0.1f, 5f)));

            // ---- 4. Enemies ------------------------------------------------------------
            EnemyEffectEnabled   = c.Bind("4. Enemies", "Enabled",               true,  "Makes time run faster while the moon is quiet and slower whilst dangerous.\nThe measurement of danger is as follows: every moon has a limit on how many enemies it can hold, weighted by how dangerous each enemy is. Danger is the share of that limit currently alive (0 = no enemies, 1 = the moon is full). Killed enemies stop counting straight away. Harmless daytime creatures such as Manticoils and bees are completely ignored.");
            NeutralDangerE       = c.Bind("4. Enemies", "NeutralDanger",         0.3f,  new ConfigDescription("The danger level at which enemies have no effect on time. Below it, time speeds up, and above it, it slows down.\nExample: At 0.3, a small amount of minor enemies would yield no change, whereas a Bracken with a Forest Giant would clearly slow it down.", R(0.01f, 0.99f)));
            MaxSpeedUpE          = c.Bind("4. Enemies", "MaxSpeedUp",            0.2f,  new ConfigDescription("How much faster time runs when no enemies are alive at all.", R(0f, 2f)));
            MaxSlowDownE         = c.Bind("4. Enemies", "MaxSlowDown",           0.35f, new ConfigDescription("How much slower time runs when the moon is completely full of enemies.", R(0f, 2f)));
            OutsideShareE        = c.Bind("4. Enemies", "OutsideShare",          0.65f, new ConfigDescription("How much of the danger comes from enemies outside; the rest comes from enemies inside the facility. 0.65 means outside enemies count for 65% and inside enemies for 35%. Outside enemies count more by default because they cut off the way back to the ship.", R(0f, 1f)));

            // ---- 5. Dead players -------------------------------------------------------
            DeadPlayerEffectEnabled   = c.Bind("5. Dead players", "Enabled",                  true,  "Every player death slows time down for the rest of the day. Works with any lobby size, including MoreCompany lobbies.");
            DeadPlayersMaxSlowDownE   = c.Bind("5. Dead players", "MaxSlowDown",              0.12f, new ConfigDescription("The total slow-down if the whole lobby had died. Each death adds an equal share: with 4 players, every death slows time by 0.03.", R(0f, 2f)));
            RevivesRemovePenalty      = c.Bind("5. Dead players", "RevivesRemovePenalty",     true,  "If a dead player is revived (by a revive mod), their share of the slow-down is removed again. If you want to make every death count nonetheless, turn this off.");

            // ---- 6. Apparatus ----------------------------------------------------------
            ApparatusEffectEnabled    = c.Bind("6. Apparatus", "Enabled", true, "Slows time down for the rest of the day once someone pulls the apparatus.");
            ApparatusSlowDownE        = c.Bind("6. Apparatus", "SlowDown", 0.15f, new ConfigDescription("How much slower time runs after the apparatus is pulled.", R(0f, 2f)));

            // ---- 7. Leave early --------------------------------------------------------
            LeaveEarlyBoostEnabled    = c.Bind("7. Leave early", "Enabled", true, "When dead players vote for the autopilot to leave early (and every living player is on the ship) time speeds up so the ship takes off much sooner.\nThe inside, the outer catwalks and the roof all count as on the ship. If anyone steps off, time slows back down until they return.");
            LeaveEarlySpeedE          = c.Bind("7. Leave early", "Speed",   2f, new ConfigDescription("How fast time runs while the leave-early boost is active. This may exceed MaxSpeed.",  R(1f, 5f)));

            // ---- 8. Eclipsed -----------------------------------------------------------
            EclipsedOverride          = c.Bind("8. Eclipsed", "Enabled", true, "On Eclipsed days, time runs at one fixed speed all day and all other effects are ignored.");
            EclipsedSpeedE            = c.Bind("8. Eclipsed", "Speed",   0.7f, new ConfigDescription("The fixed time speed on Eclipsed days. Not limited by MinSpeed or MaxSpeed.", R(0.1f, 5f)));

            // ---- 9. Other --------------------------------------------------------------
            Clock24h      = c.Bind("9. Other", "Use24HourClock", true,  "Shows the in-game clock in 24-hour format (14:30 instead of 2:30 PM). This is a personal setting and is not taken from the host.");
            DebugLog      = c.Bind("9. Other", "DebugLog",       false, "Writes the current speed and the reasons for it to the BepInEx log every 10 seconds. Useful for tuning the settings above.");

            _version = c.Bind("Internal", "ConfigVersion", 1, "Used by the mod to keep your settings up to date. Do not edit.");

            Migrate(c);
            CarryOverMovedSettings(c);
        }

        // Settings that still hold the default of an older version are moved to the current default.
        private void Migrate(ConfigFile c)
        {
            if (_version.Value >= CurrentConfigVersion) return;

            var changed = new System.Collections.Generic.List<string>();
            void Move(ConfigEntry<float> e, float oldDefault)
            {
                if (System.Math.Abs(e.Value - oldDefault) < 0.0001f &&
                    System.Math.Abs(e.Value - (float)e.DefaultValue) > 0.0001f)
                {
                    changed.Add($"{e.Definition.Key} {e.Value} → {e.DefaultValue}");
                    e.Value = (float)e.DefaultValue;
                }
            }

            if (_version.Value < 2)
            {
                Move(TransitionStartHourE, 10.0f);
                Move(TransitionEndHourE,   16.0f);
                Move(EveningSpeedE,        0.65f);
            }
            if (_version.Value < 3)
            {
                Move(TransitionStartHourE, 9.0f);
                Move(TransitionEndHourE,   14.5f);
            }
            if (_version.Value < 5)
            {
                Move(TransitionEndHourE, 14.0f);
            }

            _version.Value = CurrentConfigVersion;
            c.Save();

            if (changed.Count > 0)
                Plugin.Log.LogInfo("Updated default settings: " + string.Join(", ", changed));
        }

        // ---- carry-over from older config layouts ----------------------------------
        // Some settings used to live under other sections or names. BepInEx keeps their values
        // in orphaned entries, so they are read from there once and written into the bound
        // entries. Anything that isn't valid simply keeps its default.
        private void CarryOverMovedSettings(ConfigFile c)
        {
            try
            {
                // ConfigFile exposes no public accessor; this lookup is made once at config load.
                object orphaned = typeof(ConfigFile).GetProperty(
                    "OrphanedEntries",
                    System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)?.GetValue(c);
                var orphans = orphaned as System.Collections.Generic.Dictionary<ConfigDefinition, string>;
                if (orphans == null || orphans.Count == 0) return;

                bool changed = false;

                // Takes whatever is left under the old name and deletes it, so an old line can not
                // linger in the file forever after being migrated.
                string Take(string section, string key)
                {
                    var definition = new ConfigDefinition(section, key);
                    if (!orphans.TryGetValue(definition, out string value)) return null;
                    orphans.Remove(definition);
                    changed = true;
                    return value;
                }

                if (bool.TryParse(Take("9. Clock", "Use24HourClock") ?? "", out var old24h))
                    Clock24h.Value = old24h;
                if (bool.TryParse(Take("10. Advanced", "DebugLog") ?? "", out var oldDebugLog))
                    DebugLog.Value = oldDebugLog;

                // The old separate inside and outside weights become one outside share. Weights
                // that still hold the old defaults leave the share as it is.
                string oldInsideRaw  = Take("4. Enemies", "InsideWeight");
                string oldOutsideRaw = Take("4. Enemies", "OutsideWeight");
                if (float.TryParse(oldInsideRaw,  System.Globalization.NumberStyles.Float,
                                   System.Globalization.CultureInfo.InvariantCulture, out var oldInside) &&
                    float.TryParse(oldOutsideRaw, System.Globalization.NumberStyles.Float,
                                   System.Globalization.CultureInfo.InvariantCulture, out var oldOutside) &&
                    oldInside >= 0f && oldOutside >= 0f && oldInside + oldOutside > 0f &&
                    System.Math.Abs(oldInside - 0.35f) + System.Math.Abs(oldOutside - 0.65f) > 0.0001f)
                {
                    OutsideShareE.Value = oldOutside / (oldInside + oldOutside);
                }

                // Removed settings: no code reads them any more, so they would linger in the file as
                // stale entries that a player can never change again.
                string[][] removed =
                {
                    new[] { "7. Leave early", "ShipAreaMargin"   },
                    new[] { "6. Apparatus",   "FadeHours"        },
                    new[] { "10. Advanced",   "SmoothingSeconds" },
                };
                foreach (var k in removed) Take(k[0], k[1]);

                if (changed) c.Save();
            }
            catch (System.Exception e) { Plugin.Log.LogDebug("Settings carry-over skipped: " + e.Message); }
        }

        // ---- safe getters: a config value can never hold a value that breaks things ----
        private static float Num(ConfigEntry<float> e, float lo, float hi)
        {
            float v = e.Value;
            if (float.IsNaN(v) || float.IsInfinity(v)) v = (float)e.DefaultValue;
            return v < lo ? lo : (v > hi ? hi : v);
        }

        public float MorningSpeed        => Num(MorningSpeedE, 0.1f, 5f);
        public float MorningSpeedNormal  => Num(MorningSpeedNormalE, 0.1f, 5f);
        public float MorningSpeedEasy    => Num(MorningSpeedEasyE, 0.1f, 5f);
        public float EveningSpeed        => Num(EveningSpeedE,        0.1f, 5f);
        public float TransitionStartHour => Num(TransitionStartHourE, 6f, 24f);
        public float TransitionEndHour   => Num(TransitionEndHourE,   6f, 24f);
        public float MinSpeed            => System.Math.Min(Num(MinSpeedE, 0.1f, 5f), Num(MaxSpeedE, 0.1f, 5f));
        public float MaxSpeed            => System.Math.Max(Num(MinSpeedE, 0.1f, 5f), Num(MaxSpeedE, 0.1f, 5f));
        public float MaxSpeedUp          => Num(MaxSpeedUpE,          0f, 2f);
        public float MaxSlowDown         => Num(MaxSlowDownE,         0f, 2f);
        public float NeutralDanger       => Num(NeutralDangerE,       0.01f, 0.99f);
        public float OutsideWeight       => Num(OutsideShareE,        0f, 1f);
        public float InsideWeight        => 1f - OutsideWeight;
        public float DeadPlayersMaxSlowDown => Num(DeadPlayersMaxSlowDownE, 0f, 2f);
        public float ApparatusSlowDown   => Num(ApparatusSlowDownE,   0f, 2f);
        public float LeaveEarlySpeed     => Num(LeaveEarlySpeedE,     1f, 5f);
        public float ShipAreaMargin      => 2.5f;
        public float EclipsedSpeed       => Num(EclipsedSpeedE,       0.1f, 5f);

        public float SmoothingSeconds    => 6f;
    }
}

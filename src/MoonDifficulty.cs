/*
 * Turns a moon's enemy spawning into a morning speed. Rate first looks for a per-moon override
 * from the config text, which Overrides parses and caches until the text changes. Otherwise it
 * scores the moon as capacity times rarity-weighted average power, summed over inside and outside,
 * and MorningSpeedFor maps that score between the config's easy, normal and hard speeds. CleanName
 * normalises planet names for override lookups, the vanilla check and the log. ListAllMoonsOnce
 * logs every timed, enemy-spawning moon once, sorted by score.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace DynamicLongerDays
{
    // Sets each moon's morning speed from how dangerous its enemy spawning is; modded moons are
    // judged the same way.
    internal static class MoonDifficulty
    {
        /// <summary>
        /// Rated means a score was computed; Unknown means the moon fell back to the normal morning
        /// speed; Override means the config text set the speed.
        /// </summary>
        internal enum Source { Rated, Unknown, Override }

        internal struct Rating
        {
            public float  Score;          // capacity x average power; NaN when unknown
            public float  MorningSpeed;
            public Source Source;
            public string Note;           // why the speed is what it is, for the log
        }

        // morning = lerp over the score: below Easy -> easy, between Easy and Normal -> easy..normal,
        // between Normal and Hard -> normal..hard, above Hard -> hard. The log shows every moon's
        // score and speed, so these are easy to check.
        internal const float EasyScore   = 20f;
        internal const float NormalScore = 35f;
        internal const float HardScore   = 50f;

        private const float UnknownPower = 1f;   // used when an enemy's PowerLevel is unreadable

        public static Rating Rate(SelectableLevel lvl, Config cfg)
        {
            // These defaults are what every early return hands back: NaN score, normal speed,
            // Unknown.
            var r = new Rating
            {
                Score = float.NaN,
                MorningSpeed = cfg.MorningSpeedNormal,
                Source = Source.Unknown
            };
            if (lvl == null) { r.Note = "no moon"; return r; }

            // Overrides win before any enemy data is read, so a listed moon never gets a score.
            // Both sides go through CleanName and compare case-insensitively, so "61 artifice=1"
            // matches "Artifice".
            if (Overrides(cfg).TryGetValue(CleanName(lvl.PlanetName), out var set))
            {
                r.MorningSpeed = set;
                r.Source = Source.Override;
                r.Note = "set in config";
                return r;
            }

            try
            {
                var (insidePow, insideRated)   = AveragePower(lvl.Enemies);
                var (outsidePow, outsideRated) = AveragePower(lvl.OutsideEnemies);
                // A side counts only if it has at least one usable enemy entry and a positive
                // power capacity; the other side then adds nothing to the score.
                bool insideOk  = insideRated  && lvl.maxEnemyPowerCount > 0;
                bool outsideOk = outsideRated && lvl.maxOutsideEnemyPowerCount > 0;
                if (!insideOk && !outsideOk) { r.Note = "no readable enemy data, treated as an average moon"; return r; }

                // Inside and outside each count as their enemy capacity times their average enemy power.
                float score = (insideOk  ? lvl.maxEnemyPowerCount        * insidePow  : 0f)
                            + (outsideOk ? lvl.maxOutsideEnemyPowerCount * outsidePow : 0f);
                if (float.IsNaN(score) || float.IsInfinity(score)) { r.Note = "unreadable values, treated as an average moon"; return r; }

                // Example: inside capacity 10 with average power 2 gives 20, and outside 6 with
                // 2.5 gives 15, so the score is 35 and the moon gets exactly the normal speed.
                r.Score = score;
                r.MorningSpeed = MorningSpeedFor(score, cfg);
                r.Source = Source.Rated;
            }
            catch (Exception e) { r.Note = "error (" + e.Message + "), treated as an average moon"; }
            return r;
        }

        // Average PowerLevel over the spawnable enemies, weighted by spawn rarity. Unreadable power
        // levels count as UnknownPower.
        private static (float power, bool any) AveragePower(List<SpawnableEnemyWithRarity> list)
        {
            if (list == null) return (0f, false);

            float weight = 0f, sum = 0f;
            foreach (var s in list)
            {
                // Null entries, entries with no enemy type, zero or negative rarity, and types
                // with spawning disabled add nothing to either sum.
                if (s == null || s.enemyType == null || s.rarity <= 0 || s.enemyType.spawningDisabled) continue;
                float p = s.enemyType.PowerLevel;
                // A NaN or non-positive PowerLevel still counts, with power 1, so such an enemy
                // keeps its share of the rarity weight.
                if (float.IsNaN(p) || p <= 0f) p = UnknownPower;
                weight += s.rarity;
                sum    += s.rarity * p;
            }
            // If every entry was skipped, the side reports itself as unrated rather than as power
            // 0.
            if (weight <= 0f) return (0f, false);
            return (sum / weight, true);
        }

        // Linear interpolation between the three anchors (see EasyScore / NormalScore / HardScore above).
        public static float MorningSpeedFor(float score, Config cfg)
        {
            // Example with the defaults: score 27.5 gives t = 0.5 between easy 1.0 and normal 1.4,
            // so 1.2. Score 42.5 gives 1.5 between normal 1.4 and hard 1.6. At score 35 the first
            // lerp ends at t = 1, so the curve has no jump at the anchors.
            if (score <= EasyScore)
                return cfg.MorningSpeedEasy;
            if (score <= NormalScore)
                return Mathf.Lerp(cfg.MorningSpeedEasy, cfg.MorningSpeedNormal,
                                  (score - EasyScore) / (NormalScore - EasyScore));
            if (score <= HardScore)
                return Mathf.Lerp(cfg.MorningSpeedNormal, cfg.MorningSpeed,
                                  (score - NormalScore) / (HardScore - NormalScore));
            return cfg.MorningSpeed;
        }

        // "61 Artifice", "44 Adamance (Day)", "Gordion " → "Artifice", "Adamance (Day)", "Gordion"
        public static string CleanName(string planetName)
        {
            // The leading token is dropped only when the name starts with a digit and contains a
            // later space. "Gordion" stays as it is, and null becomes "".
            string n = (planetName ?? "").Trim();
            int space = n.IndexOf(' ');
            if (space > 0 && char.IsDigit(n[0]))
                n = n.Substring(space + 1).Trim();
            return n;
        }

        private static readonly HashSet<string> VanillaMoons = new HashSet<string>(
            new[] { "Experimentation", "Assurance", "Vow", "Gordion", "March", "Adamance", "Rend",
                    "Dine", "Offense", "Titan", "Artifice", "Liquidation", "Embrion" },
            StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// A null level cleans to "" and so is never vanilla.
        /// </summary>
        public static bool IsVanilla(SelectableLevel lvl) => VanillaMoons.Contains(CleanName(lvl?.PlanetName));

        private static Dictionary<string, float> _overrides = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
        private static string _overridesText;
        private static Dictionary<string, float> Overrides(Config cfg)
        {
            string text = cfg.MorningSpeedOverrides.Value ?? "";
            // The text is compared to the last parsed text, so parsing and its warnings happen
            // only when the setting changes. On the first call the cache is null, so any text is
            // parsed.
            if (text == _overridesText) return _overrides;
            _overridesText = text;

            var d = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
            // Entries can be separated by commas or semicolons; if a moon is listed twice, the
            // later valid entry wins.
            foreach (var part in text.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = part.IndexOf('=');
                // eq <= 0 rejects both a missing '=' and an entry with no moon name before it.
                if (eq <= 0) { Plugin.Log.LogWarning("MorningSpeedOverrides: ignored \"" + part.Trim() + "\" (expected Moon=speed)"); continue; }
                string moon = CleanName(part.Substring(0, eq));
                if (float.TryParse(part.Substring(eq + 1).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float v) &&
                    v >= 0.1f && v <= 5f)
                    d[moon] = v;
                else
                    Plugin.Log.LogWarning("MorningSpeedOverrides: ignored \"" + part.Trim() + "\" (speed must be a number from 0.1 to 5)");
            }
            _overrides = d;
            return d;
        }

        // The list is logged only once.
        private static bool _listed = false;

        // Logs one line per moon, sorted from easiest to hardest, with its score and morning speed.
        public static void ListAllMoonsOnce()
        {
            if (_listed) return;
            var root = StartOfRound.Instance;
            if (root == null || root.levels == null || root.levels.Length == 0) return;
            // The flag is set only once levels exist, so a call made before StartOfRound has its
            // levels will try again later.
            _listed = true;

            Config cfg = Plugin.Cfg;
            // Unrated moons sort last, because a NaN score is replaced by float.MaxValue.
            IEnumerable<string> lines = root.levels
                .Where(l => l != null && l.planetHasTime && l.spawnEnemiesAndScrap)
                .Select(l => new { Lvl = l, Rating = Rate(l, cfg) })
                .OrderBy(x => float.IsNaN(x.Rating.Score) ? float.MaxValue : x.Rating.Score)
                .Select(x =>
                {
                    var l = x.Lvl;
                    // This column recomputes the averages even for overridden moons; an unrated
                    // side shows power 0.00.
                    string enemies = string.Format("inside {0} x {1:0.00}, outside {2} x {3:0.00}",
                        l.maxEnemyPowerCount,        AveragePower(l.Enemies).power,
                        l.maxOutsideEnemyPowerCount, AveragePower(l.OutsideEnemies).power);
                    // Only rated moons show a number; Unknown and Override show a dash.
                    string score   = x.Rating.Source == Source.Rated ? $"score {x.Rating.Score,6:0.0}" : "score    -  ";
                    string note    = x.Rating.Note != null ? "  [" + x.Rating.Note + "]" : "";
                    return $"  {CleanName(l.PlanetName),-22} {(IsVanilla(l) ? "vanilla" : "modded "),-8} " +
                           $"{score}  ({enemies})  -> morning {x.Rating.MorningSpeed:0.00}x{note}";
                });

            Plugin.Log.LogInfo("Moon difficulty (used for the morning speed). Moons' enemy lists can still change when landing, so the speed actually used is worked out again at the start of each day:\n" + string.Join("\n", lines));
        }
    }
}

/*
 * Makes the game's clock advance with a scaled time-speed multiplier, and can rewrite the HUD
 * clock text in 24-hour form. Install finds each target by reflection and patches it only if it
 * exists; TimeHooked and ClockHooked record the outcome for the load log. Around each
 * MoveGlobalTime call, the prefix multiplies globalTimeSpeedMultiplier by SpeedController.Applied
 * and keeps the original in Harmony's __state, and the postfix writes that original back.
 */
using System;
using HarmonyLib;

namespace DynamicLongerDays
{
    /// <summary>
    /// Game-side hooks. Everything here is best-effort and defensive: a missing target
    /// is logged and skipped instead of breaking the day.
    /// </summary>
    internal static class Patches
    {
        public static bool TimeHooked;
        public static bool ClockHooked;

        public static void Install(Harmony h)
        {
            var move = AccessTools.Method(typeof(TimeOfDay), "MoveGlobalTime");
            var mult = AccessTools.Field(typeof(TimeOfDay), "globalTimeSpeedMultiplier");
            // If either member is missing, only the time hook is skipped; the clock hooks below
            // are still attempted.
            if (move == null || mult == null)
            {
                Plugin.Log.LogError("TimeOfDay.MoveGlobalTime / globalTimeSpeedMultiplier not found (game update?). "
                                    + "Dynamic Longer Days is inactive; days run at vanilla speed.");
            }
            else
            {
                try
                {
                    // The prefix runs after other prefixes and the postfix before other postfixes,
                    // so other plugins' hooks on this method see the game's own multiplier, not
                    // the scaled one.
                    var pre = new HarmonyMethod(typeof(Patches), nameof(MovePrefix)) { priority = Priority.Last };
                    var post = new HarmonyMethod(typeof(Patches), nameof(MovePostfix)) { priority = Priority.First };
                    h.Patch(move, prefix: pre, postfix: post);
                    TimeHooked = true;
                }
                catch (Exception e)
                {
                    Plugin.Log.LogError("Could not hook the game clock: " + e);
                }
            }

            var setClock = AccessTools.Method(typeof(HUDManager), "SetClock");
            var fmt = AccessTools.Method(typeof(HUDManager), "GetClockTimeFormatted");
            // Both clock patches share this try, so an exception while patching SetClock also
            // leaves GetClockTimeFormatted unpatched. ClockHooked reflects SetClock alone.
            try
            {
                if (setClock != null)
                {
                    var post = new HarmonyMethod(typeof(Patches), nameof(SetClockPostfix)) { priority = Priority.Last };
                    h.Patch(setClock, postfix: post);
                    ClockHooked = true;
                }
                if (fmt != null)
                {
                    var post = new HarmonyMethod(typeof(Patches), nameof(FormattedPostfix)) { priority = Priority.Last };
                    h.Patch(fmt, postfix: post);
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("24-hour clock unavailable: " + e.Message);
            }
        }

        /// <summary>
        /// Scales globalTimeSpeedMultiplier by the current speed while MoveGlobalTime runs;
        /// the postfix puts the game's own value back.
        /// </summary>
        private static void MovePrefix(TimeOfDay __instance, out float __state)
        {
            // Speeds of zero or below, and speeds within 1e-4 of 1, leave the multiplier alone.
            // Example: a multiplier of 1 with Applied 0.5 runs this call at 0.5.
            __state = __instance.globalTimeSpeedMultiplier;
            float s = SpeedController.Applied;
            if (s > 0f && Math.Abs(s - 1f) > 1e-4f)
                __instance.globalTimeSpeedMultiplier = __state * s;
        }

        private static void MovePostfix(TimeOfDay __instance, float __state)
        {
            __instance.globalTimeSpeedMultiplier = __state;
        }

        private static void SetClockPostfix(HUDManager __instance, float timeNormalized, float numberOfHours, bool createNewLine)
        {
            // This runs after the game has written its own text and overwrites it. Errors are
            // swallowed, so the HUD keeps the game's text.
            if (!Plugin.Cfg.Clock24h.Value || __instance == null || __instance.clockNumber == null) return;
            try { __instance.clockNumber.text = Format24(timeNormalized, numberOfHours); }
            catch { }
        }

        private static void FormattedPostfix(float timeNormalized, float numberOfHours, ref string __result)
        {
            if (!Plugin.Cfg.Clock24h.Value) return;
            try { __result = Format24(timeNormalized, numberOfHours); }
            catch { }
        }

        private static string Format24(float timeNormalized, float numberOfHours)
        {
            // The clock day starts at 06:00, hence the 360-minute offset. Example: timeNormalized
            // 0.5 with numberOfHours 18 gives 540 + 360 = 900 minutes, which prints "15:00".
            // Anything at or past 1440 is pinned to "24:00".
            int minutes = (int)(timeNormalized * (60f * numberOfHours)) + 360;
            if (minutes >= 1440) return "24:00";
            return $"{minutes / 60:00}:{minutes % 60:00}";
        }
    }
}

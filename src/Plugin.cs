/*
 * Entry point. Awake sets the shared logger and config, installs the game patches, and creates a
 * hidden persistent object whose Runner ticks the network sync, the moon listing and the speed
 * controller every frame. On the first scene load, it removes the time and clock patches of the
 * plugin whose GUID is LongerDaysGuid, so only one hook scales the day. Each Runner step has its
 * own try, so one failing step does not stop the others.
 */
using System;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace DynamicLongerDays
{
    [BepInPlugin(Guid, Name, Version)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Guid = "gardero.DynamicLongerDays";
        public const string Name = "Dynamic Longer Days";
        public const string Version = "1.1.0";
        private const string LongerDaysGuid = "examplemodder.LongerDays";

        internal static ManualLogSource Log;
        internal static Config Cfg;
        private static Harmony _harmony;
        private static bool _compatDone;

        private void Awake()
        {
            // Patches and SpeedController read Log and Cfg statically, so both are set before any
            // patch is installed.
            Log = Logger;
            Cfg = new Config(base.Config);
            _harmony = new Harmony(Guid);
            Patches.Install(_harmony);

            var go = new GameObject("DynamicLongerDays");
            // DontDestroyOnLoad together with HideAndDontSave keeps the Runner alive across scene
            // changes, so its Update keeps firing.
            DontDestroyOnLoad(go);
            go.hideFlags = HideFlags.HideAndDontSave;
            go.AddComponent<Runner>();

            SceneManager.sceneLoaded += OnSceneLoaded;

            Log.LogInfo(Name + " " + Version + " loaded (clock hook: " + (Patches.TimeHooked ? "ok" : "MISSING")
                        + ", 24h clock: " + (Patches.ClockHooked ? "ok" : "unavailable") + ").");
        }

        /// <summary>
        /// Runs once, on the first scene load, when every plugin has finished loading.
        /// </summary>
        private static void OnSceneLoaded(Scene s, LoadSceneMode m)
        {
            // The flag makes this a one-shot. The handler stays subscribed, but later scene loads
            // return here.
            if (_compatDone) return;
            _compatDone = true;
            try { TakeOverFromLongerDays(); }
            catch (Exception e) { Log.LogWarning("LongerDays compatibility step failed: " + e.Message); }
        }

        /// <summary>Removes LongerDays' own time and clock patches so only this plugin drives day speed.</summary>
        private static void TakeOverFromLongerDays()
        {
            // Nothing happens when that plugin isn't loaded.
            if (!Chainloader.PluginInfos.ContainsKey(LongerDaysGuid)) return;
            int removed = 0;
            var targets = new (Type type, string method)[]
            {
                (typeof(TimeOfDay), "MoveGlobalTime"),
                (typeof(HUDManager), "SetClock")
            };
            foreach (var (type, method) in targets)
            {
                var target = AccessTools.Method(type, method);
                if (target == null) continue;
                var info = Harmony.GetPatchInfo(target);
                // Unpatching by that plugin's Harmony id removes only its patches. Patches from
                // this plugin or others on the same method stay in place.
                if (info != null && info.Owners.Contains(LongerDaysGuid))
                {
                    _harmony.Unpatch(target, HarmonyPatchType.All, LongerDaysGuid);
                    removed++;
                }
            }
            Log.LogWarning(removed > 0
                ? $"LongerDays is installed: Dynamic Longer Days takes over day speed and clock text (removed {removed} of its patches). Its clock layout options still work."
                : "LongerDays is installed but none of its time patches were found; nothing changed.");
        }
    }

    /// <summary>Drives the network refresh and the per-frame speed changes.</summary>
    internal sealed class Runner : MonoBehaviour
    {
        private void Update()
        {
            try { Net.Update(); }
            catch (Exception e) { Plugin.Log.LogWarning("Network: " + e.Message); }

            try { MoonDifficulty.ListAllMoonsOnce(); }
            catch (Exception e) { Plugin.Log.LogDebug("Moon list: " + e.Message); }

            // On failure, Applied drops to 1, so the next MoveGlobalTime call runs at the game's
            // speed instead of the last computed one.
            try { SpeedController.Update(); }
            catch (Exception e)
            {
                SpeedController.Applied = 1f;
                Plugin.Log.LogWarning("Speed update failed, using vanilla speed this frame: " + e.Message);
            }
        }
    }
}

using System;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace DynamicLongerDays
{
    // Multiplayer speed sync. The host alone decides the time speed (its settings and effects),
    // and its value is sent to the other clients. Each client applies the received value locally,
    // so the floating clock stays smooth and no per-tick sync is needed.
    internal static class Net
    {
        private const string MsgName = "gardero.DynamicLongerDays.Speed";
        private const float  SendInterval  = 0.25f;  // host re-sends its speed this often (late joiners catch up)
        private const float  FreshSeconds  = 3.0f;   // a received speed is trusted for this long

        private static CustomMessagingManager _registered;
        private static float _nextSend;
        private static bool  _warnedNoHost;

        /// <summary>True when this game decides the time speed itself: as host, or when no
        /// network session is running.</summary>
        public static bool IsAuthority
        {
            get
            {
                var nm = NetworkManager.Singleton;
                // Without a listening NetworkManager this game is the authority, so single player
                // uses its own settings.
                return nm == null || !nm.IsListening || nm.IsServer;
            }
        }

        /// <summary>Last speed received from the host.</summary>
        public static float HostSpeed = 1f;
        private static float _hostSpeedAt = -100f;
        public static bool HostSpeedFresh => Time.realtimeSinceStartup - _hostSpeedAt < FreshSeconds;

        public static void Update()
        {
            var nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsListening || nm.CustomMessagingManager == null)
            {
                // Leaving a session clears the registration and the warning flag, so the next
                // session registers again and can warn once more.
                _registered = null;
                _warnedNoHost = false;
                return;
            }

            // A new messaging manager means a new session. The handler is registered once per
            // manager instance.
            if (!ReferenceEquals(_registered, nm.CustomMessagingManager))
            {
                _registered = nm.CustomMessagingManager;
                _registered.RegisterNamedMessageHandler(MsgName, OnSpeed);
                // -100 lies far outside FreshSeconds, so HostSpeedFresh stays false until the
                // first message of this session arrives.
                _hostSpeedAt = -100f;   // don't trust the old speed across sessions
            }

            if (nm.IsServer)
            {
                if (!DiagnosticsTelemetry.Active || Time.realtimeSinceStartup < _nextSend) return;
                _nextSend = Time.realtimeSinceStartup + SendInterval;
                // With only the host connected nothing is sent, but the send timer still advances.
                if (nm.ConnectedClientsIds.Count <= 1) return;   // solo: nobody to send to

                try
                {
                    // Four bytes hold the single float.
                    using (var writer = new FastBufferWriter(4, Allocator.Temp))
                    {
                        writer.WriteValueSafe(SpeedController.Applied);
                        // Unreliable delivery is enough because the value is re-sent every
                        // SendInterval. A lost packet is replaced within 0.25 s, well inside the 3
                        // s freshness window.
                        _registered.SendNamedMessageToAll(MsgName, writer, NetworkDelivery.Unreliable);
                    }
                }
                catch (Exception e) { Plugin.Log.LogWarning("Could not send time speed: " + e.Message); }
            }
            else if (!_warnedNoHost && DiagnosticsTelemetry.ClockHour > 0f && !HostSpeedFresh &&
                     StartOfRound.Instance != null && !StartOfRound.Instance.inShipPhase &&
                     TimeOfDay.Instance != null && TimeOfDay.Instance.currentDayTimeStarted &&
                     Time.realtimeSinceStartup - _hostSpeedAt > 15f)
            {
                // Warns once when a day is running but no speed has arrived from the host for a while.
                _warnedNoHost = true;
                Plugin.Log.LogWarning("No time speed received from the host — the host probably doesn't have Dynamic Longer Days. Using vanilla speed.");
            }
        }

        private static void OnSpeed(ulong sender, FastBufferReader reader)
        {
            try
            {
                reader.ReadValueSafe(out float s);
                // A speed that is NaN, not positive, or above 20 is dropped. The previous speed
                // and its timestamp stay unchanged.
                if (float.IsNaN(s) || s <= 0f || s > 20f) return;
                HostSpeed = s;
                _hostSpeedAt = Time.realtimeSinceStartup;
            }
            catch { }
        }
    }
}

/*
 * Host counts down to a blackout, sets a synced flag in Net.State, then counts the blackout down
 * while pointing enemies at a random player every 5 seconds. Every client's Tick compares that
 * flag with its own _applied state. Apply turns off scene lights, collects lights on player rigs,
 * and adds a glow light under each valuable. Restore undoes all of that. While applied, Tick
 * drives a three-state stutter on the player lights. HostTick does nothing until HostRoundSetup
 * has set _roundActive, and HostRoundEnd clears it again.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ChaosCarnival.Features
{
    // Random carnival blackout. Host runs the timer and syncs a flag; everyone turns
    // off their own scene lights while player-owned lights keep flickering. Enemies
    // investigate random players on a cooldown during the outage.
    public static class Blackout
    {
        /// <summary>
        /// Seconds until the next blackout; the -1 start value is never counted down, because
        /// HostRoundSetup replaces it first.
        /// </summary>
        private static float _nextTimer = -1f;
        /// <summary>
        /// Seconds left in the current blackout; zero or below while the flag is set means nobody
        /// armed it yet, and HostTick then fills it.
        /// </summary>
        private static float _endTimer;
        /// <summary>
        /// Starts at zero, so the first blackout sends enemies to investigate on its very first
        /// host tick.
        /// </summary>
        private static float _huntTimer;
        private static bool _roundActive;

        private static readonly List<Light> _disabledLights = new List<Light>();
        private static readonly List<GameObject> _lootLights = new List<GameObject>();
        private static readonly List<Light> _playerLights = new List<Light>(); // owned by player rigs — flicker, never destroy
        /// <summary>
        /// Local state, kept apart from the synced flag so each client applies and restores exactly
        /// once per change.
        /// </summary>
        private static bool _applied;
        private static readonly Color LootGlow = new Color(0.9f, 0.75f, 0.35f);

        // Player-light flicker state — random-feeling stutter, NOT a rhythmic blink.
        private static float _flickerTimer;
        private static int _flickerState; // 0 on-hold, 1 burst-flicker, 2 off-hold
        private static float _burstUntil;

        public static bool On => Plugin.Enabled && Plugin.CfgBlackout.Value;

        // ---------- HOST timer ----------

        public static void HostRoundSetup()
        {
            if (!Net.IsAuthority) return;
            _roundActive = true;
            // Test Mode gives a 30 s first wait; otherwise it is 120–180 s, and later waits use
            // the configured interval instead.
            _nextTimer = TestMode.On ? 30f : UnityEngine.Random.Range(120f, 180f); // more common
            _endTimer = 0f;
        }

        public static void HostRoundEnd()
        {
            _roundActive = false;
            // Only the authority writes the synced flag; non-hosts just drop their round flag.
            if (Net.IsAuthority && Net.State.BlackoutActive)
            {
                Net.State.BlackoutActive = false;
                Net.MarkDirty();
            }
        }

        public static void HostTick()
        {
            if (!On || !Net.IsAuthority || !_roundActive) return;

            if (Net.State.BlackoutActive)
            {
                // A blackout this timer did not start (the wheel's LIGHTS OUT) lasts the same.
                if (_endTimer <= 0f) _endTimer = Plugin.CfgBlackoutDuration.Value;
                _endTimer -= Time.deltaTime;
                _huntTimer -= Time.deltaTime;
                if (_huntTimer <= 0f)
                {
                    _huntTimer = 5f;
                    // Takes a fresh random avatar on each 5 s cycle; with no avatars the cycle
                    // still resets and nothing is called.
                    var players = Object.FindObjectsOfType<PlayerAvatar>();
                    if (players.Length > 0)
                    {
                        var target = players[UnityEngine.Random.Range(0, players.Length)];
                        try { SemiFunc.EnemyInvestigate(target.transform.position, 30f, false); }
                        catch { /* enemy API drifts — soft fail */ }
                    }
                }
                if (_endTimer <= 0f)
                {
                    Net.State.BlackoutActive = false;
                    Net.MarkDirty();
                    // Later blackouts wait the configured interval, not the random range used at
                    // round start.
                    _nextTimer = Plugin.CfgBlackoutInterval.Value;
                }
            }
            else
            {
                _nextTimer -= Time.deltaTime;
                if (_nextTimer <= 0f)
                {
                    _endTimer = Plugin.CfgBlackoutDuration.Value;
                    Net.State.BlackoutActive = true;
                    Net.MarkDirty();
                    Net.Broadcast("⚡ BLACKOUT PROTOCOL — the lights are OUT!", 5f);
                }
            }
        }

        // ---------- EVERY CLIENT: apply / restore + flicker ----------

        public static void Tick()
        {
            if (!On)
            {
                if (_applied) Restore();
                return;
            }

            // Clients act only on the flag, so a blackout started by the host or the wheel looks
            // the same here.
            bool should = Net.State.BlackoutActive;
            if (should && !_applied) Apply();
            else if (!should && _applied) Restore();

            // The flicker runs only while the blackout is applied and at least one player light
            // was found.
            if (!_applied || _playerLights.Count == 0) return;

            // Random stutter: bursts of rapid flicker and long dead waits, never a
            // steady blink rhythm.
            _flickerTimer -= Time.deltaTime;
            if (_flickerTimer > 0f) return;

            switch (_flickerState)
            {
                // About 65% of steady phases end in a burst and the rest in a short off-hold.
                // State 1 sets no timer here, so it starts on the next frame.
                case 0: // steady phase → start a burst (or go dark briefly)
                    if (UnityEngine.Random.value < 0.65f)
                    {
                        _flickerState = 1;
                        _burstUntil = Time.time + UnityEngine.Random.Range(0.25f, 1.3f);
                    }
                    else
                    {
                        _flickerState = 2;
                        _flickerTimer = UnityEngine.Random.Range(0.15f, 0.9f);
                        SetPlayerLights(false);
                    }
                    break;
                case 1: // bursting
                    // Each step leaves lights on with 55% odds for 0.03–0.16 s. A 1 s burst at
                    // about 0.1 s per step gives roughly ten random toggles before the lights
                    // return steady for 0.8–4.5 s.
                    SetPlayerLights(UnityEngine.Random.value > 0.45f);
                    _flickerTimer = UnityEngine.Random.Range(0.03f, 0.16f);
                    if (Time.time > _burstUntil)
                    {
                        _flickerState = 0;
                        SetPlayerLights(true);
                        _flickerTimer = UnityEngine.Random.Range(0.8f, 4.5f);
                    }
                    break;
                case 2: // brief full-off before the next steady phase
                    _flickerState = 0;
                    SetPlayerLights(true);
                    _flickerTimer = UnityEngine.Random.Range(0.8f, 4.5f);
                    break;
            }
        }

        private static void SetPlayerLights(bool on)
        {
            foreach (var l in _playerLights)
                if (l != null) l.enabled = on;
        }

        private static void Apply()
        {
            _applied = true;
            _disabledLights.Clear();
            _lootLights.Clear();
            try
            {
                foreach (var light in Object.FindObjectsOfType<Light>())
                {
                    if (light == null || !light.enabled) continue;
                    var go = light.gameObject;
                    // Also skips the loot-glow objects made below, since their names share this
                    // prefix.
                    if (go.name.StartsWith("ChaosCarnival")) continue;
                    if (go.name == Fx.GlowLightName) continue;
                    // Player-owned lights stay on but flicker — not just the local one,
                    // ALL body-cam and flashlight lights.
                    if (go.GetComponentInParent<PlayerAvatar>() != null
                        || go.GetComponentInParent<PlayerController>() != null
                        || go.GetComponentInParent<FlashlightController>() != null)
                    {
                        // The light stays enabled and joins the flicker list instead of being
                        // turned off.
                        _playerLights.Add(light);
                        continue;
                    }
                    // Recorded so Restore re-enables only lights this code turned off, not lights
                    // that were already off.
                    light.enabled = false;
                    _disabledLights.Add(light);
                }
                // Loot glows: each valuable gets its own light, destroyed again on Restore.
                foreach (var v in Object.FindObjectsOfType<ValuableObject>())
                {
                    var g = new GameObject("ChaosCarnival.LootGlow");
                    // Parented without keeping world position, so the glow sits at the valuable's
                    // origin and moves with it.
                    g.transform.SetParent(v.transform, false);
                    g.AddComponent<Light>().color = LootGlow;
                    _lootLights.Add(g);
                }

                Plugin.Log.LogInfo($"[Blackout] Applied: {_disabledLights.Count} lights out, " +
                                   $"{_playerLights.Count} flickering player lights.");
            }
            catch (System.Exception e) { Plugin.Log.LogError($"[Blackout] Apply failed: {e}"); }
        }

        private static void Restore()
        {
            _applied = false;
            foreach (var l in _disabledLights)
                if (l != null) l.enabled = true;
            foreach (var l in _playerLights)
                if (l != null) l.enabled = true;
            foreach (var g in _lootLights)
                if (g != null) Object.Destroy(g);
            _disabledLights.Clear();
            // Player lights end enabled and the list is emptied, so the next Apply gathers rigs
            // afresh.
            _playerLights.Clear();
            _lootLights.Clear();
            Plugin.Log.LogInfo("[Blackout] Lights restored.");
        }

        private static void Chat(string msg)
        {
            if (ChatManager.instance != null) ChatManager.instance.ForceSendMessage(msg);
        }
    }
}

using System;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace ChaosCarnival.Features
{
    /// <summary>
    /// Contraband Meltdown: one random valuable is declared contraband and
    /// melts by 2% of its starting value every second. Grab it to LOCK its
    /// value (it stops melting and you keep what it is worth). Too slow and
    /// it melts down to scrap.
    /// </summary>
    public static class Meltdown
    {
        private static readonly Color ContrabandBlue = new Color(0.25f, 0.55f, 1f);
        /// <summary>
        /// View ID the local glow was last applied for; -1 means none, which matches the "no
        /// contraband" value in Net.State.
        /// </summary>
        private static int _glowedID = -1;
        private static float _nextSpawnTimer;
        private static float _decayTimer;
        /// <summary>
        /// Start value of the current contraband, kept only on the host; the decay step and the
        /// floor are both fractions of it.
        /// </summary>
        private static float _startValue;
        private static bool _roundActive;

        public static bool On
        {
            get { return Plugin.Enabled && Plugin.CfgMeltdown.Value; }
        }

        public static void HostRoundSetup()
        {
            if (!Net.IsAuthority) return;
            // Roll the feature once for the whole round.
            _roundActive = Plugin.FeatureRoll();
            // The first declaration comes 20 s into the round in test mode and 60 to 120 s
            // otherwise; later ones use the configured interval.
            _nextSpawnTimer = TestMode.On ? 20f : UnityEngine.Random.Range(60f, 120f);
        }

        public static void HostRoundEnd()
        {
            _roundActive = false;
        }

        public static void HostTick()
        {
            if (!On || !Net.IsAuthority || !_roundActive) return;
            CarnivalState s = Net.State;

            // A locked contraband counts as finished, so the spawn countdown also runs while the
            // last one stays locked, and the next declaration replaces it.
            if (s.MeltdownViewID == -1 || s.MeltdownLocked)
            {
                // Waiting for the next contraband to be declared.
                _nextSpawnTimer -= Time.deltaTime;
                if (_nextSpawnTimer <= 0)
                {
                    _nextSpawnTimer = Plugin.CfgMeltdownInterval.Value;
                    HostDeclareContraband();
                }
                return;
            }

            // Active: decay once per second in 10-dollar steps.
            _decayTimer -= Time.deltaTime;
            if (_decayTimer > 0) return;
            // Reset the decay timer before the lookup, so a missing object is handled once instead
            // of every frame.
            _decayTimer = 1f;
            GameObject obj = Net.FindViewObject(s.MeltdownViewID);
            ValuableObject v = obj != null ? obj.GetComponent<ValuableObject>() : null;
            // The view no longer resolves to a valuable, so clearing it puts the host back into
            // the waiting branch.
            if (v == null)
            {
                Chat("[Contraband] The contraband was destroyed. Nobody wins.");
                ClearActive();
                return;
            }
            // Decay 2% of the start value per second. Floor at 5% so it never
            // melts down completely.
            float floor = Mathf.Round(_startValue * 0.05f);
            // The step is 2% of the start value but at least $10, rounded to $10, never below the
            // floor. For a $1,500 start the value goes 1470, 1440, ... down to the $80 floor (75
            // rounded to 10 gives 80, which beats the $75 floor); a $150 start goes 140, 130, ...
            float nv = Mathf.Max(floor, Mathf.Round((s.MeltdownValue - Mathf.Max(10f, _startValue * 0.02f)) / 10f) * 10f);
            s.MeltdownValue = nv;
            SetValueNetworked(v, nv);
            Net.MarkDirty();
            // Reaching the floor locks the value, so the next tick waits for a new declaration
            // instead of decaying further.
            if (nv <= floor)
            {
                Chat(string.Format("[Contraband] Melted down to scrap (${0:F0}). Too slow!", nv));
                LockActive(); // value frozen at the floor
            }
        }

        private static void HostDeclareContraband()
        {
            CarnivalState s = Net.State;
            ValuableObject[] all = UnityEngine.Object.FindObjectsOfType<ValuableObject>();
            // With no valuables in the level nothing is declared, and the spawn timer has already
            // been reset to the interval.
            if (all == null || all.Length == 0) return;
            // Try a few random candidates; prefer an unclaimed valuable.
            for (int attempt = 0; attempt < 25; attempt++)
            {
                ValuableObject pick = all[UnityEngine.Random.Range(0, all.Length)];
                PhotonView pv = pick.GetComponent<PhotonView>();
                if (pv == null) continue;
                int id = pv.ViewID;
                // Skips valuables already used by the other events, so one view never carries two
                // event states.
                if (id == s.CursedViewID || id == s.LotteryViewID || id == s.ToiletViewID || id == s.TokenViewID) continue;
                // Skip if currently grabbed.
                PhysGrabObject pg = pick.GetComponent<PhysGrabObject>();
                if (pg != null && Fx.GetField<bool>(pg, "grabbed")) continue;

                // Scale the starting value with the item's original value
                // (at least $100, plus up to +50%, max +$15,000, rounded to 10).
                float baseSize = Mathf.Max(100f, Fx.GetField<float>(pick, "dollarValueOriginal"));
                float bonus = Mathf.Min(baseSize * 0.5f, 15000f);
                _startValue = Mathf.Round((baseSize + bonus) / 10f) * 10f;
                // Decay starts one full second after declaration.
                _decayTimer = 1f;
                s.MeltdownViewID = id;
                s.MeltdownValue = _startValue;
                s.MeltdownLocked = false;
                Net.MarkDirty();
                // The shared state is set before the item's own value is pushed, so clients see
                // both in the same frame.
                SetValueNetworked(pick, _startValue);

                // Test mode: move the valuable next to the test anchor.
                if (TestMode.On && TestMode.Anchor != Vector3.zero)
                {
                    Vector3 testPos = TestMode.Anchor + Vector3.back * 1.5f + Vector3.up * 1f;
                    TestMode.Place(id, testPos, true);
                }

                Plugin.Log.LogInfo(string.Format("[Meltdown] Contraband view {0}, start ${1:F0}", id, _startValue));
                return;
            }
        }

        public static void HostOnGrab(PhysGrabObject obj, PhysGrabber grabber)
        {
            if (!On || !Net.IsAuthority) return;
            CarnivalState s = Net.State;
            // Only the first grab of an unlocked contraband counts; any later grab does nothing.
            if (s.MeltdownViewID == -1 || s.MeltdownLocked || obj == null) return;
            PhotonView pv = obj.GetComponent<PhotonView>();
            if (pv == null || pv.ViewID != s.MeltdownViewID) return;
            // Locking freezes MeltdownValue at whatever the last decay tick set it to.
            LockActive();
        }

        private static void LockActive()
        {
            Net.State.MeltdownLocked = true;
            Net.MarkDirty();
        }

        private static void ClearActive()
        {
            // -1 is the "no contraband" view ID that HostTick and the client checks test for.
            Net.State.MeltdownViewID = -1;
            Net.State.MeltdownValue = 0;
            Net.State.MeltdownLocked = false;
            Net.MarkDirty();
        }

        /// <summary>
        /// Sync a valuable's dollar value across clients the way game valuables
        /// do it: PhotonView RPC DollarValueSetRPC(float, PhotonMessageInfo).
        /// Called via RPC target All only by the host.
        /// </summary>
        private static void SetValueNetworked(ValuableObject valuable, float value)
        {
            try
            {
                PhotonView pv = valuable.GetComponent<PhotonView>();
                if (SemiFunc.IsMultiplayer() && pv != null)
                    pv.RPC("DollarValueSetRPC", RpcTarget.All, value);
                else
                    valuable.DollarValueSetRPC(value, new PhotonMessageInfo());
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[Meltdown] Value sync failed: " + ex.Message);
            }
        }

        private static string CleanName(string raw)
        {
            return (raw ?? "item").Replace("(Clone)", "").Replace("Valuable ", "").Trim();
        }

        /// <summary>
        /// Client side: glow blue (Ghost-halo style) on the current meltdown
        /// contraband whenever it changes.
        /// </summary>
        public static void Tick()
        {
            if (!On) return;
            CarnivalState s = Net.State;
            // Runs only when the contraband ID changes, so each object gets one glow call.
            if (s.MeltdownViewID == _glowedID) return;
            GameObject obj = Net.FindViewObject(s.MeltdownViewID);
            // Leaves _glowedID unchanged so the glow is tried again on later frames until the view
            // spawns on this client.
            if (obj == null && s.MeltdownViewID != -1) return; // not spawned yet
            if (obj != null)
                Fx.Glow(obj, ContrabandBlue, 0.35f, 4f, 1.2f);
            _glowedID = s.MeltdownViewID;
        }

        /// <summary>
        /// Client side extra info when looking at the contraband while active.
        /// </summary>
        public static void DecorateItemInfo(ItemAttributes attributes, ref string message)
        {
            if (!On || attributes == null) return;
            CarnivalState s = Net.State;
            if (s.MeltdownViewID == -1) return;
            PhotonView pv = attributes.GetComponent<PhotonView>();
            if (pv == null || pv.ViewID != s.MeltdownViewID) return;
            // This replaces the whole item-info message for the contraband instead of adding to
            // it.
            message = s.MeltdownLocked
                ? string.Format("Contraband — LOCKED (${0:F0})", s.MeltdownValue)
                : string.Format("Contraband — MELTING (${0:F0})", s.MeltdownValue);
        }

        private static void Chat(string msg)
        {
            Net.Broadcast(msg, 6f);
        }
    }
}

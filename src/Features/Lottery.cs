/*
 * Runs a per-round lottery on one valuable. HostRoundSetup rolls whether the feature happens and
 * picks an item whose view is not the cursed one, storing its view ID and value in Net.State.
 * HostTick keeps retrying the pick, ends the lottery when the item is gone or has been cashed out,
 * and otherwise redraws its dollar value every 1.4 s. The value is pushed through
 * SetValueNetworked. Finish sets a flag so only one closing message is broadcast per round. Tick
 * makes the chosen item glow and plays carnival music once when it is first grabbed.
 */
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Pun;
using UnityEngine;

namespace ChaosCarnival.Features
{
    /// <summary>
    /// Lottery: one random valuable's value swings between -50%..+200% of its
    /// base value (scaled by levels completed) for the whole round. Get it
    /// extracted to cash out. Host owns the roll; the value is synced through
    /// ValuableObject.DollarValueSetRPC.
    /// </summary>
    public static class Lottery
    {
        /// <summary>
        /// The value the swings are scaled from, at least 100.
        /// </summary>
        static float _baseValue;
        static float _fluctuateTimer;
        /// <summary>
        /// Set by Finish; blocks further ticks, cash-outs and the expiry message for the rest of
        /// the round.
        /// </summary>
        static bool _finished;
        /// <summary>
        /// Result of this round's single FeatureRoll; decides whether HostTick keeps retrying the
        /// pick.
        /// </summary>
        static bool _rolled;

        public static bool On => Plugin.Enabled;

        public static void HostRoundSetup()
        {
            // These resets happen before the authority check, so they apply on any caller. _rolled
            // is only written on the authority.
            _finished = false;
            _baseValue = 0f;
            _musicForID = -1;
            if (!On || !Net.IsAuthority) return;
            // Roll the feature once for the whole round; HostTick retries only the pick.
            _rolled = Plugin.FeatureRoll();
            if (_rolled) TryPickValuable();
        }

        /// <summary>Pick a random valuable that isn't the cursed item.</summary>
        static bool TryPickValuable()
        {
            var all = Object.FindObjectsOfType<ValuableObject>();
            // At least two valuables are needed, so the draw can avoid the cursed one.
            if (all == null || all.Length < 2) return false;

            // After 20 random draws that all hit the cursed item or lack a view, no pick is made
            // this call; HostTick tries again later if the round's roll passed.
            for (int attempt = 0; attempt < 20; attempt++)
            {
                var candidate = all[Random.Range(0, all.Length)];
                var pv = candidate.GetComponent<PhotonView>();
                if (pv == null || pv.ViewID == Net.State.CursedViewID) continue;

                // Floors the base at 100: an item originally worth 40 swings as if worth 100.
                _baseValue = Mathf.Max(100f, candidate.GetField<float>("dollarValueOriginal"));
                Net.State.LotteryViewID = pv.ViewID;
                Net.State.LotteryValue = _baseValue;
                Net.MarkDirty();
                Plugin.Log.LogInfo($"[Lottery] Picked \"{candidate.name}\" (view {pv.ViewID}), base ${_baseValue:F0}");
                return true;
            }
            return false;
        }

        /// <summary>Host tick: fluctuate value; settle on cash-out.</summary>
        public static void HostTick()
        {
            if (!On || !Net.IsAuthority || _finished) return;
            // No item picked yet: retry only if this round's roll passed.
            if (Net.State.LotteryViewID == -1)
            {
                if (_rolled) TryPickValuable();
                return;
            }

            var go = Net.FindViewObject(Net.State.LotteryViewID);
            if (go == null)
            {
                // The view object is gone, so the lottery ends with a "destroyed" message.
                Finish("[Lottery] Item destroyed!");
                return;
            }

            bool inHaulList = false;
            var hauled = RoundDirector.instance ? RoundDirector.instance.GetField<List<GameObject>>("dollarHaulList") : null;
            if (hauled != null) inHaulList = hauled.Contains(go);

            bool extractionDone = false;
            foreach (var ext in Object.FindObjectsOfType<ExtractionPoint>())
            {
                var st = ext.GetField<ExtractionPoint.State>("currentState");
                // Cash-out needs the item in the haul list and an extraction point in Complete,
                // Cart or Win; being hauled alone is not enough.
                extractionDone |= st == ExtractionPoint.State.Complete || st == ExtractionPoint.State.Cart || st == ExtractionPoint.State.Win;
            }

            if (inHaulList && extractionDone)
            {
                float v = Net.State.LotteryValue;
                // A negative value puts the sign before the dollar sign: -230 shows as "-$230".
                string msg = v >= 0 ? $"${v:F0}" : $"-${-v:F0}";
                Finish("[Lottery] Cashed out: " + msg + "!");
                return;
            }

            // Redraws every 1.4 s rather than every frame.
            _fluctuateTimer -= Time.deltaTime;
            if (_fluctuateTimer > 0f) return;
            _fluctuateTimer = 1.4f;

            var valuable = go.GetComponent<ValuableObject>();
            if (valuable == null) return;

            // The multiplier is 1 plus levels completed. With base 500 and 2 levels done, the
            // bonus is 3 and the range is -750..3000. A draw of 1234.5 snaps to 1230.
            int levelBonus = 1 + (RunManager.instance ? RunManager.instance.levelsCompleted : 0);
            float minOffset = -0.5f * _baseValue * levelBonus;
            float maxOffset =  2.0f * _baseValue * levelBonus;
            float newValue = Random.Range(minOffset, maxOffset);
            newValue = Mathf.Round(newValue / 10f) * 10f;   // snap to $10

            SetValueNetworked(valuable, newValue);
            // The shared value is updated even if the sync call failed and only logged.
            Net.State.LotteryValue = newValue;
            Net.MarkDirty();
        }

        /// <summary>Host path for the final cashout (extraction done + still hauled).</summary>
        public static void HostOnExtractionCashout()
        {
            // Needs only the item to be in the haul list; the extraction-point state is not
            // checked here.
            if (!On || !Net.IsAuthority || _finished) return;
            if (Net.State.LotteryViewID == -1) return;
            var go = Net.FindViewObject(Net.State.LotteryViewID);
            if (go == null) return;

            bool inHaulList = false;
            var hauled = RoundDirector.instance ? RoundDirector.instance.GetField<List<GameObject>>("dollarHaulList") : null;
            if (hauled != null) inHaulList = hauled.Contains(go);
            if (!inHaulList) return;

            float v = Net.State.LotteryValue;
            string msg = v >= 0 ? $"${v:F0}" : $"-${-v:F0}";
            Finish("[Lottery] Cashed out: " + msg + "!");
        }

        /// <summary>Host: round ended without a payout.</summary>
        public static void HostRoundEnd()
        {
            // Unlike the other host methods, this one does not check On.
            if (!Net.IsAuthority || _finished || Net.State.LotteryViewID == -1) return;

            float v = Net.State.LotteryValue;
            string msg = v >= 0 ? $"${v:F0}" : $"-${-v:F0}";
            Finish("[Lottery] Expired: " + msg + ".");
        }

        static void Finish(string message)
        {
            _finished = true;
            Net.Broadcast(message, 6f);
        }

        /// <summary>
        /// In multiplayer with a PhotonView, the value goes out as an RPC to all clients including
        /// this one. Otherwise the method is called locally with a default message info.
        /// </summary>
        static void SetValueNetworked(ValuableObject valuable, float value)
        {
            try
            {
                var pv = valuable.GetComponent<PhotonView>();
                if (SemiFunc.IsMultiplayer() && pv != null)
                    pv.RPC("DollarValueSetRPC", RpcTarget.All, value);
                else
                    valuable.DollarValueSetRPC(value, default);
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogWarning($"[Lottery] Value sync failed: {ex.Message}");
            }
        }

        public static void Tick()
        {
            if (!On) return;

            var st = Net.State;
            // The glow is applied once per view ID. If the object is not found yet, _glowedID
            // stays unchanged and the lookup retries next frame. A change back to -1 is recorded
            // without a glow.
            if (st.LotteryViewID != _glowedID)
            {
                var go = Net.FindViewObject(st.LotteryViewID);
                if (go != null || st.LotteryViewID == -1)
                {
                    if (go != null) Fx.Glow(go, LotteryYellow, 0.35f, 4f, 1.2f);
                    _glowedID = st.LotteryViewID;
                }
            }

            RenderCarnivalMusic();
        }

        /// <summary>
        /// Plays the first carnival clip once per lottery item. It waits until a player holds the
        /// item or its "grabbed" field is true, and does nothing if there are no carnival sounds.
        /// </summary>
        static void RenderCarnivalMusic()
        {
            var st = Net.State;
            if (st.LotteryViewID == -1 || _musicForID == st.LotteryViewID) return;

            var go = Net.FindViewObject(st.LotteryViewID);
            if (go == null || SoundBank.Carnival.Count == 0) return;

            var grabObject = go.GetComponent<PhysGrabObject>();
            if (grabObject == null) return;

            bool grabbed = (grabObject.playerGrabbing != null && grabObject.playerGrabbing.Count > 0) ||
                           grabObject.GetField<bool>("grabbed");
            if (!grabbed) return;

            _musicForID = st.LotteryViewID;
            // The audio object is a child of the item, with spatialBlend 0 so it plays
            // non-positional. It is destroyed half a second after the clip ends.
            var musicRoot = new GameObject("ChaosCarnival.CarnivalMusic");
            musicRoot.transform.SetParent(go.transform, false);
            _music = musicRoot.AddComponent<AudioSource>();
            _music.clip = SoundBank.Carnival[0];
            _music.loop = false;
            _music.spatialBlend = 0f;
            _music.volume = 1f;
            _music.Play();
            Object.Destroy(musicRoot, _music.clip.length + 0.5f);
        }

        static AudioSource _music;

        /// <summary>
        /// For the lottery item only, replaces the info message with the current signed amount, for
        /// example "Lottery Amount (-$230)" for -230.
        /// </summary>
        public static void DecorateItemInfo(ItemAttributes attributes, ref string message)
        {
            if (!On || attributes == null) return;
            if (Net.State.LotteryViewID == -1) return;
            var pv = attributes.GetComponent<PhotonView>();
            if (pv == null || pv.ViewID != Net.State.LotteryViewID) return;

            float v = Net.State.LotteryValue;
            message = v >= 0
                ? string.Format("Lottery Amount (${0:F0})", v)
                : string.Format("Lottery Amount (-${0:F0})", -v);
        }

        static readonly Color LotteryYellow = new Color(1f, 0.85f, 0.1f);

        static int _glowedID = -1;
        /// <summary>
        /// Reset to -1 by HostRoundSetup so the music can play again for the next round's item.
        /// </summary>
        static int _musicForID = -1;
    }
}

using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Pun;
using UnityEngine;

namespace ChaosCarnival.Features
{
    /// <summary>
    /// The Barker's Roulette. A living chaos machine. A token spawns in the
    /// level, the crew grabs it, and when the haul is banked the wheel SPINS — a network-
    /// synced 8.5 second suspense — then resolves into one of its nastiest surprises.
    /// Also hosts the outbreaks and the carnival sacrifice.
    /// Host owns ALL randomness and all world changes; everything else is presentation.
    /// </summary>
    public static class Roulette
    {
        private static readonly Color TokenGold = new Color(1f, 0.85f, 0.15f);

        // host state
        private static float _roundStartTime;
        private static float _tokenSpawnTimer;

        // affected
        private static int _glowedTokenID  = -1;
        private static string _lastTokenHolder = "Someone";

        // pending spin
        private static bool  _spinPending;
        private static float _spinTimer;
        private static float _pendingHaulValue;

        private static bool _inited;

        // sacrifice
        private static float  _sacrificeTimer;
        private static int    _sacrificeViewID = -1;
        private static string _sacrificeName   = "Someone";

        public static bool On
        {
            get { return Plugin.Enabled && Plugin.CfgRoulette.Value; }
        }

        static Roulette()
        {
            Init();
        }

        public static void Init()
        {
            if (_inited) return;
            _inited = true;

            Net.OnPing += (type, pos) =>
            {
                // type 1 = roulette spin kicked off
                if (type == 1)
                {
                    Hud.StartSpin(8.4f);

                    if (SoundBank.Roulette.Count > 0)
                    {
                        GameObject spinGo = new GameObject("ChaosCarnival.RouletteSpin");
                        AudioSource src = spinGo.AddComponent<AudioSource>();
                        src.clip = SoundBank.Roulette[0];
                        src.spatialBlend = 0f;
                        src.volume = 0.95f;
                        src.Play();
                        UnityEngine.Object.Destroy(spinGo, src.clip.length + 0.5f);
                    }
                }
            };
        }

        // ---------------------------------------------------------- token grab (host)
        public static void HostOnGrab(PhysGrabObject obj, PhysGrabber grabber)
        {
            if (!Net.IsAuthority || obj == null || grabber?.playerAvatar == null) return;
            // -1 means no token is live, so grabs of ordinary valuables are ignored here.
            if (Net.State.TokenViewID == -1) return;
            PhotonView objView = obj.GetComponent<PhotonView>();
            if (objView == null || objView.ViewID != Net.State.TokenViewID) return;

            // Wake the rigidbody so a kinematic token behaves as a normal tradeable.
            Rigidbody rb = obj.GetComponent<Rigidbody>() ?? obj.GetComponentInChildren<Rigidbody>();
            // The token is spawned kinematic. The first grab makes it physical so it can be
            // carried and thrown like other loot.
            if (rb != null && rb.isKinematic) rb.isKinematic = false;

            string name = Fx.GetField<string>(grabber.playerAvatar, "playerName") ?? "Someone";
            // The announcement is made only on the first grab of the round. Later grabs just
            // record the new holder, who is named when the spin starts.
            if (_lastTokenHolder == "Someone")
                Net.Broadcast($"{name} found the Barker's Token... feeling lucky?!", 6f);
            _lastTokenHolder = name;
        }

        // ---------------------------------------------------------- round lifecycle (host)
        public static void HostRoundSetup()
        {
            _roundStartTime = Time.time;
            // 20% by default (was 35%): a Barker's Token on every shift made the roulette
            // inevitable, and in a bad run the spin is what blows the haul. Rarer makes it a
            // treat instead of a tax. The test rounds still always pull a token.
            _tokenSpawnTimer = (TestMode.On || UnityEngine.Random.value <= 0.20f) ? 6.0f : -1f;
            _spinPending = false;
            _lastTokenHolder = "Someone";
            _sacrificeViewID = -1;
            _sacrificeTimer = 0f;
            _outbreakHostTimer = 0f;
            if (Net.State != null) Net.State.RouletteOutbreak = 0;
        }

        // ---------------------------------------------------------- host tick
        public static void HostTick()
        {
            if (!On || !Net.IsAuthority) return;

            TickPendingSpin();
            HostTickSacrifice();
            HostTickOutbreak();

            // Token spawn
            if (_tokenSpawnTimer <= 0f) return;
            _tokenSpawnTimer -= Time.deltaTime;
            if (_tokenSpawnTimer > 0f) return;
            // A large negative value parks the timer, so this spawn attempt runs only once per
            // round. Only the null-avatar path re-arms it, with a 2 second retry.
            _tokenSpawnTimer = -999f;

            try
            {
                PlayerAvatar local = PlayerAvatar.instance;
                // A missing local avatar means the level is not ready yet, so the spawn is retried
                // after 2 seconds.
                if (local == null) { _tokenSpawnTimer = 2f; return; }

                // Pick a real spawnable valuable from REPOLib's internal valuable registry.
                // Hardcoding an internal Assets asset path made this silently dead on
                // any install that didn't resolve it; the registry always has entries.
                PrefabRef chosenPrefab = null;
                foreach (var valuable in REPOLib.Modules.Valuables.AllValuables)
                {
                    if (valuable != null && valuable.Prefab != null) { chosenPrefab = valuable; break; }
                }
                // If the registry has no usable prefab, the timer stays parked and this round gets
                // no token.
                if (chosenPrefab == null) return;

                // Spawn near an existing valuable so it's reachable
                ValuableObject[] valuables = UnityEngine.Object.FindObjectsOfType<ValuableObject>();
                Vector3 spawnPos;
                if (valuables.Length > 0)
                {
                    ValuableObject target = valuables[UnityEngine.Random.Range(0, valuables.Length)];
                    spawnPos = target.transform.position + Vector3.up * 0.5f;
                }
                else
                {
                    spawnPos = local.transform.position + local.transform.forward * 1.5f + Vector3.up * 0.8f;
                }

                // Use REPOLib to spawn the valuable
                GameObject spawned = REPOLib.Modules.Valuables.SpawnValuable(chosenPrefab, spawnPos, Quaternion.identity);
                if (spawned == null) return;

                ValuableObject vObj = spawned.GetComponent<ValuableObject>();
                PhotonView pv = spawned.GetComponent<PhotonView>();
                if (vObj != null && pv != null)
                {
                    // Kinematic so fling packets can't move it off-pos and then get replayed.
                    Rigidbody rb = spawned.GetComponent<Rigidbody>() ?? spawned.GetComponentInChildren<Rigidbody>();
                    if (rb != null)
                    {
                        rb.position = spawnPos;
                        rb.velocity = Vector3.zero;
                        rb.angularVelocity = Vector3.zero;
                        rb.isKinematic = true;
                    }

                    // Handle multiplayer value-set routing correctly
                    if (SemiFunc.IsMultiplayer())
                    {
                        // A token value of 1 keeps the token itself from adding to the haul. In
                        // multiplayer it goes through the RPC so every client agrees on the value.
                        pv.RPC("DollarValueSetRPC", RpcTarget.All, 1f);
                    }
                    else
                    {
                        // In single player there is no Photon room, so the method is called
                        // directly with an empty message info.
                        vObj.DollarValueSetRPC(1f, new PhotonMessageInfo());
                    }

                    // Publishing the view ID is what enables the grab, extraction, glow and
                    // item-info checks for this object.
                    Net.State.TokenViewID = pv.ViewID;
                    Net.MarkDirty();

                    // Announce the token
                    Chat("[The Barker] Psst. See my golden token? Toss it in with your haul... and the wheel shall spin. Or don't. Coward.");
                    Plugin.Log.LogInfo($"[Roulette] Barker token spawned (view {pv.ViewID}).");
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"[Roulette] Token spawn failed: {e.Message}");
            }
        }

        // ---------------------------------------------------------- client tick (presentation)
        public static void Tick()
        {
            // Outbreaks run whenever the mod is enabled, even with the roulette toggled off, so an
            // outbreak that is already synced still plays out.
            if (Plugin.Enabled) TickLocalOutbreak();   // coordinated outbreaks (flag-gated inside)
            if (!On) return;

            int tokenView = Net.State.TokenViewID;
            // The glow is applied once per token ID, so it is not replayed every frame on the same
            // object.
            if (tokenView == _glowedTokenID) return;

            GameObject tokenGO = Net.FindViewObject(tokenView);
            if (tokenGO != null || tokenView == -1)
            {
                if (tokenGO != null)
                    Fx.Glow(tokenGO, TokenGold, 2.2f, 4f, 2.5f);
                // The remembered ID is updated once the glow has been applied, or once the token
                // ID is -1. While a spawned token's object has not been found yet, the ID stays
                // stale, so the lookup and glow are retried every frame until the object appears.
                _glowedTokenID = tokenView;
                // Don't update _glowedTokenID until visual is applied — allows retry next frame
                // BUT only if the object isn't simply missing (e.g. token went home)
            }
        }

        // ---------------------------------------------------------- token extracted (host)
        public static void HostOnTokenExtracted()
        {
            if (!On || !Net.IsAuthority) return;
            if (Net.State.TokenViewID == -1) return;

            // Capture haul value
            int haul = RoundDirector.instance != null
                ? Fx.GetField<int>(RoundDirector.instance, "currentHaul")
                : 0;
            // The floor of 5000 means a small or empty haul still has something to multiply: a
            // 1200 haul is treated as 5000, so a x2 roll adds 5000 and a bankrupt roll subtracts
            // 5000 from currentHaul, stopping at 0.
            _pendingHaulValue = Mathf.Max(5000f, haul);

            // Clear the token from the board
            Net.State.TokenViewID = -1;
            Net.MarkDirty();

            Net.Broadcast(
                $"{_lastTokenHolder ?? "Someone"} has engaged ROULETTE MODE!",
                8f
            );

            // Signal clients that spin is about to happen (client starts visual wheel)
            Net.SendPing(1, Vector3.zero);

            _spinPending = true;
            // The host waits 8.5 seconds, while clients animate the wheel for 8.4, so the wheel
            // visibly finishes before the outcome message arrives.
            _spinTimer = 8.5f;
        }

        public static void HostOnExtraction()
        {
            // Alternative path: token embedded in normal extraction flow
            if (!On || !Net.IsAuthority) return;
            // This guard is what stops the extraction path from starting a second spin after the
            // token has already been consumed.
            if (Net.State.TokenViewID == -1) return; // already consumed
            // Only a token in the haul being extracted spins the wheel.
            List<GameObject> haul = Fx.GetField<List<GameObject>>(RoundDirector.instance, "dollarHaulList");
            if (haul == null || !haul.Contains(Net.FindViewObject(Net.State.TokenViewID))) return;
            HostOnTokenExtracted();
        }

        // ---------------------------------------------------------- spin resolution (host)
        private static void TickPendingSpin()
        {
            if (!_spinPending) return;
            _spinTimer -= Time.deltaTime;
            if (_spinTimer > 0f) return;

            _spinPending = false;
            ResolveSpin();
        }

        private static void ResolveSpin()
        {
            try
            {
                // The thresholds are cumulative upper bounds on one roll in [0,1). Each bucket is
                // the gap from the previous bound, and the buckets sum to 100%. Changing one
                // weight means shifting every bound after it.
                float roll = UnityEngine.Random.value;

                // Weighted outcome table (14 outcomes incl. the outbreaks):
                // 10% jackpot x2, 11% big x1.5, 10% nothing, 12% tax x0.75,
                // 7% bust x0.5, 7% nap, 7% healing, 5% bankrupt, 5% sacrifice,
                // 6% bubble outbreak, 5% rain, 6% blackout, 4% grave robber,
                // 5% jitter outbreak
                if (roll < 0.10f)
                    AdjustHaul(2.0f, "JACKPOT!! The haul pays DOUBLE");
                else if (roll < 0.21f)
                    AdjustHaul(1.5f, "Winner! The haul pays x1.5");
                else if (roll < 0.31f)
                    Net.Broadcast("The wheel lands on... nothing. The house smiles.", 5f);
                else if (roll < 0.43f)
                    AdjustHaul(0.75f, "Carnival tax. The haul pays x0.75");
                else if (roll < 0.50f)
                    AdjustHaul(0.5f, "BUST. Half the haul evaporates");
                else if (roll < 0.57f)
                    MonsterNap();
                else if (roll < 0.64f)
                    HealingWave();
                else if (roll < 0.69f)
                    Bankrupt();
                else if (roll < 0.74f)
                    Sacrifice();
                else if (roll < 0.80f)
                    StartOutbreak(1);                  // BUBBLE GUTS
                else if (roll < 0.85f)
                    GoldenRain();
                else if (roll < 0.91f)
                    LightsOut();
                else if (roll < 0.95f)
                    GraveRobber();
                else
                    StartOutbreak(2);                  // JITTER
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"[Roulette] Spin resolve failed: {e}");
            }
        }

        private static void AdjustHaul(float mult, string message)
        {
            // DELTA-based, never a full re-set: at spin time some items are
            // already banked into the bank-owned haul.
            int delta = Mathf.RoundToInt(_pendingHaulValue * (mult - 1f));
            if (RoundDirector.instance != null && delta != 0)
            {
                int cur = Fx.GetField<int>(RoundDirector.instance, "currentHaul");
                Fx.SetField(RoundDirector.instance, "currentHaul", Mathf.Max(0, cur + delta));
            }

            // The sign and the magnitude are printed separately so a negative delta shows as
            // "-$2000" rather than "$-2000".
            Net.Broadcast($"{message} ({(delta >= 0 ? "+" : "-")}${Mathf.Abs(delta)})!", 6f);
            Plugin.Log.LogInfo($"[Roulette] Resolved x{mult}: delta ${delta} on ${_pendingHaulValue:F0} haul.");
        }

        private static void ApplyHaulMultiplier(float mult, string message)
        {
            List<GameObject> haul = RoundDirector.instance != null
                ? Fx.GetField<List<GameObject>>(RoundDirector.instance, "dollarHaulList")
                : null;

            if (haul == null || haul.Count == 0)
            {
                Chat($"{message} (haul empty)");
                return;
            }

            float adjustment = 0f;
            foreach (GameObject item in haul)
            {
                if (item == null) continue;
                ValuableObject vObj = item.GetComponent<ValuableObject>();
                if (vObj == null) continue;

                float cur = Fx.GetField<float>(vObj, "dollarValueCurrent");
                // Each value is rounded to whole dollars, and the haul total is then adjusted by
                // the summed difference. This keeps the total matching the per-item values that
                // were sent.
                float newVal = Mathf.Round(cur * mult);
                adjustment += (newVal - cur);

                PhotonView pv = vObj.GetComponent<PhotonView>();
                if (SemiFunc.IsMultiplayer() && pv != null)
                    pv.RPC("DollarValueSetRPC", RpcTarget.All, newVal);
                else
                    vObj.DollarValueSetRPC(newVal, new PhotonMessageInfo());
            }

            // Adjustments under half a dollar would round to zero, so the write is skipped.
            if (RoundDirector.instance != null && Mathf.Abs(adjustment) > 0.5f)
            {
                int cur = Fx.GetField<int>(RoundDirector.instance, "currentHaul");
                Fx.SetField(RoundDirector.instance, "currentHaul", cur + Mathf.RoundToInt(adjustment));
            }

            Chat(message);
            Plugin.Log.LogInfo($"[Roulette] Haul x{mult} (delta ${adjustment:F0}, {haul.Count} items).");
        }

        private static void MonsterNap()
        {
            int count = 0;
            Enemy[] enemies = UnityEngine.Object.FindObjectsOfType<Enemy>();
            foreach (Enemy e in enemies)
            {
                if (e == null) continue;
                // Each freeze is isolated, so one failing enemy does not stop the rest. The count
                // covers only the freezes that succeeded.
                try { e.Freeze(30f); count++; } catch { }
            }
            Net.Broadcast($"MONSTER NAP! Every creature sleeps for 30 seconds. ({count} down)", 6f);
        }

        private static void HealingWave()
        {
            PlayerAvatar[] avatars = UnityEngine.Object.FindObjectsOfType<PlayerAvatar>();
            foreach (PlayerAvatar av in avatars)
            {
                try
                {
                    if (av == null) continue;
                    PlayerHealth ph = av.playerHealth;
                    if (ph != null)
                        ph.HealOther(100, true);
                }
                catch { }
            }
            Net.Broadcast("HEALING WAVE! The carnival loves you. Everyone patched up.", 6f);
        }

        private static void Bankrupt()
        {
            // We zero it here on the host so the extraction reads $0
            AdjustHaul(0f, "BANKRUPT! The house takes EVERYTHING");
        }

        private static void Sacrifice()
        {
            // Collect alive players
            PlayerAvatar[] avatars = UnityEngine.Object.FindObjectsOfType<PlayerAvatar>();
            List<PlayerAvatar> alive = new List<PlayerAvatar>();
            foreach (PlayerAvatar av in avatars)
            {
                if (av == null) continue;
                // A player without a health component counts as dead and is never picked.
                int hp = av.playerHealth != null ? Fx.GetField<int>(av.playerHealth, "health") : 0;
                if (hp > 0) alive.Add(av);
            }

            if (alive.Count == 0)
            {
                Net.Broadcast("The House demanded a sacrifice... but found no one alive to take.", 6f);
                return;
            }

            PlayerAvatar victim = alive[UnityEngine.Random.Range(0, alive.Count)];
            PhotonView pv = victim.GetComponent<PhotonView>();
            // A victim without a PhotonView gets -1, which means the sacrifice never ticks and
            // never pays out. Only the announcement happens.
            _sacrificeViewID = pv != null ? pv.ViewID : -1;
            _sacrificeName   = Fx.GetField<string>(victim, "playerName") ?? "Someone";
            // The timer must be set together with the view ID. HostTickSacrifice starts counting
            // down on the next host tick.
            _sacrificeTimer  = 15f;

            Net.Broadcast(
                $"THE HOUSE DEMANDS A SACRIFICE! {_sacrificeName} self-destructs in 15 seconds. Their death pays out $20,000!",
                8f
            );
        }

        private static void HostTickSacrifice()
        {
            if (_sacrificeViewID == -1) return;

            _sacrificeTimer -= Time.deltaTime;

            PlayerAvatar av = Net.FindAvatar(_sacrificeViewID);
            // If the victim's avatar can no longer be found, for example after they leave, the
            // sacrifice is dropped with no payout.
            if (av == null) { _sacrificeViewID = -1; return; }

            int hp = av.playerHealth != null ? Fx.GetField<int>(av.playerHealth, "health") : 0;

            // Victim died (by any means) before timer → payout still granted
            if (hp <= 0)
            {
                PayoutSacrifice(died: true);
                return;
            }

            if (_sacrificeTimer <= 0f)
            {
                // Force kill
                try
                {
                    if (av.playerHealth != null)
                        av.playerHealth.Hurt(999);
                }
                catch { }
                PayoutSacrifice(died: true);
            }
        }

        private static void PayoutSacrifice(bool died)
        {
            // The state is cleared first, so the payout cannot repeat on the next tick even if a
            // later step throws.
            _sacrificeViewID = -1;
            _sacrificeTimer  = 0f;

            if (!died) return;

            // Add $20,000 to haul
            if (RoundDirector.instance != null)
            {
                int cur = Fx.GetField<int>(RoundDirector.instance, "currentHaul");
                Fx.SetField(RoundDirector.instance, "currentHaul", cur + 20000);
            }

            Net.Broadcast(
                $"{_sacrificeName} paid the ultimate price! The House cashes in +$20,000.",
                7f
            );
        }

        // ---------------------------------------------------------- outbreaks
        private static float _outbreakFartTimer;   // client: seconds until next distorted SFX
        private static float _outbreakJitterTimer; // client: seconds until next random nudge
        private static float _outbreakHostTimer;   // host: remaining shift time on the outbreak
        private static GameObject _outbreakFartGO;

        private static void StartOutbreak(int kind)
        {
            Net.State.RouletteOutbreak = kind;
            // Bubble Guts lasts 12 seconds and Jitter lasts 10, counted on the host. Clients react
            // only to the synced kind and never time it themselves.
            _outbreakHostTimer = kind == 1 ? 12f : 10f;
            Net.MarkDirty();
            if (kind == 1)
                Net.Broadcast("BUBBLE GUTS OUTBREAK! The whole crew is ripping ass!", 7f);
            else
                Net.Broadcast("JITTER OUTBREAK! Everyone's legs stop taking orders!", 7f);
        }

        private static void HostTickOutbreak()
        {
            // Outbreak state lives in the synced Net.State, so clearing it here and marking it
            // dirty ends the effect on every client.
            if (Net.State.RouletteOutbreak == 0) return;
            _outbreakHostTimer -= Time.deltaTime;
            if (_outbreakHostTimer <= 0f)
            {
                Net.State.RouletteOutbreak = 0;
                Net.MarkDirty();
            }
        }

        // ---------------------------------------------------------- other wheel outcomes (host)
        private static void GoldenRain()
        {
            try
            {
                IReadOnlyList<PrefabRef> pool = REPOLib.Modules.Valuables.AllValuables;
                if (pool == null || pool.Count == 0)
                {
                    Net.Broadcast("Golden Rain fizzled — the carnival is out of prizes.", 5f);
                    return;
                }

                List<PlayerAvatar> players = new List<PlayerAvatar>();
                foreach (PlayerAvatar av in UnityEngine.Object.FindObjectsOfType<PlayerAvatar>())
                {
                    if (av != null) players.Add(av);
                }

                int dropped = 0;
                for (int i = 0; i < 4; i++)
                {
                    // The four draws are independent, so the same prefab and the same player may
                    // be picked more than once. With no players, the drops fall around the world
                    // origin.
                    PrefabRef prefab = pool[UnityEngine.Random.Range(0, pool.Count)];
                    Vector3 origin = players.Count > 0
                        ? players[UnityEngine.Random.Range(0, players.Count)].transform.position
                        : Vector3.zero;
                    Vector3 dropPos = origin + new Vector3(UnityEngine.Random.Range(-2f, 2f), 1.5f, UnityEngine.Random.Range(-2f, 2f));
                    // Only successful spawns are counted, so the announced number can be below 4.
                    if (REPOLib.Modules.Valuables.SpawnValuable(prefab, dropPos, Quaternion.identity) != null)
                        dropped++;
                }

                Net.Broadcast($"GOLDEN RAIN! {dropped} fresh valuables rain down on the crew!", 7f);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"[Roulette] Golden Rain failed: {e}");
                Net.Broadcast("Golden Rain sputtered out.", 5f);
            }
        }

        private static void LightsOut()
        {
            // The blackout flag is never cleared here: Blackout.HostTick ends it after
            // DurationSeconds, like a scheduled blackout.
            Net.State.BlackoutActive = true;
            Net.MarkDirty();
            Net.Broadcast("LIGHTS OUT! The carnival cuts the power. Loot glows; something hunts.", 7f);
        }

        private static void GraveRobber()
        {
            int revived = 0;
            foreach (PlayerDeathHead head in UnityEngine.Object.FindObjectsOfType<PlayerDeathHead>())
            {
                if (head == null || head.playerAvatar == null) continue;
                try
                {
                    PlayerAvatar av = head.playerAvatar;
                    // Each revive is isolated, so one failure does not block the others. Only
                    // revives that complete without throwing are counted.
                    av.Revive(false);
                    if (av.playerHealth != null)
                        av.playerHealth.HealOther(100, true);
                    revived++;
                }
                catch { }
            }
            Net.Broadcast($"GRAVE ROBBER! The carnival drags {revived} fallen crew back to life!", 7f);
        }

        /// <summary>
        /// Local side of the outbreaks. Bubble Guts: the LOCAL player farts on a jittered
        /// cooldown, optionally pitched down with vibrato through the mic. Jitter: the local
        /// body drifts, the camera trembles and random speed bursts kick in.
        /// </summary>
        private static void TickLocalOutbreak()
        {
            int kind = Net.State.RouletteOutbreak;
            if (kind == 0) return;

            PlayerAvatar self = PlayerAvatar.instance;
            if (self == null) return;

            if (kind == 1)
            {
                // The burst rides a tiny per-client GameObject; the vibrato stays behind CfgVoiceVibrato.
                if (_outbreakFartGO != null) return;          // a burst is still playing
                _outbreakFartTimer -= Time.deltaTime;
                if (_outbreakFartTimer > 0f) return;

                AudioClip clip = SoundBank.RandomFart();
                if (clip == null) return;
                // A clip reporting zero length falls back to 2 seconds, so the cooldown and the
                // destroy delay never collapse to zero.
                float clipLen = clip.length > 0f ? clip.length : 2f;
                _outbreakFartTimer = clipLen + UnityEngine.Random.Range(1.5f, 3.5f);  // cooldown

                PlayerVoiceChat voice = Fx.GetField<PlayerVoiceChat>(self, "voiceChat");
                Transform anchor = voice != null ? voice.transform : self.transform;
                _outbreakFartGO = new GameObject("ChaosCarnival.OutbreakFart");
                _outbreakFartGO.transform.SetParent(anchor, false);
                AudioSource src = _outbreakFartGO.AddComponent<AudioSource>();
                src.clip = clip;
                src.spatialBlend = 0f;                                 // 2D — loudest at self
                src.pitch = UnityEngine.Random.Range(0.9f, 1.15f);
                src.volume = UnityEngine.Random.Range(0.85f, 1.1f);
                src.Play();
                UnityEngine.Object.Destroy(_outbreakFartGO, clipLen + 0.2f);
                if (Plugin.CfgVoiceVibrato.Value && voice != null)
                {
                    // The pitch override is stretched by the playback pitch, so it spans the
                    // clip's actual play time. At pitch 0.9, a 1 second clip lasts about 1.11
                    // seconds.
                    try { voice.OverridePitch(0.72f, 0.06f, 0.15f, clipLen / src.pitch, 0.16f, 26f); }
                    catch { }
                }
            }
            else if (kind == 2)
            {
                // Jitter: spastic drift, camera tremor and random speed bursts on the local body.
                PlayerController pc = PlayerController.instance;
                if (pc == null) return;

                // Continuous small force every tick — spastic drift
                if (pc.rb != null)
                {
                    Vector2 rnd = UnityEngine.Random.insideUnitCircle;
                    // This is applied every frame as a velocity change, so the drift depends on
                    // frame rate. At 60 fps it adds up to roughly 13 units per second of random
                    // push.
                    pc.rb.AddForce(new Vector3(rnd.x, UnityEngine.Random.Range(-0.05f, 0.2f), rnd.y) * 0.22f, ForceMode.VelocityChange);
                }

                // Camera tremor
                GameDirector gd = GameDirector.instance;
                if (gd != null)
                {
                    CameraShake cs = gd.CameraShake;
                    if (cs != null)
                        cs.Shake(1.1f, 0.1f);
                }

                _outbreakJitterTimer -= Time.deltaTime;
                if (_outbreakJitterTimer > 0f) return;
                // Speed bursts fire every 0.9–2.2 seconds. The drift and the camera shake above
                // run every frame regardless.
                _outbreakJitterTimer = UnityEngine.Random.Range(0.9f, 2.2f);   // burst cooldown

                // Random speed burst + random forward nudge
                pc.OverrideSpeed(UnityEngine.Random.Range(0.3f, 2.2f), 0.7f);
                if (pc.rb != null)
                {
                    Vector2 rnd = UnityEngine.Random.insideUnitCircle.normalized;
                    pc.rb.AddForce(new Vector3(rnd.x, 0.2f, rnd.y) * UnityEngine.Random.Range(2.5f, 4.5f), ForceMode.VelocityChange);
                }
            }
        }

        // ---------------------------------------------------------- item info (client)
        public static void DecorateItemInfo(ItemAttributes attributes, ref string message)
        {
            if (!On || attributes == null) return;
            if (Net.State.TokenViewID == -1) return;

            PhotonView pv = attributes.GetComponent<PhotonView>();
            // Only the exact live token gets the label. Other items of the same prefab keep their
            // normal info.
            if (pv == null || pv.ViewID != Net.State.TokenViewID) return;

            // We show the Barker's Token info regardless when it's attached
            message = "Barker's Golden Token (Roulette)";
        }

        // ---------------------------------------------------------- chat helper
        private static void Chat(string msg)
        {
            Net.Broadcast(msg, 6f);
        }
    }
}

/*
 * Runs the cursed-valuable feature: the host picks one valuable per level, rolls a curse for it
 * and writes the choice into the shared Net.State, and every client reads that state each tick to
 * draw glows and apply the curse. HostRoundSetup resets the round and rolls the feature; HostTick
 * then retries the pick while Net.State.CursedViewID is -1, counts down possession, drops a holder
 * nobody grabs and spreads radiation. HostOnGrab and HostOnRelease set or clear the holder and
 * spawn or remove gnomes, whose view IDs go into Net.State.GoblinViewIDs for clients to glow. Tick
 * dispatches to one routine per CurseType; in those routines, changes to a player's movement,
 * health or view run only on that player's own client. Each host change to Net.State is followed
 * by Net.MarkDirty, and -1 means "none" in every ID field.
 */
using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using JetBrains.Annotations;
using Photon.Pun;
using UnityEngine;

namespace ChaosCarnival.Features
{
    /// <summary>
    /// Cursed valuables. When a level starts the host (if the feature roll succeeds) marks ONE
    /// spawned valuable as cursed, rolls one of the enabled curses for it and raises its value.
    /// The cursed item glows red for everyone. The first host-confirmed holder is announced;
    /// for every curse except possession a ring of gnomes is spawned around them. Releasing
    /// the item makes the gnomes vanish in a green poof.
    ///
    /// THE CURSE OF THE BUBBLE GUTS: random farts for as long as the cursed item is carried,
    /// with a wobbling voice pitch.
    ///
    /// THE CURSE OF THE JITTERS: the holder is constantly nudged, gets random speed bursts,
    /// shoves and camera shakes.
    ///
    /// THE CURSE OF DECAY: the holder slowly loses health while carrying the item.
    ///
    /// THE CURSE OF RADIATION: the holder is irradiated and spreads it to nearby teammates,
    /// who glow green and take damage until the infection wears off.
    ///
    /// THE CURSE OF CONFESSION: the holder announces embarrassing confessions at random intervals.
    ///
    /// THE CURSE OF THE SLOTH: the holder moves and animates slowly and speaks with a deep voice.
    ///
    /// THE CURSE OF HELIUM: the holder floats upward and speaks with a high voice.
    ///
    /// THE CURSE OF THE BLIND: a black vignette override blinds the holder only.
    ///
    /// THE CURSE OF THE MAGNET: loose valuables within 12m are pulled toward the holder.
    /// Persists for a minute after release.
    ///
    /// THE CURSE OF POSSESSION: the first player to grab the item is hidden and bound to it;
    /// they can only nudge the item around and watch it from an orbit camera. The others have
    /// 5 minutes to smash the item and free them, otherwise the possessed player dies.
    /// </summary>
    public static class Curses
    {
        /// <summary>
        /// Every public entry point checks this first, so turning off either the plugin or the
        /// curse option stops both host logic and client effects.
        /// </summary>
        public static bool On => Plugin.Enabled && Plugin.CfgCurses.Value;

        /// <summary>
        /// Red glow marks the cursed item, goblin green is used for gnome glows and their vanishing
        /// poofs, and the radiation green is the aura on infected players.
        /// </summary>
        private static readonly Color CurseRed = new Color(1f, 0.1f, 0.05f);
        private static readonly Color GoblinGreen = new Color(0.25f, 1f, 0.2f);
        private static readonly Color RadGreen = new Color(0.5f, 1f, 0.15f);

        /// <summary>
        /// Indexed by Net.State.CurseType, which holds a CurseKind cast to int, so the order of
        /// these names has to follow the enum's values for announcements to name the right curse.
        /// </summary>
        private static readonly string[] CurseNames = new[]
        {
            "CURSE OF THE BUBBLE GUTS",
            "CURSE OF THE JITTERS",
            "CURSE OF DECAY",
            "CURSE OF RADIATION",
            "CURSE OF CONFESSION",
            "CURSE OF THE SLOTH",
            "CURSE OF HELIUM",
            "CURSE OF THE BLIND",
            "CURSE OF THE MAGNET",
            "CURSE OF POSSESSION"
        };

        /// <summary>
        /// TickConfession picks one of these uniformly at random on each broadcast.
        /// </summary>
        private static readonly string[] Confessions = new[]
        {
            "I have never returned a shopping cart.",
            "I am scared of the dark. And gnomes.",
            "I lick the batteries before I load them.",
            "I broke the vase last round and blamed the duck.",
            "My cart driving is terrible on purpose.",
            "I cried during the tutorial.",
            "The toilet is my best friend.",
            "I do not actually know what R.E.P.O. stands for.",
            "Sometimes I fake lag to avoid carrying.",
            "I sold your favorite item. It was me.",
            "I think the monsters have nice eyes.",
            "I whisper apologies to the loot when it breaks."
        };

        // Each client glows items locally from the synced IDs (glow is cosmetic, not authority).
        private static int _glowedCursedID = -1;
        /// <summary>
        /// Gnome view IDs this client has already glowed, so each gnome gets Fx.Glow once;
        /// HostCleanup clears the set.
        /// </summary>
        private static readonly HashSet<int> _glowedGoblinIDs = new HashSet<int>();
        /// <summary>
        /// Player view IDs that currently wear the radiation aura on this client; TickRadiation
        /// compares it with the synced infected set to add or remove auras.
        /// </summary>
        private static readonly HashSet<int> _auraViewIDs = new HashSet<int>();
        /// <summary>
        /// Per-curse countdowns in seconds, each lowered by Time.deltaTime; when one reaches zero
        /// or below, that curse fires its next step and reloads it.
        /// </summary>
        private static float _fartTimer;
        private static float _jitterTimer;
        private static float _decayTimer;
        private static float _radDamageTimer;
        private static float _confessTimer;
        private static float _slothTimer;
        private static float _blindTimer;
        /// <summary>
        /// Seconds the magnet keeps pulling after the item is released; set to 60 while someone
        /// holds it.
        /// </summary>
        private static float _magnetPersistTimer = 0f;
        /// <summary>
        /// Host-side seconds left before the possessed player dies; set to 300 when possession
        /// starts.
        /// </summary>
        private static float _possessionTimer = 0f;
        /// <summary>
        /// Time.time on the host at the moment the possession began.
        /// </summary>
        public static float PossessionStartTime = 0f;
        /// <summary>
        /// Lowest countdown mark already announced; 300 means no mark has been announced yet.
        /// </summary>
        private static int _lastPossessionMilestone = 300;
        /// <summary>
        /// Host-only fallback to the cursed object, used by TickPossession when the view ID lookup
        /// returns nothing.
        /// </summary>
        private static GameObject _cursedValuableObj; // cached object for possession
        // What possession switched off, so that its end brings each back as it was.
        private static readonly Dictionary<Light, float> _possessionLights = new Dictionary<Light, float>();
        /// <summary>
        /// Lights that were enabled when possession turned them off; only these are switched back
        /// on, so lights that were already off stay off.
        /// </summary>
        private static readonly HashSet<Light> _possessionLightsOff = new HashSet<Light>();
        /// <summary>
        /// Renderers possession hid, with the shadow mode each had before, so RestorePossession can
        /// put both back.
        /// </summary>
        private static readonly Dictionary<Renderer, UnityEngine.Rendering.ShadowCastingMode> _possessionRenderers = new Dictionary<Renderer, UnityEngine.Rendering.ShadowCastingMode>();
        /// <summary>
        /// True while this client has seen a possession in the synced state; its drop back to false
        /// triggers a single RestorePossession.
        /// </summary>
        private static bool _possessionSeen;
        /// <summary>
        /// The last player who held the magnet item, so the pull can keep going toward them after
        /// release.
        /// </summary>
        private static PlayerAvatar _lastMagnetHolder;

        /// <summary>Broadcasts a message to every client.</summary>
        private static void Chat(string msg) => Net.Broadcast(msg, 4f);

        // Possession camera: orbits the possessed item.
        private static float _possessionCamRotX = 15f;
        /// <summary>
        /// Yaw in degrees, changed by horizontal mouse movement; unlike pitch it is not clamped.
        /// </summary>
        private static float _possessionCamRotY = 45f;
        /// <summary>
        /// Orbit distance in metres, changed by the scroll wheel and clamped to 1.2–7.
        /// </summary>
        private static float _possessionCamDist = 3f;
        /// <summary>
        /// Time.time after which the next hop is allowed; each hop pushes it 1.5 s ahead.
        /// </summary>
        private static float _possessionJumpCooldown = 0f;

        // ---------------------------------------------------------------------------------
        // Host: round setup, pickup handling, gnome spawn/retarget/despawn
        // ---------------------------------------------------------------------------------

        private static EnemySetup _gnomeSetup;
        /// <summary>
        /// Set after the first lookup, so the gnome search runs once and a null result is cached
        /// too.
        /// </summary>
        private static bool _gnomeSearched;
        /// <summary>
        /// Ensures the curse is announced once per round; HostRoundSetup resets it.
        /// </summary>
        private static bool _curseAnnounced;
        /// <summary>
        /// Gnome objects this host spawned; an empty list is what lets HostOnGrab spawn a new ring.
        /// </summary>
        private static readonly List<GameObject> _goblins = new List<GameObject>();
        /// <summary>
        /// Infected player view ID to seconds of infection left, kept only on the host.
        /// </summary>
        private static readonly Dictionary<int, float> _infection = new Dictionary<int, float>();
        /// <summary>
        /// Players already announced as irradiated this round, so a re-infection after wearing off
        /// is not announced again.
        /// </summary>
        private static readonly HashSet<int> _announcedInfections = new HashSet<int>();
        private static float _radScanTimer;
        /// <summary>
        /// The fart sound currently playing; while it exists no new fart starts, and after its
        /// delayed Destroy it compares equal to null.
        /// </summary>
        private static GameObject _activeFartGO;
        private static readonly List<Transform> _scaledTransforms = new List<Transform>();
        /// <summary>
        /// Throttles HostValidateCurseHolder to once a second; it starts at zero, so the first
        /// check runs at once.
        /// </summary>
        private static float _holderCheckTimer;
        /// <summary>
        /// Result of this round's feature roll; while true and no item is cursed, HostTick keeps
        /// trying to pick one.
        /// </summary>
        private static bool _roundRolled;

        /// <summary>
        /// Subscribes to Net.OnPoof when the class is first used on a client, so poofs the host
        /// sends through Net.SendPoof are drawn at each gnome's last position.
        /// </summary>
        static Curses()
        {
            Net.OnPoof += positions =>
            {
                for (int i = 0; i < positions.Length; i++)
                {
                    Fx.Poof(positions[i], GoblinGreen, 30);
                }
            };
        }

        /// <summary>Host: start of a level -> reset and maybe roll a cursed valuable.</summary>
        public static void HostRoundSetup()
        {
            // Only the authority sets up a round; clients learn the result from the synced state.
            if (On && Net.IsAuthority)
            {
                _curseAnnounced = false;
                _infection.Clear();
                _announcedInfections.Clear();
                // The feature is rolled once for the whole round; HostTick retries only the pick.
                _roundRolled = Plugin.FeatureRoll();
                if (!_roundRolled)
                {
                    Plugin.Log.LogInfo("[Curse] No cursed item this level (roll).");
                    return;
                }
                // The result is ignored because a failed pick, for example when no valuables have
                // spawned yet, is retried from HostTick.
                TryPickCursedValuable();
            }
        }

        /// <summary>Picks one random spawned valuable as the cursed one, rolls its curse and raises
        /// its value by 35% of its base value (at most $12000), rounded to tens.</summary>
        private static bool TryPickCursedValuable()
        {
            // FindObjectsOfType returns only active valuables, so items that are not spawned or
            // are disabled cannot be picked.
            ValuableObject[] valuables = UnityEngine.Object.FindObjectsOfType<ValuableObject>();
            if (valuables == null || valuables.Length == 0)
            {
                return false;
            }

            // The integer overload of Random.Range excludes the maximum, so any index from 0 to
            // Length-1 can come up.
            ValuableObject pick = valuables[UnityEngine.Random.Range(0, valuables.Length)];
            PhotonView view = pick.GetComponent<PhotonView>();
            // A valuable without a PhotonView cannot be referenced through the synced state, so
            // the pick fails and is retried on a later tick.
            if (view == null)
            {
                return false;
            }

            // The ID, object and curse are stored and marked dirty before the value change, so the
            // item stays cursed even if the value sync below throws.
            Net.State.CursedViewID = view.ViewID;
            _cursedValuableObj = pick.gameObject;
            Net.State.CurseType = (int)RollCurse();
            Net.MarkDirty();

            try
            {
                // Example: a base of 1234 gives a bonus of 431.9 and 1665.9, rounded to 1670. A
                // base of 40000 has its bonus capped at 12000 for 52000, and any base under 100 is
                // treated as 100.
                float baseValue = Mathf.Max(100f, Fx.GetField<float>(pick, "dollarValueOriginal"));
                float bonus = Mathf.Min(baseValue * 0.35f, 12000f);
                float newValue = Mathf.Round((baseValue + bonus) / 10f) * 10f;
                // In multiplayer the value goes out as an RPC to all clients; offline the RPC
                // method is called directly with an empty PhotonMessageInfo.
                if (SemiFunc.IsMultiplayer() && view != null)
                {
                    view.RPC("DollarValueSetRPC", RpcTarget.All, newValue);
                }
                else
                {
                    pick.DollarValueSetRPC(newValue, default(PhotonMessageInfo));
                }
                Plugin.Log.LogInfo(string.Format("[Curse] Picked \"{0}\" worth ${1:F0} (base ${2:F0} + ${3:F0} bonus) carrying {4}",
                    pick.name, newValue, baseValue, bonus, CurseNames[Net.State.CurseType]));
            }
            catch (Exception ex)
            {
                // The item stays cursed at its old value; only the log line loses the dollar
                // figures.
                Plugin.Log.LogWarning("[Curse] Value sync failed: " + ex.Message);
                Plugin.Log.LogInfo("[Curse] Picked \"" + pick.name + "\" carrying " + CurseNames[Net.State.CurseType]);
            }
            return true;
        }

        /// <summary>
        /// Builds a pool from the enabled curse options and returns one with equal chance; if every
        /// option is off the pool falls back to Bubble Guts, so a curse is always returned.
        /// </summary>
        private static CurseKind RollCurse()
        {
            var pool = new List<CurseKind>();
            if (Plugin.CfgCurseFarts.Value) pool.Add(CurseKind.BubbleGuts);
            if (Plugin.CfgCurseJitters.Value) pool.Add(CurseKind.Jitters);
            if (Plugin.CfgCurseDecay.Value) pool.Add(CurseKind.Decay);
            if (Plugin.CfgCurseRadiation.Value) pool.Add(CurseKind.Radiation);
            if (Plugin.CfgCurseConfession.Value) pool.Add(CurseKind.Confession);
            if (Plugin.CfgCurseSloth.Value) pool.Add(CurseKind.Sloth);
            if (Plugin.CfgCurseHelium.Value) pool.Add(CurseKind.Helium);
            if (Plugin.CfgCurseBlind.Value) pool.Add(CurseKind.Blind);
            if (Plugin.CfgCurseMagnet.Value) pool.Add(CurseKind.Magnet);
            if (Plugin.CfgCursePossession.Value) pool.Add(CurseKind.Possession);
            if (pool.Count == 0) pool.Add(CurseKind.BubbleGuts);
            return pool[UnityEngine.Random.Range(0, pool.Count)];
        }

        /// <summary>
        /// Matches by the object's own PhotonView first, then by comparing with the object the
        /// synced ID resolves to, which covers items whose view is not on the grabbed component's
        /// object.
        /// </summary>
        private static bool IsCursedObject(PhysGrabObject obj)
        {
            PhotonView view = obj.GetComponent<PhotonView>();
            if (view != null && view.ViewID == Net.State.CursedViewID)
            {
                return true;
            }
            return Net.State.CursedViewID != -1 && obj.gameObject == Net.FindViewObject(Net.State.CursedViewID);
        }

        public static void HostOnGrab(PhysGrabObject obj, PhysGrabber grabber)
        {
            if (!On || !Net.IsAuthority || obj == null || grabber?.playerAvatar == null)
            {
                return;
            }
            if (!IsCursedObject(obj))
            {
                return;
            }

            PlayerAvatar avatar = grabber.playerAvatar;
            // The holder's view is looked for on the avatar's field, then on itself, its parents
            // and its children in turn; if none is found the holder is not recorded, though gnomes
            // can still spawn below.
            PhotonView holderView = avatar.photonView
                ?? avatar.GetComponent<PhotonView>()
                ?? avatar.GetComponentInParent<PhotonView>()
                ?? avatar.GetComponentInChildren<PhotonView>(true);
            int holderID = holderView != null ? holderView.ViewID : -1;

            // Only a change of holder updates the state, so the same player grabbing again neither
            // re-announces nor resets possession.
            if (holderID != -1 && Net.State.CursedHolderViewID != holderID)
            {
                Net.State.CursedHolderViewID = holderID;
                string name = Fx.GetField<string>(avatar, "playerName") ?? "Someone";
                // Possession applies to whoever grabs while nobody is possessed; after
                // HostClearPossession sets the ID back to -1, the next grabber can be possessed
                // again.
                if (Net.State.CurseType == (int)CurseKind.Possession && Net.State.PossessedPlayerViewID == -1)
                {
                    Net.State.PossessedPlayerViewID = holderID;
                    // 300 seconds gives the five-minute window, and resetting the milestone lets
                    // every countdown announcement fire again.
                    _possessionTimer = 300f;
                    _lastPossessionMilestone = 300;
                    PossessionStartTime = Time.time;
                    Chat("[CURSE OF POSSESSION] " + name + " has been POSSESSED! Find and smash the item within 5 minutes to rescue them!");
                }
                Net.MarkDirty();
                if (!_curseAnnounced)
                {
                    // The curse name is announced once per round, on the first recorded holder.
                    _curseAnnounced = true;
                    Chat("[Curse] " + name + " Cursed: " + CurseNames[Net.State.CurseType] + "!");
                }
            }

            // Gnomes spawn only while none exist, so a later holder keeps the same ring;
            // possession never spawns them.
            if (_goblins.Count == 0 && Net.State.CurseType != (int)CurseKind.Possession)
            {
                HostSpawnGoblins(avatar);
            }
        }

        public static void HostOnRelease(PhysGrabObject obj)
        {
            if (!On || !Net.IsAuthority || obj == null)
            {
                return;
            }
            if (!IsCursedObject(obj))
            {
                return;
            }
            // While any player still grabs the item, the release changes nothing.
            if (obj.playerGrabbing != null && obj.playerGrabbing.Count > 0)
            {
                return;
            }
            // For possession, release leaves the holder in place; it ends only through
            // HostClearPossession or the death timer.
            if (Net.State.CurseType != (int)CurseKind.Possession)
            {
                Net.State.CursedHolderViewID = -1;
                HostDespawnGoblins(true);
                Net.MarkDirty();
            }
        }

        /// <summary>
        /// Removes gnomes without a poof and clears this client's glow, aura and magnet bookkeeping
        /// so a later round starts fresh.
        /// </summary>
        public static void HostCleanup()
        {
            HostDespawnGoblins(false);
            _infection.Clear();
            _glowedCursedID = -1;
            _glowedGoblinIDs.Clear();
            _auraViewIDs.Clear();
            _magnetPersistTimer = 0f;
            _lastMagnetHolder = null;
            if (Net.State != null)
            {
                Net.State.PossessedPlayerViewID = -1;
            }
        }

        public static void HostTick()
        {
            if (!On || !Net.IsAuthority)
            {
                return;
            }

            // Catches gnomes left behind after the holder was cleared elsewhere, including ones
            // known only by their synced IDs.
            if (Net.State.CursedHolderViewID == -1 && (_goblins.Count > 0 || Net.State.GoblinViewIDs.Length != 0))
            {
                HostDespawnGoblins(true);
            }

            // When no cursed item exists, because the valuables were not there yet or the holder
            // check cleared a vanished one, the pick is retried every host tick if the round's
            // roll passed.
            if (Net.State.CursedViewID == -1)
            {
                // The roll is not repeated here; only the pick is, and only if this round's roll
                // passed.
                if (_roundRolled)
                {
                    TryPickCursedValuable();
                }
                return;
            }

            // The else-if chain announces at most one mark per tick, so marks skipped by a long
            // frame come out one per later tick. Example: at 240.4 s FloorToInt gives 240, which
            // triggers the 4:00 message and moves the milestone to 240.
            if (Net.State.PossessedPlayerViewID != -1)
            {
                _possessionTimer -= Time.deltaTime;
                int secondsLeft = Mathf.FloorToInt(_possessionTimer);
                if (secondsLeft <= 240 && _lastPossessionMilestone > 240)
                {
                    _lastPossessionMilestone = 240;
                    Chat("[Possession] 4:00 remaining!");
                }
                else if (secondsLeft <= 180 && _lastPossessionMilestone > 180)
                {
                    _lastPossessionMilestone = 180;
                    Chat("[Possession] 3:00 remaining!");
                }
                else if (secondsLeft <= 120 && _lastPossessionMilestone > 120)
                {
                    _lastPossessionMilestone = 120;
                    Chat("[Possession] 2:00 remaining!");
                }
                else if (secondsLeft <= 60 && _lastPossessionMilestone > 60)
                {
                    _lastPossessionMilestone = 60;
                    Chat("[Possession] 1:00 remaining! HURRY!");
                }
                else if (secondsLeft <= 30 && _lastPossessionMilestone > 30)
                {
                    _lastPossessionMilestone = 30;
                    Chat("[Possession] 0:30 — FINAL SECONDS!");
                }

                if (_possessionTimer <= 0f)
                {
                    // At zero the possessed player is hurt and possession is cleared in the same
                    // call.
                    HostKillPossessedPlayer();
                }
            }

            // Runs after the possession countdown so a holder that nobody grabs is dropped each
            // second.
            HostValidateCurseHolder();

            if (Net.State.CurseType == (int)CurseKind.Radiation)
            {
                // Radiation spreading and wear-off run only on the host; clients only read
                // InfectedViewIDs.
                HostTickRadiation();
            }
        }

        /// <summary>Once a second: clears the holder if nobody is grabbing the cursed item anymore.</summary>
        private static void HostValidateCurseHolder()
        {
            // Possession is skipped because the possessed player's grabber is released every
            // frame, so an empty grab list would wrongly end it.
            if (Net.State.CurseType == (int)CurseKind.Possession || Net.State.CursedHolderViewID == -1)
            {
                return;
            }

            _holderCheckTimer -= Time.deltaTime;
            if (_holderCheckTimer > 0f)
            {
                return;
            }
            _holderCheckTimer = 1f;

            bool stillHeld = false;
            // A missing object is treated the same as an item nobody holds, and it also clears the
            // cursed item itself.
            GameObject cursed = Net.FindViewObject(Net.State.CursedViewID);
            if (cursed != null)
            {
                PhysGrabObject grabObject = cursed.GetComponent<PhysGrabObject>();
                if (grabObject != null && grabObject.playerGrabbing != null && grabObject.playerGrabbing.Count > 0)
                {
                    stillHeld = true;
                }
            }

            if (!stillHeld)
            {
                Net.State.CursedHolderViewID = -1;
                // The item can no longer be found, which most likely means it was smashed.
                // Clearing CursedViewID lets HostTick pick a new cursed item.
                if (cursed == null)
                {
                    Net.State.CursedViewID = -1;
                }
                HostDespawnGoblins(true);
                Net.MarkDirty();
            }
        }

        /// <summary>
        /// Deals 200 through Hurt on the possessed player's health; if the avatar cannot be found,
        /// possession is still cleared.
        /// </summary>
        private static void HostKillPossessedPlayer()
        {
            if (Net.State.PossessedPlayerViewID == -1)
            {
                return;
            }

            PlayerAvatar avatar = Net.FindAvatar(Net.State.PossessedPlayerViewID);
            if (avatar != null)
            {
                PlayerHealth health = avatar.GetComponent<PlayerHealth>() ?? avatar.GetComponentInChildren<PlayerHealth>();
                if (health != null)
                {
                    health.Hurt(200, false, -1, false);
                }
                string name = Fx.GetField<string>(avatar, "playerName") ?? "Someone";
                Chat("[Curse] " + name + " ran out of time and died while possessed!");
            }
            HostClearPossession();
        }

        /// <summary>
        /// Also reached from HostKillPossessedPlayer, so a death is followed by the freed message
        /// when the avatar is still found.
        /// </summary>
        public static void HostClearPossession()
        {
            if (Net.State.PossessedPlayerViewID == -1)
            {
                return;
            }

            PlayerAvatar avatar = Net.FindAvatar(Net.State.PossessedPlayerViewID);
            if (avatar != null)
            {
                string name = Fx.GetField<string>(avatar, "playerName") ?? "Someone";
                Chat("[Curse] " + name + " has been freed from the possessed valuable!");
            }
            Net.State.PossessedPlayerViewID = -1;
            // The holder is cleared as well because HostValidateCurseHolder never clears it during
            // possession.
            Net.State.CursedHolderViewID = -1;
            _lastPossessionMilestone = 300;
            // Once synced, each client's Tick sees the ID back at -1 and runs RestorePossession
            // once.
            Net.MarkDirty();
        }

        /// <summary>Every half second: the holder stays infected, infected players infect anyone
        /// within 2.2m, infections wear off over time; the infected set is synced on change.</summary>
        private static void HostTickRadiation()
        {
            // Returns only when the curse is not radiation and no infections are left.
            if (Net.State.CurseType != (int)CurseKind.Radiation && _infection.Count == 0)
            {
                return;
            }

            _radScanTimer -= Time.deltaTime;
            if (_radScanTimer > 0f)
            {
                return;
            }
            // Because scans run every 0.5 s, each pass below subtracts 0.5 from every countdown.
            _radScanTimer = 0.5f;

            bool changed = false;
            PlayerAvatar[] players = UnityEngine.Object.FindObjectsOfType<PlayerAvatar>();

            // The holder is reset to a full countdown on every pass, so they cannot recover while
            // carrying the item.
            if (Net.State.CursedHolderViewID != -1)
            {
                if (!_infection.ContainsKey(Net.State.CursedHolderViewID))
                {
                    changed = true;
                }
                _infection[Net.State.CursedHolderViewID] = Plugin.CfgInfectionSeconds.Value;
            }

            // Keys are copied because the loop adds entries; players infected during this pass
            // only start spreading on the next one.
            foreach (int infectedID in new List<int>(_infection.Keys))
            {
                PlayerAvatar source = Net.FindAvatar(infectedID);
                if (source == null)
                {
                    continue;
                }
                foreach (PlayerAvatar player in players)
                {
                    if (player == null)
                    {
                        continue;
                    }
                    PhotonView view = player.GetComponent<PhotonView>();
                    if (view == null || player == source)
                    {
                        continue;
                    }
                    // Contact means being within 2.2 m of any infected source, measured between
                    // transform positions.
                    if (Vector3.Distance(player.transform.position, source.transform.position) < 2.2f)
                    {
                        // Contact sets the countdown back to full. Only a new infection is
                        // announced and changes the synced set.
                        bool infected = _infection.ContainsKey(view.ViewID);
                        _infection[view.ViewID] = Plugin.CfgInfectionSeconds.Value;
                        if (infected)
                        {
                            continue;
                        }
                        changed = true;
                        // A set that only grows within a round announces each player's first
                        // infection once; later re-infections still change the synced set.
                        if (_announcedInfections.Add(view.ViewID))
                        {
                            string name = Fx.GetField<string>(player, "playerName") ?? "Someone";
                            Chat("[Curse] " + name + " IRRADIATED!");
                        }
                    }
                }
            }

            // Example: with an infection length of 10, a player who leaves contact is set to 10,
            // loses 0.5 in the same pass and is removed after 20 passes, about 10 s.
            foreach (int infectedID in new List<int>(_infection.Keys))
            {
                _infection[infectedID] -= 0.5f;
                if (_infection[infectedID] <= 0f)
                {
                    _infection.Remove(infectedID);
                    changed = true;
                }
            }

            // The synced array is rebuilt only when someone joins or leaves the set, not on every
            // countdown change.
            if (changed)
            {
                int[] ids = new int[_infection.Count];
                _infection.Keys.CopyTo(ids, 0);
                Net.State.InfectedViewIDs = ids;
                Net.MarkDirty();
            }
        }

        /// <summary>
        /// Spawns one gnome group per configured count at a random point 1.5–3 m from the holder
        /// and 0.5 m up; each spawn can return several enemies, and all of them are tracked and
        /// their view IDs synced.
        /// </summary>
        private static void HostSpawnGoblins(PlayerAvatar target)
        {
            EnemySetup setup = FindGnomeSetup();
            if (setup == null)
            {
                Plugin.Log.LogWarning("[Curse] No gnome setup; goblins unavailable.");
                return;
            }

            var viewIDs = new List<int>();
            for (int i = 0; i < Plugin.CfgGoblinGroups.Value; i++)
            {
                Vector2 offset = UnityEngine.Random.insideUnitCircle.normalized * UnityEngine.Random.Range(1.5f, 3f);
                Vector3 position = target.transform.position + new Vector3(offset.x, 0.5f, offset.y);
                List<EnemyParent> spawned = REPOLib.Modules.Enemies.SpawnEnemy(setup, position, Quaternion.identity, false);
                if (spawned == null)
                {
                    continue;
                }
                foreach (EnemyParent enemy in spawned)
                {
                    if (enemy == null)
                    {
                        continue;
                    }
                    _goblins.Add(enemy.gameObject);
                    PhotonView view = enemy.GetComponent<PhotonView>() ?? enemy.GetComponentInChildren<PhotonView>();
                    if (view != null)
                    {
                        viewIDs.Add(view.ViewID);
                    }
                }
            }

            // Replaces the synced list, so clients glow only the gnomes from this spawn.
            Net.State.GoblinViewIDs = viewIDs.ToArray();
            Net.MarkDirty();
        }

        /// <summary>
        /// Removes every tracked gnome plus any enemy in the scene whose name contains "gnome",
        /// whether or not it was spawned here.
        /// </summary>
        private static void HostDespawnGoblins(bool poof)
        {
            var toRemove = new List<GameObject>(_goblins);
            try
            {
                foreach (EnemyParent enemy in UnityEngine.Object.FindObjectsOfType<EnemyParent>())
                {
                    if (enemy != null && enemy.name.ToLowerInvariant().Contains("gnome") && !toRemove.Contains(enemy.gameObject))
                    {
                        toRemove.Add(enemy.gameObject);
                    }
                }
            }
            catch
            {
            }

            // Nothing to remove and no IDs to clear, so no network destroy or sync happens.
            if (toRemove.Count == 0 && Net.State.GoblinViewIDs.Length == 0)
            {
                return;
            }

            var positions = new List<Vector3>();
            foreach (GameObject goblin in toRemove)
            {
                if (goblin == null)
                {
                    continue;
                }
                positions.Add(goblin.transform.position);
                try
                {
                    // The network destroy removes the gnome on all clients; if it throws, the
                    // object is destroyed locally instead.
                    PhotonNetwork.Destroy(goblin);
                }
                catch
                {
                    UnityEngine.Object.Destroy(goblin);
                }
            }
            _goblins.Clear();

            // A poof is sent only for a release or a dropped holder, and only if at least one
            // gnome position was collected.
            if (poof && positions.Count > 0)
            {
                Net.SendPoof(positions.ToArray());
            }
            Net.State.GoblinViewIDs = Array.Empty<int>();
            Net.MarkDirty();
        }

        /// <summary>Points the gnome director at the current curse holder.</summary>
        public static void HostRetargetGoblins()
        {
            // Needs a live holder and an existing gnome director; otherwise the call does nothing.
            if (!On || !Net.IsAuthority || Net.State.CursedHolderViewID == -1 || EnemyGnomeDirector.instance == null)
            {
                return;
            }

            PlayerAvatar holder = Net.FindAvatar(Net.State.CursedHolderViewID);
            if (holder == null)
            {
                return;
            }

            EnemyGnomeDirector director = EnemyGnomeDirector.instance;
            director.SetTarget(holder);
            // Clears the director's valuable target and forces its private state to attack the
            // holder's current position, set by field name through Fx.SetField.
            Fx.SetField(director, "valuableTarget", null);
            Fx.SetField(director, "currentState", EnemyGnomeDirector.State.AttackPlayer);
            Fx.SetField(director, "attackPosition", holder.transform.position);
            Fx.SetField(director, "attackVisionPosition", holder.transform.position);
        }

        /// <summary>
        /// Returns the first enemy setup with a spawn prefab whose name contains "gnome"; the
        /// search runs once and the result, even null, is kept for later calls.
        /// </summary>
        private static EnemySetup FindGnomeSetup()
        {
            if (_gnomeSearched)
            {
                return _gnomeSetup;
            }
            _gnomeSearched = true;

            foreach (EnemySetup setup in REPOLib.Modules.Enemies.AllEnemies)
            {
                if (setup?.spawnObjects == null)
                {
                    continue;
                }
                foreach (PrefabRef prefab in setup.spawnObjects)
                {
                    if (prefab != null && (prefab.PrefabName ?? "").ToLowerInvariant().Contains("gnome"))
                    {
                        _gnomeSetup = setup;
                        return _gnomeSetup;
                    }
                }
            }
            return _gnomeSetup;
        }

        // ---------------------------------------------------------------------------------
        // All clients: glows and curse effects
        // ---------------------------------------------------------------------------------

        public static void Tick()
        {
            if (!On)
            {
                return;
            }

            // Glows are checked every tick because the objects behind the synced IDs may appear on
            // this client only after a delay.
            RenderGlows();
            // The holder is null when the ID is -1 or that player cannot be found, and each curse
            // routine treats null as "not held".
            PlayerAvatar holder = Net.FindAvatar(Net.State.CursedHolderViewID);
            CurseKind kind = (CurseKind)Net.State.CurseType;

            // This client undoes the possession changes once, on the first tick after a
            // possession it saw has ended.
            if (Net.State.PossessedPlayerViewID != -1)
            {
                _possessionSeen = true;
            }
            else if (_possessionSeen)
            {
                _possessionSeen = false;
                RestorePossession();
            }

            // Exactly one curse routine runs per tick, chosen by the synced curse type.
            switch (kind)
            {
                case CurseKind.BubbleGuts:
                    TickFarts(holder);
                    break;
                case CurseKind.Jitters:
                    TickJitters(holder);
                    break;
                case CurseKind.Decay:
                    TickDecay(holder);
                    break;
                case CurseKind.Radiation:
                    TickRadiation();
                    break;
                case CurseKind.Confession:
                    TickConfession(holder);
                    break;
                case CurseKind.Sloth:
                    TickSloth(holder);
                    break;
                case CurseKind.Helium:
                    TickHelium(holder);
                    break;
                case CurseKind.Blind:
                    TickBlind(holder);
                    break;
                case CurseKind.Magnet:
                    TickMagnet(holder);
                    break;
                case CurseKind.Possession:
                    TickPossession(holder);
                    break;
            }
        }

        public static void LateTick()
        {
        }

        /// <summary>
        /// Glows each newly synced cursed item or gnome once. If the object is not found yet, its
        /// ID is not recorded, so the glow is retried on the next tick.
        /// </summary>
        private static void RenderGlows()
        {
            CarnivalState state = Net.State;
            if (state.CursedViewID != _glowedCursedID)
            {
                GameObject cursed = Net.FindViewObject(state.CursedViewID);
                if (cursed != null || state.CursedViewID == -1)
                {
                    if (cursed != null)
                    {
                        Fx.Glow(cursed, CurseRed, 0.35f, 4f, 1.2f);
                    }
                    _glowedCursedID = state.CursedViewID;
                }
            }

            // Gnomes not yet present on this client are skipped and tried again on later ticks.
            foreach (int goblinID in state.GoblinViewIDs)
            {
                if (_glowedGoblinIDs.Contains(goblinID))
                {
                    continue;
                }
                GameObject goblin = Net.FindViewObject(goblinID);
                if (goblin == null)
                {
                    continue;
                }
                Fx.Glow(goblin, GoblinGreen, 0.3f, 2.5f, 1f);
                _glowedGoblinIDs.Add(goblinID);
            }
        }

        /// <summary>
        /// Runs on every client: each plays the fart locally at the holder's voice, with
        /// spatialBlend 0 so it is heard as 2D at the same volume wherever the listener is.
        /// </summary>
        private static void TickFarts(PlayerAvatar holder)
        {
            if (holder == null || SoundBank.Farts.Count == 0)
            {
                // Reset to 0.5 while nobody holds the item, so the first fart comes about half a
                // second after a pickup.
                _fartTimer = 0.5f;
                return;
            }
            _fartTimer -= Time.deltaTime;
            // The timer keeps running during playback, but no fart starts while the previous one
            // still exists.
            if (_activeFartGO != null)
            {
                return;
            }

            if (_fartTimer > 0f)
            {
                return;
            }

            AudioClip clip = SoundBank.RandomFart();
            if (clip == null)
            {
                return;
            }

            // A clip reporting zero length is treated as lasting 2 s for the timer and the cleanup
            // delay.
            float length = clip.length > 0f ? clip.length : 2f;
            // The next fart is timed from the start of this one. Example: a 1.5s clip with the
            // default options starts the next one 2.7 to 4.3s later, 1.2 to 2.8s after it ends.
            _fartTimer = length + UnityEngine.Random.Range(Plugin.CfgFartMinInterval.Value, Plugin.CfgFartMaxInterval.Value);

            PlayerVoiceChat voice = Fx.GetField<PlayerVoiceChat>(holder, "voiceChat");
            // Parented to the holder's voice object, or to the avatar, so the sound follows the
            // player.
            Transform parent = voice != null ? voice.transform : holder.transform;

            _activeFartGO = new GameObject("ChaosCarnival.Fart");
            _activeFartGO.transform.SetParent(parent, false);
            AudioSource source = _activeFartGO.AddComponent<AudioSource>();
            source.clip = clip;
            source.spatialBlend = 0f;
            source.pitch = UnityEngine.Random.Range(0.9f, 1.15f);
            source.volume = UnityEngine.Random.Range(0.85f, 1.1f);
            source.Play();
            // Destroyed 0.2 s after the clip's length, which also frees the single-fart slot.
            UnityEngine.Object.Destroy(_activeFartGO, length + 0.2f);

            if (Plugin.CfgVoiceVibrato.Value && voice != null)
            {
                try
                {
                    // The duration passed is the clip's played time at this pitch; example: a 1.5
                    // s clip at pitch 1.2 plays for 1.25 s.
                    voice.OverridePitch(0.72f, 0.06f, 0.15f, length / source.pitch, 0.16f, 26f);
                }
                catch
                {
                }
            }
        }

        /// <summary>Undoes everything possession changed: camera, the lights and renderers it
        /// switched off, projectors and the voice source's parent.</summary>
        public static void RestorePossession()
        {
            // Only runs when a local avatar and a main camera exist.
            if (PlayerAvatar.instance != null && Camera.main != null)
            {
                // The camera is reset to local zero, which undoes the orbit camera's world
                // placement.
                Camera.main.transform.localPosition = Vector3.zero;
                Camera.main.transform.localRotation = Quaternion.identity;
            }

            // Each light gets its intensity back; only those possession switched off come on again.
            foreach (KeyValuePair<Light, float> light in _possessionLights)
            {
                // Lights destroyed since they were recorded are skipped.
                if (light.Key != null)
                {
                    light.Key.intensity = light.Value;
                    if (_possessionLightsOff.Contains(light.Key))
                    {
                        light.Key.enabled = true;
                    }
                }
            }
            foreach (KeyValuePair<Renderer, UnityEngine.Rendering.ShadowCastingMode> renderer in _possessionRenderers)
            {
                if (renderer.Key != null)
                {
                    // Every recorded renderer is turned back on, because only renderers that were
                    // enabled when possession hid them were recorded.
                    renderer.Key.enabled = true;
                    renderer.Key.shadowCastingMode = renderer.Value;
                }
            }
            _possessionLights.Clear();
            _possessionLightsOff.Clear();
            _possessionRenderers.Clear();

            // Every player's projectors are turned back on, including ones that were already off
            // before possession.
            foreach (PlayerAvatar player in UnityEngine.Object.FindObjectsOfType<PlayerAvatar>())
            {
                if (player == null)
                {
                    continue;
                }

                foreach (Projector projector in player.GetComponentsInChildren<Projector>(true))
                {
                    if (projector != null)
                    {
                        projector.enabled = true;
                    }
                }

                // Possession moves the voice object onto the item, out of the avatar's children, so
                // the avatar's own reference finds it there.
                PlayerVoiceChat voice = Fx.GetField<PlayerVoiceChat>(player, "voiceChat") ?? player.GetComponentInChildren<PlayerVoiceChat>(true);
                // Only a voice object moved off the avatar is brought back and reset to the
                // avatar's local origin.
                if (voice != null && voice.transform.parent != player.transform)
                {
                    voice.transform.SetParent(player.transform, false);
                    voice.transform.localPosition = Vector3.zero;
                    voice.transform.localRotation = Quaternion.identity;
                }
            }
        }

        /// <summary>
        /// Runs every frame on every client while someone is possessed: it hides the possessed
        /// player, dims player lights and lamps, and moves their voice onto the item; on the
        /// possessed player's own client it also drives the orbit camera and item movement.
        /// </summary>
        private static void TickPossession(PlayerAvatar holder)
        {
            int possessedID = Net.State.PossessedPlayerViewID;
            if (possessedID == -1)
            {
                return;
            }

            PlayerAvatar possessed = Net.FindAvatar(possessedID);
            // The cached object is set only in TryPickCursedValuable, so this fallback exists only
            // on the host.
            GameObject item = Net.FindViewObject(Net.State.CursedViewID) ?? _cursedValuableObj;
            // A vanished item, for example a smashed one, or a missing player ends possession; the
            // host then clears the shared state so every client restores.
            if (item == null || possessed == null)
            {
                RestorePossession();
                if (Net.IsAuthority)
                {
                    HostClearPossession();
                }
                return;
            }

            PhotonView possessedView = possessed.GetComponent<PhotonView>();
            // In single player PlayerAvatar.instance is the only local match; online the
            // PhotonView ownership also counts.
            bool isLocal = possessed == PlayerAvatar.instance || (possessedView != null && possessedView.IsMine);

            // The possessed player can't hold anything.
            foreach (PhysGrabber grabber in possessed.GetComponentsInChildren<PhysGrabber>())
            {
                if (grabber != null)
                {
                    // Released every frame, so the possessed player cannot hold onto anything.
                    grabber.ReleaseObject(-1, 0f);
                }
            }

            if (isLocal)
            {
                // Only the owning client moves the possessed body onto the item.
                possessed.transform.position = item.transform.position;
            }

            // Switch off player-bound lights and flashlights/spots/lamps, but not the item's own.
            foreach (Light light in UnityEngine.Object.FindObjectsOfType<Light>(true))
            {
                // Clown-nose lights and the glow lights Fx adds are skipped, so curse glows stay
                // visible.
                if (light == null || light.name.Contains("CustomClownNose") || light.name.Contains(Fx.GlowLightName))
                {
                    continue;
                }
                Transform lightTransform = light.transform;
                // Lights under the item stay on, so the item remains lit.
                if (lightTransform.IsChildOf(item.transform))
                {
                    continue;
                }
                string lightName = light.name.ToLowerInvariant();
                string transformName = lightTransform.name.ToLowerInvariant();
                // The local controller and camera belong to the possessed player only on their own
                // client.
                bool playerBound = lightTransform.IsChildOf(possessed.transform)
                    || (isLocal && PlayerController.instance != null && lightTransform.IsChildOf(PlayerController.instance.transform))
                    || (isLocal && Camera.main != null && lightTransform.IsChildOf(Camera.main.transform));
                bool lampLike = lightName.Contains("flash") || lightName.Contains("spot") || lightName.Contains("lamp")
                    || transformName.Contains("flash") || transformName.Contains("spot") || transformName.Contains("lamp");
                // Intensity is set to zero as well as the light being disabled, across the whole
                // scene for lamp-named lights. Each is recorded for RestorePossession first.
                if (playerBound || lampLike)
                {
                    // Only the first recorded intensity is kept, so later frames do not overwrite
                    // it with the zero set below.
                    if (!_possessionLights.ContainsKey(light))
                    {
                        _possessionLights[light] = light.intensity;
                    }
                    // A light counts as switched off by possession only if it was still on when
                    // first seen.
                    if (light.enabled)
                    {
                        _possessionLightsOff.Add(light);
                    }
                    light.enabled = false;
                    light.intensity = 0f;
                }
            }

            // Hide the possessed body, their controller on their own client and anything being held.
            var hidden = new List<Renderer>();
            hidden.AddRange(possessed.GetComponentsInChildren<Renderer>(true));
            if (isLocal && PlayerController.instance != null)
            {
                hidden.AddRange(PlayerController.instance.GetComponentsInChildren<Renderer>(true));
            }
            foreach (PhysGrabObject grabObject in UnityEngine.Object.FindObjectsOfType<PhysGrabObject>(true))
            {
                // Anything currently grabbed by any player is hidden as well, except parts of the
                // possessed item.
                if (grabObject != null && Fx.GetField<bool>(grabObject, "grabbed") && !grabObject.transform.IsChildOf(item.transform))
                {
                    hidden.AddRange(grabObject.GetComponentsInChildren<Renderer>(true));
                }
            }
            foreach (Renderer renderer in hidden)
            {
                if (renderer != null && !renderer.transform.IsChildOf(item.transform))
                {
                    // The shadow mode is recorded only while the renderer is still enabled, so
                    // later frames do not overwrite it with Off.
                    if (renderer.enabled)
                    {
                        _possessionRenderers[renderer] = renderer.shadowCastingMode;
                    }
                    renderer.enabled = false;
                    renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                }
            }
            foreach (Projector projector in possessed.GetComponentsInChildren<Projector>(true))
            {
                if (projector != null)
                {
                    projector.enabled = false;
                }
            }

            if (isLocal)
            {
                PlayerController controller = PlayerController.instance;
                if (controller != null)
                {
                    // Movement speed is overridden to zero and velocity keeps only a downward
                    // part, so the hidden body can still fall but not drift or rise.
                    controller.OverrideSpeed(0f, 0.1f);
                    if (controller.rb != null && !controller.rb.isKinematic)
                    {
                        controller.rb.velocity = new Vector3(0f, Mathf.Min(0f, controller.rb.velocity.y), 0f);
                        controller.rb.angularVelocity = Vector3.zero;
                    }
                }

                Camera cam = Camera.main;
                if (cam != null)
                {
                    float scroll = Input.GetAxis("Mouse ScrollWheel");
                    if (Mathf.Abs(scroll) > 0.001f)
                    {
                        // Example: a scroll of 0.1 brings the camera 0.4 m closer, always within
                        // 1.2–7 m.
                        _possessionCamDist = Mathf.Clamp(_possessionCamDist - scroll * 4f, 1.2f, 7f);
                    }
                    _possessionCamRotY += Input.GetAxis("Mouse X") * 3f;
                    _possessionCamRotX -= Input.GetAxis("Mouse Y") * 3f;
                    // Pitch is kept between -10 and 80 degrees, so the camera can look slightly up
                    // but never flip over the top.
                    _possessionCamRotX = Mathf.Clamp(_possessionCamRotX, -10f, 80f);

                    Quaternion rotation = Quaternion.Euler(_possessionCamRotX, _possessionCamRotY, 0f);
                    // The camera orbits a point 0.75 m above the item at the chosen distance
                    // behind the rotation.
                    Vector3 pivot = item.transform.position + Vector3.up * 0.75f;
                    Vector3 back = rotation * -Vector3.forward;
                    Vector3 camPos = pivot + back * _possessionCamDist;
                    int mask = LayerMask.GetMask("Default", "Environment", "Static", "Terrain", "Level");
                    // If level geometry blocks the line back from the pivot, the camera moves to
                    // 0.2 m in front of the hit surface so it does not clip through walls.
                    if (Physics.Raycast(pivot, back, out RaycastHit hit, _possessionCamDist, mask))
                    {
                        camPos = hit.point + hit.normal * 0.2f;
                    }
                    cam.transform.rotation = rotation;
                    cam.transform.position = camPos;

                    // The possessed player can nudge and hop the item around.
                    float horizontal = Input.GetAxis("Horizontal");
                    float vertical = Input.GetAxis("Vertical");
                    Rigidbody itemBody = item.GetComponent<Rigidbody>() ?? item.GetComponentInChildren<Rigidbody>();
                    if (itemBody != null)
                    {
                        // A kinematic body would ignore the forces and moves below, so it is made
                        // dynamic.
                        if (itemBody.isKinematic)
                        {
                            itemBody.isKinematic = false;
                        }
                        if (Mathf.Abs(horizontal) > 0.05f || Mathf.Abs(vertical) > 0.05f)
                        {
                            Vector3 forward = cam.transform.forward;
                            Vector3 right = cam.transform.right;
                            // Camera directions are flattened onto the ground plane, so input
                            // moves the item horizontally relative to the view.
                            forward.y = 0f;
                            forward.Normalize();
                            right.y = 0f;
                            right.Normalize();
                            Vector3 move = (forward * vertical + right * horizontal).normalized;
                            // MovePosition shifts the item at 0.55 m per second in the input
                            // direction.
                            itemBody.MovePosition(itemBody.position + move * (0.55f * Time.deltaTime));
                        }
                        // A hop adds an upward impulse and a random spin, at most once every 1.5
                        // s.
                        if ((Input.GetButtonDown("Jump") || Input.GetKeyDown(KeyCode.Space)) && Time.time > _possessionJumpCooldown)
                        {
                            itemBody.AddForce(Vector3.up * 0.9f, ForceMode.Impulse);
                            itemBody.AddTorque(UnityEngine.Random.onUnitSphere * 0.4f, ForceMode.Impulse);
                            _possessionJumpCooldown = Time.time + 1.5f;
                        }
                    }
                }
            }

            // The possessed player's voice comes from the item, and talking wobbles it.
            PlayerVoiceChat voice = Fx.GetField<PlayerVoiceChat>(possessed, "voiceChat") ?? possessed.GetComponentInChildren<PlayerVoiceChat>(true);
            if (voice == null)
            {
                return;
            }
            // The voice object is moved onto the item once; later frames find it already there.
            if (voice.transform.parent != item.transform)
            {
                voice.transform.SetParent(item.transform, false);
                voice.transform.localPosition = Vector3.zero;
                voice.transform.localRotation = Quaternion.identity;
            }

            AudioSource voiceSource = voice.GetComponent<AudioSource>() ?? voice.GetComponentInChildren<AudioSource>(true);
            if (voiceSource == null || !voiceSource.isPlaying)
            {
                return;
            }

            // Measures the RMS of 64 output samples; example: samples all at ±0.1 give an RMS of
            // 0.1 and a torque of 0.03, while anything at or below 0.015 counts as silence.
            float[] samples = new float[64];
            try
            {
                voiceSource.GetOutputData(samples, 0);
                float sum = 0f;
                for (int i = 0; i < samples.Length; i++)
                {
                    sum += samples[i] * samples[i];
                }
                float rms = Mathf.Sqrt(sum / samples.Length);
                if (rms > 0.015f)
                {
                    Rigidbody body = item.GetComponent<Rigidbody>();
                    if (body != null && !body.isKinematic)
                    {
                        // The torque axis turns in the horizontal plane at 15 radians per second,
                        // so talking makes the item wobble instead of spin one way.
                        Vector3 torque = new Vector3(Mathf.Sin(Time.time * 15f), 0f, Mathf.Cos(Time.time * 15f)) * (rms * 0.3f);
                        body.AddTorque(torque, ForceMode.Impulse);
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// In single player any holder with a PhotonView counts as local; online only the owner of
        /// that view does.
        /// </summary>
        private static bool IsLocalHolder(PlayerAvatar holder)
        {
            PhotonView view = holder.GetComponent<PhotonView>();
            return view != null && (!SemiFunc.IsMultiplayer() || view.IsMine);
        }

        /// <summary>
        /// On the holder's own client: a small random velocity nudge and light shake every frame,
        /// plus a burst every 0.9–2.2 s with a random speed override of 0.3–2.2, a 2.5–4.5 shove in
        /// a random flat direction and a heavier shake.
        /// </summary>
        private static void TickJitters(PlayerAvatar holder)
        {
            if (holder == null || !IsLocalHolder(holder))
            {
                return;
            }

            PlayerController controller = PlayerController.instance;
            if (controller == null)
            {
                return;
            }

            try
            {
                if (controller.rb != null)
                {
                    Vector2 nudge = UnityEngine.Random.insideUnitCircle;
                    controller.rb.AddForce(new Vector3(nudge.x, UnityEngine.Random.Range(-0.05f, 0.2f), nudge.y) * 0.22f, ForceMode.VelocityChange);
                }
                if (GameDirector.instance != null && GameDirector.instance.CameraShake != null)
                {
                    GameDirector.instance.CameraShake.Shake(1.3f, 0.1f);
                }

                _jitterTimer -= Time.deltaTime;
                if (_jitterTimer > 0f)
                {
                    return;
                }
                _jitterTimer = UnityEngine.Random.Range(0.9f, 2.2f);

                controller.OverrideSpeed(UnityEngine.Random.Range(0.3f, 2.2f), 0.7f);
                if (controller.rb != null)
                {
                    Vector2 dir = UnityEngine.Random.insideUnitCircle.normalized;
                    controller.rb.AddForce(new Vector3(dir.x, 0.2f, dir.y) * UnityEngine.Random.Range(2.5f, 4.5f), ForceMode.VelocityChange);
                }
                if (GameDirector.instance != null && GameDirector.instance.CameraShake != null)
                {
                    GameDirector.instance.CameraShake.Shake(3.5f, 0.4f);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// On the holder's own client, deals 3 damage every 3 s; the timer starts at zero, so the
        /// first hit comes right after pickup.
        /// </summary>
        private static void TickDecay(PlayerAvatar holder)
        {
            if (holder == null || !IsLocalHolder(holder))
            {
                return;
            }

            _decayTimer -= Time.deltaTime;
            if (_decayTimer > 0f)
            {
                return;
            }
            // Example: holding for 9 s from a fresh timer gives hits at about 0, 3, 6 and 9 s,
            // around 12 damage.
            _decayTimer = 3f;

            try
            {
                PlayerHealth health = holder.playerHealth;
                if (health != null)
                {
                    health.Hurt(3, true, -1, false);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Runs on every client: it adds or removes auras to match the synced infected set, and
        /// only the local player, if infected, takes 3 damage every 4 s.
        /// </summary>
        private static void TickRadiation()
        {
            CarnivalState state = Net.State;

            foreach (int infectedID in state.InfectedViewIDs)
            {
                if (_auraViewIDs.Contains(infectedID))
                {
                    continue;
                }
                PlayerAvatar player = Net.FindAvatar(infectedID);
                if (player == null)
                {
                    continue;
                }
                Fx.Aura(player.gameObject, RadGreen);
                _auraViewIDs.Add(infectedID);
            }

            // Any aura whose player left the synced set is removed; the player may be gone, so
            // only the tracking entry is dropped then.
            if (_auraViewIDs.Count > 0)
            {
                var infected = new HashSet<int>(state.InfectedViewIDs);
                foreach (int auraID in new List<int>(_auraViewIDs))
                {
                    if (infected.Contains(auraID))
                    {
                        continue;
                    }
                    PlayerAvatar player = Net.FindAvatar(auraID);
                    if (player != null)
                    {
                        Fx.RemoveAura(player.gameObject);
                    }
                    _auraViewIDs.Remove(auraID);
                }
            }

            PlayerAvatar local = PlayerAvatar.instance;
            if (local == null)
            {
                return;
            }
            PhotonView localView = local.GetComponent<PhotonView>();
            // Damage applies only while this client's own view ID is in the synced infected set.
            if (localView == null || Array.IndexOf(state.InfectedViewIDs, localView.ViewID) < 0)
            {
                return;
            }

            _radDamageTimer -= Time.deltaTime;
            if (_radDamageTimer > 0f)
            {
                return;
            }
            _radDamageTimer = 4f;

            try
            {
                PlayerHealth health = local.playerHealth;
                if (health != null)
                {
                    health.Hurt(3, true, -1, false);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Runs only on the host and broadcasts a random confession in the holder's name.
        /// </summary>
        private static void TickConfession(PlayerAvatar holder)
        {
            if (holder == null)
            {
                // Reset to 4 s while the item is not held, so the first confession comes about 4 s
                // after a pickup.
                _confessTimer = 4f;
                return;
            }
            // Only the host can broadcast, so it times the confessions for whoever holds the item.
            if (!Net.IsAuthority)
            {
                return;
            }

            _confessTimer -= Time.deltaTime;
            if (_confessTimer > 0f)
            {
                return;
            }
            // Later confessions follow at random gaps of 18–32 s.
            _confessTimer = UnityEngine.Random.Range(18f, 32f);

            string confession = Confessions[UnityEngine.Random.Range(0, Confessions.Length)];
            try
            {
                string name = Fx.GetField<string>(holder, "playerName") ?? "Someone";
                Net.Broadcast("[Confession] " + name + ": " + confession, 4f);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[Curse] Confession failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Reapplied every 0.2 s so the overrides stay in effect while the item is held. Movement
        /// and animation slow down only on the holder's client, but every client lowers the
        /// holder's voice pitch.
        /// </summary>
        private static void TickSloth(PlayerAvatar holder)
        {
            if (holder == null)
            {
                return;
            }
            bool isLocal = IsLocalHolder(holder);

            _slothTimer -= Time.deltaTime;
            if (_slothTimer > 0f)
            {
                return;
            }
            _slothTimer = 0.2f;

            if (isLocal && PlayerController.instance != null)
            {
                try
                {
                    PlayerController.instance.OverrideSpeed(0.45f, 0.35f);
                    PlayerController.instance.OverrideAnimationSpeed(0.55f, 0.2f, 0.2f, 0.35f);
                }
                catch
                {
                }
            }

            PlayerVoiceChat voice = Fx.GetField<PlayerVoiceChat>(holder, "voiceChat");
            try
            {
                if (voice != null)
                {
                    voice.OverridePitch(0.62f, 0.05f, 0.05f, 0.5f, 0f, 0f);
                }
            }
            catch
            {
            }
        }

        private static void TickHelium(PlayerAvatar holder)
        {
            if (holder == null)
            {
                return;
            }

            // Adds 7.4 × deltaTime as a velocity change each frame, about 7.4 m/s of upward speed
            // per second whatever the frame rate, on the holder's client only.
            if (IsLocalHolder(holder) && PlayerController.instance != null && PlayerController.instance.rb != null)
            {
                PlayerController.instance.rb.AddForce(Vector3.up * 7.4f * Time.deltaTime, ForceMode.VelocityChange);
            }

            // Every client raises the holder's voice pitch.
            PlayerVoiceChat voice = Fx.GetField<PlayerVoiceChat>(holder, "voiceChat");
            try
            {
                if (voice != null)
                {
                    voice.OverridePitch(1.45f, 0.05f, 0.05f, 0.5f, 0f, 0f);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Renews a near-black vignette every 0.8 s on the holder's own client, tied to the
        /// holder's object.
        /// </summary>
        private static void TickBlind(PlayerAvatar holder)
        {
            if (holder == null || !IsLocalHolder(holder))
            {
                return;
            }

            _blindTimer -= Time.deltaTime;
            if (_blindTimer > 0f)
            {
                return;
            }
            _blindTimer = 0.8f;

            try
            {
                PostProcessing post = PostProcessing.Instance;
                if (post != null)
                {
                    post.VignetteOverride(Color.black, 0.92f, 0.85f, 5f, 2f, 1.2f, holder.gameObject);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Runs on every client and pulls loose valuables toward the holder, or for up to 60 s
        /// after release toward the last holder. The persist timer counts down only while nobody
        /// holds the item.
        /// </summary>
        private static void TickMagnet(PlayerAvatar holder)
        {
            PlayerAvatar magnet = holder;
            if (magnet == null)
            {
                if (_magnetPersistTimer > 0f && _lastMagnetHolder != null)
                {
                    _magnetPersistTimer -= Time.deltaTime;
                    magnet = _lastMagnetHolder;
                }
            }
            else
            {
                _lastMagnetHolder = holder;
                _magnetPersistTimer = 60f;
            }

            if (magnet == null)
            {
                return;
            }

            foreach (ValuableObject valuable in UnityEngine.Object.FindObjectsOfType<ValuableObject>())
            {
                if (valuable == null)
                {
                    continue;
                }
                PhotonView view = valuable.GetComponent<PhotonView>();
                // The cursed item itself is never pulled.
                if (view == null || view.ViewID == Net.State.CursedViewID)
                {
                    continue;
                }

                Vector3 toMagnet = magnet.transform.position - valuable.transform.position;
                float distance = toMagnet.magnitude;
                // Only valuables between 0.8 and 12 m away are pulled, so items already next to
                // the holder are not forced into them.
                if (distance > 12f || distance < 0.8f)
                {
                    continue;
                }

                PhysGrabObject grabObject = valuable.GetComponent<PhysGrabObject>();
                // Items currently grabbed are left alone.
                if (grabObject != null && Fx.GetField<bool>(grabObject, "grabbed"))
                {
                    continue;
                }

                Rigidbody body = valuable.GetComponent<Rigidbody>();
                if (body != null && !body.isKinematic)
                {
                    // Acceleration mode ignores mass, so every valuable gets the same 25 m/s² pull
                    // toward the magnet.
                    body.AddForce(toMagnet.normalized * 25f, ForceMode.Acceleration);
                }
            }
        }
    }
}

/*
 * Keeps one CarnivalState copied from the authority (the master client, or the local game in
 * singleplayer) to other players, and passes small effect, ping and text messages, all over a
 * single Photon event code. The send methods check IsAuthority and then go through Raise. In
 * multiplayer Raise wraps each message as magic, type and payload and raises it reliably to
 * everyone, the sender included. In singleplayer it calls Dispatch directly. Incoming events pass
 * the OnPhotonEvent filters before Dispatch turns payloads into typed C# events. The host must
 * call Tick repeatedly for state to sync, and the file ends with a lobby vibe-check round trip and
 * avatar and view lookups.
 */
using System;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace ChaosCarnival
{
    /// <summary>
    /// Replication bound to a fixed custom event code.
    ///
    /// Host (master client) owns the truth; everything rides one message type with a
    /// magic key so we never collide with REPO's own events.
    /// </summary>
    public static class Net
    {
        /// <summary>
        /// OnPhotonEvent drops every other event code, and the Magic value in slot 0 also has to
        /// match before a message is handled.
        /// </summary>
        private const byte EventCode = 180;
        private const int Magic = 1128481585; // CRNV

        /// <summary>
        /// These type values go in slot 1 of every event, and Dispatch switches on them, so sender
        /// and receiver must use the same numbers.
        /// </summary>
        private const byte MsgState = 1;
        private const byte MsgPoof = 2;
        private const byte MsgPing = 3;
        private const byte MsgText = 4;
        private const byte MsgVibeCheck = 5;
        private const byte MsgVibeAck = 6;

        /// <summary>
        /// The reset methods replace this whole object. On clients, each received state message
        /// replaces it too, so code holding an old reference stops seeing updates.
        /// </summary>
        public static CarnivalState State { get; private set; } = new CarnivalState();
        /// <summary>
        /// This is true in singleplayer and on the master client. Tick and every Send or Broadcast
        /// method return early when it is false.
        /// </summary>
        public static bool IsAuthority => !SemiFunc.IsMultiplayer() || PhotonNetwork.IsMasterClient;

        public static event Action OnStateChanged;
        public static event Action<Vector3[]> OnPoof;
        public static event Action<int, Vector3> OnPing;
        public static event Action<string, float> OnBroadcast;

        /// <summary>
        /// _subscribed stops OnPhotonEvent from being added to EventReceived twice. _dirty forces
        /// the next Tick to send. _heartbeat counts down the seconds until the next unforced send.
        /// </summary>
        private static bool _subscribed;
        private static bool _dirty;
        private static float _heartbeat;
        private const float HeartbeatSeconds = 2f;

        public static void Init()
        {
        }

        /// <summary>Subscribe to NetworkingClient.EventReceived once it exists.</summary>
        public static void EnsureReady()
        {
            if (_subscribed) return;
            var client = PhotonNetwork.NetworkingClient;
            // This returns without setting _subscribed when outside a room. Raise calls it before
            // each multiplayer send, so subscription is retried until it succeeds.
            if (client == null || !PhotonNetwork.InRoom) return;
            client.EventReceived += OnPhotonEvent;
            _subscribed = true;
            Plugin.Log.LogInfo($"[Net] Subscribed to Photon events on fixed code {EventCode}.");
        }

        public static void MarkDirty() => _dirty = true;

        /// <summary>Called on host when the round changes — fresh carnival state.</summary>
        public static void ResetRound()
        {
            // Marking dirty makes the host's next Tick send the fresh state at once instead of
            // waiting out the heartbeat.
            State = new CarnivalState();
            MarkDirty();
        }

        /// <summary>New shop from the truck: clear round state but KEEP the klutz mark.</summary>
        public static void ResetRoundPreservingKlutz()
        {
            var klutz = State.KlutzName;
            State = new CarnivalState { KlutzName = klutz };
            MarkDirty();
        }

        /// <summary>Host heartbeat so late joiners and rare missed packets still sync.</summary>
        public static void Tick()
        {
            // With no MarkDirty at 60 fps, _heartbeat falls by about 0.0167 per frame from 2, so a
            // snapshot goes out roughly every 120 frames. A MarkDirty sends on the next tick and
            // restarts the 2-second count. The first tick always sends, because _heartbeat starts
            // at zero.
            if (!IsAuthority) return;
            _heartbeat -= Time.deltaTime;
            if (!_dirty && _heartbeat > 0f) return;
            _dirty = false;
            _heartbeat = HeartbeatSeconds;
            Raise(MsgState, State.Pack());
        }

        public static void SendPoof(Vector3[] positions)
        {
            if (!IsAuthority || positions == null || positions.Length == 0) return;
            // Each Vector3 is boxed into an object array, and the MsgPoof case in Dispatch unboxes
            // them one by one.
            var o = new object[positions.Length];
            for (int i = 0; i < positions.Length; i++) o[i] = positions[i];
            Raise(MsgPoof, o);
        }

        public static void SendPing(int type, Vector3 position)
        {
            if (!IsAuthority) return;
            Raise(MsgPing, new object[] { type, position });
        }

        public static void Broadcast(string text, float seconds = 4f)
        {
            // Empty text is never sent. The seconds value passes through unchanged to OnBroadcast
            // listeners as the display time.
            if (!IsAuthority || string.IsNullOrEmpty(text)) return;
            Raise(MsgText, new object[] { text, seconds });
        }

        // ---------------------------------------------------------------------------------------

        private static readonly RaiseEventOptions ToAll = new RaiseEventOptions
        {
            Receivers = ReceiverGroup.All
        };

        private static bool _loggedFirstReceive;

        /// <summary>
        /// Each payload is wrapped as [Magic, msgType, payload], the shape OnPhotonEvent checks.
        /// Exceptions are logged rather than thrown, so a failed send does not stop the caller.
        /// </summary>
        private static void Raise(byte msgType, object payload)
        {
            try
            {
                var data = new object[] { Magic, msgType, payload };
                if (SemiFunc.IsMultiplayer())
                {
                    EnsureReady();
                    // EnsureReady may have returned without subscribing, so this InRoom check
                    // alone decides whether the send happens.
                    if (!PhotonNetwork.InRoom) return;
                    // ToAll includes the sender, so the host receives its own messages and
                    // dispatches them through OnPhotonEvent like any other peer.
                    PhotonNetwork.RaiseEvent(EventCode, data, ToAll, SendOptions.SendReliable);
                }
                else
                {
                    // Singleplayer: nothing to sync, drive local handlers directly.
                    Dispatch(msgType, payload);
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"[Net] Raise({msgType}) failed: {e.Message}");
            }
        }

        private static void OnPhotonEvent(EventData e)
        {
            if (e.Code != EventCode) return;
            try
            {
                // An event with the right code but the wrong shape or Magic is ignored silently. A
                // slot 0 that Convert can't turn into an int throws and ends in the catch below.
                if (!(e.CustomData is object[] data) || data.Length < 3) return;
                if (Convert.ToInt32(data[0]) != Magic) return;

                var msgType = Convert.ToByte(data[1]);
                // Only acks may come from any player; everything else is host-owned.
                if (msgType != MsgVibeAck && !IsFromMasterClient(e.Sender)) return;
                // This log fires once per session and only on a peer that is not the authority.
                if (!_loggedFirstReceive && !IsAuthority)
                {
                    _loggedFirstReceive = true;
                    Plugin.Log.LogInfo("[Net] First host event received — client sync is live.");
                }
                Dispatch(msgType, data[2]);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"[Net] Bad event payload: {ex.Message}");
            }
        }

        /// <summary>
        /// Actor numbers are compared. When no master client is known, the check fails and the
        /// event is dropped.
        /// </summary>
        private static bool IsFromMasterClient(int sender)
        {
            var master = PhotonNetwork.MasterClient;
            return master != null && master.ActorNumber == sender;
        }

        /// <summary>
        /// Received events and singleplayer sends both arrive here, so the handlers behave the same
        /// in both modes. Unknown types fall through and do nothing. A payload of the wrong shape
        /// throws a cast exception, which every caller catches and logs.
        /// </summary>
        private static void Dispatch(byte msgType, object payload)
        {
            switch (msgType)
            {
                case MsgState:
                    // Each state message replaces the whole State object on a client. Listeners
                    // should therefore read Net.State again after the event and not keep an old
                    // reference. The authority keeps its own State: its echoed snapshot may be
                    // older than changes made since it was sent.
                    if (!IsAuthority) State = CarnivalState.Unpack((object[])payload);
                    OnStateChanged?.Invoke();
                    break;
                case MsgPoof:
                {
                    // Each element must be a boxed Vector3, or the unboxing cast throws.
                    var arr = (object[])payload;
                    var ps = new Vector3[arr.Length];
                    for (int i = 0; i < arr.Length; i++) ps[i] = (Vector3)arr[i];
                    OnPoof?.Invoke(ps);
                    break;
                }
                case MsgPing:
                {
                    var arr = (object[])payload;
                    // The layout is [type, position], as built by SendPing.
                    OnPing?.Invoke(Convert.ToInt32(arr[0]), (Vector3)arr[1]);
                    break;
                }
                case MsgText:
                {
                    var arr = (object[])payload;
                    // The layout is [text, seconds], as built by Broadcast.
                    OnBroadcast?.Invoke((string)arr[0], Convert.ToSingle(arr[1]));
                    break;
                }
                case MsgVibeCheck:
                    HandleVibeCheck(payload);
                    break;
                case MsgVibeAck:
                    HandleVibeAck(payload);
                    break;
            }
        }

        // ---------------------------------------------------------------------------------------
        // Cross-Mod Lobby Vibe Check (Synchronization & Prefab Validation)
        // ---------------------------------------------------------------------------------------

        public static void TriggerVibeCheck()
        {
            // The text goes through Broadcast, which sends only from the authority. The check
            // message goes straight to Raise, which has no such gate. HandleVibeCheck never reads
            // the UTC tick payload.
            Plugin.Log.LogInfo("[Net] Triggering Lobby Vibe Check...");
            Broadcast("[VIBE CHECK] Initiating network sync check across lobby...", 4f);

            // Raise vibe check event directly
            Raise(MsgVibeCheck, new object[] { DateTime.UtcNow.Ticks });
        }

        private static void HandleVibeCheck(object payload)
        {
            try
            {
                // The name falls back to "LocalPlayer" when there is no local player or the
                // nickname is empty.
                string playerName = (PhotonNetwork.LocalPlayer != null && !string.IsNullOrEmpty(PhotonNetwork.NickName)) 
                    ? PhotonNetwork.NickName 
                    : "LocalPlayer";
                string version = PluginInfo.VERSION;
                string klutzStatus = string.IsNullOrEmpty(State.KlutzName) ? "None" : State.KlutzName;
                // This uses integer division by 7, so a length of 21 reports 3 and a length of 20
                // reports 2.
                int portalCount = State.PortalData != null ? State.PortalData.Length / 7 : 0;

                // Check registered prefabs in PhotonPool
                bool prefabsLoaded = true;
                // prefabsLoaded stays true when there is no pool, the pool is not a
                // MultiplayerPool, or it has no cache. Only a cache that lacks one of the listed
                // paths sets it to false.
                if (PhotonNetwork.PrefabPool != null)
                {
                    var pool = PhotonNetwork.PrefabPool as MultiplayerPool;
                    if (pool != null && pool.ResourceCache != null)
                    {
                        string[] criticalPrefabs = new string[]
                        {
                            "Items/Item Jumper Cables",
                            "Items/Item Portal Gun",
                            "Items/Item Chaos Power-Up",
                            "Items/Item Weenie Box"
                        };
                        // The loop stops at the first missing path, because one is enough to
                        // report MISSING.
                        foreach (var p in criticalPrefabs)
                        {
                            if (!pool.ResourceCache.ContainsKey(p))
                            {
                                prefabsLoaded = false;
                                break;
                            }
                        }
                    }
                }

                // Visual and audio confirmation at the local avatar
                var pa = PlayerAvatar.instance;
                if (pa != null)
                {
                    // SendPoof sends only from the authority, so this raises nothing on other
                    // peers. The sound below still plays locally on every peer that has an avatar.
                    SendPoof(new Vector3[] { pa.transform.position + Vector3.up * 0.2f });

                    var clip = SoundBank.RandomFart();
                    if (clip != null)
                        AudioSource.PlayClipAtPoint(clip, pa.transform.position, 1f);
                }

                // Send ACK back with metrics
                var ackPayload = new object[] { playerName, version, klutzStatus, portalCount, prefabsLoaded };
                // Every peer that handles the check replies, the host included. Acks are the one
                // type OnPhotonEvent accepts from any sender.
                Raise(MsgVibeAck, ackPayload);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"[Net] HandleVibeCheck error: {ex.Message}");
            }
        }

        private static void HandleVibeAck(object payload)
        {
            try
            {
                // The field order must match ackPayload in HandleVibeCheck: name, version, klutz,
                // portal count, prefab flag.
                var arr = (object[])payload;
                string player = Convert.ToString(arr[0]);
                string version = Convert.ToString(arr[1]);
                string klutz = Convert.ToString(arr[2]);
                int portals = Convert.ToInt32(arr[3]);
                bool prefabsLoaded = Convert.ToBoolean(arr[4]);

                string status = $"💚 [VIBE CHECK PASS] {player} (v{version}) | Klutz: {klutz} | Portals: {portals} | Prefabs: {(prefabsLoaded ? "OK" : "MISSING")}";
                Plugin.Log.LogInfo($"[VibeCheck] {status}");
                // Broadcast sends only from the authority, so the status text reaches players only
                // when the host handles an ack. Other peers just log it.
                Broadcast(status, 6.0f);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"[Net] HandleVibeAck error: {ex.Message}");
            }
        }
        // ---------------------------------------------------------------------------------------
        // Lookups
        // ---------------------------------------------------------------------------------------

        /// <summary>
        /// Locate a PlayerAvatar instance by its Photon ViewID deterministically.
        /// Checks the immediate GameObject, children, and parents to be robust.
        /// </summary>
        public static PlayerAvatar FindAvatar(int avatarViewID)
        {
            // View IDs of zero or below return null straight away.
            if (avatarViewID <= 0) return null;

            var pv = PhotonView.Find(avatarViewID);
            if (pv != null)
            {
                // Search the whole hierarchy around the view for the avatar component.
                var local = pv.GetComponent<PlayerAvatar>()
                         ?? pv.GetComponentInChildren<PlayerAvatar>(true)
                         ?? pv.GetComponentInParent<PlayerAvatar>();
                if (local != null) return local;
            }

            // This fallback runs when the view is not found or has no avatar near it. It scans
            // every PlayerAvatar in the scene and compares each one's view ID, which costs a full
            // object search.
            var all = UnityEngine.Object.FindObjectsOfType<PlayerAvatar>();
            foreach (var a in all)
            {
                if (a == null) continue;
                // The avatar's own photonView field is tried first, then a PhotonView on its
                // object, its parents and its children.
                var apv = a.photonView ?? a.GetComponent<PhotonView>() ?? a.GetComponentInParent<PhotonView>() ?? a.GetComponentInChildren<PhotonView>(true);
                if (apv != null && apv.ViewID == avatarViewID) return a;
            }
            return null;
        }

        public static GameObject FindViewObject(int viewID)
        {
            // Unlike FindAvatar, an ID of zero passes this check and goes on to PhotonView.Find.
            if (viewID < 0) return null;
            var pv = PhotonView.Find(viewID);
            return pv != null ? pv.gameObject : null;
        }
    }
}

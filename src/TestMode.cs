using ChaosCarnival.Features;
using UnityEngine;

namespace ChaosCarnival
{
    public static class TestMode
    {
        public static bool On => Plugin.Enabled && Plugin.CfgTestMode.Value;

        // Chosen spawn anchor — every playtest item is placed here.
        public static Vector3 Anchor { get; private set; } = Vector3.zero;
        private static float _pendingTimer = -1f;
        private static bool _placedCursed, _placedLottery, _placedCustoms;
        private static bool _placedCables, _placedGun, _placedPowerUp, _placedBox;

        // Called host-side when a round activates with Test Mode on.
        public static void QueuePlacement()
        {
            if (!On || !Net.IsAuthority) return;
            _placedCursed = false; _placedLottery = false; _placedCustoms = false;
            _placedCables = false; _placedGun = false; _placedPowerUp = false; _placedBox = false;
            _pendingTimer = 2f;
        }

        // Called host-side EVERY frame — retries until the level/player exist.
        public static void Tick()
        {
            // The timer doubles as the queue flag: a negative value means nothing is queued, so
            // Tick costs nothing outside a pending placement.
            if (!On || !Net.IsAuthority || _pendingTimer < 0f) return;
            _pendingTimer -= Time.deltaTime;
            if (_pendingTimer > 0f) return;
            // The retry interval is reset before placing, so a partial success keeps retrying;
            // only when all three groups have landed does the timer go back to -1.
            _pendingTimer = 1.2f; // retry every ~1.2s until everything lands
            HostPlaceItems();
            if (_placedCursed && _placedLottery && _placedCustoms) _pendingTimer = -1f;
        }

        public static void HostPlaceItems()
        {
            if (!On || !Net.IsAuthority) return;
            Anchor = FindAnchor();
            // Vector3.zero is the "not found" result of FindAnchor, so a player standing exactly
            // at the world origin also counts as not ready.
            if (Anchor == Vector3.zero) return; // level not ready yet — retried on the next attempt

            // Scene carnival items → anchor ring.
            if (!_placedCursed && Net.State.CursedViewID != -1 &&
                Place(Net.State.CursedViewID, Anchor + Vector3.forward * 1.5f + Vector3.up * 0.2f))
                _placedCursed = true;
            if (!_placedLottery && Net.State.LotteryViewID != -1 &&
                Place(Net.State.LotteryViewID, Anchor + Vector3.left * 1.5f + Vector3.up * 0.2f))
                _placedLottery = true;

            // Custom modular items (Jumper Cables / Portal Gun / Chaos Power-Up /
            // Weenie hiding box) → spawned via REPOLib's item registry at the anchor.
            if (!_placedCustoms)
            {
                // Only one Portal Gun and one hiding box count toward success; each tracked spawn
                // that landed is not dropped again, and the second Portal Gun and the
                // extraction-point box are retried with the first of their kind.
                if (!_placedCables) _placedCables = SpawnCustomItem(CustomItems.JumperCablesName, Anchor + Vector3.back * 1.2f + Vector3.up * 0.6f);
                if (!_placedGun)
                {
                    _placedGun = SpawnCustomItem(CustomItems.PortalGunName, Anchor + Vector3.back * 2.0f + Vector3.left * 0.5f + Vector3.up * 0.6f);
                    SpawnCustomItem(CustomItems.PortalGunName, Anchor + Vector3.back * 2.0f + Vector3.right * 0.5f + Vector3.up * 0.6f);
                }
                if (!_placedPowerUp) _placedPowerUp = SpawnCustomItem(CustomItems.PowerUpName, Anchor + Vector3.back * 2.8f + Vector3.up * 0.6f);
                if (!_placedBox)
                {
                    _placedBox = SpawnCustomItem(CustomItems.WeenieBoxName, Anchor + Vector3.right * 1.5f + Vector3.up * 0.6f);
                    // Also right outside the truck exit — easy to find.
                    var ext = Object.FindObjectOfType<ExtractionPoint>();
                    if (ext != null) SpawnCustomItem(CustomItems.WeenieBoxName, ext.transform.position + Vector3.right * 2.5f + Vector3.up * 1.0f);
                }
                if (_placedCables && _placedGun && _placedPowerUp && _placedBox) _placedCustoms = true;
            }
        }

        // Picking an item up → it stops being frozen in place.
        public static void HostOnGrab(PhysGrabObject obj)
        {
            if (!On || !Net.IsAuthority || obj == null) return;
            var rb = obj.GetComponent<Rigidbody>();
            // Only a body frozen by Place is released; bodies that are already dynamic are left
            // untouched.
            if (rb != null && rb.isKinematic) rb.isKinematic = false;
        }

        // Spawns a modular item by its registered item name via REPOLib; returns success.
        private static bool SpawnCustomItem(string itemName, Vector3 position)
        {
            try
            {
                // Items are matched by exact itemName, so a renamed item never spawns and the
                // caller keeps retrying. Only the first match that spawns counts.
                foreach (var item in REPOLib.Modules.Items.AllItems)
                {
                    if (item == null || item.itemName != itemName) continue;
                    if (REPOLib.Modules.Items.SpawnItem(item, position, Quaternion.identity) != null)
                    {
                        Plugin.Log.LogInfo($"[Test] Dropped \"{itemName}\" at spawn.");
                        return true;
                    }
                }
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning($"[Test] Spawn \"{itemName}\" failed: {e.Message}");
            }
            return false;
        }

        // Host-side: move the object to `position` — its transform, the physics body,
        // and the synced toilet position. `freeze` makes it a static display (it
        // becomes movable again the moment someone picks it up).
        public static bool Place(int viewID, Vector3 position, bool freeze = true)
        {
            if (viewID == -1) return false;
            var go = Net.FindViewObject(viewID);
            if (go == null) return false;
            // Transform and Rigidbody are both set and velocities cleared, so the physics step
            // doesn't pull the object back or carry old momentum.
            go.transform.position = position;
            go.transform.rotation = Quaternion.identity;
            var pgo = go.GetComponent<PhysGrabObject>();
            if (pgo != null) // also move PhysGrabObject's own transform anchors
            {
                pgo.transform.position = position;
                pgo.transform.rotation = Quaternion.identity;
            }
            var rb = go.GetComponent<Rigidbody>();
            if (rb != null)
            {
                rb.position = position;
                rb.rotation = Quaternion.identity;
                rb.velocity = Vector3.zero;
                rb.angularVelocity = Vector3.zero;
                rb.isKinematic = freeze;
            }
            // The toilet's position also lives in synced state, so it is written there and marked
            // dirty; otherwise the synced value would keep its old spot.
            if (viewID == Net.State.ToiletViewID)
            {
                Net.State.ToiletPos = new[] { position.x, position.y, position.z };
                Net.MarkDirty();
            }
            return true;
        }

        // Anchor search order: local player → any PlayerAvatar → SpawnPoint →
        // LevelGenerator position as a last resort.
        private static Vector3 FindAnchor()
        {
            // Local player works for everyone; other players as a fallback.
            PlayerAvatar ls = PlayerAvatar.instance;
            // A local avatar still at the origin is taken as not yet placed, and the search moves
            // on to the other avatars.
            if (ls != null && ls.transform.position != Vector3.zero) return ls.transform.position;
            foreach (var p in Object.FindObjectsOfType<PlayerAvatar>())
                if (p != null && p != ls) return p.transform.position;
            var sp = Object.FindObjectOfType<SpawnPoint>();
            if (sp != null) return sp.transform.position;
            var gen = Object.FindObjectOfType<LevelGenerator>();
            return gen != null ? gen.transform.position : Vector3.zero;
        }

        private static void Chat(string msg)
        {
            if (ChatManager.instance != null) ChatManager.instance.ForceSendMessage(msg);
        }
    }
}

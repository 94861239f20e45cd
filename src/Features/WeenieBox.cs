/*
 * Runs the Weenie Box feature. The host spawns a cart when the item is used and keeps its
 * PhotonView ID in a synced array, which it prunes once a cart can't be found. Every peer's Tick
 * attaches a WeenieBoxController to each listed object, then watches whether the local player
 * crawls within the configured radius of any controller. The damage and chase checks use the same
 * crawling-and-radius test, returning false when it matches. Each controller freezes its cart,
 * swaps in a custom mesh and removes the cart when its timer runs out.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using Photon.Pun;

namespace ChaosCarnival.Features
{
    public static class WeenieBox
    {
        /// <summary>
        /// True if the local player was crawling inside a box radius on the previous Tick, so the
        /// chat line fires once per entry and not every frame.
        /// </summary>
        private static bool _insideBoxProne;

        /// <summary>
        /// Needs both the global plugin switch and this feature's config entry; Tick, both block
        /// checks and HandleUse test it first.
        /// </summary>
        public static bool On
        {
            get { return Plugin.Enabled && Plugin.CfgWeenieBox.Value; }
        }

        /// <summary>
        /// Adds a controller to each synced ID's object that lacks one, so peers that didn't spawn
        /// the cart still get its behaviour; IDs that don't resolve yet are retried on the next
        /// Tick.
        /// </summary>
        private static void ReconcileControllers()
        {
            int[] ids = Net.State.WeenieBoxViewIDs;
            if (ids == null || ids.Length == 0) return;
            foreach (int id in ids)
            {
                GameObject go = Net.FindViewObject(id);
                if (go != null && go.GetComponent<WeenieBoxController>() == null)
                {
                    go.AddComponent<WeenieBoxController>();
                    Plugin.Log.LogInfo($"[Weenie] Attached WeenieBoxController to deployed cart (view {id}).");
                }
            }
        }

        /// <summary>
        /// Negative IDs and IDs already listed are ignored; otherwise it builds a new array one
        /// longer, e.g. [12, 40] plus 57 gives [12, 40, 57], and flags the state for sync.
        /// </summary>
        public static void HostRegisterCart(int viewID)
        {
            if (!Net.IsAuthority || viewID < 0) return;
            int[] cur = Net.State.WeenieBoxViewIDs ?? Array.Empty<int>();
            foreach (int x in cur) if (x == viewID) return;
            int[] next = new int[cur.Length + 1];
            Array.Copy(cur, next, cur.Length);
            next[cur.Length] = viewID;
            Net.State.WeenieBoxViewIDs = next;
            Net.MarkDirty();
        }

        /// <summary>
        /// The array is replaced and marked dirty only when an ID was actually dropped, so an
        /// unchanged list causes no sync each frame.
        /// </summary>
        private static void HostPruneDeadCarts()
        {
            if (!Net.IsAuthority) return;
            int[] cur = Net.State.WeenieBoxViewIDs;
            if (cur == null || cur.Length == 0) return;
            List<int> keep = new List<int>(cur.Length);
            foreach (int id in cur)
            {
                if (Net.FindViewObject(id) != null) keep.Add(id);
            }
            if (keep.Count != cur.Length)
            {
                Net.State.WeenieBoxViewIDs = keep.ToArray();
                Net.MarkDirty();
            }
        }

        public static void Tick()
        {
            if (!On) return;
            // Reconciling first lets carts synced this frame get controllers before the proximity
            // scan, which finds boxes only by that component.
            ReconcileControllers();
            HostPruneDeadCarts();

            PlayerAvatar pa = PlayerAvatar.instance;
            if (pa == null) return;

            // Read by reflection, so a renamed game field would fail here.
            bool prone = Fx.GetField<bool>(pa, "isCrawling");
            bool withinBox = false;
            if (prone)
            {
                WeenieBoxController[] boxes = UnityEngine.Object.FindObjectsOfType<WeenieBoxController>();
                foreach (WeenieBoxController box in boxes)
                {
                    // Same configured radius as the damage and chase checks, so the chat line,
                    // invincibility and lost aggro all switch together.
                    if (Vector3.Distance(pa.transform.position, box.transform.position) < Plugin.CfgWeenieBoxRadius.Value)
                    {
                        withinBox = true;
                        break;
                    }
                }
            }

            // Only the false-to-true transition sends the line.
            if (withinBox && !_insideBoxProne)
            {
                _insideBoxProne = true; // latch on edge
                Chat("I sooo scared. I am a weenie.");
            }
            else if (!withinBox && _insideBoxProne)
            {
                // Clearing the latch lets leaving and re-entering send the line again.
                _insideBoxProne = false;
            }
        }

        /// <summary>
        /// Returns false only when this health belongs to the local player, who is crawling within
        /// radius of any box; every other case, including an exception during the checks, returns
        /// true.
        /// </summary>
        public static bool BlockLocalDamage(PlayerHealth health)
        {
            if (!On) return true;
            try
            {
                PhotonView view = health.GetComponent<PhotonView>();
                // In multiplayer only the owning client decides for its own player; in
                // singleplayer the ownership test is skipped.
                if (view != null && SemiFunc.IsMultiplayer() && !view.IsMine) return true;
                
                PlayerAvatar pa = Fx.GetField<PlayerAvatar>(health, "playerAvatar");
                if (pa == null) return true;
                
                bool isCrawling = Fx.GetField<bool>(pa, "isCrawling");
                if (!isCrawling) return true;
                
                WeenieBoxController[] boxes = UnityEngine.Object.FindObjectsOfType<WeenieBoxController>();
                foreach (WeenieBoxController box in boxes)
                {
                    if (Vector3.Distance(pa.transform.position, box.transform.position) < Plugin.CfgWeenieBoxRadius.Value)
                    {
                        return false; // Weenie is invincible inside prone box
                    }
                }
            }
            catch { }
            
            return true;
        }

        /// <summary>
        /// Unlike the damage check, this runs for any target, not just the local player; on a match
        /// it clears the enemy's target avatar and view ID before returning false.
        /// </summary>
        public static bool BlockChaseTarget(Enemy enemy, PlayerAvatar target)
        {
            if (!On || target == null) return true;
            bool isCrawling = Fx.GetField<bool>(target, "isCrawling");
            if (!isCrawling) return true;
            
            WeenieBoxController[] boxes = UnityEngine.Object.FindObjectsOfType<WeenieBoxController>();
            foreach (WeenieBoxController box in boxes)
            {
                if (Vector3.Distance(target.transform.position, box.transform.position) < Plugin.CfgWeenieBoxRadius.Value)
                {
                    // Block enemy chasing the weenie
                    Fx.SetField(enemy, "TargetPlayerAvatar", null);
                    Fx.SetField(enemy, "TargetPlayerViewID", 0);
                    return false;
                }
            }
            
            return true;
        }

        /// <summary>
        /// Returns false when off, not a Weenie Box, not toggled on, or with no resolvable user;
        /// returns true once consumed or if already used.
        /// </summary>
        public static bool HandleUse(ItemHealthPack pack)
        {
            if (!On) return false;
            ItemAttributes ia = Fx.GetField<ItemAttributes>(pack, "itemAttributes");
            if (!CustomItems.IsWeenieBox(ia)) return false;
            ItemToggle toggle = Fx.GetField<ItemToggle>(pack, "itemToggle");
            if (toggle == null || !toggle.toggleState) return false;
            // An already-used pack returns true without spawning, so repeated calls while toggled
            // don't deploy a second cart.
            if (Fx.GetField<bool>(pack, "used")) return true;

            PlayerAvatar user = SemiFunc.PlayerAvatarGetFromPhotonID(Fx.GetField<int>(toggle, "playerTogglePhotonID"));
            if (user == null) return false;

            // Host: Deploy physical sim cart.
            if (SemiFunc.IsMasterClientOrSingleplayer())
            {
                Item cart = CustomItems.GetCartItem();
                if (cart != null)
                {
                    // Example: a user at the origin facing +z spawns the cart at (0, 0.5, 1.5).
                    Vector3 pos = user.transform.position + user.transform.forward * 1.5f + Vector3.up * 0.5f;
                    GameObject sim = REPOLib.Modules.Items.SpawnItem(cart, pos, Quaternion.identity);
                    
                    if (sim != null)
                    {
                        // The view may sit on a child, inactive ones included; with no view the ID
                        // isn't registered, so ReconcileControllers won't attach a controller to
                        // it.
                        PhotonView pv = sim.GetComponent<PhotonView>() ?? sim.GetComponentInChildren<PhotonView>(true);
                        if (pv != null) HostRegisterCart(pv.ViewID);
                        Plugin.Log.LogInfo($"[Weenie] Deployed Weenie Box physical cart at {pos} (view {(pv != null ? pv.ViewID : -1)}).");
                    }
                }
            }

            // Consume bandage client-side
            Fx.SetField(pack, "used", true);
            // The owner removes the pack over the network, singleplayer destroys it locally, and a
            // non-owning client in multiplayer only marks it used.
            PhotonView selfPv = pack.GetComponent<PhotonView>();
            if (selfPv != null && selfPv.IsMine) PhotonNetwork.Destroy(pack.gameObject);
            else if (!SemiFunc.IsMultiplayer()) UnityEngine.Object.Destroy(pack.gameObject);

            return true;
        }

        /// <summary>
        /// The message is dropped when no chat manager exists.
        /// </summary>
        private static void Chat(string msg) { if (ChatManager.instance != null) ChatManager.instance.ForceSendMessage(msg); }
        /// <summary>
        /// Shared by the cart's glow and its expiry burst.
        /// </summary>
        internal static readonly Color WeeniePink = new Color(1f, 0.4f, 0.6f);
    }

    public class WeenieBoxController : MonoBehaviour
    {
        /// <summary>
        /// Lifetime in seconds, counted separately on each peer from when the controller is
        /// attached there.
        /// </summary>
        private float _lifetime = 900f; // 15 min

        private void Start()
        {
            transform.localScale = new Vector3(1f, 1f, 1f);
            // Velocities are zeroed only while the body is still dynamic; it is then made
            // kinematic and PhysGrabObject disabled so the cart stays where it spawned.
            Rigidbody rb = GetComponent<Rigidbody>();
            if (rb != null)
            {
                if (!rb.isKinematic)
                {
                    rb.velocity = Vector3.zero;
                    rb.angularVelocity = Vector3.zero;
                }
                rb.isKinematic = true;
            }
            PhysGrabObject pgo = GetComponent<PhysGrabObject>();
            if (pgo != null) pgo.enabled = false;

            try
            {
                // The cart's own renderers are hidden only after a mesh loads, so a null result
                // leaves the stock model visible; a thrown error is logged instead.
                GameObject mesh = ObjLoader.Load(System.IO.Path.Combine(ObjLoader.AssetDir, "models", "WeenieBox.obj"), 1f, null);
                if (mesh != null)
                {
                    foreach (Renderer r in GetComponentsInChildren<Renderer>(true))
                    {
                        if (r != null) r.enabled = false;
                    }
                    
                    mesh.transform.SetParent(transform, false);
                    mesh.transform.localPosition = Vector3.zero;
                    mesh.transform.localRotation = Quaternion.identity;
                    
                    MeshFilter mf = mesh.GetComponent<MeshFilter>();
                    if (mf != null && mf.sharedMesh != null)
                    {
                        Bounds b = mf.sharedMesh.bounds;
                        // Scales the longest side to 1.8 units: bounds 0.9 x 0.5 x 0.3 give factor
                        // 0.9 and scale 2; the 0.001 floor avoids dividing by a near-zero size.
                        float factor = Mathf.Max(b.size.x, b.size.y, b.size.z);
                        if (factor > 0.001f)
                        {
                            mesh.transform.localScale = Vector3.one * (1.8f / factor);
                        }
                    }

                    // The earlier hiding loop ran before the mesh was parented, so this only makes
                    // sure the loaded mesh's renderers are on.
                    foreach (Renderer r in mesh.GetComponentsInChildren<Renderer>(true))
                    {
                        if (r != null) r.enabled = true;
                    }
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"[WeenieBox] Failed loading custom WeenieBox.obj: {e.Message}");
            }

            // Applied whether or not the custom mesh loaded.
            Fx.Glow(gameObject, WeenieBox.WeeniePink, 0.35f, 5f, 1.5f);
        }

        private void Update()
        {
            _lifetime -= Time.deltaTime;
            // Every peer shows the burst; the master client destroys the cart over the network,
            // singleplayer destroys it locally, and other clients wait for the networked removal.
            if (_lifetime <= 0f)
            {
                Fx.Poof(transform.position, WeenieBox.WeeniePink, 30);
                if (PhotonNetwork.IsMasterClient) PhotonNetwork.Destroy(gameObject);
                else if (!SemiFunc.IsMultiplayer()) UnityEngine.Object.Destroy(gameObject);
            }
        }
    }
}

using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace ChaosCarnival.Features
{
    /// <summary>
    /// Portal Gun: players only, two-way, 5 minute fuse. First shot sets the
    /// orange exit portal; second shot sets the blue entry portal (two-way).
    /// Each gun keeps its own portal pair, which fades after 5 minutes.
    /// Travelers are placed facing outward into the room.
    /// </summary>
    public static class Portals
    {
        /// <summary>
        /// Record layout: [0] gun view ID, [1] flags (1 = exit, 2 = entry), [2..7] exit position
        /// and direction, [8..13] entry position and direction.
        /// </summary>
        private const int RecordSize = 14; // viewID, flags, exit pos(3) dir(3), entry pos(3) dir(3)
        private static readonly Color ExitOrange = new Color(1f, 0.55f, 0.1f);
        private static readonly Color EntryBlue = new Color(0.2f, 0.55f, 1f);

        private class GunPair
        {
            public bool HasExit;
            public bool HasEntry;
            public Vector3 ExitPos;
            public Vector3 ExitDir;
            public Vector3 EntryPos;
            public Vector3 EntryDir;
            public float Timeout;
        }
        /// <summary>
        /// Keyed by gun view ID. A gun without a PhotonView maps to 0, so such guns share one pair.
        /// </summary>
        private static readonly Dictionary<int, GunPair> _gunPairs = new Dictionary<int, GunPair>();
        /// <summary>
        /// Keys look like "&lt;viewID&gt;:exit" or "&lt;viewID&gt;:entry", which gives one visual
        /// per portal on this client.
        /// </summary>
        private static readonly Dictionary<string, PortalVisual> _visuals = new Dictionary<string, PortalVisual>();
        private static float _teleportCooldown;

        public static bool On
        {
            get { return Plugin.Enabled && Plugin.CfgPortalGun.Value; }
        }

        /// <summary>
        /// Host side: called when a Portal Gun is fired. endPosition is the
        /// game raycast end point (wall hit or max range); the portal is set
        /// just off the hit surface. Each gun keeps its own portal pair
        /// that fades after 5 minutes.
        /// First shot = exit (orange), second shot = entry (blue, two-way).
        /// </summary>
        public static void HostOnGunShot(ItemGun gun, Vector3 endPosition)
        {
            if (!On || !Net.IsAuthority || gun == null) return;
            ItemAttributes att = gun.GetComponent<ItemAttributes>();
            // Only guns whose item name is exactly "Portal Gun" make portals; other guns return
            // here.
            if (att == null || att.item == null || att.item.itemName != CustomItems.PortalGunName) return;

            PhotonView gunPV = gun.GetComponent<PhotonView>();
            int gunID = gunPV != null ? gunPV.ViewID : 0;

            Vector3 muzzle = gun.gunMuzzle != null ? gun.gunMuzzle.position : endPosition + Vector3.up * 0.5f;
            Vector3 fwd = (endPosition - muzzle).normalized;
            // The game's end point matches the muzzle, so any direction is used rather than a NaN
            // from normalizing zero.
            if (fwd.sqrMagnitude < 0.001f) fwd = Vector3.forward;

            // Surface the game already ray-traced. Stand in the room just off
            // the wall, feet on the floor.
            Vector3 normal = -fwd;
            Vector3 hitPoint = endPosition;
            int mask = LayerMask.GetMask("Default", "Map");
            RaycastHit wallHit;
            if (Physics.Raycast(muzzle, fwd, out wallHit, 100f, mask))
            {
                normal = wallHit.normal;
                hitPoint = wallHit.point;
            }

            // The portal sits 0.15 m off the surface along its normal, and that normal is the
            // portal's facing.
            Vector3 pos = hitPoint + normal * 0.15f;
            Vector3 dir = normal;
            RaycastHit floorHit;
            // Only walls (normal less than about 45 degrees from horizontal) are raised; ceiling
            // and floor portals keep their height.
            if (Mathf.Abs(normal.y) < 0.7f &&
                Physics.Raycast(pos + Vector3.up * 0.2f, Vector3.down, out floorHit, 2f, mask))
            {
                float floorY = floorHit.point.y + 0.97f; // capsule half-height + skin
                // Only raises the point: a wall hit near the floor goes up to 0.97 m above it, and
                // higher hits stay where they are.
                if (pos.y < floorY) pos.y = floorY;
            }

            // Get or create this gun's pair.
            GunPair pair;
            if (!_gunPairs.TryGetValue(gunID, out pair))
            {
                pair = new GunPair();
                _gunPairs[gunID] = pair;
            }

            if (!pair.HasExit)
            {
                pair.ExitPos = pos;
                pair.ExitDir = dir;
                pair.HasExit = true;
                Chat("[Portal Gun] First portal placed (orange).");
            }
            else if (!pair.HasEntry)
            {
                pair.EntryPos = pos;
                pair.EntryDir = dir;
                pair.HasEntry = true;
                Chat("[Portal Gun] Second portal placed (blue). This gun's portals are TWO-WAY, players only, and fade in 5 minutes.");
            }
            else
            {
                // Both placed for this gun, start a new pair.
                pair.ExitPos = pos;
                pair.ExitDir = dir;
                pair.HasExit = true;
                pair.HasEntry = false;
                Chat("[Portal Gun] Portals reset — new orange portal placed.");
            }
            // Any shot restarts the 300 s fuse for the whole pair, including a portal that was
            // placed earlier.
            pair.Timeout = 300f;
            SyncPairs();
        }

        /// <summary>
        /// Rebuild the network sync from all active pairs.
        /// Format: [viewID, flags, exitPos(3), exitDir(3), entryPos(3), entryDir(3)]
        /// </summary>
        private static void SyncPairs()
        {
            List<float> data = new List<float>();
            foreach (KeyValuePair<int, GunPair> kv in _gunPairs)
            {
                GunPair p = kv.Value;
                // Pairs without an exit are never sent. Entry slots go out even when unset;
                // clients skip them by the flag bits.
                if (!p.HasExit) continue;
                int flags = (p.HasExit ? 1 : 0) | (p.HasEntry ? 2 : 0);
                // IDs are sent as floats and cast back with (int), which is exact only up to 2^24.
                data.Add(kv.Key);
                data.Add(flags);
                data.Add(p.ExitPos.x); data.Add(p.ExitPos.y); data.Add(p.ExitPos.z);
                data.Add(p.ExitDir.x); data.Add(p.ExitDir.y); data.Add(p.ExitDir.z);
                data.Add(p.EntryPos.x); data.Add(p.EntryPos.y); data.Add(p.EntryPos.z);
                data.Add(p.EntryDir.x); data.Add(p.EntryDir.y); data.Add(p.EntryDir.z);
            }
            // The whole array is replaced on each change, so clients always rebuild from the full
            // current list.
            Net.State.PortalData = data.ToArray();
            Net.MarkDirty();
        }

        public static void HostRoundSetup()
        {
            // Only the host dictionary is cleared here; PortalData in Net.State keeps its last
            // contents until SyncPairs runs again.
            _gunPairs.Clear();
        }

        /// <summary>
        /// Host side: fade out portal pairs after 5 minutes.
        /// </summary>
        public static void HostTick()
        {
            if (!Net.IsAuthority) return;
            // Nothing to do once every pair has expired; the final sync happened on the tick that
            // removed the last pair.
            if (_gunPairs.Count == 0) return;

            bool changed = false;
            List<int> toRemove = new List<int>();
            foreach (KeyValuePair<int, GunPair> kv in _gunPairs)
            {
                GunPair p = kv.Value;
                if (p.Timeout > 0)
                {
                    p.Timeout -= Time.deltaTime;
                    if (p.Timeout <= 0)
                    {
                        toRemove.Add(kv.Key);
                        changed = true;
                    }
                }
            }
            // Removal happens after the loop because a Dictionary cannot be changed while it is
            // enumerated.
            foreach (int id in toRemove)
                _gunPairs.Remove(id);

            if (changed)
            {
                if (_gunPairs.Count == 0)
                    Chat("[Portal Gun] The portals fade away.");
                SyncPairs();
            }
        }

        /// <summary>
        /// Client side: refresh portal visuals + light + cameras, and teleport.
        /// </summary>
        public static void Tick()
        {
            if (!On) return;

            float[] data = Net.State.PortalData;
            HashSet<string> active = new HashSet<string>();
            if (data != null && data.Length >= RecordSize)
            {
                // A short trailing record is ignored rather than read past the end of the array.
                for (int i = 0; i + RecordSize <= data.Length; i += RecordSize)
                {
                    int viewID = (int)data[i + 0];
                    int flags = (int)data[i + 1];

                    if ((flags & 1) != 0) // has exit
                    {
                        string key = viewID + ":exit";
                        active.Add(key);
                        EnsureVisual(key, new float[] { data[i + 2], data[i + 3], data[i + 4], data[i + 5], data[i + 6], data[i + 7] },
                            ExitOrange, "ChaosCarnival.PortalExit");
                    }
                    if ((flags & 2) != 0) // has entry
                    {
                        string key = viewID + ":entry";
                        active.Add(key);
                        EnsureVisual(key, new float[] { data[i + 8], data[i + 9], data[i + 10], data[i + 11], data[i + 12], data[i + 13] },
                            EntryBlue, "ChaosCarnival.PortalEntry");
                    }

                    // Two-way cameras for complete pairs, while SeeThroughPortals is on.
                    if ((flags & 1) != 0 && (flags & 2) != 0 && Plugin.CfgPortalView.Value)
                    {
                        string exitKey = viewID + ":exit";
                        string entryKey = viewID + ":entry";
                        PortalVisual exitVis, entryVis;
                        // Cameras are wired only when both visuals exist, which needs both
                        // EnsureVisual calls above to have run this frame.
                        if (_visuals.TryGetValue(exitKey, out exitVis) && _visuals.TryGetValue(entryKey, out entryVis))
                            SetupPortalCameras(exitVis, entryVis);
                    }
                }
            }

            // Remove visuals that are no longer active.
            if (_visuals.Count > 0)
            {
                List<string> remove = new List<string>();
                foreach (KeyValuePair<string, PortalVisual> kv in _visuals)
                    if (!active.Contains(kv.Key))
                        remove.Add(kv.Key);
                foreach (string key in remove)
                {
                    _visuals[key].Cleanup();
                    _visuals.Remove(key);
                }
            }

            TeleportTick(data);
        }

        /// <summary>
        /// Client side: create render textures and cameras for two-way portals.
        /// </summary>
        private static void SetupPortalCameras(PortalVisual exitVis, PortalVisual entryVis)
        {
            if (exitVis == null || entryVis == null || exitVis.Root == null || entryVis.Root == null) return;

            if (exitVis.RenderTex == null)
            {
                exitVis.RenderTex = new RenderTexture(512, 512, 16);
                exitVis.RenderTex.Create();
            }
            if (entryVis.RenderTex == null)
            {
                entryVis.RenderTex = new RenderTexture(512, 512, 16);
                entryVis.RenderTex.Create();
            }

            if (exitVis.PortalCam == null)
            {
                GameObject camObj = new GameObject("PortalCam");
                camObj.transform.SetParent(exitVis.Root.transform, false);
                // The camera sits just in front of its own panel and looks along the portal's
                // facing, into the room.
                camObj.transform.localPosition = new Vector3(0f, 0f, 0.15f);
                camObj.transform.localRotation = Quaternion.identity;
                Camera cam = camObj.AddComponent<Camera>();
                cam.fieldOfView = 65f;
                cam.nearClipPlane = 0.1f;
                cam.farClipPlane = 80f;
                cam.targetTexture = exitVis.RenderTex;
                cam.enabled = true;
                exitVis.PortalCam = cam;
            }

            if (entryVis.PortalCam == null)
            {
                GameObject camObj = new GameObject("PortalCam");
                camObj.transform.SetParent(entryVis.Root.transform, false);
                camObj.transform.localPosition = new Vector3(0f, 0f, 0.15f);
                camObj.transform.localRotation = Quaternion.identity;
                Camera cam = camObj.AddComponent<Camera>();
                cam.fieldOfView = 65f;
                cam.nearClipPlane = 0.1f;
                cam.farClipPlane = 80f;
                cam.targetTexture = entryVis.RenderTex;
                cam.enabled = true;
                entryVis.PortalCam = cam;
            }

            // Swap textures: entry plane shows exit camera, exit plane shows entry camera.
            if (entryVis.Mat != null && entryVis.Mat.mainTexture != exitVis.RenderTex)
            {
                entryVis.Mat.mainTexture = exitVis.RenderTex;
                // White tint so the camera image is not coloured by the panel's orange or blue.
                entryVis.Mat.color = Color.white;
            }
            if (exitVis.Mat != null && exitVis.Mat.mainTexture != entryVis.RenderTex)
            {
                exitVis.Mat.mainTexture = entryVis.RenderTex;
                exitVis.Mat.color = Color.white;
            }
        }

        private static void EnsureVisual(string id, float[] data, Color color, string name)
        {
            PortalVisual existing;
            if (_visuals.TryGetValue(id, out existing) &&
                existing.Root != null && existing.For != null &&
                existing.For[0] == data[0] && existing.For[1] == data[1] && existing.For[2] == data[2])
                return; // still the same portal, nothing to rebuild

            // Rebuilding drops the old camera and texture; SetupPortalCameras makes new ones on
            // the next complete-pair pass.
            if (existing != null)
                existing.Cleanup();

            Vector3 pos = new Vector3(data[0], data[1], data[2]);
            Vector3 dir = new Vector3(data[3], data[4], data[5]);

            GameObject root = new GameObject(name);
            root.transform.position = pos;
            root.transform.rotation = Quaternion.LookRotation(dir.sqrMagnitude > 0.01f ? dir : Vector3.forward);

            // Thin vertical panel facing out of the surface.
            GameObject plane = GameObject.CreatePrimitive(PrimitiveType.Cube);
            // The collider is removed so the panel never blocks players or items walking into the
            // portal.
            UnityEngine.Object.Destroy(plane.GetComponent<Collider>());
            plane.transform.SetParent(root.transform, false);
            plane.transform.localScale = new Vector3(1.27f, 1.84f, 0.12f);
            Material mat = new Material(Shader.Find("Sprites/Default"));
            mat.color = new Color(color.r, color.g, color.b, 0.75f);
            plane.GetComponent<Renderer>().material = mat;

            Light light = root.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = color;
            light.range = 4f;
            light.intensity = 2.4f;
            light.shadows = LightShadows.None;

            // The data is cloned so the next comparison tests against the values this visual was
            // built from.
            _visuals[id] = new PortalVisual { Root = root, For = (float[])data.Clone(), Mat = mat };
        }

        private static void TeleportTick(float[] data)
        {
            // A cooldown stops the player, who lands within 1.5 m of the destination's trigger
            // radius, from being sent straight back.
            if (_teleportCooldown > 0)
            {
                _teleportCooldown -= Time.deltaTime;
                return;
            }
            // Only the local player is ever moved; each client teleports itself.
            if (data == null || data.Length < RecordSize) return;

            PlayerAvatar avatar = PlayerAvatar.instance;
            if (avatar == null) return;
            Vector3 avPos = avatar.transform.position;

            for (int i = 0; i + RecordSize <= data.Length; i += RecordSize)
            {
                int flags = (int)data[i + 1];
                if ((flags & 3) != 3) continue; // need both exit and entry

                Vector3 exitPos = new Vector3(data[i + 2], data[i + 3], data[i + 4]);
                Vector3 entryPos = new Vector3(data[i + 8], data[i + 9], data[i + 10]);

                // The entry is checked first, so a player within range of both portals goes to the
                // exit.
                if (Vector3.Distance(avPos, entryPos) <= 1.5f)
                {
                    DoTeleport(avatar, entryPos, exitPos, new Vector3(data[i + 5], data[i + 6], data[i + 7]));
                    return;
                }
                if (Vector3.Distance(avPos, exitPos) <= 1.5f)
                {
                    DoTeleport(avatar, exitPos, entryPos, new Vector3(data[i + 11], data[i + 12], data[i + 13]));
                    return;
                }
            }
        }

        private static void DoTeleport(PlayerAvatar avatar, Vector3 fromPos, Vector3 destPos, Vector3 destDir)
        {
            // Place the player one metre in front of the destination portal, feet on the floor.
            Vector3 landing = destPos + destDir * 1.0f;
            int mask = LayerMask.GetMask("Default", "Map");
            // Pointing more than 60 degrees downward counts as a ceiling portal.
            if (destDir.y < -0.5f)
            {
                // Portal on the ceiling (or opening into open air): the landing
                // spot is straight below it, NOT dir*1. Ray down from the portal;
                // if nothing is there, drop below so the capsule falls.
                RaycastHit below;
                landing = Physics.Raycast(destPos + Vector3.down * 0.2f, Vector3.down, out below, 30f, mask)
                    ? below.point + Vector3.up * 0.05f
                    : destPos + Vector3.down * 2f;
            }
            else
            {
                RaycastHit ray;
                if (Physics.Raycast(landing + Vector3.up * 0.5f, Vector3.down, out ray, 5f, mask))
                    landing.y = ray.point.y + 0.05f;
            }

            try
            {
                // Yaw must follow the portal's horizontal FACING (exit direction)
                // so you look out INTO the destination room. destDir may be tilted
                // (ceiling/floor portal), so project to horizontal first.
                Vector3 flat = new Vector3(destDir.x, 0f, destDir.z);
                if (flat.sqrMagnitude < 0.01f)
                {
                    // Pure ceiling/floor exit: face away from the entry portal.
                    flat = new Vector3(destPos.x - fromPos.x, 0f, destPos.z - fromPos.z);
                    if (flat.sqrMagnitude < 0.01f) flat = Vector3.forward;
                }
                flat.Normalize();
                Quaternion lookRot = Quaternion.LookRotation(flat);
                float yaw = lookRot.eulerAngles.y;

                // Move via PlayerController.instance (has rb) — avatar itself has none.
                PlayerController pc = PlayerController.instance;
                if (pc != null)
                {
                    if (pc.rb != null)
                    {
                        pc.rb.position = landing;
                        // A small forward push of 3 m/s carries the player away from the
                        // destination portal.
                        pc.rb.velocity = flat * 3f;
                    }
                    pc.transform.position = landing;
                    pc.transform.rotation = lookRot;
                }
                avatar.transform.position = landing;
                avatar.transform.rotation = lookRot;

                // Reset camera to face the exit direction.
                Fx.SetField(avatar, "clientRotation", lookRot);
                Fx.SetField(avatar, "clientRotationCurrent", lookRot);
                if (CameraAim.Instance != null)
                {
                    Fx.SetField(CameraAim.Instance, "aimHorizontal", yaw);
                    Fx.SetField(CameraAim.Instance, "aimVertical", 0f);
                    Fx.SetField(CameraAim.Instance, "playerAim", lookRot);
                }
                if (Camera.main != null)
                    Camera.main.transform.rotation = lookRot;

                // Move the HELD item too. The grabbed object sits on the
                // old side of the portal; its physGrabPoint is pulled back to
                // where it was grabbed and would snap it to the entry. Move
                // the grabbed rigidbody AND the grab point transforms to the
                // landing spot, then pop the held item posture into the room.
                PhysGrabber grabber = Fx.GetField<PhysGrabber>(avatar, "physGrabber");
                if (grabber != null)
                {
                    // The held item goes 1.2 m ahead and 0.3 m above the landing spot, in the same
                    // direction the player faces.
                    Vector3 heldPos = landing + flat * 1.2f + Vector3.up * 0.3f;
                    PhysGrabObject held = Fx.GetField<PhysGrabObject>(grabber, "grabbedPhysGrabObject");
                    Rigidbody heldBody = Fx.GetField<Rigidbody>(grabber, "grabbedObject");
                    if (heldBody == null && held != null) heldBody = held.GetComponent<Rigidbody>();
                    if (heldBody != null)
                    {
                        heldBody.position = heldPos;
                        heldBody.velocity = flat * 3f;
                        heldBody.transform.position = heldPos;
                        heldBody.transform.rotation = lookRot;
                    }
                    // The grab points are moved along with the body so the grabber does not pull
                    // the item back to the old side.
                    Fx.SetField(grabber, "physGrabPointPosition", heldPos);
                    Fx.SetField(grabber, "physGrabPointPullerPosition", heldPos);
                    Transform grabPoint = Fx.GetField<Transform>(grabber, "physGrabPoint");
                    if (grabPoint != null) grabPoint.position = heldPos;
                    Transform grabPointPuller = Fx.GetField<Transform>(grabber, "physGrabPointPuller");
                    if (grabPointPuller != null) grabPointPuller.position = heldPos;
                }

                // The cooldown is set on both success and failure, so a throwing teleport is not
                // retried every frame.
                _teleportCooldown = 2f;

                Fx.Poof(fromPos, EntryBlue, 18);
                Fx.Poof(landing, ExitOrange, 18);
                Plugin.Log.LogInfo("[Portal] Teleported local player and held item facing outward into room.");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[Portal] Teleport failed: " + ex.Message);
                _teleportCooldown = 2f;
            }
        }

        private static void Chat(string msg)
        {
            Net.Broadcast(msg, 4f);
        }

        private class PortalVisual
        {
            public GameObject Root;
            public float[] For;
            public Camera PortalCam;
            public RenderTexture RenderTex;
            public Material Mat;

            public void Cleanup()
            {
                if (PortalCam != null) UnityEngine.Object.Destroy(PortalCam.gameObject);
                // A render texture must be released and destroyed, or its GPU memory stays held.
                if (RenderTex != null) { RenderTex.Release(); UnityEngine.Object.Destroy(RenderTex); }
                if (Root != null) UnityEngine.Object.Destroy(Root);
                if (Mat != null) UnityEngine.Object.Destroy(Mat);
            }
        }
    }
}

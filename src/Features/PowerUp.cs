using System;
using System.Collections.Generic;
using Photon.Pun;
using REPOLib.Modules;
using UnityEngine;

namespace ChaosCarnival.Features
{
    // Power-Up health pack. Activation gives the holder a red-hot winged buff (stamina,
    // extra jumps, flight height via the tumble-wings upgrade level), a random weapon and a
    // full heal. After 20 s the buff ends and a 10 s stamina penalty follows.
    public static class PowerUp
    {
        private const float BuffSeconds = 20f;
        private const float PenaltySeconds = 10f;

        private static PlayerAvatar _auraAvatar;
        private static readonly Color HotRed = new Color(1f, 0.25f, 0.05f);

        public static bool On { get { return Plugin.Enabled; } }

        // Returns true when this handler owns the pack's action, so the generic
        // shared-pack handling must not run a second time.
        public static bool HandleUse(ItemHealthPack pack)
        {
            if (!On) return false;
            ItemAttributes ia = Fx.GetField<ItemAttributes>(pack, "itemAttributes");
            if (ia == null || ia.item == null || ia.item.itemName != CustomItems.PowerUpName) return false;
            // Clients still return true so the generic pack handling never runs on them. Only the
            // host applies the heal, the upgrade and the consumption.
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return true;

            ItemToggle tog = Fx.GetField<ItemToggle>(pack, "itemToggle");
            // An untoggled or already used pack is claimed but does nothing, so a repeated use
            // cannot stack the buff or restart the timers.
            if (tog == null || !tog.toggleState || Fx.GetField<bool>(pack, "used")) return true;
            int id = Fx.GetField<int>(tog, "playerTogglePhotonID");
            PlayerAvatar who = SemiFunc.PlayerAvatarGetFromPhotonID(id);
            if (who == null) return true;

            try
            {
                PhotonView holderView = who.GetComponent<PhotonView>();
                string name = Fx.GetField<string>(who, "playerName") ?? "Someone";
                // A pack used while another buff runs first takes back the wings that buff granted,
                // since only one holder's grant is remembered.
                RevertWings();
                // PunManager's per-player level API is keyed by steamID, not name.
                _steamID = Fx.GetField<string>(who, "steamID") ?? "";

                PlayerHealth ph = who.playerHealth;
                if (ph != null) ph.HealOther(200, true); // full heal

                // A random weapon drops right in front of them.
                SpawnRandomWeapon(who.transform.position + who.transform.forward * 1f + Vector3.up * 0.5f);

                // Grant tumble-wings levels, remembering how many actually applied.
                if (PunManager.instance != null && !string.IsNullOrEmpty(_steamID))
                {
                    // Upgrading by 0 reads the current level, so the difference after adding
                    // WingsDelta is what was really applied. If the game caps the level, the delta
                    // is smaller than 10, and reverting the full 10 would drop the holder below
                    // where they started.
                    int before = PunManager.instance.UpgradePlayerTumbleWings(_steamID, 0);
                    _appliedWingsDelta = PunManager.instance.UpgradePlayerTumbleWings(_steamID, WingsDelta) - before;
                }

                // A holder with no PhotonView gets -1, which matches no avatar, so no client will
                // show the aura or apply effects for that activation.
                Net.State.PowerUpViewID = holderView != null ? holderView.ViewID : -1;
                Net.State.PowerUpPhase = 1;
                Net.MarkDirty();
                _timer = BuffSeconds;
                // For example, a name of "Ann" gives "... for 20s!", since F0 prints 20f without
                // decimals.
                Chat($"[Power-Up] {name} is RED HOT: weapon, full heal, max flight, infinite stamina and jumps for {BuffSeconds:F0}s!");

                // Consume the pack like any other health pack.
                string inst = Fx.GetField<string>(ia, "instanceName");
                if (!string.IsNullOrEmpty(inst))
                {
                    StatsManager sm = StatsManager.instance;
                    if (sm != null) sm.ItemRemove(inst);
                }
                Fx.SetField(pack, "used", true);
                PhotonView packView = pack.GetComponent<PhotonView>();
                if (SemiFunc.IsMultiplayer() && packView != null)
                    packView.RPC("UsedRPC", RpcTarget.All);
                tog.ToggleDisable(true);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"[Power-Up] Activate failed: {e}");
            }
            return true;
        }

        // --- per-frame (host) ---------------------------------------------------
        private static float _timer;
        private static int _appliedWingsDelta; // tumble-wings level actually granted to the holder

        public static void HostTick()
        {
            // The host alone counts down the phases: 0 is idle, 1 is the buff, 2 is the penalty.
            // Clients only follow the replicated phase.
            if (!On || !Net.IsAuthority || Net.State.PowerUpPhase == 0) return;
            _timer -= Time.deltaTime;
            // A long frame can push the timer below zero. The next phase then starts from a full
            // duration, and the overshoot is not carried over.
            if (_timer > 0f) return;

            if (Net.State.PowerUpPhase == 1)
            {
                // Buff over -> penalty drain.
                RevertWings();
                Net.State.PowerUpPhase = 2;
                Net.MarkDirty();
                _timer = PenaltySeconds;
                Chat($"[Power-Up] Power expired! Stamina drained for {PenaltySeconds:F0}s!");
            }
            else
            {
                // Clearing the view ID together with the phase stops any client from applying
                // effects to a stale avatar.
                Net.State.PowerUpPhase = 0;
                Net.State.PowerUpViewID = -1;
                Net.MarkDirty();
                Chat("[Power-Up] Penalty over. Stamina recovering.");
            }
        }

        // Revert exactly what was granted.
        private static void RevertWings()
        {
            if (_appliedWingsDelta != 0 && PunManager.instance != null && !string.IsNullOrEmpty(_steamID))
                PunManager.instance.UpgradePlayerTumbleWings(_steamID, -_appliedWingsDelta);
            // This is cleared even when no revert ran, so a later activation starts from a
            // zero delta.
            _appliedWingsDelta = 0;
        }

        private static void SpawnRandomWeapon(Vector3 pos)
        {
            var weapons = new List<Item>();
            foreach (Item it in Items.AllItems)
            {
                if (it == null || it.disabled) continue;
                if (it.itemType != SemiFunc.itemType.gun && it.itemType != SemiFunc.itemType.melee
                    && it.itemType != SemiFunc.itemType.explosive) continue;
                if (it.itemName == CustomItems.PortalGunName) continue;
                weapons.Add(it);
            }
            // With no eligible weapon, nothing is spawned and the rest of the activation carries
            // on.
            if (weapons.Count == 0) return;
            Item pick = weapons[UnityEngine.Random.Range(0, weapons.Count)];
            Items.SpawnItem(pick, pos, Quaternion.identity);
            Plugin.Log.LogInfo($"[Power-Up] Spawned weapon: {pick.itemName}");
        }

        public static void Tick()
        {
            // With the plugin off, passing null strips any aura still showing, so disabling
            // mid-buff leaves no glow behind.
            if (!On) { RenderAura(null); return; }
            CarnivalState s = Net.State;

            // Red winged aura + faint light on whoever is riding the power.
            RenderAura(s.PowerUpPhase == 1 ? Net.FindAvatar(s.PowerUpViewID) : null);

            if (s.PowerUpPhase == 0) return;
            PlayerAvatar me = PlayerAvatar.instance;
            if (me == null) return;
            PhotonView myView = me.GetComponent<PhotonView>();
            // Stamina and jump values are local to the controlling client, so they are only forced
            // on the machine whose avatar matches the stored view ID.
            if (myView == null || myView.ViewID != s.PowerUpViewID) return;
            PlayerController pc = PlayerController.instance;
            if (pc == null) return;

            if (s.PowerUpPhase == 1)
            {
                // This is reset every frame instead of once, so anything the game drains during
                // the buff is refilled straight away.
                pc.EnergyCurrent = pc.EnergyStart; // no stamina drain
                // Refilling the extra-jump counter every frame keeps the jumps effectively
                // unlimited while phase 1 lasts.
                Fx.SetField(pc, "JumpExtraCurrent", 9);
            }
            else
            {
                pc.EnergyCurrent = 0f; // the penalty
            }
        }

        private static void RenderAura(PlayerAvatar target)
        {
            // Calling this every frame with the same target is a no-op, so the aura and the light
            // are built only when the target changes.
            if (_auraAvatar == target) return;
            if (_auraAvatar != null)
            {
                Fx.RemoveAura(_auraAvatar.gameObject);
                // The light is found by the name it was created with, so the two names must stay
                // identical.
                var child = _auraAvatar.transform.Find("ChaosCarnival.PowerLight");
                if (child != null) UnityEngine.Object.Destroy(child.gameObject);
            }
            _auraAvatar = target;
            if (target == null) return;
            Fx.Aura(target.gameObject, HotRed);
            var go = new GameObject("ChaosCarnival.PowerLight");
            go.transform.SetParent(target.transform, false);
            go.transform.localPosition = Vector3.up * 0.8f;
            var l = go.AddComponent<Light>();
            l.type = LightType.Point;
            l.color = HotRed;
            l.range = 5f;
            l.intensity = 2.6f;
            l.shadows = LightShadows.None;
        }

        private static string _steamID = "";

        private static void Chat(string msg)
        {
            Net.Broadcast(msg, 4f);
        }

        private const int WingsDelta = 10;
    }
}

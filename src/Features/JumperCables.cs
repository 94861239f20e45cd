using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace ChaosCarnival.Features
{
    /// <summary>
    /// Jumper Cables revive cable. Holding it (toggled on) near a fallen teammate's head
    /// and using it revives them at the cost of some of the reviver's health.
    /// </summary>
    public static class JumperCables
    {
        /// <summary>Health the reviver spares for the revived teammate.</summary>
        private const int TransferHealth = 50;
        /// <summary>How close the reviver must be to the fallen teammate's head.</summary>
        private const float ReviveRange = 5f;

        /// <summary>
        /// Handles a healthpack use. Returns false for anything that is not the
        /// Jumper Cables (or when the mod is off), true when the use was handled here.
        /// </summary>
        public static bool HandleUse(ItemHealthPack pack)
        {
            // Returning false lets the normal healthpack use run.
            if (!Plugin.Enabled) return false;

            // Only our own clone takes over; a vanilla healthpack still heals.
            if (!CustomItems.IsJumperCables(Fx.GetField<ItemAttributes>(pack, "itemAttributes"))) return false;

            // Only the host (or singleplayer) decides the outcome.
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return true;

            var toggle = Fx.GetField<ItemToggle>(pack, "itemToggle");
            // The item must be toggled on. An untoggled use is swallowed without effect.
            if (toggle == null || !toggle.toggleState) return true;

            int myPhoton = Fx.GetField<int>(toggle, "playerTogglePhotonID");
            var me = SemiFunc.PlayerAvatarGetFromPhotonID(myPhoton);
            if (me == null) return true;

            var head = FindNearestDeadHead(pack.transform.position);
            if (head == null || head.playerAvatar == null)
            {
                Reject(pack, toggle, "[Jumper Cables] No fallen teammate in range. Get closer to their head.");
                return true;
            }

            int myHealth = me.playerHealth != null ? Fx.GetField<int>(me.playerHealth, "health") : 0;
            // The reviver must keep at least 1 HP, so the transfer is capped at health minus 1. At
            // 30 HP the transfer is min(50, 29) = 29.
            if (myHealth <= 1)
            {
                Reject(pack, toggle, "[Jumper Cables] You only have 1 HP left! Cannot spare any health.");
                return true;
            }

            int transfer = Mathf.Min(TransferHealth, myHealth - 1);
            try
            {
                var ally = head.playerAvatar;
                // Revives first, then hurts the reviver and heals the ally by the same amount. If
                // any step throws, the rest is skipped and only logged.
                ally.Revive(false);
                me.playerHealth.Hurt(transfer, true, -1, false);
                if (ally.playerHealth != null) ally.playerHealth.HealOther(transfer, true);

                string reviverName = Fx.GetField<string>(me, "playerName") ?? "Someone";
                string allyName = Fx.GetField<string>(ally, "playerName") ?? "a teammate";
                Chat($"[Jumper Cables] {reviverName} jump-started {allyName} back to life! (-{transfer} HP)");
                // Toggles off rather than consuming, so the cables stay usable after a revive.
                toggle.ToggleItem(false, -1);
                Plugin.Log.LogInfo($"[Jumper Cables] {reviverName} revived {allyName} (-{transfer} HP).");
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogError($"[Jumper Cables] Revive failed: {ex}");
            }
            return true;
        }

        private static PlayerDeathHead FindNearestDeadHead(Vector3 from)
        {
            PlayerDeathHead best = null;
            // The search starts at ReviveRange, so only heads strictly closer than 5 units
            // qualify, and the nearest one wins.
            float bestDist = ReviveRange;
            foreach (var head in Object.FindObjectsOfType<PlayerDeathHead>())
            {
                if (head == null || head.playerAvatar == null) continue;
                float d = Vector3.Distance(from, head.transform.position);
                if (d < bestDist)
                {
                    bestDist = d;
                    best = head;
                }
            }
            return best;
        }

        /// <summary>Consume and remove the item through the normal networked path.</summary>
        private static void Consume(ItemHealthPack pack, ItemToggle toggle)
        {
            try
            {
                var attrs = Fx.GetField<ItemAttributes>(pack, "itemAttributes");
                string instanceName = attrs != null ? Fx.GetField<string>(attrs, "instanceName") : null;
                // Removes the item from saved stats only when it has an instance name.
                if (!string.IsNullOrEmpty(instanceName) && StatsManager.instance != null)
                    StatsManager.instance.ItemRemove(instanceName);

                Fx.SetField(pack, "used", true);
                var pv = pack.GetComponent<PhotonView>();
                // In singleplayer there is no RPC. Only the local used flag and the toggle are
                // changed.
                if (SemiFunc.IsMultiplayer() && pv != null)
                    pv.RPC("UsedRPC", RpcTarget.All);
                toggle.ToggleDisable(true);
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogWarning($"[Jumper Cables] Consume failed: {ex.Message}");
            }
        }

        /// <summary>Reject a use through the synced path so every client sees it.</summary>
        private static void Reject(ItemHealthPack pack, ItemToggle toggle, string message)
        {
            try
            {
                var pv = pack.GetComponent<PhotonView>();
                // Multiplayer sends RejectRPC to all clients. Singleplayer calls the method
                // directly, since no PhotonView RPC is needed.
                if (SemiFunc.IsMultiplayer() && pv != null)
                    pv.RPC("RejectRPC", RpcTarget.All);
                else
                    Fx.CallMethod(pack, "RejectRPC");
                toggle.ToggleItem(false, -1);
                Chat(message);
            }
            catch { /* best effort */ }
        }

        /// <summary>Chat line everyone in the game sees. Not per-player.</summary>
        private static void Chat(string msg) => Net.Broadcast(msg, 6f);
    }
}

/*
 * Hooks game methods with Harmony so the mod's features run at round setup, level change, grabs,
 * item breaks, extraction, damage, chase targeting, item info text and health pack use. Hooks that
 * change shared game state are usually gated on Plugin.Enabled and Net.IsAuthority, so only the
 * host writes it, while visual hooks run on every peer. Each hook's work runs inside a try/catch,
 * so a feature exception is logged or discarded instead of breaking the game method, and bool
 * prefixes fall back to true so vanilla code still runs. OnValuablesSpawned and OnLevelChange
 * bracket each level's feature state, much of which is keyed by view ids in Net.State. The Photon
 * user id is also renamed when this process is a second local game instance.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using ChaosCarnival.Features;

namespace ChaosCarnival
{
    public static class Patches
    {
        /// <summary>
        /// These are reflected handles on private game fields, resolved once. AccessTools.Field
        /// gives null for a missing field, so each use below checks for null or reads through ?.
        /// first.
        /// </summary>
        private static readonly FieldInfo NameplateText = AccessTools.Field(typeof(WorldSpaceUIPlayerName), "text");
        private static readonly FieldInfo NameplateAvatar = AccessTools.Field(typeof(WorldSpaceUIPlayerName), "playerAvatar");
        private static readonly FieldInfo LastPlayerGrabbing = AccessTools.Field(typeof(PhysGrabObject), "lastPlayerGrabbing");
        private static readonly FieldInfo TotalMaxValueField = AccessTools.Field(typeof(ValuableDirector), "totalMaxValue");

        // ---- round lifecycle --------------------------------------------
        // Fires after a level's valuables are placed.
        [HarmonyPatch(typeof(ValuableDirector), "VolumesAndSwitchSetup")]
        [HarmonyPostfix]
        public static void OnValuablesSpawned()
        {
            try
            {
                // Only the host sets up a round, and only on adventure levels. The Net reset runs
                // before the feature setups so they write into freshly reset round state. Klutz
                // has no setup call here.
                if (!Plugin.Enabled || !Net.IsAuthority || !Plugin.IsAdventureLevel()) return;
                Net.ResetRoundPreservingKlutz();
                Curses.HostRoundSetup();
                Lottery.HostRoundSetup();
                Meltdown.HostRoundSetup();
                Blackout.HostRoundSetup();
                Portals.HostRoundSetup();
                Roulette.HostRoundSetup();
                CustomItems.HostRoundRoll();
                // Test placement is queued last, after every feature has rolled its round state.
                TestMode.QueuePlacement();
                Plugin.Log.LogInfo("[Round] New round initialized.");
            }
            catch (Exception e) { Plugin.Log.LogError($"OnValuablesSpawned: {e}"); }
        }

        // Optional: lift the level's value budget so valuable spawning is uncapped.
        [HarmonyPatch(typeof(ValuableDirector), "SpawnValuable")]
        [HarmonyPrefix]
        public static void OnSpawnValuable(ValuableDirector __instance)
        {
            try
            {
                // As a prefix this runs before every SpawnValuable call, so overwriting
                // totalMaxValue each time keeps the director's budget from limiting spawns,
                // whatever the level had set.
                if (!Plugin.Enabled || !Plugin.CfgUncapLoot.Value) return; // "RemoveValueCap" setting
                if (TotalMaxValueField != null)
                    TotalMaxValueField.SetValue(__instance, 9999999f);
            }
            catch { }
        }

        /// <summary>
        /// This is host-only teardown before the level switches. Curses cleans up last, after the
        /// other features end their rounds. Roulette and Portals have no end step here.
        /// </summary>
        [HarmonyPatch(typeof(RunManager), "ChangeLevel")]
        [HarmonyPrefix]
        public static void OnLevelChange()
        {
            try
            {
                if (!Plugin.Enabled || !Net.IsAuthority) return;
                Klutz.HostRoundEnd();
                Lottery.HostRoundEnd();
                Meltdown.HostRoundEnd();
                Blackout.HostRoundEnd();
                Curses.HostCleanup();
            }
            catch (Exception e) { Plugin.Log.LogError($"OnLevelChange: {e}"); }
        }

        // ---- curse: possess items the instant any player grabs them -----
        [HarmonyPatch(typeof(PhysGrabObject), nameof(PhysGrabObject.GrabStarted))]
        [HarmonyPostfix]
        public static void OnGrabStarted(PhysGrabObject __instance, PhysGrabber player)
        {
            try
            {
                // No Enabled or authority check is made at this point, unlike round setup. The
                // four handlers run in this order for every grab start.
                Curses.HostOnGrab(__instance, player);
                Meltdown.HostOnGrab(__instance, player);
                Roulette.HostOnGrab(__instance, player);
                TestMode.HostOnGrab(__instance);
            }
            catch (Exception e) { Plugin.Log.LogError($"OnGrabStarted: {e}"); }
        }

        // ---- curse: item released ----------------------------------------
        [HarmonyPatch(typeof(PhysGrabObject), nameof(PhysGrabObject.GrabEnded))]
        [HarmonyPostfix]
        public static void OnGrabEnded(PhysGrabObject __instance)
        {
            try
            {
                // Only Curses reacts to a release, again with no gate applied here.
                Curses.HostOnRelease(__instance);
            }
            catch (Exception e) { Plugin.Log.LogError($"OnGrabEnded: {e}"); }
        }

        // ---- item break -> attribute damage to its carrier --------------
        [HarmonyPatch(typeof(PhysGrabObjectImpactDetector), "BreakRPC")]
        [HarmonyPrefix]
        public static bool OnItemBreak(PhysGrabObjectImpactDetector __instance, float valueLost, PhotonMessageInfo _info, PhysGrabObject ___physGrabObject)
        {
            try
            {
                // do not create a feedback loop
                if (Plugin.Enabled && ___physGrabObject != null && Net.State.PossessedPlayerViewID != -1)
                {
                    var view = ___physGrabObject.GetComponent<PhotonView>();
                    // A break of the cursed object while a player is possessed is never blamed on
                    // anyone. This check comes before the authority check, and vanilla BreakRPC
                    // still runs.
                    if (view != null && view.ViewID == Net.State.CursedViewID) return true;
                }

                // Zero or negative losses are not blamed, and only the host records breaks.
                if (!Plugin.Enabled || !Net.IsAuthority || valueLost <= 0f) return true;

                // Identify the most recent holder BEFORE vanilla BreakRPC clears the grab lists.
                string holder = null;
                if (___physGrabObject != null)
                {
                    // Current grabbers are checked first, and the first one with a non-empty
                    // playerName wins. With two holders, blame goes to whichever comes first in
                    // playerGrabbing.
                    if (___physGrabObject.playerGrabbing != null && ___physGrabObject.playerGrabbing.Count > 0)
                    {
                        foreach (var grabber in ___physGrabObject.playerGrabbing)
                        {
                            if (grabber != null && grabber.playerAvatar != null)
                            {
                                string pName = Fx.GetField<string>(grabber.playerAvatar, "playerName");
                                if (!string.IsNullOrEmpty(pName)) { holder = pName; break; }
                            }
                        }
                    }
                    // If no current grabber yields a name, this falls back to the private
                    // lastPlayerGrabbing field, so an item broken while nobody holds it can still
                    // be blamed on its last holder.
                    if (string.IsNullOrEmpty(holder) && LastPlayerGrabbing != null)
                    {
                        var pa = LastPlayerGrabbing.GetValue(___physGrabObject) as PlayerAvatar;
                        if (pa != null)
                            holder = Fx.GetField<string>(pa, "playerName");
                    }
                }

                // Breaks with no holder are ignored. For example, valueLost 1500 with a found
                // holder records the full 1500 against that player's name.
                if (string.IsNullOrEmpty(holder)) return true;
                Klutz.HostRecordBreak(holder, valueLost);
            }
            catch (Exception e) { Plugin.Log.LogError($"OnItemBreak: {e}"); }
            return true; // always run vanilla
        }

        // ---- nameplate letters (runs after Update sets the text) --------
        [HarmonyPatch(typeof(WorldSpaceUIPlayerName), "Update")]
        [HarmonyPostfix]
        public static void OnNameplateUpdate(WorldSpaceUIPlayerName __instance)
        {
            try
            {
                if (Plugin.Enabled)
                {
                    // As a postfix this decorates the text Update has just written. Either
                    // reflected value may be null and is passed on as is. Exceptions are dropped
                    // so the per-frame nameplate update keeps going.
                    var tmp = NameplateText?.GetValue(__instance) as TMPro.TextMeshProUGUI;
                    var avatar = NameplateAvatar?.GetValue(__instance) as PlayerAvatar;
                    Klutz.DecorateNameplate(tmp, avatar);
                }
            }
            catch { }
        }
        // ---- Weenie Box Debuff: Immunity ------------------------------
        [HarmonyPatch(typeof(PlayerHealth), "Hurt")]
        [HarmonyPrefix]
        public static bool OnPlayerHurt(PlayerHealth __instance)
        {
            try
            {
                // Returning false from this prefix skips vanilla Hurt, so WeenieBox's answer
                // decides whether the damage applies. On an exception the damage goes through.
                return WeenieBox.BlockLocalDamage(__instance);
            }
            catch { return true; }
        }

        // ---- Weenie Box Debuff: Enemy Blindness -----------------------
        [HarmonyPatch(typeof(Enemy), "SetChaseTarget")]
        [HarmonyPrefix]
        public static bool OnEnemySetChaseTarget(Enemy __instance, PlayerAvatar playerAvatar)
        {
            try
            {
                // A false result cancels the chase target assignment. An exception lets vanilla
                // assign the target.
                return WeenieBox.BlockChaseTarget(__instance, playerAvatar);
            }
            catch { return true; }
        }

        // ---- flavor text for special items ------------------------------
        [HarmonyPatch(typeof(ItemInfoUI), "ItemInfoText")]
        [HarmonyPrefix]
        public static void OnItemInfoText(ItemAttributes _itemAttributes, ref string message)
        {
            try
            {
                // Each feature may rewrite message by ref, and the edited string is what vanilla
                // ItemInfoText receives. Later features see the earlier features' changes.
                Lottery.DecorateItemInfo(_itemAttributes, ref message);
                Meltdown.DecorateItemInfo(_itemAttributes, ref message);
                Roulette.DecorateItemInfo(_itemAttributes, ref message);
            }
            catch { }
        }

        // ---- extraction: one item sucked into the extraction point ------
        [HarmonyPatch(typeof(ExtractionPoint), "DestroyTheFirstPhysObjectsInHaulList")]
        [HarmonyPrefix]
        public static void OnExtractionItemSucked()
        {
            try
            {
                // Running as a prefix means dollarHaulList still holds the object about to be
                // destroyed, and its first entry is the one being sucked in.
                var list = RoundDirector.instance != null ? Fx.GetField<List<GameObject>>(RoundDirector.instance, "dollarHaulList") : null;
                if (list != null && list.Count > 0)
                {
                    var targetGo = list[0];
                    if (targetGo != null)
                    {
                        var pv = targetGo.GetComponent<PhotonView>();
                        if (pv != null)
                        {
                            int viewID = pv.ViewID;
                            // If the cursed object is extracted while a player is possessed, every
                            // peer restores the possession. The host then clears it and adds 30000
                            // to currentHaul, so a haul of 12000 becomes 42000.
                            if (Net.State.PossessedPlayerViewID != -1 && Net.State.CursedViewID != -1 && viewID == Net.State.CursedViewID)
                            {
                                Curses.RestorePossession();
                                if (Net.IsAuthority)
                                {
                                    Curses.HostClearPossession();
                                    int money = Fx.GetField<int>(RoundDirector.instance, "currentHaul");
                                    Fx.SetField(RoundDirector.instance, "currentHaul", money + 30000);
                                    Net.Broadcast("[POSSESSION] EXTRACTED A TEAMMATE?! Secret bonus: +$30,000!", 8f);
                                }
                            }
                            // Token and lottery items are matched by their stored view ids and
                            // handed to their features on the host only. The -1 checks keep an
                            // unset id from matching.
                            if (Net.IsAuthority && Net.State.TokenViewID != -1 && viewID == Net.State.TokenViewID)
                                Roulette.HostOnTokenExtracted();
                            if (Net.IsAuthority && Net.State.LotteryViewID != -1 && viewID == Net.State.LotteryViewID)
                            {
                                Lottery.HostOnExtractionCashout();
                            }
                        }
                    }
                }
            }
            catch (Exception e) { Plugin.Log.LogError($"OnExtractionItemSucked: {e}"); }
        }

        /// <summary>
        /// This handles the whole haul at once. The cursed object is found by view id and checked
        /// for anywhere in dollarHaulList, not only at the front.
        /// </summary>
        [HarmonyPatch(typeof(ExtractionPoint), "DestroyAllPhysObjectsInHaulList")]
        [HarmonyPrefix]
        public static void OnExtractionCashout()
        {
            try
            {
                if (Net.State.PossessedPlayerViewID != -1 && Net.State.CursedViewID != -1)
                {
                    var targetGo = Net.FindViewObject(Net.State.CursedViewID);
                    if (targetGo != null)
                    {
                        var list = RoundDirector.instance != null ? Fx.GetField<List<GameObject>>(RoundDirector.instance, "dollarHaulList") : null;
                        if (list != null && list.Contains(targetGo))
                        {
                            Curses.RestorePossession();
                            if (Net.IsAuthority)
                            {
                                Curses.HostClearPossession();
                                int money = Fx.GetField<int>(RoundDirector.instance, "currentHaul");
                                Fx.SetField(RoundDirector.instance, "currentHaul", money + 30000);
                                Net.Broadcast("[POSSESSION] EXTRACTED A TEAMMATE?! Secret bonus: +$30,000!", 8f);
                            }
                        }
                    }
                }
                // Roulette and Lottery are called on every peer here, with no authority check at
                // this level.
                Roulette.HostOnExtraction();
                Lottery.HostOnExtractionCashout();
            }
            catch (Exception e) { Plugin.Log.LogError($"OnExtractionCashout: {e}"); }
        }

        // ---- physical gun shot teleport --------------------------------
        [HarmonyPatch(typeof(ItemGun), "ShootBulletRPC")]
        [HarmonyPostfix]
        public static void OnGunShot(ItemGun __instance, Vector3 _endPosition)
        {
            try
            {
                // The postfix passes Portals the shot's end position after the vanilla shot RPC
                // has run.
                Portals.HostOnGunShot(__instance, _endPosition);
            }
            catch (Exception e) { Plugin.Log.LogError($"OnGunShot: {e}"); }
        }

        // ---- custom consumables take over the health pack's use ---------
        [HarmonyPatch(typeof(ItemHealthPack), "Update")]
        [HarmonyPrefix]
        public static bool OnHealthPackUpdate(ItemHealthPack __instance)
        {
            try
            {
                // The first feature that claims the pack wins, and vanilla Update is skipped for
                // that frame. The order sets priority if more than one could claim it.
                if (JumperCables.HandleUse(__instance)) return false;
                if (PowerUp.HandleUse(__instance)) return false;
                if (WeenieBox.HandleUse(__instance)) return false;
                return true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"OnHealthPackUpdate: {e}");
            }
            // This is reached only after an exception, so a failing feature still leaves the
            // vanilla health pack working.
            return true;
        }

        [HarmonyPatch(typeof(EnemyGnomeDirector), "Update")]
        [HarmonyPostfix]
        public static void OnGnomeDirectorUpdate()
        {
            // This runs after every gnome director Update. Errors are discarded without logging.
            try { Curses.HostRetargetGoblins(); } catch { }
        }

        /// <summary>
        /// Harmony pre-emptive patch on MultiplayerPool.Instantiate.
        /// Preloads custom network prefabs registered via REPOLib NetworkPrefabs into
        /// MultiplayerPool's ResourceCache so vanilla Instantiate falls back gracefully
        /// if it happens to route to vanilla logic.
        /// </summary>
        [HarmonyPatch(typeof(MultiplayerPool), "Instantiate")]
        [HarmonyPrefix]
        public static bool OnMultiplayerPoolInstantiate(MultiplayerPool __instance, string prefabId, Vector3 position, Quaternion rotation)
        {
            try
            {
                if (string.IsNullOrEmpty(prefabId)) return true;
                // Empty ids and ids already in ResourceCache go straight to vanilla with no
                // lookup.
                if (__instance.ResourceCache != null && __instance.ResourceCache.ContainsKey(prefabId)) return true;

                if (REPOLib.Modules.NetworkPrefabs.Prefabs != null && REPOLib.Modules.NetworkPrefabs.Prefabs.TryGetValue(prefabId, out GameObject customPrefab) && customPrefab != null)
                {
                    if (__instance.ResourceCache != null)
                    {
                        // The mod prefab is cached under the requested id so vanilla Instantiate
                        // can find it. The prefix still returns true and never performs the spawn
                        // itself.
                        __instance.ResourceCache[prefabId] = customPrefab;
                        Plugin.Log.LogInfo($"[MultiplayerPool] Cached REPOLib custom network prefab: \"{prefabId}\"");
                    }
                    return true;
                }

                // This retries with the Items/ prefix toggled: "Items/Box" is looked up as "Box",
                // and "Box" as "Items/Box". On a hit, both keys are cached.
                string altKey = prefabId.StartsWith("Items/") ? prefabId.Substring(6) : "Items/" + prefabId;
                if (REPOLib.Modules.NetworkPrefabs.Prefabs != null && REPOLib.Modules.NetworkPrefabs.Prefabs.TryGetValue(altKey, out GameObject customPrefabAlt) && customPrefabAlt != null)
                {
                    if (__instance.ResourceCache != null)
                    {
                        __instance.ResourceCache[prefabId] = customPrefabAlt;
                        __instance.ResourceCache[altKey] = customPrefabAlt;
                        Plugin.Log.LogInfo($"[MultiplayerPool] Cached REPOLib custom network prefab: \"{altKey}\" (mapped from \"{prefabId}\")");
                    }
                    return true;
                }
            }
            catch (Exception e)
            {
                // Only the message is logged as a warning, and vanilla Instantiate still runs.
                Plugin.Log.LogWarning($"[MultiplayerPool] Prefix error for \"{prefabId}\": {e.Message}");
            }
            return true;
        }

        // ---- Unified Multi-Instance Steam Authentication Override ------------
        [HarmonyPatch(typeof(SteamManager), "SendSteamAuthTicket")]
        [HarmonyPostfix]
        public static void OnSendSteamAuthTicket()
        {
            // The same check runs when the auth ticket is sent and before joining a room. The
            // suffix guard below keeps repeated calls harmless.
            EnsureClient2UserId();
        }

        [HarmonyPatch(typeof(NetworkConnect), "TryJoiningRoom")]
        [HarmonyPrefix]
        public static void OnTryJoiningRoom()
        {
            EnsureClient2UserId();
        }

        /// <summary>
        /// Gives a second local game instance its own Photon UserId by appending _2. An instance
        /// counts as secondary if one of the listed command-line flags is present, or if another
        /// process with this name started before it.
        /// </summary>
        public static void EnsureClient2UserId()
        {
            try
            {
                if (!Plugin.Enabled)
                {
                    return;
                }

                // Check if --alt-user is provided
                var args = Environment.GetCommandLineArgs();
                bool couldBeAlt = false;
                foreach (var arg in args)
                {
                    if (arg.Equals("--alt-user", StringComparison.OrdinalIgnoreCase) ||
                        arg.Equals("--client2", StringComparison.OrdinalIgnoreCase) ||
                        arg.Equals("-client2", StringComparison.OrdinalIgnoreCase))
                    {
                        couldBeAlt = true;
                        break;
                    }
                }

                // If not explicitly set, auto-detect if we are running a second instance of the game
                if (!couldBeAlt)
                {
                    // Without a flag, the process with this name that started earliest is primary.
                    // StartTime can throw for processes that cannot be queried, and those are
                    // skipped. If this process started second, primary ends up as the other one,
                    // so this instance is secondary.
                    using var me = System.Diagnostics.Process.GetCurrentProcess();
                    var all = System.Diagnostics.Process.GetProcessesByName("REPO");
                    if (all.Length > 1)
                    {
                        var primary = me;
                        foreach (var p in all)
                        {
                            try
                            {
                                if (p.StartTime < primary.StartTime)
                                    primary = p;
                            }
                            catch { }
                        }
                        if (primary.Id != me.Id)
                        {
                            couldBeAlt = true;
                        }
                    }
                    // Each handle in the array is released, while the current process handle is
                    // released by the using declaration.
                    foreach (var p in all) p.Dispose();
                }

                if (couldBeAlt)
                {
                    if (PhotonNetwork.AuthValues == null) PhotonNetwork.AuthValues = new AuthenticationValues();
                    
                    string currentUserId = PhotonNetwork.AuthValues.UserId;
                    if (string.IsNullOrEmpty(currentUserId))
                    {
                        // With no UserId yet, one is built from Client2_ and the first eight
                        // characters of a new GUID before the suffix is added.
                        currentUserId = "Client2_" + Guid.NewGuid().ToString().Substring(0, 8);
                    }

                    // An id already ending in _2 is left alone, so calls from both hooks never
                    // stack suffixes.
                    if (!currentUserId.EndsWith("_2"))
                    {
                        PhotonNetwork.AuthValues.UserId = currentUserId + "_2";
                        Plugin.Log.LogInfo($"[MultiInstance] Secondary client detected! Adjusted Photon UserId to \"{PhotonNetwork.AuthValues.UserId}\". Dual-client multiplayer enabled!");
                    }
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"[MultiInstance] Error in EnsureClient2UserId: {ex.Message}");
            }
        }
    }
}

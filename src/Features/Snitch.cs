/*
 * Secretly marks one valuable per round and makes it scream while a player holds it. The host's
 * round setup picks a valuable whose view ID no other feature has claimed, stores that ID in the
 * shared Net.State and marks the state dirty. HostTick then counts down only while the item is
 * grabbed. Each scream sends a type 0 ping, which the static constructor's handler shows as a red
 * poof, and draws enemies to the item. Chat warns on the first scream and names the item after the
 * configured count.
 */
using System.Reflection;
using BepInEx.Logging;
using ChaosCarnival.Patches;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace ChaosCarnival.Features;

/// <summary>
/// Snitch: a hidden item periodically screams while held, drawing nearby enemies to it.
/// The host picks the item at the start of each round.
/// </summary>
public static class Snitch
{
    /// <summary>
    /// Every entry point checks this: the global switch and the snitch setting must both be on.
    /// </summary>
    public static bool On => Plugin.Enabled && Plugin.CfgSnitch.Value;
    private static readonly Color SnitchRed = new(1f, 0.15f, 0.1f);
    private static float _screamTimer;
    private static int _screamCount;
    private static bool _warned, _unmasked;

    static Snitch()
    {
        Net.OnPing += (type, pos) =>
        {
            if (type == 0) Fx.Poof(pos, SnitchRed, 14);
        };
    }

    // ---- lifecycle ----------------------------------------------------------------------

    public static void HostRoundSetup()
    {
        if (!On || !Net.IsAuthority) return;
        _screamTimer = 0f;
        _screamCount = 0;
        // Counters reset before the feature roll, so a round without a snitch still starts clean.
        _warned = _unmasked = false;

        if (!Plugin.FeatureRoll()) return;

        var valuables = Object.FindObjectsOfType<ValuableObject>();
        if (valuables == null || valuables.Length < 4) return;
        // Up to 25 random tries. Picks with no PhotonView or with another feature's ID are
        // skipped, so the round can end with no snitch.
        for (int attempt = 0; attempt < 25; attempt++)
        {
            var pick = valuables[Random.Range(0, valuables.Length)];
            var view = pick.GetComponent<PhotonView>();
            if (view == null) continue;
            int id = view.ViewID;
            var s = Net.State;
            if (id == s.CursedViewID || id == s.LotteryViewID || id == s.ToiletViewID || id == s.MeltdownViewID) continue;
            s.SnitchViewID = id;
            Net.MarkDirty();
            Plugin.Log.LogInfo($"[Snitch] \"{pick.name}\" (view {id}) is the snitch. Shhh.");
            return;
        }
    }

    /// <summary>Host: periodic screams while the snitch is held by a player.</summary>
    public static void HostTick()
    {
        if (!On || !Net.IsAuthority || Net.State.SnitchViewID == -1) return;
        var go = Net.FindViewObject(Net.State.SnitchViewID);
        if (go == null) return;
        var grab = go.GetComponent<PhysGrabObject>();
        if (grab == null || !Fx.GetField<bool>(grab, "grabbed"))
        {
            // While the item is not held, the timer is re-armed, so the first scream comes 6–10 s
            // after a grab.
            _screamTimer = Random.Range(6f, 10f);
            return;
        }
        _screamTimer -= Time.deltaTime;
        if (_screamTimer > 0f) return;
        _screamTimer = Random.Range(7f, 12f);
        _screamCount++;

        Net.SendPing(0, go.transform.position + Vector3.up * 0.5f);
        // Any exception is ignored so the chat and log steps still run.
        try { SemiFunc.EnemyInvestigate(go.transform.position, 40f, false); } catch { }

        if (!_warned)
        {
            _warned = true;
            Chat("[Snitch] Something is ratting you out!");
        }
        else if (!_unmasked && _screamCount >= Plugin.CfgSnitchUnmaskAfter.Value)
        {
            _unmasked = true;
            Chat($"[Snitch] Unmasked: \"{CleanName(go.name)}\"!");
        }
        Plugin.Log.LogInfo($"[Snitch] Scream #{_screamCount} at {go.transform.position}.");
    }

    private static string CleanName(string raw) =>
        (raw ?? "item").Replace("(Clone)", "").Replace("Valuable ", "").Trim();

    private static void Chat(string msg)
    {
        if (ChatManager.instance != null)
            ChatManager.instance.ForceSendMessage(msg);
    }
}

// Stand-in for the game's managers (RoundDirector, ValuableDirector, ExtractionPoint,
// StatsManager, ChatManager, MapToolController, GameDirector, CameraShake, PostProcessing,
// CameraAim, PunManager, SpawnPoint, LevelGenerator) and its static helpers (SemiFunc).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public static class SemiFunc
{
    public enum itemType { healthPack, gun, melee, explosive, pocket_cart }

    public static bool IsMultiplayer() => PhotonNetwork.InRoom;
    public static bool IsMasterClientOrSingleplayer() => !IsMultiplayer() || PhotonNetwork.IsMasterClient;

    public static PlayerAvatar PlayerAvatarGetFromPhotonID(int photonID)
    {
        foreach (var p in UnityEngine.Object.FindObjectsOfType<PlayerAvatar>())
            if (p.photonView != null && p.photonView.ViewID == photonID) return p;
        return null;
    }

    public static void UIBigMessage(string message, string emoji, float size, Color colorMain, Color colorFlash)
    {
        Console.WriteLine($"[BigMessage] {emoji} {message}");
    }

    /// <summary>Every enemy within the range goes to look at the position.</summary>
    public static void EnemyInvestigate(Vector3 position, float range, bool pathfindOnly)
    {
        foreach (var e in UnityEngine.Object.FindObjectsOfType<Enemy>())
            if (Vector3.Distance(e.transform.position, position) <= range) e.investigatePoint = position;
    }
}

public class RoundDirector : MonoBehaviour
{
    public static RoundDirector instance;
    public int currentHaul;
    public List<GameObject> dollarHaulList = new List<GameObject>();

    void Awake() => instance = this;
}

public class ValuableDirector : MonoBehaviour
{
    public static ValuableDirector instance;
    public float totalMaxValue = 40000f;
    public float totalCurrentValue;

    void Awake() => instance = this;

    /// <summary>Spawns the valuable while the level's value budget allows it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnValuable(PrefabRef valuable, Vector3 position)
    {
        var value = valuable.Prefab.GetComponent<ValuableObject>().dollarValueOriginal;
        if (totalCurrentValue + value > totalMaxValue) return;
        totalCurrentValue += value;
        if (SemiFunc.IsMultiplayer()) PhotonNetwork.InstantiateRoomObject(valuable.ResourcePath, position, Quaternion.identity);
        else Instantiate(valuable.Prefab, position, Quaternion.identity);
    }

    /// <summary>Sets up the level's volumes and switches; the stand-in's levels have none.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void VolumesAndSwitchSetup()
    {
    }
}

public class ExtractionPoint : MonoBehaviour
{
    public enum State { Idle, Active, Success, Complete, Cart, Win }
    public State currentState = State.Idle;

    /// <summary>The whole haul is extracted: its objects go and the extraction is complete.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DestroyAllPhysObjectsInHaulList()
    {
        var haul = RoundDirector.instance.dollarHaulList;
        foreach (var go in haul) if (go != null) PhotonNetwork.Destroy(go);
        haul.Clear();
        currentState = State.Complete;
    }

    /// <summary>The first object of the haul is sucked into the extraction point.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DestroyTheFirstPhysObjectsInHaulList()
    {
        var haul = RoundDirector.instance.dollarHaulList;
        if (haul.Count == 0) return;
        if (haul[0] != null) PhotonNetwork.Destroy(haul[0]);
        haul.RemoveAt(0);
        currentState = haul.Count == 0 ? State.Complete : State.Success;
    }
}

public class StatsManager : MonoBehaviour
{
    public static StatsManager instance;
    /// <summary>The instance names of the items the team owns.</summary>
    public List<string> itemsPurchased = new List<string>();

    void Awake() => instance = this;

    public void ItemRemove(string instanceName) => itemsPurchased.Remove(instanceName);
}

public class ChatManager : MonoBehaviour
{
    public static ChatManager instance;

    void Awake() => instance = this;

    public void ForceSendMessage(string _message)
    {
        var me = PlayerAvatar.instance != null ? PlayerAvatar.instance.playerName : "?";
        Console.WriteLine($"[Chat] {me}: {_message}");
    }
}

public class MapToolController : MonoBehaviour
{
    public static MapToolController instance;
    public bool Active;

    void Awake() => instance = this;
}

public class CameraShake : MonoBehaviour
{
    public float strength, until;

    public void Shake(float _strength, float _time)
    {
        strength = _strength;
        until = Time.time + _time;
    }
}

public class GameDirector : MonoBehaviour
{
    public static GameDirector instance;
    public CameraShake CameraShake;

    void Awake() => instance = this;
}

public class PostProcessing : MonoBehaviour
{
    public static PostProcessing Instance;
    public Color vignetteColor;
    public float vignetteIntensity, vignetteUntil;

    void Awake() => Instance = this;

    public void VignetteOverride(Color _color, float _intensity, float _smoothness, float _speedIn, float _speedOut, float _time, GameObject _obj)
    {
        vignetteColor = _color;
        vignetteIntensity = _intensity;
        vignetteUntil = Time.time + _time;
    }
}

public class CameraAim : MonoBehaviour
{
    public static CameraAim Instance;
    public float aimHorizontal, aimVertical;
    public Quaternion playerAim = Quaternion.identity;

    void Awake() => Instance = this;
}

public class PunManager : MonoBehaviour
{
    public static PunManager instance;
    public Dictionary<string, int> tumbleWings = new Dictionary<string, int>();

    void Awake() => instance = this;

    /// <summary>Raises the player's tumble-wings level by the value and gives the new level.</summary>
    public int UpgradePlayerTumbleWings(string _steamID, int value)
    {
        tumbleWings.TryGetValue(_steamID, out int level);
        tumbleWings[_steamID] = level + value;
        return level + value;
    }
}

public class SpawnPoint : MonoBehaviour { }

public class LevelGenerator : MonoBehaviour { }

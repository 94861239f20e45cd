// Stand-in for the game's network glue (SteamManager, NetworkConnect, MultiplayerPool): the Steam
// ticket gives Photon the player's user id, joining makes the loopback room with the game's prefab
// pool, and the pool instantiates prefabs from its cache or the game's resources.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

public class SteamManager : MonoBehaviour
{
    public static SteamManager instance;
    public string steamID = "76561190000000001";
    public string personaName = "Alice";

    void Awake() => instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SendSteamAuthTicket()
    {
        PhotonNetwork.AuthValues = new AuthenticationValues { UserId = steamID };
    }
}

public class NetworkConnect : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TryJoiningRoom()
    {
        PhotonNetwork.PrefabPool = new MultiplayerPool();
        PhotonNetwork.NickName = SteamManager.instance.personaName;
        PhotonNetwork.JoinOrCreateRoom("carnival");
    }
}

public class MultiplayerPool : IPunPrefabPool
{
    public Dictionary<string, GameObject> ResourceCache = new Dictionary<string, GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject Instantiate(string prefabId, Vector3 position, Quaternion rotation)
    {
        if (!ResourceCache.TryGetValue(prefabId, out var prefab))
        {
            prefab = Resources.Load<GameObject>(prefabId);
            if (prefab == null)
            {
                System.Console.WriteLine($"[MultiplayerPool] Prefab not found: \"{prefabId}\"");
                return null;
            }
            ResourceCache[prefabId] = prefab;
        }
        return Object.Instantiate(prefab, position, rotation);
    }

    public void Destroy(GameObject gameObject) => Object.Destroy(gameObject);
}

// Stand-in for the REPOLib library (a plug-in itself): the game's item, valuable and enemy
// registries, item registration with its network prefab, and spawning through Photon in a room.
using System.Collections.Generic;
using BepInEx;
using Photon.Pun;
using UnityEngine;

namespace REPOLib
{
    [BepInPlugin("REPOLib", "REPOLib", "2.1.0")]
    public class Plugin : BaseUnityPlugin { }
}

namespace REPOLib.Modules
{
    public static class NetworkPrefabs
    {
        static readonly Dictionary<string, GameObject> _prefabs = new Dictionary<string, GameObject>();
        public static IReadOnlyDictionary<string, GameObject> Prefabs => _prefabs;

        internal static void Register(string prefabId, GameObject prefab) => _prefabs[prefabId] = prefab;

        /// <summary>A networked spawn in a room, a plain one alone.</summary>
        internal static GameObject Spawn(PrefabRef prefab, Vector3 position, Quaternion rotation)
        {
            if (PhotonNetwork.InRoom) return PhotonNetwork.InstantiateRoomObject(prefab.ResourcePath, position, rotation);
            var go = Object.Instantiate(prefab.Prefab, position, rotation);
            go.SetActive(true);
            return go;
        }
    }

    public static class Items
    {
        public static IReadOnlyList<Item> AllItems => Catalogue.Items;

        /// <summary>Adds the item to the game's items with its prefab, networked as Items/&lt;prefab name&gt;.</summary>
        public static PrefabRef RegisterItem(ItemAttributes itemAttributes)
        {
            var item = itemAttributes.item;
            var prefab = itemAttributes.gameObject;
            item.prefab = new PrefabRef { PrefabName = prefab.name, ResourcePath = "Items/" + prefab.name, Prefab = prefab };
            NetworkPrefabs.Register(item.prefab.ResourcePath, prefab);
            if (!Catalogue.Items.Contains(item)) Catalogue.Items.Add(item);
            return item.prefab;
        }

        public static GameObject SpawnItem(Item item, Vector3 position, Quaternion rotation) => NetworkPrefabs.Spawn(item.prefab, position, rotation);
    }

    public static class Valuables
    {
        public static IReadOnlyList<PrefabRef> AllValuables => Catalogue.Valuables;

        public static GameObject SpawnValuable(PrefabRef prefab, Vector3 position, Quaternion rotation) => NetworkPrefabs.Spawn(prefab, position, rotation);
    }

    public static class Enemies
    {
        public static IReadOnlyList<EnemySetup> AllEnemies => Catalogue.Enemies;

        /// <summary>Spawns each of the setup's objects around the position; gives their enemy parents.</summary>
        public static List<EnemyParent> SpawnEnemy(EnemySetup enemySetup, Vector3 position, Quaternion rotation, bool spawnDespawned)
        {
            var spawned = new List<EnemyParent>();
            for (int i = 0; i < enemySetup.spawnObjects.Count; i++)
            {
                var go = NetworkPrefabs.Spawn(enemySetup.spawnObjects[i], position + new Vector3(0.4f * i, 0f, 0f), rotation);
                var parent = go != null ? go.GetComponent<EnemyParent>() : null;
                if (parent != null) spawned.Add(parent);
            }
            return spawned;
        }
    }
}

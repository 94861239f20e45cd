// Stand-in for the game's content: the shop's items with their prefabs, the valuable and enemy
// prefabs and the cosmetics. Built once when the game starts; the prefabs are assets, also put in
// the build's Resources under Items/, Valuables/ and Enemies/.
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

public static class Catalogue
{
    public static readonly List<Item> Items = new List<Item>();
    public static readonly List<PrefabRef> Valuables = new List<PrefabRef>();
    public static readonly List<EnemySetup> Enemies = new List<EnemySetup>();
    public static readonly List<Cosmetic> Cosmetics = new List<Cosmetic>();

    public static void Build()
    {
        if (Items.Count > 0) return;
        var pack = AddItem("Item Health Pack Small", "Small Health Pack", SemiFunc.itemType.healthPack, 2000, 3000, new Color(0.2f, 0.8f, 0.3f));
        var hp = pack.AddComponent<ItemHealthPack>();
        hp.itemAttributes = pack.GetComponent<ItemAttributes>();
        hp.itemToggle = pack.GetComponent<ItemToggle>();
        var gun = AddItem("Item Gun Handgun", "Handgun", SemiFunc.itemType.gun, 8000, 10000, Color.gray);
        var muzzle = new GameObject("Muzzle");
        muzzle.transform.SetParent(gun.transform, false);
        muzzle.transform.localPosition = new Vector3(0f, 0.05f, 0.25f);
        gun.AddComponent<ItemGun>().gunMuzzle = muzzle.transform;
        var cart = AddItem("Item Cart Pocket", "Pocket C.A.R.T.", SemiFunc.itemType.pocket_cart, 5000, 6000, Color.yellow);
        var wheels = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
        wheels.name = "Wheels";
        wheels.transform.SetParent(cart.transform, false);
        AddItem("Item Melee Sword", "Sword", SemiFunc.itemType.melee, 4000, 5000, Color.white);
        AddItem("Item Grenade Explosive", "Grenade", SemiFunc.itemType.explosive, 1000, 2000, Color.red);

        string[] names = { "Small Vase", "Clock", "Trophy", "Painting", "Piano", "Diamond Display" };
        float[] values = { 500f, 1500f, 3000f, 4500f, 8000f, 12000f };
        for (int i = 0; i < names.Length; i++) Valuables.Add(Valuable("Valuable " + names[i], values[i]));

        var director = EnemyPrefab("Enemy - Gnome Director", false);
        director.AddComponent<EnemyGnomeDirector>();
        var gnome = EnemyPrefab("Enemy - Gnome", true);
        var gnomes = new EnemySetup { name = "Enemy - Gnome" };
        gnomes.spawnObjects.AddRange(new[] { Ref("Enemies/", director), Ref("Enemies/", gnome), Ref("Enemies/", gnome), Ref("Enemies/", gnome) });
        var duck = new EnemySetup { name = "Enemy - Duck" };
        duck.spawnObjects.Add(Ref("Enemies/", EnemyPrefab("Enemy - Duck", true)));
        Enemies.Add(duck);
        Enemies.Add(gnomes);

        Cosmetics.Add(CosmeticPrefab("Cosmetic Top Hat", 12, CosmeticType.Hat));
        Cosmetics.Add(CosmeticPrefab("Cosmetic Sunglasses", 40, CosmeticType.Glasses));
        Cosmetics.Add(CosmeticPrefab("Cosmetic Clown Nose", 315, CosmeticType.Nose));
    }

    static PrefabRef Ref(string folder, GameObject prefab)
    {
        Resources.AddToBuild(folder + prefab.name, prefab);
        return new PrefabRef { PrefabName = prefab.name, ResourcePath = folder + prefab.name, Prefab = prefab };
    }

    /// <summary>A grabbable physics object with a view, a renderer and a collider.</summary>
    static GameObject Physical(string name, Color color)
    {
        var go = GameObject.Asset(name);
        go.AddComponent<PhotonView>();
        go.AddComponent<Rigidbody>();
        go.AddComponent<PhysGrabObject>();
        go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = name };
        go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { color = color };
        go.AddComponent<BoxCollider>().size = new Vector3(0.3f, 0.2f, 0.3f);
        return go;
    }

    static GameObject AddItem(string prefabName, string itemName, SemiFunc.itemType type, int min, int max, Color color)
    {
        var go = Physical(prefabName, color);
        var item = new Item { name = prefabName };
        item.itemName = itemName;
        item.itemType = type;
        item.value = new Value { name = "Value " + itemName };
        item.value.valueMin = min;
        item.value.valueMax = max;
        go.AddComponent<ItemAttributes>().item = item;
        go.AddComponent<ItemToggle>();
        item.prefab = Ref("Items/", go);
        Items.Add(item);
        return go;
    }

    static PrefabRef Valuable(string name, float value)
    {
        var go = Physical(name, new Color(0.8f, 0.7f, 0.3f));
        var v = go.AddComponent<ValuableObject>();
        v.dollarValueOriginal = v.dollarValueCurrent = value;
        go.AddComponent<PhysGrabObjectImpactDetector>().physGrabObject = go.GetComponent<PhysGrabObject>();
        go.AddComponent<ItemAttributes>();
        return Ref("Valuables/", go);
    }

    static GameObject EnemyPrefab(string name, bool body)
    {
        var go = GameObject.Asset(name);
        go.AddComponent<PhotonView>();
        go.AddComponent<EnemyParent>();
        if (!body) return go;
        go.AddComponent<Enemy>();
        go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
        return go;
    }

    static Cosmetic CosmeticPrefab(string name, int id, CosmeticType type)
    {
        var go = GameObject.Asset(name);
        go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
        var c = go.AddComponent<Cosmetic>();
        c.cosmeticID = id;
        c.type = type;
        return c;
    }
}

/*
 * Covers the four custom shop items: their registration and stock, the network-pool fallback for
 * their prefabs, the OBJ model loader, and the Jumper Cables. Scripted runs check the transcript.
 * InProcessRules runs against a live in-process game, where Registered starts the game, turns the
 * plug-in on and waits for registration before looking an item up. Every in-process test belongs
 * to the "in-process" collection, so xUnit runs them one at a time rather than in parallel.
 */
using System;
using System.IO;
using System.Linq;
using ChaosCarnival;
using REPOLib.Modules;
using UnityEngine;
using Xunit;

public class ShopItemTests
{
    [Fact]
    public void TheFourItemsAreRegisteredInTheMenuWithTheirPricesAndCachedInTheRoom()
    {
        // look lists the shop, then Alice buys the gun, which lands as view 14.
        string output = Example.Run("look; buy \"Portal Gun\" Alice", "[Spawning]\nShopItemChance = 1\n", "--multiplayer");

        Assert.Contains("[CustomItems] All 4 custom items (Jumper Cables, Chaos Power-Up, Portal Gun, Weenie Box) SUCCESSFULLY registered", output);
        Assert.Contains("[CustomItems] Registered \"Portal Gun\" (cloned from \"Handgun\").", output);
        foreach (var name in new[] { "Jumper Cables", "Chaos Power-Up", "Portal Gun", "Weenie Box" })
            Assert.Contains($"[CustomItems] Cached \"Items/Item {name}\" in MultiplayerPool.ResourceCache.", output);
        // Each custom item shows a price range; the Weenie box's range is a single price.
        Assert.Contains("shop: Small Health Pack $2000-$3000 | Handgun $8000-$10000 | Pocket C.A.R.T. $5000-$6000 | Sword $4000-$5000 | Grenade $1000-$2000 | "
            + "Jumper Cables $4500-$7500 | Chaos Power-Up $8000-$14000 | Portal Gun $30000-$45000 | Weenie hiding box $10000-$10000\n", output);
        Assert.Contains("[Shop] Alice bought Portal Gun (view 14).", output);
    }

    [Fact]
    public void AMissingModelLeavesTheItemRegistered()
    {
        // Folder prepares a run folder holding the config and its assets. The cables' model is
        // deleted before the run, and registration and purchase still succeed, with only a warning
        // logged.
        string folder = Example.Folder("[Spawning]\nShopItemChance = 1\n");
        File.Delete(Path.Combine(folder, "assets", "models", "JumperCables.obj"));
        string output = Example.RunIn(folder, "buy \"Jumper Cables\" Alice");

        Assert.Contains("[Warning:ChaosCarnival] [ObjLoader] Not found: ", output);
        Assert.Contains("[CustomItems] All 4 custom items", output);
        Assert.Contains("[Shop] Alice bought Jumper Cables (view 14).", output);
    }

    /// <summary>The in-process game with the plug-in on and the custom items registered.</summary>
    internal static Item Registered(string name)
    {
        InProcess.Start();
        Plugin.CfgEnabled.Value = true;
        // Polls up to 100 times at 0.1 s, about 10 s, until the Weenie hiding box is listed,
        // treating its presence as registration done. If it never appears, the loop just ends and
        // First below throws.
        for (int i = 0; i < 100 && !Items.AllItems.Any(it => it.itemName == "Weenie hiding box"); i++) InProcess.Wait(0.1f);
        // First throws InvalidOperationException when no item carries the name.
        return Items.AllItems.First(it => it.itemName == name);
    }

    [Collection("in-process")]
    public class InProcessRules
    {
        [Fact]
        public void EachCloneIsAnInactivePrefabOfItsOwnItemAndTheCablesAndTheGunWearTheirModels()
        {
            // Small Health Pack is a stock item. It serves to show that each custom prefab is its
            // own object, not a shared one.
            var pack = Registered("Small Health Pack");
            foreach (var name in new[] { "Jumper Cables", "Chaos Power-Up", "Portal Gun", "Weenie hiding box" })
            {
                var item = Registered(name);
                var prefab = item.prefab.Prefab;
                Assert.False(prefab.activeSelf);
                Assert.NotSame(pack.prefab.Prefab, prefab);
                Assert.Same(item, prefab.GetComponent<ItemAttributes>().item);
            }
            foreach (var (name, model) in new[] { ("Jumper Cables", "JumperCables"), ("Portal Gun", "PortalGun") })
            {
                var prefab = Registered(name).prefab.Prefab;
                var loaded = prefab.transform.Find(model);
                // A renderer is enabled exactly when it lies under the model's child of the same
                // name, so the base mesh is hidden and the loaded model shows. Passing true
                // includes inactive children, which matters because the prefab itself is inactive.
                Assert.All(prefab.GetComponentsInChildren<Renderer>(true), r => Assert.Equal(r.transform.IsChildOf(loaded), r.enabled));
                // Every box collider is at least 0.6 on each axis.
                Assert.All(prefab.GetComponentsInChildren<BoxCollider>(true), c => Assert.True(c.size.x >= 0.6f && c.size.y >= 0.6f && c.size.z >= 0.6f));
            }
            var gun = Registered("Portal Gun").prefab.Prefab.GetComponent<ItemGun>();
            Assert.True(gun.batteryDrainFullBar);
            Assert.Equal(2, gun.batteryDrainFullBars);
            Assert.Equal(new Color(1f, 0.8f, 0.1f), Registered("Chaos Power-Up").prefab.Prefab.GetComponent<Renderer>().sharedMaterial.color);
        }

        [Fact]
        public void ThePoolPrefixFillsAMissingKeyFromTheNetworkPrefabsUnderEitherForm()
        {
            var cables = Registered("Jumper Cables").prefab.Prefab;
            var gun = Registered("Portal Gun").prefab.Prefab;
            // A fresh pool, so every key starts absent and must be filled by the prefix.
            var pool = new MultiplayerPool();

            string log = InProcess.Capture(() =>
            {
                // The full name is cached under its own key. The short name without "Items/"
                // resolves to the network prefab and is cached under both forms, as the checks
                // after the capture show. Destroying the returned instances leaves only the cache
                // entries.
                UnityEngine.Object.Destroy(pool.Instantiate("Items/Item Jumper Cables", Vector3.zero, Quaternion.identity));
                UnityEngine.Object.Destroy(pool.Instantiate("Item Portal Gun", Vector3.zero, Quaternion.identity));
                // An unknown name gives null and leaves no cache entry, only a log line.
                Assert.Null(pool.Instantiate("Items/Item Nothing", Vector3.zero, Quaternion.identity));
            });

            Assert.Same(cables, pool.ResourceCache["Items/Item Jumper Cables"]);
            Assert.Same(gun, pool.ResourceCache["Item Portal Gun"]);
            Assert.Same(gun, pool.ResourceCache["Items/Item Portal Gun"]);
            Assert.False(pool.ResourceCache.ContainsKey("Items/Item Nothing"));
            Assert.Contains("[MultiplayerPool] Cached REPOLib custom network prefab: \"Items/Item Portal Gun\" (mapped from \"Item Portal Gun\")", log);
            Assert.Contains("[MultiplayerPool] Prefab not found: \"Items/Item Nothing\"", log);
        }

        [Fact]
        public void TheObjLoaderReadsFacesGroupsAndMaterials()
        {
            InProcess.Start();
            string dir = Path.Combine(Path.GetTempPath(), "carnival-obj-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            // Five vertices, two UVs and one normal. A quad uses material Red and a triangle uses
            // Skin, which the mtl file textures through map_Kd.
            File.WriteAllText(Path.Combine(dir, "part.obj"), "# a quad and a triangle\nmtllib part.mtl\nv 1 0 0\nv 2 0 0\nv 2 1 0\nv 1 1 0\nv 1 0 3\n"
                + "vt 0 0\nvt 1 1\nvn 0 0 1\nusemtl Red\nf 1/1/1 2/2/1 3/2/1 4/1/1\nusemtl Skin\nf 1/1/1 5/1/1 2/2/1\n");
            File.WriteAllText(Path.Combine(dir, "part.mtl"), "newmtl Red\nKd 1 0 0\nnewmtl Skin\nKd 0.5 0.5 0.5\nmap_Kd skin.png\n");
            File.WriteAllBytes(Path.Combine(dir, "skin.png"), Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAIAAAABCAYAAAD0In+KAAAAD0lEQVR4nGNgYPj/nwEIAQ76A/2ILbfFAAAAAElFTkSuQmCC"));
            File.WriteAllText(Path.Combine(dir, "tri.obj"), "v 0 0 0\nv 1 0 0\nv 0 1 0\nf 1 2 3\n");

            // The scale argument 2 ends up as the object's localScale.
            var go = ObjLoader.Load(Path.Combine(dir, "part.obj"), 2f);
            var mesh = go.GetComponent<MeshFilter>().sharedMesh;
            // x is negated on load, so (1,0,0) becomes (-1,0,0), and so on.
            Assert.Equal(new[] { new Vector3(-1, 0, 0), new Vector3(-2, 0, 0), new Vector3(-2, 1, 0), new Vector3(-1, 1, 0), new Vector3(-1, 0, 3) }, mesh.vertices);
            // Each usemtl starts a new submesh. The quad 1 2 3 4 fans into (0,1,2) and (0,2,3),
            // and reversing each triangle's order gives 0,2,1 and 0,3,2. The triangle 1 5 2
            // becomes 0,4,1 and then 0,1,4. Reversing the order undoes the flip that negating x
            // makes to each face's orientation.
            Assert.Equal(new[] { 0, 2, 1, 0, 3, 2 }, mesh.submeshes[0]);
            Assert.Equal(new[] { 0, 1, 4 }, mesh.submeshes[1]);
            Assert.All(mesh.normals, n => Assert.Equal(new Vector3(0, 0, 1), n));
            // Vertex 2 is paired with vt 2, (1,1), in both faces that use it.
            Assert.Equal(new Vector2(1, 1), mesh.uvs[1]);
            // After mirroring, x spans -2 to -1, y 0 to 1 and z 0 to 3. That gives center (-1.5,
            // 0.5, 1.5) and size (1, 1, 3); the mesh bounds ignore the object's scale.
            Assert.Equal(new Bounds(new Vector3(-1.5f, 0.5f, 1.5f), new Vector3(1, 1, 3)), mesh.bounds);
            Assert.Equal(Vector3.one * 2f, go.transform.localScale);
            var materials = go.GetComponent<MeshRenderer>().sharedMaterials;
            // Each Kd becomes a material color, one material per submesh in usemtl order.
            Assert.Equal(Color.red, materials[0].color);
            Assert.Equal(new Color(0.5f, 0.5f, 0.5f), materials[1].color);
            Assert.Equal(2, materials[1].mainTexture.width);

            // This file has no vn lines and no scale argument, yet every normal is still expected
            // to be +z.
            var tri = ObjLoader.Load(Path.Combine(dir, "tri.obj")).GetComponent<MeshFilter>().sharedMesh;
            Assert.All(tri.normals, n => Assert.Equal(new Vector3(0, 0, 1), n));
        }

        [Theory]
        [InlineData("missing.obj", "[ObjLoader] Not found: ")]
        [InlineData("empty.obj", "[ObjLoader] Empty mesh.")]
        public void AMissingOrEmptyFileLogsAndGivesNull(string file, string logged)
        {
            InProcess.Start();
            string path = Path.Combine(Path.GetTempPath(), "carnival-obj-" + Guid.NewGuid().ToString("N") + file);
            // The empty file holds only a comment and an mtllib line naming an absent file, so
            // there are no vertices or faces. In the missing case the file is never created.
            if (file == "empty.obj") File.WriteAllText(path, "# nothing\nmtllib none.mtl\n");
            GameObject go = null;
            // Load's log output is captured, and Load must return null.
            Assert.Contains(logged, InProcess.Capture(() => go = ObjLoader.Load(path)));
            Assert.Null(go);
        }
    }

    [Fact]
    public void AnItemTheRoundRollLeftOutOfStockCannotBeBought()
    {
        // ShopItemChance = 0 leaves every custom item out of stock for the round.
        string output = Example.Run("look; buy \"Jumper Cables\" Alice", "[Spawning]\nShopItemChance = 0\n");

        Assert.Contains("Jumper Cables $4500-$7500 (out of stock) | Chaos Power-Up $8000-$14000 (out of stock) | Portal Gun $30000-$45000 (out of stock) | Weenie hiding box $10000-$10000 (out of stock)\n", output);
        Assert.Contains("[Shop] Jumper Cables is not in stock.", output);
    }

    [Fact]
    public void JumperCablesJumpStartAFallenTeammateAndStayUsable()
    {
        // Alice at (1.3,0,0) gets the cables at (1.3,0.5,1), 4.44 m from Bob's head at (-3,0,0).
        string output = Example.Run("hurt Bob 200; move Alice 1.3 0 0; buy \"Jumper Cables\" Alice; use Alice 15; wait 0.2; look", "[Spawning]\nShopItemChance = 1\n");

        // Alice pays 50 of her 100 HP, and Bob comes back at 51.
        Assert.Contains("[Jumper Cables] Alice jump-started Bob back to life! (-50 HP)", output);
        Assert.Contains("Alice view 5 health 50 dead no", output);
        Assert.Contains("Bob view 6 health 51 dead no", output);
        // The cables stay in the world, untoggled, so they can be used again.
        Assert.Contains("view 15 Item Jumper Cables(Clone) pos (1.30, 0.50, 1.00) kinematic no toggled no\n", output);
        // After the revive, the last look no longer lists Bob's death head.
        Assert.DoesNotContain("PlayerDeathHead", output.Substring(output.LastIndexOf("> look")));
    }

    [Fact]
    public void JumperCablesRefuseAHeadOutOfRangeAndALastHitPointWhileAHealthPackStillHeals()
    {
        // From (2,0,0) the cables land at (2,0.5,1), 5.12 m from Bob's head.
        string output = Example.Run("hurt Bob 200; move Alice 2 0 0; buy \"Jumper Cables\" Alice; use Alice 15; wait 0.2; look; "
            + "move Alice -2 0 0; buy \"Jumper Cables\" Alice; hurt Alice 99; use Alice 16; wait 0.2; look; "
            + "buy \"Small Health Pack\" Alice; use Alice 17; wait 0.2; look", "[Spawning]\nShopItemChance = 1\n");

        Assert.Contains("[Jumper Cables] No fallen teammate in range. Get closer to their head.", output);
        // Hurting Alice by 99 leaves her 1 HP, so the cables refuse even with Bob's head in range.
        Assert.Contains("[Jumper Cables] You only have 1 HP left! Cannot spare any health.", output);
        Assert.DoesNotContain("jump-started", output);
        Assert.Contains("view 15 Item Jumper Cables(Clone) pos (2.00, 0.50, 1.00) kinematic no toggled no\n", output);
        Assert.Contains("view 16 Item Jumper Cables(Clone) pos (-2.00, 0.50, 1.00) kinematic no toggled no\n", output);
        // From 1 HP the health pack brings her to 26, a heal of 25 where the cables refused.
        Assert.Contains("Alice view 5 health 26 dead no", output);
        // None of the three attempts revived Bob.
        Assert.Contains("Bob view 6 health 0 dead yes", output.Substring(output.LastIndexOf("> look")));
    }
}

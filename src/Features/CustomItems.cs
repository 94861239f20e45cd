/*
 * Creates and registers four custom shop items (Jumper Cables, Chaos Power-Up, Portal Gun, Weenie
 * hiding box) by cloning existing game items and their prefabs. TryRegister is meant to be polled.
 * It retries every two seconds until all four Item fields are filled, then latches _registered. It
 * then pushes the cached prefabs into Photon's MultiplayerPool so they can be spawned by name.
 * HostRoundRoll uses those same Item fields to decide, each round, which items the shop may offer.
 * The Is* helpers identify items later by their display name.
 */
using System;
using System.IO;
using HarmonyLib;
using Photon.Pun;
using REPOLib.Modules;
using UnityEngine;

namespace ChaosCarnival.Features
{
    /// <summary>
    /// Registers four shop items through the standard game path:
    ///   - Jumper Cables   : revives a fallen teammate while held near their head.
    ///   - Chaos Power-Up  : a short burst of power followed by a crash.
    ///   - Portal Gun      : fires linked portals (first shot = exit, second = entry).
    ///   - Weenie hiding box: a deployable hiding box.
    ///
    /// The items are cloned from a vanilla healthpack; the Portal Gun prefers a vanilla gun.
    /// </summary>
    public static class CustomItems
    {
        /// <summary>
        /// These display names are what IsJumperCables and IsWeenieBox compare against.
        /// RegisterClone also uses them to decide which prefab field to fill, so renaming one
        /// changes item identification.
        /// </summary>
        public const string JumperCablesName = "Jumper Cables";
        public const string PortalGunName = "Portal Gun";
        public const string PowerUpName = "Chaos Power-Up";
        public const string WeenieBoxName = "Weenie hiding box";

        /// <summary>
        /// Latched true only once all four Item fields are non-null. After that, TryRegister
        /// returns at once on every call.
        /// </summary>
        private static bool _registered;
        /// <summary>
        /// Starts at 0, so the first TryRegister call goes ahead. Later calls wait until about two
        /// seconds of frame time have drained it.
        /// </summary>
        private static float _retryTimer;
        /// <summary>
        /// A null Item field means "not registered yet" to TryRegister. A field is left null when
        /// its builder aborts, so that item is attempted again on the next retry.
        /// </summary>
        private static Item _jumperItem;
        private static Item _powerUpItem;
        private static Item _portalItem;
        private static Item _weenieItem;
        /// <summary>
        /// The prefab fields are read only by PopulateMultiplayerPoolCache. Each is set when its
        /// item's prefab is built.
        /// </summary>
        private static GameObject _jumperPrefab;
        private static GameObject _powerUpPrefab;
        private static GameObject _portalPrefab;
        private static GameObject _weeniePrefab;

        /// <summary>
        /// Writes each non-null custom prefab into the pool cache under two keys. For example,
        /// "Item Portal Gun" is stored as both "Items/Item Portal Gun" and "Item Portal Gun". Any
        /// exception is only logged as a warning.
        /// </summary>
        public static void PopulateMultiplayerPoolCache()
        {
            try
            {
                if (PhotonNetwork.PrefabPool != null)
                {
                    // The `as` cast yields null if the pool is some other type, and then nothing
                    // is cached.
                    var multiplayerPool = PhotonNetwork.PrefabPool as MultiplayerPool;
                    if (multiplayerPool != null && multiplayerPool.ResourceCache != null)
                    {
                        GameObject[] customPrefabs = { _jumperPrefab, _powerUpPrefab, _portalPrefab, _weeniePrefab };
                        foreach (var prefab in customPrefabs)
                        {
                            if (prefab != null)
                            {
                                string itemName = prefab.name;
                                string path = "Items/" + itemName;
                                multiplayerPool.ResourceCache[path] = prefab;
                                multiplayerPool.ResourceCache[itemName] = prefab;
                                Plugin.Log.LogInfo($"[CustomItems] Cached \"{path}\" in MultiplayerPool.ResourceCache.");
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"[CustomItems] PopulateMultiplayerPoolCache error: {ex.Message}");
            }
        }

        /// <summary>
        /// Decides each item's availability independently. With the default chance of 0.25, each of
        /// the four items is enabled with roughly a one in four chance. TestMode.On makes all four
        /// available. Items that are not registered yet are skipped.
        /// </summary>
        public static void HostRoundRoll()
        {
            var items = new[] { _jumperItem, _powerUpItem, _portalItem, _weenieItem };
            float chance = Plugin.CfgShopChance != null ? Plugin.CfgShopChance.Value : 0.25f;
            foreach (var item in items)
            {
                if (item == null) continue;
                // Random.value lies in [0,1] and the test uses <=, so a chance of 1 always enables
                // the item.
                bool available = TestMode.On || UnityEngine.Random.value <= chance;
                item.disabled = !available;
            }
        }

        /// <summary>
        /// Call repeatedly, such as once per frame. The timer limits real attempts to about one
        /// every two seconds, and nothing happens until StatsManager.instance exists.
        /// </summary>
        public static void TryRegister()
        {
            if (_registered) return;
            _retryTimer -= Time.deltaTime;
            if (_retryTimer > 0f) return;
            // The timer is reset before the StatsManager and template checks, so a failed check
            // also waits the full two seconds.
            _retryTimer = 2f;
            if (StatsManager.instance == null) return;

            try
            {
                // Clone a vanilla healthpack — a plain, dependable consumable.
                Item template = FindHealthPackTemplate();
                // With no usable healthpack yet, the attempt ends quietly and the next one tries
                // again.
                if (template == null) return;

                if (_jumperItem == null) RegisterJumperCables(template);
                if (_powerUpItem == null) _powerUpItem = RegisterClone(template, PowerUpName, "Item Chaos Power-Up", "Weapon, full heal, flight and infinite stamina for 20 seconds. Then the crash hits.", new Color(1f, 0.8f, 0.1f), 8000, 14000);
                if (_portalItem == null) RegisterPortalGun(template);
                if (_weenieItem == null) RegisterWeenieBox(template);

                // Only when every builder has produced its Item does registration latch. The pool
                // cache is filled at that point, when all four prefab fields are set.
                if (_jumperItem != null && _powerUpItem != null && _portalItem != null && _weenieItem != null)
                {
                    _registered = true;
                    PopulateMultiplayerPoolCache();
                    Plugin.Log.LogInfo($"[CustomItems] All 4 custom items (Jumper Cables, Chaos Power-Up, Portal Gun, Weenie Box) SUCCESSFULLY registered in shop pool!");
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"[CustomItems] Registration error: {ex}");
            }
        }

        /// <summary>
        /// Returns the first healthpack in Items.AllItems that has a loaded prefab, or null when
        /// there is none.
        /// </summary>
        private static Item FindHealthPackTemplate()
        {
            // A vanilla healthpack — a plain consumable that already works as a shop item.
            foreach (Item entry in Items.AllItems)
            {
                if (entry == null || entry.itemType != SemiFunc.itemType.healthPack) continue;
                if (entry.prefab != null && entry.prefab.Prefab != null)
                    return entry;
            }

            return null;
        }

        /// <summary>
        /// Builds the Jumper Cables Item and prefab. _jumperItem is set whatever RegisterItem
        /// returns, so only a missing ItemAttributes leads to a retry.
        /// </summary>
        private static void RegisterJumperCables(Item template)
        {
            Item clone = UnityEngine.Object.Instantiate(template);
            // Instantiate copies the Item but keeps its reference to the template's value asset.
            // The value is copied too, so the price edits below do not change the vanilla
            // healthpack's price.
            clone.value = UnityEngine.Object.Instantiate(template.value);
            clone.name = "Item Jumper Cables";
            clone.itemName = JumperCablesName;
            clone.itemNameLocalized = null;
            clone.description = "Shock a fallen teammate back to life. Transfers 25 of YOUR health to them.";

            // It is a healthpack clone, so set the type.
            clone.itemType = SemiFunc.itemType.healthPack;
            clone.maxAmount = 5;
            clone.maxAmountInShop = 5;
            try
            {
                // Sets the shop price range to 4500–7500. A failure here is ignored and leaves the
                // template's prices.
                Fx.SetField(clone.value, "valueMin", 4500);
                Fx.SetField(clone.value, "valueMax", 7500);
            }
            catch { /* optional */ }

            // The prefab copy is kept alive across scene loads and left inactive, so it does not
            // act as a live item in the current scene.
            var prefab = UnityEngine.Object.Instantiate(template.prefab.Prefab);
            prefab.name = "Item Jumper Cables";
            UnityEngine.Object.DontDestroyOnLoad(prefab);
            prefab.SetActive(false);

            ItemAttributes attrs = prefab.GetComponent<ItemAttributes>();
            if (attrs == null)
            {
                Plugin.Log.LogError("[CustomItems] Cloned prefab has no ItemAttributes; aborting.");
                UnityEngine.Object.Destroy(prefab);
                return;
            }

            // Points the cloned prefab at the cloned Item, so spawning it yields Jumper Cables
            // rather than a healthpack.
            attrs.item = clone;

            // Detect the vanilla shader to avoid pink missing materials
            Shader vanillaShader = null;
            // The shader of the template's first renderer, inactive ones included, is handed to
            // the model loader.
            var vanillaRenderer = template.prefab?.Prefab?.GetComponentInChildren<Renderer>(true);
            if (vanillaRenderer != null && vanillaRenderer.sharedMaterial != null)
            {
                vanillaShader = vanillaRenderer.sharedMaterial.shader;
            }

            string modelPath = Path.Combine(ObjLoader.AssetDir, "models", "JumperCables.obj");
            GameObject loaded = ObjLoader.Load(modelPath, 1f, vanillaShader);
            if (loaded != null)
            {
                // The model is placed at unit scale, 0.14 units above the prefab root.
                loaded.transform.localScale = Vector3.one;

                // The inherited healthpack renderers are hidden so that only the loaded model
                // shows.
                foreach (var r in prefab.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
                loaded.transform.SetParent(prefab.transform, false);
                loaded.transform.localPosition = new Vector3(0f, 0.14f, 0f);
                loaded.transform.localRotation = Quaternion.identity;
                foreach (var r in loaded.GetComponentsInChildren<Renderer>(true))
                {
                    r.enabled = true;
                    // Renderer.material gives this renderer its own material instance, so the tint
                    // stays off any shared material.
                    if (r.material != null)
                    {
                        var m = r.material;
                        Color tint = new Color(0.95f, 0.15f, 0.15f);
                        m.color = tint;
                        if (m.HasProperty("_Color")) m.SetColor("_Color", tint);
                        if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", tint);
                        // Emission is the tint at 40%, about (0.38, 0.06, 0.06) in RGB.
                        if (m.HasProperty("_EmissionColor")) { m.EnableKeyword("_EMISSION"); m.SetColor("_EmissionColor", tint * 0.4f); }
                    }
                }

                ExpandGrabCollider(prefab, new Vector3(0.6f, 0.6f, 0.6f));
                // The root's layer is copied onto every child, including the newly parented model,
                // which keeps the loader's default layer otherwise.
                SetLayerRecursively(prefab, prefab.layer);
            }
            else
            {
                // Without the model, the healthpack mesh is kept and tinted red.
                Tint(prefab, new Color(0.9f, 0.15f, 0.15f));
            }

            var reg = Items.RegisterItem(attrs);
            _jumperItem = clone;
            _jumperPrefab = prefab;

            if (reg != null) Plugin.Log.LogInfo("[CustomItems] Registered \"Jumper Cables\".");
            else Plugin.Log.LogWarning("[CustomItems] RegisterItem returned null for \"Jumper Cables\".");
        }

        /// <summary>
        /// Makes the item easier to grab. Existing box colliders are grown per axis, so size (0.2,
        /// 0.8, 0.1) with target 0.6 becomes (0.6, 0.8, 0.6). When there are none, a new 0.6 box is
        /// added 0.15 above the root. Errors are swallowed.
        /// </summary>
        private static void ExpandGrabCollider(GameObject itemObj, Vector3 size)
        {
            try
            {
                var colliders = itemObj.GetComponentsInChildren<BoxCollider>(true);
                if (colliders != null && colliders.Length > 0)
                {
                    foreach (var collider in colliders)
                    {
                        if (collider != null)
                        {
                            // Only grow it, never shrink below original
                            collider.size = Vector3.Max(collider.size, size);
                        }
                    }
                }
                else
                {
                    var added = itemObj.AddComponent<BoxCollider>();
                    added.size = size;
                    added.center = new Vector3(0f, 0.15f, 0f);
                }
            }
            catch { /* optional */ }
        }

        /// <summary>
        /// Generic clone for items with no custom model. itemType stays the template's type. It
        /// returns null only when the prefab lacks ItemAttributes, so a null RegisterItem result
        /// still counts as done for TryRegister.
        /// </summary>
        private static Item RegisterClone(Item template, string itemName, string soName,
                                          string description, Color tint,
                                          int priceMin, int priceMax)
        {
            Item clone = UnityEngine.Object.Instantiate(template);
            // The value asset is copied separately so that the price edits stay on this clone.
            clone.value = UnityEngine.Object.Instantiate(template.value);
            clone.name = soName;
            clone.itemName = itemName;
            clone.itemNameLocalized = null;
            clone.description = description;
            clone.maxAmount = 5;
            clone.maxAmountInShop = 5;
            try
            {
                Fx.SetField(clone.value, "valueMin", priceMin);
                Fx.SetField(clone.value, "valueMax", priceMax);
            }
            catch { /* optional */ }

            // Also clone the prefab so the physical object exists when spawned.
            var prefab = UnityEngine.Object.Instantiate(template.prefab.Prefab);
            prefab.name = soName;
            UnityEngine.Object.DontDestroyOnLoad(prefab);
            prefab.SetActive(false);

            ItemAttributes attrs = prefab.GetComponent<ItemAttributes>();
            if (attrs == null)
            {
                UnityEngine.Object.Destroy(prefab);
                return null;
            }

            attrs.item = clone;
            Tint(prefab, tint);
            SetLayerRecursively(prefab, prefab.layer);

            // Only the Power-Up and Weenie Box names store their prefab. A clone with any other
            // name is not added to the pool cache.
            if (itemName == PowerUpName) _powerUpPrefab = prefab;
            if (itemName == WeenieBoxName) _weeniePrefab = prefab;

            var reg = Items.RegisterItem(attrs);
            Plugin.Log.LogInfo(reg != null ? $"[CustomItems] Registered \"{itemName}\"." : $"[CustomItems] RegisterItem returned null for \"{itemName}\".");
            return clone;
        }

        /// <summary>
        /// Prefers the first gun item whose prefab has an ItemGun component. If none is found it
        /// falls back to the healthpack template. In that case it has no ItemGun and the battery
        /// settings below are skipped.
        /// </summary>
        private static void RegisterPortalGun(Item fallbackTemplate)
        {
            // Start from a working weapon so the ItemGun battery HUD draws cleanly.
            Item template = null;
            foreach (Item entry in Items.AllItems)
            {
                if (entry == null || entry.itemType != SemiFunc.itemType.gun) continue;
                if (entry.prefab == null || entry.prefab.Prefab == null) continue;
                if (entry.prefab.Prefab.GetComponentInChildren<ItemGun>(true) == null) continue;
                template = entry;
                break;
            }

            if (template == null) template = fallbackTemplate;
            if (template == null) return;

            Item clone = UnityEngine.Object.Instantiate(template);
            clone.value = UnityEngine.Object.Instantiate(template.value);
            clone.name = "Item Portal Gun";
            clone.itemName = PortalGunName;
            clone.itemNameLocalized = null;
            clone.description = "Shoots portals. First shot: exit. Second shot: entry. Players only.";
            // At most two Portal Guns can be held or stocked in the shop.
            clone.maxAmount = 2;
            clone.maxAmountInShop = 2;
            try
            {
                // Price range 30000–45000. A failure here is ignored.
                Fx.SetField(clone.value, "valueMin", 30000);
                Fx.SetField(clone.value, "valueMax", 45000);
            }
            catch { /* optional */ }

            var prefab = UnityEngine.Object.Instantiate(template.prefab.Prefab);
            prefab.name = "Item Portal Gun";
            UnityEngine.Object.DontDestroyOnLoad(prefab);
            prefab.SetActive(false);

            ItemAttributes attrs = prefab.GetComponent<ItemAttributes>();
            if (attrs == null)
            {
                Plugin.Log.LogError("[CustomItems] Portal Gun clone has no ItemAttributes; aborting.");
                UnityEngine.Object.Destroy(prefab);
                return;
            }

            attrs.item = clone;

            // Detect the vanilla shader before we disable the renderers
            Shader vanillaShader = null;
            var vanillaRenderer = template.prefab?.Prefab?.GetComponentInChildren<Renderer>(true);
            if (vanillaRenderer != null && vanillaRenderer.sharedMaterial != null)
            {
                vanillaShader = vanillaRenderer.sharedMaterial.shader;
            }

            string modelPath = Path.Combine(ObjLoader.AssetDir, "models", "PortalGun.obj");
            GameObject loaded = ObjLoader.Load(modelPath, 1f, vanillaShader);
            if (loaded != null)
            {
                // Normalize the loaded mesh to a held-item size, then swap it in for
                // the inherited vanilla renderers.
                var mf = loaded.GetComponent<MeshFilter>();
                // Uses the root MeshFilter's bounds. A missing mesh counts as size 1, giving a
                // scale of 0.35.
                Vector3 bs = (mf != null && mf.sharedMesh != null) ? mf.sharedMesh.bounds.size : Vector3.one;
                float maxDim = Mathf.Max(new[] { bs.x, bs.y, bs.z });
                if (maxDim > 0.001f)
                {
                    // Scales the longest side to 0.35 units. For example, a mesh 1.4 units long
                    // gets s = 0.25.
                    float s = 0.35f / maxDim;
                    loaded.transform.localScale = Vector3.one * s;
                }

                foreach (var r in prefab.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
                loaded.transform.SetParent(prefab.transform, false);
                loaded.transform.localPosition = Vector3.zero;
                // The model is turned 180° about Y relative to the gun prefab.
                loaded.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
                foreach (var r in loaded.GetComponentsInChildren<Renderer>(true)) r.enabled = true;

                ExpandGrabCollider(prefab, new Vector3(0.6f, 0.6f, 0.6f));
                SetLayerRecursively(prefab, prefab.layer);
            }
            else
            {
                Tint(prefab, new Color(0.35f, 0.45f, 1f));
            }

            // The search includes inactive children, since the prefab itself is inactive.
            var prefabGun = prefab.GetComponentInChildren<ItemGun>(true);
            if (prefabGun != null)
            {
                // REPO's own dual-charge pattern: Full Bar + 2 -> one full pip per charge.
                prefabGun.batteryDrainFullBar = true;
                prefabGun.batteryDrainFullBars = 2;
            }

            // _portalItem is set whatever RegisterItem returns, so a null result is not retried.
            var reg = Items.RegisterItem(attrs);
            _portalItem = clone;
            _portalPrefab = prefab;

            Plugin.Log.LogInfo(reg != null
                ? $"[CustomItems] Registered \"Portal Gun\" (cloned from \"{template.itemName}\")."
                : "[CustomItems] RegisterItem returned null for \"Portal Gun\".");
        }

        /// <summary>
        /// Uses Renderer.materials, which yields per-renderer copies. Only materials with _Color
        /// get the base colour, and emission is set to 1.2× the colour where supported. A failure
        /// is logged, not thrown.
        /// </summary>
        private static void Tint(GameObject obj, Color color)
        {
            try
            {
                foreach (var rend in obj.GetComponentsInChildren<Renderer>(true))
                {
                    if (rend == null || rend.materials == null) continue;
                    foreach (var mtl in rend.materials)
                    {
                        if (mtl == null) continue;
                        if (mtl.HasProperty("_Color")) mtl.color = color;
                        if (mtl.HasProperty("_EmissionColor"))
                        {
                            mtl.EnableKeyword("_EMISSION");
                            mtl.SetColor("_EmissionColor", color * 1.2f);
                        }
                    }
                }
            }
            catch (Exception ex) { Plugin.Log.LogWarning($"[CustomItems] Tint failed: {ex.Message}"); }
        }

        /// <summary>
        /// Depth-first walk that sets the same layer on the object and every descendant, inactive
        /// ones included. A null root does nothing.
        /// </summary>
        private static void SetLayerRecursively(GameObject obj, int layer)
        {
            if (obj == null) return;
            obj.layer = layer;
            foreach (Transform child in obj.transform)
            {
                if (child != null) SetLayerRecursively(child.gameObject, layer);
            }
        }

        /// <summary>
        /// Matches on display name only, so any Item whose itemName equals the constant counts. A
        /// null attributes object or item gives false.
        /// </summary>
        public static bool IsJumperCables(ItemAttributes attributes) =>
            attributes != null && attributes.item != null && attributes.item.itemName == JumperCablesName;

        public static bool IsWeenieBox(ItemAttributes attributes) =>
            attributes != null && attributes.item != null && attributes.item.itemName == WeenieBoxName;

        /// <summary>
        /// Returns the first pocket_cart item with a loaded prefab, or null when there is none.
        /// </summary>
        public static Item GetCartItem()
        {
            foreach (Item entry in Items.AllItems)
            {
                if (entry == null || entry.itemType != SemiFunc.itemType.pocket_cart) continue;
                if (entry.prefab != null && entry.prefab.Prefab != null)
                    return entry;
            }
            return null;
        }

        private static void RegisterWeenieBox(Item template)
        {
            // The min and max are equal, so the price is a fixed 10000. A null result from
            // RegisterClone leaves _weenieItem null, and TryRegister tries again.
            _weenieItem = RegisterClone(template, WeenieBoxName, "Item Weenie Box", "Deployable hiding box. Fits in inventory. Press use to deploy a cart. Squat flat inside to become invisible. Lasts 15 minutes.", WeenieBox.WeeniePink, 10000, 10000);
        }
    }
}

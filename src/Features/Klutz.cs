/*
 * Tracks who breaks the most value in a round and marks that player for the following one. On the
 * authority, HostRecordBreak adds each loss to a per-name total and republishes the top eight into
 * Net.State. HostRoundEnd posts the chat report, stores the highest total's name as
 * Net.State.KlutzName and clears the totals. Tick runs per frame and reads KlutzName. It dresses
 * each matching avatar once: it tries to equip a clown-nose cosmetic, puts a red sphere on the
 * head if that fails, and adds a small camera nose for the local player. ScaleNoseTick then
 * enlarges the nose, and DecorateNameplate tags the nameplate.
 */
using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using TMPro;
using UnityEngine;

namespace ChaosCarnival.Features
{
    /// <summary>
    /// Klutz: whoever breaks the most stuff has the worst round. The host tallies
    /// the damage per player, reports it in chat at round end, and the worst
    /// offender wears the clown nose the NEXT round.
    /// </summary>
    public static class Klutz
    {
        /// <summary>
        /// Gate for every public entry point except Chat; both the plugin-wide switch and this
        /// feature's config entry must be true.
        /// </summary>
        public static bool On => Plugin.Enabled && Plugin.CfgKlutz.Value;

        /// <summary>
        /// Damage per player name for the current round, matched case-insensitively so "Bob" and
        /// "bob" share one total; emptied by HostRoundEnd.
        /// </summary>
        static readonly Dictionary<string, float> _damage =
            new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Avatars already dressed for the current target, so Tick handles each avatar only once
        /// per target.
        /// </summary>
        static readonly HashSet<PlayerAvatar> _nosed = new HashSet<PlayerAvatar>();
        /// <summary>
        /// Avatars ScaleNoseTick has finished with, either scaled or given up on after the
        /// diagnostic dump.
        /// </summary>
        static readonly HashSet<PlayerAvatar> _noseScaled = new HashSet<PlayerAvatar>();
        /// <summary>
        /// The target name the two sets above belong to; when KlutzName changes, Tick clears both
        /// sets so the new target gets dressed.
        /// </summary>
        static string _nosedForName = "";
        /// <summary>
        /// Counts down between ScaleNoseTick passes so the transform search runs at most every half
        /// second.
        /// </summary>
        static float _scaleRetryTimer = 0f;
        /// <summary>
        /// Name of an empty child object placed under a nose once it is scaled; finding it stops a
        /// second multiplication.
        /// </summary>
        const string ScaleMarker = "ChaosCarnival.NoseScaled";

        /// <summary>
        /// Time.time before which the "Sorry.." taunt is suppressed.
        /// </summary>
        static float _tauntCooldown = 0f;

        // ---- host: record damage ------------------------------------------

        public static void HostRecordBreak(string playerName, float valueLost)
        {
            // Only the authority counts breaks, only for positive losses, and never while a
            // possession is active (a view ID other than -1).
            if (!On || !Net.IsAuthority || valueLost <= 0f || Net.State.PossessedPlayerViewID != -1) return;
            if (string.IsNullOrEmpty(playerName) || playerName.Equals("Unknown Player", StringComparison.OrdinalIgnoreCase)) return;

            // TryGetValue leaves prev at 0 for a new name, so breaks of 120 and then 80 give a
            // total of 200.
            _damage.TryGetValue(playerName, out float prev);
            _damage[playerName] = prev + valueLost;
            // The published tally is rebuilt after every single break, not only at round end.
            PublishTally();

            // Host mocks the round's Klutz the instant they break something.
            if (!string.IsNullOrEmpty(Net.State.KlutzName) &&
                playerName.Equals(Net.State.KlutzName, StringComparison.OrdinalIgnoreCase) &&
                Time.time > _tauntCooldown)
            {
                // With the 1.5 s cooldown, several pieces broken by the Klutz in one burst produce
                // one taunt.
                _tauntCooldown = Time.time + 1.5f;
                Chat("Sorry..");
            }
        }

        /// <summary>
        /// Copies the totals, sorts them from highest to lowest and writes the first eight names
        /// and amounts as parallel arrays. With ten players, the two lowest are left out; with
        /// none, both arrays are empty.
        /// </summary>
        static void PublishTally()
        {
            var sorted = new List<KeyValuePair<string, float>>(_damage);
            sorted.Sort((a, b) => b.Value.CompareTo(a.Value));
            int n = Mathf.Min(8, sorted.Count);
            var names = new string[n];
            var dmg = new float[n];
            for (int i = 0; i < n; i++) { names[i] = sorted[i].Key; dmg[i] = sorted[i].Value; }
            Net.State.TallyNames = names;
            Net.State.TallyDamage = dmg;
            Net.MarkDirty();
        }

        public static void HostRoundEnd()
        {
            if (!On || !Net.IsAuthority) return;

            // Strict > means a tie keeps the entry enumerated first. Every recorded total is
            // positive, so klutz is empty only when nothing was broken.
            string klutz = "";
            float worst = 0f;
            foreach (var kv in _damage)
            {
                if (kv.Value > worst) { worst = kv.Value; klutz = kv.Key; }
            }

            if (_damage.Count == 0)
            {
                Chat("[Accident Report] Clean record! Nothing was broken this round.");
            }
            else
            {
                // Lists every player, not just the top eight shown in the tally.
                Chat("=== ACCIDENT REPORT ===");
                var sorted = new List<KeyValuePair<string, float>>(_damage);
                sorted.Sort((a, b) => b.Value.CompareTo(a.Value));
                foreach (var kv in sorted)
                {
                    string tag = kv.Key == klutz ? " << KLUTZ" : "";
                    // F0 rounds to whole dollars, so 1234.6 prints as "$1235".
                    Chat(string.Format("- {0}: ${1:F0} in damages{2}", kv.Key, kv.Value, tag));
                }
            }

            // Set after the report, and set to "" on a clean round. Tick then removes the
            // first-person nose and stops dressing anyone.
            Net.State.KlutzName = klutz;
            Net.MarkDirty();
            // Totals start over for the next round; the published tally arrays are not touched
            // here.
            _damage.Clear();
            if (!string.IsNullOrEmpty(klutz))
                Chat("[Klutz] " + klutz + " earns the clown nose next round!");
        }

        // ---- verify nose application -------------------------------------

        static int _scaleAttempts = 0;

        // ---- per-frame: apply sticky cosmetic + nameplate tag -------------

        public static void Tick()
        {
            // This block only runs in test mode; it never replaces a name that is already set.
            if (!On) return;

            // In test mode, assign Klutz to self when none is set,
            // so the curse story completes in a one-player test.
            if (TestMode.On && string.IsNullOrEmpty(Net.State.KlutzName) && PlayerAvatar.instance != null)
            {
                string localName = PlayerAvatar.instance.GetField<string>("playerName");
                if (!string.IsNullOrEmpty(localName))
                {
                    Net.State.KlutzName = localName;
                    Net.MarkDirty();
                }
            }

            string target = Net.State.KlutzName;
            // A new target, including "", invalidates the dressed and scaled sets.
            if (_nosedForName != target)
            {
                _nosed.Clear();
                _noseScaled.Clear();
                _nosedForName = target;
            }

            // Hide the first-person nose when possessed
            if (Net.State.PossessedPlayerViewID != -1 && Camera.main != null)
            {
                var ex = Camera.main.transform.Find("ChaosCarnival.FirstPersonNose");
                if (ex != null) UnityEngine.Object.Destroy(ex.gameObject);
                return;
            }

            // No klutz assigned → make sure no lingering nose from a previous round.
            if (string.IsNullOrEmpty(target))
            {
                if (Camera.main != null)
                {
                    var camExisting = Camera.main.transform.Find("ChaosCarnival.FirstPersonNose");
                    if (camExisting != null) UnityEngine.Object.Destroy(camExisting.gameObject);
                }
                return;
            }

            // If the nose was created but the current LocalPlayer is a different one, remove it.
            if (PlayerAvatar.instance != null && Camera.main != null)
            {
                // Covers the case where the local player held the nose before and the target moved
                // to someone else. An empty local name leaves the nose in place.
                string myName = PlayerAvatar.instance.GetField<string>("playerName");
                if (!string.IsNullOrEmpty(myName) && !myName.Equals(target, StringComparison.OrdinalIgnoreCase))
                {
                    var camExisting = Camera.main.transform.Find("ChaosCarnival.FirstPersonNose");
                    if (camExisting != null) UnityEngine.Object.Destroy(camExisting.gameObject);
                }
            }

            // Avatars are found again each frame, so an avatar that spawns late is still dressed
            // once it carries the target's name.
            foreach (var avatar in UnityEngine.Object.FindObjectsOfType<PlayerAvatar>())
            {
                if (avatar == null || _nosed.Contains(avatar)) continue;
                string name = avatar.GetField<string>("playerName");
                if (string.IsNullOrEmpty(name) ||
                    !name.Equals(target, StringComparison.OrdinalIgnoreCase)) continue;

                // The head sphere is created only when equipping the cosmetic failed. The camera
                // nose inside EnsureClownNoseMesh is handled either way.
                bool applied = TryApplyNose(avatar);
                EnsureClownNoseMesh(avatar, createHeadMesh: !applied);
                _nosed.Add(avatar);
            }

            ScaleNoseTick();
        }

        /// <summary>
        /// Tries in order: a skinned-mesh bone whose name contains "head"; any child transform
        /// whose name contains "head" but not "holder" or "ui"; the humanoid Animator's head bone;
        /// and finally the avatar's own transform. The result is null only when avatar is null.
        /// </summary>
        static Transform FindHeadTransform(PlayerAvatar avatar)
        {
            if (avatar == null) return null;

            foreach (var smr in avatar.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (smr == null || smr.bones == null) continue;
                foreach (var bone in smr.bones)
                {
                    if (bone != null && bone.name.ToLowerInvariant().Contains("head"))
                        return bone;
                }
            }

            foreach (var t in avatar.GetComponentsInChildren<Transform>(true))
            {
                if (t == null) continue;
                string n = t.name.ToLowerInvariant();
                if (n.Contains("head") && !n.Contains("holder") && !n.Contains("ui"))
                    return t;
            }

            var animator = avatar.GetComponentInChildren<Animator>(true);
            if (animator != null)
            {
                var headBone = animator.GetBoneTransform(HumanBodyBones.Head);
                if (headBone != null) return headBone;
            }

            return avatar.transform;
        }

        static void EnsureClownNoseMesh(PlayerAvatar avatar, bool createHeadMesh = true)
        {
            if (avatar == null) return;

            if (createHeadMesh)
            {
                var head = FindHeadTransform(avatar);
                if (head != null)
                {
                    const string noseName = "ChaosCarnival.CustomClownNose";
                    // Find only looks at direct children of the avatar root, so this removes a
                    // nose left there when the head is elsewhere.
                    var oldHolder = avatar.transform.Find(noseName);
                    if (oldHolder != null && oldHolder.parent != head)
                        UnityEngine.Object.Destroy(oldHolder.gameObject);

                    // The name lookup under the head makes repeated calls add no second nose.
                    if (head.Find(noseName) == null)
                    {
                        var nose = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                        nose.name = noseName;
                        // Removing the primitive's collider keeps the nose from colliding with
                        // anything.
                        UnityEngine.Object.Destroy(nose.GetComponent<Collider>());
                        nose.transform.SetParent(head, false);
                        nose.transform.localPosition = new Vector3(0f, 0.38f, 0.3f);
                        nose.transform.localRotation = Quaternion.identity;
                        // 0.24 × the configured scale; the default 2 gives a 0.48 sphere.
                        float scale = Plugin.CfgNoseScale.Value;
                        nose.transform.localScale = new Vector3(0.24f, 0.24f, 0.24f) * scale;
                        // Already scaled: the marker keeps ScaleNoseTick from scaling it again.
                        new GameObject(ScaleMarker).transform.SetParent(nose.transform, false);
                        var mat = new Material(Shader.Find("Sprites/Default"));
                        mat.color = new Color(1f, 0.05f, 0.05f, 1f);
                        nose.GetComponent<Renderer>().material = mat;

                        var glow = nose.AddComponent<Light>();
                        glow.type = LightType.Point;
                        glow.color = Color.red;
                        glow.range = 1.2f;
                        glow.intensity = 1.8f;
                    }
                }
            }

            // First-person: attach a small nose to the camera for the local player
            if (avatar == PlayerAvatar.instance && avatar.GetComponent<PhotonView>()?.IsMine == true)
            {
                if (Camera.main != null)
                {
                    var cam = Camera.main.transform;
                    const string camNoseName = "ChaosCarnival.FirstPersonNose";
                    var camExisting = cam.Find(camNoseName);
                    // Created once; later calls find it by name and leave it as is.
                    if (camExisting == null)
                    {
                        var camNose = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                        camNose.name = camNoseName;
                        UnityEngine.Object.Destroy(camNose.GetComponent<Collider>());
                        camNose.transform.SetParent(cam, false);
                        // Positioning small nose at the nose level precisely
                        camNose.transform.localPosition = new Vector3(0f, -0.32f, 0.35f);
                        camNose.transform.localRotation = Quaternion.identity;
                        camNose.transform.localScale = new Vector3(0.12f, 0.12f, 0.12f);
                        var mat = new Material(Shader.Find("Sprites/Default"));
                        mat.color = new Color(1f, 0.05f, 0.05f, 1f);
                        camNose.GetComponent<Renderer>().material = mat;

                        var glow = camNose.AddComponent<Light>();
                        glow.type = LightType.Point;
                        glow.color = Color.red;
                        glow.range = 0.8f;
                        glow.intensity = 1.2f;
                    }
                }
            }
        }

        /// <summary>
        /// Does nothing while the configured scale is about 1. Otherwise, every 0.5 s it checks
        /// each dressed avatar not yet finished. It multiplies the first child transform whose name
        /// contains "nose" or "clown" by the scale, then marks it.
        /// </summary>
        static void ScaleNoseTick()
        {
            float scale = Plugin.CfgNoseScale.Value;
            if (Mathf.Approximately(scale, 1f)) return;

            _scaleRetryTimer -= Time.deltaTime;
            if (_scaleRetryTimer > 0f) return;
            _scaleRetryTimer = 0.5f;

            foreach (var avatar in _nosed)
            {
                // Avatars without a PlayerCosmetics component are skipped without counting as a
                // failed pass.
                if (avatar == null || _noseScaled.Contains(avatar)) continue;

                var visual = avatar.GetField<PlayerAvatarVisuals>("playerAvatarVisuals");
                var cosmetics = visual != null ? visual.playerCosmetics
                                               : avatar.GetComponentInChildren<PlayerCosmetics>();
                if (cosmetics == null) continue;

                bool scaledThis = false;
                foreach (var t in avatar.GetComponentsInChildren<Transform>(true))
                {
                    if (t == null) continue;
                    string n = t.name.ToLowerInvariant();
                    if (!(n.Contains("nose") || n.Contains("clown") || n.Contains("customclownnose"))) continue;

                    // A transform that already has the marker, such as the head sphere, counts as
                    // done. The avatar is not added to _noseScaled, so it is checked again on the
                    // next pass.
                    if (t.Find(ScaleMarker) != null) { scaledThis = true; break; }

                    // With scale 2, a localScale of 1 becomes 2.
                    t.localScale *= scale;
                    new GameObject(ScaleMarker).transform.SetParent(t, false);
                    _noseScaled.Add(avatar);
                    Plugin.Log.LogInfo($"[Klutz] Nose scaled x{scale:F1} on {Net.State.KlutzName} (\"{t.name}\").");
                    scaledThis = true;
                    break;
                }

                if (!scaledThis)
                {
                    // The counter is shared by all avatars. The rig dump and the give-up for the
                    // current avatar happen only when it reaches exactly 8.
                    _scaleAttempts++;
                    if (_scaleAttempts == 8)
                    {
                        Plugin.Log.LogWarning("[Klutz] Nose transform not found by name. Cosmetic rig dump:");
                        foreach (var c in cosmetics.GetComponentsInChildren<Cosmetic>(true))
                            Plugin.Log.LogInfo($"[Klutz]   cosmetic: \"{c.name}\" type={c.type} active={c.gameObject.activeSelf}");
                        _noseScaled.Add(avatar);
                    }
                }
            }
        }

        /// <summary>
        /// A positive configured ID wins. Otherwise it uses the first loaded Cosmetic whose name
        /// contains "clown" or "nose" and has a positive cosmeticID. Any exception during the scan
        /// is swallowed, and the fixed fallback is returned.
        /// </summary>
        static int FindClownNoseCosmeticID()
        {
            int configured = Plugin.CfgClownNoseId.Value;
            if (configured > 0) return configured;

            try
            {
                foreach (var obj in Resources.FindObjectsOfTypeAll<Cosmetic>())
                {
                    if (obj == null || string.IsNullOrEmpty(obj.name)) continue;
                    string n = obj.name.ToLowerInvariant();
                    if (n.Contains("clown") || n.Contains("nose"))
                    {
                        int id = obj.GetField<int>("cosmeticID");
                        if (id > 0) return id;
                    }
                }
            }
            catch { /* fall through to default */ }

            return 24;
        }

        /// <summary>
        /// Copies the avatar's equipped list and adds the nose ID if it is missing. It then calls
        /// PlayerCosmetics.SetupCosmeticsLogic through reflection with that array. Returns false
        /// when there is no cosmetics component, the method cannot be found, or anything throws.
        /// </summary>
        static bool TryApplyNose(PlayerAvatar avatar)
        {
            try
            {
                var visual = avatar.GetField<PlayerAvatarVisuals>("playerAvatarVisuals");
                var cosmetics = visual != null ? visual.playerCosmetics
                                               : avatar.GetComponentInChildren<PlayerCosmetics>();
                if (cosmetics == null) return false;

                var current = cosmetics.GetField<List<int>>("cosmeticEquippedRaw");
                if (current == null) current = new List<int>();

                int noseId = FindClownNoseCosmeticID();
                // Working on a copy leaves the list read from the component unchanged.
                var applied = new List<int>(current);
                if (!applied.Contains(noseId)) applied.Add(noseId);

                var setup = AccessTools.Method(typeof(PlayerCosmetics), "SetupCosmeticsLogic");
                if (setup == null) return false;
                setup.Invoke(cosmetics, new object[] { applied.ToArray(), true });
                Plugin.Log.LogInfo($"[Klutz] Clown nose applied locally to {Net.State.KlutzName}.");
                return true;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"[Klutz] Nose apply failed: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Replaces the whole nameplate text with the player's name and a red "[Klutz]" tag. The
        /// Contains check stops the tag from being appended again on later calls.
        /// </summary>
        public static void DecorateNameplate(TextMeshProUGUI text, PlayerAvatar avatar)
        {
            if (!On || text == null || avatar == null) return;
            string target = Net.State.KlutzName;
            if (string.IsNullOrEmpty(target)) return;

            if (text.text.Contains("[Klutz]")) return;
            string name = avatar.GetField<string>("playerName");
            if (string.IsNullOrEmpty(name) || !name.Equals(target, StringComparison.OrdinalIgnoreCase)) return;

            text.richText = true;
            text.text = $"{name} <color=#FF4444>[Klutz]</color>";
        }

        /// <summary>
        /// Messages are dropped when there is no ChatManager instance.
        /// </summary>
        static void Chat(string msg)
        {
            if (ChatManager.instance != null) ChatManager.instance.ForceSendMessage(msg);
        }
    }
}

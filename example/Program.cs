// The host's part: starts the game stand-in, loads the plug-in as the loader does, runs the game's
// frames and turns the commands read from standard input (HOST.md) into the game's events.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Bootstrap;
using Photon.Pun;
using UnityEngine;
using Object = UnityEngine.Object;

/// <summary>
/// Reads commands from standard input one line at a time, echoes each one and runs it against the
/// live scene, finding players by name and objects by Photon view id. Program itself steps the
/// engine only in Wait and once after StartRun, so input queued for the next frame (key, axis)
/// takes effect only at a later wait.
/// </summary>
public static class Program
{
    const float FrameTime = 1f / 30f;
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>
    /// Purchase counter shared by every Buy for the whole run; it is pre-incremented, so instance
    /// names end in /1, /2 and so on, and two copies of one item still get distinct names.
    /// </summary>
    static int _bought;

    public static int Main(string[] args)
    {
        Console.OutputEncoding = Encoding.UTF8;
        int seed = 0;
        // A --seed with nothing after it is skipped and the seed stays 0. A value that is not an
        // integer throws before startup, outside the command loop's catch, so the program ends
        // with that exception.
        for (int i = 0; i < args.Length; i++)
            if (args[i] == "--seed" && i + 1 < args.Length) seed = int.Parse(args[++i], Inv);

        RunManager.Boot(seed);
        // Both assemblies go to one Start call, so a plug-in in either one can meet a hard
        // dependency on the other, and the chainloader adds them in dependency order.
        Chainloader.Start(typeof(REPOLib.Plugin).Assembly, typeof(ChaosCarnival.Plugin).Assembly);
        SteamManager.instance.SendSteamAuthTicket();
        if (args.Contains("--multiplayer")) Object.FindObjectOfType<NetworkConnect>().TryJoiningRoom();
        // A second in the main menu, then the first level loads and runs its first frame.
        Wait(1f);
        RunManager.instance.StartRun();
        Engine.Step(FrameTime);

        string line;
        while ((line = Console.ReadLine()) != null)
        {
            // The cut at the first '#' happens before Split sees any quote marks, so a '#' inside
            // quotes still starts a comment. A line left with no words is skipped without an echo.
            int hash = line.IndexOf('#');
            var words = Split(hash >= 0 ? line.Substring(0, hash) : line);
            if (words.Count == 0) continue;
            Console.WriteLine("> " + string.Join(" ", words));
            // A failing command prints "? " and the exception's message, and the loop goes on with
            // the next line. Failures include a missing argument, a bad number, and an unknown
            // player or view.
            try { Run(words); }
            catch (Exception e)
            {
                Console.WriteLine($"? {e.Message}");
            }
        }
        return 0;
    }

    /// <summary>Words separated by spaces; a quoted name is one word.</summary>
    static List<string> Split(string line)
    {
        var words = new List<string>();
        var sb = new StringBuilder();
        bool quoted = false;
        // The appended space flushes the last word through the same branch as every other word.
        // Only the space character separates words, quote marks are dropped, and an empty pair ""
        // yields no word. Example: a "b c" d gives a, b c and d.
        foreach (char c in line.Trim() + " ")
        {
            if (c == '"') quoted = !quoted;
            else if (c == ' ' && !quoted) { if (sb.Length > 0) words.Add(sb.ToString()); sb.Clear(); }
            else sb.Append(c);
        }
        return words;
    }

    static void Run(List<string> w)
    {
        // Arguments are positional and read without a count check, so a short command throws
        // ArgumentOutOfRangeException, which Main prints.
        switch (w[0])
        {
            case "wait": Wait(float.Parse(w[1], Inv)); break;
            case "next": RunManager.instance.ChangeLevel(true); break;
            case "look": Look(); break;
            case "hud":
                foreach (var d in GUI.LastFrame) Console.WriteLine($"[hud] {d.text}{Tint(d.tint)}");
                break;
            case "grab":
            {
                var obj = View(w[2]).GetComponent<PhysGrabObject>();
                // A view with no PhysGrabObject, or a disabled one, is reported and left alone
                // instead of throwing.
                if (obj == null || !obj.enabled) { Console.WriteLine("? it can't be grabbed"); break; }
                obj.GrabStarted(Player(w[1]).physGrabber);
                break;
            }
            case "release": View(w[2]).GetComponent<PhysGrabObject>().GrabEnded(Player(w[1]).physGrabber); break;
            case "break": View(w[1]).GetComponent<PhysGrabObjectImpactDetector>().BreakRPC(float.Parse(w[2], Inv), default); break;
            case "haul":
            {
                var go = View(w[1]);
                RoundDirector.instance.dollarHaulList.Add(go);
                var valuable = go.GetComponent<ValuableObject>();
                // A valuable adds its current value cut to an int, so 1500.9 adds 1500. Any other
                // object joins the list without changing currentHaul, and the same view can be
                // added and counted twice.
                if (valuable != null) RoundDirector.instance.currentHaul += (int)valuable.dollarValueCurrent;
                break;
            }
            case "extract":
                var point = Object.FindObjectOfType<ExtractionPoint>();
                // The first ExtractionPoint found is used. Only the exact word "one" picks
                // DestroyTheFirstPhysObjectsInHaulList; any other second word, or none, picks
                // DestroyAllPhysObjectsInHaulList.
                if (w.Count > 1 && w[1] == "one") point.DestroyTheFirstPhysObjectsInHaulList();
                else point.DestroyAllPhysObjectsInHaulList();
                break;
            // The item name comes first and the buyer second here, the reverse of grab, release
            // and use.
            case "buy": Buy(w[1], Player(w[2])); break;
            case "use":
                View(w[2]).GetComponent<ItemToggle>().ToggleItem(true, Player(w[1]).photonView.ViewID);
                break;
            case "shoot": View(w[1]).GetComponent<ItemGun>().ShootBulletRPC(Vec(w, 2)); break;
            case "move":
            {
                var p = Player(w[1]);
                p.transform.position = Vec(w, 2);
                // For the local avatar the PlayerController is moved to the same point too; other
                // avatars only have their transform set.
                if (p == PlayerAvatar.instance && PlayerController.instance != null) PlayerController.instance.transform.position = Vec(w, 2);
                break;
            }
            // The comparison is case-sensitive: any word but "on", including "ON", turns crawling
            // off.
            case "crawl": Player(w[1]).isCrawling = w[2] == "on"; break;
            case "hurt": Player(w[1]).playerHealth.Hurt(int.Parse(w[2], Inv)); break;
            case "chase":
            {
                // Takes the first Enemy without "Gnome" in its name, in FindObjectsOfType order;
                // with none, First throws InvalidOperationException.
                var enemy = Object.FindObjectsOfType<Enemy>().First(e => !e.name.Contains("Gnome"));
                enemy.SetChaseTarget(Player(w[1]));
                // The target is read back from the enemy, not taken from the command, so the line
                // shows what the enemy holds after SetChaseTarget.
                Console.WriteLine($"[Enemy] {enemy.name} chases {(enemy.TargetPlayerAvatar != null ? enemy.TargetPlayerAvatar.playerName : "nobody")}");
                break;
            }
            case "info":
            {
                var go = View(w[1]);
                var attributes = go.GetComponent<ItemAttributes>();
                // Uses the item's itemName when there is one. Otherwise it uses the object name
                // without "(Clone)", so "Valuable Clock(Clone)" shows as "Valuable Clock".
                // attributes may be null when passed on.
                var name = attributes != null && attributes.item != null ? attributes.item.itemName : go.name.Replace("(Clone)", "");
                ItemInfoUI.instance.ItemInfoText(attributes, name);
                Console.WriteLine($"[ItemInfo] {ItemInfoUI.instance.shownText}");
                break;
            }
            case "nameplate":
            {
                // Player(w[1]) runs inside the lambda once per nameplate tested, so an unknown
                // name throws at the first one. With no nameplate for that player, First throws.
                var plate = Object.FindObjectsOfType<WorldSpaceUIPlayerName>().First(n => n.playerAvatar == Player(w[1]));
                // The private Update is invoked directly so the nameplate text is computed now,
                // before it is printed.
                typeof(WorldSpaceUIPlayerName).GetMethod("Update", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(plate, null);
                Console.WriteLine($"[Nameplate] {plate.text.text}");
                break;
            }
            case "map": MapToolController.instance.Active = w[1] == "on"; break;
            // Key names are parsed ignoring case, and an unknown name throws. The press applies to
            // the next frame, so a wait must follow before it shows.
            case "key": Input.PressForNextFrame(Enum.Parse<KeyCode>(w[1], true)); break;
            case "axis": Input.HoldAxisForNextFrame(w[1], float.Parse(w[2], Inv)); break;
            case "talk": Talk(Player(w[1])); break;
            default: Console.WriteLine($"? unknown command {w[0]}"); break;
        }
    }

    static void Wait(float seconds)
    {
        // Rounds to the nearest whole frame: wait 0.1 gives 3 steps. Wait 0.01 gives round(0.3) =
        // 0, so nothing runs, and a negative time runs none either.
        int frames = (int)Math.Round(seconds / FrameTime);
        for (int i = 0; i < frames; i++) Engine.Step(FrameTime);
    }

    /// <summary>
    /// Names match ignoring case, and with two equal names the first avatar found wins. No match
    /// throws ArgumentException, printed as "? no player …".
    /// </summary>
    static PlayerAvatar Player(string name) =>
        Object.FindObjectsOfType<PlayerAvatar>().FirstOrDefault(p => p.playerName.Equals(name, StringComparison.OrdinalIgnoreCase))
        ?? throw new ArgumentException($"no player {name}");

    static GameObject View(string id)
    {
        var view = PhotonView.Find(int.Parse(id, Inv));
        return view != null ? view.gameObject : throw new ArgumentException($"no object with view {id}");
    }

    /// <summary>
    /// Reads w[at], w[at + 1] and w[at + 2]; for move X 1 0 2 with at = 2 the result is (1, 0, 2).
    /// </summary>
    static Vector3 Vec(List<string> w, int at) => new Vector3(float.Parse(w[at], Inv), float.Parse(w[at + 1], Inv), float.Parse(w[at + 2], Inv));

    static string Tint(Color c) => c.r > 0.99f && c.g > 0.99f && c.b > 0.99f ? "" : $"  ({c})";

    static void Buy(string itemName, PlayerAvatar buyer)
    {
        var item = REPOLib.Modules.Items.AllItems.FirstOrDefault(i => i.itemName.Equals(itemName, StringComparison.OrdinalIgnoreCase));
        if (item == null || item.disabled) { Console.WriteLine($"[Shop] {itemName} is not in stock."); return; }
        // The item appears one metre along the buyer's forward direction and half a metre up: a
        // buyer at the origin facing +z gets it at (0, 0.5, 1).
        var go = REPOLib.Modules.Items.SpawnItem(item, buyer.transform.position + buyer.transform.forward + Vector3.up * 0.5f, Quaternion.identity);
        var attributes = go.GetComponent<ItemAttributes>();
        // Joins the Item asset's name with the counter, so the third purchase of the run is named
        // "<asset name>/3"; that name is what goes into itemsPurchased.
        attributes.instanceName = $"{item.name}/{++_bought}";
        StatsManager.instance.itemsPurchased.Add(attributes.instanceName);
        Console.WriteLine($"[Shop] {buyer.playerName} bought {item.itemName} (view {go.GetComponent<PhotonView>().ViewID}).");
    }

    /// <summary>The player speaks: a loud second of voice plays from their voice chat.</summary>
    static void Talk(PlayerAvatar player)
    {
        var clip = AudioClip.Create("Microphone", 48000, 1, 48000, false);
        var samples = new float[48000];
        // Fills 48000 samples at 48 kHz, which is one second of mono 220 Hz sine at amplitude 0.5.
        // The clip replaces whatever the voice chat's AudioSource held.
        for (int i = 0; i < samples.Length; i++) samples[i] = 0.5f * Mathf.Sin(2f * Mathf.PI * 220f * i / 48000f);
        clip.SetData(samples, 0);
        var source = player.voiceChat.GetComponent<AudioSource>();
        source.clip = clip;
        source.Play();
    }

    static string On(bool b) => b ? "yes" : "no";

    static void Look()
    {
        // Time is read once so every "until > now" test below compares against the same moment. An
        // override shows only while its end lies strictly after now.
        float now = Time.time;
        Console.WriteLine($"== t={now.ToString("F1", Inv)}s {RunManager.instance.levelCurrent.name} (levels completed {RunManager.instance.levelsCompleted})");
        Console.WriteLine("players:");
        foreach (var p in Object.FindObjectsOfType<PlayerAvatar>())
        {
            var sb = new StringBuilder($"  {p.playerName} view {p.photonView.ViewID} health {p.playerHealth.health} dead {On(p.isDisabled)} crawling {On(p.isCrawling)} pos {p.transform.position}");
            if (p.voiceChat.pitchOverrideUntil > now) sb.Append($" | voice pitch {p.voiceChat.pitchOverride.ToString(Inv)}");
            // Shown when the voice chat object is no longer parented to the avatar; a null parent
            // prints an empty name.
            if (p.voiceChat.transform.parent != p.transform) sb.Append($" | voice on {p.voiceChat.transform.parent?.name}");
            var body = p.playerAvatarVisuals.GetComponent<Renderer>();
            if (!body.enabled) sb.Append(" | body hidden");
            // tumbleWings is keyed by steamID; a missing entry or a count of 0 prints nothing.
            if (PunManager.instance.tumbleWings.TryGetValue(p.steamID, out int wings) && wings != 0) sb.Append($" | wings {wings}");
            var worn = p.playerAvatarVisuals.playerCosmetics.cosmeticEquippedRaw;
            sb.Append($" | cosmetics [{string.Join(",", worn)}]");
            if (p == PlayerAvatar.instance)
            {
                var pc = PlayerController.instance;
                sb.Append($" | controller {pc.transform.position} velocity {pc.rb.velocity} energy {pc.EnergyCurrent.ToString("F1", Inv)}/{pc.EnergyStart.ToString("F0", Inv)} jumps {pc.JumpExtraCurrent}");
                if (pc.GetComponentsInChildren<Renderer>().Any(r => !r.enabled)) sb.Append(" | controller hidden");
                if (pc.speedOverrideUntil > now) sb.Append($" speed x{pc.speedOverride.ToString("F2", Inv)}");
                if (pc.animationSpeedOverrideUntil > now) sb.Append($" animation x{pc.animationSpeedOverride.ToString("F2", Inv)}");
                if (GameDirector.instance.CameraShake.until > now) sb.Append($" | camera shake {GameDirector.instance.CameraShake.strength.ToString(Inv)}");
                if (PostProcessing.Instance.vignetteUntil > now) sb.Append($" | vignette {PostProcessing.Instance.vignetteColor} {PostProcessing.Instance.vignetteIntensity.ToString(Inv)}");
                if (Camera.main != null) sb.Append($" | camera {Camera.main.transform.position}");
            }
            Console.WriteLine(sb);
        }
        Console.WriteLine("networked:");
        foreach (var view in Object.FindObjectsOfType<PhotonView>())
        {
            if (view.GetComponent<PlayerAvatar>() != null) continue;
            var sb = new StringBuilder($"  view {view.ViewID} {view.name}");
            var valuable = view.GetComponent<ValuableObject>();
            if (valuable != null) sb.Append($" ${valuable.dollarValueCurrent.ToString("F0", Inv)}");
            sb.Append($" pos {view.transform.position}");
            var rb = view.GetComponent<Rigidbody>();
            if (rb != null) sb.Append($" kinematic {On(rb.isKinematic)}");
            if (rb != null && rb.angularVelocity.sqrMagnitude > 0f) sb.Append($" spinning {rb.angularVelocity}");
            var grab = view.GetComponent<PhysGrabObject>();
            if (grab != null && grab.playerGrabbing.Count > 0) sb.Append($" held by {string.Join(",", grab.playerGrabbing.Select(g => g.playerAvatar.playerName))}");
            if (grab != null && !grab.enabled) sb.Append(" not grabbable");
            var toggle = view.GetComponent<ItemToggle>();
            if (toggle != null) sb.Append($" toggled {On(toggle.toggleState)}");
            var pack = view.GetComponent<ItemHealthPack>();
            if (pack != null && pack.used) sb.Append(" used");
            Console.WriteLine(sb);
        }
        var rd = RoundDirector.instance;
        Console.WriteLine($"haul: ${rd.currentHaul} ({rd.dollarHaulList.Count} in the haul list) extraction {Object.FindObjectOfType<ExtractionPoint>().currentState}");
        Console.WriteLine($"loot budget: ${ValuableDirector.instance.totalMaxValue.ToString("F0", Inv)}");
        var lights = Object.FindObjectsOfType<Light>();
        Console.WriteLine($"lights on: {lights.Count(l => l.enabled && l.intensity > 0f)} of {lights.Length}");
        Console.WriteLine("shop: " + string.Join(" | ", REPOLib.Modules.Items.AllItems.Select(i =>
            $"{i.itemName} ${i.value.valueMin}-${i.value.valueMax}{(i.disabled ? " (out of stock)" : "")}")));
        foreach (var e in Object.FindObjectsOfType<Enemy>())
        {
            var sb = new StringBuilder($"enemy: {e.name} pos {e.transform.position}");
            if (e.TargetPlayerAvatar != null) sb.Append($" chasing {e.TargetPlayerAvatar.playerName}");
            if (e.freezeTimer > 0f) sb.Append($" frozen {e.freezeTimer.ToString("F0", Inv)}s");
            if (e.investigatePoint.HasValue) sb.Append($" investigating {e.investigatePoint.Value}");
            Console.WriteLine(sb);
        }
        var gnomes = EnemyGnomeDirector.instance;
        if (gnomes != null) Console.WriteLine($"gnome director: {gnomes.currentState} target {(gnomes.playerTarget != null ? gnomes.playerTarget.playerName : "none")}");
        // Lists only scene objects named with the "ChaosCarnival." prefix. Each line gives the
        // parent (or "(root)"), then the light colour, else the material colour, else nothing.
        foreach (var go in Engine.SceneObjects())
            if (go.name.StartsWith("ChaosCarnival."))
            {
                var light = go.GetComponent<Light>();
                var material = go.GetComponent<Renderer>()?.sharedMaterial;
                string tint = light != null ? $" {light.color}" : material != null ? $" {material.color}" : "";
                Console.WriteLine($"carnival: {go.name} under {(go.transform.parent != null ? go.transform.parent.name : "(root)")}{tint}");
            }
    }
}

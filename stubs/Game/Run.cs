// Stand-in for the game's run and its levels (RunManager, Level) and for the game's start: the kept
// managers, the content, and each level's scene as HOST.md describes it (two players, lights,
// valuables spawned by the ValuableDirector, an enemy, an extraction point and the managers).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using TMPro;
using UnityEngine;

public class Level : ScriptableObject { }

public class RunManager : MonoBehaviour
{
    public static RunManager instance;
    public List<Level> levels = new List<Level>();
    public Level levelMainMenu = new Level { name = "Level - Main Menu" };
    public Level levelCurrent;
    public int levelsCompleted;

    void Awake() => instance = this;

    /// <summary>The game starts: the kept managers and the content exist before any plug-in loads.</summary>
    public static void Boot(int seed)
    {
        Random.InitState(seed);
        Catalogue.Build();
        var kept = new GameObject("Game Managers");
        Object.DontDestroyOnLoad(kept);
        var run = kept.AddComponent<RunManager>();
        run.levelCurrent = run.levelMainMenu;
        foreach (var n in new[] { "Level - Manor", "Level - Wizard", "Level - Arctic" }) run.levels.Add(new Level { name = n });
        kept.AddComponent<StatsManager>();
        kept.AddComponent<PunManager>();
        kept.AddComponent<SteamManager>();
        kept.AddComponent<NetworkConnect>();
    }

    /// <summary>The run's first level loads.</summary>
    public void StartRun()
    {
        levelCurrent = levels[0];
        LevelLoader.Load();
    }

    /// <summary>The level ends and the next adventure level loads.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ChangeLevel(bool _completedLevel = true)
    {
        if (_completedLevel) levelsCompleted++;
        levelCurrent = levels[(levels.IndexOf(levelCurrent) + 1) % levels.Count];
        LevelLoader.Load();
    }
}

public static class LevelLoader
{
    public static readonly Vector3 AlicePosition = new Vector3(1f, 0f, 0f);

    public static void Load()
    {
        Engine.UnloadScene();
        var managers = new GameObject("Level Managers");
        managers.AddComponent<RoundDirector>();
        var director = managers.AddComponent<ValuableDirector>();
        managers.AddComponent<ChatManager>();
        managers.AddComponent<MapToolController>();
        managers.AddComponent<GameDirector>().CameraShake = managers.AddComponent<CameraShake>();
        managers.AddComponent<PostProcessing>();
        managers.AddComponent<CameraAim>();
        managers.AddComponent<ItemInfoUI>();
        managers.AddComponent<LevelGenerator>();
        new GameObject("Spawn Point").AddComponent<SpawnPoint>();
        var extraction = new GameObject("Extraction Point");
        extraction.transform.position = new Vector3(-10f, 0f, 0f);
        extraction.AddComponent<ExtractionPoint>();

        PlayerAvatar.instance = Player("Alice", "76561190000000001", AlicePosition, 1, new[] { 12 });
        Player("Bob", "76561190000000002", new Vector3(-3f, 0f, 0f), 2, new[] { 40 });
        var controller = new GameObject("Player Controller");
        controller.transform.position = AlicePosition;
        var pc = controller.AddComponent<PlayerController>();
        pc.rb = controller.AddComponent<Rigidbody>();
        PlayerController.instance = pc;
        Child(controller, "Arms").AddComponent<MeshRenderer>();
        var cam = Child(controller, "Main Camera");
        cam.tag = "MainCamera";
        cam.AddComponent<Camera>();
        var flashlight = Child(PlayerAvatar.instance.gameObject, "Flashlight");
        flashlight.AddComponent<FlashlightController>();
        flashlight.AddComponent<Light>().type = LightType.Spot;

        string[] lights = { "Ceiling Light Hall", "Ceiling Light Kitchen", "Ceiling Light Attic", "Desk Lamp" };
        for (int i = 0; i < lights.Length; i++)
        {
            var l = new GameObject(lights[i]);
            l.transform.position = new Vector3(i * 5f, 3f, 0f);
            l.AddComponent<Light>();
        }

        var enemy = Object.Instantiate(Catalogue.Enemies[0].spawnObjects[0].Prefab, new Vector3(20f, 0f, 0f), Quaternion.identity);
        enemy.name = Catalogue.Enemies[0].spawnObjects[0].PrefabName;

        for (int i = 0; i < Catalogue.Valuables.Count; i++)
            director.SpawnValuable(Catalogue.Valuables[i], new Vector3(4f + 2f * i, 0.5f, i % 2 == 0 ? 2f : -2f));
        director.VolumesAndSwitchSetup();
    }

    static GameObject Child(GameObject parent, string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        return go;
    }

    static PlayerAvatar Player(string name, string steamID, Vector3 position, int actor, int[] cosmetics)
    {
        var go = new GameObject(name);
        go.transform.position = position;
        var view = go.AddComponent<PhotonView>();
        view.OwnerActorNr = actor;
        var avatar = go.AddComponent<PlayerAvatar>();
        avatar.photonView = view;
        avatar.playerName = name;
        avatar.steamID = steamID;
        avatar.playerHealth = go.AddComponent<PlayerHealth>();
        avatar.playerHealth.playerAvatar = avatar;

        var visuals = Child(go, "Visuals");
        avatar.playerAvatarVisuals = visuals.AddComponent<PlayerAvatarVisuals>();
        var head = Child(visuals, "Head");
        head.transform.localPosition = new Vector3(0f, 1.5f, 0f);
        var body = visuals.AddComponent<SkinnedMeshRenderer>();
        body.bones = new[] { visuals.transform, head.transform };
        var cosmeticsLogic = visuals.AddComponent<PlayerCosmetics>();
        cosmeticsLogic.head = head.transform;
        avatar.playerAvatarVisuals.playerCosmetics = cosmeticsLogic;
        foreach (int id in cosmetics)
        {
            cosmeticsLogic.cosmeticEquippedRaw.Add(id);
            Object.Instantiate(Catalogue.Cosmetics.Find(c => c.cosmeticID == id).gameObject).transform.SetParent(head.transform, false);
        }
        Child(go, "Shadow").AddComponent<Projector>();

        var grabber = Child(go, "Grabber").AddComponent<PhysGrabber>();
        grabber.playerAvatar = avatar;
        grabber.physGrabPoint = Child(grabber.gameObject, "Grab Point").transform;
        grabber.physGrabPointPuller = Child(grabber.gameObject, "Grab Point Puller").transform;
        avatar.physGrabber = grabber;

        var voice = Child(go, "Voice");
        avatar.voiceChat = voice.AddComponent<PlayerVoiceChat>();
        voice.AddComponent<AudioSource>();

        var plate = new GameObject("Nameplate " + name);
        var nameplate = plate.AddComponent<WorldSpaceUIPlayerName>();
        nameplate.text = plate.AddComponent<TextMeshProUGUI>();
        nameplate.playerAvatar = avatar;
        return avatar;
    }
}

/*
 * Entry point that BepInEx loads for the mod. Awake binds every configuration entry into public
 * static fields that the feature classes read, starts the sound bank, initialises Net and
 * Roulette, and applies the Harmony patches declared on Patches. After that, Unity's Update drives
 * each feature every frame in a fixed order. It is gated first by the master toggle and then by
 * the level checks below, and each feature's shared Tick runs before its HostTick. LateUpdate runs
 * the curse late work and OnGUI draws the HUD, both only on adventure levels.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using ChaosCarnival.Features;
using HarmonyLib;
using UnityEngine;

namespace ChaosCarnival
{
    /// <summary>
    /// REPOLib is declared as a hard dependency, so BepInEx will not load this plugin unless that
    /// plugin is present.
    /// </summary>
    [BepInPlugin(PluginInfo.GUID, PluginInfo.NAME, PluginInfo.VERSION)]
    [BepInDependency("REPOLib", BepInDependency.DependencyFlags.HardDependency)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Assigned in Awake, so it is null until BepInEx has created the plugin component.
        /// </summary>
        public static Plugin Instance { get; private set; }
        /// <summary>
        /// Other classes log through Plugin.Log, and SoundBank does so while bootstrapping, which
        /// is why Awake assigns this before anything else runs.
        /// </summary>
        public static ManualLogSource Log { get; private set; }

        /// <summary>
        /// Feature toggles that every feature class reads directly. Each ConfigEntry's Value
        /// reflects the current config file value, so features see edits without keeping a copy.
        /// </summary>
        public static ConfigEntry<bool> CfgEnabled, CfgCurses, CfgCurseFarts, CfgCurseJitters, CfgCurseDecay, CfgCurseRadiation, CfgCurseConfession, CfgCurseSloth, CfgCurseHelium, CfgCurseBlind, CfgCurseMagnet, CfgCursePossession;
        public static ConfigEntry<float> CfgInfectionSeconds;
        public static ConfigEntry<bool> CfgKlutz, CfgWeenieBox;
        public static ConfigEntry<float> CfgWeenieBoxRadius;
        public static ConfigEntry<int> CfgClownNoseId;
        public static ConfigEntry<float> CfgNoseScale;
        public static ConfigEntry<bool> CfgMeltdown;
        public static ConfigEntry<float> CfgMeltdownInterval, CfgFartMinInterval, CfgFartMaxInterval;
        public static ConfigEntry<bool> CfgVoiceVibrato, CfgTestMode;
        public static ConfigEntry<float> CfgFeatureChance, CfgShopChance;
        public static ConfigEntry<bool> CfgUncapLoot;
        public static ConfigEntry<bool> CfgHud;
        public static ConfigEntry<int> CfgGoblinGroups;
        public static ConfigEntry<bool> CfgBlackout;
        public static ConfigEntry<float> CfgBlackoutInterval, CfgBlackoutDuration;
        public static ConfigEntry<bool> CfgRoulette;
        public static ConfigEntry<bool> CfgPortalGun, CfgPortalView;

        /// <summary>
        /// A null CfgEnabled counts as enabled, so code that checks this before Awake has bound the
        /// entry sees true rather than throwing.
        /// </summary>
        public static bool Enabled { get { return CfgEnabled == null || CfgEnabled.Value; } }

        // Special item chance roll. TEST MODE always spawns everything.
        public static bool FeatureRoll() { return TestMode.On || UnityEngine.Random.value <= CfgFeatureChance.Value; }

        /// <summary>
        /// Created with the plugin GUID as its Harmony id, so the patches it applies are grouped
        /// under that id.
        /// </summary>
        private Harmony _harmony;

        private void Awake()
        {
            // Instance and Log are set before the config binds and bootstraps below, because those
            // steps can call back into Plugin.Log.
            Instance = this;
            Log = Logger;

            CfgEnabled = Config.Bind("General", "Enabled", true, "Master toggle for all ChaosCarnival features.");
            CfgCurses = Config.Bind("Cursed Item", "Enabled", true, "One random valuable per round is cursed (red glow) with a RANDOM curse from the pool below. All curses come with Fart Goblins.");
            CfgCurseFarts = Config.Bind("Cursed Item", "Curse-BubbleGuts", true, "Pool: farts through the holder's voice with matching voice vibrato.");
            CfgCurseJitters = Config.Bind("Cursed Item", "Curse-Jitters", true, "Pool: holder's movement randomly lurches and stutters.");
            CfgCurseDecay = Config.Bind("Cursed Item", "Curse-Decay", true, "Pool: holder's health ticks down (never below 1 HP).");
            CfgCurseRadiation = Config.Bind("Cursed Item", "Curse-Radiation", true, "Pool: holder emits toxic glow that INFECTS nearby players; contagious, drains health.");
            CfgCurseConfession = Config.Bind("Cursed Item", "Curse-Confession", true, "Pool: the holder's character periodically blurts embarrassing TTS confessions.");
            CfgCurseSloth = Config.Bind("Cursed Item", "Curse-Sloth", true, "Pool: holder moves in slow motion with a deep sluggish voice.");
            CfgCurseHelium = Config.Bind("Cursed Item", "Curse-Helium", true, "Pool: holder goes floaty (most gravity cancelled) with a helium voice.");
            CfgCurseBlind = Config.Bind("Cursed Item", "Curse-Blind", true, "Pool: crushing tunnel vision for the holder.");
            CfgCurseMagnet = Config.Bind("Cursed Item", "Curse-Magnet", true, "Pool: nearby loose loot is dragged toward the holder. Property damage likely.");
            CfgCursePossession = Config.Bind("Cursed Item", "Curse-Possession", true, "Pool: traps the player as the item in 3rd person view; microphone speech shakes the item.");
            // AcceptableValueRange keeps this value between 4 and 60 seconds; the same pattern
            // bounds the other ranged entries below.
            CfgInfectionSeconds = Config.Bind("Cursed Item", "InfectionSeconds", 12f, new ConfigDescription("How long a radiation infection lasts after last contact.", new AcceptableValueRange<float>(4f, 60f)));
            // The fart interval entries have no range attached, so the minimum and maximum are not
            // checked against each other here.
            CfgFartMinInterval = Config.Bind("Fart Curse", "FartMinInterval", 1.2f, "Minimum seconds between farts while holding the cursed item.");
            CfgFartMaxInterval = Config.Bind("Fart Curse", "FartMaxInterval", 2.8f, "Maximum seconds between farts while holding the cursed item.");
            CfgVoiceVibrato = Config.Bind("Fart Curse", "VoiceVibrato", true, "Wobble the holder's actual voice in time with each fart.");
            CfgKlutz = Config.Bind("Klutz", "Enabled", true, "Track item damage; the round's worst offender gets a clown nose and a [Klutz] tag.");
            CfgWeenieBox = Config.Bind("Weenie Hiding Box", "Enabled", true, "Spawn a purchasable Weenie Hiding Box: players squatting flat inside it are safe and unseen.");
            CfgWeenieBoxRadius = Config.Bind("Weenie Hiding Box", "Radius", 1.8f, new ConfigDescription("How close (meters) you must be to the box center to be protected.", new AcceptableValueRange<float>(1f, 4f)));
            CfgMeltdown = Config.Bind("Meltdown Contraband", "Enabled", true, "Mid-round loot race: a blue-glowing valuable's huge value melts every second until first grab locks it.");
            CfgMeltdownInterval = Config.Bind("Meltdown Contraband", "IntervalSeconds", 200f, new ConfigDescription("Seconds between contraband drops after the first.", new AcceptableValueRange<float>(60f, 600f)));
            CfgClownNoseId = Config.Bind("Klutz", "ClownNoseCosmeticId", 315, "Cosmetic ID force-equipped on the Klutz (default: clown nose).");
            CfgNoseScale = Config.Bind("Klutz", "NoseScale", 2.0f, new ConfigDescription("Size multiplier for the Klutz's clown nose. 1 = normal, 2 = double.", new AcceptableValueRange<float>(1f, 5f)));
            CfgTestMode = Config.Bind("Testing", "TestMode", false, "PLAYTESTING ONLY: teleports special items to the spawn room (frozen until grabbed) and speeds up the first Contraband drop. Turn OFF for real runs.");
            // Read by FeatureRoll, which passes when Random.value (0 to 1 inclusive) is at or
            // below this; with 0.25, a roll of 0.2 passes and 0.3 fails, and 1 always passes.
            CfgFeatureChance = Config.Bind("Spawning", "SpecialItemChance", 0.25f, new ConfigDescription("Chance (0-1) for EACH special item (cursed, lottery, snitch, contraband, safety container, roulette token) to appear in a level. Test Mode forces all on.", new AcceptableValueRange<float>(0f, 1f)));
            CfgShopChance = Config.Bind("Spawning", "ShopItemChance", 0.25f, new ConfigDescription("Chance (0-1) for EACH custom purchasable (Jumper Cables, Portal Gun, Chaos Power-Up) to be available per level's shop stock.", new AcceptableValueRange<float>(0f, 1f)));
            // The description is built from concatenated strings only so it stays readable in
            // code; BepInEx writes it as one comment in the config file.
            CfgUncapLoot = Config.Bind("Spawning", "RemoveValueCap", false,
                "Remove R.E.P.O.'s per-level loot value budget. Vanilla stops spawning valuables once their combined value hits the level cap, "
                + "so one big item can leave a level with only 1-2 valuables. With this on, levels fill their loot spots normally and ChaosCarnival's "
                + "curse/lottery/contraband bonuses are pure extra reward. NOTE: default OFF while we confirm it doesn't affect multiplayer "
                + "level loading — turn on once verified.");
            CfgHud = Config.Bind("HUD", "TallyOverlay", true, "Show the live Accident Tally + current Klutz while the map tool is open, and always while dead.");
            CfgGoblinGroups = Config.Bind("Cursed Item", "GoblinGroups", 1, new ConfigDescription("Fart Goblin GROUPS spawned on grab (each group is several gnomes).", new AcceptableValueRange<int>(1, 4)));
            CfgBlackout = Config.Bind("Blackout Protocol", "Enabled", true, "Periodic lights-out events: level goes dark, loot glows, enemies hunt by hints.");
            CfgBlackoutInterval = Config.Bind("Blackout Protocol", "IntervalSeconds", 240f, new ConfigDescription("Seconds between blackouts after the first.", new AcceptableValueRange<float>(90f, 600f)));
            CfgBlackoutDuration = Config.Bind("Blackout Protocol", "DurationSeconds", 20f, new ConfigDescription("How long each blackout lasts.", new AcceptableValueRange<float>(10f, 60f)));
            CfgRoulette = Config.Bind("Extraction Roulette", "Enabled", true, "Every completed extraction spins a wheel: jackpots, taxes, monster naps, healing waves.");
            CfgPortalGun = Config.Bind("Portal Gun", "Enabled", true, "Shop weapon that shoots linked portals. Players (not items) travel entry -> exit.");
            CfgPortalView = Config.Bind("Portal Gun", "SeeThroughPortals", true, "Render a live view of the other side on each portal (small perf cost: two 256px cameras).");

            // Must run after Log is set: AddComponent triggers SoundBank.Awake immediately, which
            // loads audio and logs through Plugin.Log.
            SoundBank.Bootstrap();
            Net.Init();
            Roulette.Init();
            _harmony = new Harmony(PluginInfo.GUID);
            // Only patches declared on the Patches type are applied, under the Harmony instance
            // keyed by the plugin GUID.
            _harmony.PatchAll(typeof(Patches));
            Log.LogInfo($"{PluginInfo.NAME} v{PluginInfo.VERSION} loaded. Enabled={Enabled}");
        }

        // A level in the adventure (not the menu, not the truck/shop)
        public static bool IsAdventureLevel()
        {
            // An adventure level is one whose current level object appears in the run's level
            // list; a missing manager, list or current level all count as not adventure.
            var rm = RunManager.instance;
            if (rm == null || rm.levels == null || rm.levelCurrent == null) return false;
            return rm.levels.Contains(rm.levelCurrent);
        }

        public static bool IsMainMenu()
        {
            var rm = RunManager.instance;
            // Without a run manager or current level, the game is treated as being on the menu.
            // Otherwise the level's name is lowercased and checked for the substrings menu or
            // title.
            if (rm == null || rm.levelCurrent == null) return true;
            string n = (rm.levelCurrent.name ?? "").ToLowerInvariant();
            return n.Contains("menu") || n.Contains("title");
        }

        public static bool IsInPlayableLevel()
        {
            // A playable level also needs the local PlayerAvatar instance to exist, so frames
            // where the avatar is not yet spawned skip all feature ticks.
            if (!IsAdventureLevel() || IsMainMenu()) return false;
            if (PlayerAvatar.instance == null) return false;
            return true;
        }

        /// <summary>
        /// Runs every frame. Item registration and network readiness are retried each frame before
        /// the level gate, so they can complete while still on the menu; the feature ticks below
        /// only run in a playable level.
        /// </summary>
        private void Update()
        {
            if (!Enabled) return;
            // Exceptions here are swallowed silently, so a failed attempt is simply retried on the
            // next frame.
            try { CustomItems.TryRegister(); } catch { }
            try { Net.EnsureReady(); } catch { }
            if (!IsInPlayableLevel()) return;
            try
            {
                // The ticks share one try block and run in this order. An exception in any tick
                // skips every tick after it for that frame only, and the next frame starts again
                // from Net.Tick.
                Net.Tick();
                Curses.Tick();
                Curses.HostTick();
                Klutz.Tick();
                Lottery.Tick();
                Lottery.HostTick();
                WeenieBox.Tick();
                Meltdown.Tick();
                Meltdown.HostTick();
                Blackout.Tick();
                Blackout.HostTick();
                Roulette.Tick();
                Roulette.HostTick();
                Portals.Tick();
                Portals.HostTick();
                PowerUp.Tick();
                PowerUp.HostTick();
                TestMode.Tick();

                // multiplayer dev tools
                if (Input.GetKeyDown(KeyCode.F8)) Net.TriggerVibeCheck();
            }
            catch (System.Exception e)
            {
                // Errors are logged only when the failing frame number is a multiple of 300. At 60
                // frames per second this reports a persistent error roughly every 5 seconds
                // instead of every frame.
                if (Time.frameCount % 300 == 0) Log.LogError($"Update tick error: {e}");
            }
        }

        private void LateUpdate()
        {
            // Only requires an adventure level, not a spawned avatar, so the curse late tick can
            // run in frames that Update's playable-level gate skips.
            if (!Enabled || !IsAdventureLevel()) return;
            try { Curses.LateTick(); } catch { }
        }

        private void OnGUI()
        {
            if (!Enabled || !IsAdventureLevel()) return;
            // Drawing exceptions are swallowed so a HUD error does not abort Unity's OnGUI pass
            // for this component.
            try { Hud.Draw(); } catch { }
        }
    }
}

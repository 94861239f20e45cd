/*
 * Covers how carnival state and events travel between players. The out-of-process tests run the
 * example, alone and in a loopback room, and read its log. The in-process tests drive Net
 * directly: they deliver Photon events, swap the master and the prefab pool, and change the
 * current level. CarnivalState is packed into an object array by field slot. Unpack accepts other
 * numeric and array element types and falls back to defaults for slots that are short, null or
 * malformed. The in-process tests share live static state, so each one restores what it changed in
 * a finally block.
 */
using System;
using System.Linq;
using System.Reflection;
using ChaosCarnival;
using ExitGames.Client.Photon;
using Photon.Pun;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

public class SyncTests
{
    const string TestMode = "[Testing]\nTestMode = true\n";

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void BannersPoofsPingsAndStateReachTheFeaturesAloneAndThroughTheLoopbackRoom(bool multiplayer)
    {
        string output = Example.Run("wait 6; grab Alice 12; wait 0.1; hud; nameplate Alice; release Alice 12; wait 0.1; look; haul 20; extract one; wait 0.1; hud; look",
            TestMode, multiplayer ? new[] { "--multiplayer" } : new string[0]);

        // The subscription line appears only with --multiplayer. It then appears exactly once,
        // however many rounds are set up.
        Assert.Equal(multiplayer ? 1 : 0, output.Split('\n').Count(l => l.Contains("[Net] Subscribed to Photon events on fixed code 180.")));
        Assert.Contains("[BigMessage] 🎰 [Curse] Alice Cursed: ", output);
        Assert.Contains("[hud] [Curse] Alice Cursed: ", output);
        Assert.Contains("[Nameplate] Alice <color=#FF4444>[Klutz]</color>", output);
        Assert.Contains("carnival: ChaosCarnival.Poof under (root)", output);
        Assert.Contains("[hud] THE WHEEL SPINS...", output);
        Assert.Contains("carnival: ChaosCarnival.RouletteSpin under (root)", output);
    }

    [Fact]
    public void PackAndUnpackRoundTripEveryField()
    {
        var state = new CarnivalState();
        var fields = typeof(CarnivalState).GetFields();
        for (int i = 0; i < fields.Length; i++)
        {
            var f = fields[i];
            // Each public field gets a value that differs by its index. Any field type not listed
            // falls through to a string array.
            object v = f.FieldType == typeof(int) ? i + 1 : f.FieldType == typeof(float) ? i + 0.5f : f.FieldType == typeof(bool) ? true
                : f.FieldType == typeof(string) ? "s" + i : f.FieldType == typeof(int[]) ? new[] { i, i + 100 }
                : f.FieldType == typeof(float[]) ? new[] { i + 0.25f } : new[] { "n" + i, "m" };
            f.SetValue(state, v);
        }

        var back = CarnivalState.Unpack(state.Pack());

        foreach (var f in fields) Assert.Equal(f.GetValue(state), f.GetValue(back));
    }

    [Fact]
    public void UnpackReadsOtherElementTypesAndGivesDefaultsForShortNullOrBadSlots()
    {
        var d = new CarnivalState().Pack();
        // Slot 0 gets a short in place of an int. Slot 2 gets longs, slot 9 the text "True", slot
        // 12 an array holding a null, and slots 13 and 14 doubles and ints where floats are read.
        d[0] = (short)7; d[2] = new long[] { 3, 4 }; d[9] = "True"; d[12] = new object[] { "Bob", null }; d[13] = new double[] { 1.5 };
        // Slots 18 and 23 carry the wrong kind of value, so Unpack falls back to -1 and an empty
        // array for them.
        d[14] = new[] { 1, 2, 3 }; d[18] = "not a number"; d[23] = "not an array";

        var s = CarnivalState.Unpack(d);

        Assert.Equal(7, s.CursedViewID);
        Assert.Equal(new[] { 3, 4 }, s.GoblinViewIDs);
        Assert.True(s.MeltdownLocked);
        // A null name in the incoming array becomes an empty string.
        Assert.Equal(new[] { "Bob", "" }, s.TallyNames);
        Assert.Equal(new[] { 1.5f }, s.TallyDamage);
        Assert.Equal(new[] { 1f, 2f, 3f }, s.ToiletPos);
        Assert.Equal(-1, s.PowerUpViewID);
        Assert.Empty(s.PortalData);
        var defaults = new CarnivalState();
        // A null payload and a one-element array both leave every field at its default.
        foreach (var u in new[] { CarnivalState.Unpack(null), CarnivalState.Unpack(new object[] { -1 }) })
            foreach (var f in typeof(CarnivalState).GetFields()) Assert.Equal(f.GetValue(defaults), f.GetValue(u));
    }

    [Fact]
    public void ANewLevelResetsTheRoundButKeepsTheKlutzAfterTheRoundEndHooksRan()
    {
        // Seed 8's setup roll brings the lottery into the first level.
        string output = Example.Run("grab Bob 8; break 8 200; wait 1; next; wait 1; nameplate Bob; map on; wait 0.1; hud; look", "", "--seed", "8");

        // The round-end hooks must log between the two round initialisations. This shows they ran
        // before the second level reset the round.
        var lines = output.Split('\n');
        var rounds = Enumerable.Range(0, lines.Length).Where(i => lines[i].Contains("[Round] New round initialized.")).ToArray();
        Assert.Equal(2, rounds.Length);
        int report = Array.FindIndex(lines, l => l.Contains("[Chat] Alice: [Klutz] Bob earns the clown nose next round!"));
        int lottery = Array.FindIndex(lines, l => l.Contains("[BigMessage] 🎰 [Lottery] Expired:"));
        Assert.InRange(report, rounds[0] + 1, rounds[1] - 1);
        Assert.InRange(lottery, rounds[0] + 1, rounds[1] - 1);
        Assert.Contains("[Nameplate] Bob <color=#FF4444>[Klutz]</color>", output);
        Assert.Contains("[hud] Clean record... so far.", output);
        Assert.Contains("[hud] CURRENT KLUTZ: Bob", output);
        Assert.Contains("Level - Wizard (levels completed 1)", output);
    }

    [Fact]
    public void F8RunsTheVibeCheckWithThePhotonNameAndTheCachedPrefabs()
    {
        string output = Example.Run("key F8; wait 0.1; look; hud", TestMode, "--multiplayer");

        Assert.Contains("[BigMessage] 🎰 [VIBE CHECK] Initiating network sync check across lobby...", output);
        Assert.Contains("[hud] 💚 [VIBE CHECK PASS] Alice (v1.0.38) | Klutz: Alice | Portals: 0 | Prefabs: OK", output);
        Assert.Contains("carnival: ChaosCarnival.Poof under (root)", output);
    }

    [Fact]
    public void TheSecondClientsPhotonUserIdGetsOneSuffix()
    {
        const string Adjusted = "[MultiInstance] Secondary client detected! Adjusted Photon UserId to \"76561190000000001_2\".";
        string alt = Example.Run("", "", "--alt-user", "--multiplayer");
        Assert.Contains(Adjusted, alt);
        // The adjustment is logged once only, even with --multiplayer also on.
        Assert.Single(alt.Split('\n'), l => l.Contains("[MultiInstance]"));
        Assert.Contains(Adjusted, Example.Run("", "", "-client2"));
        Assert.DoesNotContain("[MultiInstance]", Example.Run("", "", "--multiplayer"));
    }
}

[Collection("in-process")]
public class SyncInProcessTests
{
    const int Magic = 1128481585;

    /// <summary>
    /// Feeds a fabricated event to the client's Deliver method, as if it came from actor sender.
    /// </summary>
    static void Receive(byte code, object data, int sender = 1) =>
        PhotonNetwork.NetworkingClient.Deliver(new EventData { Code = code, CustomData = data, Sender = sender });

    [Fact]
    public void OnlyEventsWithTheCodeMagicShapeAndTheMastersSenderReachTheFeatures()
    {
        InProcess.Start();
        var saved = Net.State;
        var probe = new CarnivalState { KlutzName = "Probe" }.Pack();
        PhotonNetwork.JoinOrCreateRoom("filters");
        try
        {
            Net.EnsureReady();
            // The host keeps its own state when its echoed snapshot comes back.
            InProcess.Capture(() => Receive(180, new object[] { Magic, (byte)1, probe }));
            Assert.Same(saved, Net.State);
            // From here this process is a client (actor 2) of master actor 1.
            typeof(PhotonNetwork).GetField("_master", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, new Photon.Realtime.Player { ActorNumber = 1 });
            PhotonNetwork.LocalPlayer.ActorNumber = 2;
            string log = InProcess.Capture(() =>
            {
                // The wrong code, wrong magic, missing payload, non-array data and a snapshot from
                // non-master actor 2 must all leave the state unchanged.
                Receive(181, new object[] { Magic, (byte)1, probe });
                Receive(180, new object[] { Magic + 1, (byte)1, probe });
                Receive(180, new object[] { Magic, (byte)1 });
                Receive(180, "not an array");
                Receive(180, new object[] { Magic, (byte)1, probe }, 2);
                Assert.Same(saved, Net.State);
                // A kind-6 reply is accepted from actor 2 even though that actor is not the
                // master. It produces the PASS line checked below.
                Receive(180, new object[] { Magic, (byte)6, new object[] { "Bob", "1.0.38", "None", 0, true } }, 2);
                Receive(180, new object[] { Magic, (byte)1, "not a state" });
                Assert.Same(saved, Net.State);
                Receive(180, new object[] { Magic, (byte)1, probe });
            });
            Assert.Equal("Probe", Net.State.KlutzName);
            Assert.Contains("[VibeCheck] 💚 [VIBE CHECK PASS] Bob (v1.0.38)", log);
            // Only one of the rejected events writes the bad-payload line.
            Assert.Single(log.Split('\n'), l => l.Contains("[Net] Bad event payload"));
        }
        finally
        {
            // Put back the state and clear the banner the ack raised, then leave the room.
            InProcess.Capture(() =>
            {
                // Resends the saved state from the master, then sends a kind-4 event carrying an
                // empty text and -1 to clear the banner.
                Receive(180, new object[] { Magic, (byte)1, saved.Pack() });
                Receive(180, new object[] { Magic, (byte)4, new object[] { "", -1f } });
            });
            // InRoom has no public setter in use here, so it is reset through reflection.
            typeof(PhotonNetwork).GetProperty("InRoom").SetValue(null, false);
            PhotonNetwork.LocalPlayer.ActorNumber = -1;
        }
    }

    [Fact]
    public void AVibeCheckReportsPrefabsMissingFromThePoolAndFartsAtTheLocalPlayer()
    {
        InProcess.Start();
        var pool = PhotonNetwork.PrefabPool;
        // An empty MultiplayerPool has none of the carnival prefabs, so the vibe check reports
        // them as MISSING.
        PhotonNetwork.PrefabPool = new MultiplayerPool();
        try
        {
            string log = InProcess.Capture(Net.TriggerVibeCheck);

            Assert.Contains("[VibeCheck] 💚 [VIBE CHECK PASS] LocalPlayer (v1.0.38) | Klutz: ", log);
            Assert.Contains("| Prefabs: MISSING", log);
            // The check also plays the first fart clip as a one-shot sound at the local player's
            // position.
            Assert.Contains(Object.FindObjectsOfType<AudioSource>(), s => s.name == "One shot audio" && s.isPlaying
                && s.clip == SoundBank.Farts[0] && s.transform.position == PlayerAvatar.instance.transform.position);
        }
        finally
        {
            PhotonNetwork.PrefabPool = pool;
            InProcess.Capture(() => Net.Broadcast(" ", -1f)); // clears the banners it left
        }
    }

    [Fact]
    public void OnlyTheRunsAdventureLevelsArePlayableAndNoFeatureTicksElsewhere()
    {
        InProcess.Start();
        var rm = RunManager.instance;
        var level = rm.levelCurrent;
        var me = PlayerAvatar.instance;
        var shop = new Level { name = "Level - Shop" };
        try
        {
            // Each tuple gives a level and whether it counts as adventure and as main menu. A null
            // level counts as main menu, and the shop counts as neither.
            foreach (var (at, adventure, menu) in new (Level, bool, bool)[] { (rm.levelMainMenu, false, true), (shop, false, false), (null, false, true), (rm.levels[1], true, false) })
            {
                rm.levelCurrent = at;
                Assert.Equal(adventure, Plugin.IsAdventureLevel());
                Assert.Equal(menu, Plugin.IsMainMenu());
                Assert.Equal(adventure, Plugin.IsInPlayableLevel());
            }
            // With no local avatar, even an adventure level is not playable.
            PlayerAvatar.instance = null;
            Assert.False(Plugin.IsInPlayableLevel());
            PlayerAvatar.instance = me;
            rm.levelCurrent = shop;
            Input.PressForNextFrame(KeyCode.F8);
            // One frame on the shop level with F8 pressed must not start a vibe check.
            Assert.DoesNotContain("Vibe Check", InProcess.Capture(() => InProcess.Wait(1f / 30f)));
        }
        finally
        {
            rm.levelCurrent = level;
            PlayerAvatar.instance = me;
        }
    }
}

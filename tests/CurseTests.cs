using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using ChaosCarnival;
using ChaosCarnival.Features;
using Xunit;

// The cursed item, run through the example. With the default seed the round's roll curses the
// Piano (view 12, $8000 + 35 % = $10800); the lottery takes the Clock (view 9).
public class CurseTests
{
    /// <summary>The config with every special item rolled and only this curse in the pool.</summary>
    static string Config(string curse, string extra = "") =>
        "[Spawning]\nSpecialItemChance = 1\n[Cursed Item]\n"
        + string.Concat(Enum.GetNames(typeof(CurseKind)).Select(k => $"Curse-{k} = {(k == curse ? "true" : "false")}\n")) + extra;

    /// <summary>Each `look` with what the commands after it printed, in order; [0] is before the first.</summary>
    static string[] Looks(string output) => output.Split("> look");

    static string Player(string look, string name) => look.Split('\n').First(l => l.StartsWith($"  {name} view"));

    static int Count(string text, string part) => Regex.Matches(text, Regex.Escape(part)).Count;

    const string Red = "RGBA(1.00, 0.10, 0.05, 1.00)", Green = "RGBA(0.25, 1.00, 0.20, 1.00)";

    [Fact]
    public void PickRaisesOneValuableGlowsItRedAndPicksAgainOnlyWhenTheHeldItemVanishes()
    {
        // No curse enabled: the pool falls back to bubble guts. The vase is not cursed: breaking it picks nothing.
        string output = Example.Run("look; break 8 600; wait 0.1; grab Alice 12; haul 12; extract one; wait 1.1; look; haul 13; extract; wait 2", Config("none"));
        var l = Looks(output);

        Assert.Contains("[Curse] Picked \"Valuable Piano(Clone)\" worth $10800 (base $8000 + $2800 bonus) carrying CURSE OF THE BUBBLE GUTS", l[0]);
        Assert.Contains("view 12 Valuable Piano(Clone) $10800", l[1]);
        Assert.Contains($"carnival: ChaosCarnival.GlowLight under Valuable Piano(Clone) {Red}", l[1]);
        Assert.Single(l[1].Split('\n'), s => s.EndsWith(Red));
        string afterVase = l[1].Substring(0, l[1].IndexOf("> grab Alice 12"));
        Assert.DoesNotContain("[Curse] Picked", afterVase);
        Assert.Contains("[Curse] Picked \"Valuable Diamond Display(Clone)\" worth $16200 (base $12000 + $4200 bonus) carrying CURSE OF THE BUBBLE GUTS", l[1]);
        Assert.Contains("view 13 Valuable Diamond Display(Clone) $16200", l[2]);
        Assert.Contains($"carnival: ChaosCarnival.GlowLight under Valuable Diamond Display(Clone) {Red}", l[2]);
        // Gone while nobody held it, it stays the round's cursed item.
        Assert.Equal(2, Count(output, "[Curse] Picked"));
    }

    [Fact]
    public void TheFirstHolderIsAnnouncedGnomesHuntTheHolderAndVanishWhenTheLastOneLetsGo()
    {
        string output = Example.Run(
            "grab Bob 8; wait 0.1; look; grab Alice 12; wait 0.1; look; grab Bob 12; release Alice 12; wait 0.5; look; release Bob 12; wait 0.1; look",
            Config("Blind", "GoblinGroups = 2\n"));
        var l = Looks(output);

        // A grab of a valuable that is not cursed does nothing.
        Assert.DoesNotContain("Cursed:", l[0]);
        Assert.DoesNotContain("Gnome", l[1]);
        Assert.Equal(1, Count(output, "[Curse] Alice Cursed: CURSE OF THE BLIND!"));
        Assert.DoesNotContain("Bob Cursed", output);

        var directors = Regex.Matches(l[2], @"Gnome Director\(Clone\) pos \(([-\d.]+), [-\d.]+, ([-\d.]+)\)");
        Assert.Equal(2, directors.Count);
        foreach (Match d in directors)
        {
            float x = float.Parse(d.Groups[1].Value, CultureInfo.InvariantCulture) - 1f, z = float.Parse(d.Groups[2].Value, CultureInfo.InvariantCulture);
            Assert.InRange(MathF.Sqrt(x * x + z * z), 1.49f, 3.01f);
        }
        Assert.Equal(6, Count(l[2], "enemy: Enemy - Gnome(Clone)"));
        Assert.Equal(8, Count(l[2], $"GlowLight under Enemy - Gnome Director(Clone) {Green}") + Count(l[2], $"GlowLight under Enemy - Gnome(Clone) {Green}"));
        Assert.Contains("gnome director: AttackPlayer target Alice", l[2]);

        // Handed over: the gnomes stay and hunt Bob; once nobody holds it they vanish in a green poof.
        Assert.Equal(6, Count(l[3], "enemy: Enemy - Gnome(Clone)"));
        Assert.Contains("gnome director: AttackPlayer target Bob", l[3]);
        Assert.DoesNotContain("Gnome", l[4]);
        Assert.Equal(8, Count(l[4], $"carnival: ChaosCarnival.Poof under (root) {Green}"));
    }

    [Fact]
    public void BubbleGutsFartsUnderTheHoldersVoiceAndWobblesItWithVoiceVibrato()
    {
        const string commands = "grab Bob 8; wait 1; look; grab Alice 12; wait 0.6; look; wait 1.8; look; wait 0.7; look; release Alice 12; wait 5; look";
        const string gaps = "[Fart Curse]\nFartMinInterval = 1.5\nFartMaxInterval = 2\n";
        var l = Looks(Example.Run(commands, Config("BubbleGuts", gaps)));

        Assert.DoesNotContain("ChaosCarnival.Fart", l[1]);
        Assert.Contains("carnival: ChaosCarnival.Fart under Voice", l[2]);
        Assert.Contains("| voice pitch 0.72", Player(l[2], "Alice"));
        // The half-second clip is over; the next one comes 1.5 to 2 s after it.
        Assert.DoesNotContain("ChaosCarnival.Fart", l[3]);
        Assert.Contains("carnival: ChaosCarnival.Fart under Voice", l[4]);
        Assert.DoesNotContain("ChaosCarnival.Fart", l[5]);

        var quiet = Looks(Example.Run(commands, Config("BubbleGuts", gaps + "VoiceVibrato = false\n")));
        Assert.Contains("carnival: ChaosCarnival.Fart under Voice", quiet[2]);
        Assert.DoesNotContain("voice pitch", quiet[2]);
    }

    [Fact]
    public void JittersShoveAndSpeedUpTheHolderAndShakeTheCamera()
    {
        var l = Looks(Example.Run("grab Alice 8; wait 1; look; grab Alice 12; wait 0.1; look; release Alice 12; wait 1; look", Config("Jitters")));

        Assert.Contains("controller (1.00, 0.00, 0.00) velocity (0.00, 0.00, 0.00)", Player(l[1], "Alice"));
        Assert.DoesNotContain("camera shake", l[1]);
        string held = Player(l[2], "Alice");
        Assert.DoesNotContain("velocity (0.00, 0.00, 0.00)", held);
        Assert.Matches(@"speed x(0\.[3-9]\d|1\.\d\d|2\.[0-2]\d) \| camera shake 1\.3 ", held);
        Assert.DoesNotContain("speed x", Player(l[3], "Alice"));
        Assert.DoesNotContain("camera shake", l[3]);
    }

    [Fact]
    public void DecayTakesThreeHpEveryThreeSecondsButNeverTheLast()
    {
        var l = Looks(Example.Run("grab Alice 8; wait 4; look; grab Alice 12; wait 0.1; look; wait 3; look; hurt Alice 92; wait 6; look; release Alice 12; wait 4; look", Config("Decay")));

        Assert.Contains("health 100 ", Player(l[1], "Alice"));
        Assert.Contains("health 97 ", Player(l[2], "Alice"));
        Assert.Contains("health 94 ", Player(l[3], "Alice"));
        Assert.Contains("health 1 dead no", Player(l[4], "Alice"));
        Assert.Contains("health 1 dead no", Player(l[5], "Alice"));
        Assert.Contains("health 100 ", Player(l[5], "Bob"));
    }

    [Fact]
    public void RadiationSpreadsToNearbyPlayersWhoGlowUntilItWearsOffAndDrainsTheLocalPlayer()
    {
        var l = Looks(Example.Run(
            "grab Bob 8; wait 1; look; release Bob 8; grab Alice 12; move Bob 2 0 0; wait 1; look" + string.Concat(Enumerable.Repeat("; wait 0.4; look", 25))
            + "; move Bob -8 0 0; wait 9; look; move Bob 2 0 0; wait 1; look",
            Config("Radiation", "InfectionSeconds = 8\n")));

        Assert.DoesNotContain("Aura", l[1]);
        Assert.Contains($"carnival: ChaosCarnival.Aura under Alice RGBA(0.50, 1.00, 0.15, 1.00)", l[2]);
        Assert.Contains("[Curse] Bob IRRADIATED!", l[1]);
        // Beside Alice for 11 s, longer than the 8 s infection, Bob stays infected all along.
        Assert.All(l[2..^2], look => Assert.Contains("carnival: ChaosCarnival.Aura under Bob", look));
        // Away from Alice, Bob's infection ends 8 s after the last contact (Bob is not the local player: no drain).
        Assert.DoesNotContain("Aura under Bob", l[^2]);
        Assert.Contains("Aura under Alice", l[^2]);
        Assert.Contains("health 85 ", Player(l[^2], "Alice"));
        Assert.Contains("health 100 ", Player(l[^2], "Bob"));
        // Infected again, announced once a level.
        Assert.Contains("Aura under Bob", l[^1]);
        Assert.Equal(1, Count(string.Concat(l), "IRRADIATED"));
    }

    [Fact]
    public void ConfessionComesFourSecondsAfterThePickupAndThenEvery18To32Seconds()
    {
        // In a room Bob is another client's player: the host times his confessions.
        var l = Looks(Example.Run("grab Bob 8; wait 5; look; grab Bob 12; wait 3.9; look; wait 0.2; look; wait 17.8; look; wait 14.2; look", Config("Confession"), "--multiplayer"));

        Assert.DoesNotContain("[Confession]", l[0] + l[1]);
        Assert.Matches(@"\[BigMessage\] \S+ \[Confession\] Bob: [A-Z].+[.!]\n", l[2]);
        Assert.DoesNotContain("[Confession]", l[3]);
        Assert.Single(Regex.Matches(l[4], @"\[Confession\] Bob: "));
    }

    [Fact]
    public void SlothSlowsTheLocalHolderAndDeepensTheHoldersVoiceOnEveryClient()
    {
        var l = Looks(Example.Run("grab Bob 8; wait 1; look; grab Alice 12; wait 1; look; release Alice 12; grab Bob 12; wait 1; look; release Bob 12; wait 1; look", Config("Sloth"), "--multiplayer"));

        Assert.DoesNotContain("voice pitch", l[1]);
        Assert.Contains("| voice pitch 0.62 |", Player(l[2], "Alice"));
        Assert.Contains("speed x0.45 animation x0.55", Player(l[2], "Alice"));
        // Bob is another client's player: here only his voice changes.
        Assert.Contains("| voice pitch 0.62 |", Player(l[3], "Bob"));
        Assert.DoesNotContain("speed x", Player(l[3], "Alice"));
        Assert.DoesNotContain("voice pitch", l[4]);
    }

    [Fact]
    public void HeliumLiftsTheHolderAndRaisesTheVoice()
    {
        var l = Looks(Example.Run("grab Alice 8; wait 1; look; grab Alice 12; wait 1; look", Config("Helium")));

        Assert.Contains("controller (1.00, 0.00, 0.00) velocity (0.00, 0.00, 0.00)", Player(l[1], "Alice"));
        string held = Player(l[2], "Alice");
        Assert.Contains("velocity (0.00, 7.40, 0.00)", held);
        Assert.Matches(@"controller \(1\.00, [3-9]\.\d\d, 0\.00\)", held);
        Assert.Contains("| voice pitch 1.45 |", held);
    }

    [Fact]
    public void BlindBlackensTheHoldersViewWhileHeld()
    {
        var l = Looks(Example.Run("grab Alice 8; wait 1; look; grab Alice 12; wait 1; look; wait 1; look; release Alice 12; wait 1.3; look", Config("Blind")));

        Assert.DoesNotContain("vignette", l[1]);
        Assert.Contains("| vignette RGBA(0.00, 0.00, 0.00, 1.00) 0.92 |", Player(l[2], "Alice"));
        Assert.Contains("| vignette RGBA(0.00, 0.00, 0.00, 1.00) 0.92 |", Player(l[3], "Alice"));
        Assert.DoesNotContain("vignette", l[4]);
    }

    [Fact]
    public void MagnetPullsLooseValuablesToTheHolderForAMinuteAfterRelease()
    {
        var l = Looks(Example.Run(
            "grab Bob 8; grab Alice 12; wait 0.5; look; release Alice 12; move Alice 14 0 -5; wait 0.5; look; move Alice 5 0 0; wait 60; release Bob 8; wait 1; look",
            Config("Magnet")));

        // Held (the vase, the cursed piano) or out of reach (the diamond display, 13 m away) stay; the rest come.
        Assert.Contains("Small Vase(Clone) $500 pos (4.00, 0.50, 2.00)", l[1]);
        Assert.Contains("Piano(Clone) $10800 pos (12.00, 0.50, 2.00)", l[1]);
        Assert.Contains("Diamond Display(Clone) $12000 pos (14.00, 0.50, -2.00)", l[1]);
        Assert.DoesNotContain("Trophy(Clone) $3000 pos (8.00, 0.50, 2.00)", l[1]);
        Assert.DoesNotContain("Painting(Clone) $4500 pos (10.00, 0.50, -2.00)", l[1]);
        // Released: the pull goes on from Alice, now beside the display.
        Assert.DoesNotContain("Diamond Display(Clone) $12000 pos (14.00, 0.50, -2.00)", l[2]);
        // A minute on the loose vase stays put beside her.
        Assert.Contains("Small Vase(Clone) $500 pos (4.00, 0.50, 2.00)", l[3]);
        Assert.DoesNotContain("held by", l[3]);
    }
}

// The rules under the pick and the holder, on the game in the test process.
[Collection("in-process")]
public class CurseRuleTests
{
    static void Setup()
    {
        InProcess.Start();
        Plugin.CfgEnabled.Value = Plugin.CfgCurses.Value = true;
        Plugin.CfgFeatureChance.Value = 1f;
        Net.State.PossessedPlayerViewID = -1;
    }

    [Theory]
    [InlineData(50, 140)]       // priced as $100: 135 rounds to 140
    [InlineData(1234, 1670)]    // 1665.9 rounded to tens
    [InlineData(40000, 52000)]  // the bonus stops at $12000
    public void TheCursedValueIsTheBasePlus35PercentOfAtLeast100DollarsAtMost12000RoundedToTens(int original, int cursed)
    {
        Setup();
        var valuables = UnityEngine.Object.FindObjectsOfType<ValuableObject>();
        var before = valuables.Select(v => v.dollarValueOriginal).ToArray();
        foreach (var v in valuables) v.dollarValueOriginal = original;

        string log = InProcess.Capture(Curses.HostRoundSetup);

        Assert.Contains($"worth ${cursed} (base $", log);
        for (int i = 0; i < valuables.Length; i++) valuables[i].dollarValueOriginal = before[i];
    }

    [Fact]
    public void AHolderNobodyHoldsAnyMoreIsClearedWithinASecondAndTheGnomesGo()
    {
        Setup();
        var item = UnityEngine.Object.FindObjectsOfType<ValuableObject>()[0];
        Net.State.CursedViewID = item.GetComponent<Photon.Pun.PhotonView>().ViewID;
        Net.State.CurseType = (int)CurseKind.Blind;
        Net.State.CursedHolderViewID = -1;
        InProcess.Wait(1f / 30f);
        var grab = item.GetComponent<PhysGrabObject>();

        grab.GrabStarted(PlayerAvatar.instance.physGrabber);
        Assert.Equal(PlayerAvatar.instance.photonView.ViewID, Net.State.CursedHolderViewID);
        Assert.NotEmpty(Net.State.GoblinViewIDs);
        grab.playerGrabbing.Clear(); // the grab is gone without a release
        InProcess.Wait(1.1f);

        Assert.Equal(-1, Net.State.CursedHolderViewID);
        Assert.Empty(Net.State.GoblinViewIDs);
        Assert.Equal(item.gameObject, Net.FindViewObject(Net.State.CursedViewID)); // still there: still cursed
        grab.grabbed = false;
    }
}

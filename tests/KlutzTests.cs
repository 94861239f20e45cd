/*
 * Checks the accident tally, the round's klutz and the clown nose. KlutzTests start the example as
 * its own process through Example.Run, type commands and match what it printed. KlutzRuleTests
 * call the host-side Klutz methods in the shared in-process game, then clear Net.State.KlutzName
 * so later tests in that collection start with no klutz.
 */
using System.Linq;
using ChaosCarnival;
using ChaosCarnival.Features;
using UnityEngine;
using Xunit;

public class KlutzTests
{
    [Fact]
    public void ABreakIsBlamedOnItsHolderOrLastHolderButNotForNothingAndTheBreakAlwaysRuns()
    {
        // Alice is charged $100, then $150 as last holder after releasing the vase, and Bob is
        // charged $400. The $0 and -$5 breaks charge nobody, so the tally reads Bob $400 over
        // Alice $250.
        string output = Example.Run("grab Alice 8; break 8 100; release Alice 8; break 8 150; grab Bob 10; break 10 400; "
            + "break 10 0; grab Alice 11; break 11 -5; map on; wait 0.1; hud; look");

        Assert.Contains("[hud] ACCIDENT TALLY\n[hud] Bob  —  $400\n[hud] Alice  —  $250\n> look", output);
        Assert.Contains("view 8 Valuable Small Vase(Clone) $250 ", output);
        Assert.Contains("view 10 Valuable Trophy(Clone) $2600 ", output);
        // The -5 break still runs on the painting, taking it from $4500 to $4505, just as the
        // trophy went from $3000 to $2600.
        Assert.Contains("view 11 Valuable Painting(Clone) $4505 ", output);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void TheTallyShowsWithTheMapToolOrWhileDeadUnlessTurnedOff(bool overlay)
    {
        // Split on each hud: [1] comes with the map off, [2] with the map on before any break, [3]
        // after the $100 and $400 breaks, [4] with the map off again and [5] after Alice dies.
        string[] huds = Example.Run("hud; map on; wait 0.1; hud; grab Alice 8; break 8 100; grab Bob 10; break 10 400; wait 0.1; hud; "
            + "map off; wait 0.1; hud; hurt Alice 200; wait 0.1; hud", overlay ? "" : "[HUD]\nTallyOverlay = false\n").Split("> hud");

        Assert.DoesNotContain("ACCIDENT TALLY", huds[1] + huds[4]);
        // With TallyOverlay false, no tally line shows in any of them.
        Assert.Equal(overlay, huds[2].Contains("[hud] ACCIDENT TALLY\n[hud] Clean record... so far.\n"));
        Assert.Equal(overlay, huds[3].Contains("[hud] ACCIDENT TALLY\n[hud] Bob  —  $400\n[hud] Alice  —  $100\n"));
        Assert.Equal(overlay, huds[5].Contains("[hud] Bob  —  $400\n[hud] Alice  —  $100\n"));
    }

    [Fact]
    public void TheRoundReportNamesTheKlutzAndAcleanRoundNamesNobody()
    {
        // rounds[1] holds the first round's report and the next level's tally; rounds[2] holds the
        // report of a round in which nothing broke.
        string[] rounds = Example.Run("grab Bob 10; break 10 400; grab Alice 8; break 8 100; next; wait 1; map on; wait 0.1; hud; "
            + "next; wait 1; map on; wait 0.1; hud").Split("> next");

        Assert.Contains("[Chat] Alice: === ACCIDENT REPORT ===\n[Chat] Alice: - Bob: $400 in damages << KLUTZ\n"
            + "[Chat] Alice: - Alice: $100 in damages\n[Chat] Alice: [Klutz] Bob earns the clown nose next round!\n", rounds[1]);
        // The new level's tally starts clean but still names last round's klutz.
        Assert.Contains("[hud] ACCIDENT TALLY\n[hud] Clean record... so far.\n[hud] CURRENT KLUTZ: Bob\n", rounds[1]);
        Assert.Contains("[Chat] Alice: [Accident Report] Clean record! Nothing was broken this round.\n", rounds[2]);
        Assert.DoesNotContain("KLUTZ", rounds[2]);
    }

    [Theory]
    [InlineData("Alice", "", "[12,315]", "Bob", "[40]", "x2.0")]
    [InlineData("Bob", "[Klutz]\nClownNoseCosmeticId = 0\nNoseScale = 3\n", "[40,315]", "Alice", "[12]", "x3.0")]
    [InlineData("Bob", "[Klutz]\nClownNoseCosmeticId = 0\nNoseScale = 1\n", "[40,315]", "Alice", "[12]", "")]
    public void TheKlutzWearsTheClownNoseNextRoundAndApologisesForBreaks(string klutz, string config, string worn, string other, string otherWorn, string scale)
    {
        // In the next level the Small Vase is view 17.
        var lines = Example.Run($"grab {klutz} 8; break 8 100; next; wait 1; look; grab {klutz} 17; break 17 10; break 17 10; "
            + "wait 1.6; break 17 10", config).Split('\n');

        Assert.Contains($"| cosmetics {worn}", lines.Single(l => l.StartsWith($"  {klutz} view")));
        Assert.Contains($"| cosmetics {otherWorn}", lines.Single(l => l.StartsWith($"  {other} view")));
        // The default scale shows as x2.0, while NoseScale 1 prints no scaling line at all.
        Assert.Equal(scale == "" ? 0 : 1, lines.Count(l => l.Contains("[Klutz] Nose scaled ")));
        Assert.Equal(scale != "", lines.Any(l => l.Contains($"[Klutz] Nose scaled {scale} on {klutz} (\"Cosmetic Clown Nose(Clone)\").")));
        Assert.Equal(scale != "", lines.Contains("carnival: ChaosCarnival.NoseScaled under Cosmetic Clown Nose(Clone)"));
        // A first-person nose under the camera comes only when Alice is the klutz.
        Assert.Equal(klutz == "Alice", lines.Any(l => l.StartsWith("carnival: ChaosCarnival.FirstPersonNose under Main Camera ")));
        // Three $10 breaks give two apologies: none for the break right after the first, one for
        // the break 1.6 s later.
        Assert.Equal(2, lines.Count(l => l == "[Chat] Alice: Sorry.."));
    }

    [Fact]
    public void TheKlutzsNameplateIsTaggedAndOthersAreLeftAlone()
    {
        string output = Example.Run("grab Bob 8; break 8 100; nameplate Bob; next; wait 0.1; nameplate Bob; nameplate Alice");

        // Before the next round Bob is not yet the klutz, so his plate is plain.
        Assert.Contains("> nameplate Bob\n[Nameplate] Bob\n> next", output);
        Assert.Contains("> nameplate Bob\n[Nameplate] Bob <color=#FF4444>[Klutz]</color>\n", output);
        Assert.Contains("> nameplate Alice\n[Nameplate] Alice\n", output);
    }
}

[Collection("in-process")]
public class KlutzRuleTests
{
    [Fact]
    public void TheTallyKeepsTheTopEightNamedBreakersHighestFirst()
    {
        InProcess.Start();
        Net.State.PossessedPlayerViewID = -1;
        // Ending a round first clears any tally left by earlier tests, and its report is
        // discarded.
        InProcess.Capture(Klutz.HostRoundEnd);
        for (int i = 1; i <= 9; i++) Klutz.HostRecordBreak("P" + i, i * 100);
        // "p1" adds to P1 under its first spelling, so 100 + 950 = 1050. The unknown and empty
        // names are not counted.
        Klutz.HostRecordBreak("p1", 950);
        Klutz.HostRecordBreak("Unknown Player", 5000);
        Klutz.HostRecordBreak("", 5000);

        Assert.Equal(new[] { "P1", "P9", "P8", "P7", "P6", "P5", "P4", "P3" }, Net.State.TallyNames);
        Assert.Equal(new[] { 1050f, 900f, 800f, 700f, 600f, 500f, 400f, 300f }, Net.State.TallyDamage);
        string report = InProcess.Capture(Klutz.HostRoundEnd);
        // P2 is cut from the eight shown but still appears in the round report.
        Assert.Contains("- P2: $200 in damages\n", report);
        Assert.Contains("[Klutz] P1 earns the clown nose next round!", report);
        // Ending the round made P1 the klutz, so it is cleared for later tests.
        Net.State.KlutzName = "";
    }

    [Fact]
    public void AKlutzWhoseCosmeticsCannotBeSetGetsAGlowingSphereOnTheHead()
    {
        InProcess.Start();
        var bob = Object.FindObjectsOfType<PlayerAvatar>().First(p => p.playerName == "Bob");
        var visuals = bob.playerAvatarVisuals;
        var cosmetics = visuals.playerCosmetics;
        Net.State.PossessedPlayerViewID = -1;
        Net.State.KlutzName = "";
        // This wait lets Bob settle with no klutz, so the nose is applied only after his cosmetics
        // are gone.
        InProcess.Wait(0.1f);
        visuals.playerCosmetics = null;
        Net.State.KlutzName = "Bob";
        InProcess.Capture(() => InProcess.Wait(0.1f));
        visuals.playerCosmetics = cosmetics;

        // With no cosmetics to set, the nose is a sphere under the head, scaled 0.48 with a red
        // light.
        var nose = visuals.transform.Find("Head/ChaosCarnival.CustomClownNose");
        Assert.NotNull(nose);
        Assert.Equal(0.48f, nose.localScale.x, 3);
        Assert.Equal(Color.red, nose.GetComponent<Light>().color);
        Object.Destroy(nose.gameObject);
        Net.State.KlutzName = "";
    }
}

/*
 * Checks the possession curse in scripted runs with every other curse switched off. The first
 * player to grab the cursed Piano is bound to it: their body is hidden, their voice comes from the
 * item, their inputs steer it, and a five-minute timer runs. Extracting the item, smashing it, or
 * the timer reaching zero ends the possession. Transcripts are split at each "> look" echo, so
 * part i holds the i-th look's output plus the commands up to the next look. Line reads a player's
 * latest status line.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

public class PossessionTests
{
    // Only possession in the pool; with seed 0 the Piano (view 12) is the cursed item.
    const string PossessionOnly = "[Spawning]\nSpecialItemChance = 1\n[Cursed Item]\nCurse-BubbleGuts = false\n"
        + "Curse-Jitters = false\nCurse-Decay = false\nCurse-Radiation = false\nCurse-Confession = false\n"
        + "Curse-Sloth = false\nCurse-Helium = false\nCurse-Blind = false\nCurse-Magnet = false\nCurse-Possession = true\n";
    /// <summary>
    /// This message is logged however possession ends, including death by timeout.
    /// </summary>
    const string Freed = "[Curse] Alice has been freed from the possessed valuable!";

    /// <summary>
    /// Last takes the final matching line, which comes from the most recent look. It throws if no
    /// line matches.
    /// </summary>
    static string Line(string output, string start) => output.Split('\n').Last(l => l.TrimStart().StartsWith(start));

    [Fact]
    public void TheFirstGrabberIsBoundToTheItemSteersItTalksThroughItAndIsFreedByItsExtraction()
    {
        // Grabbing and releasing the vase possesses no one; the curse lies on the Piano. Bob then
        // grabs the Piano and only holds it. Five looks give six parts, parts[0] to parts[5].
        string[] parts = Example.Run("grab Alice 8; release Alice 8; grab Alice 12; grab Bob 12; wait 1; look; hud; "
            + "axis Horizontal 1; axis \"Mouse X\" 10; axis \"Mouse ScrollWheel\" 10; wait 0.1; look; talk Alice; wait 0.5; look; "
            + "key Space; wait 0.1; look; grab Bob 8; break 8 100; map on; wait 0.1; hud; haul 12; extract; wait 0.1; look",
            PossessionOnly).Split("> look");

        Assert.Single(parts[0].Split('\n'), l => l.Contains("[CURSE OF POSSESSION] Alice has been POSSESSED!"));
        // Bob's later grab of the bound Piano starts no second possession.
        Assert.DoesNotContain("POSSESSED", parts[1] + parts[2] + parts[3] + parts[4]);
        Assert.Contains("Alice view 5 health 100 dead no crawling no pos (12.00, 0.50, 2.00) | voice on Valuable Piano(Clone) | body hidden", parts[1]);
        Assert.Contains("speed x0.00 | camera (9.95, 2.03, -0.05)", parts[1]);
        // Bob holding the item leaves Alice bound to it.
        Assert.Contains("$10800 pos (12.00, 0.50, 2.00) kinematic no held by Bob\n", parts[1]);
        Assert.Contains("lights on: 5 of 7", parts[1]);
        Assert.DoesNotContain("Gnome", parts[1]);
        // 300 s less the 1 s wait shows as 4:59.
        Assert.Contains("[hud] ⏰ POSSESSION  4:59\n", parts[1]);
        // Nudged along the turned camera's ground plane; the camera zoomed in to 1.2 m.
        Assert.Contains("$10800 pos (12.00, 0.50, 1.98) kinematic no held by Bob", parts[2]);
        Assert.Contains("camera (10.89, 1.56, 1.68)", parts[2]);
        Assert.Contains("kinematic no spinning", parts[3]);
        // After Space, the Piano's y goes from 0.50 to 0.56.
        Assert.Contains("$10800 pos (12.00, 0.56, 1.98)", parts[4]);
        // Bob's break while Alice is possessed is blamed on nobody.
        Assert.Contains("[hud] Clean record... so far.", parts[4]);
        Assert.Contains(Freed, parts[4]);
        Assert.Contains("[POSSESSION] EXTRACTED A TEAMMATE?! Secret bonus: +$30,000!", parts[4]);
        // 10800 for the Piano plus the 30000 bonus gives 40800.
        Assert.Contains("haul: $40800 ", parts[5]);
        string alice = Line(parts[5], "Alice view");
        Assert.DoesNotContain("voice on", alice);
        Assert.DoesNotContain("body hidden", alice);
        // Once freed, her camera is back at (1, 0, 0).
        Assert.EndsWith("camera (1.00, 0.00, 0.00)", alice.TrimEnd());
    }

    [Fact]
    public void AnotherClientsPossessionLeavesThisClientsControllerShown()
    {
        // Bob is possessed while this client plays Alice, so only Bob's body is hidden.
        string output = Example.Run("grab Bob 12; wait 1; look", PossessionOnly, "--multiplayer");

        Assert.Contains("| body hidden", Line(output, "Bob view"));
        Assert.DoesNotContain("controller hidden", Line(output, "Alice view"));
    }

    [Fact]
    public void TheTimerTurnsRedCallsTheMilestonesAndKillsThePlayerAtZero()
    {
        // wait 249.5 leaves 50.5 s, shown as 0:50, and the hud 0.1 s later still reads 0:50. wait
        // 50 reaches 299.6 s with Alice alive, and wait 1 crosses 300.
        string[] parts = Example.Run("grab Alice 12; wait 249.5; hud; wait 0.1; hud; wait 50; look; wait 1; look; hud",
            PossessionOnly).Split("> look");

        var at = new[] { "4:00 remaining!", "3:00 remaining!", "2:00 remaining!", "1:00 remaining! HURRY!", "0:30 — FINAL SECONDS!" }
            .Select(m => parts[0].IndexOf("[Possession] " + m)).ToArray();
        // at[0] >= 0 together with ascending order means none of the five indexes is -1, so every
        // milestone appeared, in order.
        Assert.True(at[0] >= 0 && at.SequenceEqual(at.OrderBy(i => i)));
        var timers = parts[0].Split('\n').Where(l => l.StartsWith("[hud] ⏰")).ToArray();
        Assert.StartsWith("[hud] ⏰ POSSESSION  0:50  (RGBA(1.00, ", timers[0]);
        Assert.StartsWith("[hud] ⏰ POSSESSION  0:50  (RGBA(1.00, ", timers[1]);
        // Same time but different text past the prefix, so the timer's color changes between
        // readings 0.1 s apart.
        Assert.NotEqual(timers[0].Substring(30), timers[1].Substring(30));
        Assert.Contains("Alice view 5 health 100 dead no", parts[1]);
        Assert.DoesNotContain("ran out of time", parts[0]);
        // Death falls inside the last 1 s wait, and the freed message follows it.
        Assert.True(parts[1].IndexOf("> wait 1") < parts[1].IndexOf("[Curse] Alice ran out of time and died while possessed!"));
        Assert.True(parts[1].IndexOf("ran out of time") < parts[1].IndexOf(Freed));
        string alice = Line(parts[2], "Alice view");
        Assert.Contains("health 0 dead yes", alice);
        Assert.DoesNotContain("body hidden", alice);
        Assert.DoesNotContain("⏰", parts[2]);
    }

    [Theory]
    [InlineData("haul 12; extract", "$40800", true, true)]
    [InlineData("haul 8; haul 12; extract one; extract one", "$41300", true, true)]
    [InlineData("break 12 20000", "$0", true, false)]
    [InlineData("haul 8; extract", "$500", false, false)]
    public void ExtractingOrSmashingTheItemFreesThePlayerAndOnlyTheExtractionPaysTheBonus(string commands, string haul, bool freed, bool bonus)
    {
        // Rows: hauling the Piano gives 10800 + 30000 = 40800. Adding the vase gives 500 + 40800 =
        // 41300, through two single extractions. Breaking the Piano frees Alice but pays nothing,
        // leaving $0. Hauling only the vase gives $500 and leaves her possessed.
        string output = Example.Run($"grab Alice 12; wait 1; {commands}; wait 0.1; look; hud", PossessionOnly);

        // When the message is absent, IndexOf gives -1, which is below any echo index, so the
        // comparison reads false. Otherwise the message must come after the last command's echo.
        Assert.Equal(freed, output.IndexOf(Freed) > output.LastIndexOf("> " + commands.Split("; ").Last()));
        Assert.Equal(bonus, output.Contains("[POSSESSION] EXTRACTED A TEAMMATE?! Secret bonus: +$30,000!"));
        Assert.Contains($"haul: {haul} ", output);
        string alice = Line(output, "Alice view");
        Assert.Equal(!freed, alice.Contains("body hidden"));
        Assert.Equal(!freed, alice.Contains("controller hidden"));
        // Every light possession put out (the flashlight at intensity 0, the Desk Lamp) is on again.
        var lights = Regex.Match(output, @"lights on: (\d+) of (\d+)");
        // Freed exactly when the "on" count equals the total.
        Assert.Equal(freed, lights.Groups[1].Value == lights.Groups[2].Value);
        Assert.Equal(freed, alice.TrimEnd().EndsWith("camera (1.00, 0.00, 0.00)"));
        Assert.Equal(!freed, output.Contains("[hud] ⏰ POSSESSION"));
    }
}

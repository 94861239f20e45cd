/*
 * Drives the game's example host with command scripts and checks the transcript it prints. Each
 * test passes commands and a config text to Example.Run, then finds the echoed commands, such as
 * "> wait 9", in the output to cut out the lines that one command produced. The blackout test
 * calls Example.Run with its own config and no seed. The others go through Run, which adds
 * NoSpecials and a seed, and through Spin, which hurts the crew, extracts a haul and waits out the
 * wheel. Expected hauls, positions and outcomes are worked from item prices and seeds, so they
 * hold only for these exact scripts.
 */
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

public class BlackoutRouletteTests
{
    // No cursed item, lottery or contraband; the token (view 14, the first object after the level's) comes
    // with a 20 % roll, so each seed below is one that brings it.
    const string NoSpecials = "[Spawning]\nSpecialItemChance = 0\n";

    /// <summary>
    /// The seed goes in as command-line arguments after the config text. Every seeded expectation
    /// below assumes that the same seed and the same commands reproduce the same rolls, so adding a
    /// command can move them.
    /// </summary>
    static string Run(int seed, string commands) => Example.Run(commands, NoSpecials, "--seed", seed.ToString());

    /// <summary>The token extracted with the haul, the wheel resolved; a look then, and one 16 s later.</summary>
    static string Spin(int seed, string hauls, string duringSpin = "wait 9") =>
        Run(seed, $"wait 7; hurt Bob 100; hurt Alice 40; {hauls}; extract; {duringSpin}; look; wait 16; look");

    [Fact]
    public void ABlackoutPutsTheSceneLightsOutFlickersThePlayersLightsGlowsTheLootSendsEnemiesAndRestoresAll()
    {
        // One look comes at 29.8 s, before the blackout, and the hud at 30.2 s. Sixty looks 0.3 s
        // apart then cover 18 s. The look after "wait 3" comes at about 51.2 s, and the waits of
        // 85 and 6 s end near 142.2 s.
        string output = Example.Run("wait 29.8; look; wait 0.4; hud" + string.Concat(Enumerable.Repeat("; wait 0.3; look", 60)) + "; wait 3; look; wait 85; wait 6",
            "[Testing]\nTestMode = true\n[Blackout Protocol]\nIntervalSeconds = 90\n[Meltdown Contraband]\nEnabled = false\n[Extraction Roulette]\nEnabled = false\n");

        // Reads every "lights on: X of Y" pair in output order. The first is the look before the
        // blackout and the last is the look after the restore.
        var lights = Regex.Matches(output, @"lights on: (\d+) of (\d+)").Select(m => (int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value))).ToArray();
        int n = lights[0].Item1;
        // The light count is taken from the output rather than fixed, so the test holds however
        // many lights the level has.
        Assert.Equal((n, n), lights[0]);
        Assert.Contains("[hud] ⚡ BLACKOUT PROTOCOL — the lights are OUT!", output);
        // For 18 s: the four scene lights out, a glow under each of the six valuables, Alice's flashlight on and off.
        Assert.Equal(new[] { (n + 1, n + 6), (n + 2, n + 6) }, lights[1..^1].Distinct().OrderBy(l => l));
        int at = output.IndexOf("> wait 0.3");
        // Cuts out only the first in-blackout look, from the first "> wait 0.3" to the second, and
        // counts one glow per valuable there.
        Assert.Equal(6, Regex.Matches(output.Substring(at, output.IndexOf("> wait 0.3", at + 1) - at), "carnival: ChaosCarnival.LootGlow under Valuable").Count);
        Assert.Matches(@"enemy: .* investigating \((1|-3)\.00, 0\.00, 0\.00\)", output);
        // This slice is the output of the look after the restore, between "> wait 3" and "> wait
        // 85".
        string after = output.Substring(output.LastIndexOf("> wait 3"), output.IndexOf("> wait 85") - output.LastIndexOf("> wait 3"));
        Assert.Contains("[Blackout] Lights restored.", after);
        Assert.Equal((n, n), lights[^1]);
        Assert.DoesNotContain("LootGlow", after);
        // The next one comes IntervalSeconds (90) after this one ended.
        Assert.Equal(2, Regex.Matches(output, "BigMessage.*BLACKOUT PROTOCOL").Count);
        // If the blackout ended near 48 s, the next one is due near 138 s. That falls after 51.2 +
        // 85 = 136.2 s, so the second announcement must appear only during the last wait.
        Assert.True(output.LastIndexOf("BLACKOUT PROTOCOL") > output.IndexOf("> wait 6"));
    }

    [Fact]
    public void TheTokenComesSixSecondsInAboveAValuableWorthOneDollarGoldAndStillUntilItsFirstGrabAnnouncesIt()
    {
        // The first look at 5.8 s falls before the token appears and the second at 6.2 s falls
        // after. Alice grabs and releases the token before Bob grabs it, so it is grabbed twice.
        string output = Run(12, "wait 5.8; look; wait 0.4; look; info 14; grab Alice 14; release Alice 14; grab Bob 14; look");

        Assert.True(output.IndexOf("[The Barker] Psst. See my golden token?") > output.IndexOf("> wait 0.4"));
        var token = Regex.Match(output, @"  view 14 Valuable .* \$1 pos \((.*), (.*), (.*)\) kinematic yes\n");
        // The regex keeps the first "kinematic yes" line. Once grabbed, the token must be
        // non-kinematic and 0.5 lower, for example y 1.50 becomes 1.00. The invariant culture
        // matches the output's '.' decimals.
        Assert.Contains($" pos ({token.Groups[1].Value}, {(float.Parse(token.Groups[2].Value, CultureInfo.InvariantCulture) - 0.5f).ToString("F2", CultureInfo.InvariantCulture)}, {token.Groups[3].Value}) kinematic no\n", output);
        int lit = output.IndexOf("> wait 0.4");
        Assert.DoesNotContain("GlowLight", output.Substring(0, lit));
        // There is no glow before 6 s and exactly one between the 6.2 s look and the info command.
        Assert.Single(Regex.Matches(output.Substring(lit, output.IndexOf("> info 14") - lit), "ChaosCarnival.GlowLight under Valuable"));
        Assert.Contains("> info 14\n[ItemInfo] Barker's Golden Token (Roulette)\n", output);
        // Two grabs give one announcement, and it names Alice, the first grabber.
        Assert.Single(Regex.Matches(output, "found the Barker's Token"));
        Assert.Contains("Alice found the Barker's Token... feeling lucky?!", output);
        Assert.Matches(@"  view 14 Valuable .* \$1 pos .* kinematic no held by Bob", output);
    }

    [Fact]
    public void TheTokenExtractedOneAtATimeSpinsTheWheelForEightSecondsAndTheHostResolvesIt()
    {
        // Counted from "extract one", the huds come at 1.0 s and 8.3 s and both must still show
        // the wheel. The result has to arrive within the last 0.3 s wait.
        string output = Run(12, "wait 7; grab Alice 14; haul 10; extract; wait 1; haul 14; haul 9; extract one; wait 0.5; look; wait 0.5; hud; wait 7.3; hud; wait 0.3; hud");

        Assert.True(output.IndexOf("[BigMessage] 🎰 Alice has engaged ROULETTE MODE!") > output.IndexOf("> extract one"));
        Assert.Contains("carnival: ChaosCarnival.RouletteSpin under (root)", output);
        Assert.Matches(@"> wait 0.5\n> hud\n\[hud\] THE WHEEL SPINS\.\.\.  \[ .+ \]\n", output);
        Assert.Matches(@"> wait 7.3\n> hud\n\[hud\] THE WHEEL SPINS\.\.\.  \[ .+ \]\n", output);
        // The backreference makes the hud after the result show the same text as the BigMessage.
        // The lazy (.*\n)*? skips whatever lines come between.
        Assert.Matches(@"> wait 0.3\n\[BigMessage\] 🎰 (.*)\n(.*\n)*?> hud\n\[hud\] \1\n", output);
    }

    // Each seed's roll lands the plug-in's own ResolveSpin on one outcome (seeds follow the game's order of random draws).
    [Theory]
    [InlineData(36, "JACKPOT!! The haul pays DOUBLE (+$12001)!", "haul: $24002 ")]
    [InlineData(12, "Winner! The haul pays x1.5 (+$6000)!", "haul: $18001 ")]
    [InlineData(35, "The wheel lands on... nothing. The house smiles.", "haul: $12001 ")]
    [InlineData(11, "Carnival tax. The haul pays x0.75 (-$3000)!", "haul: $9001 ")]
    [InlineData(51, "BUST. Half the haul evaporates (-$6000)!", "haul: $6001 ")]
    [InlineData(4, "MONSTER NAP! Every creature sleeps for 30 seconds. (1 down)", "enemy: Enemy - Duck pos (20.00, 0.00, 0.00) frozen ")]
    [InlineData(27, "HEALING WAVE! The carnival loves you. Everyone patched up.", "Alice view 5 health 100 ")]
    [InlineData(44, "BANKRUPT! The house takes EVERYTHING (-$12001)!", "haul: $0 ")]
    [InlineData(3, "THE HOUSE DEMANDS A SACRIFICE! Alice self-destructs in 15 seconds.", "haul: $32001 ")]
    [InlineData(20, "BUBBLE GUTS OUTBREAK! The whole crew is ripping ass!", "carnival: ChaosCarnival.OutbreakFart under Voice")]
    [InlineData(43, "GOLDEN RAIN! 4 fresh valuables rain down on the crew!", "  view 18 Valuable")]
    [InlineData(107, "LIGHTS OUT! The carnival cuts the power. Loot glows; something hunts.", "carnival: ChaosCarnival.LootGlow under Valuable")]
    [InlineData(130, "GRAVE ROBBER! The carnival drags 1 fallen crew back to life!", "Bob view 6 health 100 dead no")]
    [InlineData(19, "JITTER OUTBREAK! Everyone's legs stop taking orders!", "camera shake 1.1")]
    public void TheWheelLandsOnEachOutcomeOfItsTable(int seed, string outcome, string effect)
    {
        // "haul 13; haul 14" hauls $12000 + $1 = $12001. So JACKPOT gives $24002, x1.5 gives
        // $18001 (+$6000, a whole number), x0.75 gives $9001 (−$3000), BUST gives $6001 and
        // BANKRUPT gives $0.
        string output = Spin(seed, "haul 13; haul 14");

        Assert.Contains("[BigMessage] 🎰 " + outcome, output);
        // The effect is searched only after "> wait 9", so it must show once the wheel has
        // resolved, not before.
        Assert.Contains(effect, output.Substring(output.IndexOf("> wait 9")));
    }

    [Fact]
    public void TheHaulChangesByTheMultiplierOnTheHaulAtExtractionButAtLeastFiveThousandAndNeverBelowZero()
    {
        // The token alone ($1) is extracted and the Diamond Display ($12000) is hauled during the spin: x0.5 of $5000.
        string output = Spin(51, "haul 14", "wait 4; haul 13; wait 5");

        // The change is x0.5 of the $5000 floor rather than of the $1 token. The final haul is $1
        // + $12000 − $2500 = $9501, with the Diamond Display hauled 4 s into the spin.
        Assert.Contains("BUST. Half the haul evaporates (-$2500)!", output);
        Assert.Contains("haul: $9501 ", output);

        // The Small Vase ($500) extracted, then the token alone: x0.75 of $5000 takes the $501 haul to $0.
        output = Spin(11, "haul 8; extract; haul 14");
        Assert.Contains("Carnival tax. The haul pays x0.75 (-$1250)!", output);
        // $500 + $1 = $501, and $501 − $1250 would be −$749, so the haul stops at $0. Only the
        // output after "> wait 9" counts, which skips haul lines printed before the wheel landed.
        Assert.Contains("haul: $0 ", output.Substring(output.IndexOf("> wait 9")));
    }
}

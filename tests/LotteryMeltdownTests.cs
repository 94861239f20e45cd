/*
 * Checks the lottery item, whose value swings until it is cashed out, and the contraband, which is
 * declared after twenty seconds and melts until it is grabbed. Most tests run the example and read
 * dollar values out of successive look outputs with Values and Num. The same start picks the same
 * items, so Lottery and Contraband each run the example once, lazily, to learn which view the
 * feature took. MeltdownRuleTests calls the host methods in the shared in-process game and
 * restores the valuables afterwards.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using ChaosCarnival;
using ChaosCarnival.Features;
using Xunit;

public class LotteryMeltdownTests
{
    /// <summary>
    /// A chance of 1 makes every special-item roll succeed.
    /// </summary>
    const string Chance1 = "[Spawning]\nSpecialItemChance = 1\n";
    const string Test = "[Testing]\nTestMode = true\n";

    /// <summary>The number the pattern's group catches in its nth match.</summary>
    internal static int Num(string output, string pattern, int nth = 0) =>
        int.Parse(Regex.Matches(output, pattern)[nth].Groups[1].Value);

    /// <summary>The view's dollar value in each `look`, in order.</summary>
    static int[] Values(string output, int view) =>
        Regex.Matches(output, $@"  view {view} [^\n$]*\$(-?\d+) pos").Select(m => int.Parse(m.Groups[1].Value)).ToArray();

    /// <summary>
    /// Writes negatives as -$50, to match how the example prints lottery amounts.
    /// </summary>
    static string Dollars(int v) => (v < 0 ? "-$" : "$") + Math.Abs(v);

    // The same start picks the same items: a first run tells which view the feature took.
    static readonly Lazy<int> Lottery = new(() => Num(Example.Run("", Chance1), @"\[Lottery\] Picked .* \(view (\d+)\)"));
    /// <summary>
    /// Twenty-one seconds of test mode are enough for the contraband to be declared.
    /// </summary>
    static readonly Lazy<string> Declared = new(() => Example.Run("wait 21", Test));
    static int Contraband => Num(Declared.Value, @"\[Meltdown\] Contraband view (\d+)");

    [Fact]
    public void TheLotteryItemGlowsSwingsShowsItsAmountPlaysTheMusicOnceAndCashesOutOnce()
    {
        // other is whichever of views 8 and 9 the lottery did not take.
        int n = Lottery.Value, other = n == 8 ? 9 : 8;
        // v[0] comes from the first look, v[1] after 1.4 s of swings and v[2] after Alice and then
        // Bob grab the item. The cash-out must equal v[2], and the music must start only once
        // across both holders.
        string output = Example.Run($"look; info {n}; info {other}; wait 1.4; look; grab Alice {n}; wait 0.1; release Alice {n}; grab Bob {n}; wait 0.1; look; haul {n}; extract; wait 2", Chance1);

        string name = Regex.Match(output, $@"  view {n} (.*?) \$").Groups[1].Value;
        int[] v = Values(output, n);
        Assert.NotEqual(v[0], v[1]);
        Assert.Contains($"> info {n}\n[ItemInfo] Lottery Amount ({Dollars(v[0])})\n", output);
        Assert.DoesNotContain("Lottery", Regex.Match(output, $"> info {other}\n.*").Value);
        Assert.Contains($"carnival: ChaosCarnival.GlowLight under {name} RGBA(1.00, 0.85, 0.10, 1.00)\n", output);
        Assert.Single(Regex.Matches(output, $"carnival: ChaosCarnival.CarnivalMusic under {Regex.Escape(name)}"));
        Assert.Equal($"[Lottery] Cashed out: {Dollars(v[2])}!", Regex.Matches(output, @"\[BigMessage\] .*(\[Lottery\].*)").Single().Groups[1].Value);
    }

    [Fact]
    public void EachSwingLiesBetweenMinusHalfAndDoubleTheBaseTimesOnePlusLevelsCompletedSnappedToTen()
    {
        string output = Example.Run("next" + string.Concat(Enumerable.Repeat("; wait 1.4; look", 20)), Chance1);

        // The second match is the pick made in the level after next, where one level has been
        // completed.
        int n = Num(output, @"\[Lottery\] Picked .* \(view (\d+)\)", 1), b = Num(output, @"\[Lottery\] Picked .* base \$(\d+)", 1);
        int[] v = Values(output, n);
        Assert.Equal(20, v.Length);
        // One level completed: twice the -50 %..+200 % range, and some swings go beyond the single range.
        Assert.All(v, x => { Assert.Equal(0, x % 10); Assert.InRange(x, -b, 4 * b); });
        Assert.Contains(v, x => x < -b / 2 || x > 2 * b);
    }

    [Theory]
    [InlineData("haul {0}; extract one", @"Cashed out: -?\$\d+!")]
    [InlineData("haul {1}; haul {0}; extract one; wait 2; next", @"Expired: -?\$\d+\.")]
    [InlineData("break {0} 100000", "Item destroyed!")]
    public void TheLotteryEndsOnceCashedOutOneAtATimeExpiredWithTheRoundOrDestroyed(string commands, string end)
    {
        int n = Lottery.Value;
        // In the second case the other view is hauled first, so extract one takes it and the
        // lottery item is left to expire at next.
        string output = Example.Run(string.Format(commands, n, n == 8 ? 9 : 8) + "; wait 2", Chance1);

        // There must be exactly one lottery big message, and it must be the ending named.
        Assert.Matches(@"^\[Lottery\] " + end + "$", Regex.Matches(output, @"\[BigMessage\] .*(\[Lottery\].*)").Single().Groups[1].Value);
    }

    [Fact]
    public void WhenTheSetupRollsFailNeitherTheLotteryNorTheCursedItemComesThatLevel()
    {
        // With the default start, a 0.02 chance fails both rolls; no Picked line means neither
        // item came.
        string output = Example.Run("wait 20", "[Spawning]\nSpecialItemChance = 0.02\n");

        Assert.Contains("[Curse] No cursed item this level (roll).", output);
        Assert.DoesNotContain("Picked", output);
    }

    [Fact]
    public void ContrabandIsDeclaredTwentySecondsInNearTheAnchorGlowsBlueMeltsAndTheFirstGrabLocksIt()
    {
        int n = Contraband;
        string output = Example.Run($"look; wait 20.5; look; info {n}; wait 1; look; grab Alice {n}; wait 2; look; info {n}", Test);

        int[] v = Values(output, n);
        // Declaration adds half the value, capped at $15000, using integer halving: $5000 becomes
        // $7500.
        Assert.Equal(v[0] + Math.Min(v[0] / 2, 15000), v[1]);
        // Once declared, the item is moved to (1, 1, -1.5) and made kinematic.
        Assert.Matches($@"  view {n} .* pos \(1\.00, 1\.00, -1\.50\) kinematic yes", output);
        Assert.Contains($"carnival: ChaosCarnival.GlowLight under {Regex.Match(output, $@"  view {n} (.*?) \$").Groups[1].Value} RGBA(0.25, 0.55, 1.00, 1.00)\n", output);
        Assert.Contains($"[ItemInfo] Contraband — MELTING (${v[1]})", output);
        Assert.True(v[2] < v[1]);
        // Grabbing the item locks it: two seconds later its value has not moved.
        Assert.Equal(v[2], v[3]);
        Assert.Contains($"[ItemInfo] Contraband — LOCKED (${v[2]})", output);
    }

    [Fact]
    public void LeftAloneItMeltsTwoPercentOfItsStartASecondToAFloorOfFivePercentAndTheNextComesAnIntervalAfter()
    {
        int n = Contraband;
        // Melting from the start down to 5 % at 2 % a second takes about 48 steps, so 52 infos
        // cover it. The melt ends near 68 s, which puts the next declaration, 60 s later, inside
        // the final wait 15 (122.5 to 137.5 s) rather than at 80 s.
        string output = Example.Run($"wait 20.5{string.Concat(Enumerable.Repeat($"; info {n}; wait 1", 52))}; wait 50; look; wait 15", Test + "[Meltdown Contraband]\nIntervalSeconds = 60\n");

        var infos = Regex.Matches(output, @"Contraband — (MELTING|LOCKED) \(\$(\d+)\)").Select(m => (m.Groups[1].Value, int.Parse(m.Groups[2].Value))).ToArray();
        // The floor is 5 % of the start: a $10000 start locks at $500.
        int start = Num(output, @"start \$(\d+)"), floor = (int)MathF.Round(start * 0.05f);
        Assert.Equal(("MELTING", start), infos[0]);
        // The loop walks the MELTING infos and stops at the first LOCKED one.
        for (int i = 1; infos[i].Item1 == "MELTING"; i++)
        {
            Assert.Equal(0, infos[i].Item2 % 10);
            // Each drop is 2 % of the start, give or take $10, because values snap to tens.
            Assert.InRange(infos[i - 1].Item2 - infos[i].Item2, start * 0.02 - 10, start * 0.02 + 10);
        }
        Assert.Equal(("LOCKED", floor), infos[^1]);
        Assert.Single(Regex.Matches(output, Regex.Escape($"[Contraband] Melted down to scrap (${floor}). Too slow!")));
        // The next one is declared 60 s after the melt, not 60 s after the first was declared.
        Assert.InRange(output.LastIndexOf("[Meltdown] Contraband view"), output.IndexOf("> wait 15"), output.Length);
        Assert.Equal(2, Regex.Matches(output, @"\[Meltdown\] Contraband view").Count);
    }

    [Fact]
    public void DestroyedContrabandMeansNobodyWins()
    {
        string output = Example.Run($"wait 20.5; break {Contraband} 100000; wait 3", Test);

        Assert.Single(Regex.Matches(output, Regex.Escape("[BigMessage] 🎰 [Contraband] The contraband was destroyed. Nobody wins.")));
    }

    [Fact]
    public void NeitherAHeldValuableNorTheBarkersTokenIsDeclared()
    {
        // All six valuables, 8 to 13, are held and the cursed item is off, so nothing is declared
        // in 25 s.
        string output = Example.Run("grab Alice 8; grab Alice 9; grab Alice 10; grab Bob 11; grab Bob 12; grab Bob 13; wait 25; look", Test + "[Cursed Item]\nEnabled = false\n");

        Assert.DoesNotContain("[Meltdown] Contraband", output);
        // The token keeps its $1 in the one look.
        Assert.Equal(new[] { 1 }, Values(output, Num(output, @"Barker token spawned \(view (\d+)\)")));
    }
}

[Collection("in-process")]
public class MeltdownRuleTests
{
    [Fact]
    public void AContrabandStartingUnder250DollarsStillMeltsTenDollarsASecondToItsFloor()
    {
        InProcess.Start();
        // Turns on the plug-in and the meltdown and makes the roll certain.
        Plugin.CfgEnabled.Value = Plugin.CfgMeltdown.Value = true;
        Plugin.CfgFeatureChance.Value = 1f;
        var valuables = UnityEngine.Object.FindObjectsOfType<ValuableObject>();
        var before = valuables.Select(v => (v.dollarValueOriginal, v.dollarValueCurrent)).ToArray();
        // Every valuable is set to $100, which declaration raises to $150.
        foreach (var v in valuables) v.dollarValueOriginal = 100;
        Net.State.MeltdownViewID = -1;
        try
        {
            // $100 starts at $150: a 2 % step of $3 used to round back to $150 every second.
            InProcess.Capture(() => { Meltdown.HostRoundSetup(); InProcess.Wait(150f); });

            Assert.True(Net.State.MeltdownLocked);
            // The floor is 5 % of $150, which is 7.5, rounded to $8.
            Assert.Equal(8f, Net.State.MeltdownValue);
        }
        finally
        {
            // Ending the round and restoring each valuable's values leaves the shared game as the
            // other tests expect.
            Meltdown.HostRoundEnd();
            Net.State.MeltdownViewID = -1;
            for (int i = 0; i < valuables.Length; i++) (valuables[i].dollarValueOriginal, valuables[i].dollarValueCurrent) = before[i];
        }
    }
}

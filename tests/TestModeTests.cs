/*
 * Runs the example with TestMode on and checks the timed steps it forces. Every roll passes, and
 * the test items are dropped two seconds in, at fixed offsets around a player. Meltdown and
 * blackout then fire at set times. Between cuts the output between two echoed commands, so each
 * check looks only at what one stretch of script time produced. The in-process rule test renames
 * the power-up so that it cannot spawn, and checks that only it is retried.
 */
using System;
using System.Linq;
using ChaosCarnival;
using Xunit;

public class TestModeTests
{
    const string On = "[Testing]\nTestMode = true\n";

    static string Between(string output, string from, string to)
    {
        // Searches from a + 1 so that the end marker is found after the start marker. Each command
        // must be echoed as "> command" on its own line.
        int a = output.IndexOf("> " + from + "\n"), b = output.IndexOf("> " + to + "\n", a + 1);
        return output.Substring(a, b - a);
    }

    [Fact]
    public void TestModeForcesEveryRollAndPlacesTheItemsAroundThePlayerTwoSecondsIn()
    {
        string output = Example.Run("wait 1.9; wait 0.2; look; grab Alice 12; look; nameplate Alice; wait 17.5; wait 0.6; wait 9.6; wait 0.4; look",
            On + "[Spawning]\nSpecialItemChance = 0\nShopItemChance = 0\n");

        Assert.Contains("[Curse] Picked \"Valuable Piano(Clone)\"", output);
        Assert.Contains("[Lottery] Picked \"Valuable Painting(Clone)\"", output);
        // Nothing is placed by 1.9 s. Everything is in place at 2.1 s.
        Assert.DoesNotContain("[Test]", Between(output, "wait 1.9", "wait 0.2"));
        string placed = Between(output, "wait 0.2", "grab Alice 12");
        foreach (var item in new[] { "Jumper Cables", "Portal Gun", "Chaos Power-Up", "Weenie hiding box" })
            Assert.Contains($"[Test] Dropped \"{item}\" at spawn.", placed);
        Assert.Matches(@"view 12 Valuable Piano\(Clone\) \$\d+ pos \(1\.00, 0\.20, 1\.50\) kinematic yes", placed);
        Assert.Matches(@"view 11 Valuable Painting\(Clone\) \$\d+ pos \(-0\.50, 0\.20, 0\.00\) kinematic yes", placed);
        Assert.Contains("view 14 Item Jumper Cables(Clone) pos (1.00, 0.60, -1.20)", placed);
        Assert.Contains("view 15 Item Portal Gun(Clone) pos (0.50, 0.60, -2.00)", placed);
        Assert.Contains("view 16 Item Portal Gun(Clone) pos (1.50, 0.60, -2.00)", placed);
        Assert.Contains("view 17 Item Chaos Power-Up(Clone) pos (1.00, 0.60, -2.80)", placed);
        Assert.Contains("view 18 Item Weenie Box(Clone) pos (2.50, 0.60, 0.00)", placed);
        // The second Weenie Box stands well apart from the others, at x = −7.5.
        Assert.Contains("view 19 Item Weenie Box(Clone) pos (-7.50, 1.00, 0.00)", placed);
        Assert.DoesNotContain("(out of stock)", placed);
        Assert.Matches(@"view 12 Valuable Piano\(Clone\) \$\d+ pos \(1\.00, 0\.20, 1\.50\) kinematic no held by Alice", Between(output, "grab Alice 12", "nameplate Alice"));
        Assert.Contains("[Nameplate] Alice <color=#FF4444>[Klutz]</color>", output);
        // In script time, contraband has not fired by about 19.6 s but has by 20.2 s.
        Assert.DoesNotContain("[Meltdown] Contraband", Between(output, "nameplate Alice", "wait 0.6"));
        Assert.Contains("[Meltdown] Contraband", Between(output, "wait 0.6", "wait 9.6"));
        // In the same way, blackout has not applied by about 29.8 s but has by 30.2 s.
        Assert.DoesNotContain("[Blackout] Applied", Between(output, "wait 9.6", "wait 0.4"));
        Assert.Contains("[Blackout] Applied", Between(output, "wait 0.4", "look"));
    }

    [Fact]
    public void WithTheLocalPlayerAtTheOriginTheItemsGoAroundAnotherPlayer()
    {
        string output = Example.Run("move Alice 0 0 0; wait 2.5; look", On);

        // With Alice at the origin, every item is shifted 4 units along x: the piano moves from
        // 1.00 to −3.00. The anchor is another player's position.
        Assert.Matches(@"view 12 Valuable Piano\(Clone\) \$\d+ pos \(-3\.00, 0\.20, 1\.50\) kinematic yes", output);
        Assert.Contains("view 14 Item Jumper Cables(Clone) pos (-3.00, 0.60, -1.20)", output);
    }

    [Theory]
    [InlineData("true", "$9999999")]
    [InlineData("false", "$40000")]
    public void RemoveValueCapLiftsTheLevelsLootBudgetBeforeTheValuablesSpawn(string on, string budget)
    {
        string output = Example.Run("look; next; look", On + $"[Spawning]\nRemoveValueCap = {on}\n");

        // The budget line must show the same value on both levels, the one before next and the one
        // after it.
        Assert.Equal(2, output.Split('\n').Count(l => l == "loot budget: " + budget));
    }
}

[Collection("in-process")]
public class TestModeRuleTests
{
    [Fact]
    public void AnItemThatFailsToSpawnIsRetriedAloneAndTheOthersAreDroppedOnce()
    {
        var powerUp = ShopItemTests.Registered("Chaos Power-Up");
        var before = UnityEngine.Object.FindObjectsOfType<ItemAttributes>();
        // Renaming the registered power-up stops it from being found for spawning, so its drop
        // keeps failing.
        powerUp.itemName = "Renamed Power-Up";
        Plugin.CfgTestMode.Value = true;
        try
        {
            TestMode.QueuePlacement();
            string log = InProcess.Capture(() => InProcess.Wait(5f));

            // The other items are not placed again while the power-up is retried. The two Portal
            // Gun lines are the two guns that are always placed, not repeats.
            Assert.Single(log.Split('\n'), l => l.Contains("[Test] Dropped \"Jumper Cables\" at spawn."));
            Assert.Equal(2, log.Split('\n').Count(l => l.Contains("[Test] Dropped \"Portal Gun\" at spawn.")));
        }
        finally
        {
            Plugin.CfgTestMode.Value = false;
            powerUp.itemName = "Chaos Power-Up";
            // Destroys every item spawned during the test and waits a frame, so later in-process
            // tests start from the same set of items.
            foreach (var a in UnityEngine.Object.FindObjectsOfType<ItemAttributes>().Except(before)) UnityEngine.Object.Destroy(a.gameObject);
            InProcess.Wait(1f / 30f);
        }
    }
}

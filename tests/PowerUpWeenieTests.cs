/*
 * Checks the Chaos Power-Up and the Weenie hiding box in scripted runs with shop items always
 * stocked. After cuts a transcript at a command's first echo, so each section holds that command's
 * effects and everything later. The power-up test follows one use through its 20 s buff and 10 s
 * stamina penalty. The box test moves a crawling player in and out of the box's radius, then waits
 * out the box's life.
 */
using System.Text.RegularExpressions;
using Xunit;

public class PowerUpWeenieTests
{
    const string Stocked = "[Spawning]\nShopItemChance = 1\nSpecialItemChance = 0\n";

    /// <summary>
    /// Only the first echo counts. If the command never ran, IndexOf gives -1 and Substring throws.
    /// </summary>
    static string After(string output, string command) => output.Substring(output.IndexOf("> " + command));

    [Fact]
    public void ThePowerUpHealsArmsAndLiftsItsUserForTwentySecondsThenDrainsTheirStamina()
    {
        string output = Example.Run("buy \"Chaos Power-Up\" Alice; hurt Alice 40; use Alice 14; wait 0.2; look; "
            + "wait 20; look; wait 10; hurt Alice 10; use Alice 14; wait 0.2; look", Stocked);

        // The first "wait 0.2" comes right after the first use, so buff starts there; the second
        // "wait 0.2" falls inside over.
        string buff = After(output, "wait 0.2"), penalty = After(output, "wait 20"), over = After(output, "wait 10");
        Assert.Contains("[Power-Up] Alice is RED HOT: weapon, full heal, max flight, infinite stamina and jumps for 20s!", buff);
        // The 40 damage is healed back to 100.
        Assert.Contains("Alice view 5 health 100 dead no crawling no pos (1.00, 0.00, 0.00) | wings 10 |", buff);
        Assert.Contains("energy 40.0/40 jumps 9", buff);
        // The granted weapon is one of three, so the pattern accepts any of them.
        Assert.Matches(@"view 15 Item (Gun Handgun|Melee Sword|Grenade Explosive)\(Clone\) pos \(1\.00, 0\.50, 1\.00\)", buff);
        Assert.Contains("view 14 Item Chaos Power-Up(Clone) pos (1.00, 0.50, 1.00) kinematic no toggled yes used\n", buff);
        Assert.Contains("carnival: ChaosCarnival.Aura under Alice", buff);
        Assert.Contains("carnival: ChaosCarnival.PowerLight under Alice", buff);

        Assert.Contains("[Power-Up] Power expired! Stamina drained for 10s!", penalty);
        // During the penalty, stamina is drained to under 1 of 40.
        Assert.Matches(@"Alice view 5 health 100 dead no crawling no pos \(1\.00, 0\.00, 0\.00\) \| cosmetics .* energy 0\.\d/40", penalty);
        Assert.DoesNotContain("ChaosCarnival.Aura", penalty);
        Assert.DoesNotContain("ChaosCarnival.PowerLight", penalty);

        // Used up: a second use neither buffs nor heals.
        Assert.Contains("[Power-Up] Penalty over. Stamina recovering.", over);
        Assert.Single(Regex.Matches(output, "RED HOT"));
        // 100 - 10 = 90, so the second use heals nothing.
        Assert.Contains("Alice view 5 health 90 dead no", over);
    }

    [Fact]
    public void ASecondPackUsedDuringABuffTakesBackTheFirstHoldersWings()
    {
        // Alice's buff starts at 0 and Bob's at 0.2. After 31 s no holder may still show wings.
        string output = Example.Run("buy \"Chaos Power-Up\" Alice; buy \"Chaos Power-Up\" Bob; use Alice 14; wait 0.2; use Bob 15; wait 31; look", Stocked);

        Assert.Contains("[Power-Up] Bob is RED HOT", output);
        Assert.DoesNotContain("| wings", output.Substring(output.IndexOf("> wait 31")));
    }

    [Fact]
    public void TheWeenieBoxHidesACrawlingPlayerWithinItsRadiusForFifteenMinutes()
    {
        // The cart lands 1.5 m before Alice, at (1,0.5,1.5); she crawls 2.16 m from it, then 4.30 m (Radius 4).
        string output = Example.Run("buy \"Weenie hiding box\" Alice; use Alice 14; wait 0.2; hurt Alice 10; look; "
            + "crawl Alice on; move Alice 1 0 -0.6; wait 0.5; hurt Alice 10; chase Alice; move Alice 5 0 0; wait 0.2; hurt Alice 10; chase Alice; "
            + "move Alice 1 0 1; wait 0.2; look; wait 900; look", Stocked + "[Weenie Hiding Box]\nRadius = 4\n");

        // deployed starts at the first hurt, before crawling, when the hit lands (100 to 90).
        // hidden covers both crawl moves. Across two more 10-point hurts, health ends at 80 rather
        // than 70.
        string deployed = After(output, "hurt Alice 10"), hidden = After(output, "crawl Alice on"), gone = After(output, "wait 900");
        Assert.Contains("[Weenie] Deployed Weenie Box physical cart at (1.00, 0.50, 1.50) (view 15).", output);
        Assert.Contains("[Weenie] Attached WeenieBoxController to deployed cart (view 15).", output);
        Assert.Contains("view 15 Item Cart Pocket(Clone) pos (1.00, 0.50, 1.50) kinematic yes not grabbable toggled no\n", deployed);
        // Once the cart (view 15) is deployed, the used box item (view 14) is no longer listed.
        Assert.DoesNotContain("view 14 ", deployed);
        Assert.Contains("carnival: ChaosCarnival.GlowLight under Item Cart Pocket(Clone)", deployed);
        Assert.Contains("Alice view 5 health 90 dead no crawling no", deployed);

        Assert.Equal(2, Regex.Matches(hidden, "\\[Chat\\] Alice: I sooo scared. I am a weenie.").Count);
        // The duck ignores her while she crawls 2.16 m from the cart and chases her at 4.30 m.
        Assert.Contains("[Enemy] Enemy - Duck chases nobody", hidden);
        Assert.Contains("[Enemy] Enemy - Duck chases Alice", hidden);
        Assert.Contains("Alice view 5 health 80 dead no crawling yes", hidden);

        // 900 s is fifteen minutes; the cart is gone, leaving a Poof.
        Assert.Contains("carnival: ChaosCarnival.Poof under (root)", gone);
        Assert.DoesNotContain("Item Cart Pocket", gone);

        // With Enabled = false, using the box deploys no cart.
        string off = Example.Run("buy \"Weenie hiding box\" Alice; use Alice 14; wait 0.2; look", Stocked + "[Weenie Hiding Box]\nEnabled = false\n");
        Assert.DoesNotContain("Item Cart Pocket", off);
    }
}

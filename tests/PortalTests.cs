/*
 * Runs the portal gun through scripted games and checks the transcript that Example.Run returns
 * for a config text and a command script. Said keeps only the gun's own messages, in transcript
 * order, so a test can compare the exact placement sequence. Other assertions look for object
 * listings, player positions and teleport lines in that text. A transcript is cut at a command's
 * "> " echo, so each section holds that command's output and everything after it. The nested class
 * drives the in-process game directly to check the see-through camera setting.
 */
using System.Linq;
using System.Text.RegularExpressions;
using ChaosCarnival;
using UnityEngine;
using Xunit;

public class PortalTests
{
    // Bought by Alice, a gun lands at (1,0.5,1) with its muzzle at (1,0.55,1.25): these shots fly
    // straight along z, so the orange portal stands at (1,0.55,11.1) facing -z, the blue at
    // (1,0.55,-8.6) facing +z.
    const string Config = "[Spawning]\nShopItemChance = 1\nSpecialItemChance = 0\n";
    /// <summary>
    /// Two shots from the gun (view 14). Each target lies 0.15 m beyond the portal position named
    /// above, so the first shot makes the orange portal and the second the blue.
    /// </summary>
    const string Pair = "buy \"Portal Gun\" Alice; shoot 14 1 0.55 11.25; shoot 14 1 0.55 -8.75; ";

    /// <summary>
    /// The match runs from the tag to the end of its line, so each result is one whole message.
    /// </summary>
    static string[] Said(string output) => Regex.Matches(output, @"\[Portal Gun\] [^\n]*").Select(m => m.Value).ToArray();

    [Fact]
    public void APortalGunLinksTwoPortalsAndAPlayerStepsThroughThem()
    {
        // Alice is moved to z -8, 0.6 m in front of the blue portal. She comes out 1 m in front of
        // the orange one: 11.1 - 1 = 10.10 on z, as the last check reads.
        string output = Example.Run(Pair + "wait 0.1; look; move Alice 1 0 -8; wait 0.1; look", Config);

        Assert.Equal(new[] { "[Portal Gun] First portal placed (orange).",
            "[Portal Gun] Second portal placed (blue). This gun's portals are TWO-WAY, players only, and fade in 5 minutes." }, Said(output));
        Assert.Contains("lights on: 7 of 7\n", output);
        // The listing shows that the orange portal is the object named PortalExit and the blue one
        // PortalEntry. The next test relies on this when counting.
        Assert.Contains("carnival: ChaosCarnival.PortalExit under (root) RGBA(1.00, 0.55, 0.10, 1.00)\ncarnival: ChaosCarnival.PortalEntry under (root) RGBA(0.20, 0.55, 1.00, 1.00)\n", output);
        Assert.Contains("[Portal] Teleported local player and held item facing outward into room.", output);
        Assert.Contains("Alice view 5 health 100 dead no crawling no pos (1.00, 0.55, 10.10)", output);
    }

    [Fact]
    public void EachGunKeepsItsOwnPairAndAThirdShotStartsANewOne()
    {
        // Views 14 and 15 are the two portal guns and 16 is the handgun, whose shot adds no portal
        // message. Gun 14 places orange, then gun 15 places its own orange, then gun 14 completes
        // its pair in blue. Gun 14's third shot, aimed straight up from its muzzle, resets its
        // pair to a single new orange.
        string output = Example.Run("buy \"Portal Gun\" Alice; buy \"Portal Gun\" Alice; buy Handgun Alice; shoot 16 1 0.55 11.25; "
            + "shoot 14 1 0.55 11.25; shoot 15 5 0.55 1.25; shoot 14 1 0.55 -8.75; shoot 14 1 5 1.25; wait 0.1; look", Config);

        Assert.Equal(new[] { "[Portal Gun] First portal placed (orange).", "[Portal Gun] First portal placed (orange).",
            "[Portal Gun] Second portal placed (blue). This gun's portals are TWO-WAY, players only, and fade in 5 minutes.",
            "[Portal Gun] Portals reset — new orange portal placed." }, Said(output));
        // One orange per gun and no blue remain after the reset.
        Assert.Equal(2, Regex.Matches(output, "carnival: ChaosCarnival.PortalExit").Count);
        Assert.DoesNotContain("PortalEntry", output);
    }

    [Fact]
    public void EachPairFadesFiveMinutesAfterItsLastShot()
    {
        // Gun 14's pair is shot at time 0. Gun 15, bought afterwards, shoots a lone orange at 100.
        // The looks fall at 301 and 401.
        string output = Example.Run(Pair + "buy \"Portal Gun\" Alice; wait 100; shoot 15 5 0.55 1.25; wait 201; look; wait 100; look", Config);

        string first = output.Substring(output.IndexOf("> wait 201")), last = output.Substring(output.LastIndexOf("> wait 100"));
        // At 301 the pair is past its five minutes but the lone orange is not, so exactly one
        // portal object shows. This count covers the rest of the transcript, which the last check
        // keeps free of portals.
        Assert.Single(Regex.Matches(first, "carnival: ChaosCarnival.Portal"));
        Assert.DoesNotContain("fade away", first.Substring(0, first.IndexOf("> wait 100")));
        // The lone orange fades at 100 + 300 = 400, inside the final wait.
        Assert.Contains("[Portal Gun] The portals fade away.", last);
        Assert.DoesNotContain("carnival: ChaosCarnival.Portal", last);
    }

    [Fact]
    public void APlayerTravelsBothWaysWithTheHeldItemAndWaitsTwoSecondsBetweenTrips()
    {
        // Out of the orange portal Alice lands 1 m before the blue one; two seconds later, still
        // beside it and holding the vase, she goes back through it.
        string output = Example.Run(Pair + "move Alice 1 0 10.5; wait 1.9; look; grab Alice 8; wait 0.2; look", Config);

        // The 1.9 s wait is under the two-second gap between trips, so only one teleport may
        // appear before the grab.
        string first = output.Substring(output.IndexOf("> wait 1.9")), second = output.Substring(output.IndexOf("> grab"));
        Assert.Single(Regex.Matches(first.Substring(0, first.IndexOf("> grab")), "Teleported"));
        // Entering orange from z 10.5, she leaves 1 m in front of blue: -8.6 + 1 = -7.60. The
        // number just before "energy" is +3 here and -3 after the return trip, matching each exit
        // portal's facing.
        Assert.Contains("Alice view 5 health 100 dead no crawling no pos (1.00, 0.55, -7.60)", first);
        Assert.Contains("0.00, 3.00) energy", first);
        Assert.Contains("Teleported", second);
        Assert.Contains("Alice view 5 health 100 dead no crawling no pos (1.00, 0.55, 10.10)", second);
        Assert.Contains("0.00, -3.00) energy", second);
        Assert.Contains("view 8 Valuable Small Vase(Clone) $500 pos (1.00, 0.85, 8.90)", second);
        // Two trips give four Poof objects.
        Assert.Equal(4, Regex.Matches(output, "carnival: ChaosCarnival.Poof").Count);
    }

    [Collection("in-process")]
    public class InProcessRules
    {
        [Fact]
        public void ThePortalCamerasAreMadeOnlyWhileSeeThroughPortalsIsOn()
        {
            var item = ShopItemTests.Registered("Portal Gun");
            Plugin.CfgPortalGun.Value = true;
            Plugin.CfgPortalView.Value = false;
            var gun = REPOLib.Modules.Items.SpawnItem(item, new Vector3(50f, 0.5f, 50f), Quaternion.identity).GetComponent<ItemGun>();
            gun.ShootBulletRPC(new Vector3(60f, 0.55f, 50.25f));
            gun.ShootBulletRPC(new Vector3(40f, 0.55f, 50.25f));
            // The query is lazy, so each Count and All below re-runs it and sees the panels as
            // they are at that moment. That includes cameras added after the setting flips. Both
            // targets share z 50.25, which keeps only this test's two portals.
            var panels = Engine.SceneObjects().Where(go => go.name.StartsWith("ChaosCarnival.Portal") && Mathf.Abs(go.transform.position.z - 50.25f) < 0.01f);
            try
            {
                InProcess.Wait(0.1f);
                Assert.Equal(2, panels.Count());
                Assert.All(panels, p => Assert.Null(p.GetComponentInChildren<Camera>()));

                // Turning the setting on at runtime is enough: 0.1 s later every panel has a
                // camera with a render texture.
                Plugin.CfgPortalView.Value = true;
                InProcess.Wait(0.1f);
                Assert.All(panels, p => Assert.NotNull(p.GetComponentInChildren<Camera>().targetTexture));
            }
            finally { UnityEngine.Object.Destroy(gun.gameObject); }
        }
    }
}

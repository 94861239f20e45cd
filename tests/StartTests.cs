/*
 * Runs the example start-up and checks what it produces. Start writes one documented entry to the
 * config file for each ConfigEntry field on Plugin, and it reads back out-of-range values clamped.
 * The master Enabled toggle, when false, keeps every feature from logging or spawning anything.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using ChaosCarnival;
using Xunit;

public class StartTests
{
    [Fact]
    public void StartWritesEveryBoundEntryReadsTheFileBackClampedAndRunsTheRoundSetup()
    {
        // SpecialItemChance = 5 lies above its range, so the value read back and written out is 1.
        string folder = Example.Folder("[Spawning]\nSpecialItemChance = 5\n");
        string output = Example.RunIn(folder, "wait 1");

        Assert.Contains("[Info   :ChaosCarnival] ChaosCarnival v1.0.38 loaded. Enabled=True", output);
        Assert.Contains("[Round] New round initialized.", output);
        // Read back as 1, the curse roll passes at the round setup itself.
        Assert.True(output.IndexOf("[Curse] Picked") < output.IndexOf("[Round] New round initialized."));
        string cfg = File.ReadAllText(Path.Combine(folder, "BepInEx", "config", "com.chaoscarnival.repo.cfg"));
        // Counts the public static ConfigEntry<> fields on Plugin. Each one must appear once in
        // the file as a "# Default value:" line.
        int bound = typeof(Plugin).GetFields(BindingFlags.Public | BindingFlags.Static).Count(f => f.FieldType.IsGenericType && f.FieldType.GetGenericTypeDefinition() == typeof(ConfigEntry<>));
        Assert.Equal(bound, cfg.Split('\n').Count(l => l.StartsWith("# Default value:")));
        Assert.Contains("SpecialItemChance = 1\n", cfg);
        Assert.Contains("# Default value: 12\n# Acceptable value range: From 4 to 60\nInfectionSeconds = 12\n", cfg);
        Assert.Contains("Render a live view of the other side on each portal (small perf cost: two 256px cameras).\n# Setting type: Boolean\n# Default value: true\nSeeThroughPortals = true", cfg);
    }

    [Fact]
    public void WithTheMasterToggleOffNoFeatureRuns()
    {
        // Even with a forced special-item chance, no round, curse or item output may appear while
        // Enabled is false.
        string output = Example.Run("wait 5; look", "[General]\nEnabled = false\n[Spawning]\nSpecialItemChance = 1\n");

        Assert.Contains("ChaosCarnival v1.0.38 loaded. Enabled=False", output);
        Assert.DoesNotContain("[Round]", output);
        Assert.DoesNotContain("[Curse]", output);
        Assert.DoesNotContain("[CustomItems]", output);
        Assert.DoesNotContain("carnival: ChaosCarnival.GlowLight", output);
    }
}

/*
 * Runs the example host as a separate dotnet process per test, handing it a fresh directory that
 * holds a config file, and a list of typed commands on standard input. The tests then check its
 * standard output and, in the dump test, a file it leaves in that directory. Host builds the
 * directory and process and returns everything printed once the host exits. Count reads an item's
 * last reported stack from that text. The helpers KeptWithLuck and IrradiantPearls pass a seed
 * command first, so runs at different luck values can be compared by count.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

// Each test starts the example host as a child process, with its own BepInEx folder, cfg file and
// typed commands, because the plug-in starts once per process and keeps static state.
public class HostTests
{
    // Keep chance 0 unless a test sets it, so conversions always take the item.
    private const string NoKeep = "[Egocentrism]\nKeep Original Item Chance (%) = 0\n";

    /// <summary>
    /// Callers pass dir only when they must put files there beforehand or read them afterwards;
    /// otherwise each call gets a new temp directory. The host receives that directory as its only
    /// argument after example.dll, which sits beside the test assembly.
    /// </summary>
    private static string Host(string commands, string cfg = NoKeep, string dir = null)
    {
        dir ??= Directory.CreateTempSubdirectory().FullName;
        Directory.CreateDirectory(Path.Combine(dir, "config"));
        File.WriteAllText(Path.Combine(dir, "config", "com.selteza.artifactofego.cfg"), cfg);
        var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "example.dll"));
        start.ArgumentList.Add(dir);
        using Process host = Process.Start(start);
        // Semicolons become newlines so each command is one input line; closing the stream
        // afterwards tells the host that input has ended.
        host.StandardInput.Write(commands.Replace(';', '\n') + "\n");
        host.StandardInput.Close();
        // The output is read to its end before WaitForExit, so a full output pipe cannot block the
        // host while the test waits on it.
        string output = host.StandardOutput.ReadToEnd();
        host.WaitForExit();
        return output;
    }

    // The item's count in the last 'inv' that lists it, else 0.
    private static int Count(string output, string item)
    {
        // Multiline makes ^ and $ match per line, so only lines that are exactly the name, a space
        // and a number count. For example, 'Hoof 3' followed later by 'Hoof 0' gives 0, taken from
        // found[^1]. The name goes into the pattern unescaped.
        MatchCollection found = Regex.Matches(output, "^" + item + " (\\d+)$", RegexOptions.Multiline);
        return found.Count == 0 ? 0 : int.Parse(found[^1].Groups[1].Value);
    }

    [Fact]
    public void Awake_ClampsSettingsAndSkipsAFeatureThatThrows()
    {
        string dir = Directory.CreateTempSubdirectory().FullName;
        Directory.CreateDirectory(Path.Combine(dir, "ArtifactOfEgo_dump.txt"));   // the dump cannot write its file
        // The fifty Hooves give Egocentrism something to take, so growth in the LunarSun count
        // equals the number of conversions that ran.
        string output = Host("run;give LunarSun 10;give Hoof 50;wait 7;inv",
            NoKeep + "Conversion Scaling Exponent (P) = 5\n", dir);

        Assert.Contains("Diagnostic dump failed to start and was skipped", output);
        Assert.Contains("Egocentrism scaling active: patched 2 read(s)", output);
        // P is clamped to 1: 10 stacks convert every 6 s, so one conversion in 7 s.
        Assert.Equal(11, Count(output, "LunarSun"));
    }

    [Theory]
    [InlineData("", 12)]                                          // P = 0.3: every ~30 s at 10 stacks
    [InlineData("Conversion Scaling Exponent (P) = 0\n", 11)]     // vanilla: every 60 s
    public void Scaling_IntervalShrinksWithStacks(string exponent, int egocentrism)
    {
        // Per the case comments, 10 stacks at P = 0.3 convert about every 30 s, so 61 s gives two
        // conversions (10 -> 12). At P = 0 the interval is 60 s, so there is one conversion (10 ->
        // 11).
        string output = Host("run;give LunarSun 10;give Hoof 50;wait 61;inv", NoKeep + exponent);
        Assert.Equal(egocentrism, Count(output, "LunarSun"));
    }

    [Fact]
    public void Dump_WritesTiersInventoryPoolAndPearlGains()
    {
        // The directory is made here rather than inside Host so the dump file in it can be read
        // after the host exits.
        string dir = Directory.CreateTempSubdirectory().FullName;
        string output = Host("run;wait 2;give LunarTrinket 1;pool;wait 2",
            "[Cleansing Pool]\nIrradiant Pearl Chance (%) = 100\n", dir);
        string dump = File.ReadAllText(Path.Combine(dir, "ArtifactOfEgo_dump.txt"));

        Assert.StartsWith("ArtifactOfEgo diagnostic dump", dump);
        foreach (string line in new[]
        {
            "  0 Tier1", "Tier1 / Tier1Def  [Common]", "Tier2 / Tier2Def  [Uncommon]", "Tier3 / Tier3Def  [Legendary]",
            "Boss / BossDef  [Boss]", "Lunar / LunarDef  [Lunar]", "VoidTier1 / VoidTier1Def  [Void]", "VoidTier2 / VoidTier2Def  [Void]",
            "VoidTier3 / VoidTier3Def  [Void]", "VoidBoss / VoidBossDef  [Void]", "NoTier / none  [Untiered]",
            "DrizzlePlayerHelper", "Boolean TryTransformRandomItem(ItemIndex transformInto)",
            "-- Inventory::TryTransformRandomItem (code)", "call System.Void RoR2.Inventory::GiveItem",
            "== Cleansing Pool found in the current scene (1 of them)", "-- component RoR2.ShopTerminalBehavior",
        })
            Assert.Contains(line, dump);
        Assert.Contains("IRRADIANT Pearl gained (0 -> 1). Luck now: 0", output);
    }

    [Fact]
    public void Tooltip_AddsEachEnabledRuleOncePerLanguage()
    {
        // LunarSun is described in English, in French, then in English again. Each rule's sentence
        // must still appear exactly once, so switching languages must not append the text a second
        // time. With no NoKeep, the keep chance stays at its default, shown as 1%, and the Boss
        // stack setting brings in the 'more stacks' sentence.
        string[] lines = Host("desc LunarSun;lang fr;desc LunarSun;lang en;desc LunarSun;desc LunarTrinket",
            "[Tier Stacks]\nBoss = 2\n").Split('\n');
        string[] descriptions = Array.FindAll(lines, l => l.StartsWith("LunarSun"));

        Assert.Equal(3, descriptions.Length);
        // The second LunarSun line is the one printed after 'lang fr', so it carries the French
        // base text.
        Assert.StartsWith("LunarSun : la description", descriptions[1]);
        foreach (string description in descriptions)
        {
            Assert.Single(Regex.Matches(description, "scales with stack count"));
            Assert.Single(Regex.Matches(description, "more stacks"));
            Assert.Single(Regex.Matches(description, "Used and broken items"));
            Assert.Single(Regex.Matches(description, "<style=cIsUtility>1%</style> chance to <style=cIsUtility>keep the original item"));
        }
        // Contains on a string array needs an exact element, so the Beads line must hold its text
        // and nothing more.
        Assert.Contains("LunarTrinket: the item's description. <style=cIsUtility>Tempers</style> the ego.", lines);
    }

    [Fact]
    public void Tooltip_WithEveryRuleOffLeavesTheTextsAlone()
    {
        // Every rule is off here: keep chance 0, P = 0, used items off and the blacklist off. The
        // trailing newline in each expected line proves nothing was appended after the base text.
        string output = Host("desc LunarSun;desc LunarTrinket", NoKeep +
            "Conversion Scaling Exponent (P) = 0\nConvert Used And Broken Items = false\n[Beads Of Fealty]\nEnable Egocentrism Blacklist = false\n");
        Assert.Contains("LunarSun: the item's description.\n", output);
        Assert.Contains("LunarTrinket: the item's description.\n", output);
    }

    [Theory]
    [InlineData("", 3, 0)]                                                          // Beads keeps the key
    [InlineData("[Beads Of Fealty]\nExtra Blacklisted Items = Hoof , NoSuchItem\n", 3, 3)]
    [InlineData("[Beads Of Fealty]\nEnable Egocentrism Blacklist = false\n", 0, 0)]
    public void Blacklist_WithBeadsKeepsListedItems(string cfg, int keys, int hooves)
    {
        // The wait is long enough that every item left unprotected is taken, so each asserted
        // count is either all three or none.
        string output = Host("run;give LunarSun 10;give LunarTrinket 1;give TreasureCache 3;give Hoof 3;wait 60;inv",
            NoKeep + "Conversion Scaling Exponent (P) = 1\n" + cfg);
        Assert.Equal(keys, Count(output, "TreasureCache"));
        Assert.Equal(hooves, Count(output, "Hoof"));
        // ' Hoof ' still protects the Hooves despite the spaces around the comma. The unknown name
        // must log exactly one warning, and none appears when it is not listed.
        Assert.Equal(cfg.Contains("NoSuchItem") ? 1 : 0, Regex.Matches(output, "Warning.*'NoSuchItem'").Count);
    }

    [Fact]
    public void Blacklist_WithoutBeadsConvertsTheKey()
    {
        // Only the three keys can be taken, so LunarSun stops at 13, although conversions every 6
        // s would allow about five in 30 s.
        string output = Host("run;give LunarSun 10;give TreasureCache 3;wait 30;inv", NoKeep + "Conversion Scaling Exponent (P) = 1\n");
        Assert.Equal(0, Count(output, "TreasureCache"));
        Assert.Equal(13, Count(output, "LunarSun"));
    }

    [Theory]
    [InlineData("Keep Original Item Chance (%) = 100\n", "Hoof", 1, 2)]   // kept, and Egocentrism still grows
    [InlineData("", "Hoof", 0, 2)]
    [InlineData("", "ExtraLifeConsumed", 0, 2)]                             // used/broken items: on by default
    [InlineData("Convert Used And Broken Items = false\n", "ExtraLifeConsumed", 1, 1)]
    [InlineData("", "DrizzlePlayerHelper", 1, 1)]                           // hidden helpers never
    [InlineData("[Tier Stacks]\nLegendary = 3\n", "Behemoth", 0, 4)]
    public void Conversion_AppliesTheRules(string cfg, string item, int left, int egocentrism)
    {
        // At P = 0 one conversion lands in 61 s, so an untouched run ends with LunarSun at 2. A
        // Behemoth with Legendary = 3 adds three stacks instead (1 + 3 = 4).
        string output = Host("run;give LunarSun 1;give " + item + " 1;wait 61;inv", NoKeep + "Conversion Scaling Exponent (P) = 0\n" + cfg);
        Assert.Equal(left, Count(output, item));
        Assert.Equal(egocentrism, Count(output, "LunarSun"));
    }

    // Items kept by conversions at 1% over a seeded run of about 500 conversions.
    private static int KeptWithLuck(int luck)
    {
        string output = Host("seed 7;run;luck " + luck + ";give LunarSun 1000;give Hoof 1000;wait 30;inv",
            "[Egocentrism]\nConversion Scaling Exponent (P) = 1\n");
        // Each conversion adds one stack, so growth is the conversion count; the range check makes
        // sure enough ran for the rate to be measured.
        int conversions = Count(output, "LunarSun") - 1000;
        Assert.InRange(conversions, 300, 999);
        // Kept items are conversions minus Hooves taken. For example, 500 conversions with 505
        // Hooves left means 495 were taken and 5 were kept at the default 1% chance.
        return conversions - (1000 - Count(output, "Hoof"));
    }

    [Fact]
    public void Conversion_KeepRollUsesTheOwnersLuck()
    {
        int unlucky = KeptWithLuck(0), lucky = KeptWithLuck(10);
        Assert.InRange(unlucky, 0, 15);
        // About 1% of some 500 conversions is about 5 without luck. Luck 10 must keep at least
        // three times that plus 20.
        Assert.InRange(lucky, 3 * unlucky + 20, 999);
    }

    [Fact]
    public void Artifact_KeepsOneEgocentrismOnEachPlayer()
    {
        // Removing the only stack leaves one when the artifact is on, but zero when the same stack
        // was simply given without the artifact.
        Assert.Equal(1, Count(Host("artifact;run;remove LunarSun 1;inv"), "LunarSun"));
        Assert.Equal(0, Count(Host("run;give LunarSun 1;remove LunarSun 1;inv"), "LunarSun"));
    }

    [Fact]
    public void Artifact_SwitchedOffIsNotListed()
    {
        string output = Host("artifact;run;inv", "[Artifact]\nArtifact Of Ego Available = false\n");
        Assert.Contains("Artifact of Ego is switched off in the config, so it was not registered.", output);
        Assert.Contains("The lobby does not list the Artifact of Ego.", output);
        Assert.Equal(0, Count(output, "LunarSun"));
    }

    // Irradiant Pearls from 40 Cleansing Pools bought in a seeded run.
    private static int IrradiantPearls(string cfg, int luck) =>
        Count(Host("seed 3;run;luck " + luck + ";give LunarTrinket 40;" + string.Concat(Enumerable.Repeat("pool;", 40)) + "inv",
            "[Cleansing Pool]\n" + cfg), "ShinyPearl");

    [Fact]
    public void Pool_LuckRedoesThePearlPick()
    {
        // Pearl chance 100 turns all 40 Pearls Irradiant, and chance 0 gives none even with luck
        // 10, so luck only redoes a roll that could succeed.
        Assert.Equal(40, IrradiantPearls("Irradiant Pearl Chance (%) = 100\n", 0));
        Assert.Equal(0, IrradiantPearls("Irradiant Pearl Chance (%) = 0\n", 10));
        int unlucky = IrradiantPearls("", 0), lucky = IrradiantPearls("", 10);
        Assert.InRange(unlucky, 1, 16);
        Assert.InRange(lucky, 30, 40);
    }

    [Fact]
    public void Pool_SwitchedOffIgnoresLuck()
    {
        const string off = "Luck Affects Irradiant Pearl = false\nIrradiant Pearl Chance (%) = 100\n";
        // With the luck option off and the same seed, luck 0 and luck 10 must give the same number
        // of Irradiant Pearls.
        Assert.Equal(IrradiantPearls(off, 0), IrradiantPearls(off, 10));
        Assert.InRange(IrradiantPearls(off, 10), 1, 20);
    }
}

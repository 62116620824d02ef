/*
 * Each test instance gets its own empty temporary directory, made in the constructor and deleted
 * recursively in Dispose, and checks how Settings reads and writes the disabled list and the
 * roster there.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;
using Zennolia.CharacterDisabler;

public sealed class SettingsTests : IDisposable
{
    private readonly string dir = Path.Combine(Path.GetTempPath(), "disabler-" + Guid.NewGuid().ToString("N"));

    public SettingsTests() { Directory.CreateDirectory(dir); }
    public void Dispose() { Directory.Delete(dir, true); }

    [Fact]
    public void ReadDisabledTakesAMissingFileAsEmptyDropsBlankLinesAndIgnoresCase()
    {
        Assert.Empty(Settings.ReadDisabled(dir));
        // Trimming and case-insensitive matching fold " PlayerRogue " and "playerrogue" into one
        // entry and blank lines drop, so two remain.
        File.WriteAllLines(Path.Combine(dir, "disabled.txt"), new[] { " PlayerRogue ", "", "  ", "playerrogue", "PlayerConvict" });
        var read = Settings.ReadDisabled(dir);
        Assert.Equal(2, read.Count);
        Assert.Contains("PLAYERROGUE", read);
    }

    [Fact]
    public void SaveDisabledReplacesTheFileInSortedOrderLeavingNoTempFile()
    {
        File.WriteAllText(Path.Combine(dir, "disabled.txt"), "old");
        Settings.SaveDisabled(dir, new[] { "b", "C", "a" });
        // The expected order "a", "b", "C" is case-insensitive; ordinal order would put "C" first.
        Assert.Equal(new[] { "a", "b", "C" }, File.ReadAllLines(Path.Combine(dir, "disabled.txt")));
        // Only disabled.txt may remain, so any temporary file used while saving must be gone.
        Assert.Single(Directory.GetFiles(dir));
    }

    [Fact]
    public void RosterEscapesTextSkipsMalformedLinesAndReadsOnlyOneAsTrue()
    {
        string encoded = Settings.Encode(new CharacterRow { Id = "Mod\tX", Name = "A%B\nC", Kind = "Modded", Selectable = true });
        File.WriteAllLines(Path.Combine(dir, "roster.tsv"), new[] { encoded, "too\tfew", "P\tN\tK\ttrue\t1" });
        // The tab and newline survive encoding, the three-field line is skipped, and only "1"
        // reads as true, so "true" yields False.
        Assert.Equal(new[] { "Mod\tX|A%B\nC|Modded|True|False", "P|N|K|False|True" }, Settings.ReadRoster(dir).Select(HubTest.Line));
    }
}

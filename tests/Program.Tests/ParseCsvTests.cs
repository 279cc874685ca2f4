using Xunit;

namespace PCOptimizer.Tests;

/// <summary>
/// The rules Engine.ParseCsv rests on, beyond the cases the program's own self-test runs.
/// </summary>
public sealed class ParseCsvTests : IDisposable
{
    private readonly string folder = Path.Combine(Path.GetTempPath(), "pco-csv-" + Guid.NewGuid().ToString("N"));

    public ParseCsvTests() => Directory.CreateDirectory(folder);

    public void Dispose() => Directory.Delete(folder, true);

    private string Csv(params IEnumerable<string>[] parts)
    {
        var path = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".csv");
        File.WriteAllLines(path, parts.SelectMany(p => p));
        return path;
    }

    private static IEnumerable<string> Rows(string row, int count) => Enumerable.Repeat(row, count);

    [Fact]
    public void DelimiterAndDecimalFollowTheHeader()
    {
        // More semicolons than commas: the invariant decimal point still reads first.
        Assert.Equal(100, Engine.ParseCsv(Csv(new[] { "MsBetweenPresents;Application" }, Rows("10.0;a,b", 20))).AverageFps);
        // A comma file never tries the Turkish decimal: a quoted "10,5" is an invalid frame.
        var stats = Engine.ParseCsv(Csv(new[] { "MsBetweenPresents" }, Rows("10", 20), new[] { "\"10,5\"" }));
        Assert.Equal((20, 1), (stats.Samples, stats.Rejected));
        // A tie in delimiter counts picks the comma, so a semicolon row is one field.
        Assert.Throws<InvalidDataException>(() => Engine.ParseCsv(Csv(new[] { "MsBetweenPresents" }, Rows("10;5", 20))));
    }

    [Fact]
    public void InvalidRowsAreAllowedUpToFivePercent()
    {
        // 100 valid and 5 invalid (zero, negative, over 1000 ms, text): floor(105 × 0.05) = 5.
        var invalid = new[] { "0", "-1", "1001", "x", "Infinity" };
        var stats = Engine.ParseCsv(Csv(new[] { "MsBetweenPresents" }, Rows("10", 100), invalid));
        Assert.Equal((100, 5), (stats.Samples, stats.Rejected));
        Assert.Throws<InvalidDataException>(() => Engine.ParseCsv(Csv(new[] { "MsBetweenPresents" }, Rows("10", 100), invalid, new[] { "NaN" })));
        // Nine valid frames are too few, whatever else the file holds.
        Assert.Throws<InvalidDataException>(() => Engine.ParseCsv(Csv(new[] { "MsBetweenPresents" }, Rows("10", 9))));
    }

    [Fact]
    public void QuotedFieldsKeepDoubledQuotesAndRefuseBrokenOnes()
    {
        var stats = Engine.ParseCsv(Csv(new[] { "Application,MsBetweenPresents" }, Rows("\"my \"\"best\"\" game\" ,10", 20)));
        Assert.Equal("Application=my \"best\" game", stats.Group);
        Assert.Throws<InvalidDataException>(() => Engine.ParseCsv(Csv(new[] { "Application,MsBetweenPresents" }, Rows("\"a\"b,10", 20))));
        Assert.Throws<InvalidDataException>(() => Engine.ParseCsv(Csv(new[] { "Application,MsBetweenPresents" }, Rows("\"open,10", 20))));
    }

    [Fact]
    public void StreamsAreGroupedByTheirKeyColumns()
    {
        // Key columns join in header order; names differing only in case are one stream.
        var path = Csv(new[] { "ProcessID,Application,MsBetweenPresents" }, Rows("7,Game.exe,10", 10), Rows("7,GAME.EXE,20", 10), Rows("8,game.exe,10", 12));
        var groups = Assert.Throws<CsvGroupChoiceException>(() => Engine.ParseCsv(path)).Groups;
        Assert.Equal(new[] { ("ProcessID=7 | Application=Game.exe", 20), ("ProcessID=8 | Application=game.exe", 12) }, groups.Select(g => (g.Key, g.Valid)));
        Assert.Equal(66.67, Engine.ParseCsv(path, "processid=7 | application=game.exe").AverageFps);
        Assert.Throws<InvalidDataException>(() => Engine.ParseCsv(path, "ProcessID=9 | Application=game.exe"));
        // Without key columns the whole file is one unnamed stream; a 65th stream is refused.
        Assert.Equal(20, Engine.ParseCsv(Csv(new[] { "Frametime (ms),Other" }, Rows("10,x", 20))).Samples);
        Assert.Throws<InvalidDataException>(() => Engine.ParseCsv(Csv(new[] { "ProcessID,MsBetweenPresents" }, Enumerable.Range(0, 65).Select(i => i + ",10"))));
    }
}

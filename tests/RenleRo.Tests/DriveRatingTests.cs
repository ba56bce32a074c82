/*
 * Runs CDIParser and the drive evaluators against the DiskInfo.txt copied next to the test
 * binaries. The parser yields spec strings and SMART rows per disk. SSDEvaluator turns a health
 * percent into a level, and the rule-of-thumb and machine-learning evaluators turn SMART rows into
 * a level from rule or threshold text. Helpers build synthetic SMART rows and throwaway files so
 * evaluator cases need no real report. The last test writes the report where DiskInfoWatcher looks
 * and counts its callbacks.
 */
using RenleRo.Utilities;
using Xunit;
using SpecElements = RenleRo.Utilities.CDIParser.DiskInfoLines.SpecElements;

namespace RenleRo.Tests;

public class DriveRatingTests
{
    private static readonly string ReportPath = Path.Combine(AppContext.BaseDirectory, "DiskInfo.txt");

    /// <summary>
    /// Builds one SMART row per (id, raw) pair with 100, 100 and 0 fixed in the three middle
    /// positions, so only the ID and raw value differ; rule and model text refer to an ID such as
    /// "05" as [S05].
    /// </summary>
    private static List<CDIParser.SMARTEntry> Entries(params (string id, ulong raw)[] values) =>
        values.Select(value => new CDIParser.SMARTEntry(value.id, 100, 100, 0, value.raw)).ToList();

    /// <summary>
    /// Writes the text to a new temporary file and returns its path, so rule or threshold text can
    /// be handed to constructors that take a path.
    /// </summary>
    private static string TempFile(string text)
    {
        string path = Path.GetTempFileName();
        File.WriteAllText(path, text);
        return path;
    }

    // As MainWindow.DiagnoseDrives: SSD by health, HDD by the worse of the two evaluators, with the shipped rules
    [Fact]
    public void RatesEachDriveOfTheReport()
    {
        var report = new CDIParser(ReportPath, is_debug: true);
        var levels = new List<int>();
        for (int disk = 0; disk < report.DiskList.Count; disk++)
        {
            if (report.diskInfoLines.IsSSD(disk))
            {
                // Only the SSD branch converts HealthStatus to a number; for the HDD that field
                // reads "Caution", which Convert.ToInt32 would reject.
                levels.Add(new SSDEvaluator().Evaluate(Convert.ToInt32(report.diskInfoLines.ExtractSpecElement(disk, SpecElements.HealthStatus))));
                continue;
            }
            ulong temperature = Convert.ToUInt64(report.diskInfoLines.ExtractSpecElement(disk, SpecElements.Temperature));
            ulong hours = Convert.ToUInt64(report.diskInfoLines.ExtractSpecElement(disk, SpecElements.PowerOnHours));
            // A higher level is a worse rating (lower health gives a higher level in
            // SSDLevelFollowsHealthPercent), so Math.Max keeps the more pessimistic of the two
            // evaluators.
            levels.Add(Math.Max(new MachineLearningSMARTEvaluator("", "").Evaluate(report.SmartEntries4Disks[disk]),
                new RuleOfThumbSMARTEvaluator("").Evaluate(report.SmartEntries4Disks[disk], hours, temperature)));
        }

        // The SSD's health of 98 rates 1, like the 75 case in the health theory below.
        Assert.Equal(["Samsung SSD 870 EVO 500GB", "WDC WD10EZEX-08WN4A0"], report.DiskList);
        // HDD: 0x18 reallocated and 3 pending sectors
        Assert.Equal([1, 3], levels);
        // Checks that the combined text output also tags the HDD with its kind, not only the
        // parsed disk list.
        Assert.Contains("WDC WD10EZEX-08WN4A0 [HDD]", report.ParseAndOutput());
    }

    [Fact]
    public void ReadsSpecValuesAndSMARTRows()
    {
        // Spec values come back as strings taken from the report: a number for SSD health but the
        // word "Caution" for the HDD.
        var report = new CDIParser(ReportPath, is_debug: false);

        Assert.True(report.diskInfoLines.IsSSD(0));
        Assert.False(report.diskInfoLines.IsSSD(1));
        Assert.Equal("98", report.diskInfoLines.ExtractSpecElement(0, SpecElements.HealthStatus));
        Assert.Equal("Caution", report.diskInfoLines.ExtractSpecElement(1, SpecElements.HealthStatus));
        Assert.Equal("32", report.diskInfoLines.ExtractSpecElement(0, SpecElements.Temperature));
        Assert.Equal("31000", report.diskInfoLines.ExtractSpecElement(1, SpecElements.PowerOnHours));
        // Index 3 is the fourth SMART row of disk 1, and record equality compares every field; raw
        // 0x18 is 24.
        Assert.Equal(new CDIParser.SMARTEntry("05", 199, 199, 140, 0x18), report.SmartEntries4Disks[1][3]);
        Assert.Equal(7, report.SmartEntries4Disks[0].Count);
    }

    [Fact]
    public void MissingReportOrValueThrows()
    {
        // A missing report path fails in the constructor, before any parsing.
        Assert.Throws<FileNotFoundException>(() => new CDIParser(Path.Combine(AppContext.BaseDirectory, "none.txt"), false));

        // Builds a report with one disk, no SMART section, no PowerOnHours line and a temperature
        // of "--".
        string path = TempFile("----\n (01) Old Disk\n----\n  Model : Old Disk\n  Temperature : -- C\n");
        var report = new CDIParser(path, false);
        Assert.Empty(report.SmartEntries4Disks[0]);
        // An absent key and a present but non-numeric value fail differently: KeyNotFoundException
        // versus FormatException.
        Assert.Throws<KeyNotFoundException>(() => report.diskInfoLines.ExtractSpecElement(0, SpecElements.PowerOnHours));
        Assert.Throws<FormatException>(() => report.diskInfoLines.ExtractSpecElement(0, SpecElements.Temperature));
    }

    /// <summary>
    /// The pairs on either side of 75, 50, 25 and 10 show that each boundary value belongs to the
    /// better level: 75 gives 1 but 74 gives 2, and so on down to 10 giving 4 and 9 giving 5.
    /// </summary>
    [Theory]
    [InlineData(75, 1)]
    [InlineData(74, 2)]
    [InlineData(50, 2)]
    [InlineData(49, 3)]
    [InlineData(25, 3)]
    [InlineData(24, 4)]
    [InlineData(10, 4)]
    [InlineData(9, 5)]
    public void SSDLevelFollowsHealthPercent(int health, int level) => Assert.Equal(level, new SSDEvaluator().Evaluate(health));

    [Fact]
    public void RuleOfThumbGivesHighestTrueRule()
    {
        // Each rule line is level;expression, and a '#' line sits among them.
        var rules = new RuleOfThumbSMARTEvaluator(TempFile("# comment\n3;[S05] > 0\n5;[SC6] >= 10\n2;[PowerOnHours] >= 100 || [Temperature] >= 50\n"));

        // With only ID 09 present, 99 hours and 49 degrees, no rule holds, so the level falls back
        // to 1.
        Assert.Equal(1, rules.Evaluate(Entries(("09", 5)), 99, 49));
        Assert.Equal(2, rules.Evaluate(Entries(), 100, 0));
        // Rules 3 and 2 both hold here, and the result is 3 although rule 2 comes later, so the
        // highest level wins rather than the last match.
        Assert.Equal(3, rules.Evaluate(Entries(("05", 1)), 0, 50));
        Assert.Equal(5, rules.Evaluate(Entries(("05", 1), ("C6", 10)), 0, 0));
    }

    [Fact]
    public void MachineLearningLevelCountsReachedThresholds()
    {
        // The expression scales raw 05 by 1/100, and the level is 1 plus the number of thresholds
        // reached, equal counting as reached: 0.09 reaches none for 1, 0.1 reaches one for 2, 0.84
        // reaches three for 4, and 0.85 reaches all four for 5.
        var model = new MachineLearningSMARTEvaluator(TempFile("[S05] / 100"), TempFile("0.1\n0.3\n0.6\n0.85\n"));

        Assert.Equal(1, model.Evaluate(Entries(("05", 9))));
        Assert.Equal(2, model.Evaluate(Entries(("05", 10))));
        Assert.Equal(4, model.Evaluate(Entries(("05", 84))));
        Assert.Equal(5, model.Evaluate(Entries(("05", 85))));
        // With no 05 row at all the level is still 1.
        Assert.Equal(1, model.Evaluate(Entries()));
    }

    [Fact]
    public void WatcherPassesAWriteAndSkipsASecondWithinFiveSeconds()
    {
        int calls = 0;
        // Uses Interlocked because the callback runs on the watcher's thread while the test thread
        // reads the count.
        FileSystemEventHandler callback = (_, _) => Interlocked.Increment(ref calls);
        var watcher = new DiskInfoWatcher(in callback);
        // This is the report location the watcher is expected to observe, so writing there is what
        // fires it.
        string report = Path.Combine(Initializer.GetDDPExeDirPath(), "lib", "CrystalDiskInfo", "DiskInfo.txt");

        File.Copy(ReportPath, report, overwrite: true);
        // SpinUntil gives up after five seconds without throwing, and the next assert then fails
        // on a count of 0; a single callback is expected even if the copy raises more than one
        // file event.
        SpinWait.SpinUntil(() => calls > 0, TimeSpan.FromSeconds(5));
        Assert.Equal(1, calls);
        // A second write one second later must be suppressed, so the count stays at 1.
        File.AppendAllText(report, " ");
        Thread.Sleep(1000);
        Assert.Equal(1, calls);
        watcher.StopWatching();

        // Disposed, the watcher can no longer be switched back on as DiagnoseDrives does
        watcher.Dispose();
        Assert.Throws<ObjectDisposedException>(() => watcher.diskinfo_watcher.EnableRaisingEvents = true);
    }
}

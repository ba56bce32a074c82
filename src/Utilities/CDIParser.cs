/*
 * Runs CrystalDiskInfo and parses its text report in one pass. A numbered model line between two
 * dashed rule lines opens a new drive, and the SMART table rows and "label : value" lines after it
 * are filed under that drive. DiskList, SmartEntries4Disks and diskInfoLines.specs grow together,
 * so one index addresses the same drive in all three. ParseAndOutput then formats these lists for
 * display.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace RenleRo.Utilities;

// CrystalDiskInfo のレポート（DiskInfo.txt）を読み、ドライブごとの情報と S.M.A.R.T. 値に分ける
internal class CDIParser
{
    // ID は16進2桁、生の値は16進を数値に直したもの
    public record SMARTEntry(string Id, int Current, int Worst, int Threshold, ulong RawValue);

    internal static readonly string CDIDirPath = Path.Combine(Initializer.GetDDPExeDirPath(), "lib", "CrystalDiskInfo");
    /// <summary>
    /// Resolved against the app directory; RegisterTaskSchedule uses the same exe path for the
    /// scheduled task.
    /// </summary>
    internal static readonly string CDIExePath = Path.Combine(CDIDirPath, "DiskInfo64.exe");
    /// <summary>
    /// Example: " (01) DISK-A 500.1 GB" captures "DISK-A 500.1 GB".
    /// </summary>
    private static readonly Regex DiskHeaderRegex = new(@"^\s*\(\d+\)\s+(.+?)\s*$");
    /// <summary>
    /// The label is cut at the first " : ", so " Health Status : Good (98 %)" gives "Health Status"
    /// and "Good (98 %)", with trailing spaces dropped.
    /// </summary>
    private static readonly Regex SpecLineRegex = new(@"^\s*(.+?) : (.*?)\s*$");
    /// <summary>
    /// Example: "C2 _36 _36 __0 000000000024 Temperature" gives ID C2, values 36, 36 and 0, and raw
    /// 0x24 = 36; a space must follow the raw value.
    /// </summary>
    private static readonly Regex SMARTRowRegex = new(@"^([0-9A-F]{2}) ([\d_]{3}) ([\d_]{3}) ([\d_]{3}) ([0-9A-F]+) ");

    public readonly List<string> DiskList = [];
    public readonly List<List<SMARTEntry>> SmartEntries4Disks = [];
    public readonly DiskInfoLines diskInfoLines = new();
    private readonly bool is_debug;

    // CrystalDiskInfo を実行し、DiskInfo.txt を書き直させる
    public static void RunCDI()
    {
        using Process process = Process.Start(new ProcessStartInfo(CDIExePath, "/CopyExit") { UseShellExecute = true, WorkingDirectory = CDIDirPath })
            ?? throw new InvalidOperationException($"{CDIExePath} を起動できません");
        // Blocks until CrystalDiskInfo exits, so the report has been rewritten before a CDIParser
        // reads it.
        process.WaitForExit();
    }

    // path が "" の場合は exe の横の lib/CrystalDiskInfo/DiskInfo.txt を読む
    public CDIParser(string path, bool is_debug)
    {
        this.is_debug = is_debug;
        // ReadAllLines throws if the report does not exist.
        string[] lines = File.ReadAllLines(path == "" ? Path.Combine(CDIDirPath, "DiskInfo.txt") : path);
        for (int i = 0; i < lines.Length; i++)
        {
            // ドライブの節は罫線に挟まれた " (01) モデル名" の行で始まる
            Match header = DiskHeaderRegex.Match(lines[i]);
            // The rule lines above and below tell a drive header from other lines in parentheses;
            // the bounds checks keep the first and last lines from indexing outside the array.
            if (header.Success && i > 0 && IsRule(lines[i - 1]) && i + 1 < lines.Length && IsRule(lines[i + 1]))
            {
                DiskList.Add(header.Groups[1].Value);
                // Adding an empty list and dictionary keeps the three lists the same length even
                // when a drive has no rows.
                SmartEntries4Disks.Add([]);
                diskInfoLines.specs.Add([]);
                continue;
            }
            // Lines before the first drive header are ignored.
            if (DiskList.Count == 0) continue;

            // SMART rows are tried before spec lines.
            Match row = SMARTRowRegex.Match(lines[i]);
            if (row.Success)
            {
                // The raw value is hex turned into a ulong; more than 16 hex digits makes Convert
                // throw an OverflowException.
                SmartEntries4Disks[^1].Add(new SMARTEntry(row.Groups[1].Value, ParsePadded(row.Groups[2].Value),
                    ParsePadded(row.Groups[3].Value), ParsePadded(row.Groups[4].Value), Convert.ToUInt64(row.Groups[5].Value, 16)));
                continue;
            }
            Match spec = SpecLineRegex.Match(lines[i]);
            if (spec.Success)
            {
                // TryAdd keeps the first value when a label repeats within one drive.
                diskInfoLines.specs[^1].TryAdd(spec.Groups[1].Value, spec.Groups[2].Value);
            }
        }
    }

    /// <summary>
    /// Only non-empty lines made wholly of '-' count as rules.
    /// </summary>
    private static bool IsRule(string line) => line.Length > 0 && line.All(c => c == '-');

    // "_10" のような "_" 埋めの数値
    private static int ParsePadded(string value) => int.Parse(value.Replace('_', ' '));

    // デバッグ画面に出す内容
    public string ParseAndOutput()
    {
        var text = new StringBuilder();
        for (int diskIndex = 0; diskIndex < DiskList.Count; diskIndex++)
        {
            // Drives are numbered from 1 for display; a drive is shown as SSD if its Rotation Rate
            // mentions SSD, and otherwise as HDD, including when the line is absent.
            text.AppendLine($"({diskIndex + 1}) {DiskList[diskIndex]} [{(diskInfoLines.IsSSD(diskIndex) ? "SSD" : "HDD")}]");
            // Skip(1) leaves out Model, the first enum value, since the header line already shows
            // the drive name.
            foreach (DiskInfoLines.SpecElements element in Enum.GetValues<DiskInfoLines.SpecElements>().Skip(1))
            {
                string value;
                try
                {
                    value = diskInfoLines.ExtractSpecElement(diskIndex, element);
                }
                catch (Exception e) when (e is KeyNotFoundException or FormatException)
                {
                    // A missing label or a non-numeric value shows as "-" so that the remaining
                    // items are still listed.
                    value = "-";
                }
                text.AppendLine($"    {element}: {value}");
            }
            if (is_debug)
            {
                foreach (SMARTEntry entry in SmartEntries4Disks[diskIndex])
                {
                    // ID, then current, worst and threshold right-aligned to 3, then the raw value
                    // as 12 upper-case hex digits.
                    text.AppendLine($"    {entry.Id} {entry.Current,3} {entry.Worst,3} {entry.Threshold,3} {entry.RawValue:X12}");
                }
            }
            text.AppendLine();
        }
        return text.ToString();
    }

    /// <summary>
    /// Holds each drive's spec lines and turns them into display values.
    /// </summary>
    public class DiskInfoLines
    {
        public enum SpecElements
        {
            Model,
            HealthStatus,
            Temperature,
            PowerOnHours,
        }

        // ドライブごとの「項目名 : 値」
        internal readonly List<Dictionary<string, string>> specs = [];

        /// <summary>
        /// A drive whose specs have no Rotation Rate entry counts as HDD; an index past the last
        /// drive throws ArgumentOutOfRangeException.
        /// </summary>
        public bool IsSSD(int diskIndex) => specs[diskIndex].TryGetValue("Rotation Rate", out string rate) && rate.Contains("SSD");

        // Model はそのまま、HealthStatus は "Good (98 %)" の数値（数値がなければ語）、Temperature は摂氏、PowerOnHours は時間の数値
        public string ExtractSpecElement(int diskIndex, SpecElements element)
        {
            // Any element not named above, which here is PowerOnHours, falls to the label "Power
            // On Hours".
            string label = element switch
            {
                SpecElements.Model => "Model",
                SpecElements.HealthStatus => "Health Status",
                SpecElements.Temperature => "Temperature",
                _ => "Power On Hours",
            };
            if (!specs[diskIndex].TryGetValue(label, out string value))
            {
                throw new KeyNotFoundException($"ドライブ {diskIndex + 1} に {label} がありません");
            }
            // Model is returned as written, with no number taken out.
            if (element == SpecElements.Model) return value;

            // Examples: "Good (98 %)" gives "98", "35 C (95 F)" gives "35" and "1234 hours" gives
            // "1234".
            Match number = Regex.Match(value, element == SpecElements.HealthStatus ? @"\((\d+) %\)" : @"^(\d+)");
            if (number.Success) return number.Groups[1].Value;
            // A health status with no percentage, such as "Caution", returns its first word.
            if (element == SpecElements.HealthStatus) return value.Split(' ')[0];
            // Temperature or Power On Hours not starting with digits throws here, and
            // ParseAndOutput shows "-" for it.
            throw new FormatException($"ドライブ {diskIndex + 1} の {label} が数値ではありません: {value}");
        }
    }
}

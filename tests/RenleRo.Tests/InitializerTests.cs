/*
 * Checks state that Initializer keeps on disk or in the process. A user-info record is written to
 * XML and read back by a new Initializer, and a second MutexManager must detect the first. The
 * task-schedule interval is recovered from the task XML kept as the last backup in the app-data
 * folder. A backup without an interval, or no backup at all, must throw rather than yield a
 * default.
 */
using RenleRo.Utilities;
using Xunit;
using static RenleRo.Initializer.TaskSceduleManager;

namespace RenleRo.Tests;

public class InitializerTests
{
    private static readonly string TaskBackupPath = Path.Combine(Constant.AppDataPath, "RenleRo_CDI.xml");

    /// <summary>
    /// Reads the interval from the last-backup XML file rather than from the live scheduler.
    /// </summary>
    private static TaskScheduleConfig ReadBackInterval() =>
        new TaskScheduleXml(TaskTypes.RenleRo_CDI, TaskSources.LastBackup).GetScheduleConfigFromXml(TaskTypes.RenleRo_CDI);

    [Fact]
    public void SavedUserInfoReadsBack()
    {
        // Makes sure the app-data folder exists before the record is written.
        Directory.CreateDirectory(Constant.AppDataPath);
        new Initializer.UserInfo(dealername: "販売店", customerfirstname: "山田", customerlastname: "太郎", saleid: "12",
            customerid: "34", customeremail: "taro@example.com", activationdate: "2026/12/01", paymentdate: "2026/11/30").WriteToXml();

        Initializer.UserInfo loaded = new Initializer().LoadedUserInfo;

        Assert.Equal(("販売店", "山田", "太郎", "12", "34"), (loaded.DealerName, loaded.CustomerFirstName, loaded.CustomerLastName, loaded.SalerId, loaded.CustomerId));
        Assert.Equal(("taro@example.com", "2026/12/01", "2026/11/30"), (loaded.CustomerEmail, loaded.ActivationDate, loaded.PaymentDate));
    }

    [Fact]
    public void SecondInstanceSeesTheFirst()
    {
        var first = new Initializer.MutexManager();
        Assert.True(new Initializer.MutexManager().Exists_other_ddp);
        // Keeps the first instance reachable until after the check, so garbage collection cannot
        // end it early.
        GC.KeepAlive(first);
    }

    // schtasks does not run here: registration throws after the task XML is kept as the last backup
    [Theory]
    [InlineData(6, 6)]
    [InlineData(null, 1)]
    public void RegisteredIntervalReadsBack(int? intervalHour, int expected)
    {
        // Record.Exception swallows the expected failure so the read-back still runs; with a null
        // config the stored interval is 1.
        Record.Exception(() => RegisterTaskSchedule(true, intervalHour is int hours ? new TaskScheduleConfig(hours) : null));

        Assert.Equal(expected, ReadBackInterval().intervalHour);
    }

    [Fact]
    public void TaskBackupWithoutIntervalOrNoneThrows()
    {
        Directory.CreateDirectory(Constant.AppDataPath);
        // Writes a task document whose Triggers element is empty, so it carries no interval.
        File.WriteAllText(TaskBackupPath, "<Task xmlns=\"http://schemas.microsoft.com/windows/2004/02/mit/task\"><Triggers/></Task>");
        Assert.Throws<InvalidDataException>(() => ReadBackInterval());

        File.Delete(TaskBackupPath);
        Assert.Throws<FileNotFoundException>(() => ReadBackInterval());
    }
}

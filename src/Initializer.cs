/*
 * Decides at startup which mode the app runs in from the license code, the clock check, the
 * license end date and the saved user info. It also holds the helpers for these: a single-instance
 * mutex, a clock set-back check, user info kept as XML, cloud log sending and a scheduled task
 * that runs CrystalDiskInfo. The constructor loads UserInfo.xml if it is present.
 * DetermineInitialRunMode and IsLicenseExpired then read the end date from the encrypted registry,
 * and IsLicenseExpiredOnline first refreshes those registry values from the license API.
 * RegisterTaskSchedule writes the task XML to the app data folder before schtasks reads it, and
 * TaskScheduleXml later reads that same file back.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;
using NLog;
using RenleRo.Models;
using RenleRo.Models.Licenses;
using RenleRo.Utilities;

namespace RenleRo;

// 起動時の初期化と、実行モード・ライセンス・定期実行タスクの管理
public class Initializer
{
    private static readonly Logger logger = LogManager.GetCurrentClassLogger();
    /// <summary>
    /// Read by the constructor and overwritten by UserInfo.WriteToXml, so both agree on one file in
    /// the app data folder.
    /// </summary>
    private static readonly string UserInfoPath = Path.Combine(Constant.AppDataPath, "UserInfo.xml");

    /// <summary>
    /// DetermineInitialRunMode returns one of these, and the order of its checks decides which one
    /// wins when several apply.
    /// </summary>
    public enum RunMode
    {
        Normal,
        UserRegistration,
        LicenseInvalid,
        LicenseExpired,
        WatchSetBack,
    }

    /// <summary>
    /// Created in the constructor, so the named mutex is requested as soon as an Initializer
    /// exists.
    /// </summary>
    public readonly MutexManager mutexManager;
    public readonly SetBackDetector setBackDetector;
    /// <summary>
    /// Null when UserInfo.xml did not exist at construction; DetermineInitialRunMode treats null as
    /// not yet registered.
    /// </summary>
    public UserInfo LoadedUserInfo;

    public Initializer()
    {
        // Created first so the files read and written under the app data folder have a place;
        // CreateDirectory does nothing if the folder already exists.
        Directory.CreateDirectory(Constant.AppDataPath);
        mutexManager = new MutexManager();
        setBackDetector = new SetBackDetector();
        if (File.Exists(UserInfoPath))
        {
            using FileStream stream = File.OpenRead(UserInfoPath);
            // A malformed file makes XmlSerializer throw an InvalidOperationException out of the
            // constructor.
            LoadedUserInfo = (UserInfo)new XmlSerializer(typeof(UserInfo)).Deserialize(stream);
        }
    }

    /// <summary>
    /// Directory of the running app; the CrystalDiskInfo folder and the Resources files are found
    /// relative to it.
    /// </summary>
    public static string GetDDPExeDirPath() => AppContext.BaseDirectory;

    /// <summary>
    /// Checks in a fixed order and returns at the first match, so an invalid code hides a set-back
    /// clock, and a set-back clock hides an expired license. For example, a valid code, a correct
    /// clock, 3 days left and no UserInfo.xml give UserRegistration.
    /// </summary>
    public RunMode DetermineInitialRunMode()
    {
        string licenseCode = RegistryManager.ReadEncryptedValueForCurrentDevice(RegistryAppKey.LicenseCode);
        // A missing code, one that will not decrypt on this device, and one that is not 64 hex
        // digits all count as invalid.
        if (licenseCode == null || !LicenseKey.KeyFormatValid(in licenseCode)) return RunMode.LicenseInvalid;
        // Compares with the saved reference time; nothing in this method moves that reference
        // forward.
        if (setBackDetector.IsWallTimeSetBack(DateTime.Now)) return RunMode.WatchSetBack;
        if (IsLicenseExpired()) return RunMode.LicenseExpired;
        if (LoadedUserInfo == null) return RunMode.UserRegistration;
        return RunMode.Normal;
    }

    /// <summary>
    /// Only the registry end date counts; the fallback UserInfo just lets the instance method run
    /// when no user info was loaded. A missing or unreadable end date gives -1 and so counts as
    /// expired, while 0 (ending today) does not.
    /// </summary>
    public bool IsLicenseExpired() => (LoadedUserInfo ?? new UserInfo()).RemainingLicenseDays() < 0;

    // サーバのライセンス状態を保存してから期限切れかを返す。サーバに届かない、または拒否された場合は保存済みの状態で判定する
    public bool IsLicenseExpiredOnline()
    {
        try
        {
            // AccountID and LicenseCode are read decrypted, and either may be null and is sent as
            // null.
            ApiResult<LicenseStatusResponseModel>? status = AWSTransfer.LicenseStatus(new LicenseStatusRequestModel
            {
                email = RegistryManager.ReadEncryptedValueForCurrentDevice(RegistryAppKey.AccountID),
                license = RegistryManager.ReadEncryptedValueForCurrentDevice(RegistryAppKey.LicenseCode),
            });
            // Registry values are overwritten only when the call succeeded and carried an end
            // date; the nullable ints are stored with ToString, so a null one becomes an empty
            // string.
            if (status is { isSuccess: true, data.endDate: not null })
            {
                // Only the end date is stored encrypted, because RemainingLicenseDays reads it
                // back through the decrypting call.
                RegistryManager.WriteEncryptedValueForCurrentDevice(RegistryAppKey.EndDate, status.data.endDate);
                RegistryManager.WriteValue(RegistryAppKey.Plan, status.data.planId.ToString());
                RegistryManager.WriteValue(RegistryAppKey.CodeType, status.data.codeType.ToString());
                RegistryManager.WriteValue(RegistryAppKey.StatusCancelAutoCharge, status.data.statusCancelAutoCharge.ToString());
                RegistryManager.WriteValue(RegistryAppKey.ChargeStatus, status.data.chargeStatus.ToString());
            }
            else
            {
                // Covers both a reply with isSuccess false and a non-success HTTP status, for
                // which Post returns null.
                logger.Warn("ライセンス状態を取得できません: {0}", status?.message);
            }
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            // A timeout of the shared HttpClient surfaces as TaskCanceledException, so it lands
            // here as well.
            logger.Warn(e, "ライセンスサーバに接続できません");
        }
        return IsLicenseExpired();
    }

    // 二重起動の検出。名前付きミューテックスをプロセスの間保持する
    public class MutexManager
    {
        /// <summary>
        /// Kept in a field so the owned mutex stays referenced by this object.
        /// </summary>
        private readonly Mutex mutex;
        public readonly bool Exists_other_ddp;

        public MutexManager()
        {
            // With initiallyOwned true, this process owns the mutex only when the name is new; if
            // another process created it first, createdNew is false.
            mutex = new Mutex(true, "RenleRo_SingleInstance", out bool createdNew);
            Exists_other_ddp = !createdNew;
        }
    }

    // 時計の巻き戻しの検出
    public class SetBackDetector
    {
        /// <summary>
        /// True only when a reference time is stored, decrypts, parses, and now is earlier than it;
        /// with no reference, as on a first run, it returns false. RoundtripKind keeps the Kind
        /// written by the "o" format.
        /// </summary>
        public bool IsWallTimeSetBack(DateTime now)
        {
            string refTime = RegistryManager.ReadEncryptedValueForCurrentDevice(RegistryAppKey.SetBackRefTime);
            return refTime != null && DateTime.TryParse(refTime, null, System.Globalization.DateTimeStyles.RoundtripKind, out DateTime reference) && now < reference;
        }

        /// <summary>
        /// Callers must call this themselves to move the reference forward; the "o" round-trip
        /// format keeps full precision and the offset.
        /// </summary>
        public void UpdateAndSaveRefTime(DateTime now) => RegistryManager.WriteEncryptedValueForCurrentDevice(RegistryAppKey.SetBackRefTime, now.ToString("o"));
    }

    /// <summary>
    /// Serialized by XmlSerializer, which uses the public parameterless constructor and public
    /// get/set properties; the empty-string defaults stay when an element is absent from the XML.
    /// </summary>
    public class UserInfo
    {
        public string DealerName { get; set; } = "";
        public string CustomerFirstName { get; set; } = "";
        public string CustomerLastName { get; set; } = "";
        public string SalerId { get; set; } = "";
        public string CustomerId { get; set; } = "";
        public string CustomerEmail { get; set; } = "";
        public string ActivationDate { get; set; } = "";
        public string PaymentDate { get; set; } = "";

        public UserInfo() { }

        /// <summary>
        /// Arguments map to properties in order; saleid goes to SalerId.
        /// </summary>
        public UserInfo(string dealername, string customerfirstname, string customerlastname, string saleid, string customerid, string customeremail, string activationdate, string paymentdate)
        {
            DealerName = dealername;
            CustomerFirstName = customerfirstname;
            CustomerLastName = customerlastname;
            SalerId = saleid;
            CustomerId = customerid;
            CustomerEmail = customeremail;
            ActivationDate = activationdate;
            PaymentDate = paymentdate;
        }

        /// <summary>
        /// File.Create overwrites any existing file, and the next Initializer loads it as
        /// LoadedUserInfo.
        /// </summary>
        public void WriteToXml()
        {
            using FileStream stream = File.Create(UserInfoPath);
            new XmlSerializer(typeof(UserInfo)).Serialize(stream, this);
        }

        // 日本時間の今日からライセンス終了日までの日数。終了日がない場合は -1
        public int RemainingLicenseDays()
        {
            // Reads the encrypted registry end date, not any property of this object; TryParse
            // uses the current culture.
            string endDate = RegistryManager.ReadEncryptedValueForCurrentDevice(RegistryAppKey.EndDate);
            if (endDate == null || !DateTime.TryParse(endDate, out DateTime end)) return -1;
            // Both sides are cut to dates, so time of day does not matter: an end date 10 days
            // after today's Tokyo date gives 10, and the same date gives 0.
            return (end.Date - Device.GetTokyoDateTimeNow().Date).Days;
        }
    }

    public static class Logs
    {
        // ドライブのパネル作成中に呼ばれるので、送信は別スレッドで行い失敗しても例外を投げない
        public static void InsertLogToCloud(string message, UserInfo userInfo)
        {
            // Built before Task.Run so the timestamp records when the call was made; a null
            // userInfo sends null IDs.
            var request = new InsertLogRequestModel
            {
                salerId = userInfo?.SalerId,
                customerId = userInfo?.CustomerId,
                message = message,
                datetime = Device.GetTokyoDateTimeNow().ToString("yyyy-MM-dd HH:mm:ss"),
            };
            Task.Run(() =>
            {
                try
                {
                    // A null result (non-success HTTP status) or isSuccess false is logged as not
                    // accepted.
                    if (AWSTransfer.InsertLog(request)?.isSuccess != true) logger.Warn("ログが受け付けられませんでした: {0}", message);
                }
                catch (Exception e)
                {
                    logger.Warn(e, "ログを送信できません: {0}", message);
                }
            });
        }
    }

    /// <summary>
    /// Registers the CrystalDiskInfo task with schtasks from an XML file it writes, removes the
    /// task, and reads the interval back from that file.
    /// </summary>
    public static class TaskSceduleManager
    {
        /// <summary>
        /// The enum name serves as both the task name and the XML file name.
        /// </summary>
        public enum TaskTypes { RenleRo_CDI }
        public enum TaskSources { LastBackup }

        public class TaskScheduleConfig(int intervalHour)
        {
            public readonly int intervalHour = intervalHour;
        }

        /// <summary>
        /// The Task Scheduler XML namespace; every element is built in it, and
        /// GetScheduleConfigFromXml looks up Interval in it.
        /// </summary>
        private static readonly XNamespace TaskNamespace = "http://schemas.microsoft.com/windows/2004/02/mit/task";

        // 最後に登録したタスクの XML（schtasks にもこのファイルを渡す）
        private static string BackupPath(TaskTypes taskType) => Path.Combine(Constant.AppDataPath, taskType + ".xml");

        // CrystalDiskInfo を intervalHour 時間ごと（指定がなければ1時間ごと）に最上位の特権で実行するタスクを登録する
        public static void RegisterTaskSchedule(bool enabled, TaskScheduleConfig config = null)
        {
            XNamespace ns = TaskNamespace;
            // Interval is written as an xsd:duration, so 6 hours gives PT6H, and StartBoundary is
            // the local time of registration without an offset. enabled goes into
            // Settings/Enabled, so a disabled task is still registered.
            var task = new XDocument(new XElement(ns + "Task", new XAttribute("version", "1.2"),
                new XElement(ns + "Triggers", new XElement(ns + "TimeTrigger",
                    new XElement(ns + "Repetition", new XElement(ns + "Interval", XmlConvert.ToString(TimeSpan.FromHours(config?.intervalHour ?? 1)))),
                    new XElement(ns + "StartBoundary", DateTime.Now.ToString("s")),
                    new XElement(ns + "Enabled", "true"))),
                new XElement(ns + "Principals", new XElement(ns + "Principal", new XAttribute("id", "Author"),
                    new XElement(ns + "LogonType", "InteractiveToken"),
                    new XElement(ns + "RunLevel", "HighestAvailable"))),
                new XElement(ns + "Settings",
                    new XElement(ns + "DisallowStartIfOnBatteries", "false"),
                    new XElement(ns + "StopIfGoingOnBatteries", "false"),
                    new XElement(ns + "StartWhenAvailable", "true"),
                    new XElement(ns + "Enabled", XmlConvert.ToString(enabled))),
                new XElement(ns + "Actions", new XAttribute("Context", "Author"), new XElement(ns + "Exec",
                    new XElement(ns + "Command", CDIParser.CDIExePath),
                    new XElement(ns + "Arguments", "/CopyExit")))));

            // The folder must exist before StreamWriter creates the file.
            Directory.CreateDirectory(Constant.AppDataPath);
            string xmlPath = BackupPath(TaskTypes.RenleRo_CDI);
            // Written as UTF-16, which matches the encoding that XDocument.Save declares when it
            // writes through this writer.
            using (var writer = new StreamWriter(xmlPath, false, Encoding.Unicode))
            {
                task.Save(writer);
            }
            // /F replaces an existing task of the same name, so registering again changes the
            // interval in place; the path is quoted in case it contains spaces.
            RunSchTasks($"/Create /TN {TaskTypes.RenleRo_CDI} /XML \"{xmlPath}\" /F");
        }

        /// <summary>
        /// Goes through RunSchTasks, so a non-zero exit from schtasks throws.
        /// </summary>
        public static void RemoveTaskSchedule() => RunSchTasks($"/Delete /TN {TaskTypes.RenleRo_CDI} /F");

        // schtasks が失敗した場合はそのメッセージで例外を投げる
        private static void RunSchTasks(string arguments)
        {
            using Process schtasks = Process.Start(new ProcessStartInfo("schtasks", arguments)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            });
            // Both redirected streams are read to the end before WaitForExit, so the process is
            // not left waiting on full pipes.
            string output = schtasks.StandardOutput.ReadToEnd();
            string error = schtasks.StandardError.ReadToEnd();
            schtasks.WaitForExit();
            if (schtasks.ExitCode != 0)
            {
                // The exception text joins stderr and then stdout, trimmed.
                throw new InvalidOperationException((error + output).Trim());
            }
            logger.Info("schtasks {0}: {1}", arguments, output.Trim());
        }

        /// <summary>
        /// Reads back the XML that RegisterTaskSchedule last saved for a task type.
        /// </summary>
        public class TaskScheduleXml
        {
            private readonly XDocument xml;

            // LastBackup: 最後に登録したタスクの XML を読む。ない場合は例外
            public TaskScheduleXml(TaskTypes taskType, TaskSources source)
            {
                // XDocument.Load throws when the file is missing, which is the case before any
                // RegisterTaskSchedule call.
                xml = XDocument.Load(BackupPath(taskType));
            }

            public TaskScheduleConfig GetScheduleConfigFromXml(TaskTypes taskType)
            {
                // Takes the first Interval anywhere in the file, in the task namespace.
                XElement interval = xml.Descendants(TaskNamespace + "Interval").FirstOrDefault()
                    ?? throw new InvalidDataException($"{taskType} のタスクに実行間隔がありません");
                // TotalHours is cut to an int, so PT1H30M gives 1 and PT30M gives 0.
                return new TaskScheduleConfig((int)XmlConvert.ToTimeSpan(interval.Value).TotalHours);
            }
        }
    }
}

/*
 * Runs the main window of a tray-resident WPF app that rates drive health from SMART data and ties
 * its use to a device license. The constructor builds the Initializer, stops if another instance
 * holds the mutex, and starts two watchers. A file watcher calls ScheduledDiagnoseDrives when the
 * SMART report changes, and a 12-hour DispatcherTimer calls PeriodicalLicenseCheck. It then passes
 * the initial run mode to ChangeRunMode, which enables or disables the side menu, picks the
 * visible view and, in Normal mode, loads the dealer files and diagnoses the drives.
 * DiagnoseDrives builds one StatusNotifier per disk, and their text comes from SeverityToMessage,
 * which reads the static maxRatingScale and severityMessages that LoadSalerFiles or
 * LoadDefaultSalerInfo must set first. Activation goes through deviceLicensingCallBackAsync, which
 * leads to UserRegistration mode, and CheckAndSaveUserInfoInput completes it by saving the user
 * info and moving to Normal mode.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices.ComTypes;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Navigation;
using System.Windows.Threading;
using System.Windows.Markup;
using System.Windows.Media;
using System.Xml;
using H.NotifyIcon;
using Microsoft.Toolkit.Uwp.Notifications;
using NLog;
using RenleRo.Models;
using RenleRo.Models.Licenses;
using RenleRo.Utilities;
using NCalc;
using RenleRo.Views;
using System.Text.RegularExpressions;
using System.Windows.Media.Imaging;
using System.Globalization;
using System.Text.Json;
using strings = RenleRo.Resources.strings;

namespace RenleRo;

/// <summary>
/// MainWindow.xaml の相互作用ロジック
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Built first in the constructor, which closes the window if construction throws, so later
    /// members read it without a null check. It supplies the mutex check, the loaded user info, the
    /// run-mode decision and the clock set-back detector.
    /// </summary>
    private readonly Initializer init;
    /// <summary>
    /// Set by TerminateApplication and OnClosing. After ChangeRunMode the constructor reads it to
    /// skip creating the tray icon and showing the window when that call already closed the app,
    /// for example over a corrupted license key.
    /// </summary>
    private bool willClose = false;
    static private Logger logger = LogManager.GetCurrentClassLogger();
    /// <summary>
    /// Its callback may arrive on a non-UI thread, hence the Dispatcher check in
    /// ScheduledDiagnoseDrives. DiagnoseDrives and RunCDIBtnClick set
    /// diskinfo_watcher.EnableRaisingEvents back to true, and the error run modes call
    /// StopWatching.
    /// </summary>
    private readonly DiskInfoWatcher watcher;
    /// <summary>
    /// Calls PeriodicalLicenseCheck once per watchInterval for as long as the app runs.
    /// </summary>
    private readonly AppValidityWatcher appValidityWatcher;

    /// <summary>
    /// One panel per drive, stacked in DriveStatusArea: the drive model, a separator, the severity
    /// text in bold and an indicator image chosen by scale and severity.
    /// </summary>
    private class StatusNotifier : StackPanel
    {
        /// <summary>
        /// Only the Background of base_panel is copied; the panel's own children and margins are
        /// built here. The loaded user info is passed through only for the cloud log call.
        /// </summary>
        public StatusNotifier(in StackPanel base_panel, in string drive_name, in int severity, in int maxRatingScale, in Initializer.UserInfo loadeduserinfo)
        {
            Background = base_panel.Background;
            var drive_label = new TextBlock { Text = drive_name, Margin = new Thickness(24, 8, 8, 8) };
            this.Children.Add(drive_label);
            this.Children.Add(new Separator());
            var severity_label = new TextBlock
            {
                Text = MainWindow.SeverityToMessage(in severity),
                Margin = new Thickness(0, 16, 0, 0),
                FontSize = 14,
                FontFamily = new FontFamily("Yu Gothic"),
                HorizontalAlignment = HorizontalAlignment.Center,
                FontWeight = FontWeights.Bold
            };
            // Every severity except 1 is sent to the cloud log, including 0 (evaluation failed)
            // and 2 or 3, which the 3-level scale shows as healthy. Because a new StatusNotifier
            // is built on every diagnosis, the same drive is logged again on each run.
            if (severity != 1)
            {
                Initializer.Logs.InsertLogToCloud(severity_label.Text, loadeduserinfo);
            }
            this.Children.Add(severity_label);
            var severity_image = new System.Windows.Controls.Image();
            var bi = new BitmapImage(); // 初期化
            bi.BeginInit();
            // The folder follows the rating scale and the file follows the severity. For example,
            // scale 5 with severity 4 gives Resources/parts/max5/FP_indicator_lev4.png, and a
            // failed evaluation (severity 0) gives the lev0 image of the current scale.
            string svgPath = $"Resources/parts/max{maxRatingScale}/FP_indicator_lev{severity}.png";  //もともとはsvgファイル。現在はpng
            bi.UriSource = new Uri(svgPath, UriKind.Relative);
            bi.EndInit();
            severity_image.Source = bi;
            severity_image.Margin = new Thickness(0, 0, 0, 16);
            this.Children.Add(severity_image);
            // Outer spacing between neighbouring drive panels inside DriveStatusArea.
            Margin = new Thickness(16, 25, 16, 0);
        }
    }
    
    /// <summary>
    /// Each name must match a Grid named name+"View" in MainGrid and a Button named name+"Button"
    /// in SideMenuBar. ChangeView and ChangeViewBtn_Click build those names from the enum, so a
    /// member without both elements leads to a null cast result and a NullReferenceException.
    /// </summary>
    enum Views
    {
        FailurePrediction,
        Config,
        Debug,
        UserInfoInput,
        UserInfo,
        About
    }

    // サーバから提供される CSV ファイルから読み込まれる表示メッセージリスト
    // 劣化度 n のメッセージを messages[n-1] から読み出す
    private static List<string> severityMessages = null;
    /// <summary>
    /// Set to 3 or 5 only by LoadSalerFiles and LoadDefaultSalerInfo. It picks both the message
    /// mapping in SeverityToMessage and the image folder in StatusNotifier, so it must be set
    /// before DiagnoseDrives renders the drives.
    /// </summary>
    private static int maxRatingScale = 3; // 劣化度のマックススケール。初期値は3。
    /// <summary>
    /// First text line of every toast. It comes from the dealer's DiskNotify.txt or, when that file
    /// is blank or missing, from the default resource string.
    /// </summary>
    private static string diskNotifyContent = null;
    /// <summary>
    /// Stays null until LoadSalerFiles or LoadDefaultSalerInfo runs. Both toast builders pass it to
    /// Path.GetFullPath.
    /// </summary>
    private static string? logoFilePath = null;
    /// <summary>
    /// Hero image of drive-warning toasts; it follows the same loading rules as logoFilePath.
    /// </summary>
    private static string? popFilePath = null;
    /// <summary>
    /// 12 hours, used as the license check period of AppValidityWatcher.
    /// </summary>
    private static readonly TimeSpan watchInterval = new TimeSpan(12, 0, 0);

    private const int FirstNotifyShowThresholdLicenseMonths = 1; // ライセンス期限予告通知をライセンス終了日の「1ヶ月前」を指定 ※ 2024/12/31 -> 2024/11/30
    private const int SecondNotifyShowThresholdLicenseDays = 4; // ライセンス期限予告通知をライセンス終了日の「4日前」を指定 ※ 2024/12/31 -> 2024/12/27
    /// <summary>
    /// Drives rated at this level or above (4 or 5) are added to the toast text in DiagnoseDrives;
    /// lower levels only appear in the window.
    /// </summary>
    private const int NotifyShowThresholdSeverity = 4;
    /// <summary>
    /// Server error code compared with ApiResult.errorCode; it leads to the confirm-and-override
    /// path in deviceLicensingCallBackAsync.
    /// </summary>
    private const string ErrDeviceHasOtherPaymentCode = "L00009";
    /// <summary>
    /// Server error code that makes the license window switch to payment-code entry instead of
    /// showing an error.
    /// </summary>
    private const string ErrIsNotAccessCode = "E00027";


    /// <summary>
    /// A DispatcherTimer created on the UI thread, so its ticks run on the UI thread. The first
    /// tick comes one full interval after start, not at once.
    /// </summary>
    private class AppValidityWatcher
    {
        private readonly DispatcherTimer dispatcherTimer;
        public AppValidityWatcher(in EventHandler callbackMethod)
        {
            // Interval and handler are set and the timer starts within the constructor, so checks
            // begin as soon as the watcher exists.
            dispatcherTimer = new DispatcherTimer { Interval = watchInterval };
            dispatcherTimer.Tick += callbackMethod;
            dispatcherTimer.Start();
        }

        public void StopWatching() => dispatcherTimer.Stop();
    }

    // 「重要度」を「表示メッセージ」に変換（デフォルトメッセージ）
    static private string SeverityToMessage(in int severity)
    {
        // Scale 5 with at least five messages maps a severity straight to an index: severity 4
        // reads severityMessages[3], and severity 0 or below gives the invalid-status text. Scale
        // 3 uses only the first three entries: 1 to 3 share entry 0, 4 uses entry 1 and 5 uses
        // entry 2. If the list is null or too short for the scale, the built-in resource strings
        // are used. LoadSalerFiles never stores more than five messages.
        if (maxRatingScale == 5 && severityMessages != null && severityMessages.Count >= 5)
        {
            // メッセージリスト（severityMessages）が読み込まれている
            int index = severity - 1;
            return index < 0 ? strings.MainWindow.Msg_DeviceStatusInvalid : severityMessages[index];
        }
        else if (maxRatingScale == 3 && severityMessages != null && severityMessages.Count >= 3)
        {
            // 劣化度評価が3段階
            return severity switch
            {
                1 or 2 or 3 => severityMessages[0], // 健全（青）、正常（緑）、低危険度（白）
                4 => severityMessages[1], // 要注意（オレンジ）、中危険度（黄色）
                5 => severityMessages[2], // 危険（赤）、高危険度（赤）
                _ => strings.MainWindow.Msg_DeviceStatusInvalid,
            };
        }
        else
        {
            // メッセージリスト（severityMessages）が読み込まれていない
            return GetDefaultSeverityMessage(in severity);
        }
    }
    /// <summary>
    /// Resource-string fallback used when no dealer message list fits the scale. Any scale value
    /// other than 3 takes the five-level branch.
    /// </summary>
    static private string GetDefaultSeverityMessage(in int severity)
    {
        // ドライブ状態（１～５）
        if (maxRatingScale == 3)
        {
            // Three-level mapping: severities 1 to 3 all read as healthy, so only 4 and 5 differ
            // from the healthy message.
            return severity switch
            {
                1 or 2 or 3 => strings.MainWindow.Msg_DeviceStatusHealthy,   // 健全（青）、正常（緑）、低危険度（白）
                4 =>           strings.MainWindow.Msg_DeviceStatusSuspicious,// 要注意（オレンジ）、中危険度（黄色）
                5 =>           strings.MainWindow.Msg_DeviceStatusCritical,    // 危険（赤）、高危険度（赤）
                _ => strings.MainWindow.Msg_DeviceStatusInvalid,             // cannot happen
            };
        }
        else
        {
            // Five-level mapping: each severity from 1 to 5 has its own resource text, and 0 (a
            // failed evaluation) falls to the invalid text.
            return severity switch
            {
                1 => strings.MainWindow.Msg_DeviceStatus5_1,
                2 => strings.MainWindow.Msg_DeviceStatus5_2,
                3 => strings.MainWindow.Msg_DeviceStatus5_3,
                4 => strings.MainWindow.Msg_DeviceStatus5_4,
                5 => strings.MainWindow.Msg_DeviceStatus5_5,
                _ => strings.MainWindow.Msg_DeviceStatusInvalid,             // cannot happen
            };
        }
    }

    /// <summary>
    /// 実行モードがエラーだった場合にNG理由のメッセージボックスを表示
    /// </summary>
    /// <param name="mode"></param>
    static private void RunModeToErrorMessageBox(in Initializer.RunMode mode)
    {
        // Only WatchSetBack shows a dialog. The other listed modes show nothing here;
        // ChangeRunMode makes the tbActive activation link visible for the license error modes.
        switch (mode)
        {
            case Initializer.RunMode.Normal:
            case Initializer.RunMode.UserRegistration:
            case Initializer.RunMode.LicenseInvalid:
            case Initializer.RunMode.LicenseExpired:
                break;
            case Initializer.RunMode.WatchSetBack:
                MessageBox.Show(strings.MainWindow.Msg_RunMode_Message_WatchSetback, strings.MainWindow.Msg_RunMode_Title_WatchSetback, MessageBoxButton.OK, MessageBoxImage.Error);
                break;
        }
    }

    /// <summary>
    /// Each setup step that fails shows a message, calls TerminateApplication and returns at once.
    /// The readonly watchers after the failing step then stay null, which is why OnClosing uses
    /// null-conditional calls on them.
    /// </summary>
    public MainWindow()
    {
        {
            InitializeComponent();
            // Subscribed before anything that can fail, so clicks on toasts from earlier runs are
            // handled by this process.
            ToastNotificationManagerCompat.OnActivated += ToastNotificationManagerCompat_OnActivated;
        }

        try
        {
            // The Initializer loads stored user info and the license state. Any exception here
            // ends startup with an error dialog.
            init = new Initializer();
            // The help download is not awaited, so startup does not wait on the network, and any
            // exception it throws stays inside the discarded task.
            _ = DownloadHelpHTML();
        }
        catch (Exception e)
        {
            MessageBox.Show(
                $"PCディクスチェッカーを起動できませんでした\n{e.Message}",
                "RenleRo: 初期化エラー",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            TerminateApplication();
            return;
        }
        // Another running instance holds the mutex, so this one shows an error and closes before
        // creating watchers or the tray icon.
        if (init.mutexManager.Exists_other_ddp)
        {
            logger.Info("重複起動されました");
            MessageBox.Show(
                strings.MainWindow.Err_ExistsOtherDDP,
                strings.MainWindow.Err_ExistsOtherDDPTitle,
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            TerminateApplication();
            return;
        }

        InitializeComponent();
        // Keeps the window hidden while the run mode and its views are set up.
        HideMainWindow();

        try
        {
            // The watcher reruns the diagnosis whenever the SMART report file changes.
            watcher = new DiskInfoWatcher(ScheduledDiagnoseDrives);
        }
        catch (Exception e)
        {
            logger.Error(e, "ドライブ情報ファイルを監視できません");
            MessageBox.Show(
                "ドライブ情報ファイルを監視できません",
                "RenleRo: 初期化エラー",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            TerminateApplication();
            return;
        }

        try
        {
            // The timer's first license check comes 12 hours after startup; the startup check is
            // DetermineInitialRunMode below.
            appValidityWatcher = new AppValidityWatcher(PeriodicalLicenseCheck);
        }
        catch (Exception e)
        {
            logger.Error(e, "ライセンス状態の確認ができません");
            MessageBox.Show(
                "ライセンス状態の確認ができません",
                "RenleRo: 初期化エラー",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            TerminateApplication();
            return;
        }

        // The chosen mode drives the first screen, and ChangeRunMode may close the app, which
        // willClose then reports.
        Initializer.RunMode mode = init.DetermineInitialRunMode();
        logger.Info("起動時の実行モード:{0}", mode);
        ChangeRunMode(mode);
        if (!willClose)
        {
            // The tray icon is otherwise created on the window's first load, which /hidden never reaches.
            MyNotifyIcon.ForceCreate(false);
            // Started with "/hidden" as its first argument, the app lives only in the tray until
            // the user opens it.
            if(App.cmdargs.Count > 0 && App.cmdargs[0] == "/hidden")
            {
                HideMainWindow();
            }
            else
            {
                ShowMainWindow();
            }
            ShowInTaskbar = true;
            // Any mode other than Normal opens the modal activation dialog at once. When the
            // window is hidden it has no owner and is centred on the screen instead.
            if (mode != Initializer.RunMode.Normal)
            {
                new ActiveLicenseWindow(deviceLicensingCallBackAsync) { Owner = this.IsVisible ? this : null, WindowStartupLocation = this.IsVisible ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen }.ShowDialog();
            }
        }
    }
    /// <summary>
    /// Handles navigations inside the help view.
    /// </summary>
    private void CoreWebView2_NavigationStarting(object sender, Microsoft.Web.WebView2.Core.CoreWebView2NavigationStartingEventArgs e)
    {
        // HTMLファイルをCSSのstylesheet内のURLへのリクエスト、リンクをクリック時にもイベントが発生する。
        // http:// または https:// のURLのみProcessStartInfoで既定のブラウザに渡す
        if (Uri.TryCreate(e.Uri, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
        {
            // Cancelling keeps web pages out of the embedded view; they open in the default
            // browser instead. Navigations that are not http or https, such as the local help
            // file, go ahead in the view.
            e.Cancel = true;
            Process.Start(new ProcessStartInfo { FileName = e.Uri, UseShellExecute = true });
        }
    }
    /// <summary>
    /// The help page is stored in the app data folder as help.html. Its download key is the dealer
    /// id plus "/help.html", so saleId "12" gives "12/help.html". An explicit saleId wins over the
    /// stored user info, and with neither the method does nothing.
    /// </summary>
    private async Task DownloadHelpHTML(string? saleId = null)
    {

        // A reachability check runs first, so an offline start returns quietly and leaves any
        // existing help.html in place.
        if (!AWSTransfer.PingToHost("ap-northeast-1.console.aws.amazon.com", "https"))
        {
            return;
        }

        string key;
        if(saleId != null)
        {
            key = saleId + "/help.html";
        }
        else if(init != null && init.LoadedUserInfo != null)
        {
            key = init?.LoadedUserInfo?.SalerId + "/help.html";
        }
        else
        {
            return;
        }
        string help_path = Constant.AppDataPath + "/help.html";
        // The old copy is deleted before the download starts. Whenever no file ends up at that
        // path, ChangeView falls back to the bundled Resources/help.html.
        if (File.Exists(help_path))
        {
            File.Delete(help_path);
        }
        await AWSTransfer.DownloadFile("example-data-store", key, help_path);
        return;
    }

    // サーバサイドで行われるデバイスライセンス発行処理のコールバック関数
    private async void deviceLicensingCallBackAsync(object? sender, PaymentCodeRequestModel? e) {

        // 決済ペイロード作成
        
        ActiveLicenseRequestModel activeRequestPayload; 
        // sender must be the ActiveLicenseWindow, since every outcome is reported to it through
        // Dispatcher.Invoke. The server calls here are synchronous and block the calling thread.
        try {

            // Step one validates the payment code. A null result means no usable response and is
            // shown as a connection failure.
            ApiResult<PaymentCodeResponseModel>? pmRes = AWSTransfer.PaymentCode(e);
            if (pmRes == null)
            {

                Dispatcher.Invoke(() => { (sender as ActiveLicenseWindow).ShowError(strings.MainWindow.Msg_ConnectionFailed); });
                return;
            }
            if (!pmRes.isSuccess)
            {
                // The device already has another payment code. On Yes, the override call replaces
                // it and the flow continues with that result; on No, or if the override fails, the
                // server message is shown.
                if(pmRes.errorCode == ErrDeviceHasOtherPaymentCode)
                {
                    if (MessageBox.Show(strings.MainWindow.Msg_Confirm_Override_License, string.Empty, MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                    {
                        pmRes = AWSTransfer.PaymentCodeOverride(e);
                        if (pmRes == null)
                        {
                            Dispatcher.Invoke(() => { (sender as ActiveLicenseWindow).ShowError(null); });
                            return;
                        }
                        if (!pmRes.isSuccess)
                        {
                            Dispatcher.Invoke(() => { (sender as ActiveLicenseWindow).ShowError(pmRes.message); });
                            return;
                        }
                    }
                    else
                    {
                        Dispatcher.Invoke(() => { (sender as ActiveLicenseWindow).ShowError(pmRes.message); });
                        return;
                    }
                }
                else if(pmRes.errorCode == ErrIsNotAccessCode)
                {
                    // This code is not an error for the user: the dialog switches to payment-code
                    // entry and the flow stops.
                    Dispatcher.Invoke(() => { (sender as ActiveLicenseWindow).ChangeMode(ActiveMode.UsingPaymentCode); });
                    return;
                }
                else
                {
                    Dispatcher.Invoke(() => { (sender as ActiveLicenseWindow).ShowError(pmRes.message); });
                    return;
                }
            }
            // ライセンス鍵作成
            string licenseCode = LicenseKey.CreateDeviceLicenseCode(pmRes.data.customerEmail);
            // code and email come from the user's request, and license is the newly derived code.
            activeRequestPayload = new ActiveLicenseRequestModel
            {
                code = e.code,
                license = licenseCode,
                email = e.email
            };

            // 決済　
            ApiResult<ActiveLicenseResponseModel>? activeRes = AWSTransfer.ActiveLicense(activeRequestPayload);
            if (activeRes == null)
            {

                Dispatcher.Invoke(() => { (sender as ActiveLicenseWindow).ShowError(strings.MainWindow.Msg_ConnectionFailed); });
                return;
            }
            // On success, dealer files are downloaded and awaited first and the help page is
            // fetched in the background. Then the registration form is filled and the app moves to
            // UserRegistration.
            if (activeRes.isSuccess) {
                await AWSTransfer.DownloadSalerFiles(pmRes.data.salerId.ToString());
                _ = DownloadHelpHTML(pmRes.data.salerId.ToString());
                Dispatcher.Invoke(() => {
                    DealerName_Input.Text = pmRes.data.salerName;
                    UserFirstName_Input.Text = pmRes.data.customerLastName;
                    UserLastName_Input.Text = pmRes.data.customerFirstName;
                    // Empty ids show as empty text. CheckAndSaveUserInfoInput later copies these
                    // boxes into the saved UserInfo.
                    tbSalerId.Text = pmRes.data.salerId.HasValue ? pmRes.data.salerId.ToString() : "";
                    tbCustomerId.Text = pmRes.data.customerId.HasValue ? pmRes.data.customerId.ToString() : "";
                    tbCustomerEmail.Text = pmRes.data.customerEmail;
                    tbActivationDate.Text = activeRes.data.startDate;

                    //入金日が無い場合は、アクティベーション日を入金日とする
                    if (string.IsNullOrEmpty(pmRes.data.paymentDate) && !string.IsNullOrEmpty(activeRes.data.startDate))
                    {
                        tbPaymentDate.Text = activeRes.data.startDate;
                    }
                    else
                    {
                        tbPaymentDate.Text = pmRes.data.paymentDate;
                    }

                    // UserRegistration shows the input view with these prefilled fields. Normal
                    // mode is reached only after the user confirms through
                    // CheckAndSaveUserInfoInput.
                    ChangeRunMode(Initializer.RunMode.UserRegistration);
                    (sender as ActiveLicenseWindow).ChangeMode(ActiveMode.ActiveSuccess);
                }); 
                // Written after the UI update. These per-device encrypted values are what
                // ShowUserInfoOnUserInfoView, SaveLastTimeUsed and the expiry notice read later.
                RegistryManager.WriteEncryptedValueForCurrentDevice(RegistryAppKey.AccountID, pmRes.data.customerEmail);
                RegistryManager.WriteEncryptedValueForCurrentDevice(RegistryAppKey.LicenseCode, licenseCode);
                RegistryManager.WriteEncryptedValueForCurrentDevice(RegistryAppKey.StartDate, activeRes.data.startDate);
                RegistryManager.WriteEncryptedValueForCurrentDevice(RegistryAppKey.EndDate, activeRes.data.endDate);
                // 有効期限切れのお知らせ関連をクリア
                RegistryManager.WriteValue(RegistryAppKey.Plan, pmRes.data.planId.ToString());
                // Resetting the flag to "0" lets the one-month expiry notice in
                // ShowNotifyThresholdLicenseDays show once again for the new license term.
                RegistryManager.WriteValue(RegistryAppKey.ExpiryNoticeOneTime, "0");
            }
            else // error
            {
                Dispatcher.Invoke(() => { (sender as ActiveLicenseWindow).ShowError(activeRes.message); });
            }
        }
        // サーバとの通信でタイムアウト発生（引数 e が null でないときのみタイムアウト発生）
        catch (HttpRequestException)
        {
            // Request failures map to the connection-failed message; any other exception shows
            // ShowError(null).
            Dispatcher.Invoke(() => { (sender as ActiveLicenseWindow).ShowError(strings.MainWindow.Msg_ConnectionFailed); });
        }
        // エラー
        catch (Exception)
        {
            Dispatcher.Invoke(() => { (sender as ActiveLicenseWindow).ShowError(null); });
        }
    }

    /// <summary>
    /// Throws if the stored timestamp cannot be parsed or is not earlier than now, which treats a
    /// clock set back as an error. ChangeRunMode and PeriodicalLicenseCheck catch the exception and
    /// switch to WatchSetBack. The round-trip "o" format
    /// keeps the offset, so the next parse compares exact instants.
    /// </summary>
    private void SaveLastTimeUsed()
    {
        // Missing on first use, in which case only the current time is written.
        string? lastTimeUsedEnc = RegistryManager.ReadEncryptedValueForCurrentDevice(RegistryAppKey.LastTimeUsed);

        if (lastTimeUsedEnc != null)
        {
            // An unparsable value becomes MinValue and is treated like a set-back clock. The
            // comparison is in UTC, so a time-zone change alone does not trigger it. A stored
            // value equal to now also throws.
            DateTimeOffset LastTimeUsed = DateTimeOffset.TryParse(lastTimeUsedEnc, out DateTimeOffset dt) ? dt : DateTimeOffset.MinValue;
            if (LastTimeUsed == DateTimeOffset.MinValue ||
                LastTimeUsed.ToUniversalTime() >= DateTime.Now.ToUniversalTime())
            {
                throw new Exception(strings.Initializer.Msg_SystemDateTimeIsWrong);
            }
        }
        // Written only after the check passes. After a set-back the stored later time stays, and
        // every check fails until the clock passes it again.
        string now = DateTime.Now.ToString("o");
        RegistryManager.WriteEncryptedValueForCurrentDevice(RegistryAppKey.LastTimeUsed, now);
    }

    // 実行モードにより、起動時の画面と画面の有効化の状態を切り替え
    // 場合によりメッセージボックスを表示
    private void ChangeRunMode(in Initializer.RunMode mode)
    {
        // A central switch called at startup, after activation, after registration and from the
        // periodic check.
        logger.Info("実行モード {0} へ遷移", mode);
        switch (mode)
        {
            case Initializer.RunMode.Normal:
                // Dealer files load before DiagnoseDrives, so maxRatingScale, the messages and the
                // toast paths are set before any drive panel or toast is built.
                if (init.LoadedUserInfo != null)
                {
                    LoadSalerFiles(init.LoadedUserInfo.SalerId);
                } 
                SideMenuBar.IsEnabled = true;
                DiagnoseDrives();
                ShowUserInfoOnUserInfoView();
                ChangeView(Views.FailurePrediction);
                tbActive.Visibility = Visibility.Hidden;
                try
                {
                    // A set-back clock found here moves straight to WatchSetBack, which replaces
                    // the Normal screen with the About view.
                    SaveLastTimeUsed();
                }
                catch (Exception ex)
                {
                    logger.Warn(ex, "時計が戻されていることを検出");
                    ChangeRunMode(Initializer.RunMode.WatchSetBack);
                }
                break;
            case Initializer.RunMode.UserRegistration:
                SideMenuBar.IsEnabled = false;

                // With no argument this builds the key for the registration screen. KeyFormatValid
                // is checked first because the four Substring calls below need at least 64
                // characters.
                string licenseCode = LicenseKey.CreateDeviceLicenseCode();
                if (!LicenseKey.KeyFormatValid(in licenseCode))
                {
                    logger.Error("ライセンスキーファイルが破損しています: {0}", licenseCode);
                    MessageBox.Show(
                        "ライセンスキーファイルが破損しています",
                        "RenleRo:エラー",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error
                    );
                    // break leaves the switch after Close, and willClose then keeps the
                    // constructor from showing the window.
                    TerminateApplication();
                    break;
                }
                // The key is split into four 16-character boxes, characters 0–15, 16–31, 32–47 and
                // 48–63.
                LicensekeyInput_0.Text = licenseCode.Substring(0, 16);
                LicensekeyInput_16.Text = licenseCode.Substring(16, 16);
                LicensekeyInput_32.Text = licenseCode.Substring(32, 16);
                LicensekeyInput_48.Text = licenseCode.Substring(48, 16);
                ChangeView(Views.UserInfoInput);
                tbActive.Visibility = Visibility.Hidden;
                break;
            // The error modes disable the side menu and stop the drive watcher. Only the About
            // view and the tbActive activation link remain.
            case Initializer.RunMode.LicenseInvalid:
            case Initializer.RunMode.LicenseExpired:
            case Initializer.RunMode.WatchSetBack:
                SideMenuBar.IsEnabled = false;
                watcher.StopWatching();
                ChangeView(Views.About);
                RunModeToErrorMessageBox(in mode);
                tbActive.Visibility = Visibility.Visible;
                break;
        }
    }

    /// <summary>
    /// ライセンスの有効性を12時間間隔で行う処理
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void PeriodicalLicenseCheck(object sender, EventArgs e)
    {
        // Each tick runs, in this order: the expiry check, the set-back check, saving the
        // reference time, the last-used check and the expiry notice. Both mode changes can fire in
        // the same tick.
        logger.Info("【定期実行】ライセンス有効性の確認");
        if (init.IsLicenseExpired())
        {
            logger.Warn("ライセンスの失効を検出");
            ChangeRunMode(Initializer.RunMode.LicenseExpired);
        }
        if (init.setBackDetector.IsWallTimeSetBack(DateTime.Now))
        {
            logger.Warn("時計が戻されていることを検出");
            ChangeRunMode(Initializer.RunMode.WatchSetBack);
        }
        // The reference time is updated on every tick, even when a set-back was just found.
        init.setBackDetector.UpdateAndSaveRefTime(DateTime.Now);
        try
        {
            SaveLastTimeUsed();
        }
        catch (Exception ex)
        {
            logger.Warn(ex, "時計が戻されていることを検出");
            // The menu is enabled only in Normal mode, so a set-back already shown above is not shown twice.
            if (SideMenuBar.IsEnabled) ChangeRunMode(Initializer.RunMode.WatchSetBack);
            // Returning here skips the expiry notice when the clock looks wrong.
            return;
        }

        // ライセンス期限予告通知
        ShowNotifyThresholdLicenseDays();
    }

    // ライセンス期限予告通知
    private void ShowNotifyThresholdLicenseDays()
    {
        // No notice is possible without registered user info.
        if (init.LoadedUserInfo is null) return;

        // 無料ライセンスかつ自動更新OFFの場合、ライセンス終了通知は行わない
        object codeType = RegistryManager.ReadValue(RegistryAppKey.CodeType);
        object statusCancelAutoCharge = RegistryManager.ReadValue(RegistryAppKey.StatusCancelAutoCharge);
        if (codeType != null && codeType.ToString() == "0" &&
            statusCancelAutoCharge != null && statusCancelAutoCharge.ToString() == "0")
            return;

        // Used only in the log line when a notice is shown.
        int remainingDays = init.LoadedUserInfo.RemainingLicenseDays();

        // ライセンス期限予告通知を1度だけ表示するためのフラグ
        bool showNotifyOnFirstTime = false;

        // レジストリからプランIDを直接取得し、無料プランの場合は判定対象から外す
        object planVal = RegistryManager.ReadValue(RegistryAppKey.Plan);
        object notice = RegistryManager.ReadValue(RegistryAppKey.ExpiryNoticeOneTime);
        string endDateEncryptedVal = RegistryManager.ReadEncryptedValueForCurrentDevice(RegistryAppKey.EndDate);
        // With no stored end date, or one that cannot be parsed, no notice can be timed.
        if (endDateEncryptedVal is null || !DateTime.TryParse(endDateEncryptedVal, out DateTime endDatetime))
        {
            return;
        }

        // For a license ending on day D, the first window runs from D minus one month up to, but
        // not including, D minus 4 days. The second window runs from D minus 4 days up to D.
        DateTime endDate = endDatetime.AddMonths(-FirstNotifyShowThresholdLicenseMonths);       // 暗号化時にDateTimeに変換済みのためここでは1ヶ月前を設定
        DateTime threeDaysBeforeEndDate = endDatetime.AddDays(-SecondNotifyShowThresholdLicenseDays);// 有効期限切れ4日前の日時
        // The windows are judged on the Tokyo date, with the time of day dropped.
        DateTime nowDate = Device.GetTokyoDateTimeNow().Date;
        // The first notice shows at most once per license term, and only when the stored plan is
        // "1". Writing "1" to ExpiryNoticeOneTime blocks it until activation resets the flag.
        if (nowDate >= endDate && nowDate < threeDaysBeforeEndDate)
        {
            //有効期限切れ1ヶ月前の1度だけ表示
            if (notice is null || notice.ToString() == "0")
            {
                //無料プラン以外の場合常時判定対象
                if (planVal is not null && planVal.ToString() == "1")
                {
                    showNotifyOnFirstTime = true;
                    // 判定対象とするフラグを設定
                    RegistryManager.WriteValue(RegistryAppKey.ExpiryNoticeOneTime, "1");
                }
            }
        }
        // The second notice repeats once per calendar day. The day it was last shown is stored as
        // yyyyMMdd from local DateTime.Now, and a missing or unparsable value counts as not yet
        // shown.
        if (nowDate >= threeDaysBeforeEndDate && nowDate < endDatetime)
        {
            //有効期限切れ4日前
            object value = RegistryManager.ReadValue(RegistryAppKey.ExpiryNoticeDay);
            if (value is null ||
                !DateTime.TryParseExact(
                    value.ToString(),
                    "yyyyMMdd",
                    new CultureInfo("ja-JP"),
                    DateTimeStyles.None,
                    out DateTime expiryNoticeDayDateTime))
            {
                showNotifyOnFirstTime = true;
                RegistryManager.WriteValue(RegistryAppKey.ExpiryNoticeDay, DateTime.Now.ToString("yyyyMMdd"));
            }
            else if (expiryNoticeDayDateTime.Date != DateTime.Now.Date)
            {
                showNotifyOnFirstTime = true;
                RegistryManager.WriteValue(RegistryAppKey.ExpiryNoticeDay, DateTime.Now.ToString("yyyyMMdd"));
            }
        }

        // 通知表示
        if (showNotifyOnFirstTime)
        {
            // The toast has the dealer text, the logo and the deadline message, with no hero
            // image.
            string? thresholdMessage = this.GetThresholdMessage(endDatetime);
            logger.Info("ライセンスの有効期限まであと{0}日", remainingDays);

            new ToastContentBuilder()
                .AddText(diskNotifyContent)
                .AddAppLogoOverride(new Uri(Path.GetFullPath(logoFilePath)))
                .AddText(thresholdMessage)
                .Show();
        }
    }


    //終了日から表示メッセージを取得
    private string GetThresholdMessage(DateTime endDate)
    {
        // Remaining days are whole days between the end date and today's Tokyo date; an end date
        // 10 days ahead gives 10.
        DateTime nowDate = Device.GetTokyoDateTimeNow().Date;
        int remainingDays = (endDate.Date - nowDate.Date).Days;
        //チャージステータスで判定を変更
        object statusCharge = RegistryManager.ReadValue(RegistryAppKey.ChargeStatus);
        // ChargeStatus "0" selects the auto-renew message; any other value, or none, selects the
        // fixed-term message with only the day count.
        if (statusCharge != null && statusCharge.ToString() == "0")
        {
            // 自動更新の場合
            // 通知表示日
            DateTime dispDate = endDate.AddDays(-SecondNotifyShowThresholdLicenseDays + 1).Date;
            // 今日以前の場合は今日から1日後を設定
            if (dispDate <= nowDate)
            {
                dispDate = nowDate.AddDays(1);
            }
            // 次回課金予定日より先の日付の場合は次回課金予定日を取る
            if (dispDate >= endDate)
            {
                dispDate = endDate;
            }
            // メッセージ生成
            string dispDateStr = $"{dispDate.Year}年{dispDate.Month}月{dispDate.Day}日";
            // The remaining days and the Japanese-formatted date fill the two placeholders of the
            // resource string.
            return string.Format(strings.MainWindow.Msg_Threshold_Auto_Renew, remainingDays, dispDateStr);
        }
        else
        {
            return string.Format(strings.MainWindow.Msg_Threshold_Limited, remainingDays);
        }
    }


    private void ScheduledDiagnoseDrives(object sender, FileSystemEventArgs e)
    {
        // Invoke is synchronous, so the watcher's thread waits until the whole diagnosis has run
        // on the UI thread.
        if (!Dispatcher.CheckAccess())
        {
            // UIスレッドで動かすようにする
            Dispatcher.Invoke(new Action<object, FileSystemEventArgs>(ScheduledDiagnoseDrives), sender, e);
            return;
        }
        logger.Info("【定期実行】SMART情報ファイルの更新を検出");
        DiagnoseDrives();
    }

    private void DragTitleBar(object sender, MouseButtonEventArgs e)
    {
        DragMove();
    }

    /// <summary>
    /// Disposing the tray icon removes it from the notification area as the app exits; the drive
    /// info watcher is released with it.
    /// </summary>
    protected override void OnClosing(CancelEventArgs e)
    {
        logger.Info("実行終了");
        // Set before disposal, so code that checks willClose sees the app as closing.
        willClose = true;
        MyNotifyIcon?.Dispose(); // Dispose NotifyIcon (タスクトレイ上のアイコン)
        watcher?.Dispose();
        base.OnClosing(e);
    }

    /// <summary>
    /// isVisibleがTrueだとタスクバーから常駐していることが確認できないので、FalseでShow（Windows10から）
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void ShowMainWindow(object sender = null, EventArgs e = null)
    {
        // Show with a Normal state and Activate brings the window back from the tray. Toggling
        // Topmost on and off lifts it above other windows without pinning it there.
        Show();
        WindowState = WindowState.Normal;
        Activate();
        Topmost = true;
        Topmost = false;
    }

    private void HideMainWindow(object sender = null, RoutedEventArgs e = null)
    {
        // Hiding and minimizing together leave only the tray icon.
        Hide();
        WindowState = WindowState.Minimized;
    }

    /// <summary>
    /// Also used by the constructor before the watchers exist. Close then runs OnClosing, which
    /// disposes the tray icon again with a null-conditional call.
    /// </summary>
    private void TerminateApplication(object sender = null, EventArgs e = null)
    {
        willClose = true;
        MyNotifyIcon?.Dispose(); // Dispose NotifyIcon (タスクトレイ上のアイコン)
        Close();
    }

    private void ShowBalloon(string message)
    {
        // A custom balloon shown from the tray icon with a slide animation; CloseBalloon below
        // removes it.
        var mb = new Balloons.MyBalloon();
        mb.MessageTextBlock.Text = message;
        MyNotifyIcon.ShowCustomBalloon(mb, System.Windows.Controls.Primitives.PopupAnimation.Slide, null);
    }

    private void CloseBalloon()
    {
        MyNotifyIcon.CloseBalloon();
    }

    // プロトタイプより
    private void ShowNotify(object sender, RoutedEventArgs e)
    {
        // Button handler that sends a fixed "Test" text through the drive-warning toast.
        ShowNotify("Test");
    }

    private void DiagnoseDrivesBtnClick(object sender, RoutedEventArgs e)
    {
        DiagnoseDrives();
    }

    private void ScheduleEnable_Checked(object sender, RoutedEventArgs e)
    {
        // Registers the scheduled task with the value 2, the same constructor argument that
        // ConfigApply_Click fills with the interval hours from the combo box.
        Initializer.TaskSceduleManager.RegisterTaskSchedule(true, new Initializer.TaskSceduleManager.TaskScheduleConfig(2));
    }
    private void ScheduleEnable_Unchecked(object sender, RoutedEventArgs e) => Initializer.TaskSceduleManager.RemoveTaskSchedule();

    /// <summary>
    /// Used for drive warnings. Both image paths must be set by dealer loading beforehand, since
    /// they go through Path.GetFullPath.
    /// </summary>
    private void ShowNotify(in string notification_text)
    {
        logger.Info("トースト通知を生成: {0}", notification_text);
        new ToastContentBuilder()
            .AddText(diskNotifyContent)
            .AddAppLogoOverride(new Uri(Path.GetFullPath(logoFilePath)))
            .AddHeroImage(new Uri(Path.GetFullPath(popFilePath)))
            .AddText(notification_text)
            .Show();
    }

    private void ToastNotificationManagerCompat_OnActivated(ToastNotificationActivatedEventArgsCompat e)
    {
        if (!Dispatcher.CheckAccess())
        {
            // 通知のクリックは別スレッドで届くので、UIスレッドで動かすようにする
            Dispatcher.Invoke(() => ToastNotificationManagerCompat_OnActivated(e));
            return;
        }
        // The parsed arguments are not used below; a click only brings a main window forward.
        ToastArguments args = ToastArguments.Parse(e.Argument);
        // Reuses an open MainWindow if there is one, so a toast click never opens a second window
        // while one exists.
        var window = Application.Current.Windows.OfType<MainWindow>().FirstOrDefault();
        if (window != null)
        {
            window.Activate();
        }
        else
        {
            // メインウィンドウを開いていない場合は起動する
            window = new MainWindow();
            window.Show();
        }
    }
    private void RunCDIBtnClick(object sender, RoutedEventArgs e)
    {
        // This method does not call DiagnoseDrives itself. Re-enabling the watcher first lets the
        // update of the watched file trigger ScheduledDiagnoseDrives.
        if (watcher != null && !watcher.diskinfo_watcher.EnableRaisingEvents)
        {
            watcher.diskinfo_watcher.EnableRaisingEvents = true;
        }
        logger.Info("SMART情報の即時取得要求を検出");
        Cursor = Cursors.Wait;
        try
        {
            // Runs the SMART collector while the wait cursor shows; any failure is reported in a
            // dialog, and the cursor is restored in finally.
            CDIParser.RunCDI();
        }
        catch(Exception ex)
        {
            logger.Error(ex, "SMART情報の即時取得に失敗");
            MessageBox.Show(
                strings.MainWindow.Err_SMARTRetrievalFailed,
                strings.MainWindow.Err_SMARTRetrievalFailedTitle,
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        finally
        {
            Cursor = Cursors.Arrow;
        }
    }

    //SMART情報を解析し、ドライブの劣化度を取得
    private void DiagnoseDrives()
    {
        // CDIParserの実行は時間がかかるので待機状態に
        Cursor = Cursors.Wait;

        CDIParser CDIResult;
        try
        {
            // Re-arms the file watcher on every diagnosis, so later report changes keep triggering
            // it.
            if (watcher != null && !watcher.diskinfo_watcher.EnableRaisingEvents)
            {
                watcher.diskinfo_watcher.EnableRaisingEvents = true;
            }
            // Parsing failures end the diagnosis early with a dialog; the cursor is reset by hand
            // because this path returns before the end of the method.
            CDIResult = new CDIParser("", is_debug: true);
        }
        catch (Exception ex)
        {
            logger.Error(ex, "SMART情報のパースに失敗");
            MessageBox.Show(
                    "ドライブの状態を評価できません",
                    "DDP エラー",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            Cursor = Cursors.Arrow;
            return;
        }
        // The raw parsed text is shown as is in SMARTText.
        string CDIResTexts = CDIResult.ParseAndOutput();
        SMARTText.Text = CDIResTexts;

        try
        {
            // Shows when the SMART report file under the executable's lib folder was last written,
            // or "-" if that cannot be read.
            LastUpdateDate.Text = File.GetLastWriteTime(Path.Combine(Initializer.GetDDPExeDirPath(), "lib", "CrystalDiskInfo", "DiskInfo.txt")).ToString("F");
        }
        catch (Exception e)
        {
            logger.Warn(e, "SMART情報ファイルの更新日時が取得不可");
            LastUpdateDate.Text = "-";
        }

        // The old panels must be removed before new StatusNotifiers are added, or each run would
        // append a second set.
        DriveStatusArea.Children.Clear();
        string notification = string.Empty; // 通知する情報を溜めておく。

        // Each disk in the parsed list gets a severity and one panel, in list order.
        for (int diskIndex = 0; diskIndex < CDIResult.DiskList.Count; diskIndex++)
        {
            // The DriveStatus template is saved to XAML and read back to get a fresh copy for each
            // drive, because a WPF element can have only one parent.
            XmlReader xrd = XmlReader.Create(new StringReader(XamlWriter.Save(DriveStatus)));
            int DandActionLevel;
            StackPanel targetWindow;
            try
            {
                // SSDs are rated only from their reported health status.
                if (CDIResult.diskInfoLines.IsSSD(diskIndex))
                {
                    // SSDはヘルスステータスで判定する
                    SSDEvaluator SSDEvaluator = new SSDEvaluator();
                    int SSDHealthState = Convert.ToInt32(CDIResult.diskInfoLines.ExtractSpecElement(diskIndex, CDIParser.DiskInfoLines.SpecElements.HealthStatus));
                    DandActionLevel = SSDEvaluator.Evaluate(SSDHealthState);
                }
                else
                {
                    // Other drives get the larger of two ratings: a learned model over the SMART
                    // entries and a rule-based check that also uses power-on hours and
                    // temperature.
                    var SMARTEntries = CDIResult.SmartEntries4Disks[diskIndex];
                    MachineLearningSMARTEvaluator MachineLearningSMARTEvaluator = new MachineLearningSMARTEvaluator(
                        "", ""
                    );

                    RuleOfThumbSMARTEvaluator RuleOfThumbSMARTEvaluator = new RuleOfThumbSMARTEvaluator("");
                    // If temperature or hours cannot be read they stay 0, and the rule-based check
                    // still runs.
                    ulong DriveTemperature = 0;
                    ulong DrivePowerOnHours = 0;
                    try
                    {

                        DriveTemperature = Convert.ToUInt64(CDIResult.diskInfoLines.ExtractSpecElement(diskIndex, CDIParser.DiskInfoLines.SpecElements.Temperature));
                        DrivePowerOnHours = Convert.ToUInt64(CDIResult.diskInfoLines.ExtractSpecElement(diskIndex, CDIParser.DiskInfoLines.SpecElements.PowerOnHours));
                    }
                    catch (Exception ex)
                    {
                        logger.Warn(ex, "温度または使用時間が正しく取得されませんでした");
                    }

                    DandActionLevel = Math.Max(
                        MachineLearningSMARTEvaluator.Evaluate(SMARTEntries),
                        RuleOfThumbSMARTEvaluator.Evaluate(SMARTEntries, DrivePowerOnHours, DriveTemperature)
                    );
                }
            }
            catch
            {
                // Any evaluation error rates the drive 0, which shows the invalid text and the
                // lev0 image and never triggers a toast.
                logger.Error("ドライブ故障危険度評価モジュールでエラー発生");
                DandActionLevel = 0;
            }

            // Flagged drives gather into one text, one "Model : message" line each, so one toast
            // covers every flagged drive.
            if (DandActionLevel >= NotifyShowThresholdSeverity)
            {
                notification += CDIResult.diskInfoLines.ExtractSpecElement(diskIndex, CDIParser.DiskInfoLines.SpecElements.Model)
                                + " : " + SeverityToMessage(in DandActionLevel) + "\r\n";
            }

            targetWindow = (StackPanel)XamlReader.Load(xrd);
            string driveName = CDIResult.diskInfoLines.ExtractSpecElement(diskIndex, CDIParser.DiskInfoLines.SpecElements.Model);
            // StatusNotifier を生成する前に DriveStatusArea.Children.Clear() しておくこと
            var sn = new StatusNotifier(
                in targetWindow,
                in driveName,
                in DandActionLevel,
                in maxRatingScale,
                in init.LoadedUserInfo);
            DriveStatusArea.Children.Add(sn);
        }

        // 通知エリア
        if (notification != string.Empty)
        {
            // A single toast covers all drives rated at least NotifyShowThresholdSeverity in this
            // run.
            ShowNotify(in notification);
        }

        Cursor = Cursors.Arrow;
    }

    /// <summary>
    /// async void, so callers do not wait for the help view to load. Every enum member is visited:
    /// the target is shown with the active template and all others are collapsed with the inactive
    /// one.
    /// </summary>
    private async void ChangeView(Views destinationView)
    {
        foreach (string view_name in Enum.GetNames(typeof(Views)))
        {
            // 対象の画面の場合の処理
            if (view_name == destinationView.ToString())
            {
                // Opening About points the web view at the downloaded help.html when it exists,
                // otherwise at the bundled copy under the working directory.
                if (destinationView == Views.About)
                {
                    string helpFilePath = Path.Combine(Constant.AppDataPath, "help.html");
                    if (File.Exists(helpFilePath))
                    {
                        // download file
                        helpWebView.Source = new Uri(helpFilePath);
                        // About is the last enum member, so every other view is already collapsed
                        // when this await yields.
                        await helpWebView.EnsureCoreWebView2Async();
                    }
                    else
                    {
                        //　default file
                        helpWebView.Source = new Uri(System.Environment.CurrentDirectory + "/Resources/help.html");
                        await helpWebView.EnsureCoreWebView2Async();
                    }
                }
                //引数Viewを表示し、そのビューに対応したボタンをハイライトする
                ((Grid)MainGrid.FindName(view_name + "View")).Visibility = Visibility.Visible;
                ((Button)SideMenuBar.FindName(view_name + "Button")).Template = FindResource("ActiveMenuButtonTemplate") as ControlTemplate;
            }
            //対象以外の場合の処理
            else
            {
                ((Grid)MainGrid.FindName(view_name + "View")).Visibility = Visibility.Collapsed;
                ((Button)SideMenuBar.FindName(view_name + "Button")).Template = FindResource("InActiveMenuButtonTemplate") as ControlTemplate;
            }
        }
    }

    // nameがxxxButtonとxxxViewで統一されている
    private void ChangeViewBtn_Click(object sender, RoutedEventArgs e)
    {
        // A button named "ConfigButton" becomes "Config" and so Views.Config. Enum.Parse throws
        // for a name that does not match a member.
        if (e.Source is Button button)
        {
            Views next_view = (Views)Enum.Parse(typeof(Views), button.Name.Replace("Button", ""));
            ChangeView(next_view);
        }
    }

    /// <summary>
    /// Runs only after activation. It validates the form, registers the scheduled task, saves the
    /// user info and only then enters Normal mode; each failure stops the chain, and a save failure
    /// closes the app.
    /// </summary>
    private void CheckAndSaveUserInfoInput(object sender, RoutedEventArgs e)
    {
        // DealerNameが空だった場合（スペースのみ含む場合を含む）
        if (DealerName_Input.Text.Trim() == "")
        {
            // The dealer name must hold more than spaces; both customer name boxes are checked
            // next in the same way.
            MessageBox.Show(
                strings.MainWindow.Msg_UserInfo_InputFinished_MissingDealerName,
                strings.MainWindow.Msg_UserInfo_InputFinished_MissingContent,
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }
        // お客様の名前が空だった場合
        if (UserLastName_Input.Text.Trim() == "" || UserFirstName_Input.Text.Trim() == "")
        {
            MessageBox.Show(
                strings.MainWindow.Msg_UserInfo_InputFinished_MissingUserName,
                strings.MainWindow.Msg_UserInfo_InputFinished_MissingContent,
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        // タスクシーケンス設定
        try
        {
            // Failure here returns without saving, so the user stays on the input view and can try
            // again.
            Initializer.TaskSceduleManager.RegisterTaskSchedule(true);
        }
        catch (Exception ex)
        {
            logger.Error(ex, "初回のタスク設定に失敗");
            MessageBox.Show(
                strings.MainWindow.Msg_UserInfo_InputFinished_FailToRunSchTasks + ex.Message,
                strings.MainWindow.Msg_UserInfo_InputFinished_FailToRunSchTasksTitle,
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            return;
        }

        // The null-coalescing only matters for the id and email boxes; the activation and payment
        // dates go in as shown.
        init.LoadedUserInfo = new Initializer.UserInfo(
            dealername: DealerName_Input.Text,
            customerfirstname: UserFirstName_Input.Text,
            customerlastname: UserLastName_Input.Text,
            saleid: tbSalerId.Text ?? "",
            customerid: tbCustomerId.Text ?? "",
            customeremail: tbCustomerEmail.Text ?? "",
            activationdate: tbActivationDate.Text,
            paymentdate: tbPaymentDate.Text
        );
        // 書き込み
        try
        {
            init.LoadedUserInfo.WriteToXml();
        }
        catch (Exception ex)
        {
            logger.Error(ex, "ユーザー情報の保存に失敗");
            MessageBox.Show(
                "ユーザー情報の記録に失敗しました。",
                "DDP エラー",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            TerminateApplication();
            return;
        }
        logger.Info("ユーザー情報の登録完了");
        init.IsLicenseExpiredOnline();
        // Normal mode loads dealer files, diagnoses the drives and records the last-used time.
        ChangeRunMode(Initializer.RunMode.Normal);
    }


    private void ShowUserInfoOnUserInfoView()
    {
        // An empty UserInfo stands in when nothing is registered, so the view fills without null
        // checks.
        var userInfo = init.LoadedUserInfo != null ? init.LoadedUserInfo : new Initializer.UserInfo();

        //レジストリからライセンスコードを取得
        string licenseCode = RegistryManager.ReadEncryptedValueForCurrentDevice(RegistryAppKey.LicenseCode);
        // The stored key fills four 16-character boxes like the input view, so it needs at least
        // 64 characters.
        if (licenseCode != null)
        {
            Licensekey_View_0.Text = licenseCode.Substring(0, 16);
            Licensekey_View_16.Text = licenseCode.Substring(16, 16);
            Licensekey_View_32.Text = licenseCode.Substring(32, 16);
            Licensekey_View_48.Text = licenseCode.Substring(48, 16);
        }
        DealerName_View.Text = userInfo.DealerName;
        UserName_View.Text = userInfo.CustomerFirstName + " " + userInfo.CustomerLastName;
        // Dates that cannot be parsed leave the previous text in place.
        if (DateTime.TryParse(userInfo.ActivationDate, out DateTime dateActivationDate))
        {
            DDPActivationDate_View.Text = dateActivationDate.ToString("yyyy年MM月dd日 HH:mm:ss");
        }
        if (DateTime.TryParse(userInfo.PaymentDate, out DateTime datePaymentDate))
        {
            PaymentDate.Text = datePaymentDate.ToString("yyyy年MM月dd日 HH:mm:ss");
        }
        // 無料ライセンスかつ自動更新OFFかつの場合、有効期限欄を-にする
        object codeType = RegistryManager.ReadValue(RegistryAppKey.CodeType);
        object statusCancelAutoCharge = RegistryManager.ReadValue(RegistryAppKey.StatusCancelAutoCharge);
        // A free license with auto-renew off shows a dash instead of a day count, matching the
        // rule that suppresses expiry notices.
        if (codeType != null && codeType.ToString() == "0" &&
            statusCancelAutoCharge != null && statusCancelAutoCharge.ToString() == "0")
        {
            RemainingLicenseDays_View.Text = "ー";
        }
        else
        {
            int remainingDays = userInfo.RemainingLicenseDays();
            // Zero still shows as "0日"; only negative values show the expired text.
            RemainingLicenseDays_View.Text = remainingDays >= 0 ? remainingDays.ToString() + "日" : "ライセンスは期限切れです";
        }
    }

    // ボタンに載せるとマウスポインタが[指]になる
    // 本当はStyle.TriggerでButtonのCursorプロパティを変更したかったが元がButtonTemplateであり変更できなかったのでコードベースで実装
    private void ChangeMousePointerToHand(object sender, MouseEventArgs e)
    {
        Cursor = Cursors.Hand;
    }
    private void ChangeMousePointerToArrow(object sender, MouseEventArgs e)
    {
        Cursor = Cursors.Arrow;
    }

    private void ConfigApply_Click(object sender, RoutedEventArgs e)
    {
        logger.Info("設定の変更要求を確認");
        // タスクを登録・更新
        int IntervalHour = Convert.ToInt32(SMARTIntervalComboBox.Text);
        Initializer.TaskSceduleManager.TaskScheduleConfig taskScheduleConfig = new(IntervalHour);
        try
        {
            Cursor = Cursors.Wait;
            Initializer.TaskSceduleManager.RegisterTaskSchedule(true, taskScheduleConfig);
        }
        catch (Exception ex)
        {
            logger.Error(ex, "設定の保存に失敗");
            MessageBox.Show(
                strings.MainWindow.Msg_UserInfo_InputFinished_FailToRunSchTasks + ex.Message,
                strings.MainWindow.Msg_UserInfo_InputFinished_FailToRunSchTasksTitle,
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        finally
        {
            Cursor = Cursors.Arrow;
        }
    }

    /// <summary>
    /// Loads the saved interval only while the box is visible, so the later hidden state cannot
    /// overwrite the choice.
    /// </summary>
    private void SMARTIntervalComboBox_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // コンボボックスが見える時に読み込みを行う
        // ないとコンボボックスが見えないときに1で上書きされる（_Initialized時はIsVisible=false）
        if (((ComboBox)sender).Visibility == Visibility.Visible)
        {
            // "1" remains when the task backup XML cannot be read.
            string SMARTIntervalHour = "1";

            try
            {
                var taskScheduleCon = new Initializer.TaskSceduleManager.TaskScheduleXml(
                    Initializer.TaskSceduleManager.TaskTypes.RenleRo_CDI,
                    Initializer.TaskSceduleManager.TaskSources.LastBackup);
                var ss = taskScheduleCon.GetScheduleConfigFromXml(Initializer.TaskSceduleManager.TaskTypes.RenleRo_CDI);
                SMARTIntervalHour = ss.intervalHour.ToString();
            }
            catch
            {
                logger.Warn("タスク情報の読み込みに失敗");
            }
            ((ComboBox)sender).Text = SMARTIntervalHour;
        }
    }

    // URLの遷移
    private void RequestNavigateEventHandler(object sender, RequestNavigateEventArgs e)
    {
        // Opens the link in the default browser, and marking the event handled keeps WPF from also
        // navigating.
        Process.Start(new ProcessStartInfo
        {
            FileName = e.Uri.AbsoluteUri,
            UseShellExecute = true // 既定のアプリケーション（ブラウザ）を開く設定
        });
        e.Handled = true; // RequestNavigateイベントが複数回呼び出されるのを抑止
        return;
    }

    private async void WebView2_Initialized(object sender, EventArgs e)
    {
        // webview初期化時にWebViewConfigurationを保存先に設定をする
        Microsoft.Web.WebView2.Wpf.WebView2 webView = sender as Microsoft.Web.WebView2.Wpf.WebView2;
        // WebView2 reads CreationProperties only before the core is created, so the data folder
        // must be set before EnsureCoreWebView2Async.
        webView.CreationProperties = new Microsoft.Web.WebView2.Wpf.CoreWebView2CreationProperties()
        {
            UserDataFolder = Constant.AppDataPath ?? ""
        };
        await webView.EnsureCoreWebView2Async();
    }

    private void tbActive_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // Opens the same activation dialog as startup, owned by this window.
        new ActiveLicenseWindow(deviceLicensingCallBackAsync) { Owner = this }.ShowDialog();
    }

    /// <summary>
    /// ファイルの有無、内容確認を行い、場合により取得を実施する
    /// メッセージリストファイルは severityMessages または 規定のほうに値を代入する
    /// 通知内容ファイルは diskNotifyContent または 規定のほうに値を代入する
    /// ロゴ画像ファイルパスは logoFilePath に代入する
    /// メッセージ通知画像ファイルパスは popFilePath に代入する
    /// </summary>
    /// <param name="salerId"></param>
    private void LoadSalerFiles(string salerId, bool downloadIfDoNotExist = true)
    {
        // 販売店ファイルがすべて存在するか
        bool salerFilesExist = Device.DoSalerFilesExist();

        // ユーザー情報は登録されているのにファイルが存在しない場合ダウンロードを試みる
        if (downloadIfDoNotExist && !salerFilesExist)
        {
            // DownloadSalerFile is async void and returns at once, and salerFilesExist is still
            // false below, so defaults load now. When the download completes it reloads with
            // downloadIfDoNotExist false, which prevents a second prompt.
            var dialogResult = MessageBox.Show(strings.MainWindow.Msg_SomeSalerFilesAreMissing, string.Empty, MessageBoxButton.YesNo);
            if (dialogResult == MessageBoxResult.Yes)
            {
                DownloadSalerFile(salerId);
            }
        }

        // ファイルが存在する場合
        if (salerFilesExist)
        {
            // SeverityLevel.txtの処理
            string[] SeverityLevel = File.ReadAllLines(Path.Combine(Constant.AppDataPath, "Saler", "SeverityLevel.txt"));
            bool successReadSLF = true;
            // The file's first line gives the scale and each later line is one message. A "5" file
            // needs at least 6 lines and a "3" file at least 4. A "5" file with only 4 or 5 lines
            // fails the "3" test and counts as unreadable.
            if (SeverityLevel.Length >= 4)  // 最大劣化度+必要個数（健全,注意,要部品交換,危険）=行数が4行以上であればOK
            {
                if (SeverityLevel[0].StartsWith(@"5") && SeverityLevel.Length >= 6)
                {
                    BitmapImage bi = new BitmapImage(); // 初期化
                    bi.BeginInit();
                    string svgPath = @"Resources/parts/max5/FP_indicator_lev0.png";
                    bi.UriSource = new Uri(svgPath, UriKind.Relative);
                    bi.EndInit();
                    imgNodriveStatus.Source = bi;
                    maxRatingScale = 5;
                }
                else if (SeverityLevel[0].StartsWith(@"3"))
                {
                    BitmapImage bi = new BitmapImage(); // 初期化
                    bi.BeginInit();
                    string svgPath = @"Resources/parts/max3/FP_indicator_lev0.png";
                    bi.UriSource = new Uri(svgPath, UriKind.Relative);
                    bi.EndInit();
                    imgNodriveStatus.Source = bi;
                    maxRatingScale = 3;
                }
                else
                {
                    successReadSLF = false;
                }

                if (successReadSLF == true)
                {
                    // 2行目以降の部分。ただし、要素数が規定しているもの以上の場合はそこで打ち切る
                    severityMessages = new List<string>();
                    for (int line = 1; line < SeverityLevel.Length && line < 6; line++)
                    {
                        severityMessages.Add(SeverityLevel[line]);
                    }
                }

            }
            else
            {
                successReadSLF = false;
            }

            // Falls back to the 3-level scale with a warning. severityMessages is not reset here,
            // so it keeps its previous value.
            if (successReadSLF == false)
            {
                // SeverityLevel.txtの読み込みに失敗
                BitmapImage bi = new BitmapImage(); // 初期化
                bi.BeginInit();
                string svgPath = "Resources/parts/max3/FP_indicator_lev0.png";
                bi.UriSource = new Uri(svgPath, UriKind.Relative);
                bi.EndInit();
                imgNodriveStatus.Source = bi;
                maxRatingScale = 3;
                MessageBox.Show(strings.MainWindow.Msg_SalerSeverityLevelIsNotAvailable, "RenleRo: 初期化エラー", MessageBoxButton.OK, MessageBoxImage.Warning);
            }

            // Interval.txtの処理
            string Intervals = File.ReadAllText(Path.Combine(Constant.AppDataPath, "Saler", "Interval.txt"));
            // Only a comma-separated list of whole numbers such as "1,3,6,12" replaces the combo
            // items. Anything else keeps the default 1–24 entries and shows a warning.
            if (Intervals != null && !string.IsNullOrEmpty(Intervals) && Regex.IsMatch(Intervals, @"^(\d+,)*\d+$"))
            {
                SMARTIntervalComboBox.Items.Clear();
                foreach (string Interval in Intervals.Split(","))
                {
                    SMARTIntervalComboBox.Items.Add(int.Parse(Interval));
                }
            }
            else
            {
                MessageBox.Show(strings.MainWindow.Msg_SalerIntervalIsNotAvailable, "RenleRo: 初期化エラー", MessageBoxButton.OK, MessageBoxImage.Warning);
            }

            // DiskNotify.txtの処理
            string msgDiskNotify = File.ReadAllText(Path.Combine(Constant.AppDataPath, "Saler", "DiskNotify.txt"), Encoding.UTF8);
            // Blank or whitespace-only content falls back to the default notification text.
            if (msgDiskNotify != null && !string.IsNullOrEmpty(msgDiskNotify) && !string.IsNullOrWhiteSpace(msgDiskNotify))
            {
                diskNotifyContent = msgDiskNotify;
            }
            else
            {
                diskNotifyContent = strings.MainWindow.Msg_DiskNotify;
                MessageBox.Show(strings.MainWindow.Msg_SalerDiskNotifyIsNotAvailable, "RenleRo: 初期化エラー", MessageBoxButton.OK, MessageBoxImage.Warning);
            }

            // ロゴと通知の画像ファイルパス
            logoFilePath = Path.Combine(Constant.AppDataPath, "Saler", "ddslogo48.png");
            popFilePath = Path.Combine(Constant.AppDataPath, "Saler", "pop.png");
        }
        else
        {
            LoadDefaultSalerInfo();
        }
        // Runs after the toast text and image paths are set, so an expiry toast has content.
        this.ShowNotifyThresholdLicenseDays();
    }

    /// <summary>
    /// 販売店ファイルがない場合の既定の表示設定を読み込む
    /// </summary>
    private void LoadDefaultSalerInfo()
    {
        // Defaults: the 3-level scale, the default toast text and the bundled notification images.
        // severityMessages is left as it is.
        BitmapImage defaultDSI = new BitmapImage(); // 初期化
        defaultDSI.BeginInit();
        string defaultSvgPath = "Resources/parts/max3/FP_indicator_lev0.png";
        defaultDSI.UriSource = new Uri(defaultSvgPath, UriKind.Relative);
        defaultDSI.EndInit();
        imgNodriveStatus.Source = defaultDSI;
        maxRatingScale = 3;
        diskNotifyContent = strings.MainWindow.Msg_DiskNotify;
        logoFilePath = "Resources\\notifications\\ddslogo48.png";
        popFilePath = "Resources\\notifications\\pop.png";
    }

    /// <summary>
    /// サーバから販売店ファイルを取得し、取得できた場合は読み込み直す
    /// </summary>
    /// <param name="salerId"></param>
    private async void DownloadSalerFile(string salerId)
    {
        // 毎回新しくファイル作成（上書き保存）する
        await AWSTransfer.DownloadSalerFiles(salerId);
        // 本来のファイルが存在しない場合はスキップしているので、取得できたことを確認できた場合のみ初期化し直す
        if (Device.DoSalerFilesExist())
        {
            // Reloads without prompting, then runs the collector so the drives are rated again
            // under the new scale and messages.
            LoadSalerFiles(salerId, false);
            RunCDIBtnClick(null, null);
        }
    }

    /// <summary>
    /// 規定値（1～24時間）を利用できるように、バインディングではなく初期化時に表示を入力する
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void SMARTIntervalComboBox_Initialized(object sender, EventArgs e)
    {
        // Items are the strings "1" to "24"; LoadSalerFiles replaces them with integers when
        // Interval.txt is valid.
        for (int i = 1; i <= 24; i++)
        {
            SMARTIntervalComboBox.Items.Add(i.ToString());
        }
    }
}

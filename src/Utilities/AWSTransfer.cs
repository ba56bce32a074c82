/*
 * Talks to the license API and to an S3 endpoint over one shared HttpClient with a 30-second
 * timeout. License calls go through Post synchronously and return an ApiResult, or null on a
 * non-success status. File downloads are async and only log failures. Both base addresses are read
 * from environment variables on every call, so a change at run time takes effect with the next
 * request.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using NLog;
using RenleRo.Models;

namespace RenleRo.Utilities;

// ライセンス API と S3（販売店ファイル、ヘルプ）との通信
internal static class AWSTransfer
{
    private static readonly Logger logger = LogManager.GetCurrentClassLogger();
    /// <summary>
    /// Shared for the life of the process; the 30-second Timeout applies to every request,
    /// including the blocking Send.
    /// </summary>
    private static readonly HttpClient client = new() { Timeout = TimeSpan.FromSeconds(30) };
    /// <summary>
    /// Web defaults use camelCase names and case-insensitive matching, so the lower-case model
    /// properties line up with the JSON.
    /// </summary>
    private static readonly JsonSerializerOptions jsonOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Bucket holding the per-dealer files, each under a folder named by salerId.
    /// </summary>
    private const string SalerBucket = "example-data-store";

    // 接続先は環境変数で差し替えられる
    private static string ApiUrl => Environment.GetEnvironmentVariable("RENLERO_API_URL") ?? "https://api.example.com/renlero";
    private static string S3Url => Environment.GetEnvironmentVariable("RENLERO_S3_URL") ?? "https://s3.ap-northeast-1.amazonaws.com";

    // 数秒以内に何らかの応答があれば true
    public static bool PingToHost(string host, string scheme)
    {
        try
        {
            // Its 5-second limit ends the HEAD request well before the client's own timeout, and
            // the cancellation arrives as OperationCanceledException.
            using var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            using HttpResponseMessage response = client.Send(new HttpRequestMessage(HttpMethod.Head, $"{scheme}://{host}/"), cancel.Token);
            // Any HTTP status, even 404 or 500, counts as reachable, because Send does not throw
            // on error statuses.
            return true;
        }
        catch (Exception e) when (e is HttpRequestException or OperationCanceledException)
        {
            return false;
        }
    }

    // オブジェクトがない、または接続できない場合は何も書かない
    public static async Task DownloadFile(string bucket, string key, string path)
    {
        try
        {
            using HttpResponseMessage response = await client.GetAsync($"{S3Url}/{bucket}/{key}");
            if (!response.IsSuccessStatusCode)
            {
                logger.Warn("ファイルがありません: {0}/{1} ({2})", bucket, key, response.StatusCode);
                return;
            }
            // The whole body is buffered in memory and then written over any existing file at
            // path.
            await File.WriteAllBytesAsync(path, await response.Content.ReadAsByteArrayAsync());
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            logger.Warn(e, "ファイルを取得できません: {0}/{1}", bucket, key);
        }
    }

    public static async Task DownloadSalerFiles(string salerId)
    {
        // Files go straight into SalerDirPath one by one, each awaited in turn, so a download
        // replaces the previous copy of the same name.
        Directory.CreateDirectory(Constant.SalerDirPath);
        foreach (string name in Constant.SalerFileNames)
        {
            await DownloadFile(SalerBucket, $"{salerId}/{name}", Path.Combine(Constant.SalerDirPath, name));
        }
    }

    public static ApiResult<PaymentCodeResponseModel>? PaymentCode(PaymentCodeRequestModel request) => Post<PaymentCodeResponseModel>("payment-code", request);

    public static ApiResult<PaymentCodeResponseModel>? PaymentCodeOverride(PaymentCodeRequestModel request) => Post<PaymentCodeResponseModel>("payment-code/override", request);

    public static ApiResult<ActiveLicenseResponseModel>? ActiveLicense(ActiveLicenseRequestModel request) => Post<ActiveLicenseResponseModel>("license/active", request);

    public static ApiResult<LicenseStatusResponseModel>? LicenseStatus(LicenseStatusRequestModel request) => Post<LicenseStatusResponseModel>("license/status", request);

    /// <summary>
    /// object is used as T because the data of the log reply is not read.
    /// </summary>
    public static ApiResult<object>? InsertLog(InsertLogRequestModel request) => Post<object>("log", request);

    // 成功以外の HTTP ステータスでは null。接続できない場合の HttpRequestException はそのまま呼び出し元へ
    private static ApiResult<T>? Post<T>(string path, object request)
    {
        // The body is JSON with the web options, and the blocking Send makes the caller wait up to
        // the client timeout.
        using var message = new HttpRequestMessage(HttpMethod.Post, $"{ApiUrl}/{path}") { Content = JsonContent.Create(request, options: jsonOptions) };
        using HttpResponseMessage response = client.Send(message);
        if (!response.IsSuccessStatusCode) return null;
        // Reads the body as ApiResult<T>; a literal JSON null gives null.
        return JsonSerializer.Deserialize<ApiResult<T>>(response.Content.ReadAsStream(), jsonOptions);
    }
}

/*
 * Runs the license and dealer-file code against a StandInServer on a free loopback port, which the
 * code under test reaches through the RENLERO_API_URL and RENLERO_S3_URL environment variables.
 * xUnit builds a new instance for each test, so each test gets its own server and temporary
 * folder, and Dispose stops the server. The tests cover a refused payment code, dealer-file
 * downloads where missing files are skipped, and which license key shapes are accepted.
 */
using System.Net;
using System.Net.Sockets;
using RenleRo.Models;
using RenleRo.Models.Licenses;
using RenleRo.Stubs;
using RenleRo.Utilities;
using Xunit;

namespace RenleRo.Tests;

public sealed class LicenseTests : IDisposable
{
    private readonly string s3Folder = Directory.CreateTempSubdirectory().FullName;
    private readonly StandInServer server;

    public LicenseTests()
    {
        // Port 0 lets the OS pick a free port, and the listener is stopped right away so the
        // server can bind that same number.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        server = new StandInServer(port, s3Folder);
        // Environment variables are process-wide, so the most recently constructed instance
        // decides where every call goes.
        Environment.SetEnvironmentVariable("RENLERO_API_URL", $"http://127.0.0.1:{port}/api");
        Environment.SetEnvironmentVariable("RENLERO_S3_URL", $"http://127.0.0.1:{port}");
    }

    public void Dispose() => server.Dispose();

    [Fact]
    public void ActivationIsRefusedByTheStandIn()
    {
        ApiResult<PaymentCodeResponseModel> result = AWSTransfer.PaymentCode(new PaymentCodeRequestModel { code = "ACCESS-1", email = "taro@example.com" });

        Assert.NotNull(result);
        Assert.False(result.isSuccess);
        // A refused code comes back in the result with an error code instead of as an exception.
        Assert.NotEmpty(result.errorCode!);
    }

    [Fact]
    public async Task DealerFilesDownloadAndMissingOnesAreSkipped()
    {
        string dealerFolder = Path.Combine(s3Folder, "example-data-store", "77");
        Directory.CreateDirectory(dealerFolder);
        // Skip(1) leaves the first listed dealer file without a server copy, and each file holds
        // its dealer ID and name so downloads can be told apart.
        foreach (string name in Constant.SalerFileNames.Skip(1))
        {
            File.WriteAllText(Path.Combine(dealerFolder, name), "77:" + name);
        }
        // Clears the local dealer folder so that files left by earlier runs cannot satisfy the
        // checks.
        if (Directory.Exists(Constant.SalerDirPath)) Directory.Delete(Constant.SalerDirPath, true);

        await AWSTransfer.DownloadSalerFiles("77");
        Assert.Equal("77:DiskNotify.txt", File.ReadAllText(Path.Combine(Constant.SalerDirPath, "DiskNotify.txt")));
        Assert.False(File.Exists(Path.Combine(Constant.SalerDirPath, "SeverityLevel.txt")));
        // DoSalerFilesExist stays false while SeverityLevel.txt is missing locally.
        Assert.False(Device.DoSalerFilesExist());

        File.WriteAllText(Path.Combine(dealerFolder, "SeverityLevel.txt"), "3\n健全\n注意\n危険");
        // A second download picks up the file just added on the server side and completes the set.
        await AWSTransfer.DownloadSalerFiles("77");
        Assert.True(Device.DoSalerFilesExist());

        // an unreachable host writes nothing and does not throw
        server.Dispose();
        string help = Path.Combine(s3Folder, "help.html");
        await AWSTransfer.DownloadFile("example-data-store", "77/help.html", help);
        Assert.False(File.Exists(help));
    }

    /// <summary>
    /// A 64-character hex code in mixed case passes, while a 16-character code and a 64-character
    /// code containing 'g' fail.
    /// </summary>
    [Theory]
    [InlineData("0123456789abcdef0123456789ABCDEF0123456789abcdef0123456789abcdef", true)]
    [InlineData("0123456789abcdef", false)]
    [InlineData("0123456789abcdef0123456789ABCDEF0123456789abcdef0123456789abcdeg", false)]
    public void LicenseCodeFormat(string code, bool valid) => Assert.Equal(valid, LicenseKey.KeyFormatValid(in code));
}

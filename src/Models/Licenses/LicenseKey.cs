/*
 * Derives a device license code by hashing the email with the AES key and IV of a
 * DeviceUniqueCrypter, saves it to license.key in the app data folder, and reads it back. It also
 * checks the code format that DetermineInitialRunMode relies on.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using RenleRo.Utilities;

namespace RenleRo.Models.Licenses;

internal static class LicenseKey
{
    private static readonly string LicenseKeyFilePath = Path.Combine(Constant.AppDataPath, "license.key");

    // メールアドレスと端末の識別情報から端末のライセンスコード（SHA-256 の16進64文字）を作り、ファイルに保存する
    public static string CreateDeviceLicenseCode(string email)
    {
        using var crypter = new DeviceUniqueCrypter();
        // The bytes are joined in the order email UTF-8, key, IV; changing the order or the
        // encoding changes every code.
        byte[] hash = SHA256.HashData([.. Encoding.UTF8.GetBytes(email), .. crypter.aes.Key, .. crypter.aes.IV]);
        // ToHexString gives upper-case digits, so 32 hash bytes become 64 characters, matching
        // KeyFormatValid.
        string licenseCode = System.Convert.ToHexString(hash);
        Directory.CreateDirectory(Constant.AppDataPath);
        File.WriteAllText(LicenseKeyFilePath, licenseCode);
        return licenseCode;
    }

    // 保存済みのライセンスコード（ない場合は ""）
    public static string CreateDeviceLicenseCode() => File.Exists(LicenseKeyFilePath) ? File.ReadAllText(LicenseKeyFilePath) : "";

    /// <summary>
    /// \A and \z anchor the whole string, so even a trailing newline fails.
    /// </summary>
    public static bool KeyFormatValid(in string licenseCode) => licenseCode != null && Regex.IsMatch(licenseCode, @"\A[0-9A-Fa-f]{64}\z");
}

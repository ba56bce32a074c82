/*
 * Stores app settings as string values under one per-user registry key. The encrypted pair of
 * calls first encrypts with the AES key and IV of a new DeviceUniqueCrypter and then
 * Base64-encodes. The license code, account, end date and clock reference go through that pair,
 * while the plan and charge fields are written in plain text.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace RenleRo.Utilities;

/// <summary>
/// Member names, not numbers, become the registry value names, so renaming one loses its stored
/// value while reordering does no harm.
/// </summary>
public enum RegistryAppKey
{
    AccountID,
    LicenseCode,
    StartDate,
    EndDate,
    Plan,
    ExpiryNoticeOneTime,
    LastTimeUsed,
    CodeType,
    StatusCancelAutoCharge,
    ExpiryNoticeDay,
    ChargeStatus,
    SetBackRefTime,
}

// HKEY_CURRENT_USER\Software\RenleRo の値を読み書きする
internal static class RegistryManager
{
    private const string AppKeyPath = @"Software\RenleRo";

    public static void WriteValue(RegistryAppKey key, string value)
    {
        using RegistryKey appKey = Registry.CurrentUser.CreateSubKey(AppKeyPath);
        appKey.SetValue(key.ToString(), value);
    }

    public static object? ReadValue(RegistryAppKey key)
    {
        using RegistryKey? appKey = Registry.CurrentUser.OpenSubKey(AppKeyPath);
        // Null when either the key or the value is absent.
        return appKey?.GetValue(key.ToString());
    }

    // この端末でしか復号できないように暗号化して書き込む
    public static void WriteEncryptedValueForCurrentDevice(RegistryAppKey key, string value)
    {
        using var crypter = new DeviceUniqueCrypter();
        using ICryptoTransform encryptor = crypter.aes.CreateEncryptor();
        byte[] plain = Encoding.UTF8.GetBytes(value);
        // Base64 lets the cipher bytes go into a string value; ReadEncryptedValueForCurrentDevice
        // reverses these steps.
        WriteValue(key, Convert.ToBase64String(encryptor.TransformFinalBlock(plain, 0, plain.Length)));
    }

    // 値がない、またはこの端末で暗号化されたものでない場合は null
    public static string? ReadEncryptedValueForCurrentDevice(RegistryAppKey key)
    {
        // A value that is not a string, such as a DWORD, is treated as absent.
        if (ReadValue(key) is not string encrypted) return null;
        try
        {
            using var crypter = new DeviceUniqueCrypter();
            using ICryptoTransform decryptor = crypter.aes.CreateDecryptor();
            byte[] cipher = Convert.FromBase64String(encrypted);
            return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(cipher, 0, cipher.Length));
        }
        catch (Exception e) when (e is FormatException or CryptographicException)
        {
            // Bad Base64 and a decryption failure both give null, the same result as a missing
            // value.
            return null;
        }
    }
}

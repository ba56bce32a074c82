/*
 * Builds an AES key and IV from this machine's model name and serial number, so the same values
 * are reproduced whenever they are read on this machine. The constructor reads both values through
 * WMI, hashes them with a salt using SHA-256 and splits the 32-byte digest in half. Callers
 * encrypt or decrypt through the exposed aes object and release it with Dispose.
 */
using System;
using System.IO;
using System.Management;
using System.Security.Cryptography;
using System.Text;

namespace RenleRo;

// 暗号化/復号を行うヘルパークラスです
internal class DeviceUniqueCrypter : IDisposable
{
    private static readonly ManagementClass mgmtClass = new("Win32_ComputerSystemProduct");
    /// <summary>
    /// This query runs once, when the type is first used, so every instance reads the same result.
    /// </summary>
    private static readonly ManagementObjectCollection mgmtObjCollection = mgmtClass.GetInstances();
    private const string HashSalt = "YOUR_HASH_SALT";
    private readonly string MachineModelName = "";
    private readonly string MachineSerialNum = "";
    // 実体は暗号化・復号に使うインタフェースクラスなので
    // 結果を得るメソッドは特にありません
    internal readonly Aes aes = Aes.Create();

    // 起動したプロセスで暗号化・復号を行う場合は、
    // このコンストラクターで暗号化・復号のための環境を作成することになります。
    public DeviceUniqueCrypter()
    {
        // 今回は"マシンのシリアルナンバー と モデル名"をハッシュ化処理に使う
        // シリアルナンバーはPCとマシンに固有に割り振られた不変の番号
        // マシン名は後から変更可能なので暗号化・復号のデバイス認証には使わない
        foreach (ManagementObject mgmtObj in mgmtObjCollection)
        {
            // If several instances are returned, the last one's values are kept; if none are
            // returned, both values stay empty.
            MachineSerialNum = (string)mgmtObj["IdentifyingNumber"] ?? "";
            MachineModelName = (string)mgmtObj["Name"] ?? "";
        }

        // 下記は暗号化・復号で「難読化」をするために使うハッシュ生成処理
        // 総当たりにより復号されてしまうのを防ぐために 32 byte の bytes[] を作る
        var bytes_hash = SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(MachineModelName + HashSalt + MachineSerialNum));
        // 上記のハッシュをキーと初期化ベクトルに分割して難読化をしていく
        aes.KeySize = 128; // 鍵長
        // Bytes 0 to 15 of the digest become the 128-bit key and bytes 16 to 31 become the 16-byte
        // IV.
        aes.Key = bytes_hash[..16];
        aes.IV = bytes_hash[16..];
    }

    // aes が保持するリソースを解放する
    public void Dispose()
    {
        aes.Dispose();
    }
}

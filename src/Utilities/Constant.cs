/*
 * Paths under the per-user local application data folder, and the dealer files that
 * DownloadSalerFiles fetches and DoSalerFilesExist checks.
 */
using System;
using System.IO;

namespace RenleRo.Utilities;

internal static class Constant
{
    // ユーザーごとのアプリデータフォルダ（ユーザー情報、ライセンスキー、販売店ファイル、ヘルプ）
    public static readonly string AppDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RenleRo");
    /// <summary>
    /// Dealer files are kept side by side in this one folder.
    /// </summary>
    public static readonly string SalerDirPath = Path.Combine(AppDataPath, "Saler");
    // 販売店ごとにサーバから配布されるファイル
    public static readonly string[] SalerFileNames = ["SeverityLevel.txt", "Interval.txt", "DiskNotify.txt", "ddslogo48.png", "pop.png"];
}

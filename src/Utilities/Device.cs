/*
 * Gives the Tokyo time used for license dates and checks that every dealer file is present.
 */
using System;
using System.IO;
using System.Linq;

namespace RenleRo.Utilities;

internal static class Device
{
    // ライセンスの日付はすべて日本時間で扱う
    public static DateTime GetTokyoDateTimeNow() => TimeZoneInfo.ConvertTimeBySystemTimeZoneId(DateTime.UtcNow, "Tokyo Standard Time");

    /// <summary>
    /// True only if every listed dealer file exists; one missing file gives false.
    /// </summary>
    public static bool DoSalerFilesExist() => Constant.SalerFileNames.All(name => File.Exists(Path.Combine(Constant.SalerDirPath, name)));
}

/*
 * Watches a single DiskInfo.txt in a folder under the program directory for last-write changes and
 * passes each change to a handler the caller supplies. Events that arrive within five seconds of
 * the last forwarded event are dropped. The constructor starts watching at once, StopWatching only
 * pauses events, and Dispose or the finalizer releases the watcher. The time of the last forwarded
 * event is static, so every instance shares the same five-second window.
 */
using System;
using System.IO;

namespace RenleRo;

internal class DiskInfoWatcher : IDisposable
{
    private const uint IgnoreWatcherEventMilliSec = 5 * 1000;
    internal readonly FileSystemWatcher diskinfo_watcher;
    /// <summary>
    /// This starting time is far in the past, so the first event passes the check.
    /// </summary>
    private static DateTime previousWriteTime = new(2022, 1, 1);
    private readonly FileSystemEventHandler callback_method;

    // 各要素の初期化を行うコンストラクタ
    public DiskInfoWatcher(in FileSystemEventHandler CallBackMethod)
    {
        diskinfo_watcher = new FileSystemWatcher
        {
            // ファイルのパスやイベント発生対象などを設定
            Path = Path.Combine(Initializer.GetDDPExeDirPath(), "lib", "CrystalDiskInfo"),
            Filter = "DiskInfo.txt",
            IncludeSubdirectories = false,
            NotifyFilter = NotifyFilters.LastWrite,

            EnableRaisingEvents = true // ウォッチャーのスタート
        };
        callback_method = CallBackMethod;
        // イベント発生時に参照するメソッドを設定（別で定義）
        diskinfo_watcher.Changed += WatcherCallBackMethod;
    }

    // 破棄時にdiskinfo_watcherを削除する
    ~DiskInfoWatcher()
    {
        diskinfo_watcher.Dispose();
    }

    // diskinfo_watcherを終了時に削除する（StopWatchingは一時停止なので削除しない）
    public void Dispose()
    {
        diskinfo_watcher.Dispose();
        GC.SuppressFinalize(this);
    }

    // ファイルやフォルダが変更されたときに呼び出されるメソッドです
    public void WatcherCallBackMethod(object sender, FileSystemEventArgs e)
    {
        // LastWriteTimeが同じタイミングで複数回イベント発生するのを補う
        // 短い時間でイベントが重複して発生していないかをチェックします
        // 重複の場合はprocessをスキップし不要な2重処理を防ぎます(遅くなるため)
        var lastWriteTime = DateTime.Now;
        if (IsLastWriteIgnorable(in lastWriteTime)) return;
        // Only forwarded events update the stored time, so the window is measured from the last
        // forwarded event. For example, events at 0 s, 3 s and 6 s forward the ones at 0 s and 6
        // s.
        previousWriteTime = lastWriteTime;

        callback_method(sender, e);
    }

    // 監視スレッドを停止する
    public void StopWatching()
    {
        diskinfo_watcher.EnableRaisingEvents = false;
    }

    public static bool IsLastWriteIgnorable(in DateTime lastWriteTime)
    {
        var TimeFromPrevWriteMilliSec = (lastWriteTime - previousWriteTime).TotalMilliseconds;
        // The comparison is strict, so an event exactly 5000 ms after the last one is forwarded.
        if (TimeFromPrevWriteMilliSec < IgnoreWatcherEventMilliSec)
            return true;

        return false;
    }
}

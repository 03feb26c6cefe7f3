/*
 * Writes log messages to the console and, once Initialize has run, appends them to a timestamped
 * file for each run under the local application data folder. Until Initialize succeeds, the
 * current file path stays null and WriteToFile returns at once, so messages reach only the
 * console. Initialize first deletes this logger's files older than thirty days, then names a new
 * file and writes a header; Close writes a footer. File writes are serialized through one lock,
 * and every file failure is swallowed.
 */
using System;
using System.IO;
using System.Text;

namespace FTPSWinNet
{
    /// <summary>
    /// ログ管理クラス
    /// コンソール出力とログファイル両方に出力
    /// </summary>
    public static class Logger
    {
        /// <summary>
        /// Resolved once, when the type is initialized.
        /// </summary>
        private static readonly string LogDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "FTPSWinNet",
            "Logs"
        );

        /// <summary>
        /// Null until Initialize names a file; a non-null value is what switches file output on.
        /// </summary>
        private static string? _currentLogFile;
        private static readonly object _lockObject = new object();
        /// <summary>
        /// Set only at the end of a successful Initialize, so a failed attempt leaves it false and
        /// a later call tries again.
        /// </summary>
        private static bool _isInitialized = false;

        /// <summary>
        /// ロガーを初期化
        /// </summary>
        public static void Initialize()
        {
            if (_isInitialized) return;

            try
            {
                // ログディレクトリを作成
                if (!Directory.Exists(LogDirectory))
                {
                    Directory.CreateDirectory(LogDirectory);
                }

                // 古いログファイルをクリーンアップ（30日以上経過したもの）
                CleanupOldLogs(30);

                // 新しいログファイルを作成
                string timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
                // The name uses local time to the second, so a run started at 14:05:09 gets a name
                // ending in _140509.log; two runs in the same second append to one file.
                _currentLogFile = Path.Combine(LogDirectory, $"FTPSWinNet_{timestamp}.log");

                // ログヘッダーを書き込み
                WriteToFile($"=== FTPSWinNet ログ開始 ===");
                WriteToFile($"日時: {DateTime.Now:yyyy/MM/dd HH:mm:ss}");
                WriteToFile($"ログファイル: {_currentLogFile}");
                WriteToFile($"ログディレクトリ: {LogDirectory}");
                WriteToFile("");

                _isInitialized = true;

                // コンソールにもログファイルパスを表示
                Console.WriteLine($"📝 ログファイル: {_currentLogFile}");
                Console.WriteLine();
            }
            catch (Exception ex)
            {
                // ログ初期化に失敗してもアプリは継続
                Console.WriteLine($"警告: ログファイルの初期化に失敗しました: {ex.Message}");
            }
        }

        /// <summary>
        /// 古いログファイルを削除
        /// </summary>
        private static void CleanupOldLogs(int daysToKeep)
        {
            try
            {
                if (!Directory.Exists(LogDirectory)) return;

                // With daysToKeep at 30, a file is deleted when its last write time is more than
                // 30 days before now.
                var cutoffDate = DateTime.Now.AddDays(-daysToKeep);
                
                // The pattern matches only files named by this logger, so other files in the
                // folder are left alone.
                foreach (var file in Directory.GetFiles(LogDirectory, "FTPSWinNet_*.log"))
                {
                    var fileInfo = new FileInfo(file);
                    if (fileInfo.LastWriteTime < cutoffDate)
                    {
                        try
                        {
                            File.Delete(file);
                        }
                        catch
                        {
                            // 削除失敗は無視（ファイルが使用中の可能性）
                        }
                    }
                }
            }
            catch
            {
                // クリーンアップ失敗は無視
            }
        }

        /// <summary>
        /// 情報ログ
        /// </summary>
        public static void Info(string message)
        {
            string timestamp = DateTime.Now.ToString("HH:mm:ss.fff");
            // The file line carries the timestamp and level, while the console shows the bare
            // message.
            string logMessage = $"[{timestamp}] [INFO] {message}";
            
            // コンソール出力
            Console.WriteLine(message);
            
            // ファイル出力
            WriteToFile(logMessage);
        }

        /// <summary>
        /// デバッグログ
        /// </summary>
        public static void Verbose(string message)
        {
            string timestamp = DateTime.Now.ToString("HH:mm:ss.fff");
            // No verbose check happens here; callers such as FtpClient decide whether to call.
            string logMessage = $"[{timestamp}] [VERBOSE] {message}";
            
            // コンソール出力（[FTP]プレフィックス付き）
            Console.WriteLine($"[FTP] {message}");
            
            // ファイル出力
            WriteToFile(logMessage);
        }

        /// <summary>
        /// エラーログ
        /// </summary>
        public static void Error(string message)
        {
            string timestamp = DateTime.Now.ToString("HH:mm:ss.fff");
            string logMessage = $"[{timestamp}] [ERROR] {message}";
            
            // コンソール出力（赤色）
            Console.ForegroundColor = ConsoleColor.Red;
            Console.WriteLine(message);
            Console.ResetColor();
            
            // ファイル出力
            WriteToFile(logMessage);
        }

        /// <summary>
        /// 例外ログ（スタックトレース含む）
        /// </summary>
        public static void Exception(Exception ex, string context = "")
        {
            string timestamp = DateTime.Now.ToString("HH:mm:ss.fff");
            
            var sb = new StringBuilder();
            // Entries written here go only to the file, so nothing appears on the console.
            sb.AppendLine($"[{timestamp}] [EXCEPTION]");
            
            if (!string.IsNullOrEmpty(context))
            {
                sb.AppendLine($"コンテキスト: {context}");
            }
            
            sb.AppendLine($"例外: {ex.GetType().Name}");
            sb.AppendLine($"メッセージ: {ex.Message}");
            sb.AppendLine($"スタックトレース:");
            // When StackTrace is null, AppendLine writes an empty line instead.
            sb.AppendLine(ex.StackTrace);
            
            if (ex.InnerException != null)
            {
                sb.AppendLine($"内部例外:");
                sb.AppendLine($"  タイプ: {ex.InnerException.GetType().Name}");
                sb.AppendLine($"  メッセージ: {ex.InnerException.Message}");
                
                if (ex.InnerException.InnerException != null)
                {
                    sb.AppendLine($"  さらに内部: {ex.InnerException.InnerException.Message}");
                }
            }
            
            // ファイルのみに出力
            WriteToFile(sb.ToString());
        }

        /// <summary>
        /// ファイルへ書き込み
        /// </summary>
        private static void WriteToFile(string message)
        {
            // Returns before taking the lock, so uninitialized logging costs nothing and never
            // throws.
            if (string.IsNullOrEmpty(_currentLogFile)) return;
            
            try
            {
                lock (_lockObject)
                {
                    // Each call opens, appends and closes the file, so nothing stays buffered if
                    // the process stops.
                    File.AppendAllText(_currentLogFile, message + Environment.NewLine, Encoding.UTF8);
                }
            }
            catch
            {
                // ログ書き込み失敗は無視
            }
        }

        /// <summary>
        /// ログディレクトリのパスを返す
        /// </summary>
        public static string GetLogDirectory()
        {
            return LogDirectory;
        }

        /// <summary>
        /// 現在のログファイルのパスを返す
        /// </summary>
        public static string? GetCurrentLogFile()
        {
            // Null until Initialize has named a file.
            return _currentLogFile;
        }

        /// <summary>
        /// ログを終了
        /// </summary>
        public static void Close()
        {
            // Does nothing if Initialize never succeeded; it does not reset state, so later
            // messages still append after the footer.
            if (!_isInitialized) return;
            
            try
            {
                WriteToFile("");
                WriteToFile($"=== FTPSWinNet ログ終了 ===");
                WriteToFile($"日時: {DateTime.Now:yyyy/MM/dd HH:mm:ss}");
            }
            catch
            {
                // 終了処理失敗は無視
            }
        }
    }
}

using System;
using System.Net;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Net.Sockets;

namespace FTPSWinNet
{
    /// <summary>
    /// .NET PublishをサポートするFTPクライアント
    /// </summary>
    public class FtpClient
    {
        /// <summary>
        /// Connection settings are copied onto every new request and never change after
        /// construction, so each call uses the same server, port, credentials and modes.
        /// </summary>
        private readonly string _server;
        private readonly int _port;
        private readonly string _username;
        private readonly string _password;
        private readonly bool _usePassive;
        private readonly bool _enableSsl;
        /// <summary>
        /// Milliseconds; upload and download apply it to both Timeout and ReadWriteTimeout, while
        /// the directory and listing calls apply it only to Timeout.
        /// </summary>
        private readonly int _timeout;
        /// <summary>
        /// Gates only LogVerbose; info and error messages are written whatever this flag holds.
        /// </summary>
        private readonly bool _verbose;

        /// <summary>
        /// No argument is checked here, but upload reads the password's length for its masked log
        /// line, so uploads need a non-null password.
        /// </summary>
        public FtpClient(
            string server,
            int port,
            string username,
            string password,
            bool usePassive = true,
            bool enableSsl = false,
            int timeout = 30000,
            bool verbose = false)
        {
            _server = server;
            _port = port;
            _username = username;
            _password = password;
            _usePassive = usePassive;
            _enableSsl = enableSsl;
            _timeout = timeout;
            _verbose = verbose;
        }

        private void LogVerbose(string message)
        {
            // The flag is checked here, not in Logger.Verbose, so any direct call to
            // Logger.Verbose bypasses it.
            if (_verbose)
            {
                Logger.Verbose(message);
            }
        }

        private void LogInfo(string message)
        {
            Logger.Info(message);
        }

        private void LogError(string message)
        {
            Logger.Error(message);
        }

        /// <summary>
        /// ファイルをFTPサーバーにアップロード
        /// </summary>
        /// <param name="localFilePath">ローカルファイルパス</param>
        /// <param name="remoteFilePath">リモートファイルパス</param>
        public async Task UploadFileAsync(string localFilePath, string remoteFilePath)
        {
            // Checked before any network work, so a missing file fails without a DNS lookup or
            // connection attempt.
            if (!File.Exists(localFilePath))
            {
                throw new FileNotFoundException($"ローカルファイルが見つかりません: {localFilePath}");
            }

            var fileInfo = new FileInfo(localFilePath);
            LogVerbose($"=== FTP アップロード開始 ===");
            LogVerbose($"ローカルファイル: {localFilePath}");
            // The KB figure divides by 1024.0, so a 1536-byte file shows as 1.50 KB.
            LogVerbose($"ファイルサイズ: {fileInfo.Length:N0} バイト ({fileInfo.Length / 1024.0:F2} KB)");
            LogVerbose($"リモートパス: {remoteFilePath}");
            LogVerbose($"サーバー: {_server}:{_port}");
            LogVerbose($"ユーザー名: {_username}");
            // Only asterisks are logged, one per character, so an eight-character password shows
            // as eight asterisks.
            LogVerbose($"パスワード: {new string('*', _password.Length)}");
            LogVerbose($"パッシブモード: {(_usePassive ? "有効" : "無効")}");
            LogVerbose($"SSL/TLS: {(_enableSsl ? "有効" : "無効")}");
            // Integer division, so 1500 ms is shown as 1 second.
            LogVerbose($"タイムアウト: {_timeout / 1000} 秒");

            // DNS解決テスト
            try
            {
                LogVerbose($"DNS解決テスト: {_server}");
                // The resolved addresses are only logged; FtpWebRequest resolves the host again on
                // its own, so this step exists to fail early with a clear, wrapped error.
                var addresses = await Dns.GetHostAddressesAsync(_server);
                LogVerbose($"  解決成功: {addresses.Length} 個のIPアドレス");
                foreach (var addr in addresses)
                {
                    LogVerbose($"    - {addr}");
                }
            }
            catch (Exception dnsEx)
            {
                LogError($"✗ DNS解決エラー: {_server}");
                LogError($"  {dnsEx.Message}");
                // This throw leaves the method directly, since it sits outside the later try that
                // holds the catch-all handler.
                throw new Exception($"サーバー名を解決できません: {_server}", dnsEx);
            }

            // ポート接続テスト
            try
            {
                LogVerbose($"ポート接続テスト: {_server}:{_port}");
                using var tcpClient = new TcpClient();
                var connectTask = tcpClient.ConnectAsync(_server, _port);
                // Fixed five-second limit, independent of the configured timeout.
                var timeoutTask = Task.Delay(5000); // 5秒タイムアウト
                
                // WhenAny returns whichever task finishes first and never throws itself, even when
                // the connect task has faulted.
                var completedTask = await Task.WhenAny(connectTask, timeoutTask);
                if (completedTask == connectTask)
                {
                    // Awaiting the finished task again rethrows a connect failure such as a
                    // refused connection, which the catch below then wraps.
                    await connectTask;
                    LogVerbose($"  ✓ ポート {_port} への接続成功");
                }
                else
                {
                    // Thrown inside the try, so it is wrapped below like any other port failure.
                    throw new TimeoutException($"ポート {_port} への接続がタイムアウトしました (5秒)");
                }
            }
            catch (Exception portEx)
            {
                LogError($"✗ ポート接続エラー: {_server}:{_port}");
                LogError($"  {portEx.Message}");
                throw new Exception($"FTPサーバーのポート {_port} に接続できません", portEx);
            }

            // FTPリクエスト作成
            string ftpUri = $"ftp://{_server}:{_port}/{remoteFilePath.TrimStart('/')}";
            LogVerbose($"接続URI: {ftpUri}");

            try
            {
                var request = (FtpWebRequest)WebRequest.Create(ftpUri);
                
                // FTP設定
                request.Method = WebRequestMethods.Ftp.UploadFile;
                // A new credential object is built per request from the stored user name and
                // password.
                request.Credentials = new NetworkCredential(_username, _password);
                request.UsePassive = _usePassive;
                request.UseBinary = true;  // バイナリモード（テキストモードは不可）
                request.KeepAlive = false; // 単発アップロードのためKeepAlive無効
                request.Timeout = _timeout;
                request.ReadWriteTimeout = _timeout;

                // SSL/TLS設定
                if (_enableSsl)
                {
                    // Only switched on when requested; otherwise the request keeps its default
                    // setting.
                    request.EnableSsl = true;
                }

                LogVerbose("認証情報を設定しました");

                // ファイルデータ読み込み
                byte[] fileData = await File.ReadAllBytesAsync(localFilePath);
                // Set from the in-memory byte count, which matches what is written below.
                request.ContentLength = fileData.Length;
                LogVerbose($"ファイルを読み込みました: {fileData.Length:N0} バイト");

                // FTPストリーム取得
                LogVerbose("サーバーへ接続中...");
                // The using block closes the request stream before the response is requested,
                // which ends the data transfer so the server can send its completion reply.
                using (var requestStream = await request.GetRequestStreamAsync())
                {
                    // データ書き込み
                    LogVerbose("データ転送中...");
                    // The whole file goes out in one write, so memory use grows with the file
                    // size.
                    await requestStream.WriteAsync(fileData, 0, fileData.Length);
                    LogVerbose("データ送信完了");
                }

                // FTPレスポンス取得
                using (var response = (FtpWebResponse)await request.GetResponseAsync())
                {
                    // StatusDescription carries the raw server reply line, so it is trimmed before
                    // logging.
                    LogVerbose($"サーバー応答: {response.StatusCode} - {response.StatusDescription.Trim()}");
                    // The byte count shown is the local file length, not a figure confirmed by the
                    // server.
                    LogInfo($"✓ FTPアップロード完了: {fileInfo.Length:N0} バイト送信 - {response.StatusDescription.Trim()}");
                }
                
                LogVerbose($"=== FTP アップロード正常終了 ===");
            }
            catch (WebException webEx)
            {
                // WebException covers both server replies and network failures; only the former
                // carries an FtpWebResponse.
                LogError($"✗ FTP接続エラー: {webEx.Message}");
                
                // FTPレスポンスがあれば詳細を表示
                if (webEx.Response is FtpWebResponse ftpResponse)
                {
                    LogError($"  ステータス: {ftpResponse.StatusCode}");
                    LogError($"  説明: {ftpResponse.StatusDescription}");
                    
                    // 553エラー（ファイル名不可）の場合は詳細ガイダンスを表示
                    if (ftpResponse.StatusCode == FtpStatusCode.ActionNotTakenFilenameNotAllowed)
                    {
                        LogError("");
                        LogError("📁 サーバーがファイル作成を拒否しました。以下を確認してください:");
                        LogError($"  1. リモートパスが正しいか: {remoteFilePath}");
                        LogError($"  2. ディレクトリが存在するか");
                        LogError($"  3. 書き込み権限があるか");
                        LogError("");
                        
                        // ディレクトリ一覧を試行（ログ出力のみ）
                        try
                        {
                            LogError("📋 サーバーのルートディレクトリ内容を確認中...");
                            // Runs with the same settings and credentials; any failure here is
                            // caught and logged so that the original WebException is still the one
                            // rethrown.
                            var directories = await ListDirectoryDetailsAsync("/");
                            if (directories.Count > 0)
                            {
                                LogError($"  ルートディレクトリ (/) の内容:");
                                // At most ten entries are logged; with 14 entries, ten are printed
                                // followed by a line counting the remaining 4.
                                foreach (var item in directories.Take(10))
                                {
                                    LogError($"    - {item}");
                                }
                                if (directories.Count > 10)
                                {
                                    LogError($"    ... 他 {directories.Count - 10} 個");
                                }
                            }
                            else
                            {
                                LogError($"  ルートディレクトリは空です");
                            }
                        }
                        catch (Exception listEx)
                        {
                            LogError($"  ディレクトリ一覧取得失敗: {listEx.Message}");
                        }
                        
                        LogError("");
                        LogError("💡 解決方法:");
                        LogError("  - レジストリの FTP_RemotePath を確認");
                        LogError("  - 空文字列 \"\" または \"/\" を試す");
                        LogError("  - ファイル名のみを指定 (ディレクトリパスなし)");
                    }
                }
                
                // Inner exceptions are reported two levels deep on the console and in the file.
                if (webEx.InnerException != null)
                {
                    LogError($"  内部例外: {webEx.InnerException.GetType().Name}");
                    LogError($"  内部メッセージ: {webEx.InnerException.Message}");
                    
                    // 内部例外の内部例外もチェック
                    if (webEx.InnerException.InnerException != null)
                    {
                        LogError($"  さらに内部: {webEx.InnerException.InnerException.Message}");
                    }
                }
                
                LogVerbose($"  詳細: {webEx}");
                // The full exception with its stack trace goes only to the log file.
                Logger.Exception(webEx, $"FTPアップロード失敗: {remoteFilePath}");
                // Rethrown unchanged, so callers receive the original WebException rather than a
                // wrapper.
                throw;
            }
            catch (Exception ex)
            {
                // Reached by non-web failures after the probes, such as an I/O error while reading
                // the file.
                LogError($"✗ アップロードエラー: {ex.Message}");
                if (ex.InnerException != null)
                {
                    LogError($"  内部例外: {ex.InnerException.Message}");
                }
                LogVerbose($"  詳細: {ex}");
                Logger.Exception(ex, $"FTPアップロード中に予期しないエラー: {remoteFilePath}");
                throw;
            }
        }

        /// <summary>
        /// ファイルをダウンロード
        /// </summary>
        public async Task DownloadFileAsync(string remoteFilePath, string localFilePath)
        {
            // Unlike upload there is no DNS or port probe, and errors propagate unwrapped and
            // unlogged.
            string ftpUri = $"ftp://{_server}:{_port}/{remoteFilePath.TrimStart('/')}";
            
            var request = (FtpWebRequest)WebRequest.Create(ftpUri);
            request.Method = WebRequestMethods.Ftp.DownloadFile;
            request.Credentials = new NetworkCredential(_username, _password);
            request.UsePassive = _usePassive;
            request.UseBinary = true;
            request.KeepAlive = false;
            request.Timeout = _timeout;
            request.ReadWriteTimeout = _timeout;

            if (_enableSsl)
            {
                request.EnableSsl = true;
            }

            // The using declarations are disposed in reverse order when the method ends: file
            // stream, response stream, then response.
            using var response = (FtpWebResponse)await request.GetResponseAsync();
            using var responseStream = response.GetResponseStream();
            // Opened only after the server has replied successfully, so a failed request creates
            // no local file; FileMode.Create overwrites an existing file.
            using var fileStream = new FileStream(localFilePath, FileMode.Create, FileAccess.Write);
            
            // Streams the data across, so the download is not held fully in memory.
            await responseStream.CopyToAsync(fileStream);
            Console.WriteLine($"✓ FTPダウンロード完了: {response.StatusDescription.Trim()}");
        }

        /// <summary>
        /// ディレクトリを作成
        /// </summary>
        public async Task CreateDirectoryIfNotExistsAsync(string remotePath)
        {
            string ftpUri = $"ftp://{_server}:{_port}/{remotePath.TrimStart('/')}";
            
            try
            {
                var request = (FtpWebRequest)WebRequest.Create(ftpUri);
                // This request sets neither UseBinary nor KeepAlive, unlike upload and download.
                request.Method = WebRequestMethods.Ftp.MakeDirectory;
                request.Credentials = new NetworkCredential(_username, _password);
                request.UsePassive = _usePassive;
                request.Timeout = _timeout;

                if (_enableSsl)
                {
                    request.EnableSsl = true;
                }

                // The response is awaited only to complete the command and is then disposed.
                using var response = (FtpWebResponse)await request.GetResponseAsync();
                Console.WriteLine($"✓ ディレクトリ作成: {remotePath}");
            }
            catch (WebException ex)
            {
                // ディレクトリが既に存在する場合はエラーを無視
                if (ex.Response is FtpWebResponse response && 
                    response.StatusCode == FtpStatusCode.ActionNotTakenFileUnavailable)
                {
                    Console.WriteLine($"  ディレクトリは既に存在します: {remotePath}");
                }
                else
                {
                    // Any other reply, or a failure with no FTP reply, reaches the caller
                    // unchanged.
                    throw;
                }
            }
        }

        /// <summary>
        /// FTPディレクトリ一覧取得
        /// </summary>
        public async Task<List<string>> ListDirectoryAsync(string remotePath)
        {
            string ftpUri = $"ftp://{_server}:{_port}/{remotePath.TrimStart('/')}";
            
            var request = (FtpWebRequest)WebRequest.Create(ftpUri);
            // Name-only listing; each line the server returns becomes one entry.
            request.Method = WebRequestMethods.Ftp.ListDirectory;
            request.Credentials = new NetworkCredential(_username, _password);
            request.UsePassive = _usePassive;
            request.Timeout = _timeout;

            if (_enableSsl)
            {
                request.EnableSsl = true;
            }

            var fileList = new List<string>();

            using var response = (FtpWebResponse)await request.GetResponseAsync();
            using var responseStream = response.GetResponseStream();
            using var reader = new StreamReader(responseStream);
            
            string? line;
            while ((line = await reader.ReadLineAsync()) != null)
            {
                // Lines are kept as sent, with no trimming or filtering; an empty reply gives an
                // empty list.
                fileList.Add(line);
            }

            return fileList;
        }

        /// <summary>
        /// ディレクトリ一覧取得（詳細付き - パーミッションと権限情報を含む）
        /// </summary>
        public async Task<List<string>> ListDirectoryDetailsAsync(string remotePath)
        {
            string ftpUri = $"ftp://{_server}:{_port}/{remotePath.TrimStart('/')}";
            
            var request = (FtpWebRequest)WebRequest.Create(ftpUri);
            // Full listing whose lines use the server's own format; they are returned without
            // parsing.
            request.Method = WebRequestMethods.Ftp.ListDirectoryDetails;
            request.Credentials = new NetworkCredential(_username, _password);
            request.UsePassive = _usePassive;
            request.Timeout = _timeout;

            if (_enableSsl)
            {
                request.EnableSsl = true;
            }

            var fileList = new List<string>();

            using var response = (FtpWebResponse)await request.GetResponseAsync();
            using var responseStream = response.GetResponseStream();
            using var reader = new StreamReader(responseStream);
            
            string? line;
            while ((line = await reader.ReadLineAsync()) != null)
            {
                fileList.Add(line);
            }

            return fileList;
        }

        /// <summary>
        /// 接続テスト
        /// </summary>
        public async Task<bool> TestConnectionAsync()
        {
            // Any exception, from URI creation through the reply, turns into false plus a console
            // message, so callers never see it thrown.
            try
            {
                string ftpUri = $"ftp://{_server}:{_port}/";
                
                var request = (FtpWebRequest)WebRequest.Create(ftpUri);
                // Success means the root listing command was accepted; the listing itself is never
                // read.
                request.Method = WebRequestMethods.Ftp.ListDirectory;
                request.Credentials = new NetworkCredential(_username, _password);
                request.UsePassive = _usePassive;
                request.Timeout = _timeout;

                if (_enableSsl)
                {
                    request.EnableSsl = true;
                }

                using var response = (FtpWebResponse)await request.GetResponseAsync();
                Console.WriteLine($"✓ FTP接続成功: {_server}:{_port}");
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"✗ FTP接続失敗: {ex.Message}");
                return false;
            }
        }
    }
}

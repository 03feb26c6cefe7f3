/*
 * Turns a command line into one FtpClient call and maps the outcome to an exit code. Main
 * initializes the Logger, runs RunAsync and closes the Logger on every path, so any exception that
 * escapes becomes a logged error and exit code 1. RunAsync splits the arguments into flags, valued
 * options and positional words, builds a single FtpClient from them, and dispatches on the first
 * positional word. Whenever the arguments don't fit a command, it prints the usage text and
 * returns 1.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace FTPSWinNet
{
    /// <summary>
    /// コマンドラインからFtpClientを実行するエントリポイント
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Printed by ShowUsage; bracketed arguments are optional, and list and details fall back
        /// to the root when no path is given.
        /// </summary>
        private const string Usage =
@"使い方: FTPSWinNet <command> [arguments] --server HOST [--port N] --user NAME --password PW [--active] [--ssl] [--timeout MS] [--verbose]
  upload LOCAL REMOTE      ファイルをアップロード
  download REMOTE LOCAL    ファイルをダウンロード
  mkdir REMOTE             ディレクトリを作成（存在しない場合）
  list [REMOTE]            ディレクトリ一覧（名前のみ、既定: /）
  details [REMOTE]         ディレクトリ一覧（詳細付き、既定: /）
  test                     接続テスト";

        public static async Task<int> Main(string[] args)
        {
            Logger.Initialize();
            try
            {
                return await RunAsync(args);
            }
            catch (Exception ex)
            {
                Logger.Error($"✗ エラー: {ex.Message}");
                // Error writes only the message, and the exception itself is handed separately to
                // Exception.
                Logger.Exception(ex, "コマンド実行失敗");
                return 1;
            }
            finally
            {
                // Runs after the return value is decided and also after an exception, so the log
                // is closed on every exit.
                Logger.Close();
            }
        }

        private static async Task<int> RunAsync(string[] args)
        {
            var positional = new List<string>();
            var options = new Dictionary<string, string>();
            var flags = new HashSet<string>();

            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--active":
                    case "--ssl":
                    case "--verbose":
                        flags.Add(args[i]);
                        break;
                    case "--server":
                    case "--port":
                    case "--user":
                    case "--password":
                    case "--timeout":
                        // An option at the end of the arguments with no value is a usage error;
                        // otherwise i advances past the consumed value, and a repeated option
                        // keeps its last value.
                        if (i + 1 >= args.Length) return ShowUsage();
                        options[args[i]] = args[++i];
                        break;
                    default:
                        // Any other word beginning with -- is an unknown option.
                        if (args[i].StartsWith("--")) return ShowUsage();
                        positional.Add(args[i]);
                        break;
                }
            }

            // The command word, server, user and password are required; port and timeout have
            // defaults.
            if (positional.Count == 0 ||
                !options.TryGetValue("--server", out var server) ||
                !options.TryGetValue("--user", out var user) ||
                !options.TryGetValue("--password", out var password))
            {
                return ShowUsage();
            }

            // Passive mode is the default and --active turns it off; a non-numeric --port or
            // --timeout makes int.Parse throw, which Main turns into exit code 1.
            var client = new FtpClient(
                server,
                options.TryGetValue("--port", out var port) ? int.Parse(port) : 21,
                user,
                password,
                usePassive: !flags.Contains("--active"),
                enableSsl: flags.Contains("--ssl"),
                timeout: options.TryGetValue("--timeout", out var timeout) ? int.Parse(timeout) : 30000,
                verbose: flags.Contains("--verbose"));

            var rest = positional.Skip(1).ToList();
            // Only list and details use this: with one argument, for example list /docs, it is
            // that path, and with none it is /.
            string remotePath = rest.Count == 1 ? rest[0] : "/";

            switch (positional[0])
            {
                // Each when clause checks the argument count, so a known command with the wrong
                // count falls through to default; for example, upload with only a local path
                // prints the usage.
                case "upload" when rest.Count == 2:
                    await client.UploadFileAsync(rest[0], rest[1]);
                    return 0;
                case "download" when rest.Count == 2:
                    await client.DownloadFileAsync(rest[0], rest[1]);
                    return 0;
                case "mkdir" when rest.Count == 1:
                    await client.CreateDirectoryIfNotExistsAsync(rest[0]);
                    return 0;
                case "list" when rest.Count <= 1:
                    (await client.ListDirectoryAsync(remotePath)).ForEach(Console.WriteLine);
                    return 0;
                case "details" when rest.Count <= 1:
                    (await client.ListDirectoryDetailsAsync(remotePath)).ForEach(Console.WriteLine);
                    return 0;
                case "test" when rest.Count == 0:
                    // The client's success flag decides the exit code directly.
                    return await client.TestConnectionAsync() ? 0 : 1;
                default:
                    return ShowUsage();
            }
        }

        private static int ShowUsage()
        {
            Console.WriteLine(Usage);
            return 1;
        }
    }
}

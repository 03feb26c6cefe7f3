/*
 * End-to-end tests that launch the built program as a separate dotnet process against a local
 * vsftpd and check its exit code, console output and side effects. Each test gets its own
 * temporary work folder, used as the working directory and data home, plus a unique file name, so
 * files in the shared server folder don't collide. Server state is arranged and checked by reading
 * and writing ServerRoot directly. The vsftpd log is searched to confirm which FTP commands a
 * session sent.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace FTPSWinNet.Tests
{
    /// <summary>
    /// ビルドしたFTPSWinNetをプロセスとして実行し、server/start が起動したvsftpdに対して試す
    /// </summary>
    public class ProgramTests
    {
        private const string ServerRoot = "/srv/ftpswinnet";
        private const string ServerLog = "/var/log/ftpswinnet-vsftpd.log";
        /// <summary>
        /// Base connection options for the local vsftpd, with a timeout below the program's 30000
        /// ms default.
        /// </summary>
        private static readonly string[] Server =
            { "--server", "127.0.0.1", "--port", "2121", "--user", "ftpuser", "--password", "ftppass", "--timeout", "20000" };

        /// <summary>
        /// xUnit creates a new instance for each test, so every test has its own work folder and
        /// file name.
        /// </summary>
        private readonly string _work = Directory.CreateTempSubdirectory("ftpswinnet").FullName;
        private readonly string _name = $"t{Guid.NewGuid():N}.txt";

        private (int Code, string Output) Run(params string[] args)
        {
            var info = new ProcessStartInfo("dotnet")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                WorkingDirectory = _work,
            };
            // Runs the DLL next to the test assembly, adding each argument separately so none
            // needs quoting.
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "FTPSWinNet.dll"));
            args.ToList().ForEach(info.ArgumentList.Add);
            // Points the program's data folder at the work folder; the log test expects the log
            // files under FTPSWinNet/Logs there.
            info.Environment["XDG_DATA_HOME"] = _work;

            using var process = Process.Start(info)!;
            // Standard output comes first and standard error after it, so assertions search both
            // streams as one string.
            string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
            process.WaitForExit();
            return (process.ExitCode, output);
        }

        // 後の引数が前のオプションを上書きする
        private (int Code, string Output) RunOnServer(params string[] args) => Run(Server.Concat(args).ToArray());

        private string WriteLocal(string content)
        {
            // The file is written into the work folder but returned as a bare name, which resolves
            // because the process runs in that folder.
            File.WriteAllText(Path.Combine(_work, _name), content);
            return _name;
        }

        // request を送ったログイン後のセッションが command も送ったことを vsftpd のログで確認
        private static void AssertSessionSent(string request, string command)
        {
            var log = File.ReadAllLines(ServerLog);
            // Takes the newest log line ending with the quoted request and extracts its [pid N]
            // tag. The command check needs only the opening quote, so "PORT " matches a PORT line
            // whatever address follows.
            string pid = Regex.Match(log.Last(l => l.EndsWith($"\"{request}\"")), @"\[pid \d+\]").Value;
            Assert.Contains(log, l => l.Contains(pid) && l.Contains($"\"{command}"));
        }

        [Fact]
        public void Upload_PutsTheSameBytesInTheServerFolder()
        {
            var (code, output) = RunOnServer("upload", WriteLocal("アップロード"), _name, "--verbose");

            Assert.Equal(0, code);
            Assert.Contains("[FTP] === FTP アップロード正常終了 ===", output);
            // The uploaded text is checked by reading the file straight from the server folder.
            Assert.Equal("アップロード", File.ReadAllText(Path.Combine(ServerRoot, _name)));
        }

        [Fact]
        public void Download_WritesTheServerFileLocally()
        {
            // The server file is created directly in the server folder, without going through FTP.
            File.WriteAllText(Path.Combine(ServerRoot, _name), "ダウンロード");

            Assert.Equal(0, RunOnServer("download", _name, "local.txt").Code);
            Assert.Equal("ダウンロード", File.ReadAllText(Path.Combine(_work, "local.txt")));
        }

        [Fact]
        public void Mkdir_MakesTheFolderThenSaysItExists()
        {
            Assert.Contains("✓ ディレクトリ作成", RunOnServer("mkdir", _name).Output);
            Assert.True(Directory.Exists(Path.Combine(ServerRoot, _name)));

            // A second run on the existing folder still exits 0 and reports it as already present.
            var (code, output) = RunOnServer("mkdir", _name);
            Assert.Equal(0, code);
            Assert.Contains("既に存在", output);
        }

        [Theory]
        [InlineData("list", "^{0}$")]
        [InlineData("details", "^-rw-r--r-- .* {0}$")]
        public void ListAndDetails_ShowTheFile(string command, string line)
        {
            File.WriteAllText(Path.Combine(ServerRoot, _name), "");

            var (code, output) = RunOnServer(command);
            Assert.Equal(0, code);
            // The name is escaped before formatting, and Multiline lets ^ and $ match each output
            // line: list must print the bare name alone, and details a line starting with the
            // permissions and ending with the name.
            Assert.Matches(new Regex(string.Format(line, Regex.Escape(_name)), RegexOptions.Multiline), output);
        }

        [Fact]
        public void Test_PassesWithGoodCredentialsAndFailsWithAWrongPassword()
        {
            Assert.Equal(0, RunOnServer("test").Code);

            // The later --password overrides ftppass, so only the login fails.
            var (code, output) = RunOnServer("test", "--password", "wrong");
            Assert.Equal(1, code);
            Assert.Contains("FTP接続失敗", output);
        }

        [Fact]
        public void Ssl_UploadsAndLists_ActiveModeDownloads()
        {
            Assert.Equal(0, RunOnServer("upload", WriteLocal("FTPS"), _name, "--ssl").Code);
            // Confirms the session that stored the file also requested a protected data channel.
            AssertSessionSent($"STOR {_name}", "PROT P");
            Assert.Equal("FTPS", File.ReadAllText(Path.Combine(ServerRoot, _name)));
            Assert.Contains(_name, RunOnServer("list", "--ssl").Output);

            // The download runs without --ssl, and the PORT check shows the session used active
            // mode.
            Assert.Equal(0, RunOnServer("download", _name, "active.txt", "--active").Code);
            AssertSessionSent($"RETR {_name}", "PORT ");
            Assert.Equal("FTPS", File.ReadAllText(Path.Combine(_work, "active.txt")));
        }

        [Fact]
        public void Log_HasHeaderEntriesAndFooter_KeepsExceptionsInTheFile_AndRemovesOldLogs()
        {
            string logs = Directory.CreateDirectory(Path.Combine(_work, "FTPSWinNet", "Logs")).FullName;
            string old = Path.Combine(logs, "FTPSWinNet_old.log"), recent = Path.Combine(logs, "FTPSWinNet_recent.log");
            File.WriteAllText(old, "");
            // Ages of 31 and 29 days put one file on each side of the program's log retention
            // cutoff.
            File.SetLastWriteTime(old, DateTime.Now.AddDays(-31));
            File.WriteAllText(recent, "");
            File.SetLastWriteTime(recent, DateTime.Now.AddDays(-29));

            // The local file does not exist, so the command fails.
            var (code, output) = RunOnServer("upload", "missing.txt", _name);

            Assert.Equal(1, code);
            Assert.Contains("ローカルファイルが見つかりません", output);
            // The stack trace is expected only in the log file, not on the console.
            Assert.DoesNotContain("スタックトレース", output);
            Assert.False(File.Exists(old));
            Assert.True(File.Exists(recent));
            // After cleanup, the only file besides the recent one is the log from this run.
            string log = File.ReadAllText(Directory.GetFiles(logs).Single(f => f != recent));
            Assert.StartsWith("=== FTPSWinNet ログ開始 ===", log);
            Assert.Contains("[ERROR] ✗ エラー: ローカルファイルが見つかりません", log);
            Assert.Contains("スタックトレース:", log);
            Assert.Contains("=== FTPSWinNet ログ終了 ===", log);
        }

        [Fact]
        public void Upload_RefusedWith553_PrintsTheGuidanceAndTheRootListing()
        {
            File.WriteAllText(Path.Combine(ServerRoot, _name), "");

            // The missing subfolder makes the server refuse the upload with 553, which the program
            // answers with guidance and a root listing.
            var (code, output) = RunOnServer("upload", WriteLocal("x"), $"missing/{_name}");

            Assert.Equal(1, code);
            Assert.Contains("553 Could not create file.", output);
            Assert.Contains("📁 サーバーがファイル作成を拒否しました", output);
            Assert.Contains("ルートディレクトリ (/) の内容:", output);
            Assert.Contains("💡 解決方法:", output);
        }

        [Fact]
        public void Upload_ToAClosedPort_ReportsThePortError()
        {
            // Port 2199 overrides 2121, and the test expects nothing to be listening there.
            var (code, output) = RunOnServer("upload", WriteLocal("x"), _name, "--port", "2199", "--verbose");

            Assert.Equal(1, code);
            Assert.Contains("✗ ポート接続エラー: 127.0.0.1:2199", output);
            Assert.DoesNotContain("✓ ポート 2199 への接続成功", output);
        }

        [Fact]
        public void UsageErrors_PrintTheUsageAndExit1()
        {
            foreach (var (code, output) in new[]
                { RunOnServer(), RunOnServer("upload", "a"), RunOnServer("rename"), Run("test", "--server", "127.0.0.1") })
            {
                Assert.Equal(1, code);
                Assert.Contains("使い方: FTPSWinNet", output);
            }
        }
    }
}

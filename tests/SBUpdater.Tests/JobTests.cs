/*
 * End-to-end tests that run the updater's Main against the shared local HTTP and FTP servers and
 * then inspect the install folder, console output and registry. Each test builds its own Case, so
 * remote and install folders are never shared, and the collection attribute ties every test to the
 * one server fixture. Tests that write registry values under the current user delete them in
 * finally blocks. Some tests call UpdaterService directly to reach behaviour the command line
 * cannot show, such as a blocked synchronization context or the self-swap script.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using Xunit;

namespace SBUpdater.Tests
{
    [Collection("servers")]
    public sealed class JobTests
    {
        /// <summary>
        /// Registry key under the current user that the updater reads; tests set values here and
        /// delete only the values they set.
        /// </summary>
        private const string RegPath = @"SOFTWARE\Ixvetra\RalviniaBraille";
        private readonly Servers _servers;

        public JobTests(Servers servers) => _servers = servers;

        [Fact]
        public void Http_update_extracts_zip_places_file_restarts_main_app_and_skips_installed_file()
        {
            var c = new Case(_servers);
            // Zip entries hold "zip:" plus their own name, so assertions can tell zip content from
            // files served directly.
            c.ServeZip("app.zip", "readme.txt", "docs/a.txt");
            c.Serve("b.dat", "new-b");
            // The second entry's target puts b.dat under lib in the install folder instead of at
            // its remote name.
            c.Manifest("1.2.0", "{\"name\":\"app.zip\"},{\"name\":\"b.dat\",\"target\":\"lib/b.dat\"}");

            var (code, output) = c.Http("--silent");

            Assert.Equal(0, code);
            Assert.Contains("업데이트 완료", output);
            Assert.Equal("zip:docs/a.txt", c.Installed("docs/a.txt"));
            Assert.Equal("new-b", c.Installed("lib/b.dat"));
            // StartedLines polls started.log next to the installed executable, so a count of 1
            // shows it was launched once after the update.
            Assert.Equal(1, c.StartedLines(1));

            // 같은 크기에 더 새로운 설치본은 다시 받지 않는다; --no-restart면 재실행하지 않는다
            Case.Write(Path.Combine(c.Install, "lib", "b.dat"), "old-b");
            (code, output) = c.Http("--silent", "--no-restart");

            // Second run: the installed b.dat now has the same length as the served one ("old-b"
            // and "new-b" are five bytes each), and the test expects no download of it and no
            // restart line.
            Assert.Equal(0, code);
            Assert.DoesNotContain("다운로드 시작(HTTP): b.dat", output);
            Assert.Equal("old-b", c.Installed("lib/b.dat"));
            Assert.DoesNotContain("재실행", output);
        }

        [Fact]
        public void Ftp_update_keeps_folder_structure_and_needs_credentials()
        {
            var c = new Case(_servers);
            c.Serve("Excel/x1.txt", "x1");
            c.Serve("Excel/sub/deep/x3.txt", "x3");
            // An empty remote directory must still be created in the install folder, which is
            // checked below.
            Directory.CreateDirectory(Path.Combine(c.Remote, "Excel", "empty"));
            c.Serve("Word/x1.txt", "w1");
            c.Serve("x1.txt", "root");
            // Two folders and the root all hold a file named x1.txt, so each copy must land under
            // its own target for the contents to stay apart.
            c.Manifest("1.2.0", "{\"name\":\"Excel\",\"target\":\"Excel\"},{\"name\":\"Word\",\"target\":\"Word\"},{\"name\":\"x1.txt\"}");

            // The FTP fixture accepts only user sb with password pw.
            var (code, _) = c.Ftp("--user", "sb", "--password", "pw", "--silent", "--no-restart");

            Assert.Equal(0, code);
            Assert.Equal("x1", c.Installed("Excel/x1.txt"));
            Assert.Equal("w1", c.Installed("Word/x1.txt"));
            Assert.Equal("root", c.Installed("x1.txt"));
            Assert.Equal("x3", c.Installed("Excel/sub/deep/x3.txt"));
            Assert.True(Directory.Exists(Path.Combine(c.Install, "Excel", "empty")));

            (code, var output) = c.Ftp("--silent");
            // Without --user there is no credential, and the run is expected to exit with 1 and a
            // missing-credentials message.
            Assert.Equal(1, code);
            Assert.Contains("자격 증명 없음", output);
        }

        [Fact]
        public void Check_reads_local_version_from_exe_else_version_ini()
        {
            var exe = new Case(_servers);
            Case.Write(Path.Combine(exe.Install, "Version.ini"), "0\n0.1");
            exe.Manifest("1.0.0.0");
            var (code, output) = exe.Http("--check");
            Assert.Equal(0, code);
            Assert.Contains("최신 버전입니다.", output);

            // With --force the check goes on to print release notes, and the manifest's
            // "first\nsecond" escape must reach the console as two lines.
            output = exe.Http("--check", "--force").output;
            Assert.Contains("first" + Environment.NewLine + "second", output);

            var ini = new Case(_servers, mainApp: false);
            // Without the executable, the last non-empty line is the local version: 0.1 here,
            // while the earlier 9.9 and the trailing blank lines are ignored.
            Case.Write(Path.Combine(ini.Install, "Version.ini"), "9.9\n0.1\n\n");
            ini.Manifest("1.0.0.0");
            Assert.Contains("새 버전이 있습니다: 0.1 → 1.0.0.0", ini.Http("--check").output);

            // UI 스레드처럼 막힌 컨텍스트에서 FTP로 CheckOnly를 불러도 교착되지 않는다
            var service = new UpdaterService(new CommandLineOptions { Server = "127.0.0.1:" + _servers.FtpPort, RemotePath = ini.Name, FtpUser = "sb", FtpPassword = "pw", InstallDir = ini.Install }, null);
            bool? needed = null;
            // BlockedUi drops every posted callback, so any continuation that tries to resume on
            // this thread never runs and CheckOnly would hang.
            var ui = new Thread(() => { SynchronizationContext.SetSynchronizationContext(new BlockedUi()); needed = service.CheckOnly(); }) { IsBackground = true };
            ui.Start();
            // A false Join after 20 seconds means CheckOnly deadlocked on the blocked context.
            Assert.True(ui.Join(TimeSpan.FromSeconds(20)));
            Assert.True(needed);

            File.Delete(Path.Combine(ini.Remote, "manifest.json"));
            // With no manifest on the server, --check exits with 1.
            Assert.Equal(1, ini.Http("--check").code);
        }

        [Fact]
        public void Suppress_holds_for_this_remote_version_only()
        {
            var c = new Case(_servers);
            c.Manifest("1.2.0");
            try
            {
                // Suppression is kept in the registry value UpdateSuppressVersion, cleared in
                // finally, and holds only for 1.2.0; publishing 1.3.0 brings the notice back.
                Assert.Equal(0, c.Http("--suppress").code);
                Assert.Contains("알림이 억제된 버전입니다: 1.2.0", c.Http("--check").output);

                c.Manifest("1.3.0");
                Assert.Contains("새 버전이 있습니다", c.Http("--check").output);
            }
            finally
            {
                using var key = Registry.CurrentUser.OpenSubKey(RegPath, true);
                key?.DeleteValue("UpdateSuppressVersion", false);
            }
        }

        [Fact]
        public void Defer_stages_the_update_and_leaves_install_unchanged()
        {
            var c = new Case(_servers);
            c.ServeZip("app.zip", "readme.txt");
            c.Serve("b.dat", "new-b");
            c.Manifest("1.2.0", "{\"name\":\"app.zip\"},{\"name\":\"b.dat\",\"target\":\"lib/b.dat\"}");
            Case.Write(Path.Combine(c.Install, "readme.txt"), "old");

            // --defer must exit 0 while leaving the old readme.txt in place and lib/b.dat absent
            // from the install folder.
            var (code, _) = c.Http("--silent", "--defer");

            Assert.Equal(0, code);
            // The staging folder name joins "app-" and the manifest version, here app-1.2.0, and
            // update.pending holds that version.
            var staging = Path.Combine(c.Install, "Staging", "app-1.2.0");
            Assert.Equal("zip:readme.txt", File.ReadAllText(Path.Combine(staging, "readme.txt")));
            Assert.Equal("new-b", File.ReadAllText(Path.Combine(staging, "lib", "b.dat")));
            // The staged Version.ini must end with the new version.
            Assert.Equal("1.2.0", File.ReadAllLines(Path.Combine(staging, "Version.ini")).Last());
            Assert.Equal("1.2.0", c.Installed("update.pending"));
            Assert.Equal("old", c.Installed("readme.txt"));
            Assert.False(File.Exists(Path.Combine(c.Install, "lib", "b.dat")));
        }

        [Fact]
        public void Apply_staged_moves_staged_files_in_and_restarts()
        {
            var c = new Case(_servers);
            // With no pending marker or staging folder, apply-staged has nothing to apply and
            // exits 1.
            Assert.Equal(1, Case.Run("--apply-staged", "--install-dir", c.Install).code);

            // The staging folder, pending marker and older Version.ini are written by hand in the
            // layout a --defer run leaves.
            var staging = Path.Combine(c.Install, "Staging", "app-1.2.0");
            Case.Write(Path.Combine(staging, "lib", "b.dat"), "new-b");
            Case.Write(Path.Combine(staging, "Version.ini"), "0\n1.2.0");
            Case.Write(Path.Combine(c.Install, "Version.ini"), "0\n1.0.0");
            Case.Write(Path.Combine(c.Install, "update.pending"), "1.2.0");

            Assert.Equal(0, Case.Run("--apply-staged", "--install-dir", c.Install, "--silent").code);

            // Afterwards the staged file is in place, the version is 1.2.0, the marker and staging
            // folder are gone, and the executable has started once.
            Assert.Equal("new-b", c.Installed("lib/b.dat"));
            Assert.Equal("1.2.0", File.ReadAllLines(Path.Combine(c.Install, "Version.ini")).Last());
            Assert.False(File.Exists(Path.Combine(c.Install, "update.pending")));
            Assert.False(Directory.Exists(staging));
            Assert.Equal(1, c.StartedLines(1));
        }

        [Fact]
        public void Registry_install_folder_wins_unless_no_registry()
        {
            var c = new Case(_servers);
            c.Serve("b.dat", "new-b");
            c.Manifest("1.2.0", "{\"name\":\"b.dat\"}");
            // A separate temp folder that the registry value will point to.
            var registered = Servers.NewDir("reg");
            try
            {
                using (var key = Registry.CurrentUser.CreateSubKey(RegPath))
                    key!.SetValue("SBFolder", registered);

                // With SBFolder set, the registered folder overrides --install-dir; adding
                // --no-registry below sends files to --install-dir again.
                Assert.Equal(0, c.Http("--silent", "--no-restart").code);
                Assert.True(File.Exists(Path.Combine(registered, "b.dat")));
                Assert.False(File.Exists(Path.Combine(c.Install, "b.dat")));

                Assert.Equal(0, c.Http("--silent", "--no-restart", "--no-registry").code);
                Assert.Equal("new-b", c.Installed("b.dat"));
            }
            finally
            {
                using var key = Registry.CurrentUser.OpenSubKey(RegPath, true);
                key?.DeleteValue("SBFolder", false);
            }
        }

        [Fact]
        public void Updater_exe_is_fetched_when_missing_and_never_overwritten_by_a_package()
        {
            var c = new Case(_servers);
            // The updater executable is served alone and inside app.zip with different contents,
            // so the test can see which copy got installed.
            c.Serve("SBUpdater.exe", "server-self");
            c.ServeZip("app.zip", "SBUpdater.exe", "readme.txt");
            c.Manifest("1.2.0", "{\"name\":\"app.zip\"}");

            // First run: no updater exists in the install folder, so the standalone server copy is
            // fetched rather than the zip entry.
            Assert.Equal(0, c.Http("--silent", "--no-restart").code);
            Assert.Equal("server-self", c.Installed("SBUpdater.exe"));
            Assert.Equal("zip:readme.txt", c.Installed("readme.txt"));

            // Once an updater exists locally, the zip copy is skipped with a log line and the
            // local file is kept.
            Case.Write(Path.Combine(c.Install, "SBUpdater.exe"), "old-self");
            var (code, output) = c.Http("--silent", "--no-restart");
            Assert.Equal(0, code);
            Assert.Contains("ZIP 내 SBUpdater.exe는 이미 설치되어 있어 적용하지 않습니다.", output);
            Assert.Equal("old-self", c.Installed("SBUpdater.exe"));
        }

        [Fact]
        public async Task Self_update_starts_the_swap_script_through_cmd()
        {
            // Walks up from the test output folder to the first directory containing stubs, puts
            // that stubs folder first on PATH and makes the work folder current; cmd.exe.log is
            // later expected in the work folder.
            var stubs = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(stubs, "stubs"))) stubs = Path.GetDirectoryName(stubs.TrimEnd('/'))!;
            // The Korean folder name puts non-ASCII text into the script's paths.
            var work = Servers.NewDir("self-한글");
            var oldPath = Environment.GetEnvironmentVariable("PATH");
            var oldDir = Environment.CurrentDirectory;
            Environment.SetEnvironmentVariable("PATH", Path.Combine(stubs, "stubs") + Path.PathSeparator + oldPath);
            Environment.CurrentDirectory = work;
            try
            {
                var service = new UpdaterService(new CommandLineOptions { InstallDir = work }, null);
                // A new executable that does not exist makes scheduling return false.
                Assert.False(await service.ScheduleSelfUpdateAndRestartAsync(Path.Combine(work, "missing.exe")));

                var newExe = Case.Write(Path.Combine(work, "new", "SBUpdater.exe"), "new");
                Assert.True(await service.ScheduleSelfUpdateAndRestartAsync(newExe, "--silent"));
                Assert.True(service.SelfUpdateScheduled);

                // The script path is fixed under the temp folder's SBUpdater directory, the same
                // folder Case.Run deletes before each run.
                var script = Path.Combine(Path.GetTempPath(), "SBUpdater", "sbupdater_selfswap.cmd");
                // The strict decoder throws on bytes that are not UTF-8, and a byte order mark
                // would survive as a leading character and fail the StartsWith check.
                var text = new UTF8Encoding(false, true).GetString(File.ReadAllBytes(script));
                Assert.StartsWith("@echo off", text);
                // chcp 65001 must come after the first character and before "set NEW=", so the
                // non-ASCII path is read under the UTF-8 code page.
                Assert.InRange(text.IndexOf("chcp 65001", StringComparison.Ordinal), 1, text.IndexOf("set NEW=", StringComparison.Ordinal));
                Assert.Contains($"set NEW=\"{newExe}\"", text);
                // The service runs inside the test process, so the script must name this process's
                // id.
                Assert.Contains("set PID=" + Process.GetCurrentProcess().Id, text);

                var log = Path.Combine(work, "cmd.exe.log");
                // Polls up to 100 times at 100 ms, about 10 seconds, for a non-empty log, since
                // cmd runs as a separate process.
                for (var i = 0; i < 100 && (!File.Exists(log) || new FileInfo(log).Length == 0); i++) Thread.Sleep(100);
                Assert.Equal("/C " + script, File.ReadAllText(log).Trim());
            }
            finally
            {
                // PATH and the current directory are process-wide, so both are restored for the
                // tests that follow.
                Environment.SetEnvironmentVariable("PATH", oldPath);
                Environment.CurrentDirectory = oldDir;
            }
        }

        // 게시된 작업을 실행하지 못하는(막힌) UI 스레드의 컨텍스트
        private sealed class BlockedUi : SynchronizationContext
        {
            /// <summary>
            /// Discarding every posted callback means an await that captured this context never
            /// resumes.
            /// </summary>
            public override void Post(SendOrPostCallback d, object? state) { }
        }
    }
}

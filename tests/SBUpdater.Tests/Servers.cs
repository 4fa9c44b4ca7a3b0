/*
 * Shared test fixture that starts real Python HTTP and FTP servers on free loopback ports over one
 * temporary root, plus the per-test Case helper that fills a remote subfolder, prepares an install
 * folder and runs Program.Main in-process with console output captured. xUnit creates one Servers
 * for the "servers" collection and disposes it after those tests. Test parallelization is off for
 * the assembly, which matters because Run swaps the global console writers and deletes a shared
 * temp folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SBUpdater.Tests
{
    /// <summary>
    /// Binds the collection name used by the test classes to one shared Servers instance.
    /// </summary>
    [CollectionDefinition("servers")]
    public sealed class ServersCollection : ICollectionFixture<Servers> { }

    // 한 폴더를 127.0.0.1의 실제 HTTP 서버(http.server)와 FTP 서버(pyftpdlib)로 내보낸다. 각 테스트는 그 아래 자기 폴더(--remote)를 쓴다.
    public sealed class Servers : IDisposable
    {
        public readonly string Root = NewDir("srv");
        /// <summary>
        /// Field initializers run before the constructor, so the root and both ports exist when the
        /// servers are launched.
        /// </summary>
        public readonly int HttpPort = FreePort();
        public readonly int FtpPort = FreePort();
        private readonly Process _http, _ftp;

        public Servers()
        {
            _http = Start($"-m http.server --bind 127.0.0.1 {HttpPort} -d \"{Root}\"", HttpPort);
            // The FTP server accepts user sb with password pw, the credentials the FTP tests pass.
            _ftp = Start($"-m pyftpdlib -i 127.0.0.1 -p {FtpPort} -d \"{Root}\" -u sb -P pw", FtpPort);
        }

        public void Dispose()
        {
            // Kill failures, such as a process that has already exited, are swallowed so disposal
            // runs through both processes.
            foreach (var p in new[] { _http, _ftp }) { try { p.Kill(); } catch { } }
        }

        public static string NewDir(string prefix)
        {
            // The first 8 hex characters of a GUID keep folder names short while making clashes
            // between runs unlikely.
            var dir = Path.Combine(Path.GetTempPath(), "sbu-" + prefix + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(dir);
            return dir;
        }

        private static int FreePort()
        {
            // Port 0 lets the OS pick a free port, read back from the endpoint before the listener
            // is stopped.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            var port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        private static Process Start(string args, int port)
        {
            var p = Process.Start(new ProcessStartInfo("/usr/bin/python3", args) { UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true })!;
            // Output is read and thrown away; draining redirected pipes keeps a talkative server
            // from blocking on a full buffer.
            p.ErrorDataReceived += (_, _) => { };
            p.OutputDataReceived += (_, _) => { };
            p.BeginErrorReadLine();
            p.BeginOutputReadLine();
            // Up to 100 attempts 100 ms apart, about 10 seconds, until the port accepts a TCP
            // connection; otherwise startup fails with an exception.
            for (var i = 0; i < 100; i++)
            {
                try { using var c = new TcpClient("127.0.0.1", port); return p; }
                catch (SocketException) { Thread.Sleep(100); }
            }
            throw new InvalidOperationException("server did not start: " + args);
        }
    }

    // 테스트 하나의 원격 폴더와 설치 폴더(메인 앱 대역 ralviniaBraille.exe 포함)
    public sealed class Case
    {
        private readonly Servers _servers;
        /// <summary>
        /// Name is the remote subfolder under the servers' root and is passed as --remote.
        /// </summary>
        public readonly string Name = "c" + Guid.NewGuid().ToString("N").Substring(0, 8);
        public readonly string Install = Servers.NewDir("inst");
        public string Remote => Path.Combine(_servers.Root, Name);

        public Case(Servers servers, bool mainApp = true)
        {
            _servers = servers;
            Directory.CreateDirectory(Remote);
            // Cases built with mainApp false have no executable, so the local version must come
            // from Version.ini.
            if (mainApp) File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ralviniaBraille.exe"), Path.Combine(Install, "ralviniaBraille.exe"));
        }

        public string Serve(string rel, string content) => Write(Path.Combine(Remote, rel), content);

        public static string Write(string path, string content)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, content);
            return path;
        }

        public void ServeZip(string name, params string[] entries)
        {
            using var zip = ZipFile.Open(Path.Combine(Remote, name), ZipArchiveMode.Create);
            foreach (var e in entries)
            {
                using var w = new StreamWriter(zip.CreateEntry(e).Open());
                // Each entry's content is "zip:" plus its name; docs/a.txt, for example, holds
                // zip:docs/a.txt.
                w.Write("zip:" + e);
            }
        }

        /// <summary>
        /// Builds the JSON by interpolation: files is inserted raw into the array and notes is
        /// quoted as given, so Manifest("1.2.0", notes: null) yields
        /// {"version":"1.2.0","notes":null,"files":[]}.
        /// </summary>
        public void Manifest(string version, string files = "", string? notes = "first\\nsecond") =>
            Serve("manifest.json", $"{{\"version\":\"{version}\",\"notes\":{(notes == null ? "null" : "\"" + notes + "\"")},\"files\":[{files}]}}");

        public string Installed(string rel) => File.ReadAllText(Path.Combine(Install, rel));

        public (int code, string output) Http(params string[] args) =>
            Run(new[] { "--server", "127.0.0.1:" + _servers.HttpPort, "--proto", "http", "--remote", Name, "--install-dir", Install }.Concat(args).ToArray());

        /// <summary>
        /// No --proto is passed, so FTP runs depend on the options' default protocol.
        /// </summary>
        public (int code, string output) Ftp(params string[] args) =>
            Run(new[] { "--server", "127.0.0.1:" + _servers.FtpPort, "--remote", Name, "--install-dir", Install }.Concat(args).ToArray());

        // Program.Main을 사용자가 입력한 인자로 실행하고 콘솔 출력을 모은다. 서비스의 고정 임시 폴더는 매번 비운다.
        public static (int code, string output) Run(params string[] args)
        {
            // Clearing the service's temp folder keeps files such as the self-swap script from
            // carrying over from one run to the next.
            var temp = Path.Combine(Path.GetTempPath(), "SBUpdater");
            if (Directory.Exists(temp)) Directory.Delete(temp, true);
            var sb = new StringBuilder();
            var writer = new StringWriter(sb);
            TextWriter oldOut = Console.Out, oldErr = Console.Error;
            // Both streams share one writer, so the output holds stdout and stderr interleaved in
            // write order.
            Console.SetOut(writer);
            Console.SetError(writer);
            // The finally restores the real console writers even when Main throws.
            try { return (Program.Main(args), sb.ToString()); }
            finally { Console.SetOut(oldOut); Console.SetError(oldErr); }
        }

        // 메인 앱 대역이 다시 실행되어 started.log에 줄이 생길 때까지 기다린다.
        public int StartedLines(int expected)
        {
            var log = Path.Combine(Install, "started.log");
            // Up to 100 polls 100 ms apart; it returns the line count seen, or 0 if the log never
            // appeared, and callers compare that with the expected count.
            for (var i = 0; i < 100 && (!File.Exists(log) || File.ReadAllLines(log).Length < expected); i++) Thread.Sleep(100);
            return File.Exists(log) ? File.ReadAllLines(log).Length : 0;
        }
    }
}

/*
 * Tests single rules of the updater through the Case harness: numeric version comparison, zip path
 * containment, missing notes, command-line exit codes, and public IP lookup with a fallback. The
 * IP test swaps the HTTP transport for a handler that either answers with fixed text or throws.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace SBUpdater.Tests
{
    [Collection("servers")]
    public sealed class RuleTests
    {
        private readonly Servers _servers;

        public RuleTests(Servers servers) => _servers = servers;

        /// <summary>
        /// Parts compare as numbers, so 1.2.10 is newer than 1.2.9 although "10" sorts before "9"
        /// as text; 1.2.0 and 1.2 count as equal, and 1.3 beats 1.2.10 because 3 &gt; 2 at the
        /// second part.
        /// </summary>
        [Theory]
        [InlineData("1.2.9", "1.2.10", true)]
        [InlineData("1.2.0", "1.2", false)]
        [InlineData("1.3", "1.2.10", false)]
        public void Version_compare_is_numeric_per_part(string local, string remote, bool needed)
        {
            // With no executable, Version.ini's single line is the local version.
            var c = new Case(_servers, mainApp: false);
            Case.Write(Path.Combine(c.Install, "Version.ini"), local);
            c.Manifest(remote);

            var output = c.Http("--check").output;

            Assert.Equal(needed, output.Contains("새 버전이 있습니다"));
            Assert.Equal(!needed, output.Contains("최신 버전입니다."));
        }

        [Fact]
        public void Zip_entry_leaving_install_folder_is_skipped_and_the_rest_applied()
        {
            var c = new Case(_servers);
            // ../evil.txt would resolve into the install folder's parent; the run must skip and
            // log it yet still apply ok.txt and exit 0.
            c.ServeZip("app.zip", "../evil.txt", "ok.txt");
            c.Manifest("1.2.0", "{\"name\":\"app.zip\"}");

            var (code, output) = c.Http("--silent", "--no-restart");

            Assert.Equal(0, code);
            Assert.Contains("ZIP 항목 경로가 설치 폴더를 벗어나 건너뜁니다: ../evil.txt", output);
            Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(c.Install)!, "evil.txt")));
            Assert.Equal("zip:ok.txt", c.Installed("ok.txt"));
        }

        [Fact]
        public void Manifest_without_notes_says_so()
        {
            var c = new Case(_servers);
            c.Manifest("1.2.0", notes: null);

            Assert.Contains("릴리즈 노트 정보가 없습니다.", c.Http("--check").output);
        }

        [Fact]
        public void Command_line_errors_exit_with_their_codes()
        {
            // An unknown switch and a value switch with no value both make Parse return null,
            // giving exit 2.
            Assert.Equal(2, Case.Run("--bogus").code);
            Assert.Equal(2, Case.Run("--server").code);

            // A parsable line with no server runs the full update, which fails with exit 1 and a
            // message.
            var (code, output) = Case.Run("--install-dir", Servers.NewDir("noserver"));
            Assert.Equal(1, code);
            Assert.Contains("서버 주소가 설정되지 않았습니다.", output);
        }

        [Fact]
        public async Task Public_ip_comes_from_the_service_else_this_machine()
        {
            // The answer carries surrounding whitespace, which the returned address must not keep.
            Assert.Equal("198.51.100.7", await UpdaterService.GetPublicIPAsync(new HttpClient(new Answer(" 198.51.100.7\n"))));

            // A thrown HttpRequestException makes GetPublicIPAsync fall back to GetInternalIP,
            // whose result must be an IPv4 address.
            var fallback = await UpdaterService.GetPublicIPAsync(new HttpClient(new Answer(null)));
            Assert.Equal(UpdaterService.GetInternalIP(), fallback);
            Assert.Equal(AddressFamily.InterNetwork, IPAddress.Parse(fallback).AddressFamily);
        }

        private sealed class Answer : HttpMessageHandler
        {
            private readonly string? _body;

            public Answer(string? body) => _body = body;

            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
                _body == null
                    ? Task.FromException<HttpResponseMessage>(new HttpRequestException("down"))
                    : Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(_body) });
        }
    }
}

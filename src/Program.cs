/*
 * Console entry point: parses the arguments, builds the update service with a console callback,
 * and runs one of four modes. Check and suppress first load the local and remote versions and exit
 * with 1 if that fails; apply-staged and the full run report their own success. Exit codes are 0
 * for success, 1 for any failure or exception, and 2 for an unusable command line, after the usage
 * text goes to standard error.
 */
using System;
using System.Threading.Tasks;

namespace SBUpdater
{
    public static class Program
    {
        private const string Usage =
            "사용법: SBUpdater.exe [--check | --suppress | --apply-staged]\n" +
            "  [--server HOST[:PORT]] [--proto ftp|http|https] [--remote PATH] [--user NAME] [--password PASS]\n" +
            "  [--install-dir DIR] [--manifest FILE]\n" +
            "  [--silent] [--from-app] [--force] [--no-restart] [--defer] [--kill-on-silent] [--no-registry]";

        /// <summary>
        /// Main stays synchronous and blocks on RunAsync, returning its exit code.
        /// </summary>
        public static int Main(string[] args) => RunAsync(args).GetAwaiter().GetResult();

        private static async Task<int> RunAsync(string[] args)
        {
            var opt = CommandLineOptions.Parse(args);
            if (opt == null)
            {
                Console.Error.WriteLine(Usage);
                return 2;
            }

            try
            {
                var service = new UpdaterService(opt, new ConsoleCallback());
                switch (opt.Mode)
                {
                    case "--check":
                        // Versions are loaded before any comparison, and the manifest is fetched
                        // only in the branch that prints release notes.
                        if (!await service.InitializeVersionsAsync().ConfigureAwait(false)) return 1;
                        if (!service.IsUpdateNeeded())
                            Console.WriteLine("최신 버전입니다.");
                        else if (service.IsSuppressed())
                            Console.WriteLine("알림이 억제된 버전입니다: " + service.RemoteVersion);
                        else
                        {
                            await service.EnsureManifestAsync().ConfigureAwait(false);
                            Console.WriteLine($"새 버전이 있습니다: {service.LocalVersion} → {service.RemoteVersion}");
                            Console.WriteLine(service.GetReleaseNotes());
                        }
                        return 0;
                    case "--suppress":
                        if (!await service.InitializeVersionsAsync().ConfigureAwait(false)) return 1;
                        service.SuppressCurrentRemoteVersion();
                        Console.WriteLine("이 버전의 알림을 억제합니다: " + service.RemoteVersion);
                        return 0;
                    case "--apply-staged":
                        return await service.ApplyStagedUpdateAsync(true).ConfigureAwait(false) ? 0 : 1;
                    default:
                        var result = await service.RunFullAsync().ConfigureAwait(false);
                        Console.WriteLine(result.Message);
                        return result.Success ? 0 : 1;
                }
            }
            catch (Exception ex)
            {
                // Any exception from the service ends here as exit code 1, with only its message
                // printed to standard error.
                Console.Error.WriteLine("오류: " + ex.Message);
                return 1;
            }
        }

        /// <summary>
        /// Sends service log, status and progress to standard output, with status and progress
        /// lines prefixed.
        /// </summary>
        private sealed class ConsoleCallback : IUpdaterCallback
        {
            public void Log(string message) => Console.WriteLine(message);
            public void Status(string status) => Console.WriteLine("[상태] " + status);
            public void Progress(int percent) => Console.WriteLine($"[진행] {percent}%");
        }
    }
}

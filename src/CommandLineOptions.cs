/*
 * Turns the updater's argument array into one options object that the rest of the program reads.
 * Parse walks the arguments left to right: seven switches take the next argument as their value,
 * the mode switches and flags set a property, and anything else rejects the whole line. The two
 * nullable booleans stay null unless a switch sets them, so readers can tell an omitted switch
 * from an explicit choice and apply their own default.
 */
namespace SBUpdater
{
    /// <summary>
    /// SBUpdater.exe 명령줄 옵션.
    /// </summary>
    public sealed class CommandLineOptions
    {
        public string? Mode { get; set; } // --check | --suppress | --apply-staged, 없으면 전체 업데이트
        public string Server { get; set; } = "";
        public string Proto { get; set; } = "ftp";
        public string? RemotePath { get; set; }
        public string? FtpUser { get; set; }
        public string? FtpPassword { get; set; }
        public string InstallDir { get; set; } = "";
        public string ManifestFile { get; set; } = "manifest.json";
        public bool Silent { get; set; }
        public bool FromApp { get; set; }
        public bool Force { get; set; }
        public bool NoRestart { get; set; }
        public bool DeferApply { get; set; }
        public bool? KillOnSilent { get; set; }
        public bool? PreferRegistryInstallDir { get; set; }

        // 알 수 없는 인자이거나 값이 빠지면 null
        public static CommandLineOptions? Parse(string[] args)
        {
            // Anything not given keeps its initializer: protocol "ftp", manifest "manifest.json",
            // and an empty server and install folder.
            var opt = new CommandLineOptions();
            for (var i = 0; i < args.Length; i++)
            {
                var arg = args[i];
                if (arg is "--server" or "--proto" or "--remote" or "--user" or "--password" or "--install-dir" or "--manifest")
                {
                    // The pre-increment moves i onto the value, so the loop's own increment then
                    // steps past it. A value switch given last, as in a line of just "--server",
                    // returns null.
                    if (++i >= args.Length) return null;
                    // Whatever token follows is taken as the value, even one that looks like a
                    // switch.
                    var value = args[i];
                    switch (arg)
                    {
                        case "--server": opt.Server = value; break;
                        case "--proto": opt.Proto = value; break;
                        case "--remote": opt.RemotePath = value; break;
                        case "--user": opt.FtpUser = value; break;
                        case "--password": opt.FtpPassword = value; break;
                        case "--install-dir": opt.InstallDir = value; break;
                        // Only --manifest reaches this default, because the guard admits seven
                        // names and six have their own case.
                        default: opt.ManifestFile = value; break;
                    }
                    continue;
                }
                switch (arg)
                {
                    // A later mode switch replaces an earlier one; with none, Mode stays null and
                    // the full update runs.
                    case "--check": case "--suppress": case "--apply-staged": opt.Mode = arg; break;
                    case "--silent": opt.Silent = true; break;
                    case "--from-app": opt.FromApp = true; break;
                    case "--force": opt.Force = true; break;
                    case "--no-restart": opt.NoRestart = true; break;
                    case "--defer": opt.DeferApply = true; break;
                    case "--kill-on-silent": opt.KillOnSilent = true; break;
                    // This sets false, not true, and no switch sets it to true, so the value is
                    // either false or null.
                    case "--no-registry": opt.PreferRegistryInstallDir = false; break;
                    default: return null;
                }
            }
            return opt;
        }
    }
}

/*
 * Lets callers read optional options with a fallback instead of null. A credential exists only
 * when a user name is given, and a missing password becomes an empty string.
 */
using System.Net;

namespace SBUpdater
{
    /// <summary>
    /// UpdaterService가 선택적 옵션을 읽는 통로: 값이 없으면 기본값.
    /// </summary>
    public static class OptionAccess
    {
        public static NetworkCredential? GetFtpCredential(CommandLineOptions opt) =>
            string.IsNullOrEmpty(opt.FtpUser) ? null : new NetworkCredential(opt.FtpUser, opt.FtpPassword ?? "");

        public static string? RemotePath(CommandLineOptions opt) => opt.RemotePath;

        public static bool PreferRegistryInstallDir(CommandLineOptions opt, bool defaultValue) =>
            opt.PreferRegistryInstallDir ?? defaultValue;

        public static bool KillOnSilent(CommandLineOptions opt, bool defaultValue) =>
            opt.KillOnSilent ?? defaultValue;
    }
}

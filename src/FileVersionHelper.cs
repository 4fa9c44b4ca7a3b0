/*
 * Reads a file's recorded file version, reporting false when the file is missing or the version is
 * null, empty or whitespace.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;

namespace RalviniaUpdater
{
    public static class FileVersionHelper
    {
        // 파일이 있고 파일 버전이 기록되어 있으면 true
        public static bool TryGetFileVersionString(string path, [NotNullWhen(true)] out string? version)
        {
            version = File.Exists(path) ? FileVersionInfo.GetVersionInfo(path).FileVersion : null;
            return !string.IsNullOrWhiteSpace(version);
        }
    }
}

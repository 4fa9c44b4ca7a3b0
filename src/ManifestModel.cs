using System.Collections.Generic;

namespace SBUpdater
{
    /// <summary>
    /// 서버의 manifest.json: {"version":"1.2.0","notes":"...","files":[{"name":"app.zip"},{"name":"b.dat","target":"lib/b.dat"}]}
    /// </summary>
    public sealed class ManifestModel
    {
        public string? Version { get; set; }
        public string? Notes { get; set; }
        public List<ManifestFileEntry>? Files { get; set; }
    }

    /// <summary>
    /// Name: 원격 경로(파일, zip, FTP 폴더), Target: 설치 폴더 기준 대상 경로(없으면 Name).
    /// </summary>
    public sealed class ManifestFileEntry
    {
        public string Name { get; set; } = "";
        public string? Target { get; set; }
    }
}

/*
 * Checks for, downloads and applies updates for a desktop application from an HTTP(S) or FTP
 * server described by a JSON manifest. A full run reads the local version from the main
 * executable's file version or Version.ini and takes the remote version from the manifest. It then
 * decides which files differ from the installed copies and downloads those into a fixed temporary
 * folder. After that it either stops the running application and copies the files over the install
 * folder, or stages them in a versioned folder with a pending marker that ApplyStagedUpdateAsync
 * later moves into place. One instance keeps the manifest, both versions, the per-package lists of
 * downloaded files and a rising progress value, so its calls build on each other's results. A
 * separate path replaces the updater's own executable through a batch script that runs after this
 * process exits.
 */
using FluentFTP;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

namespace SBUpdater
{
    /// <summary>
    /// UI(콘솔/WinForms) 재사용을 위한 업데이트 서비스.
    /// </summary>
    public sealed class UpdaterService
    {
        /// <summary>
        /// Key under the current user's hive that holds both the install folder value and the
        /// suppressed version; it is opened read-only for lookups and created on demand only when a
        /// suppression is written.
        /// </summary>
        private const string RegPath = @"SOFTWARE\Ixvetra\RalviniaBraille";
        private const string RegValueName = "SBFolder";
        /// <summary>
        /// Holds one version string at a time, so suppressing a newer release replaces the earlier
        /// one.
        /// </summary>
        private const string SuppressValueName = "UpdateSuppressVersion";

        private readonly CommandLineOptions _opt;
        private readonly IUpdaterCallback? _cb;
        private ManifestModel? _manifest;
        private string _tempDir = "";
        private string _localVersion = "";
        private string _remoteVersion = "";
        /// <summary>
        /// Maps a manifest entry name to the relative paths, with OS separators, of files
        /// downloaded under _tempDir\&lt;name&gt;\. DownloadPackagesAsync fills it, and
        /// ApplyUpdateCore and StageUpdate read it to copy the same tree into place. Keys ignore
        /// case, so the entries "Excel" and "excel" share one list.
        /// </summary>
        private readonly Dictionary<string, List<string>> _folderDownloads = new(StringComparer.OrdinalIgnoreCase);
        private readonly HttpClient _httpClient;
        private readonly bool _verboseSensitive; // 민감 정보(URL/경로 전체) 상세 로깅 여부
        /// <summary>
        /// Last value sent to the callback. ReportProgress drops anything not above it, so after 70
        /// a late 65 is not forwarded. It is not reset, so a second run on the same instance shows
        /// no progress until it passes the old peak.
        /// </summary>
        private int _progressPct; // Progress는 항상 증가만(지연/동시성에도 퇴행 방지)

        // SBUpdater.exe 자기 교체 경로(폴더 패키지에 포함된 경우)
        private readonly Dictionary<string, List<string>> _folderSubDirs = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// These three are set in DownloadPackagesAsync when a downloaded file is named like the
        /// updater executable, recording where the temporary copy is and where it belongs under the
        /// install folder.
        /// </summary>
        private bool _selfUpdaterPresentInDownload;
        private string? _selfUpdaterDownloadedPath;
        private string? _selfUpdaterTargetPath;
        /// <summary>
        /// Set once the swap script has been started. It makes ScheduleSelfUpdateAndRestartAsync
        /// return true without scheduling again, and makes ExitIfSelfUpdateScheduled end the
        /// process.
        /// </summary>
        private bool _selfUpdateScheduled;

        public string LocalVersion => _localVersion;
        public string RemoteVersion => _remoteVersion;
        public bool HasManifest => _manifest != null;


        /// <summary>
        /// The order matters: the temp folder exists before any download writes into it, and
        /// TryApplyRegistryInstallDir runs last so that _opt.InstallDir is settled before any
        /// method builds paths from it. That method writes into the caller's options object, so the
        /// caller sees the resolved install folder too.
        /// </summary>
        public UpdaterService(CommandLineOptions opt, IUpdaterCallback? cb)
        {
            _opt = opt;
            _cb = cb;
            // GUID 대신 고정 폴더를 사용해 잔존 폴더 누수를 줄임
            _tempDir = Path.Combine(Path.GetTempPath(), "SBUpdater");
            // The same folder is reused across runs and instances, so files from an earlier run
            // can still be there. StageUpdate and ApplyStagedUpdateAsync empty it through
            // SafeCleanupTempDir; the direct-apply path leaves it as is.
            Directory.CreateDirectory(_tempDir);
            // Only the exact value "1" turns on full URLs, full paths, stack traces and inner
            // exceptions in the log; any other value or an unset variable keeps them masked.
            _verboseSensitive = Environment.GetEnvironmentVariable("RALVINIA_UPDATER_DEBUG_VERBOSE") == "1";
            var handler = new HttpClientHandler();
            // One client serves every HTTP request of this instance, each limited to 30 seconds.
            // FTP transfers use their own clients and are not bound by this timeout.
            _httpClient = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(30) };
            TryApplyRegistryInstallDir();
        }

        private void Log(string s) => _cb?.Log(s);
        private void Status(string s) => _cb?.Status(s);
        private void Progress(int p) => _cb?.Progress(p);

        // UI 연결용: 초기화만 수행
        public async Task<bool> EnsureManifestAsync() =>
            _manifest != null || await DownloadManifestAsync().ConfigureAwait(false);

        /// <summary>
        /// Works only after the manifest has been loaded, through EnsureManifestAsync or a version
        /// check; before that it returns the fixed "no notes" text.
        /// </summary>
        public string GetReleaseNotes() => GetReleaseNotesCore();

        public void RestartMain()
        {
            // Starts the main executable once with no delayed retry; the success flag is
            // discarded.
            TryRestartMain();
        }

        // 메인 앱이 사용하는 짧은 API
        public async Task<bool> InitializeVersionsAsync()
        {
            // The local version is read first because the comparison needs it; a failure there
            // leaves an empty string, which IsRemoteNewer reads as 0.0.0.0. The return value
            // reflects only the remote lookup, which downloads the manifest if it is not cached
            // yet.
            LoadLocalVersionFromExeOrIni();
            return await FetchRemoteVersionFromManifestAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// The empty check comes first, so a failed remote lookup gives false even when Force is
        /// set.
        /// </summary>
        public bool IsUpdateNeeded() =>
            !string.IsNullOrEmpty(_remoteVersion) && NeedUpdate();

        // ====== 업데이트 알림 억제(버전별) ======
        public bool IsSuppressed()
        {
            // Any registry error counts as not suppressed, so the prompt is shown. Because the
            // stored text must equal the current remote version, a stored "1.2.3" stops matching
            // once the manifest offers "1.2.4" and the notice returns.
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(RegPath);
                var s = key?.GetValue(SuppressValueName) as string;
                if (string.IsNullOrWhiteSpace(s)) return false;
                // 이번 버전에 대해서만 억제
                return string.Equals(s.Trim(), _remoteVersion, StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        public void SuppressCurrentRemoteVersion()
        {
            // Needs a remote version from an earlier check; with none loaded nothing is written.
            // Registry failures are ignored, so a failed write only means the user is asked again
            // next time.
            if (string.IsNullOrWhiteSpace(_remoteVersion)) return;
            try
            {
                using var key = Registry.CurrentUser.CreateSubKey(RegPath);
                key?.SetValue(SuppressValueName, _remoteVersion, RegistryValueKind.String);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// A blocking counterpart of InitializeVersionsAsync plus IsUpdateNeeded: it waits
        /// synchronously on the async manifest fetch and returns false when the remote version
        /// cannot be found.
        /// </summary>
        public bool CheckOnly()
        {
            LoadLocalVersionFromExeOrIni();
            if (!FetchRemoteVersionFromManifest()) return false;
            return NeedUpdate();
        }

        /// <summary>
        /// Each step either succeeds or ends the run with Success=false and a short message.
        /// Versions already loaded by InitializeVersionsAsync are reused. When no update is needed
        /// the result is Success=true with UpdateAvailable false. Exceptions, including a missing
        /// server address thrown from GetRemoteUrl, become an "exception" message rather than
        /// propagating.
        /// </summary>
        public async Task<UpdateResult> RunFullAsync()
        {
            var r = new UpdateResult();
            try
            {
                if (string.IsNullOrWhiteSpace(_localVersion))
                {
                    Status("로컬 버전 확인...");
                    LoadLocalVersionFromExeOrIni();
                }
                if (string.IsNullOrWhiteSpace(_remoteVersion))
                {
                    Status("원격 버전 확인...");
                    if (!await FetchRemoteVersionFromManifestAsync().ConfigureAwait(false)) { r.Success = false; r.Message = "원격 버전 조회 실패"; return r; }
                }
                if (!NeedUpdate()) { r.Success = true; r.Message = "최신 버전입니다."; return r; }
                r.UpdateAvailable = true;
                Status("Manifest 다운로드...");
                // Returns at once when the version lookup has already cached the manifest, so it
                // normally costs nothing here.
                if (!await DownloadManifestAsync().ConfigureAwait(false)) { r.Success = false; r.Message = "Manifest 실패"; return r; }
                Status("패키지 다운로드...");
                if (!await DownloadPackagesAsync().ConfigureAwait(false)) { r.Success = false; r.Message = "패키지 다운로드 실패"; return r; }

                // Defer(다음 실행 시 적용) 모드: Silent 단계에서 즉시 종료를 시도하지 않고 Staging만 수행
                if (_opt.DeferApply)
                {
                    // StageUpdate also empties the temp folder, so the files now live only under
                    // Staging until ApplyStagedUpdateAsync moves them into the install folder.
                    Status("Staging...");
                    if (!StageUpdate()) { r.Success = false; r.Message = "Staging 실패"; return r; }
                    ReportProgress(100);
                    r.Success = true;
                    r.Staged = true;
                    r.Message = "업데이트 준비됨(재시작 필요)";
                    return r;
                }

                Status("실행 중인 프로그램 종료 확인...");
                // Files in use cannot be overwritten, so the main application must be stopped
                // before the copy. Declining the prompt, or a silent run that may not kill the
                // process, ends the update here with no file changed.
                if (!await EnsureMainAppStoppedAsync().ConfigureAwait(false)) { r.Success = false; r.Message = "프로세스 종료 실패"; return r; }
                Status("적용...");
                if (!ApplyUpdateCore()) { r.Success = false; r.Message = "적용 실패"; return r; }
                ReportProgress(100);
                if (!_opt.NoRestart)
                {
                    // One retry after 300 ms; the second result is discarded, and a failed restart
                    // does not change Success.
                    if (!TryRestartMain()) _ = TryRestartMain(300);
                }
                r.Success = true; r.Message = "업데이트 완료";
                return r;
            }
            catch (Exception ex) { r.Success = false; r.Message = "예외: " + ex.Message; LogException("RunFullAsync 예외", ex, null); return r; }
        }

        /// <summary>
        /// Walks the manifest in order and handles each entry in one of three ways: a folder
        /// package rebuilt from _folderDownloads and _folderSubDirs, a zip unpacked into the
        /// install folder, or a single file copied to its target. Entries skipped during planning
        /// have no temp copy and are passed over. The first exception stops the loop and returns
        /// false, and files copied before it stay in place.
        /// </summary>
        private bool ApplyUpdateCore()
        {
            // 실제 파일 복사 로직
            try
            {
                // zip은 uncompress 후 적용, exe 등은 일반 복사
                if (_manifest?.Files != null)
                {
                    foreach (var f in _manifest.Files)
                    {
                        // 폴더 패키지로 기록되었지만 받은 파일도 하위 폴더도 없는 항목은 건너뜀
                        if (_folderDownloads.ContainsKey(f.Name) && !_folderDownloads[f.Name].Any() && !_folderSubDirs.ContainsKey(f.Name)) continue;

                        // If this was a folder-download, copy downloaded relative files in order preserving subfolder structure
                        if (_folderDownloads.TryGetValue(f.Name, out var relList) && relList.Count > 0 || _folderSubDirs.ContainsKey(f.Name))
                        {
                            // An empty Target puts the package at the install root; Target "Excel"
                            // puts it under InstallDir\Excel.
                            var targetRootForFolder = string.IsNullOrWhiteSpace(f.Target) ? _opt.InstallDir : Path.Combine(_opt.InstallDir, f.Target);
                            // Use preserved subfolder list if available
                            if (_folderSubDirs.TryGetValue(f.Name, out var subDirs))
                            {
                                // Every remote subdirectory is created, including empty ones and
                                // ones whose files were all up to date, so the installed tree
                                // matches the server's layout.
                                foreach (var sub in subDirs)
                                {
                                    var subTarget = Path.Combine(targetRootForFolder, sub.Replace('/', Path.DirectorySeparatorChar));
                                    Directory.CreateDirectory(subTarget);
                                }
                            }
                            // relList is null when only subdirectories were recorded for this
                            // entry, because every file in the folder was already current.
                            if (relList != null)
                            {
                                // Distinct drops repeats that can build up when the same instance
                                // downloads twice. The source mirrors the same relative path under
                                // _tempDir\<name>, as laid out by DownloadPackagesAsync.
                                foreach (var rel in relList.Distinct(StringComparer.OrdinalIgnoreCase))
                                {
                                    var srcFile = Path.Combine(_tempDir, f.Name, rel);
                                    var dstFile = Path.Combine(targetRootForFolder, rel);
                                    // 이미 설치되어 있는 SBUpdater.exe는 폴더 패키지에서 덮어쓰지 않음
                                    if (string.Equals(Path.GetFileName(rel), "SBUpdater.exe", StringComparison.OrdinalIgnoreCase) && IsSbUpdaterInstalledInInstallDir())
                                    {
                                        Log("SBUpdater.exe는 이미 설치되어 있어 적용을 건너뜁니다.");
                                        continue;
                                    }
                                    // dstFile always has a directory part here, so
                                    // GetDirectoryName does not return null.
                                    Directory.CreateDirectory(Path.GetDirectoryName(dstFile)!);
                                    File.Copy(srcFile, dstFile, true);
                                }
                            }
                        }
                        else
                        {
                            // Single files and zips are downloaded straight to _tempDir\<Name>;
                            // the file is missing when planning found the installed copy current,
                            // and then the entry is passed over.
                            var src = Path.Combine(_tempDir, f.Name);
                            if (!File.Exists(src)) continue;

                            // Zip entries are placed relative to the install root; the entry's
                            // Target is not used on this path.
                            if (f.Name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                            {
                                // zip 압축 해제
                                using (var zipStream = File.OpenRead(src))
                                using (var archive = new ZipArchive(zipStream, ZipArchiveMode.Read))
                                {
                                    foreach (var entry in archive.Entries)
                                    {
                                        // 비어있는 엔트리(디렉터리) 제외
                                        if (string.IsNullOrEmpty(entry.Name)) continue;
                                        // Entry "bin/app.dll" lands at InstallDir\bin\app.dll. An
                                        // entry such as "../x.dll" resolves outside the install
                                        // folder and fails the check below, so it is logged and
                                        // skipped.
                                        var dstPath = Path.Combine(_opt.InstallDir, entry.FullName);
                                        if (!IsPathInsideRoot(_opt.InstallDir, dstPath))
                                        {
                                            Log("ZIP 항목 경로가 설치 폴더를 벗어나 건너뜁니다: " + entry.FullName);
                                            continue;
                                        }
                                        // 이미 설치되어 있는 SBUpdater.exe는 ZIP에서 덮어쓰지 않음
                                        if (string.Equals(Path.GetFileName(dstPath), "SBUpdater.exe", StringComparison.OrdinalIgnoreCase) && IsSbUpdaterInstalledInInstallDir())
                                        {
                                            Log("ZIP 내 SBUpdater.exe는 이미 설치되어 있어 적용하지 않습니다.");
                                            continue;
                                        }
                                        Directory.CreateDirectory(Path.GetDirectoryName(dstPath)!);
                                        // Existing files are overwritten, and directory entries
                                        // were already filtered out above, so only file entries
                                        // reach this line.
                                        entry.ExtractToFile(dstPath, overwrite: true);
                                    }
                                }
                            }
                            else
                            {
                                // Target is a path relative to the install folder; when it is
                                // null, the manifest name is used.
                                var dst = Path.Combine(_opt.InstallDir, f.Target ?? f.Name);
                                // 이미 설치되어 있는 SBUpdater.exe는 덮어쓰지 않음
                                if (string.Equals(Path.GetFileName(dst), "SBUpdater.exe", StringComparison.OrdinalIgnoreCase) && IsSbUpdaterInstalledInInstallDir())
                                {
                                    Log("SBUpdater.exe는 이미 설치되어 있어 적용을 건너뜁니다.");
                                    continue;
                                }
                                Directory.CreateDirectory(Path.GetDirectoryName(dst)!);
                                File.Copy(src, dst, true);
                            }
                        }
                    }
                }
                // Also reached when the manifest lists no files, in which case nothing is copied.
                return true;
            }
            catch (Exception ex) { Log("적용 실패"); LogException("적용 예외", ex, null); return false; }
        }

        // ====== 로컬 버전 / Manifest ======
        private void LoadLocalVersionFromExeOrIni()
        {
            // The main executable's file version, read through FileVersionHelper, comes first.
            // Only when that gives nothing is Version.ini used. The result is stored in
            // _localVersion, and every failure leaves it empty.
            try
            {
                var exeLower = Path.Combine(_opt.InstallDir, "ralviniaBraille.exe");
                var exeUpper = Path.Combine(_opt.InstallDir, "RalviniaBraille.exe");
                string? exeVersion = null;
                if (RalviniaUpdater.FileVersionHelper.TryGetFileVersionString(exeLower, out var lowerVersion) && !string.IsNullOrWhiteSpace(lowerVersion))
                {
                    exeVersion = lowerVersion.Trim();
                }
                else if (!string.Equals(exeLower, exeUpper, StringComparison.OrdinalIgnoreCase)
                         && RalviniaUpdater.FileVersionHelper.TryGetFileVersionString(exeUpper, out var upperVersion) && !string.IsNullOrWhiteSpace(upperVersion))
                {
                    exeVersion = upperVersion.Trim();
                }

                if (!string.IsNullOrWhiteSpace(exeVersion))
                {
                    _localVersion = exeVersion;
                    Log("로컬 버전: " + _localVersion);
                    return;
                }

                // 실행 파일 버전이 없으면 Version.ini의 마지막 유효 줄 사용
                var vpath = Path.Combine(_opt.InstallDir, "Version.ini");
                if (File.Exists(vpath))
                {
                    // Lines are trimmed and blank ones dropped before choosing. For a file reading
                    // "0", "1.4.2" and a trailing empty line, the array is ["0","1.4.2"] and the
                    // version is "1.4.2"; StageUpdate writes Version.ini in exactly that two-line
                    // form.
                    var lines = File.ReadAllLines(vpath)
                        .Select(s => (s ?? "").Trim())
                        .Where(s => !string.IsNullOrWhiteSpace(s))
                        .ToArray();
                    // Both non-empty cases end up taking the last remaining line.
                    if (lines.Length >= 2) _localVersion = lines[lines.Length - 1];
                    else if (lines.Length == 1) _localVersion = lines[0];
                    else _localVersion = "";

                    if (!string.IsNullOrWhiteSpace(_localVersion))
                    {
                        Log("로컬 버전: " + _localVersion);
                        return;
                    }
                }

                // Reset so that a value from an earlier call does not survive a failed read.
                _localVersion = "";
                Log("로컬 버전 확인: 버전 정보를 찾지 못했습니다.");
            }
            catch (Exception ex)
            {
                _localVersion = "";
                LogException("로컬 버전 확인 실패", ex, null);
            }
        }

        private void ReportProgress(int pct)
        {
            // Out-of-range inputs are clamped first, so ReportProgress(120) sends 100 and any
            // later 99 is dropped.
            if (pct < 0) pct = 0;
            if (pct > 100) pct = 100;
            if (pct <= _progressPct) return;
            _progressPct = pct;
            Progress(pct);
        }

        /// <summary>
        /// Returns the cached manifest when one is loaded. Otherwise it downloads the manifest,
        /// saves it in the temp folder, reads it back and deserializes it with case-insensitive
        /// property names. A null result, a failed download or a parse error gives false.
        /// </summary>
        private async Task<bool> DownloadManifestAsync()
        {
            if (_manifest != null) return true;
            // This runs before the try, so a blank server address throws InvalidOperationException
            // to the caller instead of returning false; RunFullAsync's outer catch turns that into
            // a message.
            var url = GetRemoteUrl(_opt.ManifestFile);
            try
            {
                Status("최신 버전 확인중...");
                Log("최신 버전 확인중...");
                var localPath = Path.Combine(_tempDir, _opt.ManifestFile);
                // With transfer logs suppressed and no custom messages, only the status line above
                // reaches the log for this fetch.
                var data = await DownloadBytesAsync(url, _opt.ManifestFile, suppressTransferLogs: true).ConfigureAwait(false);
                if (data == null) return false;
                await File.WriteAllBytesAsync(localPath, data).ConfigureAwait(false);
                var json = await File.ReadAllTextAsync(localPath).ConfigureAwait(false);
                _manifest = JsonSerializer.Deserialize<ManifestModel>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                return _manifest != null;
            }
            catch (Exception ex) { LogException("Manifest 실패", ex, null); return false; }
        }

        // ====== DownloadPackagesAsync ======
        private async Task<bool> DownloadPackagesAsync()
        {
            // Runs two passes over the manifest: planning finds what differs from the install
            // folder and adds up the known sizes, then the download pass fetches only the planned
            // files and reports progress against that total. Without a file list it still tries to
            // place the updater executable and reports 100.
            if (_manifest?.Files == null)
            {
                try { await EnsureSelfUpdaterIfMissingAsync().ConfigureAwait(false); } catch { }
                ReportProgress(100);
                return true;
            }

            // Sum of the sizes known at planning time. Files of unknown size join it later, when
            // their download first reports a total.
            long totalBytes = 0;
            // folderPlan maps an entry to the remote file URLs it needs, and folderSize is keyed
            // by those URLs; singlePlan and singleSize do the same for single-file entries keyed
            // by manifest name.
            var folderPlan = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            var folderSize = new Dictionary<string, long?>(StringComparer.OrdinalIgnoreCase);
            var singlePlan = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var singleSize = new Dictionary<string, long?>(StringComparer.OrdinalIgnoreCase);

            // 1) 계획 수립: FTP 폴더는 재귀 목록으로, 그 외는 단일 파일로 비교하여 설치본과 같으면 생략
            foreach (var f in _manifest.Files)
            {
                var url = GetRemoteUrl(f.Name);
                // FTP entries are first tried as directories. If the listing throws or finds
                // neither files nor subdirectories, the entry drops through to the single-file
                // handling below.
                if (Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme.Equals("ftp", StringComparison.OrdinalIgnoreCase))
                {
                    var cred = OptionAccess.GetFtpCredential(_opt);
                    // Missing FTP credentials end the whole download step with false.
                    if (cred == null) { Log("자격 증명 없음"); return false; }

                    List<(string url, long size, DateTime modified)>? remoteFiles = null;
                    List<string>? remoteSubDirs = null;
                    try
                    {
                        (remoteFiles, remoteSubDirs) = await FtpEnumerateFilesRecursiveAsync(uri, cred).ConfigureAwait(false);
                    }
                    catch
                    {
                        remoteFiles = null;
                        remoteSubDirs = null;
                    }

                    if (remoteFiles != null && (remoteFiles.Count > 0 || remoteSubDirs != null && remoteSubDirs.Count > 0))
                    {
                        var basePath = Uri.UnescapeDataString(uri.AbsolutePath).TrimEnd('/');
                        var installRoot = string.IsNullOrWhiteSpace(f.Target) ? _opt.InstallDir : Path.Combine(_opt.InstallDir, f.Target);
                        if (remoteSubDirs != null && remoteSubDirs.Count > 0)
                        {
                            _folderSubDirs[f.Name] = remoteSubDirs;
                        }

                        var needed = new List<string>();
                        foreach (var (fileUrl, size, modified) in remoteFiles)
                        {
                            var rel = Uri.UnescapeDataString(new Uri(fileUrl).AbsolutePath);
                            var prefix = basePath + "/";
                            if (rel.StartsWith(prefix, StringComparison.Ordinal)) rel = rel.Substring(prefix.Length);
                            rel = rel.TrimStart('/');
                            var installedPath = Path.Combine(installRoot, rel.Replace('/', Path.DirectorySeparatorChar));
                            // Uses the size and time already returned by the listing, so no extra
                            // request is made per file.
                            var (skip, knownSize) = EvaluateSkipWithKnownInfo(installedPath, size, modified);
                            if (!skip)
                            {
                                needed.Add(fileUrl);
                                folderSize[fileUrl] = knownSize;
                                // Unknown or zero sizes are left out here; TrackProgress adds them
                                // once their download reports a total.
                                if (knownSize is long known && known > 0) totalBytes += known;
                            }
                        }
                        // A folder with nothing to fetch gets no plan entry, but its recorded
                        // subdirectories still make ApplyUpdateCore create the directories.
                        if (needed.Count > 0) folderPlan[f.Name] = needed;
                        // Skips the single-file handling below once the entry has been handled as
                        // a folder.
                        continue;
                    }
                }

                if (Uri.TryCreate(url, UriKind.Absolute, out var singleUri))
                {
                    var installedPath = Path.Combine(_opt.InstallDir, f.Target ?? f.Name);
                    // Asks the server for size and time and compares them with the installed file;
                    // a missing installed file always means download.
                    var (skip, knownSize) = await ShouldSkipDownloadAgainstInstalledAsync(singleUri, installedPath).ConfigureAwait(false);
                    if (!skip)
                    {
                        singlePlan.Add(f.Name);
                        var size = knownSize;
                        // The size is still unknown when the skip check had no installed file to
                        // compare, so it is fetched separately here for the progress total.
                        if (size == null)
                        {
                            if (singleUri.Scheme.Equals("ftp", StringComparison.OrdinalIgnoreCase))
                            {
                                var cred = OptionAccess.GetFtpCredential(_opt);
                                if (cred != null) size = await FtpTryGetFileSizeAsync(singleUri, cred).ConfigureAwait(false);
                            }
                            else
                            {
                                size = await TryGetHttpContentLengthAsync(singleUri).ConfigureAwait(false);
                            }
                        }
                        singleSize[f.Name] = size;
                        if (size is long known && known > 0) totalBytes += known;
                    }
                }
                else
                {
                    // A URL that does not parse is still planned with unknown size; the new Uri
                    // call in the download pass then throws, and the catch there ends the step
                    // with false.
                    singlePlan.Add(f.Name);
                    singleSize[f.Name] = null;
                }
            }

            // 2) 다운로드: 전체 바이트 기준으로 진행률 보고
            long downloaded = 0;

            // Makes one callback per file. The callback captures that file's knownSize, while
            // downloaded and totalBytes are shared across all files. The first report for a file
            // of unknown size adds its total once. Example: a planned total of 1,000,000 bytes,
            // with 900,000 downloaded, is 90%. A new 500,000-byte file then lifts the total to
            // 1,500,000, which gives 60%, and ReportProgress stays silent until the ratio passes
            // 90% again.
            Action<long, long?> TrackProgress(long? knownSize) => (delta, perFileTotal) =>
            {
                if (knownSize == null && perFileTotal is long fileTotal && fileTotal > 0)
                {
                    totalBytes += fileTotal;
                    knownSize = fileTotal;
                }
                downloaded += delta;
                if (totalBytes > 0)
                {
                    ReportProgress((int)Math.Round((double)downloaded / totalBytes * 100));
                }
            };

            // The second pass keeps manifest order, so files are applied in the same order they
            // were downloaded.
            foreach (var f in _manifest.Files)
            {
                try
                {
                    var url = GetRemoteUrl(f.Name);
                    if (Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme.Equals("ftp", StringComparison.OrdinalIgnoreCase)
                        && folderPlan.TryGetValue(f.Name, out var planned) && planned.Count > 0)
                    {
                        var basePath = Uri.UnescapeDataString(uri.AbsolutePath).TrimEnd('/');
                        // The existing list is reused when this instance downloads again; the
                        // Contains check below keeps paths from repeating.
                        if (!_folderDownloads.TryGetValue(f.Name, out var list))
                        {
                            list = new List<string>();
                            _folderDownloads[f.Name] = list;
                        }
                        var targetRootForFolder = string.IsNullOrWhiteSpace(f.Target) ? _opt.InstallDir : Path.Combine(_opt.InstallDir, f.Target);

                        foreach (var fileUrl in planned)
                        {
                            var fileUri = new Uri(fileUrl);
                            var rel = Uri.UnescapeDataString(fileUri.AbsolutePath);
                            var prefix = basePath + "/";
                            if (rel.StartsWith(prefix, StringComparison.Ordinal)) rel = rel.Substring(prefix.Length);
                            rel = rel.TrimStart('/');
                            var relPath = rel.Replace('/', Path.DirectorySeparatorChar);
                            // The temp copy mirrors the relative layout under _tempDir\<name>,
                            // which is where ApplyUpdateCore and StageUpdate look for it.
                            var destTemp = Path.Combine(_tempDir, f.Name, relPath);
                            long? knownSize = folderSize.TryGetValue(fileUrl, out var plannedSize) ? plannedSize : null;

                            // A single failed file ends the whole step with false; files already
                            // fetched stay in the temp folder.
                            if (!await DownloadToFileWithProgressAsync(fileUri, destTemp, rel, TrackProgress(knownSize)).ConfigureAwait(false))
                                return false;

                            if (!list.Contains(relPath, StringComparer.OrdinalIgnoreCase)) list.Add(relPath);

                            // The updater executable can sit anywhere in the package tree; its
                            // temp and final paths are noted for a later self-replacement.
                            if (string.Equals(Path.GetFileName(relPath), "SBUpdater.exe", StringComparison.OrdinalIgnoreCase))
                            {
                                _selfUpdaterPresentInDownload = true;
                                _selfUpdaterDownloadedPath = destTemp;
                                _selfUpdaterTargetPath = Path.Combine(targetRootForFolder, relPath);
                            }
                        }
                        continue;
                    }

                    // Entries that planning found current are in neither plan, so nothing is
                    // downloaded for them.
                    if (singlePlan.Contains(f.Name))
                    {
                        // The manifest name can include subfolders, so its parent directory is
                        // created under the temp folder first.
                        var dest = Path.Combine(_tempDir, f.Name);
                        Directory.CreateDirectory(Path.GetDirectoryName(dest) ?? _tempDir);
                        // Only the last segment of the URL path is shown in logs, so the server
                        // path stays out of them.
                        var displayName = Uri.TryCreate(url, UriKind.Absolute, out var nameUri) ? Path.GetFileName(nameUri.AbsolutePath) : f.Name;
                        long? knownSize = singleSize.TryGetValue(f.Name, out var plannedSize) ? plannedSize : null;

                        if (!await DownloadToFileWithProgressAsync(new Uri(url), dest, displayName, TrackProgress(knownSize)).ConfigureAwait(false))
                            return false;

                        if (f.Name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                        {
                            // Only lists the archive in the log; unpacking happens in
                            // ApplyUpdateCore or StageUpdate.
                            LogZipContents(dest);
                        }

                        if (string.Equals(f.Name, "SBUpdater.exe", StringComparison.OrdinalIgnoreCase))
                        {
                            _selfUpdaterPresentInDownload = true;
                            _selfUpdaterDownloadedPath = dest;
                            _selfUpdaterTargetPath = Path.Combine(_opt.InstallDir, f.Target ?? f.Name);
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogException("패키지 다운로드 예외: " + f.Name, ex, null);
                    return false;
                }
            }

            // After all packages, makes sure the install folder has an updater executable. Its
            // failure or exception does not fail the download step.
            try { await EnsureSelfUpdaterIfMissingAsync().ConfigureAwait(false); } catch { }
            ReportProgress(100);
            return true;
        }

        private string GetRemoteUrl(string file)
        {
            var remote = OptionAccess.RemotePath(_opt);
            var rp = (remote ?? "").Trim('/').Replace('\\', '/');
            var rel = string.IsNullOrWhiteSpace(rp) ? file : rp + "/" + file;
            // Thrown after the relative part is built but before any URL is returned; callers that
            // make this call outside their own try get the exception.
            if (string.IsNullOrWhiteSpace(_opt.Server)) throw new InvalidOperationException("서버 주소가 설정되지 않았습니다.");
            if (_opt.Proto.Equals("http", StringComparison.OrdinalIgnoreCase) || _opt.Proto.Equals("https", StringComparison.OrdinalIgnoreCase))
                return $"{_opt.Proto}://{_opt.Server.TrimEnd('/')}/{rel}";
            return "ftp://" + _opt.Server.TrimEnd('/') + "/" + rel;
        }
        /// <summary>
        /// Writes one line with the prefix, the optional context and the exception type and
        /// message. The stack trace and inner exception follow only in verbose mode.
        /// </summary>
        private void LogException(string prefix, Exception ex, string? context)
        {
            var sb = new StringBuilder();
            sb.Append(prefix);
            if (!string.IsNullOrEmpty(context)) sb.Append(" | Ctx=" + context);
            sb.Append($" | {ex.GetType().Name}: {ex.Message}");
            Log(sb.ToString());
            if (_verboseSensitive && !string.IsNullOrEmpty(ex.StackTrace)) Log(ex.StackTrace!);
            if (_verboseSensitive && ex.InnerException != null)
                Log("Inner: " + ex.InnerException.GetType().Name + ": " + ex.InnerException.Message);
        }
        private string MaskUrl(string url)
        {
            try
            {
                if (!Uri.TryCreate(url, UriKind.Absolute, out var u)) return "***";
                var file = Path.GetFileName(u.AbsolutePath);
                if (_verboseSensitive) return url;
                return u.Scheme + "://" + "***/" + file;
            }
            catch { return "***"; }
        }
        /// <summary>
        /// In normal mode only the drive root and the last segment remain, so
        /// "C:\Temp\Work\SBUpdater" becomes "C:\...\SBUpdater". A path without a root, or one that
        /// fails to resolve, gives "***".
        /// </summary>
        private string MaskPath(string? path)
        {
            if (string.IsNullOrWhiteSpace(path)) return "(null)";
            try
            {
                var full = Path.GetFullPath(path);
                var root = Path.GetPathRoot(full);
                var tail = Path.GetFileName(Path.TrimEndingDirectorySeparator(full));
                if (string.IsNullOrEmpty(root)) return "***";
                return _verboseSensitive ? full : root + "...\\" + tail;
            }
            catch { return "***"; }
        }
        // ===== SBUpdater 자체 확보 =====
        private async Task<bool> EnsureSelfUpdaterIfMissingAsync()
        {
            // Acts only when the install folder lacks the updater executable. It fetches that file
            // from the configured remote path into the temp folder, without progress reporting,
            // then copies it into the install folder. Every failure returns false, and both
            // callers ignore the result.
            try
            {
                var target = Path.Combine(_opt.InstallDir, "SBUpdater.exe");
                if (File.Exists(target)) return true;

                // 원격 루트에서 SBUpdater.exe를 내려받는다(매니페스트 갱신 여부와 무관)
                if (!Uri.TryCreate(GetRemoteUrl("SBUpdater.exe"), UriKind.Absolute, out var uri))
                {
                    Log("SBUpdater.exe URL 생성 실패");
                    return false;
                }

                var destTemp = Path.Combine(_tempDir, "SBUpdater.exe");
                if (!await DownloadToFileWithProgressAsync(uri, destTemp, "SBUpdater.exe", (delta, total) =>
                {
                    // 진행률 계산에는 포함하지 않는다(메인 패키지 전체 합산 후 비율)
                }).ConfigureAwait(false))
                {
                    Log("SBUpdater.exe 다운로드 실패(서버에 없거나 접근 실패). 메인 업데이트는 계속 진행합니다.");
                    return false;
                }

                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                // A copy that appeared in the meantime is kept, and overwrite:false keeps an
                // existing file from being replaced.
                if (!File.Exists(target))
                {
                    File.Copy(destTemp, target, overwrite: false);
                    Log("SBUpdater.exe를 설치 경로에 배치했습니다.");
                }
                return true;
            }
            catch (Exception ex) { LogException("SBUpdater.exe 확보/배치 실패", ex, null); return false; }
        }

        /// <summary>
        /// Replaces the install folder with the registry value only when
        /// OptionAccess.PreferRegistryInstallDir allows it and that directory exists. Whatever is
        /// chosen, a still-blank install folder falls back to the running program's base directory,
        /// so later path joins have a root.
        /// </summary>
        private void TryApplyRegistryInstallDir()
        {
            if (OptionAccess.PreferRegistryInstallDir(_opt, true))
            {
                try
                {
                    using var key = Registry.CurrentUser.OpenSubKey(RegPath);
                    var reg = key?.GetValue(RegValueName) as string;
                    if (!string.IsNullOrWhiteSpace(reg) && Directory.Exists(reg))
                        _opt.InstallDir = reg;
                }
                catch (Exception ex) { Log("경로 조회 실패: " + ex.Message); }
            }
            if (string.IsNullOrWhiteSpace(_opt.InstallDir))
                _opt.InstallDir = AppContext.BaseDirectory;
        }

        // ====== Legacy 지원 ======
        public async Task<bool> EnsureManifestAsyncLegacy() => await DownloadManifestAsync().ConfigureAwait(false);
        private void LoadLocalVersion()
        {
            var vpath = Path.Combine(_opt.InstallDir, "Version.ini");
            if (!File.Exists(vpath))
            {
                Log("로컬 버전 정보 없음");
                _localVersion = "0.0.0"; return;
            }
            var lines = File.ReadAllLines(vpath);
            _localVersion = lines.Length >= 2 ? lines[1].Trim() : "0.0.0";
        }
        private bool FetchRemoteVersion()
        {
            try
            {
                return FetchRemoteVersionAsync().GetAwaiter().GetResult();
            }
            catch (Exception ex) { LogException("FetchRemoteVersion 동기 오류", ex, null); return false; }
        }
        private async Task<bool> FetchRemoteVersionAsync()
        {
            var url = GetRemoteUrl("Version.ini");
            try
            {
                var data = await DownloadBytesAsync(url, suppressTransferLogs: false).ConfigureAwait(false);
                if (data == null) return false;
                var remoteTmp = Path.Combine(_tempDir, "Version_remote.ini");
                await File.WriteAllBytesAsync(remoteTmp, data).ConfigureAwait(false);
                var lines = await File.ReadAllLinesAsync(remoteTmp).ConfigureAwait(false);
                if (lines.Length >= 2)
                {
                    _remoteVersion = lines[1].Trim();
                    return true;
                }
                Log("원격 버전 형식 오류"); return false;
            }
            catch (Exception ex) { LogException("FetchRemoteVersion 오류", ex, null); return false; }
        }
        /// <summary>
        /// Downloads the manifest only when it is not cached, and takes its trimmed Version as the
        /// remote version. Both failure paths reset _remoteVersion to empty, so IsUpdateNeeded then
        /// returns false instead of comparing against a stale value.
        /// </summary>
        private async Task<bool> FetchRemoteVersionFromManifestAsync()
        {
            if (_manifest == null)
            {
                if (!await DownloadManifestAsync().ConfigureAwait(false))
                {
                    _remoteVersion = "";
                    Log("원격 버전 확인 실패: Manifest 다운로드 실패");
                    return false;
                }
            }

            var version = _manifest?.Version?.Trim();
            if (string.IsNullOrWhiteSpace(version))
            {
                _remoteVersion = "";
                Log("원격 버전 확인 실패: Manifest에 Version 없음");
                return false;
            }

            _remoteVersion = version;
            Log("원격 버전: " + _remoteVersion);
            return true;
        }
        private bool FetchRemoteVersionFromManifest() =>
            FetchRemoteVersionFromManifestAsync().GetAwaiter().GetResult();
        /// <summary>
        /// Force turns on an update even when the remote version is equal or older.
        /// </summary>
        private bool NeedUpdate()
        {
            if (_opt.Force) return true;
            return IsRemoteNewer(_localVersion, _remoteVersion);
        }
        /// <summary>
        /// Compares up to four dotted numeric parts, left to right. Missing parts count as 0 and
        /// parts beyond the fourth are ignored. A part that is not a number also counts as 0, so
        /// "1.2.3-beta" compares as 1.2.0.0. For local "1.2.10" and remote "1.2.9", [1,2,10,0]
        /// against [1,2,9,0] gives false. For local "" and remote "1.0", all zeros against
        /// [1,0,0,0] gives true.
        /// </summary>
        private bool IsRemoteNewer(string localV, string remoteV)
        {
            static int[] parse(string v)
            {
                var parts = v.Split('.', StringSplitOptions.RemoveEmptyEntries);
                int[] nums = new int[4];
                for (int i = 0; i < Math.Min(parts.Length, 4); i++) int.TryParse(parts[i], out nums[i]);
                return nums;
            }
            var a = parse(localV);
            var b = parse(remoteV);
            for (int i = 0; i < 4; i++)
            {
                if (b[i] > a[i]) return true;
                if (b[i] < a[i]) return false;
            }
            return false; // 동일
        }
        /// <summary>
        /// Turns both escaped line breaks, written as backslash-n text in the JSON, and real CR or
        /// CRLF breaks into the platform newline. The escaped CRLF is replaced before the escaped
        /// LF so that no stray "\r" text is left behind. Trailing whitespace is trimmed.
        /// </summary>
        private string GetReleaseNotesCore()
        {
            if (string.IsNullOrWhiteSpace(_manifest?.Notes)) return "릴리즈 노트 정보가 없습니다.";
            var s = _manifest!.Notes!;
            return s.Replace("\\r\\n", "\n")
                .Replace("\\n", "\n")
                .Replace("\r\n", "\n")
                .Replace("\r", "\n")
                .Replace("\n", Environment.NewLine)
                .TrimEnd();
        }
        private bool VerifyAndBackup()
        {
            try
            {
                // 간단 백업: 실행 파일 위치에 .bak 로 백업
                var main = Path.Combine(_opt.InstallDir, "ralviniaBraille.exe");
                if (File.Exists(main)) File.Copy(main, main + ".bak", true);
                Progress(80);
                return true;
            }
            catch (Exception ex) { Log("백업 실패"); LogException("백업 예외", ex, null); return false; }
        }

        /// <summary>
        /// Starts the main executable through the shell with the install folder as working
        /// directory. The optional delay blocks the calling thread, not just the task.
        /// </summary>
        private bool TryRestartMain(int retryDelayMs = 0)
        {
            try
            {
                var exe = Path.Combine(_opt.InstallDir, "ralviniaBraille.exe");
                if (!File.Exists(exe))
                {
                    Log("재실행 실패: 파일 없음 (" + exe + ")");
                    return false;
                }

                if (retryDelayMs > 0) Task.Delay(retryDelayMs).GetAwaiter().GetResult();

                Log("재실행 시도");
                Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true, WorkingDirectory = _opt.InstallDir });
                return true;
            }
            catch (Exception ex)
            {
                LogException("재실행 실패", ex, null);
                return false;
            }
        }
        // ====== 프로세스 종료 보장 ======
        private async Task<bool> EnsureMainAppStoppedAsync()
        {
            string exePath = Path.Combine(_opt.InstallDir, "RalviniaBraille.exe");
            try
            {
                // 파일이 존재하지 않으면 스킵
                if (!File.Exists(exePath)) return true;

                // 실행 중 확인: 파일이 열려있는지 간단 체크(공유 잠금) 
                if (!IsFileLockedForWrite(exePath))
                    return true;

                // Both spellings are queried, and DistinctBy on the process ID keeps a process
                // from being handled twice when both lookups return it.
                var procs = Process.GetProcessesByName("RalviniaBraille").Concat(Process.GetProcessesByName("ralviniaBraille")).DistinctBy(p => p.Id).ToList();
                if (procs.Count == 0)
                {
                    return await WaitForFileUnlockAsync(exePath, TimeSpan.FromSeconds(10)).ConfigureAwait(false);
                }
                // 사용자에게 확인 → Silent 모드에서는 생략
                bool proceed = _opt.Silent || MessageBox.Show("실로암브레일이 실행 중입니다.\n업데이트를 위해 프로그램을 종료하시겠습니까?\n(필요 시 종료를 강제할 수 있습니다.)", "프로그램 종료 확인", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes;
                if (!proceed) { Log("업데이트 취소"); return false; }

                Log("프로그램 종료 시도");
                // 우아하게 종료 시도
                foreach (var p in procs)
                {
                    try { if (!p.HasExited) p.CloseMainWindow(); } catch { }
                }
                // A short grace period for the windows to close before deciding whether to kill.
                await Task.Delay(200).ConfigureAwait(false);

                // 아직 살아 있으면 강제 종료
                procs = procs.Where(p => !p.HasExited).ToList();
                if (procs.Count > 0)
                {
                    bool kill = OptionAccess.KillOnSilent(_opt, false);
                    // Interactive runs kill once the user has agreed. A silent run kills only with
                    // Force, FromApp or the kill-on-silent option. So Silent=true with Force,
                    // FromApp and KillOnSilent all false returns false here and leaves the process
                    // running.
                    if (_opt.Force || (_opt.Silent && (_opt.FromApp || kill)) || !_opt.Silent)
                    {
                        Log($"프로세스 강제 종료 (Force={_opt.Force}, Silent={_opt.Silent}, FromApp={_opt.FromApp}, KillOnSilent={kill})");
                        // Kill(true) also ends child processes; errors are ignored because the
                        // unlock wait below decides the outcome.
                        foreach (var p in procs) { try { p.Kill(true); } catch { } }
                    }
                    else
                    {
                        Log("Silent 모드: 강제 종료 불가 설정");
                        return false;
                    }
                }

                // 파일 잠금 해제 대기
                return await WaitForFileUnlockAsync(exePath, TimeSpan.FromSeconds(15)).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                LogException("프로세스 종료 처리 실패", ex, null);
                return false;
            }
        }

        /// <summary>
        /// Opening read-write with no sharing fails while another process holds the file, for
        /// example a running executable. Errors other than IOException, such as missing access
        /// rights, also count as locked, so callers then look for processes and wait.
        /// </summary>
        private static bool IsFileLockedForWrite(string path)
        {
            try
            {
                using var fs = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
                return false; // 단독 쓰기 열기 성공 → 잠기지 않음
            }
            catch (IOException)
            {
                return true; // 잠김
            }
            catch
            {
                return true; // 보수적으로 잠김 처리
            }
        }

        /// <summary>
        /// Polls every 150 ms until the timeout, then checks once more so a release just at the
        /// deadline still counts.
        /// </summary>
        private static async Task<bool> WaitForFileUnlockAsync(string path, TimeSpan timeout)
        {
            var start = DateTime.UtcNow;
            while (DateTime.UtcNow - start < timeout)
            {
                if (!IsFileLockedForWrite(path)) return true;
                await Task.Delay(150);
            }
            return !IsFileLockedForWrite(path);
        }

        /// <summary>
        /// Builds InstallDir\Staging\app-&lt;version&gt; from the downloaded files only, so staging
        /// holds the changed files and not a full copy. It writes a two-line Version.ini and then
        /// records the version in update.pending, which ApplyStagedUpdateAsync uses to find the
        /// folder. It ends by emptying the temp folder, so the downloads cannot be applied again
        /// from there.
        /// </summary>
        private bool StageUpdate()
        {
            // StageUpdate: 공용 사본이 아니라 실행 중 파일이 잠겨있더라도
            // 새 파일 목록을 Staging 폴더(app-<remoteVersion>)에 구성한다.

            if (_manifest == null || string.IsNullOrWhiteSpace(_manifest.Version))
            {
                Log("StageUpdate: Manifest/Version 누락");
                return false;
            }

            try
            {
                var stagingRoot = Path.Combine(_opt.InstallDir, "Staging");
                Directory.CreateDirectory(stagingRoot);

                // Version "2.1.0" gives InstallDir\Staging\app-2.1.0. A previous staging of the
                // same version is deleted first so that no leftover files from an earlier attempt
                // get merged in.
                var stagingDir = Path.Combine(stagingRoot, "app-" + _manifest.Version);
                if (Directory.Exists(stagingDir)) Directory.Delete(stagingDir, true);
                Directory.CreateDirectory(stagingDir);

                // 파일을 Staging에 복사 (매니페스트에 나열된 파일만)
                if (_manifest.Files != null)
                {
                    foreach (var f in _manifest.Files)
                    {
                        // 폴더 패키지 멤버 항목은 개별 Target이 없음 (e.g. Excel/*)
                        string fileNameForSelf = Path.GetFileName(f.Target ?? f.Name);
                        // Checked per entry because an earlier entry of this loop never writes
                        // into the install folder, only into staging.
                        bool selfInstalled = IsSbUpdaterInstalledInInstallDir();
                        if (_folderDownloads.TryGetValue(f.Name, out var relList) && relList.Count > 0)
                        {
                            var targetRoot = string.IsNullOrWhiteSpace(f.Target) ? stagingDir : Path.Combine(stagingDir, f.Target);
                            foreach (var rel in relList.Distinct(StringComparer.OrdinalIgnoreCase))
                            {
                                // The whole relative path is compared, so this matches only an
                                // updater executable at the package root.
                                if (string.Equals(rel, "SBUpdater.exe", StringComparison.OrdinalIgnoreCase) && selfInstalled)
                                    continue;
                                var srcFile = Path.Combine(_tempDir, f.Name, rel);
                                var dstFile = Path.Combine(targetRoot, rel);
                                Directory.CreateDirectory(Path.GetDirectoryName(dstFile)!);
                                File.Copy(srcFile, dstFile, overwrite: true);
                            }
                        }
                        else
                        {
                            var src = Path.Combine(_tempDir, f.Name);
                            if (File.Exists(src))
                            {
                                if (f.Name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                                {
                                    using (var zipStream = File.OpenRead(src))
                                    using (var archive = new ZipArchive(zipStream, ZipArchiveMode.Read))
                                    {
                                        foreach (var entry in archive.Entries)
                                        {
                                            if (string.IsNullOrEmpty(entry.Name)) continue;
                                            // Zip entries are laid out relative to the staging
                                            // root, just as ApplyUpdateCore places them relative
                                            // to the install root.
                                            var dstPath = Path.Combine(stagingDir, entry.FullName);
                                            if (!IsPathInsideRoot(stagingDir, dstPath))
                                            {
                                                Log("ZIP 항목 경로가 Staging 폴더를 벗어나 건너뜁니다: " + entry.FullName);
                                                continue;
                                            }
                                            if (string.Equals(Path.GetFileName(dstPath), "SBUpdater.exe", StringComparison.OrdinalIgnoreCase) && selfInstalled)
                                                continue;
                                            Directory.CreateDirectory(Path.GetDirectoryName(dstPath)!);
                                            entry.ExtractToFile(dstPath, overwrite: true);
                                        }
                                    }
                                }
                                else
                                {
                                    if (string.Equals(fileNameForSelf, "SBUpdater.exe", StringComparison.OrdinalIgnoreCase) && selfInstalled)
                                        continue;
                                    var dstRel = f.Target ?? f.Name;
                                    var dst = Path.Combine(stagingDir, dstRel);
                                    Directory.CreateDirectory(Path.GetDirectoryName(dst)!);
                                    File.Copy(src, dst, overwrite: true);
                                }
                            }
                            else
                            {
                                // Entries that planning found current also reach this line, since
                                // nothing was downloaded for them.
                                Log("Staging 대상 누락/미존재: " + f.Name);
                            }
                        }
                    }
                }

                // 버전 파일(적용 후 노출되는 Version.ini)
                File.WriteAllLines(Path.Combine(stagingDir, "Version.ini"), new[] { "0", _manifest.Version });

                // 적용 대기 표시: InstallDir\update.pending 에 staging 버전을 기록
                var pending = Path.Combine(_opt.InstallDir, "update.pending");
                // Written after all copies succeed, so a failed staging leaves no marker pointing
                // at a partial folder.
                File.WriteAllText(pending, _manifest.Version);

                Log("Staging 완료: " + _manifest.Version + " → " + stagingDir);
                SafeCleanupTempDir();
                return true;
            }
            catch (Exception ex) { LogException("StageUpdate 실패", ex, null); return false; }
        }

        /// <summary>
        /// First recreates every directory of the staging tree under the target, then moves each
        /// file across. A target with the same length and last-write time is left alone. Otherwise
        /// the target is deleted and the file moved, with a copy as fallback when the move throws.
        /// A copy that also throws reaches the outer catch and returns false, leaving files moved
        /// so far in place.
        /// </summary>
        private bool ApplyFromStagingByMove(string srcRoot, string dstRoot)
        {
            try
            {
                // 1) 모든 디렉터리 구조 보존
                foreach (var dir in Directory.GetDirectories(srcRoot, "*", SearchOption.AllDirectories))
                {
                    var rel = Path.GetRelativePath(srcRoot, dir);
                    var targetDir = Path.Combine(dstRoot, rel);
                    Directory.CreateDirectory(targetDir);
                }

                // 2) 파일 이동(동일 볼륨에서 원자적 이동)
                foreach (var file in Directory.GetFiles(srcRoot, "*", SearchOption.AllDirectories))
                {
                    var rel = Path.GetRelativePath(srcRoot, file);
                    var dstPath = Path.Combine(dstRoot, rel);
                    Directory.CreateDirectory(Path.GetDirectoryName(dstPath)!);

                    // 이미 설치된 SBUpdater.exe는 Staging의 사본으로 덮어쓰지 않음
                    if (string.Equals(Path.GetFileName(dstPath), "SBUpdater.exe", StringComparison.OrdinalIgnoreCase) && IsSbUpdaterInstalledInInstallDir())
                    {
                        Log("Staging 내 SBUpdater.exe는 이미 설치되어 있어 적용하지 않습니다.");
                        continue;
                    }

                    // 기존 파일이 있으면(락 걸려있을 수 있음) File.Move가 실패할 수 있으므로 덮어쓰기 대신 먼저 시도
                    if (File.Exists(dstPath))
                    {
                        // 파일 내용 해시 비교는 비용이 크므로 길이/시간 비교만 수행
                        var srcInfo = new FileInfo(file);
                        var dstInfo = new FileInfo(dstPath);
                        // Equal length and equal UTC write time count as the same file, and the
                        // staged copy stays behind until the staging folder is deleted below.
                        if (srcInfo.Length == dstInfo.Length && dstInfo.LastWriteTimeUtc == srcInfo.LastWriteTimeUtc)
                            continue;
                        // A failed delete is ignored; the overwriting move, or the copy fallback,
                        // makes the next attempt.
                        try { File.Delete(dstPath); } catch { }
                    }
                    try
                    {
                        File.Move(file, dstPath, overwrite: true);
                    }
                    catch
                    {
                        // 파일 잠김 등으로 Move 실패 시 fallback: Copy
                        File.Copy(file, dstPath, overwrite: true);
                    }
                }

                // 빈 디렉터리 정리(남아있으면)
                try { Directory.Delete(srcRoot, recursive: true); } catch { }

                return true;
            }
            catch (Exception ex)
            {
                LogException("ApplyFromStagingByMove 실패", ex, null);
                return false;
            }
        }

        private void CopyDirectoryTo(string srcRoot, string destRoot)
        {
            foreach (var file in Directory.GetFiles(srcRoot, "*", SearchOption.AllDirectories))
            {
                var rel = Path.GetRelativePath(srcRoot, file);
                var dst = Path.Combine(destRoot, rel);
                Directory.CreateDirectory(Path.GetDirectoryName(dst)!);
                File.Copy(file, dst, true);
            }
        }

        /// <summary>
        /// Deletes the temp folder only when its full path starts with the system temp path,
        /// trailing separators removed on both sides. When a plain recursive delete fails, it
        /// clears attributes and deletes files one by one, then directories, then the root. It
        /// finishes by recreating the empty folder.
        /// </summary>
        private void SafeCleanupTempDir()
        {
            try
            {
                if (string.IsNullOrWhiteSpace(_tempDir)) return;
                var tempRoot = Path.GetFullPath(Path.GetTempPath())
                    .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                var target = Path.GetFullPath(_tempDir)
                    .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                if (!target.StartsWith(tempRoot, StringComparison.OrdinalIgnoreCase)) return;
                if (!Directory.Exists(target)) return;

                try
                {
                    Directory.Delete(target, recursive: true);
                }
                catch
                {
                    // 읽기전용/잠김 등 실패에 대비해 단계적으로 정리
                    foreach (var f in Directory.EnumerateFiles(target, "*", SearchOption.AllDirectories))
                    {
                        try { File.SetAttributes(f, FileAttributes.Normal); File.Delete(f); } catch { }
                    }
                    // A child's full path is longer than its parent's, so sorting by length puts
                    // deeper directories first.
                    foreach (var dir in Directory.EnumerateDirectories(target, "*", SearchOption.AllDirectories).OrderByDescending(d => d.Length))
                    {
                        try { Directory.Delete(dir, recursive: true); } catch { }
                    }
                    try { Directory.Delete(target, recursive: true); } catch { }
                }

                // 폴더 자체는 유지(다음 실행/작업을 위해 보통 유지가 안전)
                try { Directory.CreateDirectory(target); } catch { }
                Log("임시 폴더 정리 완료");
            }
            catch (Exception ex)
            {
                LogException("임시 폴더 정리 실패", ex, MaskPath(_tempDir));
            }
        }

        /// <summary>
        /// Reads the version from update.pending, finds the matching staging folder, stops the main
        /// application and moves the staged files over the install folder. The marker is deleted
        /// only after the move succeeds, so a failed apply can be retried later. A restart needs
        /// both the restart argument and NoRestart being off.
        /// </summary>
        public async Task<bool> ApplyStagedUpdateAsync(bool restart)
        {
            try
            {
                var pendingFile = Path.Combine(_opt.InstallDir, "update.pending");
                if (!File.Exists(pendingFile))
                {
                    Log("ApplyStaged: pending 없음");
                    return false;
                }

                var verText = File.ReadAllText(pendingFile).Trim();
                if (string.IsNullOrWhiteSpace(verText))
                {
                    Log("ApplyStaged: 버전 문자열 비어있음");
                    return false;
                }

                var stagingDir = Path.Combine(_opt.InstallDir, "Staging", "app-" + verText);
                if (!Directory.Exists(stagingDir))
                {
                    Log("ApplyStaged: staging 디렉터리 없음");
                    return false;
                }

                Status("프로그램 종료...");
                if (!await EnsureMainAppStoppedAsync().ConfigureAwait(false))
                {
                    Log("ApplyStaged: 프로그램 종료 실패");
                    return false;
                }

                Status("파일 적용(이동)...");
                if (!ApplyFromStagingByMove(stagingDir, _opt.InstallDir)) return false;

                // pending 제거
                try { File.Delete(pendingFile); } catch { }
                Log("Staged 적용 완료");

                ReportProgress(100);
                if (restart)
                {
                    if (!_opt.NoRestart)
                    {
                        if (!TryRestartMain()) _ = TryRestartMain(300);
                    }
                }

                SafeCleanupTempDir();
                return true;
            }
            catch (Exception ex)
            {
                LogException("ApplyStaged 실패", ex, null);
                return false;
            }
        }

        /// <summary>
        /// Fetches a whole file into memory, over FTP with a new client per call or over HTTP(S)
        /// with the shared client. With suppressTransferLogs set, only the optional custom start
        /// and success messages are logged. Every failure returns null; exceptions are logged with
        /// the URL masked.
        /// </summary>
        private async Task<byte[]?> DownloadBytesAsync(string url, string? displayName = null, bool suppressTransferLogs = false, string? customStartMessage = null, string? customSuccessMessage = null)
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
            {
                Log("URL 형식 오류");
                return null;
            }

            var label = displayName ?? Path.GetFileName(uri.AbsolutePath);
            try
            {
                if (uri.Scheme.Equals("ftp", StringComparison.OrdinalIgnoreCase))
                {
                    var cred = OptionAccess.GetFtpCredential(_opt);
                    if (cred == null) { Log("자격 증명 없음"); return null; }
                    if (!suppressTransferLogs)
                    {
                        Log("다운로드 시작: " + label);
                    }
                    else if (!string.IsNullOrWhiteSpace(customStartMessage))
                    {
                        Log(customStartMessage);
                    }
                    await using (var client = await CreateFtpClient(uri, cred).ConfigureAwait(false))
                    {
                        await client.Connect().ConfigureAwait(false);

                        async Task<byte[]?> FtpDownloadBytesAsync(string path)
                        {
                            using var ms = new MemoryStream();
                            var ok = await client.DownloadStream(ms, path).ConfigureAwait(false);
                            if (!ok)
                            {
                                Log($"다운로드 실패: {label}");
                                return null;
                            }
                            var bytes = ms.ToArray();
                            if (!suppressTransferLogs)
                            {
                                Log($"다운로드 완료: {label} ({bytes.Length} bytes)");
                            }
                            else if (!string.IsNullOrWhiteSpace(customSuccessMessage))
                            {
                                Log(customSuccessMessage);
                            }
                            return bytes;
                        }

                        // The path is unescaped because the server expects real characters: "%20"
                        // in the URL becomes a space.
                        return await FtpDownloadBytesAsync(Uri.UnescapeDataString(uri.AbsolutePath)).ConfigureAwait(false);
                    }
                }

                // HTTP(S)
                if (!suppressTransferLogs)
                {
                    Log("다운로드 시작: " + label);
                }
                else if (!string.IsNullOrWhiteSpace(customStartMessage))
                {
                    Log(customStartMessage);
                }
                using var req = new HttpRequestMessage(HttpMethod.Get, uri);
                // Headers are read first so that a failing status code returns before any body is
                // read.
                using var resp = await _httpClient.SendAsync(req, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode)
                {
                    Log($"HTTP 응답 코드: {(int)resp.StatusCode}");
                    return null;
                }
                var data = await resp.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                if (!suppressTransferLogs)
                {
                    Log($"다운로드 완료: {label} ({data.Length} bytes)");
                }
                else if (!string.IsNullOrWhiteSpace(customSuccessMessage))
                {
                    Log(customSuccessMessage);
                }
                return data;
            }
            catch (Exception ex) { LogException("Download 실패", ex, MaskUrl(url)); return null; }
        }

        private async Task<(List<(string url, long size, DateTime modified)> files, List<string> subDirs)> FtpEnumerateFilesRecursiveAsync(Uri baseDirUri, NetworkCredential cred)
        {
            var results = new List<(string url, long size, DateTime modified)>();
            var subDirs = new List<string>();

            // FluentFTP AsyncFtpClient 사용
            var baseDirAbsolutePath = Uri.UnescapeDataString(baseDirUri.AbsolutePath).TrimEnd('/');
            // Trimming "/" leaves an empty string, so the server root is restored here.
            if (string.IsNullOrEmpty(baseDirAbsolutePath)) baseDirAbsolutePath = "/";

            var queue = new Queue<string>();
            queue.Enqueue(baseDirAbsolutePath);

            await using (var client = await CreateFtpClient(baseDirUri, cred))
            {
                await client.Connect().ConfigureAwait(false);

                // Scheme plus host and port only; combined with each server path it gives an
                // escaped absolute URL, which callers unescape again.
                var baseUriForRelative = new Uri(baseDirUri.Scheme + "://" + baseDirUri.Authority + "/");
                var baseDirPrefix = baseDirAbsolutePath + "/";

                while (queue.Count > 0)
                {
                    var cur = queue.Dequeue();

                    FtpListItem[] items;
                    try
                    {
                        items = await client.GetListing(cur).ConfigureAwait(false) ?? Array.Empty<FtpListItem>();
                    }
                    catch (Exception ex)
                    {
                        throw new WebException(ex.Message, ex);
                    }

                    foreach (var item in items)
                    {
                        var name = item.Name;
                        if (name is "." or "..") continue;

                        if (item.Type == FtpObjectType.File)
                        {
                            var relative = CombineFtpPath(cur, item.Name).TrimStart('/');
                            var absUri = new Uri(baseUriForRelative, relative);
                            results.Add((absUri.AbsoluteUri, item.Size, item.Modified));
                        }
                        else if (item.Type == FtpObjectType.Directory)
                        {
                            var childAbsolutePath = CombineFtpPath(cur, item.Name);
                            queue.Enqueue(childAbsolutePath);
                            var rel = childAbsolutePath;
                            // The base prefix is removed so that subdirectories are stored
                            // relative to the package, such as "sub/deep".
                            if (rel.StartsWith(baseDirPrefix, StringComparison.Ordinal)) rel = rel.Substring(baseDirPrefix.Length);
                            rel = rel.TrimStart('/');
                            if (!string.IsNullOrEmpty(rel)) subDirs.Add(rel);
                        }
                    }
                }
            }

            return (results, subDirs);
        }

        // 현재 "설치 폴더"에 있는 파일과 FTP 원격 파일을 비교하여, 동일하면 다운로드를 생략할지 결정.
        // 기준: 원격 파일 크기 == 로컬 파일 크기 && 원격 수정시간 <= 로컬 수정시간(+오차)
        // 폴더 / 단일 파일 공통 사용: 원격 정보(size/modified)를 이미 알고 있으면 그 값을 직접 비교한다.
        private (bool skip, long? size) EvaluateSkipWithKnownInfo(string installedPath, long ftpSize, DateTime ftpModified)
        {
            // An installed updater executable is never fetched again from a package; its null size
            // keeps it out of the progress total.
            if (string.Equals(Path.GetFileName(installedPath), "SBUpdater.exe", StringComparison.OrdinalIgnoreCase) && IsSbUpdaterInstalledInInstallDir())
            {
                return (true, null);
            }

            // The listing reports a negative size when the size is unknown.
            long? remoteSize = ftpSize < 0 ? null : ftpSize;
            DateTime? remoteModified = null;
            // A time of unspecified kind is taken as UTC: a listing time of 10:00 is compared as
            // 10:00 UTC against the local file's UTC write time.
            if (ftpModified != default)
            {
                remoteModified = ftpModified.Kind == DateTimeKind.Utc
                    ? ftpModified
                    : (ftpModified.Kind == DateTimeKind.Local ? ftpModified.ToUniversalTime() : DateTime.SpecifyKind(ftpModified, DateTimeKind.Utc));
            }

            if (!File.Exists(installedPath))
            {
                return (false, remoteSize);
            }

            var localSize = new FileInfo(installedPath).Length;
            var localModifiedUtc = File.GetLastWriteTimeUtc(installedPath);
            var diff = TimeSpan.FromSeconds(1); // 1초 오차 허용

            if (remoteSize.HasValue && remoteSize.Value != localSize)
            {
                return (false, remoteSize);
            }
            // With 1 second of tolerance, a local write time of 12:00:00.5 and a remote time of
            // 12:00:01.2 count as not newer, so matching sizes lead to a skip.
            if (remoteModified.HasValue && remoteModified.Value > localModifiedUtc.Add(diff))
            {
                return (false, remoteSize);
            }

            // 정보(size/modified)가 하나라도 있으면 일치로 판단, 둘 다 없으면 보수적으로 false
            return (remoteSize.HasValue || remoteModified.HasValue, remoteSize);
        }

        private async Task<List<string>> FtpListNamesAsync(Uri dirUri, NetworkCredential cred)
        {
            var baseDirAbsolutePath = Uri.UnescapeDataString(dirUri.AbsolutePath);

            await using (var client = await CreateFtpClient(dirUri, cred))
            {
                await client.Connect().ConfigureAwait(false);

                var items = await client.GetListing(baseDirAbsolutePath).ConfigureAwait(false);
                var names = items?.Select(i => i.Name).Where(n => !string.IsNullOrWhiteSpace(n)).ToList();
                return names ?? new List<string>();
            }
        }

        /// <summary>
        /// Opens its own connection for the single query; a negative size or any error gives null.
        /// </summary>
        private async Task<long?> FtpTryGetFileSizeAsync(Uri fileUri, NetworkCredential cred)
        {
            try
            {
                await using (var client = await CreateFtpClient(fileUri, cred))
                {
                    await client.Connect().ConfigureAwait(false);

                    var path = Uri.UnescapeDataString(fileUri.AbsolutePath);
                    var size = await client.GetFileSize(path).ConfigureAwait(false);
                    return size < 0 ? null : size;
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Opens its own connection; a time of unspecified kind is taken as UTC, as in
        /// EvaluateSkipWithKnownInfo, and any error gives null.
        /// </summary>
        private async Task<DateTimeOffset?> FtpTryGetLastWriteTimeAsync(Uri fileOrDirUri, NetworkCredential cred)
        {
            try
            {
                await using (var client = await CreateFtpClient(fileOrDirUri, cred))
                {
                    await client.Connect().ConfigureAwait(false);

                    var path = Uri.UnescapeDataString(fileOrDirUri.AbsolutePath);
                    var modified = await client.GetModifiedTime(path).ConfigureAwait(false);
                    var dt = modified.Kind == DateTimeKind.Utc ? modified : (modified.Kind == DateTimeKind.Local ? modified.ToUniversalTime() : DateTime.SpecifyKind(modified, DateTimeKind.Utc));
                    return new DateTimeOffset(dt);
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Sends HEAD with identity encoding so that headers describe the raw body. A 405, or a
        /// successful HEAD without a usable Last-Modified, leads on to a GET that reads only
        /// headers. Any other error status returns null without the GET.
        /// </summary>
        private async Task<DateTimeOffset?> TryGetHttpLastModifiedAsync(Uri uri)
        {
            // 1) HEAD (가능하면)
            try
            {
                using (var headReq = new HttpRequestMessage(HttpMethod.Head, uri))
                {
                    headReq.Headers.AcceptEncoding.Clear();
                    headReq.Headers.AcceptEncoding.ParseAdd("identity");

                    var resp = await _httpClient.SendAsync(headReq, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
                    if (resp.IsSuccessStatusCode)
                    {
                        var lm = resp.Content.Headers.LastModified;
                        if (lm != null) return lm.Value;
                        if (resp.Headers.TryGetValues("Last-Modified", out var values))
                        {
                            var raw = values.FirstOrDefault();
                            // A header left in the general collection is parsed by hand and
                            // converted to UTC.
                            if (!string.IsNullOrWhiteSpace(raw) && DateTimeOffset.TryParse(raw, out var dto)) return dto.ToUniversalTime();
                        }
                    }
                    else if (resp.StatusCode != HttpStatusCode.MethodNotAllowed)
                    {
                        return null; // 405가 아니면 GET 폴백도 의미가 약하므로 종료
                    }
                }

                // 2) GET 폴백 (서버가 HEAD 미지원일 때)
                using (var getReq = new HttpRequestMessage(HttpMethod.Get, uri))
                {
                    getReq.Headers.AcceptEncoding.Clear();
                    getReq.Headers.AcceptEncoding.ParseAdd("identity");

                    using var resp = await _httpClient.SendAsync(getReq, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
                    if (!resp.IsSuccessStatusCode) return null;

                    var lm = resp.Content.Headers.LastModified;
                    if (lm != null) return lm.Value;
                    if (resp.Headers.TryGetValues("Last-Modified", out var values))
                    {
                        var raw = values.FirstOrDefault();
                        if (!string.IsNullOrWhiteSpace(raw) && DateTimeOffset.TryParse(raw, out var dto)) return dto.ToUniversalTime();
                    }

                    return null;
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Same HEAD-then-GET sequence as TryGetHttpLastModifiedAsync: a successful HEAD without
        /// Content-Length also falls back to GET, and only the header is read.
        /// </summary>
        private async Task<long?> TryGetHttpContentLengthAsync(Uri uri)
        {
            // 1) HEAD (가능하면)
            try
            {
                using (var headReq = new HttpRequestMessage(HttpMethod.Head, uri))
                {
                    headReq.Headers.AcceptEncoding.Clear();
                    headReq.Headers.AcceptEncoding.ParseAdd("identity");

                    var resp = await _httpClient.SendAsync(headReq, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
                    if (resp.IsSuccessStatusCode)
                    {
                        if (resp.Content.Headers.ContentLength is long len) return len;
                    }
                    else if (resp.StatusCode != HttpStatusCode.MethodNotAllowed)
                    {
                        return null; // 405가 아니면 GET 폴백도 의미가 약하므로 종료
                    }
                }

                // 2) GET 폴백 (서버가 HEAD 미지원일 때)
                using (var getReq = new HttpRequestMessage(HttpMethod.Get, uri))
                {
                    getReq.Headers.AcceptEncoding.Clear();
                    getReq.Headers.AcceptEncoding.ParseAdd("identity");

                    using var resp = await _httpClient.SendAsync(getReq, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
                    if (!resp.IsSuccessStatusCode) return null;

                    return resp.Content.Headers.ContentLength;
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Applies the rules of EvaluateSkipWithKnownInfo with values fetched from the server: a
        /// size mismatch, or a remote time more than 1 second after the local one, means download.
        /// If neither value can be fetched, the file is downloaded. FTP uses two separate
        /// connections, and HTTP up to four requests, one pair each for size and time. A missing
        /// installed file returns early with unknown size.
        /// </summary>
        private async Task<(bool skip, long? size)> ShouldSkipDownloadAgainstInstalledAsync(Uri uri, string installedPath)
        {
            try
            {
                if (string.Equals(Path.GetFileName(installedPath), "SBUpdater.exe", StringComparison.OrdinalIgnoreCase) && IsSbUpdaterInstalledInInstallDir())
                {
                    return (true, null);
                }

                if (!File.Exists(installedPath)) return (false, null);

                var localSize = new FileInfo(installedPath).Length;
                var localModifiedUtc = File.GetLastWriteTimeUtc(installedPath);
                var diff = TimeSpan.FromSeconds(1); // snapshot 저장/복원 과정에서 1초 이내 오차 허용

                if (uri.Scheme.Equals("ftp", StringComparison.OrdinalIgnoreCase))
                {
                    var cred = OptionAccess.GetFtpCredential(_opt);
                    if (cred == null) return (false, null);

                    var remoteSize = await FtpTryGetFileSizeAsync(uri, cred).ConfigureAwait(false);
                    var remoteModifiedOffset = await FtpTryGetLastWriteTimeAsync(uri, cred).ConfigureAwait(false);

                    if (remoteSize != null && remoteSize.Value != localSize) return (false, remoteSize);
                    if (remoteModifiedOffset is DateTimeOffset off)
                    {
                        var rm = off.UtcDateTime;
                        if (rm > localModifiedUtc.Add(diff))
                            return (false, remoteSize);
                    }

                    // 정보(size/modified)가 하나라도 있으면 일치로 판단, 둘 다 없으면 보수적으로 false
                    return (remoteSize != null || remoteModifiedOffset != null, remoteSize);
                }
                else
                {
                    var remoteSize = await TryGetHttpContentLengthAsync(uri).ConfigureAwait(false);
                    var remoteModifiedOffset = await TryGetHttpLastModifiedAsync(uri).ConfigureAwait(false);

                    if (remoteSize != null && remoteSize.Value != localSize) return (false, remoteSize);
                    if (remoteModifiedOffset is DateTimeOffset off)
                    {
                        var rm = off.UtcDateTime;
                        if (rm > localModifiedUtc.Add(diff))
                            return (false, remoteSize);
                    }

                    // 정보(size/modified)가 하나라도 있으면 일치로 판단, 둘 다 없으면 보수적으로 false
                    return (remoteSize != null || remoteModifiedOffset != null, remoteSize);
                }
            }
            catch
            {
                // 원격 정보를 정확히 알 수 없으면 보수적으로 다운로드하도록 false
                return (false, null);
            }
        }
        /// <summary>
        /// Writes the remote file to destPath, overwriting any earlier copy, and calls onProgress
        /// with each chunk's byte count and the total when known. FTP asks for the size before the
        /// transfer. HTTP takes it from Content-Length and copies in 64 KiB reads. Every failure is
        /// logged and returns false, and a partial file may remain.
        /// </summary>
        private async Task<bool> DownloadToFileWithProgressAsync(Uri uri, string destPath, string displayName, Action<long, long?> onProgress)
        {
            // onProgress: (delta, totalBytes)
            Directory.CreateDirectory(Path.GetDirectoryName(destPath) ?? _tempDir);

            try
            {
                if (uri.Scheme.Equals("ftp", StringComparison.OrdinalIgnoreCase))
                {
                    var cred = OptionAccess.GetFtpCredential(_opt);
                    if (cred == null) { Log("자격 증명 없음"); return false; }

                    await using (var client = await CreateFtpClient(uri, cred))
                    {
                        await client.Connect().ConfigureAwait(false);

                        var path = Uri.UnescapeDataString(uri.AbsolutePath);

                        // 사전 크기 측정(가능하면)
                        long totalSize = await client.GetFileSize(path).ConfigureAwait(false);
                        long? totalHint = totalSize >= 0 ? totalSize : null;

                        long prev = 0;
                        Log("다운로드 시작: " + displayName + (totalHint != null ? $" ({totalHint.Value} bytes)" : ""));

                        // The library reports running totals, so each report is turned into a
                        // delta. Totals of 0, 65536 and 131072 produce deltas of 65536 and 65536;
                        // the zero delta is not passed on.
                        var progress = new InlineProgress<FtpProgress>(p =>
                        {
                            var delta = p.TransferredBytes - prev;
                            prev = p.TransferredBytes;
                            if (delta > 0) onProgress(delta, totalHint);
                        });

                        // FtpVerify.None means no checksum or size check after the transfer; only
                        // the returned status decides success.
                        var status = await client.DownloadFile(destPath, path, FtpLocalExists.Overwrite, FtpVerify.None, progress).ConfigureAwait(false);
                        if (status == FtpStatus.Success)
                        {
                            Log("다운로드 완료: " + displayName);
                            return true;
                        }
                        else
                        {
                            Log($"다운로드 실패: {displayName} (Status: {status})");
                            return false;
                        }
                    }
                }

                // HTTP(S)
                using (var req = new HttpRequestMessage(HttpMethod.Get, uri))
                using (var resp = await _httpClient.SendAsync(req, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false))
                {
                    if (!resp.IsSuccessStatusCode)
                    {
                        Log($"HTTP 응답 코드: {(int)resp.StatusCode} ({displayName})");
                        return false;
                    }

                    var totalHint = resp.Content.Headers.ContentLength;

                    Log("다운로드 시작(HTTP): " + displayName + (totalHint != null ? $" ({totalHint.Value} bytes)" : ""));

                    using (var srcStream = await resp.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    using (var dst = new FileStream(destPath, FileMode.Create, FileAccess.Write, FileShare.None, 65536, useAsync: true))
                    {
                        var buffer = new byte[65536];
                        int read;
                        while ((read = await srcStream.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false)) > 0)
                        {
                            await dst.WriteAsync(buffer, 0, read).ConfigureAwait(false);
                            onProgress(read, totalHint);
                        }
                    }

                    Log("다운로드 완료(HTTP): " + displayName);
                    return true;
                }
            }
            catch (Exception ex) { LogException("Download(stream) 실패", ex, uri.ToString()); return false; }
        }

        /// <summary>
        /// Logs the number of file entries, with directory entries excluded, then up to 50 of them
        /// sorted by path. Failures are only logged, so a bad archive does not stop the download
        /// step here; it fails later when unpacked.
        /// </summary>
        private void LogZipContents(string zipPath)
        {
            try
            {
                using (var zipStream = File.OpenRead(zipPath))
                using (var archive = new ZipArchive(zipStream, ZipArchiveMode.Read, leaveOpen: true))
                {
                    var entries = archive.Entries.Where(e => !string.IsNullOrEmpty(e.Name)).OrderBy(e => e.FullName, StringComparer.OrdinalIgnoreCase).ToList();
                    Log($"ZIP 내용: {Path.GetFileName(zipPath)} (파일 {entries.Count}개)");
                    int shown = 0;
                    foreach (var e in entries)
                    {
                        Log($" - {e.FullName} ({e.Length} bytes)");
                        if (++shown >= 50) { Log(" - ... (생략)"); break; }
                    }
                }
            }
            catch (Exception ex) { LogException("ZIP 내용 로드 실패", ex, null); }
        }

        // ===== FTP 유틸 =====
        private static string CombineFtpPath(string? baseDir, string name)
        {
            // baseDir: "/Path1/Path2" 같은 형태(선행 슬래시 포함 권장)
            var bd = string.IsNullOrEmpty(baseDir) ? "/" : baseDir;
            // ("Path1/", "/sub") gives "/Path1/sub"; a null or empty base gives "/" + name, such
            // as "/a".
            if (!bd.StartsWith("/")) bd = "/" + bd;
            bd = bd.TrimEnd('/');

            // name: 디렉터리 항목(상대경로)일 수 있으므로 선행 슬래시 제거
            var n = (name ?? "").TrimStart('/');

            return $"{bd}/{n}";
        }

        /// <summary>
        /// Port 0 lets the library pick its default when the URI has none. Data connections use
        /// extended passive mode. Each call first asks IsInternalNetworkAsync, which makes one
        /// public-address request per FTP client. When that check passes and the URI host is one
        /// fixed public address, the client connects to a fixed private address instead.
        /// </summary>
        private static async Task<AsyncFtpClient> CreateFtpClient(Uri uri, NetworkCredential cred)
        {
            string host = uri.Host;
            int port = uri.IsDefaultPort ? 0 : uri.Port;

            // 지정 포트가 없으면 FluentFTP 기본 포트(21) 사용
            var client = new AsyncFtpClient(host, cred.UserName, cred.Password, port)
            {
                Config = new FtpConfig
                {
                    DataConnectionType = FtpDataConnectionType.PASVEX
                }
            };

            // 내부 네트워크에서는 내부 IP로 변경하여 접근
            if (await IsInternalNetworkAsync().ConfigureAwait(false) && host == "203.0.113.79")
            {
                client.Host = "192.168.26.79"; // 내부 IP로 변경
            }

            return client;
        }

        /// <summary>
        /// Uses a fresh HttpClient with the default timeout. Both an empty answer and a
        /// non-matching one count as outside the network.
        /// </summary>
        private static async Task<bool> IsInternalNetworkAsync()
        {
            using var client = new HttpClient();

            var ip = await GetPublicIPAsync(client).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(ip)) return false;
            return ip.StartsWith("203.0.113.");
        }

        /// <summary>
        /// Returns the first IPv4 address from the host's DNS entry and throws when there is none.
        /// The exception passes through GetPublicIPAsync to the FTP callers' catch blocks.
        /// </summary>
        public static string GetInternalIP()
        {
            foreach (var ip in Dns.GetHostEntry(Dns.GetHostName()).AddressList)
            {
                if (ip.AddressFamily == AddressFamily.InterNetwork)
                {
                    return ip.ToString();
                }
            }
            throw new Exception("IPv4 주소를 찾을 수 없습니다.");
        }

        /// <summary>
        /// Asks a public address echo service for this machine's outside address. If the call fails
        /// or returns blank, the first local IPv4 address is used instead, so the result is either
        /// the reported public address or a LAN address.
        /// </summary>
        public static async Task<string> GetPublicIPAsync(HttpClient httpClient)
        {
            var publicIP = string.Empty;
            try
            {
                publicIP = (await httpClient.GetStringAsync("http://ipinfo.io/ip").ConfigureAwait(false)).Trim();
            }
            catch
            {
                publicIP = string.Empty;
            }

            if (string.IsNullOrWhiteSpace(publicIP))
            {
                publicIP = GetInternalIP();
            }

            return publicIP;
        }

        // ====== 설치 폴더 검사용 헬퍼 ======
        private bool IsSbUpdaterInstalledInInstallDir()
        {
            // Every plan, apply and staging path checks this to keep an installed updater
            // executable from being replaced by a package copy; any error counts as not installed.
            try
            {
                var path = Path.Combine(_opt.InstallDir, "SBUpdater.exe");
                return File.Exists(path);
            }
            catch { return false; }
        }

        /// <summary>
        /// The trailing separator keeps sibling folders apart: "C:\App2\x.dll" does not count as
        /// inside "C:\App". An empty root resolves against the current directory.
        /// </summary>
        private static bool IsPathInsideRoot(string root, string path)
        {
            var fullRoot = Path.GetFullPath(string.IsNullOrEmpty(root) ? "." : root);
            if (!Path.EndsInDirectorySeparator(fullRoot)) fullRoot += Path.DirectorySeparatorChar;
            var fullPath = Path.GetFullPath(path);
            return fullPath.StartsWith(fullRoot, StringComparison.OrdinalIgnoreCase);
        }

        private static bool PathsEqual(string a, string b)
        {
            // Both paths are made full and trailing separators are trimmed before a
            // case-insensitive compare, so "C:\App\" equals "c:\app".
            var na = Path.GetFullPath(a).TrimEnd('\\', '/');
            var nb = Path.GetFullPath(b).TrimEnd('\\', '/');
            return string.Equals(na, nb, StringComparison.OrdinalIgnoreCase);
        }

        private static string? GetSelfExePath()
        {
            // Can be null when the runtime cannot work out the executable path; callers check for
            // that.
            return Environment.ProcessPath;
        }

        private bool IsSelfExeTarget(string installedPath)
        {
            var self = GetSelfExePath();
            return !string.IsNullOrWhiteSpace(self) && PathsEqual(self!, installedPath);
        }

        public bool SelfUpdateScheduled => _selfUpdateScheduled;

        /// <summary>
        /// Writes a batch script to the temp folder and starts it elevated in a hidden window. The
        /// script waits up to about 300 seconds for this process ID to end, then moves the new
        /// executable over the running one. It retries up to 300 times, one second apart, before
        /// giving up. Finally it starts the replaced executable with restartArgs and deletes the
        /// new copy and itself. The caller must end this process, for example through
        /// ExitIfSelfUpdateScheduled, or the replacement waits out the full timeout.
        /// </summary>
        public async Task<bool> ScheduleSelfUpdateAndRestartAsync(string newExePath, string? restartArgs = null)
        {
            try
            {
                if (_selfUpdateScheduled) return true;

                var self = GetSelfExePath();
                if (string.IsNullOrWhiteSpace(self))
                {
                    Log("SBUpdater.exe 경로를 찾을 수 없습니다. SBUpdater.exe 업데이트를 건너뜁니다.");
                    return false;
                }

                if (!File.Exists(newExePath))
                {
                    Log("새 실행 파일이 없습니다: " + newExePath);
                    return false;
                }

                // 현재 프로세스 종료 후 파일 교체 및 자기 자신 재실행을 위한 배치 스크립트 생성
                // 프로세스 종료/파일 잠금 해제를 최대 약 5분 대기
                var pid = Environment.ProcessId;
                var scriptPath = Path.Combine(_tempDir, "sbupdater_selfswap.cmd");
                var log = Path.Combine(Path.GetDirectoryName(self)!, "SBUpdater.selfswap.log");

                var script = new StringBuilder();
                script.AppendLine("@echo off");
                // Switches the console to the UTF-8 code page so that non-ASCII paths in the
                // script, which is written as UTF-8, are read correctly.
                script.AppendLine("chcp 65001 >nul");
                script.AppendLine("setlocal enableextensions");
                // The quotes are part of the stored value, so %NEW%, %TARGET% and %LOG% expand
                // already quoted in every later command.
                script.AppendLine($"set NEW=\"{newExePath}\"");
                script.AppendLine($"set TARGET=\"{self}\"");
                script.AppendLine($"set ARGS={EscapeCmdArgs(restartArgs ?? "")}");
                script.AppendLine($"set PID={pid}");
                script.AppendLine($"set LOG=\"{log}\"");
                script.AppendLine("set WAITPROC=300");
                script.AppendLine("set RETRIES=300");
                script.AppendLine("echo [%date% %time%] selfswap start > %LOG%");
                script.AppendLine("echo NEW=%NEW% >> %LOG%");
                script.AppendLine("echo TARGET=%TARGET% >> %LOG%");
                script.AppendLine("echo PID=%PID% >> %LOG%");
                // 프로세스 종료 대기 (최대 약 5분)
                script.AppendLine(":waitproc");
                // find sets errorlevel 0 while the process ID still appears in the task list,
                // which keeps the loop waiting.
                script.AppendLine("tasklist /FI \"PID eq %PID%\" | find \"%PID%\" >nul");
                script.AppendLine("if not errorlevel 1 (");
                script.AppendLine("  timeout /t 1 /nobreak >nul");
                script.AppendLine("  set /a WAITPROC-=1");
                // After the countdown the script logs a timeout and still goes on to the
                // replacement.
                script.AppendLine("  if %WAITPROC% gtr 0 goto waitproc");
                script.AppendLine("  echo [%date% %time%] timeout waiting process >> %LOG%");
                script.AppendLine(")");
                // 대상 파일의 읽기 전용/숨김/시스템 속성 제거 시도
                script.AppendLine("attrib -r -s -h %TARGET% >nul 2>&1");
                // 파일 교체 (잠금 해제될 때까지 반복)
                script.AppendLine(":waitreplace");
                script.AppendLine("echo [%date% %time%] try replace >> %LOG%");
                // The move is tried first; if it fails, delete plus binary copy is tried. A failed
                // copy waits one second and retries from the move until RETRIES reaches zero.
                script.AppendLine("move /y %NEW% %TARGET% >> %LOG% 2>&1");
                script.AppendLine("if errorlevel 1 (");
                // Fallback: 기존 파일을 강제 삭제 후 복사
                script.AppendLine("  echo [%date% %time%] move failed, try delete+copy >> %LOG%");
                script.AppendLine("  del /f /q %TARGET% >> %LOG% 2>&1");
                script.AppendLine("  copy /b /y %NEW% %TARGET% >> %LOG% 2>&1");
                script.AppendLine("  if errorlevel 1 (");
                script.AppendLine("    timeout /t 1 /nobreak >nul");
                script.AppendLine("    set /a RETRIES-=1");
                script.AppendLine("    if %RETRIES% gtr 0 goto waitreplace");
                script.AppendLine("    echo [%date% %time%] replace failed (timeout) >> %LOG%");
                script.AppendLine("    exit /b 1");
                script.AppendLine("  )");
                script.AppendLine(")");
                script.AppendLine("echo [%date% %time%] start new process >> %LOG%");
                // start treats its first quoted argument as a window title, so the empty title
                // keeps the quoted target path from being taken as one.
                script.AppendLine("start \"\" %TARGET% %ARGS%");
                script.AppendLine("del %NEW% >nul 2>&1");
                script.AppendLine("echo [%date% %time%] done >> %LOG%");
                // %~f0 expands to the script's own full path, so the script removes itself when it
                // is done.
                script.AppendLine("del \"%~f0\" >nul 2>&1");
                script.AppendLine("exit /b 0");

                Directory.CreateDirectory(Path.GetDirectoryName(scriptPath)!);
                // Written without a byte order mark so that cmd does not read those bytes as part
                // of the first command.
                await File.WriteAllTextAsync(scriptPath, script.ToString(), new UTF8Encoding(false)).ConfigureAwait(false);

                Log("SBUpdater.exe 업데이트 스크립트를 실행합니다(관리자 권한 요청). 이 프로세스가 종료되면 교체가 진행됩니다.");
                // 배치는 관리자 권한으로 실행 (UAC 요청)
                var psi = new ProcessStartInfo
                {
                    FileName = "cmd.exe",
                    Arguments = "/C \"" + scriptPath + "\"",
                    UseShellExecute = true,
                    Verb = "runas",
                    WindowStyle = ProcessWindowStyle.Hidden
                };
                // The runas verb with shell execute shows the elevation prompt; a declined prompt
                // arrives as the Win32Exception caught below.
                using var proc = Process.Start(psi);
                if (proc == null)
                {
                    Log("SBUpdater.exe 업데이트 스크립트를 시작하지 못했습니다.");
                    return false;
                }
                _selfUpdateScheduled = true;
                return true;
            }
            catch (Win32Exception w32) when (w32.NativeErrorCode == 1223)
            {
                // ERROR_CANCELLED
                Log("SBUpdater.exe 업데이트 예약이 사용자에 의해 취소되었습니다(UAC).");
                return false;
            }
            catch (Exception ex)
            {
                LogException("SBUpdater.exe 업데이트 스케줄 실패", ex, null);
                return false;
            }
        }

        /// <summary>
        /// Compares the target path with this process's executable path. A match means the file is
        /// locked by this very process and has to go through the scheduled self-replacement
        /// instead.
        /// </summary>
        public bool ShouldDeferBecauseSelfExe(string targetPath)
        {
            if (IsSelfExeTarget(targetPath))
            {
                Log("실행 중인 SBUpdater.exe는 즉시 교체할 수 없으므로 적용을 지연합니다.");
                return true;
            }
            return false;
        }

        public void ExitIfSelfUpdateScheduled()
        {
            if (_selfUpdateScheduled)
            {
                try { Log("SBUpdater.exe 업데이트 적용을 위해 프로세스를 종료합니다."); } catch { }
                // Exits at once with code 0, without unwinding, so the waiting script sees the
                // process ID disappear.
                Environment.Exit(0);
            }
        }

        // 진행률을 보고한 스레드에서 바로 순서대로 처리(Progress<T>는 컨텍스트가 없으면 스레드 풀에서 동시에 실행됨)
        private sealed class InlineProgress<T> : IProgress<T>
        {
            /// <summary>
            /// Report calls the delegate directly on the reporting thread, so the running totals in
            /// DownloadToFileWithProgressAsync are handled one at a time and in order.
            /// </summary>
            private readonly Action<T> _report;
            public InlineProgress(Action<T> report) => _report = report;
            public void Report(T value) => _report(value);
        }

        // CMD 실행용 인자 이스케이프(간단): 따옴표 처리
        private static string EscapeCmdArgs(string? args)
        {
            // Doubles every quote, so the argument text a "b" becomes a ""b""; the result goes
            // unquoted into the script's ARGS variable.
            if (string.IsNullOrWhiteSpace(args)) return "";
            // 인용부호는 두 번 반복해서 이스케이프
            return args.Replace("\"", "\"\"");
        }
    }
}

/*
 * Runs a background schedule and an on-demand entry point that fetch a JSON manifest, compare its
 * version with the running one and, when it is newer and this process runs as a Windows service,
 * download, verify and unpack the package and hand it to a PowerShell script that swaps the
 * installed files. ExecuteAsync and the status endpoint both go through CheckNowAsync, which lets
 * one check run at a time and turns each outcome into an UpdateStatus. That status is replaced
 * whole under a lock and read as a copy, so readers never see a half-written state. Two flags
 * carry results between calls: _installing blocks new checks while the script runs, and
 * _serverUnreachable shortens the next scheduled wait.
 */
using TalviVex.Helpers;
using TalviVex.Models;
using Microsoft.Extensions.Hosting.WindowsServices;
using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TalviVex.Services
{
    /// <summary>
    /// Checks the download site for a newer version and, when one is found while running
    /// as the Windows service, fetches it and replaces the service in place.
    ///
    /// The replacement itself is done by a detached PowerShell script (see
    /// UpdaterScript) because a process cannot stop the service it is running in
    /// and keep doing work once it has been stopped.
    /// </summary>
    public class UpdateService : BackgroundService
    {
        /// <summary>
        /// Gap between scheduled checks after a check that reached the server, or failed for any
        /// reason other than an unreachable server.
        /// </summary>
        private static readonly TimeSpan CheckInterval = TimeSpan.FromHours(24);
        /// <summary>
        /// A service start triggers no scheduled check until this has passed; a manual check
        /// through CheckNowAsync is not held back by it.
        /// </summary>
        private static readonly TimeSpan InitialDelay = TimeSpan.FromMinutes(30);

        // Server not reachable at all (DNS, refused connection, timeout): trying
        // again in a day leaves the operator wondering for hours. Retry well before that.
        private static readonly TimeSpan RetryInterval = TimeSpan.FromHours(1);

        private readonly Config _config;
        private readonly ILogger<UpdateService> _logger;
        /// <summary>
        /// Held for the whole of a check. WaitAsync(0) in CheckNowAsync makes a second caller
        /// return the current status instead of queueing behind the first.
        /// </summary>
        private readonly SemaphoreSlim _checkLock = new(1, 1);
        /// <summary>
        /// Guards only the copy and swap of _status, never any I/O, so reading Status stays cheap
        /// while a long download runs.
        /// </summary>
        private readonly object _statusLock = new();

        /// <summary>
        /// Never edited in place: Update builds a changed copy and swaps the reference, and Status
        /// hands out further copies.
        /// </summary>
        private UpdateStatus _status = new();
        /// <summary>
        /// Set just before the updater process starts, and cleared if it fails to start or exits.
        /// While it is true, CheckNowAsync returns at once. It is volatile because the Exited
        /// handler and HTTP requests touch it from other threads.
        /// </summary>
        private volatile bool _installing;
        /// <summary>
        /// Written by CheckNowAsync and read by ExecuteAsync after each check to choose between the
        /// one-hour and 24-hour wait.
        /// </summary>
        private volatile bool _serverUnreachable;

        public UpdateService(Config config, ILogger<UpdateService> logger)
        {
            _config = config;
            _logger = logger;
        }

        public UpdateStatus Status
        {
            // Returns a copy taken under the lock, so callers can serialize or change it without
            // touching the service's own state.
            get { lock (_statusLock) return Clone(_status); }
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            try
            {
                // Cancellation during either delay throws OperationCanceledException, which the
                // first catch swallows, so shutdown ends the loop quietly.
                await Task.Delay(InitialDelay, stoppingToken);

                while (!stoppingToken.IsCancellationRequested)
                {
                    await CheckNowAsync(stoppingToken);

                    // No point waiting a day when nothing could be reached: whatever was
                    // wrong is often fixed within an hour (DNS, firewall, VPN, server
                    // maintenance), and the next shift would otherwise never see updates.
                    TimeSpan delay = _serverUnreachable ? RetryInterval : CheckInterval;
                    if (_serverUnreachable)
                        _logger.LogInformation("Update server not reachable; trying again in {Delay}", delay);

                    await Task.Delay(delay, stoppingToken);
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                // Any other exception ends the schedule for the rest of the process lifetime,
                // though manual checks through CheckNowAsync still work.
                _logger.LogWarning(ex, "Update scheduler stopped unexpectedly");
            }
        }

        /// <summary>
        /// Asks the update server whether a newer version exists. Downloads and installs it
        /// when one is found and this instance runs as a Windows service.
        /// </summary>
        public async Task<UpdateStatus> CheckNowAsync(CancellationToken cancellationToken)
        {
            // While a launched updater is running, the current status, which already says an
            // install is underway, is returned without checking.
            if (_installing)
                return Status;

            // The zero timeout means a caller arriving during a running check gets the status as
            // it stands rather than waiting.
            if (!await _checkLock.WaitAsync(0, cancellationToken))
                return Status;

            try
            {
                // Cleared first so that an earlier "unreachable" result never shortens the wait
                // after a check that succeeded or failed differently.
                _serverUnreachable = false;
                await CheckAndApplyAsync(cancellationToken);
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // Only cancellation of the caller's own token lands here. An
                // OperationCanceledException raised while the token is still live falls through to
                // the general handler and is shown as an error.
                Update(s =>
                {
                    s.State = "Update check cancelled";
                    s.Severity = "info";
                });
            }
            catch (UpdateUnavailableException ex)
            {
                // Not something to fix on this machine: the server is down, unreachable,
                // or simply not publishing anything yet.
                _serverUnreachable = ex.ServerNotReachable;
                // Shown at info severity because these are server-side conditions. Detail carries
                // the message, e.g. "Update server answered HTTP 404".
                _logger.LogInformation("Could not check for updates: {Reason}", ex.Message);
                Update(s =>
                {
                    s.State = "Could not check for updates";
                    s.Severity = "info";
                    s.Detail = ex.Message;
                });
            }
            catch (Exception ex)
            {
                // Everything else is shown as an error, such as a bad checksum, a package without
                // the executable, an unwritable data folder or a running version that does not
                // parse.
                _logger.LogWarning(ex, "Update failed");
                Update(s =>
                {
                    s.State = "Update could not be applied";
                    s.Severity = "error";
                    s.Detail = ex.Message;
                });
            }
            finally
            {
                _checkLock.Release();
            }

            return Status;
        }

        private async Task CheckAndApplyAsync(CancellationToken cancellationToken)
        {
            // Clears Detail so a message from the previous check does not linger beside the new
            // state. The other fields keep their last values until they are overwritten below.
            Update(s =>
            {
                s.State = "Checking for updates";
                s.Severity = "ok";
                s.Detail = null;
            });

            // Identifies this proxy and its version to the server.
            using var http = OutboundHttp.CreateClient(TimeSpan.FromMinutes(5));
            // One client with a five-minute timeout serves both the manifest request and the
            // package download, so the version header goes out on both.
            http.DefaultRequestHeaders.TryAddWithoutValidation("X-QUATEZO-Proxy", AppVersion.Value);

            var manifest = await FetchManifestAsync(http, cancellationToken);

            // A published version that does not parse counts as nothing usable being published
            // (info). A running version that does not parse throws on the next line and shows as
            // an error.
            if (!Version.TryParse(manifest.Version, out var latest))
                throw new UpdateUnavailableException($"Published version '{manifest.Version}' is not valid");
            var current = Version.Parse(AppVersion.Value);

            Update(s =>
            {
                s.LatestVersion = manifest.Version;
                s.LastCheckedUtc = DateTime.UtcNow;
                // Version compares part by part as numbers. For example, latest 1.2.10 against
                // current 1.2.9 is newer, even though the plain strings would sort the other way.
                s.UpdateAvailable = latest > current;
            });

            if (latest <= current)
            {
                Update(s => s.State = "Up to date");
                _logger.LogInformation("Up to date (current {Current}, latest {Latest})", current, latest);
                return;
            }

            _logger.LogInformation("Update available: {Latest} (current {Current})", latest, current);
            // Outside the Windows service, for example when run from a console, only the
            // availability is reported and nothing is downloaded.
            if (!WindowsServiceHelpers.IsWindowsService())
            {
                Update(s => s.State = $"Version {latest} is available. Run the installer to update.");
                return;
            }

            // Checked only after the version decision, so a manifest without a URL or checksum
            // still reports up to date when it is not newer. When it is newer, the missing data
            // becomes an error rather than info.
            if (string.IsNullOrWhiteSpace(manifest.Url) || string.IsNullOrWhiteSpace(manifest.Sha256))
                throw new InvalidOperationException("Published update is missing its download URL or checksum");

            await StageAndLaunchAsync(http, manifest, latest, cancellationToken);
        }

        /// <summary>
        /// Reads the published update manifest. Tells an unreachable server apart from a
        /// reachable one that has nothing published yet.
        /// </summary>
        private async Task<UpdateManifest> FetchManifestAsync(HttpClient http, CancellationToken cancellationToken)
        {
            _logger.LogInformation("Checking for updates at {Url}", _config.UpdateManifestUrl);

            string body;
            try
            {
                // A non-success status throws UpdateUnavailableException with ServerNotReachable
                // false, because the server did answer. Transport failures surface as
                // HttpRequestException and are mapped below.
                body = await OutboundHttp.WithRetryAsync(async ct =>
                {
                    // Failing to reach the server once should not be reported while it was
                    // there moments ago.
                    using var response = await http.GetAsync(_config.UpdateManifestUrl, ct);

                    if (!response.IsSuccessStatusCode)
                        throw new UpdateUnavailableException($"Update server answered HTTP {(int)response.StatusCode}");

                    return await response.Content.ReadAsStringAsync(ct);
                }, cancellationToken, logger: _logger);
            }
            catch (HttpRequestException ex)
            {
                // GetBaseException gives the innermost message, such as the socket or DNS error,
                // rather than the wrapper's generic text.
                throw new UpdateUnavailableException("Update server is not reachable: " + ex.GetBaseException().Message, ex, serverNotReachable: true);
            }
            catch (TaskCanceledException ex) when (!cancellationToken.IsCancellationRequested)
            {
                // HttpClient reports its own timeout as TaskCanceledException. The filter lets a
                // real cancellation by the caller propagate to CheckNowAsync's cancellation
                // handler.
                throw new UpdateUnavailableException("Update server did not answer in time", ex, serverNotReachable: true);
            }

            // Anything that is not a manifest is not a broken manifest.
            if (!body.TrimStart().StartsWith('{'))
                throw new UpdateUnavailableException("No update information is published on the server yet");

            // An HTML placeholder page or an empty body fails the '{' test above and is reported
            // as not published. Text that starts like JSON but does not deserialize is reported as
            // unreadable. Neither sets ServerNotReachable, so the next scheduled check waits the
            // full day.
            try
            {
                // Fields missing from the JSON keep UpdateManifest's empty-string defaults, which
                // later fail Version.TryParse or the URL and checksum check.
                return JsonSerializer.Deserialize(body, AppJsonContext.Default.UpdateManifest)
                    ?? throw new UpdateUnavailableException("Published update information is empty");
            }
            catch (JsonException ex)
            {
                throw new UpdateUnavailableException("Published update information could not be read", ex);
            }
        }

        private async Task StageAndLaunchAsync(HttpClient http, UpdateManifest manifest, Version latest, CancellationToken cancellationToken)
        {
            // The package and the staging folder live under the data folder, so an unwritable
            // folder stops the update before any download. The helper's own warning text is used
            // when it has one.
            if (!AppPaths.EnsureCreated())
                throw new InvalidOperationException(AppPaths.DataDirWarning ?? "The data folder is not writable, so the update cannot be downloaded");

            // Both names carry the version, so leftovers from a failed attempt at the same version
            // are overwritten or cleared rather than mixed in.
            string zipPath = Path.Combine(AppPaths.UpdatesDir, $"CleanReadConnect-{latest}.zip");
            string stagingDir = Path.Combine(AppPaths.UpdatesDir, $"CleanReadConnect-{latest}");

            try
            {
                Update(s => s.State = $"Downloading version {latest}");
                await DownloadAsync(http, manifest.Url, zipPath, cancellationToken);
                // The package is checked against the manifest's hash before anything is unpacked.
                VerifyHash(zipPath, manifest.Sha256);

                // ExtractToDirectory without overwrite fails when a file already exists, so any
                // earlier staging folder for this version is removed first.
                DeleteDirectory(stagingDir);
                ZipFile.ExtractToDirectory(zipPath, stagingDir);

                // Only the main executable's presence is checked here. The script repeats this
                // check before touching the install folder.
                if (!File.Exists(Path.Combine(stagingDir, "CleanReadConnect.exe")))
                    throw new InvalidOperationException("Downloaded package does not contain CleanReadConnect.exe");
            }
            catch
            {
                // Any failure, cancellation included, removes both the zip and the partial staging
                // folder before the exception reaches CheckNowAsync.
                TryDelete(zipPath);
                DeleteDirectory(stagingDir);
                throw;
            }

            // On success only the zip goes. The staging folder must survive for the updater
            // script, which deletes it after a verified update.
            TryDelete(zipPath);

            // The status is set before the launch, so callers turned away by the _installing check
            // see this message.
            Update(s => s.State = $"Installing version {latest}. The service will restart shortly.");
            LaunchUpdater(stagingDir, latest);
        }

        private async Task DownloadAsync(HttpClient http, string url, string destination, CancellationToken cancellationToken)
        {
            _logger.LogInformation("Downloading {Url}", url);

            // ResponseHeadersRead lets the body stream straight into the file instead of being
            // buffered in memory. File.Create truncates, so a repeated attempt overwrites whatever
            // an earlier one left. The bool result only satisfies the generic helper.
            await OutboundHttp.WithRetryAsync<bool>(async ct =>
            {
                using var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);

                if (!response.IsSuccessStatusCode)
                    throw new InvalidOperationException($"Download failed with HTTP {(int)response.StatusCode}");

                await using var source = await response.Content.ReadAsStreamAsync(ct);
                await using var file = File.Create(destination);
                await source.CopyToAsync(file, ct);
                return true;
            }, cancellationToken, logger: _logger);
        }

        private static void VerifyHash(string path, string expectedSha256)
        {
            using var stream = File.OpenRead(path);
            // Convert.ToHexString yields 64 uppercase hex characters. The manifest value is
            // trimmed and compared ignoring case, so a lowercase value with a trailing newline
            // still matches.
            string actual = Convert.ToHexString(SHA256.HashData(stream));
            if (!actual.Equals(expectedSha256.Trim(), StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Downloaded package failed checksum verification");
        }

        private void LaunchUpdater(string stagingDir, Version version)
        {
            string scriptPath = Path.Combine(AppPaths.UpdatesDir, "apply-update.ps1");
            // The script is rewritten from the constant below on every launch, so the file on disk
            // always matches the running build.
            File.WriteAllText(scriptPath, UpdaterScript);

            string backupDir = Path.Combine(AppPaths.UpdatesDir, "backup");
            string logPath = Path.Combine(AppPaths.LogsDir, $"update-{version}.log");

            // With UseShellExecute false and CreateNoWindow, PowerShell runs hidden. ArgumentList
            // quotes each entry on its own, so paths with spaces reach the script's named
            // parameters intact.
            var startInfo = new ProcessStartInfo
            {
                FileName = "powershell.exe",
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = AppPaths.UpdatesDir
            };
            startInfo.ArgumentList.Add("-NoProfile");
            startInfo.ArgumentList.Add("-NonInteractive");
            // Lets the script file run regardless of the machine's execution policy, for this
            // PowerShell process only.
            startInfo.ArgumentList.Add("-ExecutionPolicy");
            startInfo.ArgumentList.Add("Bypass");
            startInfo.ArgumentList.Add("-File");
            startInfo.ArgumentList.Add(scriptPath);
            startInfo.ArgumentList.Add("-ServiceName");
            startInfo.ArgumentList.Add("CleanReadConnect");
            startInfo.ArgumentList.Add("-ExeName");
            startInfo.ArgumentList.Add("CleanReadConnect.exe");
            startInfo.ArgumentList.Add("-InstallDir");
            startInfo.ArgumentList.Add(AppPaths.InstallDir.TrimEnd('\\'));
            startInfo.ArgumentList.Add("-StagingDir");
            startInfo.ArgumentList.Add(stagingDir);
            startInfo.ArgumentList.Add("-BackupDir");
            startInfo.ArgumentList.Add(backupDir);
            startInfo.ArgumentList.Add("-LogFile");
            startInfo.ArgumentList.Add(logPath);
            startInfo.ArgumentList.Add("-HealthUrl");
            startInfo.ArgumentList.Add("http://localhost:5049/status/ping");
            // Without this an old build still answers 200 from /status/ping and every update
            // is misreported as applied; see UpdaterScript.
            startInfo.ArgumentList.Add("-ExpectedVersion");
            startInfo.ArgumentList.Add(version.ToString());

            _logger.LogInformation("Launching updater for version {Version}", version);
            // Set before Process.Start so no check can start in between; the catch below clears it
            // if the start fails.
            _installing = true;

            Process process;
            try
            {
                // The updater stops this service, so a failure here would otherwise leave
                // the proxy installing forever with no way of checking again.
                process = Process.Start(startInfo) ?? throw new InvalidOperationException("Could not start the updater process");
            }
            catch
            {
                _installing = false;
                throw;
            }

            // EnableRaisingEvents is needed for Exited to fire. The handler treats any exit it
            // observes as a failure: on success the script stops this service, so this process
            // normally ends before the script does.
            process.EnableRaisingEvents = true;
            process.Exited += (_, _) =>
            {
                // ExitCode is read before Dispose, since a disposed Process no longer gives it.
                // Clearing _installing lets the next scheduled or manual check try again.
                int exitCode = process.ExitCode;
                process.Dispose();
                _installing = false;
                _logger.LogWarning("Updater for version {Version} exited (code {Code}) without replacing the service; see {Log}", version, exitCode, logPath);
                Update(s =>
                {
                    s.State = "Update could not be applied";
                    s.Severity = "error";
                    s.Detail = $"The updater stopped before replacing the service. Details are in {logPath}.";
                });
            };
        }

        private static void TryDelete(string path)
        {
            // Best effort, so a locked or vanished file cannot replace the original exception in
            // the catch that calls this.
            try { if (File.Exists(path)) File.Delete(path); } catch { }
        }

        private static void DeleteDirectory(string path)
        {
            try { if (Directory.Exists(path)) Directory.Delete(path, true); } catch { }
        }

        /// <summary>
        /// Copy, change, swap under one lock: concurrent Update calls apply one after another, and
        /// a reader holding an earlier Status copy never sees the change.
        /// </summary>
        private void Update(Action<UpdateStatus> change)
        {
            lock (_statusLock)
            {
                var next = Clone(_status);
                change(next);
                _status = next;
            }
        }

        /// <summary>
        /// Copies every UpdateStatus property. A property added to UpdateStatus but not here is
        /// reset to its default by every Update and missing from every Status read.
        /// </summary>
        private static UpdateStatus Clone(UpdateStatus s) => new()
        {
            CurrentVersion = s.CurrentVersion,
            LatestVersion = s.LatestVersion,
            UpdateAvailable = s.UpdateAvailable,
            LastCheckedUtc = s.LastCheckedUtc,
            State = s.State,
            Severity = s.Severity,
            Detail = s.Detail
        };

        /// <summary>
        /// Runs detached after LaunchUpdater. It checks for the staged executable, copies the
        /// install folder to a fresh backup and force-stops the service, waiting up to 60 s. It
        /// then copies the staged files over, starts the service and polls the health URL every 2
        /// s, up to 30 times, until it answers 200 with the expected version. Only then is the
        /// staging folder deleted. A failure after the backup restores it and restarts without a
        /// version check; a failure before it just starts the service. Output goes to the LogFile
        /// transcript.
        /// </summary>
        private const string UpdaterScript =
            "\r\n" +
            "param(\r\n" +
            "    [Parameter(Mandatory)] [string] $ServiceName,\r\n" +
            "    [Parameter(Mandatory)] [string] $InstallDir,\r\n" +
            "    [Parameter(Mandatory)] [string] $StagingDir,\r\n" +
            "    [Parameter(Mandatory)] [string] $BackupDir,\r\n" +
            "    [Parameter(Mandatory)] [string] $LogFile,\r\n" +
            "    [Parameter(Mandatory)] [string] $HealthUrl,\r\n" +
            "    # Version /status/ping must report before the update counts as applied. Empty = any.\r\n" +
            "    [string] $ExpectedVersion = '',\r\n" +
            "    [string] $ExeName = 'CleanReadConnect.exe'\r\n" +
            ")\r\n" +
            "$ErrorActionPreference = 'Stop'\r\n" +
            "Start-Transcript -Path $LogFile -Append | Out-Null\r\n" +
            "\r\n" +
            "function Wait-ServiceStatus($name, $status, $seconds) {\r\n" +
            "    $svc = Get-Service -Name $name\r\n" +
            "    try { $svc.WaitForStatus($status, [TimeSpan]::FromSeconds($seconds)) } catch {}\r\n" +
            "    $svc.Refresh()\r\n" +
            "    return $svc.Status -eq $status\r\n" +
            "}\r\n" +
            "\r\n" +
            "function Copy-Tree($from, $to) {\r\n" +
            "    New-Item -ItemType Directory -Force -Path $to | Out-Null\r\n" +
            "    Copy-Item -Path (Join-Path $from '*') -Destination $to -Recurse -Force\r\n" +
            "}\r\n" +
            "\r\n" +
            "function Start-AndVerify($name, $url, $expectedVersion) {\r\n" +
            "    Start-Service -Name $name\r\n" +
            "    if (-not (Wait-ServiceStatus $name 'Running' 60)) { return $false }\r\n" +
            "    for ($i = 0; $i -lt 30; $i++) {\r\n" +
            "        Start-Sleep -Seconds 2\r\n" +
            "        try {\r\n" +
            "            $r = Invoke-WebRequest -UseBasicParsing -Uri $url -TimeoutSec 10\r\n" +
            "            if ($r.StatusCode -eq 200) {\r\n" +
            "                $seen = \"$($r.Content)\".Trim()\r\n" +
            "                if (-not $expectedVersion -or $seen -eq $expectedVersion) { return $true }\r\n" +
            "                # Write-Host, not Write-Output: anything written to the output stream inside a\r\n" +
            "                # function becomes part of its return value and would turn $false into a\r\n" +
            "                # truthy array. The transcript captures host output as well.\r\n" +
            "                Write-Host \"Service answered with version $seen, waiting for $expectedVersion\"\r\n" +
            "            }\r\n" +
            "        } catch {}\r\n" +
            "        $svc = Get-Service -Name $name\r\n" +
            "        if ($svc.Status -ne 'Running') { return $false }\r\n" +
            "    }\r\n" +
            "    return $false\r\n" +
            "}\r\n" +
            "\r\n" +
            "$backedUp = $false\r\n" +
            "try {\r\n" +
            "    if (-not (Test-Path (Join-Path $StagingDir $ExeName))) { throw 'Staged update is incomplete' }\r\n" +
            "\r\n" +
            "    Write-Output \"Backing up $InstallDir to $BackupDir\"\r\n" +
            "    if (Test-Path $BackupDir) { Remove-Item -Recurse -Force $BackupDir }\r\n" +
            "    Copy-Tree $InstallDir $BackupDir\r\n" +
            "    $backedUp = $true\r\n" +
            "\r\n" +
            "    Write-Output \"Stopping $ServiceName\"\r\n" +
            "    Stop-Service -Name $ServiceName -Force\r\n" +
            "    if (-not (Wait-ServiceStatus $ServiceName 'Stopped' 60)) { throw 'Service did not stop' }\r\n" +
            "    Start-Sleep -Seconds 2\r\n" +
            "\r\n" +
            "    Write-Output \"Copying $StagingDir to $InstallDir\"\r\n" +
            "    Copy-Tree $StagingDir $InstallDir\r\n" +
            "\r\n" +
            "    Write-Output \"Starting $ServiceName\"\r\n" +
            "    if (-not (Start-AndVerify $ServiceName $HealthUrl $ExpectedVersion)) { throw 'New version did not start or does not answer' }\r\n" +
            "\r\n" +
            "    Write-Output 'Update applied successfully'\r\n" +
            "    Remove-Item -Recurse -Force $StagingDir\r\n" +
            "}\r\n" +
            "catch {\r\n" +
            "    Write-Output \"Update failed: $_\"\r\n" +
            "    if ($backedUp) {\r\n" +
            "        Write-Output 'Restoring previous version'\r\n" +
            "        try { Stop-Service -Name $ServiceName -Force; Wait-ServiceStatus $ServiceName 'Stopped' 60 | Out-Null } catch {}\r\n" +
            "        try {\r\n" +
            "            Copy-Tree $BackupDir $InstallDir\r\n" +
            "            # No version check on restore: the previous build may predate /status/ping.\r\n" +
            "            if (Start-AndVerify $ServiceName $HealthUrl '') { Write-Output 'Previous version restored and running' }\r\n" +
            "            else { Write-Output 'Previous version restored but did not answer; starting it anyway'; try { Start-Service -Name $ServiceName } catch {} }\r\n" +
            "        } catch { Write-Output \"Restore failed: $_\"; try { Start-Service -Name $ServiceName } catch {} }\r\n" +
            "    } else {\r\n" +
            "        try { Start-Service -Name $ServiceName } catch {}\r\n" +
            "    }\r\n" +
            "}\r\n" +
            "finally {\r\n" +
            "    Stop-Transcript | Out-Null\r\n" +
            "}\r\n";
    }

    /// <summary>Update manifest: the version, the package URL and its SHA-256.</summary>
    public class UpdateManifest
    {
        /// <summary>
        /// A field absent from the JSON keeps its empty string. An empty version fails
        /// Version.TryParse, and an empty URL or checksum is rejected before any download.
        /// </summary>
        [JsonPropertyName("version")]
        public string Version { get; set; } = "";

        [JsonPropertyName("url")]
        public string Url { get; set; } = "";

        [JsonPropertyName("sha256")]
        public string Sha256 { get; set; } = "";
    }

    /// <summary>Update state shown on the status page.</summary>
    public class UpdateStatus
    {
        /// <summary>
        /// UpdateService sets Severity to "ok", "info" or "error". LastCheckedUtc is set only after
        /// a manifest has been read and its version parsed.
        /// </summary>
        public string? LatestVersion { get; set; }
        public bool UpdateAvailable { get; set; }
        public DateTime? LastCheckedUtc { get; set; }
        public string? Detail { get; set; }
        public string CurrentVersion { get; set; } = AppVersion.Value;
        public string State { get; set; } = "Not checked yet";
        public string Severity { get; set; } = "ok";
    }

    /// <summary>
    /// Marks server-side conditions, which are shown at info severity. ServerNotReachable is true
    /// for transport errors and timeouts, and makes the scheduler retry after an hour instead of a
    /// day.
    /// </summary>
    internal class UpdateUnavailableException : Exception
    {
        public UpdateUnavailableException(string message, Exception? inner = null, bool serverNotReachable = false)
            : base(message, inner)
        {
            ServerNotReachable = serverNotReachable;
        }

        public bool ServerNotReachable { get; }
    }
}

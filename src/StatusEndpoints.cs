/*
 * Maps the local status HTTP endpoints: a bare version ping, a JSON dashboard snapshot, a
 * debug-logging switch, a zip of diagnostics and a manual update check. The snapshot runs its
 * internet ping, server request and firewall query at the same time, and bounds only the firewall
 * query, at five seconds. The ping returns just the version text because the updater script trims
 * that body and compares it with the version it installed. The update-check endpoint calls the
 * same UpdateService.CheckNowAsync as the schedule, so a check already under way makes it return
 * the current status at once.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net.NetworkInformation;
using TalviVex.Helpers;
using TalviVex.Models;
using TalviVex.Services;
using Microsoft.Extensions.Hosting.WindowsServices;

namespace TalviVex;

public static class StatusEndpoints
{
    // Process start time, for the dashboard's uptime figure.
    private static readonly DateTime StartedUtc = DateTime.UtcNow;

    public static void MapStatusEndpoints(this WebApplication app)
    {
        // Bare version string for browser polling.
        app.MapGet("/status/ping", () => Results.Text(AppVersion.Value));

        app.MapGet("/status", async (Config config, LocalSettings settings,
                                      UpdateService updater, MemoryLog memoryLog,
                                      CancellationToken cancellationToken) =>
        {
            // Ping.Send blocks, so it moves to the thread pool. The server check is already
            // asynchronous and starts at once, so both run while the firewall query is awaited.
            var internetTask  = Task.Run(() => CheckInternet(config.InternetCheckHost), cancellationToken);
            var serverTask    = CheckServerAsync(config.ServerUrl, cancellationToken);

            // The dashboard must load regardless, so this check runs on its own and is
            // bounded — a stall shows up as an inconclusive result, not a hung page.
            var firewallTask  = Task.Run(FirewallCheck.Check, cancellationToken);
            // If the five seconds pass first, the firewall task keeps running and its eventual
            // result is discarded. A cancelled request token also ends the delay early and yields
            // the fallback.
            var firewallResult = await Task.WhenAny(firewallTask, Task.Delay(TimeSpan.FromSeconds(5), cancellationToken)) == firewallTask
                ? firewallTask.Result
                : new FirewallStatus { Error = "Windows Firewall did not answer in time" };

            // Not bounded here: the ping's 2000 ms timeout and the server client's 8 s timeout,
            // plus any retries, decide how long the page waits.
            await Task.WhenAll(internetTask, serverTask);

            // UptimeSeconds truncates toward zero, so 90.7 s of uptime reports 90.
            return Results.Json(new StatusResponse
            {
                Version           = AppVersion.Value,
                ServerUrl         = config.ServerUrl,
                RunningAsService  = WindowsServiceHelpers.IsWindowsService(),
                StartedUtc        = StartedUtc,
                UptimeSeconds     = (long)(DateTime.UtcNow - StartedUtc).TotalSeconds,
                Internet          = internetTask.Result,
                Server            = serverTask.Result,
                Firewall          = firewallResult,
                LoggingEnabled    = settings.LoggingEnabled,
                LogsDir           = AppPaths.LogsDir,
                DataDirWritable   = AppPaths.DataDirWritable,
                DataDirWarning    = AppPaths.DataDirWarning,
                SettingsSaveError = settings.SaveError,
                Update            = updater.Status,
                RecentProblems    = memoryLog.Recent,
            }, AppJsonContext.Default.StatusResponse);
        });

        // Flip verbose (debug) logging on/off from the status page.
        app.MapPost("/status/logging", (LoggingToggle body, LocalSettings settings,
                                         ILogger<LocalSettings> logger) =>
        {
            // The response reads LoggingEnabled back after the change, so the page shows the value
            // the settings object actually holds.
            settings.SetLoggingEnabled(body.Enabled);
            logger.LogInformation("Debug logging {State} from status page",
                body.Enabled ? "enabled" : "disabled");
            return Results.Json(new LoggingResponse(settings.LoggingEnabled),
                AppJsonContext.Default.LoggingResponse);
        });

        // Bundle everything — log files, version info, and the recent in-memory
        // log — into one .zip for the customer to attach to a bug report.
        app.MapGet("/status/logs.zip", (MemoryLog memoryLog) =>
        {
            // The archive writes into this stream, and leaveOpen keeps the stream usable once the
            // archive is disposed. That dispose must come before ToArray, because it writes the
            // zip's central directory.
            using var ms = new MemoryStream();
            using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, leaveOpen: true))
            {
                var info = zip.CreateEntry("info.txt");
                // In Create mode only one entry can be open at a time, so each entry's writer is
                // disposed before the next entry is created.
                using (var sw = new StreamWriter(info.Open()))
                {
                    sw.WriteLine("ElmeZa Connect " + AppVersion.Value);
                    sw.WriteLine("Machine: " + Environment.MachineName);
                    sw.WriteLine($"OS: {Environment.OSVersion}");
                    sw.WriteLine($"Generated: {DateTime.Now:O}");
                    sw.WriteLine($"Data folder: {AppPaths.DataDir} (writable: {AppPaths.DataDirWritable})");
                    if (AppPaths.DataDirWarning is not null)
                        sw.WriteLine("Warning: " + AppPaths.DataDirWarning);
                }

                var mem = zip.CreateEntry("recent-problems.txt");
                using (var sw = new StreamWriter(mem.Open()))
                    foreach (var e in memoryLog.Recent)
                    {
                        sw.WriteLine($"{e.TimeUtc:yyyy-MM-dd HH:mm:ss}Z [{e.Level}] {e.Source}: {e.Message}");
                        if (e.Exception is not null) sw.WriteLine(e.Exception);
                    }

                try
                {
                    // Each file gets its own try, so a locked or vanished file becomes a small
                    // ".unreadable.txt" entry holding the error while the other files are still
                    // bundled.
                    if (Directory.Exists(AppPaths.LogsDir))
                        foreach (var file in Directory.EnumerateFiles(AppPaths.LogsDir))
                        {
                            try
                            {
                                // Shared read: the logger may still be
                                // writing it. If that throws, say so in the bundle instead
                                // of pretending the file was included.
                                using FileStream src = new(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                                var entry = zip.CreateEntry(Path.GetFileName(file), CompressionLevel.Optimal);
                                using var dest = entry.Open();
                                src.CopyTo(dest);
                            }
                            catch (Exception ex)
                            {
                                var entry = zip.CreateEntry(Path.GetFileName(file) + ".unreadable.txt");
                                using var sw = new StreamWriter(entry.Open());
                                sw.WriteLine(ex.Message);
                            }
                        }
                }
                catch
                {
                    // A log folder that can't be listed still yields a bundle.
                }
            }

            var name = $"CalveLia-logs-{Environment.MachineName}-{DateTime.Now:yyyyMMdd-HHmm}.zip";
            // ToArray copies the finished bytes, so the response does not depend on the memory
            // stream, which is disposed when the handler returns.
            return Results.File(ms.ToArray(), "application/zip", name);
        });

        app.MapPost("/status/update/check", async (UpdateService updater, CancellationToken cancellationToken) =>
        {
            // Failed checks come back as a status with error or info severity rather than as an
            // HTTP error.
            var status = await updater.CheckNowAsync(cancellationToken);
            return Results.Json(status, AppJsonContext.Default.UpdateStatus);
        });
    }

    private static CheckResult CheckInternet(string host)
    {
        try
        {
            using var ping = new Ping();
            // The timeout is 2000 ms. A non-success reply such as TimedOut is reported by its
            // IPStatus name, and an exception such as an unresolvable host is reported by its
            // message.
            var reply = ping.Send(host, 2000);
            return new CheckResult(reply.Status == IPStatus.Success, reply.Status.ToString());
        }
        catch (Exception ex)
        {
            return new CheckResult(false, ex.Message);
        }
    }

    private static async Task<CheckResult> CheckServerAsync(string serverUrl, CancellationToken cancellationToken)
    {
        // Started before the first attempt, so the reported milliseconds include any retries.
        var sw = Stopwatch.StartNew();
        try
        {
            using var http = OutboundHttp.CreateClient(TimeSpan.FromSeconds(8));
            // Identifies the proxy to the server.
            http.DefaultRequestHeaders.TryAddWithoutValidation("X-QUATEZO-Proxy", AppVersion.Value);

            // Any HTTP response at all (even 4xx) proves the server host is reachable;
            // only a transport failure means "not reachable". Retry briefly on network blips.
            var status = await OutboundHttp.WithRetryAsync(async ct =>
            {
                using var resp = await http.GetAsync($"{serverUrl}/api/ping", ct);
                return (int)resp.StatusCode;
            }, cancellationToken);

            return new CheckResult(true, $"HTTP {status} in {sw.ElapsedMilliseconds} ms");
        }
        catch (Exception ex)
        {
            // Prefers the inner exception's message, which for an HttpRequestException tends to
            // name the underlying socket or DNS error.
            return new CheckResult(false, ex.InnerException?.Message ?? ex.Message);
        }
    }

    /// <summary>Body for toggling verbose logging from the status page.</summary>
    public record LoggingToggle(bool Enabled);
}

/*
 * Shapes of the status answers, including the health report and the logging switch. The tests read
 * their fields by camel-cased names, such as loggingEnabled and dataDirWritable.
 */
using TalviVex.Helpers;
using TalviVex.Services;

namespace TalviVex.Models;

/// <summary>The service's own health, as GET /status reports it.</summary>
public class StatusResponse
{
    public string Version { get; set; } = "";
    public string ServerUrl { get; set; } = "";
    public bool RunningAsService { get; set; }
    public DateTime StartedUtc { get; set; }
    public long UptimeSeconds { get; set; }
    public CheckResult? Internet { get; set; }
    public CheckResult? Server { get; set; }
    public FirewallStatus? Firewall { get; set; }
    public bool LoggingEnabled { get; set; }
    public string LogsDir { get; set; } = "";
    public bool DataDirWritable { get; set; }
    public string? DataDirWarning { get; set; }
    public string? SettingsSaveError { get; set; }
    public UpdateStatus? Update { get; set; }
    /// <summary>
    /// Starts as an empty list, so a report with no problems carries [] rather than null.
    /// </summary>
    public IReadOnlyList<LogEntry> RecentProblems { get; set; } = [];
}

/// <summary>One reachability check: whether it passed, and what was seen.</summary>
public record CheckResult(bool Ok, string Detail);

/// <summary>
/// The tests expect it in the form {"enabled":true}.
/// </summary>
public record LoggingResponse(bool Enabled);

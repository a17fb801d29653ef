using System.Text.Json.Serialization;
using TalviVex.Helpers;

namespace TalviVex.Services;

/// <summary>Update manifest: the version, the package URL and its SHA-256.</summary>
public class UpdateManifest
{
    /// <summary>
    /// The JSON names are lower-case. A missing field leaves the empty string, never null.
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
    public string? LatestVersion { get; set; }
    public bool UpdateAvailable { get; set; }
    public DateTime? LastCheckedUtc { get; set; }
    public string? Detail { get; set; }
    /// <summary>
    /// The default is taken when the status object is created, so a new object always reports the
    /// running build.
    /// </summary>
    public string CurrentVersion { get; set; } = AppVersion.Value;
    public string State { get; set; } = "Not checked yet";
    public string Severity { get; set; } = "ok";
}

internal class UpdateUnavailableException : Exception
{
    /// <summary>
    /// serverNotReachable lets callers tell a transport failure apart from a bad or missing
    /// manifest on a server that answered.
    /// </summary>
    public UpdateUnavailableException(string message, Exception? inner = null, bool serverNotReachable = false)
        : base(message, inner)
    {
        ServerNotReachable = serverNotReachable;
    }

    public bool ServerNotReachable { get; }
}

using System.Text.Json;
using System.Text.Json.Serialization;
using TalviVex.Models;
using TalviVex.Services;

namespace TalviVex.Helpers;

/// <summary>Source-generated JSON for the status endpoints and the update manifest.</summary>
[JsonSourceGenerationOptions(JsonSerializerDefaults.Web)]
[JsonSerializable(typeof(StatusResponse))]
[JsonSerializable(typeof(LoggingResponse))]
[JsonSerializable(typeof(UpdateStatus))]
[JsonSerializable(typeof(UpdateManifest))]
public partial class AppJsonContext : JsonSerializerContext
{
}

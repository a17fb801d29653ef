using System.Text.Json;

namespace TalviVex.Helpers;

/// <summary>Settings changed from the status page, kept in the data folder so they survive a restart.</summary>
public class LocalSettings
{
    private static string FilePath => Path.Combine(AppPaths.DataDir, "settings.json");

    public LocalSettings()
    {
        try
        {
            if (File.Exists(FilePath))
                LoggingEnabled = JsonSerializer.Deserialize<Stored>(File.ReadAllText(FilePath))?.LoggingEnabled ?? false;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // An unreadable file leaves the defaults; the next save replaces it.
        }
    }

    /// <summary>While on, Debug messages are logged too.</summary>
    public bool LoggingEnabled { get; private set; }

    /// <summary>Why the last save failed, or null once a save has succeeded.</summary>
    public string? SaveError { get; private set; }

    public void SetLoggingEnabled(bool enabled)
    {
        // Takes effect for this run even when it can't be saved; SaveError says so.
        LoggingEnabled = enabled;
        try
        {
            File.WriteAllText(FilePath, JsonSerializer.Serialize(new Stored(enabled)));
            SaveError = null;
        }
        catch (Exception ex)
        {
            SaveError = ex.Message;
        }
    }

    private record Stored(bool LoggingEnabled);
}

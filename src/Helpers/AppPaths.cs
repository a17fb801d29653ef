namespace TalviVex.Helpers;

/// <summary>Where the service keeps its data, logs and staged updates, and where it is installed.</summary>
public static class AppPaths
{
    public static string DataDir { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "CleanReadConnect");
    public static string LogsDir => Path.Combine(DataDir, "logs");
    public static string UpdatesDir => Path.Combine(DataDir, "updates");
    public static string InstallDir => AppContext.BaseDirectory;

    public static bool DataDirWritable { get; private set; }
    public static string? DataDirWarning { get; private set; }

    /// <summary>Creates the folders and returns whether the data folder can be written to.</summary>
    public static bool EnsureCreated()
    {
        try
        {
            Directory.CreateDirectory(LogsDir);
            Directory.CreateDirectory(UpdatesDir);
            // A folder can exist and still refuse writes, so a file is written to find out.
            string probe = Path.Combine(DataDir, ".write-test");
            File.WriteAllText(probe, "");
            File.Delete(probe);
            DataDirWritable = true;
            DataDirWarning = null;
        }
        catch (Exception ex)
        {
            DataDirWritable = false;
            DataDirWarning = $"The data folder {DataDir} is not writable: {ex.Message}";
        }
        return DataDirWritable;
    }
}

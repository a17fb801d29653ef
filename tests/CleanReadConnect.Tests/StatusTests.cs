/*
 * Covers the /status endpoints on a fresh service each time: the bare version, the health report,
 * the Debug logging switch and its survival across a restart, the zipped log bundle, and the
 * status page at the root. The log checks read the real files in AppPaths.LogsDir, which keep
 * lines from earlier runs, so each probe carries a new GUID that only this run can have written.
 */
using System.IO.Compression;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using TalviVex.Helpers;

namespace TalviVex.Tests;

[Collection("service")]
public class StatusTests(ServiceFixture fixture)
{
    [Fact]
    public async Task Ping_AnswersTheVersionInTheManifestsForm()
    {
        using var service = fixture.Service();
        var version = await service.CreateClient().GetStringAsync("/status/ping");
        // The version must be a bare three-part number, with nothing after a "+".
        Assert.Matches(@"^\d+\.\d+\.\d+$", version);
        Assert.Equal(AppVersion.Value, version);
    }

    [Fact]
    public async Task Status_ReportsEveryCheck()
    {
        using var service = fixture.Service();
        var status = await service.CreateClient().GetFromJsonAsync<JsonElement>("/status");

        Assert.Equal(AppVersion.Value, status.GetProperty("version").GetString());
        Assert.True(status.GetProperty("internet").GetProperty("ok").GetBoolean());
        Assert.True(status.GetProperty("server").GetProperty("ok").GetBoolean());
        // The firewall check depends on the netsh that the fixture puts first on PATH.
        Assert.True(status.GetProperty("firewall").GetProperty("enabled").GetBoolean());
        Assert.True(status.GetProperty("dataDirWritable").GetBoolean());
        // In a service just started, no update check has run yet.
        Assert.Equal("Not checked yet", status.GetProperty("update").GetProperty("state").GetString());
    }

    [Fact]
    public async Task Logging_SwitchLetsDebugThroughAndSurvivesRestart()
    {
        string before = Guid.NewGuid().ToString(), after = Guid.NewGuid().ToString();
        using (var service = fixture.Service())
        {
            var client = service.CreateClient();
            // The switch is turned off first, so the "before" Debug probe must be dropped,
            // whatever an earlier run saved.
            await client.PostAsJsonAsync("/status/logging", new { enabled = false });
            // A logger taken from the service's own container goes through the same filters as the
            // service's own logging.
            var logger = service.Services.GetRequiredService<ILogger<StatusTests>>();
            logger.LogDebug("Probe {Id}", before);

            var response = await client.PostAsJsonAsync("/status/logging", new { enabled = true });
            Assert.Equal("{\"enabled\":true}", await response.Content.ReadAsStringAsync());
            logger.LogDebug("Probe {Id}", after);
        }

        // The using block above has already disposed the service, so only the files on disk are
        // checked.
        try
        {
            Assert.True(await LogsContain(after));
            Assert.False(await LogsContain(before));
            // A new service reads settings.json in its constructor, so the saved switch must still
            // be on.
            using var restarted = fixture.Service();
            var status = await restarted.CreateClient().GetFromJsonAsync<JsonElement>("/status");
            Assert.True(status.GetProperty("loggingEnabled").GetBoolean());
        }
        finally
        {
            // The switch is turned back off even on failure, because the settings file is shared
            // with the other tests and with later runs.
            using var service = fixture.Service();
            await service.CreateClient().PostAsJsonAsync("/status/logging", new { enabled = false });
        }
    }

    [Fact]
    public async Task LogsZip_BundlesInfoRecentProblemsAndLogFiles()
    {
        using var service = fixture.Service();
        var problem = Guid.NewGuid().ToString();
        // A Warning passes every filter, so it reaches both the log file and MemoryLog's recent
        // problems.
        service.Services.GetRequiredService<ILogger<StatusTests>>().LogWarning("Problem {Id}", problem);
        // The test waits for the file write, so that the bundle at 651 includes the line.
        Assert.True(await LogsContain(problem));

        var zip = new ZipArchive(await service.CreateClient().GetStreamAsync("/status/logs.zip"));
        Assert.Contains(AppVersion.Value, Read(zip, "info.txt"));
        Assert.Contains(problem, Read(zip, "recent-problems.txt"));
        Assert.Contains(zip.Entries, e => e.Name.EndsWith(".log") && Read(zip, e.Name).Contains(problem));
    }

    [Fact]
    public async Task StatusPage_IsServedAtTheRoot()
    {
        using var service = fixture.Service();
        var response = await service.CreateClient().GetAsync("/");
        Assert.Equal("text/html", response.Content.Headers.ContentType?.MediaType);
        // The page must refer to the logging endpoint, which marks it as the status page.
        Assert.Contains("/status/logging", await response.Content.ReadAsStringAsync());
    }

    private static string Read(ZipArchive zip, string name) =>
        new StreamReader(zip.GetEntry(name)!.Open()).ReadToEnd();

    // The file log writes in the background, so it is given a few seconds.
    private static async Task<bool> LogsContain(string text)
    {
        // Up to 50 tries, 100 ms apart: about 5 seconds.
        for (int i = 0; i < 50; i++)
        {
            foreach (var file in Directory.EnumerateFiles(AppPaths.LogsDir))
            {
                // FileShare.ReadWrite lets the file be opened while the logger still holds it open
                // for writing.
                using var reader = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
                if ((await reader.ReadToEndAsync()).Contains(text))
                    return true;
            }
            await Task.Delay(100);
        }
        return false;
    }
}

/*
 * Checks that the service passes link calls, downloads and update checks on to the fixture's cloud
 * server. Each test builds a fresh service and inspects what came back, what the cloud server
 * stored, or what update status was reported. The tests are in the "service" collection, so they
 * share one fixture and its files folder, and a file published by one case stays there for later
 * ones.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using TalviVex.Helpers;
using TalviVex.Stubs;

namespace TalviVex.Tests;

[Collection("service")]
public class ForwardingTests(ServiceFixture fixture)
{
    /// <summary>
    /// This path is relative to the fixture's files folder; the cloud server serves that folder at
    /// its root.
    /// </summary>
    private const string Manifest = "files/CleanRead/connect/manifest.json";

    [Theory]
    [InlineData("SetRFID", "rfid", "RFID")]
    [InlineData("SetBarcode", "barcode", "Barcode")]
    public async Task SetLink_ReachesTheServerAndNeedsItsValue(string job, string parameter, string kind)
    {
        using var service = fixture.Service();
        var client = service.CreateClient();
        var programId = Guid.NewGuid();

        // The values go in the query string with an empty body, and the stored link at 422 shows
        // they reached the cloud's JSON body.
        var response = await client.PostAsync($"/api/ProgramGroups/{job}?programId={programId}&{parameter}=A1&userId=u1", null);
        Assert.True((await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("success").GetBoolean());
        // ProgramLink is a record, so Contains compares it by value against the links that the
        // cloud server stored.
        Assert.Contains(new ProgramLink(programId, "u1", kind, "A1"), fixture.Cloud.Services.GetRequiredService<ConcurrentBag<ProgramLink>>());

        // Without the rfid or barcode value, the test expects an HTTP 400. The cloud server itself
        // would answer 200 with success false.
        var missing = await client.PostAsync($"/api/ProgramGroups/{job}?programId={programId}&userId=u1", null);
        Assert.Equal(HttpStatusCode.BadRequest, missing.StatusCode);
    }

    /// <summary>
    /// The /files/... URL keeps its whole path on the cloud server, but /bucket/dir/b.txt maps to
    /// dir/b.txt. In both, the file name is the URL's last segment.
    /// </summary>
    [Theory]
    [InlineData("/files/QUATEZO/docs/a.txt", "files/QUATEZO/docs/a.txt", "a.txt")]
    [InlineData("/bucket/dir/b.txt", "dir/b.txt", "b.txt")]
    public async Task Download_GivesTheFileUnderItsName(string url, string published, string name)
    {
        fixture.Publish(published, "bytes of " + name);
        using var service = fixture.Service();
        var client = service.CreateClient();

        var response = await client.GetAsync(url);
        Assert.Equal("bytes of " + name, await response.Content.ReadAsStringAsync());
        Assert.Equal(name, response.Content.Headers.ContentDisposition?.FileName);
        // No file exists at the ".missing" path, so the cloud's 404 must come back unchanged.
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync(url + ".missing")).StatusCode);
    }

    /// <summary>
    /// Cases: 99.0.0 is higher than the running version; "current" becomes AppVersion.Value at 451;
    /// "next" does not parse as a version; HTML is not a manifest; and null means no file at all.
    /// </summary>
    [Theory]
    [InlineData("{\"version\":\"99.0.0\"}", "Version 99.0.0 is available. Run the installer to update.", null)]
    [InlineData("{\"version\":\"current\"}", "Up to date", null)]
    [InlineData("{\"version\":\"next\"}", "Could not check for updates", "Published version 'next' is not valid")]
    [InlineData("<html>maintenance</html>", "Could not check for updates", "No update information is published on the server yet")]
    [InlineData(null, "Could not check for updates", "Update server answered HTTP 404")]
    public async Task UpdateCheck_ReportsWhatTheServerPublishes(string? manifest, string state, string? detail)
    {
        // Null deletes any manifest an earlier case left in the shared folder, so the cloud
        // answers 404.
        fixture.Publish(Manifest, manifest?.Replace("current", AppVersion.Value));
        using var service = fixture.Service();

        var status = await Check(service.CreateClient());
        Assert.Equal(state, status.GetProperty("state").GetString());
        Assert.Equal(detail, status.GetProperty("detail").GetString());
        // updateAvailable must be true only for the "Version ... is available" state.
        Assert.Equal(state.StartsWith("Version"), status.GetProperty("updateAvailable").GetBoolean());
    }

    [Fact]
    public async Task UpdateCheck_ReportsAnUnreachableServer()
    {
        // Binding to port 0 reserves a free port; stopping the listener at once leaves a port
        // where connections are refused.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var closed = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
        listener.Stop();
        // Only the download server points at the closed port; ServerUrl still reaches the cloud
        // server.
        using var service = fixture.Service(downloadServer: closed);

        var status = await Check(service.CreateClient());
        Assert.Equal("Could not check for updates", status.GetProperty("state").GetString());
        Assert.StartsWith("Update server is not reachable", status.GetProperty("detail").GetString());
    }

    /// <summary>
    /// The update check is posted with no body, and its JSON answer is the update status.
    /// </summary>
    private static async Task<JsonElement> Check(HttpClient client) =>
        await (await client.PostAsync("/status/update/check", null)).Content.ReadFromJsonAsync<JsonElement>();
}

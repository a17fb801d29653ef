/*
 * Calls local endpoints of the service that answer without the cloud server, and checks the fields
 * of their JSON answers.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace TalviVex.Tests;

[Collection("service")]
public class LocalApiTests(ServiceFixture fixture)
{
    [Fact]
    public async Task Ping_ReportsTheServiceHostUnreachedHere()
    {
        using var service = fixture.Service();
        var answer = await service.CreateClient().GetFromJsonAsync<JsonElement>("/api/ping");
        // This test expects success to be false here.
        Assert.False(answer.GetProperty("success").GetBoolean());
    }

    [Fact]
    public async Task GetConnectionType_AnswersWebSocket()
    {
        using var service = fixture.Service();
        var answer = await service.CreateClient().GetFromJsonAsync<JsonElement>("/api/ws/GetConnectionType");
        Assert.True(answer.GetProperty("success").GetBoolean());
        // 1 is the connection type this test expects.
        Assert.Equal(1, answer.GetProperty("connectionType").GetInt32());
    }

    [Fact]
    public async Task IPApi_AnswersTheLocalTimeZone()
    {
        using var service = fixture.Service();
        var answer = await service.CreateClient().GetFromJsonAsync<JsonElement>("/api/IPApi");
        var timezone = answer.GetProperty("timezone").GetString()!;
        // The zone must be an IANA id with a Windows equivalent. Its standard offset must equal
        // the machine's, so a host at UTC+2 must answer a zone whose base offset is +2.
        Assert.True(TimeZoneInfo.TryConvertIanaIdToWindowsId(timezone, out _));
        Assert.Equal(TimeZoneInfo.Local.BaseUtcOffset, TimeZoneInfo.FindSystemTimeZoneById(timezone).BaseUtcOffset);
    }
}

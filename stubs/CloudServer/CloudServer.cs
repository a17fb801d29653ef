// Stand-in for the cloud server that CleanReadConnect forwards to, which can't be had here.
// It answers only what the service calls: GET /api/ping, POST /api/ProgramGroups/SetRFID and
// SetBarcode (the links are kept in memory), and GET of any other path from a folder of files
// (setting Files, default ./files), which holds the downloads, the file storage and the update
// manifest. A missing file answers 404.
using System.Collections.Concurrent;
using Microsoft.Extensions.FileProviders;

namespace TalviVex.Stubs;

public record ProgramLink(Guid ProgramId, string UserId, string Kind, string Value);

public static class CloudServer
{
    public static void Main(string[] args) => Build(args).Run();

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var links = new ConcurrentBag<ProgramLink>();
        builder.Services.AddSingleton(links);
        var app = builder.Build();

        app.MapGet("/api/ping", () => new { success = true, message = "pong", errorCode = "" });
        app.MapPost("/api/ProgramGroups/SetRFID", (RfidBody body) => Link(links, body.ProgramId, body.UserId, "RFID", body.RFID));
        app.MapPost("/api/ProgramGroups/SetBarcode", (BarcodeBody body) => Link(links, body.ProgramId, body.UserId, "Barcode", body.Barcode));

        var files = Path.GetFullPath(app.Configuration["Files"] ?? Path.Combine(app.Environment.ContentRootPath, "files"));
        app.UseStaticFiles(new StaticFileOptions { FileProvider = new PhysicalFileProvider(files), ServeUnknownFileTypes = true });
        return app;
    }

    private static object Link(ConcurrentBag<ProgramLink> links, Guid programId, string? userId, string kind, string? value)
    {
        if (programId == Guid.Empty || string.IsNullOrWhiteSpace(userId) || string.IsNullOrWhiteSpace(value))
            return new { success = false, message = $"A program, a user and a {kind} are required", errorCode = "InvalidRequest" };

        links.Add(new ProgramLink(programId, userId, kind, value));
        return new { success = true, message = $"{kind} {value} linked to program {programId} for {userId}", errorCode = "" };
    }

    private record RfidBody(Guid ProgramId, string? RFID, string? UserId);
    private record BarcodeBody(Guid ProgramId, string? Barcode, string? UserId);
}

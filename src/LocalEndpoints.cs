/*
 * Registers minimal-API HTTP routes on the web application: a reachability check that pings a
 * fixed host, fixed connection-type and local time zone answers, two download proxies that forward
 * request paths to configured servers, and two POST routes that wrap request values into models
 * and forward them upstream. Handlers receive Config, IRestHelper and a CancellationToken as
 * route-handler parameters.
 */
using System.Linq;
using System.Net.NetworkInformation;
using TalviVex.Helpers;
using TalviVex.Models;
using TalviVex.Models.Misc;
using TalviVex.Models.Programs;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Http.Features;

namespace TalviVex
{
    public static class LocalEndpoints
    {
        public static void MapLocalEndpoints(this WebApplication app)
        {
            app.MapGet("/api/ping", () =>
            {
                try
                {
                    using var ping = new Ping();
                    // Waits at most 500 ms; a failed reply gives Success false, and any thrown
                    // exception is turned into the same result by the catch.
                    var reply = ping.Send("api.testservice.example", 500);
                    return new ApiResponseBase { Success = reply.Status == IPStatus.Success };
                }
                catch
                {
                    return new ApiResponseBase { Success = false };
                }
            });

            app.MapGet("/api/ws/GetConnectionType", () =>
            {
                const int webSocketConnectionType = 1;
                return new WebSocketConnectionTypeResponse { ConnectionType = webSocketConnectionType, Success = true };
            });

            app.MapGet("/api/IPApi", () =>
            {
                // Windows zone ids are converted to IANA form; if conversion fails, the local id
                // is returned unchanged.
                return new IPApi { timezone = TimeZoneInfo.TryConvertWindowsIdToIanaId(TimeZoneInfo.Local.Id, out var ianaId) ? ianaId : TimeZoneInfo.Local.Id };
            });

            // DESCARGA DE ARCHIVO DESDE PERSISTENCE
            app.MapGet("/files/QUATEZO/{**path}", (string path, HttpRequest httpRequest, Config config, IRestHelper restHelper, CancellationToken cancellationToken) =>
            {
                // Each segment is escaped on its own so slashes stay separators, e.g. "a b/c.txt"
                // becomes "a%20b/c.txt"; the query string is appended as received.
                return restHelper.Download($"{config.DownloadServer}/files/QUATEZO/{string.Join('/', path.Split('/').Select(Uri.EscapeDataString))}{httpRequest.QueryString}", path, cancellationToken);
            });

            // DESCARGA DEL REPOSITORIO DE QUATEZO
            app.MapGet("/bucket/{**path}", static (HttpContext context, Config config, IRestHelper restHelper, CancellationToken cancellationToken) =>
            {
                // RawTarget keeps the path exactly as the client encoded it, so it is forwarded
                // without being encoded again.
                var rawTarget = context.Features.Get<IHttpRequestFeature>()?.RawTarget ?? UriHelper.GetEncodedPathAndQuery(context.Request);

                // Drops the route prefix but keeps the query, e.g. "/bucket/x/y.zip?v=1" gives
                // "/x/y.zip?v=1".
                var proxiedPath = rawTarget["/bucket".Length..];
                // The query is cut before unescaping, so the last segment split on either slash,
                // "y.zip" in the example, becomes the download name.
                var pathSegments = Uri.UnescapeDataString(rawTarget.Split('?')[0]).Split('/', '\\');
                return restHelper.Download($"{config.FileStorageUrl}{proxiedPath}", pathSegments.Last(), cancellationToken);
            });

            // ESTABLECE RFID PARA PROGRAMA
            app.MapPost("/api/ProgramGroups/SetRFID", async (Guid programId, string rfid, string userId, IRestHelper restHelper, CancellationToken cancellationToken) =>
            {
                // The three values are bound from the request as simple parameters and sent
                // upstream in one model.
                return await restHelper.Post("/api/ProgramGroups/SetRFID", new ProgramRFID { ProgramId = programId, RFID = rfid, UserId = userId }, cancellationToken);
            });

            // ESTABLECE BARCODE PARA PROGRAMA
            app.MapPost("/api/ProgramGroups/SetBarcode", async (Guid programId, string barcode, string userId, IRestHelper restHelper, CancellationToken cancellationToken) =>
            {
                return await restHelper.Post("/api/ProgramGroups/SetBarcode", new ProgramBarcode { Barcode = barcode, UserId = userId, ProgramId = programId }, cancellationToken);
            });
        }
    }
}

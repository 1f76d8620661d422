// Stand-in for the gateway service GARNODEXSrv ("MYCS"), which commands the worker machines and is
// not in this repository. It accepts every worker, serves module binaries from a folder, prints the
// dropped connections it is told of, and keeps the blob function's files in memory.
using System.Collections.Concurrent;
using Newtonsoft.Json;
using NorveRa;

namespace Stubs
{
    public static class Gateway
    {
        public static async Task Run(int port, string binariesFolder)
        {
            var builder = WebApplication.CreateBuilder();
            builder.Logging.ClearProviders();
            builder.WebHost.UseUrls("https://localhost:" + port);
            var app = builder.Build();
            var blobs = new ConcurrentDictionary<string, byte[]>();

            app.MapPost("/api/xValidateIndx", async (HttpRequest request) =>
            {
                var req = await ReadAsync<xValidateID_S>(request);
                Console.WriteLine("Validate: " + req.UniqueID + " MYCID " + req.ID);
                return Answer(new xValidateID_R { xCliTimeStamp = req.xCliTimeStamp, ServerTimeStamp = DateTime.UtcNow, ReqStatus = "OK" });
            });

            app.MapPost("/api/xRequestBinaries", async (HttpRequest request) =>
            {
                var req = await ReadAsync<xRequestBinaries_S>(request);
                var file = Path.GetFullPath(Path.Combine(binariesFolder, req.AppBinariesNeeded));
                // Only a file directly in the folder is served
                var found = Path.GetDirectoryName(file) == Path.TrimEndingDirectorySeparator(Path.GetFullPath(binariesFolder)) && File.Exists(file);
                Console.WriteLine("Binaries: " + req.AppBinariesNeeded + (found ? " served" : " not found"));
                return Answer(new xRequestBinaries_R
                {
                    Binaries = found ? await File.ReadAllBytesAsync(file) : null,
                    xCliTimeStamp = req.xCliTimeStamp,
                    ServerTimeStamp = DateTime.UtcNow,
                    ReqStatus = found ? "OK" : "File not found: " + req.AppBinariesNeeded
                });
            });

            app.MapPost("/api/xDroppedConn", async (HttpRequest request) =>
            {
                var req = await ReadAsync<xDroppedConns_S>(request);
                Console.WriteLine("Dropped: " + string.Join(", ", req.DroppedConnections) + "; active: " + req.ActiveConnections);
                return Answer(new xDroppedConns_R { xCliTimeStamp = req.xCliTimeStamp, ServerTimeStamp = DateTime.UtcNow, ReqStatus = "OK" });
            });

            // The blob function of TalvaRel.BlobUploader (System.Text.Json, lowercase names)
            app.MapPost("/api/Blob", (BlobRequest req) =>
            {
                switch (req.Action)
                {
                    case "put":
                        var id = req.SetGuid ?? Guid.NewGuid().ToString();
                        blobs[id] = Convert.FromBase64String(req.Data);
                        return Results.Json(new { id });
                    case "get":
                        return blobs.TryGetValue(req.Id, out var bytes) ? Results.Bytes(bytes) : Results.NotFound();
                    case "delete":
                        return blobs.TryRemove(req.Id, out _) ? Results.Ok() : Results.NotFound();
                    default:
                        return Results.BadRequest("Unknown action: " + req.Action);
                }
            });

            Console.WriteLine("Gateway stand-in on https://localhost:" + port + ", binaries from " + Path.GetFullPath(binariesFolder));
            await app.RunAsync();
        }

        private static async Task<T> ReadAsync<T>(HttpRequest request)
        {
            return JsonConvert.DeserializeObject<T>(await new StreamReader(request.Body).ReadToEndAsync());
        }

        private static IResult Answer(object reply)
        {
            return Results.Text(JsonConvert.SerializeObject(reply), "application/json");
        }
    }
}

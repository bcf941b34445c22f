// Stands in for the update server (https://updates.example/api/updates, the address Program gives
// AppUpdateService), which can't be reached here. It holds one installer, the file named by --UpdateInstaller,
// published as the version --UpdateVersion with the notes --UpdateNotes. GET api/updates answers with that
// release as AppUpdateService reads it ({"version", "url", "releaseNotes", "sha256"}): the url names the file on
// this server under the host the request asked for, and the sha256 is computed from the file as it is at that
// moment. GET api/updates/files/{name} serves the file. Without --UpdateInstaller the routes are not mapped.
using System.Security.Cryptography;

namespace StandInServer;

public static class UpdateRoutes
{
    public static void MapUpdateRoutes(this WebApplication app)
    {
        if (app.Configuration["UpdateInstaller"] is not { } installer)
            return;
        var path = Path.GetFullPath(installer);
        var name = Path.GetFileName(path);
        var version = app.Configuration["UpdateVersion"]
            ?? throw new ArgumentException("--UpdateVersion names the version of the installer " + name);

        app.MapGet("/api/updates", async (HttpRequest http) =>
        {
            await using var file = File.OpenRead(path);
            return Results.Json(new
            {
                version,
                url = $"{http.Scheme}://{http.Host}/api/updates/files/{Uri.EscapeDataString(name)}",
                releaseNotes = app.Configuration["UpdateNotes"],
                sha256 = Convert.ToHexString(await SHA256.HashDataAsync(file)),
            });
        });
        app.MapGet("/api/updates/files/{requested}", (string requested) =>
            requested == name ? Results.File(path, "application/octet-stream", name) : Results.NotFound());
    }
}

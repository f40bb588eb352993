// STAND-IN: not the seller's licence service, which cannot be had here. It listens on localhost
// and answers the app's sign-in, refresh and sign-out requests the way a refusing service does, so
// the login window and licence checks can be run end to end. It never grants a licence.
// Given a package file and its version, it also serves GET /releases/latest.json, the release
// manifest the update check reads, with the package's size and SHA-256 computed from the file.
// The manifest names the official download address the update policy requires; the download
// itself needs the real release host.
// Usage: dotnet run --project stubs/LicenceService -- <port> [<package.zip> <version>]
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

var port = args.Length > 0 && int.TryParse(args[0], out var given) ? given : 5057;
string? manifest = null;
if (args.Length >= 3)
{
    var package = await File.ReadAllBytesAsync(args[1]);
    manifest = JsonSerializer.Serialize(new
    {
        Version = args[2],
        Url = "https://releases.example/downloads/PokerTilingManager-Windows.zip",
        Sha256 = Convert.ToHexStringLower(SHA256.HashData(package)),
        Bytes = package.LongLength
    });
}

using var listener = new HttpListener();
listener.Prefixes.Add($"http://localhost:{port}/");
listener.Start();
Console.WriteLine($"Licence service stand-in on http://localhost:{port}/ (every licence request is refused)");

while (true)
{
    var context = await listener.GetContextAsync();
    var request = context.Request;
    var (status, body) = request.HttpMethod == "POST" ? request.Url?.AbsolutePath switch
    {
        "/auth/sign-in" => (401, """{"error":"No active licence was found for this email address and password."}"""),
        "/auth/refresh" => (401, """{"error":"This session is no longer valid. Sign in again."}"""),
        "/auth/sign-out" => (401, """{"error":"This session is not known."}"""),
        _ => (404, """{"error":"Not found."}""")
    } : request.HttpMethod == "GET" && request.Url?.AbsolutePath == "/releases/latest.json" && manifest is not null
        ? (200, manifest)
        : (404, """{"error":"Not found."}""");
    Console.WriteLine($"{request.HttpMethod} {request.Url?.AbsolutePath} -> {status}");
    var bytes = Encoding.UTF8.GetBytes(body);
    context.Response.StatusCode = status;
    context.Response.ContentType = "application/json";
    await context.Response.OutputStream.WriteAsync(bytes);
    context.Response.Close();
}

// STAND-IN: not the seller's licence service, which cannot be had here. It listens on 127.0.0.1
// and answers the app's sign-in, refresh and sign-out requests the way a refusing service does, so
// the login window and licence checks can be run end to end. It never grants a licence.
// Usage: dotnet run --project stubs/LicenceService -- <port>
using System.Net;
using System.Text;

var port = args.Length > 0 && int.TryParse(args[0], out var given) ? given : 5057;
using var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"Licence service stand-in on http://127.0.0.1:{port}/ (every licence request is refused)");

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
    } : (404, """{"error":"Not found."}""");
    Console.WriteLine($"{request.HttpMethod} {request.Url?.AbsolutePath} -> {status}");
    var bytes = Encoding.UTF8.GetBytes(body);
    context.Response.StatusCode = status;
    context.Response.ContentType = "application/json";
    await context.Response.OutputStream.WriteAsync(bytes);
    context.Response.Close();
}

// Stand-in for the company's central server, which is not part of these sources. It serves what
// the workspace calls there: POST /api/session, POST /api/documents and the files under /updates/.
// dotnet run --project stubs/CentralServer -- --account admin:secret [--account user:password]
//     [--documents folder] [--updates folder] [--urls https://localhost:5001]
using System.Collections.Concurrent;
using System.Security.Cryptography;
using Microsoft.Extensions.FileProviders;

var accounts = new Dictionary<string, string>();
string documents = "documents", updates = "updates";
for (int i = 0; i + 1 < args.Length; i++)
{
    if (args[i] == "--account") { var pair = args[++i].Split(':', 2); accounts[pair[0]] = pair[^1]; }
    else if (args[i] == "--documents") documents = args[++i];
    else if (args[i] == "--updates") updates = args[++i];
}
Directory.CreateDirectory(documents);
Directory.CreateDirectory(updates);
// Session tokens are kept in memory only, so a restart signs everyone out.
var sessions = new ConcurrentDictionary<string, string>();

var builder = WebApplication.CreateBuilder(args);
// HTTPS on localhost with ASP.NET's development certificate, unless --urls says otherwise.
if (builder.Configuration["urls"] is null) builder.WebHost.UseUrls("https://localhost:5001");
var app = builder.Build();

app.MapPost("/api/session", (Credentials credentials) =>
{
    if (!accounts.TryGetValue(credentials.Username ?? "", out var password) || password != credentials.Password)
        return Results.Json(new { detail = "اسم المستخدم أو كلمة المرور غير صحيحة / Wrong username or password" }, statusCode: 401);
    var session = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
    sessions[session] = credentials.Username!;
    return Results.Ok(new { session });
});

app.MapPost("/api/documents", async (HttpRequest request, Document document) =>
{
    if (!sessions.ContainsKey(request.Headers["X-Session"].ToString()))
        return Results.Json(new { detail = "انتهت الجلسة. سجّل الدخول مجددًا / Session expired, sign in again" }, statusCode: 401);
    var id = Guid.NewGuid().ToString("N");
    // Only the name's last part is used, so a document stays inside the documents folder.
    await File.WriteAllBytesAsync(Path.Combine(documents, Path.GetFileName(document.Name)), Convert.FromBase64String(document.Data));
    return Results.Created($"/api/documents/{id}", new { id });
});

app.UseStaticFiles(new StaticFileOptions
{
    FileProvider = new PhysicalFileProvider(Path.GetFullPath(updates)),
    RequestPath = "/updates",
    ServeUnknownFileTypes = true
});

app.Run();

record Credentials(string? Username, string? Password);
record Document(string Name, string Mime, string Data);

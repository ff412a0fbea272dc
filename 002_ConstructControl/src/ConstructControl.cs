/*
 * Serves a WebView2 page from a fixed HTTPS host name. Ordinary paths are answered with files from
 * the Workspace folder beside the executable. Paths under /api/ are sent on to a remote service
 * through one shared HttpClient. Attach must be called on the CoreWebView2 to register the request
 * filter and the handler. Failures become JSON bodies of the form {"detail": ...}. Program starts
 * the WPF application with a WorkspaceWindow, and the two records hold start-up credentials and
 * user preferences with defaults.
 */
namespace ConstructControl;

using Microsoft.Web.WebView2.Core;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;

internal static class LocalWorkspace
{
    /// <summary>
    /// The request filter in Attach and the checks in IsLocal both compare against this exact host.
    /// </summary>
    internal const string Host = "workspace.construct-control.invalid";
    internal const string Address = "https://" + Host + "/";
    /// <summary>
    /// The limit is 16 MiB (16,777,216 bytes). When a forwarded body goes past it, Forward throws
    /// InvalidDataException, and Attach turns that into a 413 response.
    /// </summary>
    private const int MaximumRequest = 16 * 1024 * 1024;
    private const int MaximumResponse = 20 * 1024 * 1024;
    /// <summary>
    /// Redirects are not followed, so a 3xx reaches Forward and becomes a 502. Cookies are off, so
    /// no cookie state is kept between API calls.
    /// </summary>
    private static readonly HttpClient Client = new(new HttpClientHandler
    {
        AllowAutoRedirect = false,
        AutomaticDecompression = DecompressionMethods.All,
        UseCookies = false
    })
    {
        // When the timeout runs out, a TaskCanceledException is raised, which Attach maps to a
        // 502. A response larger than MaximumResponse fails while it is being buffered.
        Timeout = TimeSpan.FromSeconds(60),
        MaxResponseContentBufferSize = MaximumResponse
    };

    internal static bool IsLocal(string value) =>
        Uri.TryCreate(value, UriKind.Absolute, out var uri) &&
        uri.Scheme == "https" && uri.IsDefaultPort && uri.Host == Host && uri.UserInfo.Length == 0;
    internal static bool IsPage(string value) =>
        IsLocal(value) && new Uri(value).AbsolutePath is "/" or "/index.html" or "/privacy.html";

    internal static void Attach(CoreWebView2 web, Uri service)
    {
        // The filter covers every resource context and source kind, so every request to the host
        // reaches the handler below.
        web.AddWebResourceRequestedFilter(
            "https://" + Host + "/*", CoreWebView2WebResourceContext.All,
            CoreWebView2WebResourceRequestSourceKinds.All);
        web.WebResourceRequested += async (_, args) =>
        {
            // The deferral keeps WebView2 waiting while the async work runs. It is disposed in
            // finally so that completion is signalled on every path.
            var deferral = args.GetDeferral();
            try
            {
                var request = args.Request;
                var uri = new Uri(request.Uri);
                // Requests are routed by an ordinal, case-sensitive prefix check, so "/API/x" is
                // treated as a file request.
                args.Response = uri.AbsolutePath.StartsWith("/api/", StringComparison.Ordinal)
                    ? await Forward(web.Environment, request, service)
                    : ReadBundledFile(web.Environment, request, uri);
            }
            catch (InvalidDataException)
            {
                args.Response = Error(web.Environment, 413, "Request too large");
            }
            catch (Exception exception) when (
                exception is HttpRequestException or TaskCanceledException or IOException)
            {
                args.Response = Error(web.Environment, 502,
                    "تعذّر الاتصال بالخادم / Central server is unavailable");
            }
            finally { deferral.Dispose(); }
        };
    }

    private static CoreWebView2WebResourceResponse ReadBundledFile(
        CoreWebView2Environment environment,
        CoreWebView2WebResourceRequest request, Uri uri)
    {
        if (!IsLocal(request.Uri) || request.Method is not "GET" and not "HEAD")
            return Error(environment, 405, "Unsupported workspace request");
        // The path is unescaped, then its leading slashes are trimmed. "/" becomes "" and then
        // index.html, and "/css/a.css" becomes "css/a.css".
        var relative = Uri.UnescapeDataString(uri.AbsolutePath).TrimStart('/');
        if (relative.Length == 0) relative = "index.html";
        // This rejects empty segments such as "a//b" or a trailing slash, "." and ".." segments,
        // and colon, backslash or NUL characters, so that only plain relative names reach
        // Path.Combine.
        if (relative.Split('/').Any(piece => piece is "" or "." or "..") ||
            relative.IndexOfAny(new[] { ':', '\\', '\0' }) >= 0)
            return Error(environment, 400, "Invalid workspace path");
        // The trailing separator keeps the StartsWith check from matching a sibling folder such as
        // "Workspace2".
        var root = Path.Combine(AppContext.BaseDirectory, "Workspace") + Path.DirectorySeparatorChar;
        var file = Path.GetFullPath(Path.Combine(root, relative));
        if (!file.StartsWith(root, StringComparison.OrdinalIgnoreCase) || !File.Exists(file))
            return Error(environment, 404, "Workspace file not found");
        var type = Path.GetExtension(file).ToLowerInvariant() switch
        {
            ".html" => "text/html; charset=utf-8",
            ".css" => "text/css; charset=utf-8",
            ".mjs" or ".js" => "text/javascript; charset=utf-8",
            ".wasm" => "application/wasm",
            ".json" => "application/json",
            ".woff" => "font/woff",
            ".woff2" => "font/woff2",
            ".png" => "image/png",
            ".jpeg" or ".jpg" => "image/jpeg",
            ".svg" => "image/svg+xml",
            _ => "application/octet-stream"
        };
        // A HEAD request gets the same headers as GET but an empty body.
        Stream content = request.Method == "HEAD" ? Stream.Null : File.OpenRead(file);
        return environment.CreateWebResourceResponse(
            content, 200, "OK",
            "Content-Type: " + type + "\r\nX-Content-Type-Options: nosniff");
    }

    private static async Task<CoreWebView2WebResourceResponse> Forward(CoreWebView2Environment environment,
        CoreWebView2WebResourceRequest incoming, Uri service)
    {
        var path = new Uri(incoming.Uri);
        var unescaped = Uri.UnescapeDataString(path.AbsolutePath);
        // Encoded slashes and dots are refused so that the decoded path cannot add segments that
        // the service would read differently.
        if (!IsLocal(incoming.Uri) || !path.AbsolutePath.StartsWith("/api/", StringComparison.Ordinal) ||
            unescaped.Contains('\\') ||
            path.AbsolutePath.Contains("%2f", StringComparison.OrdinalIgnoreCase) ||
            path.AbsolutePath.Contains("%2e", StringComparison.OrdinalIgnoreCase))
            return Error(environment, 400, "Invalid API request");
        if (incoming.Method is not
            ("GET" or "POST" or "PATCH" or "DELETE" or "PUT" or "HEAD"))
            return Error(environment, 405, "Unsupported API method");
        var serviceBase = new Uri(service, "api/");
        var target = new Uri(service, path.PathAndQuery[1..]);
        if (!serviceBase.IsBaseOf(target))
            return Error(environment, 400, "Invalid API path");
        using var request = new HttpRequestMessage(new HttpMethod(incoming.Method), target);
        // X-Session is the only incoming header copied. It is accepted only at 20–200 characters
        // of ASCII letters, digits, '-' or '_'.
        if (incoming.Headers.Contains("X-Session"))
        {
            var value = incoming.Headers.GetHeader("X-Session");
            if (value.Length is < 20 or > 200 || value.Any(
                c => !char.IsAsciiLetterOrDigit(c) && c is not ('-' or '_')))
                return Error(environment, 400, "Invalid authentication header");
            request.Headers.Add("X-Session", value);
        }
        var content = incoming.Content;
        if (content is not null)
        {
            using var input = new MemoryStream();
            var buffer = new byte[64 * 1024];
            int read;
            // The body is read in 64 KiB chunks. The limit is checked before each write, so a body
            // of exactly 16 MiB passes and one more byte throws.
            while ((read = content.Read(buffer, 0, buffer.Length)) > 0)
            {
                if (input.Length + read > MaximumRequest)
                    throw new InvalidDataException();
                input.Write(buffer, 0, read);
            }
            request.Content = new ByteArrayContent(input.ToArray());
            // The outgoing body is always labelled as JSON, whatever the page sent.
            request.Content.Headers.ContentType =
                new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");
        }
        using var response = await Client.SendAsync(request);
        var status = (int)response.StatusCode;
        if (status is >= 300 and < 400)
            return Error(environment, 502, "Unexpected server redirect");
        var bytes = await response.Content.ReadAsByteArrayAsync();
        // The upstream status and content type are passed through. A missing content type becomes
        // application/octet-stream.
        var mime = response.Content.Headers.ContentType?.ToString() ?? "application/octet-stream";
        return Response(environment, status, mime, bytes);
    }

    /// <summary>
    /// The message is wrapped as {"detail": message} and sent as UTF-8 JSON.
    /// </summary>
    private static CoreWebView2WebResourceResponse Error(
        CoreWebView2Environment environment, int status, string detail) =>
        Response(environment, status, "application/json; charset=utf-8",
            Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { detail })));

    /// <summary>
    /// The reason phrase is "OK" below 400 and "API request failed" otherwise. Every response is
    /// marked no-store.
    /// </summary>
    private static CoreWebView2WebResourceResponse Response(
        CoreWebView2Environment environment, int status, string mime, byte[] content) =>
        environment.CreateWebResourceResponse(new MemoryStream(content, false), status,
            status < 400 ? "OK" : "API request failed",
            "Content-Type: " + mime + "\r\nCache-Control: no-store\r\nX-Content-Type-Options: nosniff");
}

public static class Program
{
    /// <summary>
    /// WPF requires the main thread to be STA.
    /// </summary>
    [STAThread]
    public static void Main(string[] args)
    {
        var app = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
        // Unhandled UI-thread exceptions show a bilingual message and are marked handled, so the
        // application keeps running.
        app.DispatcherUnhandledException += (_, e) =>
        {
            MessageBox.Show("تعذّر إكمال العملية. أعد تشغيل التطبيق.\n" +
                "Unable to complete the operation. Restart the application.",
                "CONSTRUCT CONTROL");
            e.Handled = true;
        };
        app.Run(new WorkspaceWindow(args));
    }
}

public record Bootstrap(string Server, string Username, string Password);

/// <summary>
/// ArchivedScans has no default array. Unless it is passed, it is null, so readers must allow for
/// null.
/// </summary>
public record Preferences(
    string Server = "https://server.example/construct/",
    double Width = 1440, double Height = 920, bool Tray = true,
    string Language = "ar", string Theme = "dark", string? ScanFolder = null,
    string[] ArchivedScans = null!);

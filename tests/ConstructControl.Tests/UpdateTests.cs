/*
 * UpdateServer is a class fixture that UpdateTests share: an HTTPS server on a free loopback port
 * that serves the bytes tests place in Files. Payload builds a valid manifest for an installer,
 * and Envelope signs it with the test key. Each test alters one field, a signature bit, the size
 * or the scheme, and expects SignedUpdate or RemoteUpdate to throw InvalidDataException. Each test
 * instance gets its own temporary folder, deleted in Dispose.
 */
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using ConstructControl;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Xunit;

namespace ConstructControl.Tests;

/// <summary>
/// A loopback HTTPS server with the test data's localhost certificate, which the test run trusts
/// through SSL_CERT_FILE. It serves whatever bytes a test puts under a path.
/// </summary>
public sealed class UpdateServer : IAsyncLifetime
{
    /// <summary>
    /// Keys are full request paths including the /construct/ prefix. Entries persist across tests
    /// because the fixture is shared.
    /// </summary>
    public readonly Dictionary<string, byte[]> Files = new();
    private WebApplication app = null!;
    public Uri Address { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        var builder = WebApplication.CreateBuilder();
        var certificate = X509Certificate2.CreateFromPemFile(Data("localhost.crt"), Data("localhost.key"));
        builder.WebHost.ConfigureKestrel(kestrel =>
            kestrel.Listen(IPAddress.Loopback, 0, listen => listen.UseHttps(certificate)));
        app = builder.Build();
        app.Run(async context =>
        {
            // Any path not in Files gets 404.
            if (!Files.TryGetValue(context.Request.Path.Value!, out var body)) { context.Response.StatusCode = 404; return; }
            // Sets Content-Length explicitly, which the size-mismatch test depends on.
            context.Response.ContentLength = body.Length;
            await context.Response.Body.WriteAsync(body);
        });
        await app.StartAsync();
        var port = new Uri(app.Urls.First()).Port;
        // The host is localhost to match the certificate; tests place their files under
        // /construct/updates/, beneath this address.
        Address = new Uri($"https://localhost:{port}/construct/");
    }

    public Task DisposeAsync() => app.DisposeAsync().AsTask();

    public static string Data(string name) => Path.Combine(AppContext.BaseDirectory, "data", name);
}

public sealed class UpdateTests : IClassFixture<UpdateServer>, IDisposable
{
    private static readonly byte[] Installer = "MZ installer of 0.7.0"u8.ToArray();
    private readonly UpdateServer server;
    private readonly string folder = Directory.CreateTempSubdirectory("construct-update-").FullName;

    public UpdateTests(UpdateServer server) => this.server = server;

    public void Dispose() => Directory.Delete(folder, true);

    private static Dictionary<string, object> Payload(byte[] installer)
    {
        // Published a minute ago and expiring in an hour, so the manifest is valid when the test
        // reads it.
        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        return new()
        {
            ["product"] = "construct-control-windows", ["channel"] = "stable", ["version"] = "0.7.0",
            ["filename"] = "ConstructControlSetup.exe", ["sha256"] = Convert.ToHexString(SHA256.HashData(installer)),
            ["size"] = installer.LongLength, ["published_at"] = now - 60, ["expires_at"] = now + 3600
        };
    }

    /// <summary>The update envelope {payload, signature} that SignedUpdate reads, signed with the test key's private half.</summary>
    private static byte[] Envelope(Dictionary<string, object> payload)
    {
        // The exact serialized bytes are signed and carried base64-encoded, so the verifier checks
        // them without re-serializing.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(payload);
        using var rsa = RSA.Create();
        rsa.ImportFromPem(File.ReadAllText(UpdateServer.Data("update-key.pem")));
        // RSA with SHA-256 and PKCS#1 v1.5 padding.
        var signature = rsa.SignData(bytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        return JsonSerializer.SerializeToUtf8Bytes(new
        {
            payload = Convert.ToBase64String(bytes), signature = Convert.ToBase64String(signature)
        });
    }

    [Fact]
    public async Task OnlineUpdateDownloadsTheVerifiedPackage()
    {
        server.Files["/construct/updates/stable.json"] = Envelope(Payload(Installer));
        server.Files["/construct/updates/ConstructControlSetup.exe"] = Installer;
        var progress = new List<double>();

        var package = await RemoteUpdate.Check(server.Address);
        var file = await RemoteUpdate.Download(server.Address, package, folder,
            new SynchronousProgress(progress.Add), CancellationToken.None);

        Assert.Equal(new Version(0, 7, 0), package.Version);
        Assert.Equal(Path.Combine(folder, "ConstructControlSetup.exe"), file);
        Assert.Equal(Installer, File.ReadAllBytes(file));
        // Progress ends at 100, so it is reported as a percentage.
        Assert.Equal(100, progress.Last());
        // Only the installer is left in the folder after the download.
        Assert.Single(Directory.GetFiles(folder));
    }

    [Fact]
    public void UpdateFromFolderReturnsTheInstallerBesideTheManifest()
    {
        File.WriteAllBytes(Path.Combine(folder, "ConstructControlSetup.exe"), Installer);
        File.WriteAllBytes(Path.Combine(folder, "stable.json"), Envelope(Payload(Installer)));

        Assert.Equal(Path.Combine(folder, "ConstructControlSetup.exe"), SignedUpdate.Verify(Path.Combine(folder, "stable.json")));
    }

    /// <summary>
    /// Rows with false must fail even as a local folder manifest: a path-escaping filename and a
    /// malformed hash. The other four are checked only as remote: product, channel, an expiry far
    /// earlier than now, and zero size.
    /// </summary>
    [Theory]
    [InlineData("filename", "../ConstructControlSetup.exe", false)]
    [InlineData("sha256", "not a hash", false)]
    [InlineData("product", "construct-control-android", true)]
    [InlineData("channel", "beta", true)]
    [InlineData("expires_at", 1_000_000_000, true)]
    [InlineData("size", 0, true)]
    public void ManifestWithBadMetadataIsRefused(string field, object value, bool remote)
    {
        var payload = Payload(Installer);
        payload[field] = value;

        Assert.Throws<InvalidDataException>(() => SignedUpdate.ReadManifest(Envelope(payload), remote));
    }

    [Fact]
    public void ManifestWithBadSignatureIsRefused()
    {
        var envelope = JsonSerializer.Deserialize<Dictionary<string, string>>(Envelope(Payload(Installer)))!;
        var signature = Convert.FromBase64String(envelope["signature"]);
        // Flips one bit of the first signature byte, which must break verification.
        signature[0] ^= 1;
        envelope["signature"] = Convert.ToBase64String(signature);

        Assert.Throws<InvalidDataException>(() => SignedUpdate.ReadManifest(JsonSerializer.SerializeToUtf8Bytes(envelope)));
    }

    [Fact]
    public void VerifyFileRefusesWrongSizeAndWrongHash()
    {
        var file = Path.Combine(folder, "ConstructControlSetup.exe");
        File.WriteAllBytes(file, Installer);
        var package = SignedUpdate.ReadManifest(Envelope(Payload(Installer)));

        // A size one byte too large, or an all-zero hash, must each be refused.
        Assert.Throws<InvalidDataException>(() => SignedUpdate.VerifyFile(package with { Size = package.Size + 1 }, file));
        Assert.Throws<InvalidDataException>(() => SignedUpdate.VerifyFile(package with { Sha256 = new string('0', 64) }, file));
    }

    [Fact]
    public void VerifyRefusesAVersionThatIsNotNewer()
    {
        var payload = Payload(Installer);
        // A valid signature and a matching installer do not help when the version is not newer.
        payload["version"] = "0.6.9";
        File.WriteAllBytes(Path.Combine(folder, "ConstructControlSetup.exe"), Installer);
        File.WriteAllBytes(Path.Combine(folder, "stable.json"), Envelope(payload));

        Assert.Throws<InvalidDataException>(() => SignedUpdate.Verify(Path.Combine(folder, "stable.json")));
    }

    [Fact]
    public async Task PlainHttpIsRefused()
    {
        // Same host and port with the http scheme; both Check and Download must refuse it.
        var http = new UriBuilder(server.Address) { Scheme = "http" }.Uri;
        var package = SignedUpdate.ReadManifest(Envelope(Payload(Installer)));

        await Assert.ThrowsAsync<InvalidDataException>(() => RemoteUpdate.Check(http));
        await Assert.ThrowsAsync<InvalidDataException>(() => RemoteUpdate.Download(http, package, folder, null, CancellationToken.None));
    }

    [Fact]
    public async Task ContentLengthOtherThanTheSignedSizeIsRefusedWithoutPartialFile()
    {
        var installer = "MZ another installer"u8.ToArray();
        server.Files["/construct/updates/Other.exe"] = installer;
        var payload = Payload(installer);
        payload["filename"] = "Other.exe";
        // The signed size is one byte more than the server sends. Download must throw before
        // reporting progress or leaving any file.
        payload["size"] = installer.Length + 1;
        var package = SignedUpdate.ReadManifest(Envelope(payload), true);
        var progress = new List<double>();

        await Assert.ThrowsAsync<InvalidDataException>(() => RemoteUpdate.Download(server.Address, package,
            folder, new SynchronousProgress(progress.Add), CancellationToken.None));
        Assert.Empty(progress);
        Assert.Empty(Directory.GetFiles(folder));
    }

    [Fact]
    public async Task CopyBoundedStopsPastItsLimit()
    {
        var target = new MemoryStream();

        await Assert.ThrowsAsync<InvalidDataException>(() =>
            RemoteUpdate.CopyBounded(new MemoryStream(new byte[11]), target, 10, null, CancellationToken.None));
        Assert.Equal(0, target.Length);
    }

    /// <summary>Progress&lt;T&gt; reports on the thread pool; this one reports in line.</summary>
    private sealed class SynchronousProgress(Action<double> report) : IProgress<double>
    {
        public void Report(double value) => report(value);
    }
}

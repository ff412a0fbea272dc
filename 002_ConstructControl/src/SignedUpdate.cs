/*
 * Verifies RSA-signed update manifests and the installer files they describe. ReadManifest parses
 * a JSON envelope holding base64 payload and signature, checks the signature with a PEM public key
 * embedded as a resource, then validates version, file name and hash format, and in remote mode
 * also product, channel, size and time window. VerifyFile matches a file against the manifest's
 * size and SHA-256; Verify combines both for a manifest on disk, requiring a newer version than
 * the running assembly and a setup file beside the manifest.
 */
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ConstructControl;

/// <summary>
/// Size is 0 when the manifest has no size field, and VerifyFile then skips its length comparison.
/// </summary>
public record UpdatePackage(Version Version, string Filename, string Sha256, long Size);

public static class SignedUpdate
{
    public static UpdatePackage ReadManifest(byte[] envelopeBytes, bool remote = false)
    {
        if (envelopeBytes.Length > 16_384) throw new InvalidDataException("Invalid manifest size.");
        using var envelope = JsonDocument.Parse(envelopeBytes);
        byte[] payload = Convert.FromBase64String(envelope.RootElement.GetProperty("payload").GetString()!);
        byte[] signature = Convert.FromBase64String(envelope.RootElement.GetProperty("signature").GetString()!);

        using var keyStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("ConstructControl.UpdatePublicKey")
            ?? throw new InvalidDataException("Verification key unavailable.");
        using var reader = new StreamReader(keyStream);
        using var rsa = RSA.Create();
        rsa.ImportFromPem(reader.ReadToEnd());
        // The signature covers the decoded payload bytes, so no payload field is read until this
        // check passes.
        if (!rsa.VerifyData(payload, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
            throw new InvalidDataException("Invalid signature.");

        using var data = JsonDocument.Parse(payload);
        var root = data.RootElement;
        if (!Version.TryParse(root.GetProperty("version").GetString(), out var version))
            throw new InvalidDataException("Invalid version.");
        var filename = root.GetProperty("filename").GetString()!;
        var sha256 = root.GetProperty("sha256").GetString()!;
        // The name is one alphanumeric character plus 1 to 160 of letters, digits, dot, underscore
        // or hyphen, then .exe; "setup-2.1.exe" matches, while "../x.exe" fails, keeping
        // Path.Combine inside the target folder.
        if (!Regex.IsMatch(filename, @"\A[A-Za-z0-9][A-Za-z0-9._-]{1,160}\.exe\z") ||
            !Regex.IsMatch(sha256, @"\A[0-9a-fA-F]{64}\z"))
            throw new InvalidDataException("Invalid package metadata.");
        var size = root.TryGetProperty("size", out var bytes) ? bytes.GetInt64() : 0L;
        if (remote)
        {
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // published_at may run up to 300 seconds ahead of the local clock, and size must lie
            // between 1 and 524,288,000 bytes.
            if (root.GetProperty("product").GetString() != "construct-control-windows" ||
                root.GetProperty("channel").GetString() != "stable" || size is < 1 or > 524_288_000 ||
                root.GetProperty("expires_at").GetInt64() <= now || root.GetProperty("published_at").GetInt64() > now + 300)
                throw new InvalidDataException("Expired or invalid update metadata.");
        }
        return new UpdatePackage(version, filename, sha256, size);
    }

    public static void VerifyFile(UpdatePackage info, string file)
    {
        // The manifest is signed, including this exact expected length. Rejecting
        // a mismatch rightly before hashing prevents a large padded file from
        // burning CPU even though it could never become the selected package.
        if (info.Size > 0 && new FileInfo(file).Length != info.Size)
            throw new InvalidDataException("Incomplete download.");
        using var stream = File.OpenRead(file);
        // Convert.ToHexString yields upper case, so the comparison ignores case to accept either
        // case in the manifest.
        if (!Convert.ToHexString(SHA256.HashData(stream)).Equals(info.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Package integrity check failed.");
    }

    public static string Verify(string manifestPath)
    {
        // The length is checked on disk before the file is read into memory.
        if (new FileInfo(manifestPath).Length > 16_384) throw new InvalidDataException("Invalid manifest size.");
        var info = ReadManifest(File.ReadAllBytes(manifestPath));

        var current = Assembly.GetExecutingAssembly().GetName().Version!;
        if (info.Version <= current) throw new InvalidDataException("Update is not newer.");

        // The setup file is resolved in the manifest's own directory.
        var setup = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(manifestPath))!, info.Filename);
        VerifyFile(info, setup);
        return setup;
    }
}

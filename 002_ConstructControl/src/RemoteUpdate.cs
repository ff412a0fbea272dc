/*
 * Fetches a signed update manifest over HTTPS and downloads the installer it names. Check streams
 * at most 16,384 bytes of updates/stable.json under a 45-second overall deadline and passes them
 * to SignedUpdate.ReadManifest in remote mode. Download fetches updates/<Filename> into a uniquely
 * named .partial file, checks its length and SHA-256, then renames it to its final name. Both
 * share CopyBounded, which caps the bytes received and times out stalled reads, and a client that
 * follows no redirects and keeps no cookies.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;

namespace ConstructControl;

public static class RemoteUpdate
{
    public static async Task<UpdatePackage> Check(Uri service, CancellationToken cancel = default)
    {
        if (service.Scheme != Uri.UriSchemeHttps) throw new InvalidDataException("Updates require HTTPS.");
        // The linked source lets either the caller's token or the deadline cancel, and reassigning
        // cancel makes every later await observe both.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        deadline.CancelAfter(TimeSpan.FromSeconds(45));
        cancel = deadline.Token;
        using var client = CreateClient();
        // ResponseHeadersRead returns once headers arrive, so the body is read through
        // CopyBounded's cap rather than buffered whole; the relative URI replaces the last segment
        // of a service path that lacks a trailing slash.
        using var response = await client.GetAsync(new Uri(service, "updates/stable.json"), HttpCompletionOption.ResponseHeadersRead, cancel);
        response.EnsureSuccessStatusCode();
        using var output = new MemoryStream();
        // The limit equals ReadManifest's size cap, so an oversized body fails here before any
        // parsing.
        await CopyBounded(await response.Content.ReadAsStreamAsync(cancel), output, 16_384, null, cancel);
        return SignedUpdate.ReadManifest(output.ToArray(), true);
    }

    public static async Task<string> Download(Uri service, UpdatePackage info, string folder, IProgress<double>? progress, CancellationToken cancel)
    {
        if (service.Scheme != Uri.UriSchemeHttps) throw new InvalidDataException("Updates require HTTPS.");
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        deadline.CancelAfter(TimeSpan.FromMinutes(30));
        cancel = deadline.Token;
        Directory.CreateDirectory(folder);
        // The GUID suffix keeps concurrent downloads into one folder apart, and CreateNew below
        // fails instead of overwriting.
        string partial = Path.Combine(folder, info.Filename + "." + Guid.NewGuid().ToString("N") + ".partial");
        string final = Path.Combine(folder, info.Filename);
        // An existing file is returned only if it verifies; a mismatch throws here, outside the
        // try, so that file is left in place.
        if (File.Exists(final)) { SignedUpdate.VerifyFile(info, final); return final; }
        try
        {
            using var client = CreateClient();
            using var response = await client.GetAsync(new Uri(service, "updates/" + info.Filename), HttpCompletionOption.ResponseHeadersRead, cancel);
            response.EnsureSuccessStatusCode();
            // Content-Length is compared only when the server sends it; otherwise CopyBounded's
            // limit bounds the body.
            if (response.Content.Headers.ContentLength is long length && length != info.Size)
                throw new InvalidDataException("Incorrect package length.");
            await using (var file = new FileStream(partial, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                // The block closes the handle before VerifyFile reopens the file and before
                // File.Move renames it.
                await CopyBounded(await response.Content.ReadAsStreamAsync(cancel), file, info.Size, progress, cancel);
            }
            SignedUpdate.VerifyFile(info, partial);
            // With overwrite false, a final file created meanwhile makes Move throw, and the catch
            // removes the partial file.
            File.Move(partial, final, false);
            return final;
        }
        catch { File.Delete(partial); throw; }
    }

    private static HttpClient CreateClient()
    {
        return new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false })
        {
            Timeout = TimeSpan.FromSeconds(45)
        };
    }

    /// <summary>
    /// Copies in 64 KiB chunks and disposes source at the end; a chunk that pushes the total past
    /// limit is never written. Progress is a percentage of limit, so 32,768 of 131,072 bytes
    /// reports 25.0.
    /// </summary>
    internal static async Task CopyBounded(Stream source, Stream target, long limit,
        IProgress<double>? progress, CancellationToken cancel,
        TimeSpan? idleTimeout = null)
    {
        await using var _ = source;
        var buffer = new byte[64 * 1024];
        long total = 0;
        while (true)
        {
            // A fresh idle token per read means only a single stalled read, longer than
            // idleTimeout (default 60 s), becomes an IOException; the filter lets caller or
            // deadline cancellation pass through as OperationCanceledException.
            using var idle = CancellationTokenSource.CreateLinkedTokenSource(cancel);
            idle.CancelAfter(idleTimeout ?? TimeSpan.FromSeconds(60));
            int count;
            try { count = await source.ReadAsync(buffer, idle.Token); }
            catch (OperationCanceledException) when (!cancel.IsCancellationRequested)
            { throw new IOException("The download stopped receiving data. Please retry."); }
            if (count == 0) break;
            total += count;
            if (total > limit) throw new InvalidDataException("Download exceeds allowed size.");
            await target.WriteAsync(buffer.AsMemory(0, count), cancel);
            progress?.Report(total * 100.0 / limit);
        }
    }
}

/*
 * Lists PDF and image files in one folder that look finished and not yet handled, and reads one
 * back only if it is unchanged. Inspect drops reparse points, empty or oversized files and files
 * written within the quiet period, and identifies the rest by a SHA-256 of upper-cased path,
 * length and UTC write time. List removes IDs already in archived and returns the 100 newest that
 * open for reading; Read recomputes the ID before and after loading, so a file altered after
 * listing is rejected. now must be UTC, as it is compared with LastWriteTimeUtc.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ConstructControl;

internal sealed record ScanFile(
    string Id,
    string Name,
    long Size,
    DateTime LastWrite,
    string Path)
{
    /// <summary>
    /// Any extension other than .pdf or .png, including .jpg and .jpeg, maps to image/jpeg.
    /// </summary>
    internal string Mime => System.IO.Path.GetExtension(Name).ToLowerInvariant() switch
    {
        ".pdf" => "application/pdf",
        ".png" => "image/png",
        _ => "image/jpeg"
    };
}

internal static class ScanInbox
{
    internal const int MaxBytes = 10_000_000;
    // Do not import until close writes/flushes have settled.
    private static readonly TimeSpan QuietPeriod = TimeSpan.FromSeconds(2);

    internal static ScanFile[] List(string directory, string[] archived, DateTime now)
    {
        // Ordinal matching suffices because IDs are always upper-case hex from
        // Convert.ToHexString.
        var completed = archived.ToHashSet(StringComparer.Ordinal);
        var options = new EnumerationOptions
        {
            RecurseSubdirectories = false,
            IgnoreInaccessible = true,
            AttributesToSkip = FileAttributes.Hidden | FileAttributes.System | FileAttributes.ReparsePoint
        };
        // Sorting before CanOpen and Take means the result is the newest openable files, and
        // CanOpen runs lazily only until 100 have passed.
        return new DirectoryInfo(directory).EnumerateFiles("*", options)
            .Where(f => f.Extension.ToLowerInvariant() is ".pdf" or ".png" or ".jpg" or ".jpeg")
            .Select(f => Inspect(f, now))
            .OfType<ScanFile>()
            .Where(f => !completed.Contains(f.Id))
            .OrderByDescending(f => f.LastWrite)
            .Where(CanOpen)
            .Take(100)
            .ToArray();
    }

    private static ScanFile? Inspect(FileInfo file, DateTime now)
    {
        try
        {
            // With now at 12:00:02.5 and a write at 12:00:01, the difference is 1.5 s, under two
            // seconds, so the file is skipped until a later call.
            if ((file.Attributes & FileAttributes.ReparsePoint) != 0 ||
                file.Length is <= 0 or > MaxBytes || now - file.LastWriteTimeUtc < QuietPeriod)
                return null;
            var raw = $"{file.FullName.ToUpperInvariant()}|{file.Length}|{file.LastWriteTimeUtc.Ticks}";
            return new ScanFile(Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(raw))),
                file.Name, file.Length, file.LastWriteTimeUtc, file.FullName);
        }
        catch (IOException) { return null; } catch (UnauthorizedAccessException) { return null; }
    }

    private static bool CanOpen(ScanFile file)
    {
        try
        {
            using var stream = new FileStream(file.Path, FileMode.Open, FileAccess.Read, FileShare.Read);
            // Opening with FileShare.Read fails while another process holds write access, so such
            // files drop out of the list.
            return stream.Length == file.Size;
        }
        catch (IOException) { return false; } catch (UnauthorizedAccessException) { return false; }
    }

    internal static byte[] Read(ScanFile expected, DateTime now)
    {
        if (Inspect(new FileInfo(expected.Path), now)?.Id != expected.Id)
            throw new IOException("Scan changed or is still being written.");
        using var stream = new FileStream(expected.Path, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (stream.Length != expected.Size) throw new IOException("Scan size changed.");
        // The checked cast cannot overflow here, because Inspect has already capped the size at
        // MaxBytes.
        var bytes = new byte[checked((int)expected.Size)];
        stream.ReadExactly(bytes);
        // The second Inspect detects a write that happened during ReadExactly.
        if (Inspect(new FileInfo(expected.Path), now)?.Id != expected.Id)
            throw new IOException("Scan changed while being read.");
        return bytes;
    }
}

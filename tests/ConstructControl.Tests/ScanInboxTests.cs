/*
 * Tests ScanInbox against a temporary folder that each test instance creates and deletes. Every
 * file's last-write time is set relative to one fixed `now`, so the age rules give the same result
 * on each run.
 */
using ConstructControl;
using Xunit;

namespace ConstructControl.Tests;

public sealed class ScanInboxTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("construct-scans-").FullName;
    /// <summary>
    /// Fixed once per instance, so List, Read and Write all see the same clock.
    /// </summary>
    private readonly DateTime now = DateTime.UtcNow;

    public void Dispose() => Directory.Delete(folder, true);

    private void Write(string name, byte[] content, TimeSpan age)
    {
        var file = Path.Combine(folder, name);
        File.WriteAllBytes(file, content);
        // A file's age is simulated by back-dating its timestamp rather than by waiting.
        File.SetLastWriteTimeUtc(file, now - age);
    }

    [Fact]
    public void ListedScanIsRead()
    {
        Write("invoice.pdf", "%PDF-1.7 invoice"u8.ToArray(), TimeSpan.FromMinutes(1));

        var scan = Assert.Single(ScanInbox.List(folder, [], now));

        Assert.Equal("invoice.pdf", scan.Name);
        Assert.Equal("application/pdf", scan.Mime);
        Assert.Equal("%PDF-1.7 invoice"u8.ToArray(), ScanInbox.Read(scan, now));
    }

    [Fact]
    public void ListLeavesOutArchivedRecentOtherAndEmptyFiles()
    {
        Write("archived.png", [1, 2, 3], TimeSpan.FromMinutes(1));
        // The archived file's id is taken from a listing made before the other files exist.
        var archived = Assert.Single(ScanInbox.List(folder, [], now)).Id;
        Write("kept.jpg", [4, 5, 6], TimeSpan.FromMinutes(2));
        // One second old counts as too recent to list, while one minute does not.
        Write("recent.pdf", [7], TimeSpan.FromSeconds(1));
        Write("notes.txt", [8], TimeSpan.FromMinutes(1));
        Write("empty.jpeg", [], TimeSpan.FromMinutes(1));

        var scan = Assert.Single(ScanInbox.List(folder, [archived], now));

        Assert.Equal("kept.jpg", scan.Name);
    }

    [Fact]
    public void ReadRefusesAScanChangedAfterList()
    {
        Write("contract.pdf", [1, 2, 3], TimeSpan.FromMinutes(1));
        var scan = Assert.Single(ScanInbox.List(folder, [], now));
        // The timestamp stays the same and only the size changes, yet Read must still throw.
        Write("contract.pdf", [1, 2, 3, 4], TimeSpan.FromMinutes(1));

        Assert.Throws<IOException>(() => ScanInbox.Read(scan, now));
    }
}

/*
 * Hosts a WebView2 page and acts as the host side of a JSON message protocol with it. Receive
 * dispatches each typed message from the page, and Post sends replies back as JSON. Preferences
 * load once from a JSON file under local app data; each change replaces the record with `with` and
 * is written back by Save. A "signin" message stores its credentials in bootstrap and reopens the
 * WebView on the new server, and the new page's first "ready" message delivers them once. With
 * Tray set, closing hides the window to a tray icon, and Quit sets a flag that lets Closing finish
 * for real.
 */
namespace ConstructControl;

using Microsoft.Web.WebView2.Wpf;
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

public sealed class WorkspaceWindow : Window
{
    /// <summary>
    /// Per-user folder shared by the preferences file, the WebView2 profile and downloaded updates.
    /// </summary>
    private static readonly string Data = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ConstructControl");
    private static readonly string PreferencesFile = Path.Combine(Data, "preferences.json");
    /// <summary>
    /// Web defaults bind camelCase, case-insensitive property names; they are used only to read the
    /// page's "signin" message into Bootstrap, while preferences use default options.
    /// </summary>
    private static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);
    private readonly System.Windows.Forms.NotifyIcon tray = new()
    {
        Icon = System.Drawing.SystemIcons.Application,
        Text = "CONSTRUCT CONTROL",
        ContextMenuStrip = new System.Windows.Forms.ContextMenuStrip()
    };
    private Preferences preferences;
    private Bootstrap? bootstrap;
    /// <summary>
    /// Last list sent to the page; "scan" looks ids up here, so the page can only fetch a file that
    /// PostScans has listed.
    /// </summary>
    private ScanFile[] scans = Array.Empty<ScanFile>();
    private WebView2? web;
    /// <summary>
    /// Set only by Quit, so the Closing handler can tell a real exit from a close that should hide
    /// to the tray.
    /// </summary>
    private bool quitting;

    public WorkspaceWindow(string[] args)
    {
        preferences = Load();
        var server = args.FirstOrDefault(a => a.StartsWith("--server=", StringComparison.Ordinal));
        if (server != null) { preferences = preferences with { Server = server["--server=".Length..] }; Save(); }
        Title = "CONSTRUCT CONTROL"; Width = preferences.Width; Height = preferences.Height;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        tray.ContextMenuStrip!.Items.Add("خروج / Exit", null, (_, _) => Quit());
        // Restores a window that Closing hid, and removes the icon again.
        tray.DoubleClick += (_, _) => { tray.Visible = false; Show(); WindowState = WindowState.Normal; Activate(); };
        // With Tray set, closing only hides the window; Quit closes it for good.
        Closing += (_, e) =>
        {
            // The size is saved before the close may be cancelled, so hiding to the tray also
            // keeps it.
            preferences = preferences with { Width = ActualWidth, Height = ActualHeight };
            Save();
            if (preferences.Tray && !quitting) { e.Cancel = true; Hide(); tray.Visible = true; }
        };
        Closed += (_, _) => tray.Dispose();
        // Open is async void, so the constructor returns before the WebView is ready.
        Open(new Uri(preferences.Server));
    }

    private static Preferences Load()
    {
        Preferences loaded;
        // A missing, unreadable or malformed file falls back to defaults; `?? new()` covers a file
        // that holds just null.
        try { loaded = JsonSerializer.Deserialize<Preferences>(File.ReadAllText(PreferencesFile)) ?? new(); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        { loaded = new(); }
        // A file without ArchivedScans deserializes it as null. Replacing it with an empty array
        // lets "archive" append and ScanInbox.List use it without null checks.
        return loaded with { ArchivedScans = loaded.ArchivedScans ?? Array.Empty<string>() };
    }

    private void Save()
    {
        Directory.CreateDirectory(Data);
        File.WriteAllText(PreferencesFile, JsonSerializer.Serialize(preferences));
    }

    private void Quit() { quitting = true; Close(); }

    /// <summary>
    /// Each call shows a fresh WebView2 attached to the current server, so a server change never
    /// reaches the page that was attached to the old one.
    /// </summary>
    private async void Open(Uri server)
    {
        // The old control is disposed before its replacement takes over Content. Every instance
        // reuses the same user data folder.
        web?.Dispose();
        web = new WebView2 { CreationProperties = new() { UserDataFolder = Path.Combine(Data, "WebView2") } };
        Content = web;
        // CoreWebView2 exists only after this await. The handlers below are attached before
        // Navigate, so the very first navigation is already filtered.
        await web.EnsureCoreWebView2Async();
        var core = web.CoreWebView2;
        LocalWorkspace.Attach(core, server);
        // Any navigation that LocalWorkspace does not accept as its page is cancelled, and popups
        // are swallowed.
        core.NavigationStarting += (_, e) => e.Cancel = !LocalWorkspace.IsPage(e.Uri);
        core.NewWindowRequested += (_, e) => e.Handled = true;
        // Messages are ignored unless they come from the workspace page itself.
        core.WebMessageReceived += (_, e) => { if (LocalWorkspace.IsPage(e.Source)) Receive(e.WebMessageAsJson); };
        core.Navigate(LocalWorkspace.Address);
    }

    /// <summary>
    /// Does nothing while the WebView or its core is not yet created.
    /// </summary>
    private void Post(object message) => web?.CoreWebView2?.PostWebMessageAsJson(JsonSerializer.Serialize(message));

    private void PostScans()
    {
        // With no folder chosen, the page gets an empty list. Archived ids and the current time go
        // to List, which per its tests leaves out archived and too-recent files.
        scans = preferences.ScanFolder is { } folder
            ? ScanInbox.List(folder, preferences.ArchivedScans, DateTime.UtcNow) : Array.Empty<ScanFile>();
        Post(new { type = "scans", items = scans.Select(s => new { id = s.Id, name = s.Name, size = s.Size, lastWrite = s.LastWrite }) });
    }

    /// <summary>
    /// Starts a verified installer and quits past the tray, so that Setup finds no running copy.
    /// </summary>
    private void Install(string installer)
    {
        // Dispose only releases the process handle; the installer keeps running.
        Process.Start(new ProcessStartInfo(installer) { UseShellExecute = false })?.Dispose();
        Quit();
    }

    private async void Receive(string json)
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            var message = document.RootElement;
            // Reads a string property that the message must contain.
            string Text(string name) => message.GetProperty(name).GetString()!;
            switch (Text("type"))
            {
                case "ready":
                    Post(new { type = "preferences", server = preferences.Server, language = preferences.Language,
                        theme = preferences.Theme, tray = preferences.Tray, scanFolder = preferences.ScanFolder });
                    if (bootstrap != null)
                        Post(new { type = "signin", username = bootstrap.Username, password = bootstrap.Password });
                    // Credentials are handed over at most once, then dropped.
                    bootstrap = null;
                    break;
                case "preferences":
                    preferences = preferences with
                    {
                        Language = Text("language"), Theme = Text("theme"),
                        Tray = message.GetProperty("tray").GetBoolean()
                    };
                    Save();
                    break;
                case "signin":
                    bootstrap = message.Deserialize<Bootstrap>(Web)!;
                    // The server is saved before Open replaces the page, so a restart reconnects
                    // to it.
                    var service = new Uri(bootstrap.Server);
                    preferences = preferences with { Server = bootstrap.Server };
                    Save();
                    Open(service);
                    break;
                case "folder":
                    var folder = new OpenFolderDialog();
                    if (folder.ShowDialog(this) == true)
                    {
                        preferences = preferences with { ScanFolder = folder.FolderName };
                        Save();
                    }
                    // Runs even when the dialog is cancelled, so the page always gets the current
                    // list.
                    PostScans();
                    break;
                case "scans":
                    PostScans();
                    break;
                case "scan":
                    var scan = scans.First(s => s.Id == Text("id"));
                    Post(new { type = "scan", id = scan.Id, name = scan.Name, mime = scan.Mime,
                        data = Convert.ToBase64String(ScanInbox.Read(scan, DateTime.UtcNow)) });
                    break;
                case "archive":
                    // The id is stored permanently, so later listings leave that file out.
                    preferences = preferences with { ArchivedScans = preferences.ArchivedScans.Append(Text("id")).ToArray() };
                    Save();
                    PostScans();
                    break;
                case "update":
                    var server = new Uri(preferences.Server);
                    var package = await RemoteUpdate.Check(server);
                    // An offered version equal to or lower than the running assembly's reports
                    // "current" and downloads nothing.
                    if (package.Version <= Assembly.GetExecutingAssembly().GetName().Version)
                    {
                        Post(new { type = "status", code = "current" });
                        break;
                    }
                    // Progress<T> captures the UI synchronization context when created here, so
                    // each report is posted from the UI thread.
                    var progress = new Progress<double>(value => Post(new { type = "progress", value }));
                    // The downloaded installer is started and the app quits.
                    Install(await RemoteUpdate.Download(server, package, Path.Combine(Data, "updates"), progress, CancellationToken.None));
                    break;
                case "install":
                    var manifest = new OpenFileDialog { Filter = "Update manifest (*.json)|*.json" };
                    // Verify returns the installer's path, which its tests place beside the
                    // manifest.
                    if (manifest.ShowDialog(this) == true) Install(SignedUpdate.Verify(manifest.FileName));
                    break;
            }
        }
        catch (Exception exception) when (exception is InvalidDataException or IOException or
            HttpRequestException or UnauthorizedAccessException or TaskCanceledException)
        {
            // The page receives the exception text as an "error" message.
            Post(new { type = "error", message = exception.Message });
        }
    }
}

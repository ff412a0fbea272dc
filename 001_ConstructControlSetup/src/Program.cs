/*
 * Installs the workspace from a borderless WPF setup window, showing Arabic or English text. Main
 * holds a named mutex so only one setup runs at a time, then opens SetupWindow. Render rebuilds
 * the layout every time the language changes, reusing the same controls. Install writes each
 * embedded installer into a fresh temp folder and checks its SHA-256 against an embedded JSON
 * manifest before running it. It installs the WebView2 runtime only when it is missing, runs the
 * engine silently, and then checks that the app is in the target folder. In silent mode the window
 * stays hidden and the process exit code reports success.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Text.Json;
using Microsoft.Win32;

namespace ConstructControl.Setup
{
    public static class Program
    {
        [STAThread]
        public static int Main(string[] args)
        {
            // With initiallyOwned true and created true, this process owns the mutex until Main
            // returns and the using releases it. The Local\ prefix limits the name to the current
            // session.
            using var instance = new Mutex(true, @"Local\ConstructControlModernSetup", out var created);
            // Only the first instance continues. A second one shows the message unless it was
            // started silently.
            if (!created)
            {
                if (!args.Contains("/S")) System.Windows.MessageBox.Show("المُثبّت مفتوح بالفعل / Setup is already open");
                return 16;
            }
            // The switches are matched exactly and case-sensitively, so "/s" does not turn on
            // silent mode. Run returns the code passed to Shutdown, which becomes the process exit
            // code.
            var application = new Application();
            return application.Run(new SetupWindow(args.Contains("/S"), args.Contains("--preview")));
        }
    }

    public sealed class SetupWindow : Window
    {
        /// <summary>
        /// Shared brushes: lime marks accents and the main button, ink is primary text, muted is
        /// secondary text.
        /// </summary>
        private readonly SolidColorBrush lime = Brush("#D8FF56");
        private readonly SolidColorBrush ink = Brush("#F4F2E9");
        private readonly SolidColorBrush muted = Brush("#A4ABAE");
        private readonly Grid root = new();
        private readonly StackPanel body = new();
        private readonly TextBlock status = new();
        private readonly TextBlock heading = new();
        private readonly TextBlock description = new();
        private readonly ProgressBar progress = new();
        private readonly Button primary = new();
        private readonly Button language = new();
        /// <summary>
        /// silent hides the window and installs on load. preview shows the UI but makes the install
        /// button do nothing.
        /// </summary>
        private readonly bool silent;
        private readonly bool preview;
        /// <summary>
        /// Chooses which string T returns. It starts as Arabic and can change only through
        /// OnLanguage.
        /// </summary>
        private bool arabic = true;
        /// <summary>
        /// Set for the whole of Install. It blocks re-entry, window closing and language switching.
        /// </summary>
        private bool installing;
        /// <summary>
        /// Becomes true only after the engine succeeds and the executable is found. It turns the
        /// main button into "Open" and locks the language.
        /// </summary>
        private bool installed;
        /// <summary>
        /// Temp folder for the current attempt. It is deleted in Install's finally block.
        /// </summary>
        private string? work;
        /// <summary>
        /// Per-user install folder under LocalApplicationData\Programs. Install checks it for the
        /// executable, and the Open button launches from it.
        /// </summary>
        private readonly string target = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Programs", "ConstructControl");

        /// <summary>
        /// Parses a "#RRGGBB" string through ColorConverter into a new brush.
        /// </summary>
        private static SolidColorBrush Brush(string value) => new((Color)ColorConverter.ConvertFromString(value));
        /// <summary>
        /// Resolves text when called, so already displayed text changes language only when Render
        /// or Install sets it again.
        /// </summary>
        private string T(string ar, string en) => arabic ? ar : en;
        public SetupWindow(bool silent, bool preview)
        {
            // MaxWidth and MaxHeight are fixed to the primary display's work area as it is at
            // construction time.
            this.silent = silent; this.preview = preview; Title = "CONSTRUCT CONTROL · Setup"; Width = 1080; Height = 720; MinWidth = 850; MinHeight = 580; MaxWidth = SystemParameters.WorkArea.Width; MaxHeight = SystemParameters.WorkArea.Height;
            WindowStartupLocation = WindowStartupLocation.CenterScreen; WindowStyle = WindowStyle.None; ResizeMode = ResizeMode.CanResize;
            Background = Brush("#111518"); Foreground = ink; FontFamily = new System.Windows.Media.FontFamily("Segoe UI");
            Content = new Border { BorderBrush = Brush("#343E43"), BorderThickness = new Thickness(1), Child = root };
            Render();
            // Cancels any close while an install runs, including the ✕ button, and explains why in
            // the status line.
            Closing += (_, e) => { if (installing) { e.Cancel = true; status.Text = T("يجري التثبيت. انتظر حتى اكتماله.", "Installation is in progress. Please wait."); } };
            Loaded += async (_, _) =>
            {
                // Silent mode never shows the window. The process ends with 0 if the install
                // finished, otherwise 1.
                if (silent) { Hide(); await Install(); Application.Current.Shutdown(installed ? 0 : 1); }
            };
        }
        /// <summary>
        /// Rebuilds the whole layout from scratch and can be called repeatedly. The same field
        /// controls move into new containers, and the texts come back in the current language.
        /// </summary>
        private void Render()
        {
            // A WPF element can have only one logical parent. Reused controls must leave their old
            // container first, or adding them below would throw.
            foreach (var child in new FrameworkElement[] { body, language, heading, description, progress, status, primary })
            {
                if (child.Parent is Panel owner) owner.Children.Remove(child);
                else if (child.Parent is ContentControl control) control.Content = null;
            }
            // Resets the grid to three rows (52 px title bar, content, 52 px footer) and two star
            // columns.
            root.Children.Clear(); root.RowDefinitions.Clear(); root.ColumnDefinitions.Clear();
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(52) });
            root.RowDefinitions.Add(new RowDefinition());
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(52) });
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(44, GridUnitType.Star) });
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(56, GridUnitType.Star) });

            var top = new DockPanel { Margin = new Thickness(22, 0, 12, 0), LastChildFill = true };
            Grid.SetColumnSpan(top, 2); root.Children.Add(top);
            // The window has no system title bar, so dragging the top strip moves it.
            top.MouseLeftButtonDown += (_, e) => { if (e.ChangedButton == System.Windows.Input.MouseButton.Left) DragMove(); };
            var close = new Button { Content = "✕", Width = 40, Height = 32, Background = Brush("#20292E"), Foreground = ink, BorderThickness = new Thickness(0) };
            close.Click += (_, _) => Close(); DockPanel.SetDock(close, Dock.Right); top.Children.Add(close);
            // The button shows the other language's name, the one a click switches to.
            language.Content = arabic ? "English" : "العربية"; language.Width = 85; language.Height = 32; language.Margin = new Thickness(10, 0, 10, 0);
            language.Background = Brush("#20292E"); language.Foreground = ink; language.BorderThickness = new Thickness(0);
            // Removing the handler before adding it keeps one subscription, so repeated Render
            // calls don't toggle the language twice per click.
            language.Click -= OnLanguage; language.Click += OnLanguage; DockPanel.SetDock(language, Dock.Right); top.Children.Add(language);
            top.Children.Add(new TextBlock { Text = "CONSTRUCT CONTROL  /  WINDOWS", Foreground = muted, VerticalAlignment = VerticalAlignment.Center, FontSize = 12 });

            var left = new Grid { Margin = new Thickness(38, 22, 22, 28) }; Grid.SetRow(left, 1); root.Children.Add(left);
            left.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); left.RowDefinitions.Add(new RowDefinition()); left.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var copy = new StackPanel(); left.Children.Add(copy);
            copy.Children.Add(new TextBlock { Text = "CONSTRUCT\nCONTROL", Foreground = lime, FontSize = 33, FontWeight = FontWeights.Bold, LineHeight = 36 });
            copy.Children.Add(new TextBlock { Text = T("مركز عملياتك. أينما كنت.", "Your operations. Wherever you are."), Foreground = ink, FontSize = 22, Margin = new Thickness(0,25,0,8), TextWrapping = TextWrapping.Wrap });
            copy.Children.Add(new TextBlock { Text = T("المشاريع، الفرق والتكاليف\nفي مساحة عمل واحدة.", "Projects, people and costs.\nOne connected workspace."), Foreground = muted, FontSize = 16, TextWrapping = TextWrapping.Wrap });
            // The Viewbox scales the fixed 360×270 canvas uniformly to fit whatever height the
            // middle row gets.
            var scalable = new Viewbox { Margin = new Thickness(0,20,0,20), Stretch = Stretch.Uniform };
            Grid.SetRow(scalable, 1); left.Children.Add(scalable);
            var illustration = new Canvas { Width = 360, Height = 270 };
            scalable.Child = illustration;
            var mark = new System.Windows.Shapes.Path { Data = System.Windows.Media.Geometry.Parse("M60,100 L180,35 L300,100 L180,165 Z M60,100 L60,170 L180,235 L300,170 L300,100 M180,165 L180,235 M90,85 L210,150 M120,70 L240,135 M150,55 L270,120 M30,188 L180,270 L330,188"), Stroke = lime, StrokeThickness = 1.7, Opacity = .65 };
            illustration.Children.Add(mark);
            var footer = new Border { BorderBrush = Brush("#344326"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12), Padding = new Thickness(14), Background = Brush("#1B241B") };
            Grid.SetRow(footer, 2); left.Children.Add(footer);
            footer.Child = new TextBlock { Text = T("●  نظام مركزي موحّد\nWindows · Android · iPhone · Web","●  One central workspace\nWindows · Android · iPhone · Web"), Foreground = lime, FontSize = 13, LineHeight = 24 };
            var panel = new Border { Background = Brush("#1A2024"), CornerRadius = new CornerRadius(24), Padding = new Thickness(36), Margin = new Thickness(14,22,34,28) };
            Grid.SetColumn(panel, 1); Grid.SetRow(panel, 1); root.Children.Add(panel);
            var grid = new Grid(); panel.Child = grid; grid.RowDefinitions.Add(new RowDefinition()); grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // Right-to-left layout for Arabic. The version label and the install path below are
            // forced back to left-to-right.
            body.Children.Clear(); body.FlowDirection= arabic ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
            grid.Children.Add(new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
            body.Children.Add(new TextBlock { Text = "DESKTOP WORKSPACE  /  0.6.9", Foreground = lime, FontSize = 11, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0,0,0,24), FlowDirection = FlowDirection.LeftToRight });
            heading.Text = T("جاهز لبدء العمل؟", "Ready to get to work?"); heading.FontSize = 29; heading.FontWeight = FontWeights.SemiBold; heading.TextWrapping = TextWrapping.Wrap;
            body.Children.Add(heading);
            description.Text = T("ثبّت مركز الإدارة على جهازك، ثم ادخل بحسابك أو رمز الدخول الذي يصدره المدير.",
                "Install your management workspace, then sign in with your account or an access code from your administrator.");
            description.Foreground = muted; description.FontSize = 15; description.TextWrapping = TextWrapping.Wrap; description.LineHeight = 27; description.Margin = new Thickness(0,16,0,24);
            body.Children.Add(description);
            foreach (string item in new[] { T("01  اتصال بخادمك على الإنترنت", "01  Connected to your online server"), T("02  تحديثات موثّقة من داخل البرنامج", "02  Verified updates inside the app"), T("03  عربي وإنجليزي · فاتح وداكن", "03  Arabic & English · Light & dark") })
                body.Children.Add(new TextBlock { Text = item, Foreground = ink, FontSize = 14, Margin = new Thickness(0,0,0,16), TextWrapping = TextWrapping.Wrap });
            body.Children.Add(new TextBlock { Text = T("مكان التثبيت", "Installation folder"), Foreground = muted, FontSize = 11, Margin = new Thickness(0,10,0,8) });
            body.Children.Add(new TextBlock { Text = target, Foreground = muted, FontSize = 11, FlowDirection = FlowDirection.LeftToRight, TextWrapping = TextWrapping.Wrap });

            var action = new StackPanel(); Grid.SetRow(action, 1); grid.Children.Add(action);
            // Progress stays collapsed until Install makes it visible.
            progress.Height = 7; progress.Margin = new Thickness(0,20,0,14); progress.Foreground=lime; progress.Background=Brush("#30393E"); progress.Visibility=Visibility.Collapsed; action.Children.Add(progress);
            status.FontSize = 13; status.Foreground = muted; status.TextWrapping = TextWrapping.Wrap; status.Margin = new Thickness(0,8,0,14); status.FlowDirection=body.FlowDirection;
            action.Children.Add(status);
            primary.Content = T("تثبيت البرنامج  ←", "Install workspace  →"); primary.Background=lime; primary.Foreground=Brush("#111518");
            primary.BorderThickness=new Thickness(0); primary.Padding=new Thickness(18); primary.FontSize=17; primary.FontWeight=FontWeights.SemiBold; primary.Cursor=System.Windows.Input.Cursors.Hand;
            // The same de-duplication as the language button, because primary is reused across
            // renders.
            primary.Click -= ClickPrimary; primary.Click += ClickPrimary; action.Children.Add(primary);

            var support = new TextBlock { Text = "EXAMPLE VENDOR  ·  support@vendor.example", Foreground = muted, FontSize = 11, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetRow(support, 2); Grid.SetColumnSpan(support, 2); root.Children.Add(support);
        }
        /// <summary>
        /// The language is frozen during and after installation, so the finished-state texts set by
        /// Install are not overwritten by Render.
        /// </summary>
        private void OnLanguage(object sender, RoutedEventArgs e) { if (installing || installed) return; arabic = !arabic; Render(); }
        /// <summary>
        /// One button serves two states. After a successful install it launches the app with a
        /// server argument and closes setup, since Closing no longer cancels. Before that it
        /// installs, unless in preview.
        /// </summary>
        private async void ClickPrimary(object sender, RoutedEventArgs e)
        {
            if (installed) { Process.Start(new ProcessStartInfo(Path.Combine(target, "ConstructControl.exe")) { UseShellExecute = false, Arguments = "--server=https://vendor.example/construct/" }); Close(); }
            else if (!preview) await Install();
        }
        /// <summary>
        /// Looks for the WebView2 runtime by probing both user and machine hives in both the 32-bit
        /// and 64-bit registry views.
        /// </summary>
        private static bool HasWebView()
        {
            foreach (var hive in new[] { RegistryHive.CurrentUser, RegistryHive.LocalMachine })
                foreach (var view in new[] { RegistryView.Registry32, RegistryView.Registry64 })
                {
                    using var root = RegistryKey.OpenBaseKey(hive, view);
                    using var key = root.OpenSubKey(@"SOFTWARE\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}");
                    if (Version.TryParse(key?.GetValue("pv") as string, out var v) && v.Major > 0) return true;
                }
            return false;
        }
        /// <summary>
        /// Writes an embedded resource into the work folder under name, then reads it back and
        /// compares its SHA-256 with the manifest entry whose key is that same name.
        /// </summary>
        private async Task<string> Extract(string resource, string name, JsonElement hashes)
        {
            var file = Path.Combine(work!, name);
            // CreateNew fails if the file already exists. Both streams are closed at the end of
            // this block, so the hash reads the complete file.
            await using (var src = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource) ?? throw new IOException("Missing installer resource"))
            await using (var dst = new FileStream(file, FileMode.CreateNew, FileAccess.Write, FileShare.None)) await src.CopyToAsync(dst);
            using var stream = File.OpenRead(file);
            // Hex output is uppercase, so the comparison ignores case to accept either form in the
            // manifest.
            if (!Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream)).Equals(hashes.GetProperty(name).GetString(), StringComparison.OrdinalIgnoreCase))
                throw new IOException("Installer integrity check failed");
            return file;
        }
        /// <summary>
        /// Starts the executable directly without the shell and waits asynchronously, so the UI
        /// keeps responding. The caller interprets the exit code.
        /// </summary>
        private static async Task<int> Run(string executable, string args)
        {
            var info = new ProcessStartInfo(executable, args) { UseShellExecute = false };
            using var p = Process.Start(info) ?? throw new IOException("Could not start installer");
            await p.WaitForExitAsync();
            return p.ExitCode;
        }
        /// <summary>
        /// Runs the whole install once per call and leaves the window in either a finished or a
        /// retry state.
        /// </summary>
        private async Task Install()
        {
            // Ignores a second call, for example a click that arrives during an install already
            // started by silent load.
            if (installing) return;
            installing = true; primary.IsEnabled = false; language.IsEnabled = false; progress.Visibility = Visibility.Visible; progress.IsIndeterminate = true;
            try
            {
                // Checks that need no files run first, before anything is extracted.
                if (!Environment.Is64BitOperatingSystem) throw new IOException("64-bit Windows is required");
                // The check matches the process name without ".exe".
                if (Process.GetProcessesByName("ConstructControl").Length > 0) throw new IOException("Close CONSTRUCT CONTROL before installing");
                // A new GUID-named folder per attempt, so a retry never collides with CreateNew
                // files from an earlier one.
                work = Path.Combine(Path.GetTempPath(), "ConstructControlSetup-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(work);
                using var resource = Assembly.GetExecutingAssembly().GetManifestResourceStream("Setup.Manifest")!;
                // The manifest maps file names such as "engine.exe" to hex SHA-256 strings. A JSON
                // parse failure lands in the catch below.
                using var hashes = await JsonDocument.ParseAsync(resource);
                status.Text = T("جارٍ فحص ملفات التثبيت…","Verifying installer files…");
                // The engine is extracted and verified before WebView2 is handled, so a bad engine
                // payload stops setup before anything is installed.
                var engine = await Extract("Setup.Engine", "engine.exe", hashes.RootElement);
                if (!HasWebView())
                {
                    status.Text = T("جارٍ تجهيز مكوّن Microsoft WebView2. يتطلب الإنترنت…", "Setting up Microsoft WebView2. Internet is required…");
                    var web = await Extract("Setup.WebView", "webview.exe", hashes.RootElement);
                    // Both the exit code and a fresh registry check must succeed before setup
                    // continues.
                    if (await Run(web, "/silent /install") != 0 || !HasWebView()) throw new IOException("WebView2 installation failed. Check your internet connection and retry");
                }
                status.Text = T("جارٍ تثبيت البرنامج. تبقى بياناتك محفوظة…", "Installing workspace. Your data is preserved…");
                // A non-zero engine exit code is shown in the message, for example "Setup stopped
                // (2)".
                int exit = await Run(engine, "/S");
                if (exit != 0) throw new IOException("Setup stopped (" + exit + "). Previous installation preserved");
                // A zero exit code is not enough; the executable must also exist in target.
                if (!File.Exists(Path.Combine(target, "ConstructControl.exe"))) throw new IOException("Installed application was not found");
                // ProgressBar's default Maximum is 100, so this fills the bar.
                installed = true; progress.IsIndeterminate = false; progress.Value = 100; heading.Text = T("مساحة عملك جاهزة", "Your workspace is ready");
                description.Text = T("تم التثبيت بنجاح. افتح البرنامج للدخول إلى النظام المتصل بخادمك.", "Installation complete. Open the app to sign in to your connected workspace.");
                status.Text = T("✓  اكتمل التثبيت والتحقق", "✓  Installation verified"); primary.Content = T("فتح CONSTRUCT CONTROL  ←", "Open CONSTRUCT CONTROL  →");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or Win32Exception or JsonException)
            {
                // Exception messages are English and are appended after the localized prefix. Only
                // the filtered exception types are caught here; others propagate.
                status.Text = T("تعذّر إكمال التثبيت. ", "Installation could not finish. ") + ex.Message;
                progress.IsIndeterminate = false; primary.Content = T("إعادة المحاولة", "Try again");
            }
            finally
            {
                // After success the language button stays disabled, matching the guard in
                // OnLanguage.
                installing = false; primary.IsEnabled = true; language.IsEnabled = !installed;
                // DirectoryNotFoundException is an IOException, so a folder already removed on an
                // earlier attempt is also ignored.
                if (work != null) try { Directory.Delete(work, true); } catch (IOException) { }
            }
        }
    }
}

/*
 * Sets up the desktop app: it logs crashes, removes old working files, starts the optional native
 * core and opens the main window. It then gathers files to open and license activation requests,
 * and hands them to that window. Requests come from the command line, the Windows activation data
 * and stash files under LocalAppData. Each stash file is read once, deleted, and used only if it
 * was written in the last 30 seconds. A file stashed by the Stash methods is picked up by the next
 * launch or the next redirected activation, and activations redirected from another instance go
 * through the same drain on the window's dispatcher. Activation links carry a key and an email in
 * their query, and those values are redacted before anything is written to the activation log.
 */
using System;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.Windows.AppLifecycle;
using BriroLia.NativeCore;
using Windows.ApplicationModel.Activation;

namespace BriroLia;

public partial class App : Application
{
    /// <summary>
    /// FindOpenableFile lowercases each extension before looking it up here, so every entry must be
    /// written in lowercase with its leading dot.
    /// </summary>
    private static readonly string[] OpenableExtensions = { ".brirolia", ".stixtpl", ".fenralin", ".stixlib", ".json" };

    private Window? _window;
    public MainWindow? MainWindow { get; private set; }
    public AppState State { get; } = new();

    public App()
    {
        AppDomain.CurrentDomain.UnhandledException += (_, e) => LogCrash(e.ExceptionObject);
        TaskScheduler.UnobservedTaskException += (_, e) => LogCrash(e.Exception);
        // Marking XAML-level exceptions as handled keeps the app running after they are logged,
        // while the AppDomain and unobserved-task handlers above only record the error.
        UnhandledException += (_, e) =>
        {
            LogCrash(e.Exception);
            e.Handled = true;
        };
        InitializeComponent();
    }

    protected override void OnLaunched(Microsoft.UI.Xaml.LaunchActivatedEventArgs args)
    {
        try
        {
            // Remove working-file caches untouched for a month.
            CleanupOrphanedWorkingFiles();

            // Native core is optional; a missing DLL is ignored.
            try { Core.TryInitialize(); } catch (DllNotFoundException) { }
            // This call is outside the DllNotFoundException guard, so any exception it throws
            // reaches the outer catch, which logs it and rethrows it.
            TracerCore.InitBackgroundModel(null);

            var window = new MainWindow();
            MainWindow = window;
            _window = window;
            _window.Activate();

            // A file dragged onto our icon, opened from a Start search, or passed
            // at launch resolves to a path. Queue it with any stashed requests,
            // then hand the queue to the window's startup load.
            List<string> startOpens = DrainPendingOpens();
            List<LicenseActivationRequest> startActivations = DrainPendingLicenseActivations();
            // The raw launch argument is the last fallback for a path and is used only when it
            // does not parse as an activation link. It is not checked against the openable
            // extensions or for existence.
            string? direct = args.Arguments?.Trim().Trim('"');
            // Only one path is taken from this launch, in order of precedence: a matching
            // command-line argument, then file or launch activation data, then the raw argument.
            string? fromArgs = FindOpenableFile(Environment.GetCommandLineArgs())
                ?? PathFromActivation(AppInstance.GetCurrent().GetActivatedEventArgs())
                ?? (LicenseActivationFromText(direct) is null ? direct : null);
            if (!string.IsNullOrWhiteSpace(fromArgs)) startOpens.Add(fromArgs);

            // Activation links are looked for in the same order: command line, then protocol or
            // launch activation data, then the raw arguments.
            LicenseActivationRequest? activation = FindLicenseActivation(Environment.GetCommandLineArgs())
                ?? LicenseActivationFromActivation(AppInstance.GetCurrent().GetActivatedEventArgs())
                ?? LicenseActivationFromText(args.Arguments);
            if (activation is not null) startActivations.Add(activation);

            // The command line may hold an activation link, so LogActivation redacts key and email
            // values before writing.
            LogActivation($"OnLaunched cmdline=[{string.Join(" | ", Environment.GetCommandLineArgs())}] " +
                          $"resolved=[{string.Join(" | ", startOpens.Distinct())}] activations={startActivations.Count}");

            // Distinct uses ordinary case-sensitive string equality, so the same path arriving
            // from a stash and from the arguments is opened once. The same path in different
            // letter case is opened twice.
            window.BeginStartupLoad(startOpens.Distinct().ToList());
            // License requests are handed over after the startup load has been started, in the
            // order they were collected: stashed requests first, then this launch's own.
            foreach (var request in startActivations)
                window.HandleLicenseActivation(request.Key, request.Email);
        }
        catch (Exception ex)
        {
            LogCrash(ex);
            // The exception is rethrown after logging, so a failed launch still fails.
            throw;
        }
    }

    /// <summary>An activation was redirected while the app was already running.</summary>
    public void HandleRedirectedActivation(AppActivationArguments args)
    {
        // Without a window nothing is done here, and the redirected request is dropped.
        var window = MainWindow;
        if (window is null) return;
        // The work is queued on the window's dispatcher so that all window calls run on its UI
        // thread.
        window.DispatcherQueue.TryEnqueue(() =>
        {
            window.Activate();
            // Requests stashed by other launches are drained on every redirect, together with the
            // redirected arguments themselves.
            List<string> opens = DrainPendingOpens();
            List<LicenseActivationRequest> activations = DrainPendingLicenseActivations();
            string? path = PathFromActivation(args);
            if (path is not null) opens.Add(path);
            LicenseActivationRequest? activation = LicenseActivationFromActivation(args);
            if (activation is not null) activations.Add(activation);

            LogActivation($"Redirected kind={args.Kind} resolved=[{string.Join(" | ", opens.Distinct())}] activations={activations.Count}");
            foreach (var opened in opens.Distinct())
                _ = window.ActivateFromCommandLineAsync(opened);
            foreach (var request in activations)
                window.HandleLicenseActivation(request.Key, request.Email);
        });
    }

    /// <summary>
    /// Returns the first argument whose extension is listed and whose file exists. For example, a
    /// quoted path ending in .BRIROLIA is unquoted, its extension is lowercased to .brirolia, and
    /// it is returned if the file is on disk. The executable's own path in the first argument never
    /// matches.
    /// </summary>
    internal static string? FindOpenableFile(IEnumerable<string> args)
    {
        foreach (var arg in args)
        {
            var candidate = arg?.Trim().Trim('"');
            if (string.IsNullOrWhiteSpace(candidate)) continue;
            // The extension is lowercased before matching, so ".BRIROLIA" is accepted. The file
            // must also exist on disk.
            if (OpenableExtensions.Contains(Path.GetExtension(candidate).ToLowerInvariant())
                && File.Exists(candidate))
                return candidate;
        }
        return null;
    }

    /// <summary>
    /// Returns the argument text itself, unquoted, rather than the parsed request, so a caller can
    /// pass it on unchanged.
    /// </summary>
    internal static string? FindLicenseActivationUrl(IEnumerable<string> args)
    {
        foreach (var arg in args)
        {
            var candidate = arg?.Trim().Trim('"');
            if (!string.IsNullOrWhiteSpace(candidate) && LicenseActivationFromText(candidate) is not null)
                return candidate;
        }
        return null;
    }

    private static LicenseActivationRequest? FindLicenseActivation(IEnumerable<string> args)
    {
        // The winning argument is parsed a second time here to build the request.
        string? uri = FindLicenseActivationUrl(args);
        return uri is null ? null : LicenseActivationFromText(uri);
    }

    internal static string PendingOpenDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BriroLia", "pending-open");

    internal static void StashPendingOpen(string path)
    {
        try
        {
            Directory.CreateDirectory(PendingOpenDir);
            // A file is a durable one-shot slot; the 30s max-age check owns expiry.
            AtomicFile.WriteAllText(Path.Combine(PendingOpenDir, Guid.NewGuid().ToString("N") + ".txt"), path);
        }
        catch { }
    }

    internal static string PendingActivationDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "BriroLia",
        "pending-activation");

    internal static void StashPendingLicenseActivation(string url)
    {
        try
        {
            Directory.CreateDirectory(PendingActivationDir);
            // Activation URLs are stashed the same way as paths but in their own folder, and are
            // drained separately.
            AtomicFile.WriteAllText(Path.Combine(PendingActivationDir, Guid.NewGuid().ToString("N") + ".txt"), url);
        }
        catch { }
    }

    private static List<string> DrainPendingOpens()
    {
        var paths = new List<string>();
        try
        {
            if (!Directory.Exists(PendingOpenDir)) return paths;
            // Every .txt stash is deleted after it is looked at, whether it was accepted or not,
            // so none is read twice.
            foreach (var stash in Directory.EnumerateFiles(PendingOpenDir, "*.txt"))
            {
                try
                {
                    // Freshness is measured from the file's last write time. For example, a stash
                    // written 45 seconds ago gives 45 < 30, which is false, so it is dropped but
                    // still deleted.
                    bool fresh = (DateTime.UtcNow - File.GetLastWriteTimeUtc(stash)).TotalSeconds < 30;
                    string path = File.ReadAllText(stash).Trim();
                    // A stray or stale activation must never hijack the document.
                    if (fresh && !string.IsNullOrWhiteSpace(path) && File.Exists(path))
                        paths.Add(path);
                }
                catch { }
                // The delete sits outside the read's try block, so an unreadable stash is still
                // removed.
                try { File.Delete(stash); } catch { }
            }
        }
        catch { }
        return paths;
    }

    private static List<LicenseActivationRequest> DrainPendingLicenseActivations()
    {
        var requests = new List<LicenseActivationRequest>();
        try
        {
            if (!Directory.Exists(PendingActivationDir)) return requests;
            foreach (var stash in Directory.EnumerateFiles(PendingActivationDir, "*.txt"))
            {
                try
                {
                    bool fresh = (DateTime.UtcNow - File.GetLastWriteTimeUtc(stash)).TotalSeconds < 30;
                    string uri = File.ReadAllText(stash).Trim();
                    LicenseActivationRequest? request = LicenseActivationFromText(uri);
                    // A stale stash, or one whose text is not a valid activation link, is
                    // discarded and then deleted below.
                    if (fresh && request is not null) requests.Add(request);
                }
                catch { }
                try { File.Delete(stash); } catch { }
            }
        }
        catch { }
        return requests;
    }

    private static string? PathFromActivation(AppActivationArguments args)
    {
        // Only the first file of a multi-file activation is used.
        if (args.Kind == ExtendedActivationKind.File
            && args.Data is IFileActivatedEventArgs files
            && files.Files.Count > 0)
            return files.Files[0].Path;
        // A file given on the command line of a packaged launch arrives through
        // the launch event rather than through the file-activation data.
        if (args.Kind == ExtendedActivationKind.Launch
            && args.Data is ILaunchActivatedEventArgs launch)
            return FindOpenableFile(SplitCommandLine(launch.Arguments));
        return null;
    }

    private static LicenseActivationRequest? LicenseActivationFromActivation(AppActivationArguments args)
    {
        // A protocol activation passes its whole URI to the link parser. A launch activation has
        // its arguments split and scanned like a command line.
        if (args.Kind == ExtendedActivationKind.Protocol
            && args.Data is IProtocolActivatedEventArgs protocol)
            return LicenseActivationFromText(protocol.Uri.ToString());
        if (args.Kind == ExtendedActivationKind.Launch
            && args.Data is ILaunchActivatedEventArgs launch)
            return FindLicenseActivation(SplitCommandLine(launch.Arguments));
        return null;
    }

    internal sealed record LicenseActivationRequest(string Key, string Email);

    private static LicenseActivationRequest? LicenseActivationFromText(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        value = value.Trim().Trim('"');
        if (!Uri.TryCreate(value, UriKind.Absolute, out Uri? uri)) return null;
        if (!uri.Scheme.Equals("brirolia", StringComparison.OrdinalIgnoreCase)) return null;
        // With the "//" form the authority is the host. With a form that has no host, the path
        // trimmed of slashes stands in for it, so both spellings can name activate.
        string authority = string.IsNullOrWhiteSpace(uri.Host) ? uri.AbsolutePath.Trim('/') : uri.Host;
        if (!authority.Equals("activate", StringComparison.OrdinalIgnoreCase)) return null;
        string? key = null;
        string? email = null;
        // Query pairs without an '=' are skipped, names match case-insensitively, and when a name
        // repeats, the last value wins.
        foreach (string pair in uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            string[] parts = pair.Split('=', 2);
            if (parts.Length != 2) continue;
            string name = QueryDecode(parts[0]);
            string parameter = QueryDecode(parts[1]);
            if (name.Equals("key", StringComparison.OrdinalIgnoreCase)) key = parameter;
            if (name.Equals("email", StringComparison.OrdinalIgnoreCase)) email = parameter;
        }
        // A request is made only when both key and email are present and not blank.
        return string.IsNullOrWhiteSpace(key) || string.IsNullOrWhiteSpace(email)
            ? null
            : new LicenseActivationRequest(key, email);
    }

    private static string QueryDecode(string value) =>
        Uri.UnescapeDataString(value.Replace("+", " "));

    /// <summary>Splits a Windows command line into its arguments.</summary>
    private static IEnumerable<string> SplitCommandLine(string? commandLine)
    {
        // Quotes toggle quoting and are dropped, and only unquoted spaces split arguments. Runs of
        // spaces yield no empty arguments, and tabs and backslash escapes get no special handling.
        // For example, "C:\My Files\a.stixlib" -x gives two arguments.
        if (string.IsNullOrWhiteSpace(commandLine)) yield break;
        var current = new System.Text.StringBuilder();
        bool inQuotes = false;
        foreach (char ch in commandLine)
        {
            if (ch == '"') { inQuotes = !inQuotes; continue; }
            if (ch == ' ' && !inQuotes)
            {
                if (current.Length > 0) { yield return current.ToString(); current.Clear(); }
                continue;
            }
            current.Append(ch);
        }
        if (current.Length > 0) yield return current.ToString();
    }

    /// <summary>
    /// Export `.brirolia` packages and import copies are generated under
    /// LocalAppData, so every materialization of a package accumulates there.
    /// Sweep files untouched for a month at startup.
    /// </summary>
    private static void CleanupOrphanedWorkingFiles()
    {
        try
        {
            string local = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BriroLia");
            // Files whose last write is more than 30 days before now, in UTC, are deleted. The
            // folders themselves are kept, even when they become empty.
            DateTime cutoff = DateTime.UtcNow.AddDays(-30);

            foreach (string name in new[] { "StickerPackages", "BackgroundRemoved", "Processed", "SessionAssets", "ImportedAssets" })
            {
                string folder = Path.Combine(local, name);
                if (!Directory.Exists(folder)) continue;
                // The search is recursive, so nested package folders are swept too.
                foreach (string file in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories))
                {
                    try
                    {
                        // A file that is locked or cannot be deleted is skipped without stopping
                        // the sweep.
                        if (File.GetLastWriteTimeUtc(file) < cutoff) File.Delete(file);
                    }
                    catch { }
                }
            }
        }
        catch { }
    }

    private static void LogActivation(string message)
    {
        try
        {
            string dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BriroLia");
            Directory.CreateDirectory(dir);
            // Each entry is one line: the local timestamp, two spaces, then the redacted message.
            string line = DateTimeOffset.Now.ToString() + "  " + RedactActivationMessage(message);
            File.AppendAllText(Path.Combine(dir, "brirolia-activation.log"), line + Environment.NewLine);
        }
        catch { }
    }

    /// <summary>Redacts license keys and e-mail addresses before the message is logged.</summary>
    private static string RedactActivationMessage(string message)
    {
        string redacted = message;
        // Keys are redacted first, then email values, each in its own full pass over the text.
        foreach (string parameter in new[] { "key", "email" })
            redacted = RedactQueryValue(redacted, parameter);
        return redacted;
    }

    /// <summary>
    /// Replaces the value after every case-insensitive "name=" up to the next '&amp;', space, '|'
    /// or ']', or up to the end of the text. For example, "?key=AB12&amp;x=1" becomes
    /// "?key=[redacted]&amp;x=1".
    /// </summary>
    private static string RedactQueryValue(string text, string name)
    {
        string marker = name + "=";
        int index = text.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
        while (index >= 0)
        {
            int start = index + marker.Length;
            int end = text.IndexOfAny(['&', ' ', '|', ']'], start);
            if (end < 0) end = text.Length;
            text = text[..start] + "[redacted]" + text[end..];
            // The search resumes after the inserted placeholder, so the loop cannot match its own
            // output and always ends.
            index = text.IndexOf(marker, start + "[redacted]".Length, StringComparison.OrdinalIgnoreCase);
        }
        return text;
    }

    /// <summary>
    /// Appends a UTF-8 entry made of a timestamp, the error's string form and a blank line. All
    /// failures are swallowed, so logging from a crash handler cannot throw again.
    /// </summary>
    private static void LogCrash(object? error)
    {
        try
        {
            string dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "BriroLia");
            Directory.CreateDirectory(dir);
            File.AppendAllText(
                Path.Combine(dir, "brirolia-crash.log"),
                DateTimeOffset.Now + Environment.NewLine + error + Environment.NewLine + Environment.NewLine,
                System.Text.Encoding.UTF8);
        }
        catch { }
    }
}

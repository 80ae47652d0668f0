/*
 * Holds the bindable state of print queue jobs. JobLogEvent is one timestamped, tagged log line
 * with display text and a color. PrintQueueItem carries a job's payload, status, phase, progress
 * and log. Setters go through Set, which raises PropertyChanged only on a real change; the setter
 * then raises notifications for every derived property that reads the changed value. The thumbnail
 * is read from a file keyed by the job Id, and nothing watches that file, so its bindings refresh
 * only when NotifyThumbnailChanged is called.
 */
using System;
using System.Collections.Generic;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using BriroLia.Device;

namespace BriroLia;

public sealed class JobLogEvent
{
    public DateTime Timestamp { get; init; } = DateTime.Now;
    public string Tag { get; init; } = "info";
    public string Message { get; init; } = "";

    public string TimeText => Timestamp.ToString("HH:mm:ss");
    /// <summary>
    /// Tags are matched exactly and case-sensitively, so any tag other than ok, warn or error,
    /// including info, gets "[..]".
    /// </summary>
    public string TagLabel => Tag switch
    {
        "ok" => "[OK]",
        "warn" => "[!!]",
        "error" => "[XX]",
        _ => "[..]"
    };

    /// <summary>
    /// A new brush is built on each read, and an unknown tag gets the same color as info.
    /// </summary>
    public SolidColorBrush TagBrush => new((Tag switch
    {
        "ok" => Windows.UI.Color.FromArgb(0xFF, 0x00, 0xE5, 0xFF),
        "warn" => Windows.UI.Color.FromArgb(0xFF, 0xFF, 0x9F, 0x0A),
        "error" => Windows.UI.Color.FromArgb(0xFF, 0xFF, 0x00, 0x40),
        _ => Windows.UI.Color.FromArgb(0xFF, 0xF6, 0x00, 0xC3)
    }));

    /// <summary>
    /// A warn entry gives a local timestamp with milliseconds, then "[!!] ACTION REQUIRED: ...".
    /// </summary>
    public string ExportLine => $"{Timestamp:yyyy-MM-dd'T'HH:mm:ss.fff} {TagLabel} {Message}";

    /// <summary>
    /// Only ordinal, case-sensitive prefixes are checked. "ERROR: x" gives error, "Error: x" gives
    /// info, and null gives info. This never returns "ok", so ok tags come only through the
    /// two-argument AppendLog.
    /// </summary>
    public static string Classify(string message)
    {
        var m = message ?? "";
        if (m.StartsWith("ERROR", StringComparison.Ordinal)) return "error";
        if (m.StartsWith("ACTION REQUIRED", StringComparison.Ordinal)) return "warn";
        return "info";
    }
}

public sealed class PrintQueueItem : INotifyPropertyChanged
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public DateTime CreatedAt { get; init; } = DateTime.Now;
    internal PrintTarget Target { get; }
    public int Copies { get; }
    public string DocumentName { get; }
    public int StickerCount { get; }
    public Microsoft.UI.Xaml.Media.ImageSource Thumbnail
    {
        get
        {
            // Each read loads a new BitmapImage from disk and returns null when no thumbnail file
            // exists for this Id.
            var path = PrintQueueStore.ThumbnailPath(Id);
            if (!System.IO.File.Exists(path)) return null;
            return new Microsoft.UI.Xaml.Media.Imaging.BitmapImage(new Uri(path));
        }
    }
    public Microsoft.UI.Xaml.Visibility ThumbnailVisibility =>
        System.IO.File.Exists(PrintQueueStore.ThumbnailPath(Id))
            ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
    public void NotifyThumbnailChanged()
    {
        Notify(nameof(Thumbnail));
        Notify(nameof(ThumbnailVisibility));
    }
    internal byte[] JpgBytes { get; private set; }
    /// <summary>
    /// Replaces both payload arrays without raising notifications, so CanReprint and
    /// ReprintVisibility do not refresh here.
    /// </summary>
    internal void SetPayload(byte[] jpgBytes, byte[] pltBytes)
    {
        JpgBytes = jpgBytes;
        PltBytes = pltBytes;
    }
    internal byte[] PltBytes { get; private set; }
    internal string DebugCutSvg { get; set; }
    /// <summary>What the cut encoder reported while this job's cut was built.</summary>
    internal string FirmwareLog { get; set; }
    internal string DebugSettingsJson { get; set; }
    internal int DebugKissPressure { get; set; }
    internal int DebugPerfPressure { get; set; }
    internal int MediaIndex { get; }
    internal double CustomWidthInches { get; }
    internal double CustomHeightInches { get; }
    internal bool CustomSupportsCut { get; }

    private string printerName;
    public string PrinterName
    {
        get => printerName;
        set
        {
            // Title, Subtitle and HelpText all read PrinterName, so they are re-notified only when
            // the name actually changes.
            if (!Set(ref printerName, value)) return;
            Notify(nameof(Title));
            Notify(nameof(Subtitle));
            Notify(nameof(HelpText));
        }
    }

    private double progress;
    private string lastStatusKey;
    public string Title
    {
        get
        {
            // A null or empty document name falls back to the printer name.
            if (!string.IsNullOrEmpty(DocumentName))
                return DocumentName;

            return PrinterName;
        }
    }

    public string Subtitle
    {
        get
        {
            if (!string.IsNullOrEmpty(DocumentName))
                return L10n.Text("Progress.queueJobSubtitle", "{status} - {printer}",
                    ("status", DisplayStatus),
                    ("printer", PrinterName));

            return DisplayStatus;
        }
    }
    public string HelpText => L10n.Text(
        "Progress.queueJobHelp",
        "{document} - {copies} copies on {printer}",
        ("document", string.IsNullOrEmpty(DocumentName) ? L10n.Text("App.untitled", "Untitled") : DocumentName),
        ("copies", Copies),
        ("printer", PrinterName));
    /// <summary>
    /// Status is compared as an exact string against Queued, Running, Done, Error and Canceled. Any
    /// other value counts as not active and gets the default glyph and magenta brush.
    /// </summary>
    private string status = "Queued";
    public string Status
    {
        get => status;
        set
        {
            // Each notified property is derived from Status, and a property left out here would
            // keep showing a stale value.
            if (!Set(ref status, value)) return;
            Notify(nameof(IsRunning));
            Notify(nameof(IsActive));
            Notify(nameof(ActiveVisibility));
            Notify(nameof(FinishedVisibility));
            Notify(nameof(ReprintVisibility));
            Notify(nameof(DisplayStatus));
            Notify(nameof(Subtitle));
            Notify(nameof(StatusGlyph));
            Notify(nameof(TintBrush));
        }
    }

    private string phase = "Queued";
    public string Phase
    {
        get => phase;
        set
        {
            // Phase is shown only while the job is active, through DisplayStatus.
            if (!Set(ref phase, value)) return;
            Notify(nameof(DisplayStatus));
            Notify(nameof(Subtitle));
        }
    }

    private string statusText = L10n.Text("Progress.queued", "Queued");
    public string StatusText
    {
        get => statusText;
        set => Set(ref statusText, value);
    }
    /// <summary>
    /// The value is clamped before comparison, so setting 1.5 when Progress is already 1 raises
    /// nothing. PercentText rounds, so 0.456 gives "46%".
    /// </summary>
    public double Progress { get => progress; set { if (Set(ref progress, Math.Clamp(value, 0, 1))) Notify(nameof(PercentText)); } }

    public bool IsRunning => Status == "Running";
    public bool IsActive => Status == "Queued" || Status == "Running";
    public Microsoft.UI.Xaml.Visibility ActiveVisibility => IsActive ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
    public Microsoft.UI.Xaml.Visibility FinishedVisibility => IsActive ? Microsoft.UI.Xaml.Visibility.Collapsed : Microsoft.UI.Xaml.Visibility.Visible;
    /// <summary>
    /// A job can be reprinted only once it is no longer Queued or Running and its JPEG payload is
    /// non-empty.
    /// </summary>
    public bool CanReprint => !IsActive && JpgBytes.Length > 0;
    public Microsoft.UI.Xaml.Visibility ReprintVisibility => CanReprint ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
    public string PercentText => $"{(int)Math.Round(Progress * 100)}%";
    /// <summary>
    /// While the job is Queued or Running the phase text is shown, and afterwards the final Status.
    /// </summary>
    public string DisplayStatus => IsActive ? Phase : Status;
    public string StatusGlyph => Status switch
    {
        "Queued" => "\uE504",
        "Done" => "\uE45C",
        "Error" => "\uF519",
        "Canceled" => "\uE6CB",
        _ => "\uEEA7"
    };
    public Brush TintBrush => Status switch
    {
        "Queued" => new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(0xFF, 0x75, 0x71, 0x7D)),
        "Done" => new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(0xFF, 0x00, 0xE5, 0xFF)),
        "Error" => new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(0xFF, 0xFF, 0x45, 0x45)),
        "Canceled" => new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(0xFF, 0x75, 0x71, 0x7D)),
        _ => new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(0xFF, 0xF6, 0x00, 0xC3))
    };

    private readonly List<JobLogEvent> log = new();
    public IReadOnlyList<JobLogEvent> Log => log;

    public event PropertyChangedEventHandler PropertyChanged;

    public PrintQueueItem(PrintTarget target, int copies, byte[] jpgBytes, byte[] pltBytes, int mediaIndex,
        double customWidthInches, double customHeightInches, bool customSupportsCut,
        string documentName = "", int stickerCount = 0)
    {
        Target = target;
        // The backing field is set directly, so construction raises no notifications.
        printerName = target.Name;
        DocumentName = documentName;
        StickerCount = stickerCount;
        Copies = copies;
        JpgBytes = jpgBytes;
        PltBytes = pltBytes;
        MediaIndex = mediaIndex;
        CustomWidthInches = customWidthInches;
        CustomHeightInches = customHeightInches;
        CustomSupportsCut = customSupportsCut;
    }

    public JobLogEvent AppendLog(string message)
    {
        var e = new JobLogEvent { Tag = JobLogEvent.Classify(message), Message = message };
        log.Add(e);
        return e;
    }

    public JobLogEvent AppendLog(string message, string tag)
    {
        var e = new JobLogEvent { Tag = tag, Message = message };
        log.Add(e);
        return e;
    }

    /// <summary>
    /// Consecutive calls that give the same lowercased phase, rounded percent and message return
    /// null and log nothing. For example, "Printing" at 0.504 and then at 0.496 both round to 50,
    /// so the second call is dropped. Only the last key is kept, so a repeat after a different
    /// status is logged again. ClearLog does not reset this key.
    /// </summary>
    public JobLogEvent AppendStatusLog(string phase, double? progress, string message)
    {
        var normalizedPhase = (phase ?? "").ToLowerInvariant();
        var pct = progress is null ? (int?)null : (int)Math.Round(progress.Value * 100);
        var key = $"{normalizedPhase}|{pct}|{message}";
        if (key == lastStatusKey) return null;
        lastStatusKey = key;
        var pctText = pct is null ? "" : $" {pct}%";
        // This produces lines such as "STATUS [printing] 50%: message", with no percent when
        // progress is null.
        return AppendLog($"STATUS [{normalizedPhase}]{pctText}: {message}", "info");
    }

    public void ClearLog()
    {
        log.Clear();
    }

    /// <summary>
    /// CallerMemberName supplies the calling property's name. The return value tells the caller
    /// whether the field changed, which gates the dependent notifications.
    /// </summary>
    bool Set<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        Notify(propertyName);
        return true;
    }

    void Notify(string propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

}

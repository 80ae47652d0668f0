/*
 * Persists print jobs on disk, one folder per job, and rebuilds them later. Save copies a
 * PrintQueueItem into the private Entry record and writes it as JSON, while SavePayloadAsync
 * writes the image and cut bytes and derives a small thumbnail from the image. LoadAll reads every
 * job folder back into PrintQueueItem objects, and Remove deletes a job's folder. All writes go
 * through Write. Every path is built from Root plus the job's Guid, so Root and DirectoryOverride
 * decide where each method reads and writes.
 */
using System.IO;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text.Json;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;
using BriroLia.Device;

namespace BriroLia;

/// <summary>
/// Disk-backed store for the persisted print queue. Each job lives in its own
/// folder under %LOCALAPPDATA%\BriroLia\PrintQueue\{guid}:
///   job.json   - metadata sidecar
///   print.jpg  - bitmap payload (required)
///   cut.plt    - optional cut geometry
///   thumb.jpg  - optional thumbnail (written by SavePayloadAsync, not Save)
/// Save() writes the metadata only and never overwrites an existing thumb.jpg.
/// LoadAll() is synchronous file I/O.
/// </summary>
internal static class PrintQueueStore
{
    /// <summary>
    /// When non-null, this replaces the whole storage path, including the BriroLia\PrintQueue part;
    /// null falls back to local app data.
    /// </summary>
    internal static string DirectoryOverride { get; set; }

    internal static string Root
    {
        get
        {
            if (DirectoryOverride != null)
            {
                return DirectoryOverride;
            }

            string folderPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            return Path.Combine(folderPath, "BriroLia", "PrintQueue");
        }
    }

    private static string Dir(Guid id)
    {
        // Format "N" gives 32 hex digits without hyphens. LoadAll finds payloads through the Id
        // stored in job.json, not through the folder it enumerated, so this folder name must match
        // Dir(entry.Id).
        return Path.Combine(Root, id.ToString("N"));
    }

    public static string ThumbnailPath(Guid id)
    {
        return Path.Combine(Dir(id), "thumb.jpg");
    }

    private static string JobPath(Guid id)
    {
        return Path.Combine(Dir(id), "job.json");
    }

    private static string JpgPath(Guid id)
    {
        return Path.Combine(Dir(id), "print.jpg");
    }

    private static string PltPath(Guid id)
    {
        return Path.Combine(Dir(id), "cut.plt");
    }

    public static void Save(PrintQueueItem job)
    {
        // Target must be non-null: its fields are read here, outside any try, so a null Target
        // throws to the caller.
        Entry entry = new Entry
        {
            Id = job.Id,
            DocumentName = job.DocumentName,
            StickerCount = job.StickerCount,
            Copies = job.Copies,
            CreatedAt = job.CreatedAt,
            Status = job.Status,
            Phase = job.Phase,
            StatusText = job.StatusText,
            Progress = job.Progress,
            TargetId = job.Target.Id,
            TargetName = job.Target.Name,
            TargetTransport = job.Target.Transport,
            TargetSerial = job.Target.Serial,
            MediaIndex = job.MediaIndex,
            CustomWidthInches = job.CustomWidthInches,
            CustomHeightInches = job.CustomHeightInches,
            CustomSupportsCut = job.CustomSupportsCut,
            DebugCutSvg = job.DebugCutSvg,
            DebugSettingsJson = job.DebugSettingsJson,
            DebugKissPressure = job.DebugKissPressure,
            DebugPerfPressure = job.DebugPerfPressure
        };
        // Default serializer options make the JSON keys the Entry property names, so renaming a
        // property makes existing job.json files load that field with its default.
        Write(JobPath(job.Id), JsonSerializer.SerializeToUtf8Bytes(entry));
    }

    public static async Task SavePayloadAsync(PrintQueueItem job)
    {
        // The thumbnail below is built from the in-memory bytes, not from the file written here.
        Write(JpgPath(job.Id), job.JpgBytes);
        if (job.PltBytes != null)
        {
            Write(PltPath(job.Id), job.PltBytes);
        }

        // A thumbnail failure, such as undecodable bytes, is swallowed so it never fails the save;
        // the job then just has no thumb.jpg.
        try
        {
            string thumbPath = ThumbnailPath(job.Id);
            byte[] thumb = await ThumbnailJpegAsync(job.JpgBytes);
            Write(thumbPath, thumb);
        }
        catch
        {
        }
    }

    public static List<PrintQueueItem> LoadAll()
    {
        List<PrintQueueItem> jobs = new List<PrintQueueItem>();
        if (!Directory.Exists(Root))
        {
            return jobs;
        }

        string[] directories = Directory.EnumerateDirectories(Root).ToArray();
        foreach (string path in directories)
        {
            try
            {
                // Any exception in this block, such as a missing or malformed job.json, skips only
                // this folder.
                Entry entry = JsonSerializer.Deserialize<Entry>(File.ReadAllBytes(Path.Combine(path, "job.json")));
                if (entry == null)
                {
                    continue;
                }

                string payloadJpg = JpgPath(entry.Id);
                // A missing print.jpg yields an empty array instead of skipping the job, while a
                // missing cut.plt yields null, as SavePayloadAsync treats PltBytes as optional.
                byte[] jpgBytes = File.Exists(payloadJpg) ? File.ReadAllBytes(payloadJpg) : Array.Empty<byte>();
                string payloadPlt = PltPath(entry.Id);
                byte[] pltBytes = File.Exists(payloadPlt) ? File.ReadAllBytes(payloadPlt) : null;
                PrintQueueItem item = new PrintQueueItem(new PrintTarget(entry.TargetId, entry.TargetName, entry.TargetTransport, entry.TargetSerial), entry.Copies, jpgBytes, pltBytes, entry.MediaIndex, entry.CustomWidthInches, entry.CustomHeightInches, entry.CustomSupportsCut, entry.DocumentName, entry.StickerCount)
                {
                    Id = entry.Id,
                    CreatedAt = entry.CreatedAt,
                    DebugCutSvg = entry.DebugCutSvg,
                    DebugSettingsJson = entry.DebugSettingsJson,
                    DebugKissPressure = entry.DebugKissPressure,
                    DebugPerfPressure = entry.DebugPerfPressure
                };
                // These are assigned after construction so the restored item carries the saved
                // values.
                item.Status = entry.Status;
                item.Phase = entry.Phase;
                item.StatusText = entry.StatusText;
                item.Progress = entry.Progress;
                jobs.Add(item);
            }
            catch
            {
            }
        }

        // Folder enumeration order is not defined, so jobs are sorted oldest first by CreatedAt.
        return jobs.OrderBy((PrintQueueItem job) => job.CreatedAt).ToList();
    }

    public static void Remove(Guid id)
    {
        try
        {
            // A folder that is already gone is a no-op; a failed delete is swallowed and may leave
            // the folder or part of it in place.
            if (Directory.Exists(Dir(id)))
            {
                Directory.Delete(Dir(id), recursive: true);
            }
        }
        catch
        {
        }
    }

    private static void Write(string path, byte[] data)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Writing to a .tmp sibling and then renaming means the final path only receives a
            // fully written file; any I/O error is swallowed, so callers get no sign of failure.
            string tempPath = path + ".tmp";
            File.WriteAllBytes(tempPath, data);
            File.Move(tempPath, path, overwrite: true);
        }
        catch
        {
        }
    }

    private static async Task<byte[]> ThumbnailJpegAsync(byte[] jpeg)
    {
        using InMemoryRandomAccessStream source = new InMemoryRandomAccessStream();
        await source.WriteAsync(jpeg.AsBuffer());
        source.Seek(0uL);
        BitmapDecoder decoder = await BitmapDecoder.CreateAsync(source);
        // Shrinks the longer side to 360 pixels and never enlarges: 3600x2400 gives scale 0.1 and
        // a 360x240 thumbnail, while 200x100 keeps scale 1.
        double scale = Math.Min(1.0, (double)360 / Math.Max(decoder.PixelWidth, decoder.PixelHeight));
        using InMemoryRandomAccessStream target = new InMemoryRandomAccessStream();
        BitmapEncoder encoder = await BitmapEncoder.CreateForTranscodingAsync(target, decoder);
        // Max(1, ...) keeps each side at least one pixel: 7200x10 gives scale 0.05, so the height
        // of 0.5 becomes 1.
        encoder.BitmapTransform.ScaledWidth = (uint)Math.Max(1.0, (double)decoder.PixelWidth * scale);
        encoder.BitmapTransform.ScaledHeight = (uint)Math.Max(1.0, (double)decoder.PixelHeight * scale);
        encoder.BitmapTransform.InterpolationMode = BitmapInterpolationMode.Fant;
        await encoder.FlushAsync();
        // Size is read after FlushAsync, so the buffer matches the finished JPEG.
        byte[] bytes = new byte[target.Size];
        target.Seek(0uL);
        await target.ReadAsync(bytes.AsBuffer(), (uint)bytes.Length, InputStreamOptions.None);
        return bytes;
    }

    /// <summary>
    /// Property initializers serve as defaults when a job.json lacks a key, so a file without
    /// Status or Phase loads as "Queued".
    /// </summary>
    private sealed class Entry
    {
        public Guid Id { get; set; }

        public string DocumentName { get; set; } = "";

        public int StickerCount { get; set; }

        public int Copies { get; set; }

        public DateTime CreatedAt { get; set; }

        public string Status { get; set; } = "Queued";

        public string Phase { get; set; } = "Queued";

        public string StatusText { get; set; } = "";

        public double Progress { get; set; }

        public string TargetId { get; set; } = "";

        public string TargetName { get; set; } = "";

        public string TargetTransport { get; set; } = "";

        public string TargetSerial { get; set; }

        public int MediaIndex { get; set; }

        public double CustomWidthInches { get; set; }

        public double CustomHeightInches { get; set; }

        public bool CustomSupportsCut { get; set; }

        public string DebugCutSvg { get; set; }

        public string DebugSettingsJson { get; set; }

        public int DebugKissPressure { get; set; }

        public int DebugPerfPressure { get; set; }
    }
}

/*
 * Drives a BLE printer through one GATT service: it finds that service and its write and notify
 * characteristics, sends JSON commands inside a binary frame that starts and ends with a marker
 * byte, and streams file data as numbered sub-packages. Callers open a connection with OpenAsync
 * and then call SendCommandAsync or UploadDataAsync, which one semaphore runs one at a time
 * because both share a single set of response state. Incoming notifications are appended to a byte
 * buffer and parsed into frames. A command completes when a frame body, or a reassembled
 * multi-package reply, carries the JSON id that was sent. A reply that stops short of its declared
 * length is repaired by closing the truncated JSON, either after a quiet gap or when the command
 * times out, and a disconnect fails the pending command at once.
 */
using System.Text;
using System.Text.Json;
using System.Runtime.InteropServices;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Storage.Streams;

namespace BriroLia.Device;

/// <summary>
/// Holds the device, the chosen service, both notify characteristics and the optional session for
/// its whole lifetime. Instances are only created by SetupAsync after discovery and notification
/// setup have succeeded, and DisposeAsync unhooks every handler before releasing them.
/// </summary>
internal sealed class BleTransport : IAsyncDisposable
{
    /// <summary>
    /// Each short id is expanded into the standard Bluetooth base UUID by GattUuid, so 0xFF00
    /// becomes 0000ff00-0000-1000-8000-00805f9b34fb.
    /// </summary>
    private static readonly Guid ServiceUuid = GattUuid(0xFF00);
    private static readonly Guid WriteCharUuid = GattUuid(0xFF02);
    private static readonly Guid NotifyCharUuid = GattUuid(0xFF01);
    private static readonly Guid SecondaryNotifyCharUuid = GattUuid(0xFF03);

    private const byte FrameMarker = 0x7E;
    private const byte FrameVersion = 0x64;
    private const byte Interactive = 0x06;

    /// <summary>
    /// A frame is 20 header bytes, the body, one checksum byte and a closing marker, so 22 bytes of
    /// envelope surround every body (see BuildHanntoPacket).
    /// </summary>
    private const int EnvelopeSize = 22;
    /// <summary>
    /// Upper bound for the negotiated write size, and the starting value of _maxWriteBytes when no
    /// session reports a larger PDU.
    /// </summary>
    private const int MaxWriteBytes = 512;

    /// <summary>
    /// One budget covers both the write and the wait for the reply. Each single characteristic
    /// write also has its own shorter limit.
    /// </summary>
    private const int CommandTimeoutMs = 15000;
    private const int WriteTimeoutMs = 8000;
    // Quiet time after a notification before a still-short single-package reply is repaired.
    private const int NotificationGapMs = 500;

    private readonly BluetoothLEDevice _device;
    private readonly GattDeviceService _service;
    private readonly GattCharacteristic _writeChar;
    private readonly GattCharacteristic _notifyChar;
    private readonly GattCharacteristic _secondaryNotifyChar;

    private readonly GattSession? _session;
    /// <summary>
    /// Ensures only one command or upload runs at a time, because _responseTcs, _pendingResponseId,
    /// _responseBuffer and _multipart exist once per transport.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);
    private int _maxWriteBytes = MaxWriteBytes;
    public int NegotiatedWriteSize => _maxWriteBytes;

    private TaskCompletionSource<byte[]>? _responseTcs;
    /// <summary>
    /// Zero means no command is waiting. Command ids are drawn from 1 upward, so 0 never collides
    /// with a real id.
    /// </summary>
    private int _pendingResponseId;
    /// <summary>
    /// Raw notification bytes, kept until TryCompleteResponse has cut complete frames off the
    /// front.
    /// </summary>
    private readonly List<byte> _responseBuffer = new(2048);
    /// <summary>
    /// Fragments of multi-package replies, keyed by frame serial, or by the pending id when the
    /// serial is 0.
    /// </summary>
    private readonly Dictionary<uint, PendingMultipart> _multipart = new();
    private bool _disposed;

    private BleTransport(
        BluetoothLEDevice device,
        GattDeviceService service,
        GattCharacteristic writeChar,
        GattCharacteristic notifyChar,
        GattCharacteristic secondaryNotifyChar,
        GattSession? session)
    {
        _device = device;
        _service = service;
        _writeChar = writeChar;
        _notifyChar = notifyChar;
        _secondaryNotifyChar = secondaryNotifyChar;
        _session = session;

        // Without a session the write size stays at MaxWriteBytes and size changes are never
        // reported.
        if (_session is not null)
        {
            ApplyMaxPduSize(_session.MaxPduSize);
            _session.MaxPduSizeChanged += OnMaxPduSizeChanged;
        }

        // Both notify characteristics feed the same handler and buffer, so a reply may arrive on
        // either one.
        _notifyChar.ValueChanged += OnNotification;
        if (_secondaryNotifyChar is not null)
            _secondaryNotifyChar.ValueChanged += OnNotification;
        // A disconnect fails the pending command right away instead of leaving it to run into the
        // command timeout.
        device.ConnectionStatusChanged += OnConnectionChanged;
    }

    private void OnMaxPduSizeChanged(GattSession sender, object args)
    {
        ApplyMaxPduSize(sender.MaxPduSize);
    }

    private void ApplyMaxPduSize(ushort maxPduSize)
    {
        // Sizes of 23 or less leave the current value alone. Larger sizes lose the three-byte ATT
        // write header and are capped at MaxWriteBytes: 247 gives 244 and 517 gives 512, while 24
        // or 25 give less than 23 and are ignored as well.
        if (maxPduSize <= 23)
            return;
        int candidate = Math.Min(MaxWriteBytes, maxPduSize - 3);
        if (candidate >= 23)
            _maxWriteBytes = candidate;
    }

    /// <summary>
    /// Returns null rather than throwing when the address does not parse, the device is not found,
    /// or any discovery or setup step fails. In the last case the device object is disposed before
    /// returning.
    /// </summary>
    public static async Task<BleTransport?> OpenAsync(
        string deviceAddress,
        CancellationToken ct = default)
    {
        var address = ParseAddress(deviceAddress);
        // ParseAddress returns 0 for text that is not hexadecimal.
        if (address == 0) return null;

        var device = await BluetoothLEDevice.FromBluetoothAddressAsync(address).AsTask(ct);
        if (device is null) return null;

        try
        {
            return await SetupAsync(device, ct);
        }
        catch
        {
            device.Dispose();
            return null;
        }
    }

    /// <summary>
    /// Returns a watcher that has not been started; the caller must start and stop it. Active
    /// scanning requests scan responses, where a local name is often carried. onSeen runs for every
    /// matching advertisement, so the same device can be reported many times.
    /// </summary>
    public static BluetoothLEAdvertisementWatcher CreateWatcher(Action<string, string> onSeen)
    {
        var watcher = new BluetoothLEAdvertisementWatcher
        {
            ScanningMode = BluetoothLEScanningMode.Active,
        };
        watcher.Received += (_, args) =>
        {
            // Advertisements without a name become an empty string and fail the name filter.
            var name = args.Advertisement.LocalName ?? "";
            if (!IsPixCutName(name)) return;
            var addr = FormatAddress(args.BluetoothAddress);
            onSeen(addr, name);
        };
        return watcher;
    }

    /// <summary>
    /// Waits for the transport lock first, so a call that arrives during an upload or another
    /// command runs only after that one finishes.
    /// </summary>
    public async Task<string> SendCommandAsync(
        string method, object parameters,
        CancellationToken ct = default,
        IReadOnlyDictionary<string, object>? extra = null)
    {
        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            return await SendCommandLockedAsync(method, parameters, ct, extra);
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Serialised with commands by the same lock, because both write through the single write
    /// characteristic.
    /// </summary>
    public async Task UploadDataAsync(
        byte[] data, uint jobId,
        Action<double>? progress = null,
        CancellationToken ct = default)
    {
        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await UploadDataLockedAsync(data, jobId, progress, ct);
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Must run under _lock. Sends one single-package JSON frame and waits for a reply whose JSON
    /// id matches the random id, and returns the reply body as a UTF-8 string.
    /// </summary>
    private async Task<string> SendCommandLockedAsync(
        string method, object parameters,
        CancellationToken ct,
        IReadOnlyDictionary<string, object>? extra = null)
    {
        // The same id goes into the JSON body and, at 177, into the frame serial.
        int id = Random.Shared.Next(1, 1_000_000);

        var root = new Dictionary<string, object?>
        {
            ["id"] = id,
            ["method"] = method,
            ["params"] = parameters,
        };
        // Extra entries are merged after the standard keys, so an entry named id, method or params
        // replaces that key.
        if (extra is not null)
            foreach (var kv in extra)
                root[kv.Key] = kv.Value;

        var json = JsonSerializer.Serialize(root);
        var body = Encoding.UTF8.GetBytes(json);
        var packet = BuildJsonPacket(body, (uint)id);

        // Oversized commands are rejected before anything is written, because the JSON frame is
        // always sent as one package.
        if (packet.Length > MaxWriteBytes)
            throw new BleTransportException(
                $"BLE command too large ({packet.Length} bytes, max {MaxWriteBytes})");

        // The completion source is installed before the write, so a reply that arrives while the
        // write is still being acknowledged is still captured. RunContinuationsAsynchronously
        // keeps the awaiting code off the notification callback thread when TrySetResult is called
        // there.
        _responseTcs = new TaskCompletionSource<byte[]>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        _pendingResponseId = id;
        // Bytes and fragments left over from an earlier command are dropped, so they cannot be
        // mistaken for this reply.
        _responseBuffer.Clear();
        _multipart.Clear();

        // The linked source fires either on the caller's cancellation or after CommandTimeoutMs.
        // Only the timeout case is caught below; caller cancellation propagates as
        // OperationCanceledException.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(CommandTimeoutMs);
        try
        {
            await WriteCharacteristicAsync(packet, cts.Token);
            var response = await _responseTcs.Task.WaitAsync(cts.Token);
            return Encoding.UTF8.GetString(response);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // On timeout the buffer may still hold a truncated single reply, so repairing it
            // against the sent id is tried before reporting failure.
            if (TryRepairPartialJsonBody(_responseBuffer, id, out var repaired))
                return Encoding.UTF8.GetString(repaired);
            _responseTcs = null;
            throw new BleTransportException($"BLE command timeout (method={method})");
        }
        finally
        {
            // Clearing both fields makes OnNotification and TryCompleteResponse ignore whatever
            // arrives after this command has ended.
            _responseTcs = null;
            _pendingResponseId = 0;
        }
    }

    /// <summary>
    /// Must run under _lock. Splits the data into sub-package frames sized to the current write
    /// size and writes them one by one, each acknowledged, with no reply expected.
    /// </summary>
    private async Task UploadDataLockedAsync(
        byte[] data, uint jobId,
        Action<double>? progress, CancellationToken ct)
    {
        int total = data.Length;
        // Empty data writes nothing and reports no progress.
        if (total == 0) return;

        // A write size under 27 leaves no room for data next to the 22-byte envelope and 4-byte
        // job id, so the upload is refused.
        int fileChunk = FileChunkSize(_maxWriteBytes);
        if (fileChunk <= 0)
            throw new BleTransportException("BLE write size too small");
        int totalChunks = (total + fileChunk - 1) / fileChunk;
        var sw = System.Diagnostics.Stopwatch.StartNew();

        int chunkIndex = -1;
        foreach (var (off, packet) in DataPackets(data, jobId, _maxWriteBytes))
        {
            chunkIndex++;
            // Cancellation is checked between packets, so a packet already being written finishes
            // before the upload stops.
            ct.ThrowIfCancellationRequested();
            await WriteCharacteristicAsync(packet, ct);
            // Progress is the end offset of the packet just written over the total length, so the
            // last packet always reports 1.0.
            progress?.Invoke((double)off / total);
            if (chunkIndex == 0 || chunkIndex == totalChunks - 1 || chunkIndex % 100 == 0)
            {
                double _ = sw.Elapsed.TotalSeconds > 0 ? off / 1024.0 / sw.Elapsed.TotalSeconds : 0;
            }
        }

        sw.Stop();
        double __ = sw.Elapsed.TotalSeconds > 0 ? total / 1024.0 / sw.Elapsed.TotalSeconds : 0;
    }

    /// <summary>
    /// Every write waits for the device's acknowledgement and has its own WriteTimeoutMs limit. A
    /// status other than Success, or the timeout, becomes a BleTransportException, while caller
    /// cancellation propagates unchanged.
    /// </summary>
    private async Task WriteCharacteristicAsync(byte[] packet, CancellationToken ct)
    {
        using var writer = new DataWriter();
        writer.WriteBytes(packet);
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(WriteTimeoutMs);
        try
        {
            var status = await _writeChar.WriteValueAsync(writer.DetachBuffer(), GattWriteOption.WriteWithResponse).AsTask(cts.Token);
            if (status != GattCommunicationStatus.Success)
                throw new BleTransportException($"BLE write failed: {status}");
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new BleTransportException("BLE write timeout");
        }
    }

    /// <summary>
    /// Runs on the Bluetooth callback thread for both notify characteristics. Bytes are collected
    /// only while a command is waiting.
    /// </summary>
    private void OnNotification(GattCharacteristic sender, GattValueChangedEventArgs args)
    {
        if (_responseTcs is null) return;

        var reader = DataReader.FromBuffer(args.CharacteristicValue);
        var bytes = new byte[reader.UnconsumedBufferLength];
        reader.ReadBytes(bytes);
        // While the buffer is empty, a notification that does not begin with the frame marker is
        // discarded, so stray bytes never become the start of a frame.
        if (_responseBuffer.Count == 0 && (bytes.Length == 0 || bytes[0] != FrameMarker))
            return;

        _responseBuffer.AddRange(bytes);
        TryCompleteResponse();

        // Some printers send the final response frame body without the trailing
        // marker/checksum. Once BLE notifications stop, recover the complete JSON
        // body instead of waiting for the timeout and treating a printed job as failed.
        var tcs = _responseTcs;
        // The byte count is captured so the delayed check can tell whether anything arrived during
        // the gap.
        int received = _responseBuffer.Count;
        // Only a lone package (1 of 1) that is still short of its declared length is repaired
        // here, once NotificationGapMs pass with no further notification for the same command;
        // multi-package replies wait for all their fragments.
        if (tcs?.Task is { IsCompleted: false } &&
            IsFinalSinglePackagePartialFrame(_responseBuffer))
            _ = Task.Delay(NotificationGapMs).ContinueWith(_ =>
            {
                // The repair runs only if the same command is still pending and no bytes arrived
                // in the meantime. For example, a single package declaring 300 body bytes that
                // stalls at 250 is closed and returned about NotificationGapMs later.
                if (_responseTcs == tcs && _responseBuffer.Count == received &&
                    TryRepairPartialJsonBody(_responseBuffer, _pendingResponseId, out var repaired))
                {
                    _responseBuffer.Clear();
                    _multipart.Clear();
                    tcs.TrySetResult(repaired);
                }
            }, TaskScheduler.Default);
    }

    /// <summary>
    /// Cuts every complete frame off the front of the buffer and completes the pending command on
    /// the first body whose JSON id matches. Frames that do not match are consumed and dropped.
    /// </summary>
    private void TryCompleteResponse()
    {
        while (TryParseFrame(_responseBuffer, out var frame, out var consumed))
        {
            _responseBuffer.RemoveRange(0, consumed);

            int pendingId = _pendingResponseId;
            // With no command pending, parsed frames are still removed, so the buffer cannot grow
            // across commands.
            if (pendingId == 0) continue;

            if (frame.PackageTotal > 1)
            {
                // A reply that leaves the serial as 0 is grouped under the pending command id
                // instead.
                uint key = frame.Serial == 0 ? (uint)pendingId : frame.Serial;
                if (!_multipart.TryGetValue(key, out var pending))
                {
                    pending = new PendingMultipart(frame.PackageTotal);
                    _multipart[key] = pending;
                }
                pending.Add(frame);
                // Fragments wait until every package number from 1 to the total has arrived. A
                // repeated number replaces its earlier fragment.
                if (!pending.IsComplete) continue;
                var assembled = pending.Assemble();
                _multipart.Remove(key);
                if (assembled is null) continue;
                // An assembled body that is not JSON, has no integer id, or carries a different id
                // is discarded, and parsing continues.
                if (!TryGetJsonId(assembled, out var asmId)) continue;
                if (asmId != pendingId) continue;
                _responseTcs?.TrySetResult(assembled);
                return;
            }

            // A single-package body counts as the reply only when its id matches. Anything else,
            // such as an unrelated notification, is skipped.
            var body = frame.Body;
            if (TryGetJsonId(body, out var ackId) && ackId == pendingId)
            {
                _responseTcs?.TrySetResult(body);
                return;
            }
        }
    }

    /// <summary>
    /// Reads one frame starting at the first marker in the buffer. It returns false and consumes
    /// nothing until enough bytes are present. consumed is counted from that marker through the
    /// frame's last byte.
    /// </summary>
    private static bool TryParseFrame(
        List<byte> buf, out HanntoFrame frame, out int consumed)
    {
        frame = default;
        consumed = 0;

        int start = buf.IndexOf(FrameMarker);
        if (start < 0) return false;
        // At least a full empty frame of 22 bytes must be buffered before any header field is
        // read.
        if (buf.Count - start < EnvelopeSize) return false;

        int b = start;
        // Multi-byte header fields are little-endian, matching the way BuildHanntoPacket writes
        // them.
        uint serial = (uint)(buf[b + 10] | (buf[b + 11] << 8)
            | (buf[b + 12] << 16) | (buf[b + 13] << 24));
        int pkgTotal = buf[b + 14] | (buf[b + 15] << 8);
        int pkgNum = buf[b + 16] | (buf[b + 17] << 8);
        // Only the low 10 bits give the body length, at most 1023. Higher bits are flags, such as
        // bit 13, which BuildHanntoPacket sets on sub-packages.
        int dataLen = (buf[b + 18] | (buf[b + 19] << 8)) & 0x3FF;

        int payloadStart = b + 20;
        // For a 5-byte body starting at offset 0, the body spans 20 to 24 and the closing marker
        // must sit at 0 + 22 + 5 - 1 = 26.
        int closingMarker = b + EnvelopeSize + dataLen - 1;
        if (closingMarker < buf.Count && buf[closingMarker] == FrameMarker
            && payloadStart + dataLen <= buf.Count)
        {
            var body = buf.GetRange(payloadStart, dataLen).ToArray();
            frame = new HanntoFrame(serial, pkgTotal, pkgNum, body);
            consumed = closingMarker - start + 1;
            return true;
        }

        // Some single-package responses omit their trailing checksum and marker.
        // Prefix repair waits for a gap; completing complete JSON recovers now.
        if (pkgTotal <= 1 && dataLen > 0)
        {
            // The fallback only looks at single-package frames. The declared length is ignored
            // here, and the body ends at the first balanced JSON object found in the bytes that
            // have arrived.
            var available = Math.Max(0, buf.Count - payloadStart);
            if (available > 0)
            {
                var jsonEnd = FindJsonEnd(buf, payloadStart, payloadStart + available);
                if (jsonEnd > payloadStart)
                {
                    var body = buf.GetRange(payloadStart, jsonEnd - payloadStart).ToArray();
                    frame = new HanntoFrame(serial, pkgTotal, pkgNum, body);
                    consumed = jsonEnd - start;
                    // A marker directly after the closing brace is consumed too, so it is not read
                    // as the start of another frame.
                    if (consumed < buf.Count - start && buf[start + consumed] == FrameMarker)
                        consumed++;
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Returns the index just after the closing brace of the first balanced object between from and
    /// to, or -1 if none closes in that range. Braces inside strings, including after escaped
    /// quotes, are not counted.
    /// </summary>
    private static int FindJsonEnd(List<byte> buf, int from, int to)
    {
        int depth = 0;
        bool inString = false;
        bool escaped = false;
        int objectStart = -1;

        for (int i = from; i < to; i++)
        {
            byte c = buf[i];
            if (inString)
            {
                if (escaped) escaped = false;
                else if (c == '\\') escaped = true;
                else if (c == '"') inString = false;
                continue;
            }
            if (c == '"') inString = true;
            else if (c == '{')
            {
                if (objectStart < 0) objectStart = i;
                depth++;
            }
            else if (c == '}')
            {
                depth--;
                if (depth == 0 && objectStart >= 0) return i + 1;
            }
        }
        return -1;
    }

    /// <summary>
    /// Any parse failure, or a missing or non-integer id property, yields false with id 0.
    /// </summary>
    private static bool TryGetJsonId(byte[] body, out int id)
    {
        id = 0;
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.TryGetProperty("id", out var idEl) && idEl.TryGetInt32(out id))
                return true;
        }
        catch { }
        return false;
    }

    /// <summary>
    /// Requires only the 20 header bytes. It is true for package 1 of 1 whose declared body length
    /// is still larger than the bytes received, for example 300 declared against 250 received.
    /// </summary>
    private static bool IsFinalSinglePackagePartialFrame(List<byte> buffer)
    {
        int start = buffer.IndexOf(FrameMarker);
        if (start < 0 || buffer.Count - start < 20) return false;
        int pkgTotal = buffer[start + 14] | (buffer[start + 15] << 8);
        int pkgNum = buffer[start + 16] | (buffer[start + 17] << 8);
        int expected = (buffer[start + 18] | (buffer[start + 19] << 8)) & 0x3FF;
        int available = Math.Max(0, buffer.Count - (start + 20));
        return pkgTotal == 1 && pkgNum == 1 && expected > available;
    }

    /// <summary>
    /// Decodes the bytes after the first frame's 20-byte header and looks for the longest prefix
    /// from the first brace that can be closed into a valid reply. On success the repaired body
    /// carries responseId.
    /// </summary>
    private static bool TryRepairPartialJsonBody(List<byte> buffer, int responseId, out byte[] repaired)
    {
        repaired = [];
        int start = buffer.IndexOf(FrameMarker);
        if (responseId == 0 || start < 0 || buffer.Count - start <= 20) return false;

        var raw = Encoding.UTF8.GetString(buffer.GetRange(start + 20, buffer.Count - start - 20).ToArray());
        int objectStart = raw.IndexOf('{');
        if (objectStart < 0) return false;

        // Prefixes are tried from longest to shortest, so the repair keeps as much of the received
        // text as possible.
        for (int end = raw.Length; end > objectStart; end--)
        {
            var prefix = raw[objectStart..end].TrimEnd();
            // Prefixes that end, after trimming whitespace, in a quote, comma or colon are
            // skipped, and the next shorter prefix is tried.
            if (prefix.Length == 0 || prefix[^1] is '"' or ',' or ':')
                continue;
            if (TryCloseJsonPrefix(prefix, responseId, out repaired))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Tracks open braces and brackets outside strings. It returns false on a mismatched closer or
    /// when the prefix ends inside a string; otherwise it appends the missing closers and validates
    /// the result.
    /// </summary>
    private static bool TryCloseJsonPrefix(string prefix, int responseId, out byte[] repaired)
    {
        repaired = [];
        var openers = new Stack<char>();
        bool inString = false;
        bool escaped = false;
        foreach (char c in prefix)
        {
            if (inString)
            {
                if (escaped) escaped = false;
                else if (c == '\\') escaped = true;
                else if (c == '"') inString = false;
                continue;
            }
            if (c == '"') inString = true;
            else if (c is '{' or '[') openers.Push(c);
            else if (c == '}')
            {
                if (openers.Count == 0 || openers.Pop() != '{') return false;
            }
            else if (c == ']')
            {
                if (openers.Count == 0 || openers.Pop() != '[') return false;
            }
        }
        if (inString || escaped) return false;

        var candidate = new StringBuilder(prefix);
        // Stack enumeration yields the most recently opened item first, so the innermost level is
        // closed first: {"result":[1,2 becomes {"result":[1,2]}.
        foreach (var opener in openers)
            candidate.Append(opener == '{' ? '}' : ']');

        try
        {
            if (System.Text.Json.Nodes.JsonNode.Parse(candidate.ToString()) is not System.Text.Json.Nodes.JsonObject obj)
                return false;
            // The closed text counts as a reply only if result, or else error, is present and is
            // neither null, an empty object nor an empty array.
            var result = obj["result"] ?? obj["error"];
            if (result is null ||
                result is System.Text.Json.Nodes.JsonArray { Count: 0 } ||
                result is System.Text.Json.Nodes.JsonObject { Count: 0 })
                return false;
            // The id is set to the sent command id, so the repaired body carries it even when the
            // id was cut off or never arrived.
            obj["id"] = responseId;
            repaired = Encoding.UTF8.GetBytes(obj.ToJsonString());
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Each packet carries a 4-byte job id before the file bytes, so a 512-byte write leaves 512 -
    /// 22 - 4 = 486 bytes of file data.
    /// </summary>
    internal static int FileChunkSize(int maxWriteBytes) => maxWriteBytes - EnvelopeSize - 4;

    /// <summary>
    /// Lazily yields one packet per chunk together with the end offset of the data it holds. 1000
    /// bytes at a 512-byte write size give packets ending at 486, 972 and 1000, numbered 1 to 3 of
    /// 3.
    /// </summary>
    internal static IEnumerable<(int Off, byte[] Packet)> DataPackets(byte[] data, uint jobId, int maxWriteBytes)
    {
        int fileChunk = FileChunkSize(maxWriteBytes);
        int total = data.Length;
        int totalChunks = (total + fileChunk - 1) / fileChunk;
        for (int k = 0; k < totalChunks; k++)
        {
            int off = k * fileChunk;
            int end = Math.Min(off + fileChunk, total);
            int chunkLen = end - off;
            var body = new byte[4 + chunkLen];
            // The job id is written little-endian into the first four body bytes of every packet.
            body[0] = (byte)(jobId & 0xFF);
            body[1] = (byte)((jobId >> 8) & 0xFF);
            body[2] = (byte)((jobId >> 16) & 0xFF);
            body[3] = (byte)((jobId >> 24) & 0xFF);
            Array.Copy(data, off, body, 4, chunkLen);
            // The serial and the package number are both the 1-based chunk index, and the total
            // number of chunks is stored as a 16-bit value.
            yield return (end, BuildDataPacket(body, (uint)(k + 1), (ushort)totalChunks, (ushort)(k + 1)));
        }
    }

    /// <summary>
    /// Command frames are always package 1 of 1 without the sub-package flag.
    /// </summary>
    internal static byte[] BuildJsonPacket(byte[] body, uint serial) =>
        BuildHanntoPacket(body, connectType: 0x01, encoding: 0x03, serial, 1, 1, subpackage: false);

    internal static byte[] BuildDataPacket(byte[] body, uint serial,
        ushort pkgTotal, ushort pkgNum) =>
        BuildHanntoPacket(body, connectType: 0x02, encoding: 0x02, serial, pkgTotal, pkgNum, subpackage: true);

    /// <summary>
    /// Builds header, body, checksum and closing marker, so the result is always 22 bytes longer
    /// than the body.
    /// </summary>
    private static byte[] BuildHanntoPacket(byte[] body, byte connectType, byte encoding,
        uint serial, ushort pkgTotal, ushort pkgNum, bool subpackage)
    {
        var pkt = new List<byte>(EnvelopeSize + body.Length);
        pkt.Add(FrameMarker);           // 0
        pkt.Add(FrameVersion);           // 1
        pkt.Add(0x00);                   // 2
        pkt.Add(connectType);            // 3
        pkt.Add(Interactive);            // 4
        pkt.Add(encoding);               // 5
        pkt.Add(0x00); pkt.Add(0x00); pkt.Add(0x00); pkt.Add(0x00); // 6-9
        pkt.Add((byte)(serial & 0xFF));          // 10
        pkt.Add((byte)((serial >> 8) & 0xFF));   // 11
        pkt.Add((byte)((serial >> 16) & 0xFF));  // 12
        pkt.Add((byte)((serial >> 24) & 0xFF));  // 13
        pkt.Add((byte)(pkgTotal & 0xFF));        // 14
        pkt.Add((byte)((pkgTotal >> 8) & 0xFF)); // 15
        pkt.Add((byte)(pkgNum & 0xFF));          // 16
        pkt.Add((byte)((pkgNum >> 8) & 0xFF));   // 17
        // The length is masked to 10 bits, so a body longer than 1023 bytes would record a wrong
        // length; callers keep bodies within MaxWriteBytes.
        ushort dataLen = (ushort)(body.Length & 0x3FF);
        if (subpackage)
            dataLen |= (ushort)(1 << 13);
        pkt.Add((byte)(dataLen & 0xFF));         // 18
        pkt.Add((byte)((dataLen >> 8) & 0xFF));  // 19
        pkt.AddRange(body);                      // 20 .. 20+bodylen

        // The checksum is the low byte of the sum of every byte after the opening marker, through
        // the end of the body.
        int checksum = 0;
        for (int i = 1; i < pkt.Count; i++) checksum += pkt[i];
        pkt.Add((byte)(checksum & 0xFF));
        pkt.Add(FrameMarker);

        return pkt.ToArray();
    }

    /// <summary>
    /// Any status other than Disconnected is ignored, and with no command pending the call has no
    /// effect.
    /// </summary>
    private void OnConnectionChanged(BluetoothLEDevice sender, object args)
    {
        if (sender.ConnectionStatus == BluetoothConnectionStatus.Disconnected)
            _responseTcs?.TrySetException(new BleTransportException("BLE device disconnected"));
    }

    private static Guid GattUuid(ushort shortUuid)
        => new($"0000{shortUuid:x4}-0000-1000-8000-00805f9b34fb");

    /// <summary>
    /// Prefers an uncached lookup of the vendor service and falls back to full uncached discovery
    /// when that lookup throws, fails or finds nothing. Every service that is not kept is disposed,
    /// and on any later failure the kept service is disposed before the exception propagates.
    /// </summary>
    private static async Task<BleTransport> SetupAsync(BluetoothLEDevice device, CancellationToken ct)
    {
        // Uncached GATT discovery works around stale/flaky Windows service
        // metadata on smart printers. Try the specific vendor service
        // first; if Windows rejects that request, fall back to the full map.
        GattDeviceServicesResult? svcResult = null;
        try
        {
            svcResult = await device.GetGattServicesForUuidAsync(
                ServiceUuid, BluetoothCacheMode.Uncached).AsTask(ct);
        }
        catch (COMException) when (!ct.IsCancellationRequested)
        {
            // Some Windows BLE stacks reject requests for the vendor service UUID
            // even though the device advertises FF00. Fall back to full discovery.
        }

        if (svcResult is null || svcResult.Status != GattCommunicationStatus.Success ||
            svcResult.Services.Count == 0)
        {
            // Services from a failed or empty targeted lookup are released before the full
            // discovery replaces the result.
            if (svcResult is not null)
                foreach (var stale in svcResult.Services) stale.Dispose();
            svcResult = await device.GetGattServicesAsync(
                BluetoothCacheMode.Uncached).AsTask(ct);
        }

        GattDeviceService? svc = null;
        foreach (var s in svcResult.Services)
        {
            // If the discovery status is not Success, every service is disposed and the check
            // below throws.
            if (svcResult.Status == GattCommunicationStatus.Success && s.Uuid == ServiceUuid && svc is null)
                svc = s; // keep the first match
            else
                s.Dispose();
        }

        if (svc is null)
            throw new BleTransportException(
                $"GATT service FF00 not found (status={svcResult.Status})");

        try
        {
            var charResult = await svc.GetCharacteristicsAsync(BluetoothCacheMode.Uncached).AsTask(ct);
            if (charResult.Status != GattCommunicationStatus.Success)
                throw new BleTransportException("Failed to enumerate GATT characteristics");

            GattCharacteristic? writeChar = null, notifyChar = null, secondaryNotifyChar = null;
            foreach (var c in charResult.Characteristics)
            {
                // If a UUID appears more than once, the last matching characteristic wins. FF03 is
                // optional, while FF01 and FF02 are required.
                if (c.Uuid == WriteCharUuid) writeChar = c;
                if (c.Uuid == NotifyCharUuid) notifyChar = c;
                if (c.Uuid == SecondaryNotifyCharUuid) secondaryNotifyChar = c;
            }
            if (writeChar is null || notifyChar is null)
                throw new BleTransportException("Required GATT characteristics FF02/FF01 not found");

            // Notifications are enabled before the transport exists, so handlers are attached only
            // after the device has accepted the subscription.
            await EnableNotifyAsync(notifyChar, ct);
            if (secondaryNotifyChar is not null)
                await EnableNotifyAsync(secondaryNotifyChar, ct);

            GattSession? session = null;
            try
            {
                session = await GattSession.FromDeviceIdAsync(device.BluetoothDeviceId).AsTask(ct);
                // Asks Windows to keep the link open between commands. Any failure here is
                // tolerated and leaves the transport without a session, so the write size stays at
                // MaxWriteBytes.
                session.MaintainConnection = true;
            }
            catch
            {
                session?.Dispose();
                session = null;
            }

            return new BleTransport(device, svc, writeChar, notifyChar, secondaryNotifyChar, session);
        }
        catch
        {
            svc.Dispose();
            throw;
        }
    }

    private static async Task EnableNotifyAsync(GattCharacteristic c, CancellationToken ct)
    {
        var status = await c.WriteClientCharacteristicConfigurationDescriptorAsync(
            GattClientCharacteristicConfigurationDescriptorValue.Notify).AsTask(ct);
        if (status != GattCommunicationStatus.Success)
            throw new BleTransportException($"Failed to enable notify on {c.Uuid}");
    }

    /// <summary>
    /// Colons and dashes are removed and the rest is parsed as hexadecimal. Anything unparsable
    /// returns 0, which OpenAsync treats as failure.
    /// </summary>
    private static ulong ParseAddress(string address)
    {
        address = address.Replace(":", "").Replace("-", "");
        return ulong.TryParse(address, System.Globalization.NumberStyles.HexNumber, null, out var a) ? a : 0;
    }

    /// <summary>
    /// Formats the low 48 bits as six upper-case two-digit hex groups, most significant first,
    /// which ParseAddress accepts again.
    /// </summary>
    private static string FormatAddress(ulong addr) => string.Format(
        "{0:X2}:{1:X2}:{2:X2}:{3:X2}:{4:X2}:{5:X2}",
        (addr >> 40) & 0xFF, (addr >> 32) & 0xFF, (addr >> 24) & 0xFF,
        (addr >> 16) & 0xFF, (addr >> 8) & 0xFF, addr & 0xFF);

    /// <summary>
    /// Case-insensitive match of the advertised name against a fixed set of substrings. An empty
    /// name never matches.
    /// </summary>
    private static bool IsPixCutName(string name)
    {
        return name.Contains("pixcut", StringComparison.OrdinalIgnoreCase) ||
               name.Contains("liene", StringComparison.OrdinalIgnoreCase) ||
               name.Contains("hannto", StringComparison.OrdinalIgnoreCase) ||
               name.Contains("stickerpix", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Safe to call more than once through the _disposed flag. A command still waiting is not
    /// completed here.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        if (_disposed) return ValueTask.CompletedTask;
        _disposed = true;
        // Handlers are detached before the objects are disposed, so no callback runs into a
        // released transport.
        _notifyChar.ValueChanged -= OnNotification;
        if (_secondaryNotifyChar is not null)
            _secondaryNotifyChar.ValueChanged -= OnNotification;
        _device.ConnectionStatusChanged -= OnConnectionChanged;
        if (_session is not null)
        {
            _session.MaxPduSizeChanged -= OnMaxPduSizeChanged;
            _session.Dispose();
        }
        _service.Dispose();
        _device.Dispose();
        _lock.Dispose();
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// One parsed frame: the header fields used for reassembly plus the body bytes only, without
    /// envelope, checksum or marker.
    /// </summary>
    private readonly struct HanntoFrame(uint serial, int pkgTotal, int pkgNum, byte[] body)
    {
        public readonly uint Serial = serial;
        public readonly int PackageTotal = pkgTotal;
        public readonly int PackageNumber = pkgNum;
        public readonly byte[] Body = body;
    }

    /// <summary>
    /// Collects the fragments of one multi-package reply by 1-based package number until every
    /// number up to the total is present.
    /// </summary>
    private sealed class PendingMultipart(int total)
    {
        private readonly int _total = total;
        private readonly Dictionary<int, byte[]> _fragments = new();

        public bool IsComplete => _fragments.Count == _total;

        /// <summary>
        /// Package numbers outside 1 to the total are ignored, so they cannot make a reply look
        /// complete.
        /// </summary>
        public void Add(HanntoFrame frame)
        {
            int num = frame.PackageNumber;
            if (num >= 1 && num <= _total)
                _fragments[num] = frame.Body;
        }

        public byte[]? Assemble()
        {
            // Concatenates the fragments in package-number order, not arrival order, and returns
            // null if any number is missing.
            if (!IsComplete) return null;
            var result = new List<byte>();
            for (int i = 1; i <= _total; i++)
            {
                if (!_fragments.TryGetValue(i, out var data)) return null;
                result.AddRange(data);
            }
            return result.ToArray();
        }
    }
}

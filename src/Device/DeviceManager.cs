/*
 * Tracks printers over two transports and opens connections to them for jobs. USB printers are
 * found by a background loop that scans every two seconds, while Bluetooth LE printers come from
 * an advertisement watcher plus a two-second prune timer that drops silent ones. Each new BLE
 * address triggers a background serial-number read over a short-lived connection. Results go
 * through NotifyDiscoveredBleDevices and UpdateDiscoveryStatus onto the UI dispatcher, which
 * writes AppState and raises the events. Start must be called after construction,
 * SuspendBleDiscovery leases shield a connected BLE printer from pruning and probing, and
 * DisposeAsync stops everything.
 */
using System.Text.Json;
using Microsoft.UI.Dispatching;

namespace BriroLia.Device;

/// <summary>
/// Discovers printers and opens sessions. USB printers are polled on a timer; Bluetooth LE
/// printers arrive continuously via an advertisement watcher.
/// </summary>
public sealed class DeviceManager : IAsyncDisposable
{
    /// <summary>
    /// Delay before each USB scan, including the first, so a printer already plugged in appears
    /// about two seconds after Start.
    /// </summary>
    private const int UsbPollIntervalMs = 2000;
    /// <summary>
    /// After a failed open or probe, that printer key is skipped for this long; CheckUsbAsync drops
    /// the cooldown once the key vanishes from a scan.
    /// </summary>
    private static readonly TimeSpan UsbRetryInterval = TimeSpan.FromSeconds(15);
    /// <summary>
    /// Older single-printer target ID: OpenDeviceForJobAsync maps it to the first connected USB
    /// printer, and ConnectUsbAsync moves its saved settings to the per-printer ID.
    /// </summary>
    private const string LegacyUsbTargetId = "usb";
    private const int BlePruneIntervalMs = 2000;
    /// <summary>
    /// Candidates not seen for longer than this are dropped by PruneBleCandidates unless a lease
    /// holds their address.
    /// </summary>
    private static readonly TimeSpan BleDeviceFreshness = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Minimum gap between serial lookups for one address, measured from the candidate's
    /// LastSerialLookup.
    /// </summary>
    private static readonly TimeSpan BleSerialRetryInterval = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Returned by SuspendBleDiscovery; disposing it releases one busy count for its address.
    /// </summary>
    private sealed class BleDiscoveryLease : IDisposable
    {
        private string? _address;
        private DeviceManager? _owner;

        public BleDiscoveryLease(DeviceManager owner, string address)
        {
            _address = address;
            _owner = owner;
        }

        public void Dispose()
        {
            // Interlocked.Exchange clears the owner atomically, so repeated or concurrent Dispose
            // calls release the busy count only once per lease.
            DeviceManager? owner = Interlocked.Exchange(ref _owner, null);
            string? address = _address;
            if (owner is not null && address is not null)
                owner.ResumeBleDiscovery(address);
        }
    }

    /// <summary>
    /// Mutable record of one advertising BLE printer, changed only under _bleLock; Snapshot copies
    /// it for use outside the lock.
    /// </summary>
    private sealed class BleCandidate
    {
        public BleCandidate(string address, string name)
        {
            Address = address;
            Name = name;
            LastSeen = DateTimeOffset.UtcNow;
            // MinValue makes the retry-interval check pass, so a new candidate's serial is
            // requested on its first advertisement.
            LastSerialLookup = DateTimeOffset.MinValue;
        }

        public string Address { get; }
        public string Name { get; set; }
        public string? Serial { get; set; }
        public DateTimeOffset LastSeen { get; set; }
        public DateTimeOffset LastSerialLookup { get; set; }

        /// <summary>
        /// The copy carries Address, Name, Serial and LastSeen; LastSerialLookup falls back to
        /// MinValue, which snapshot readers never look at.
        /// </summary>
        public BleCandidate Snapshot() => new(Address, Name)
        {
            Serial = Serial,
            LastSeen = LastSeen,
        };
    }

    private readonly DispatcherQueue _dispatcher;
    private readonly AppState _state;
    private readonly KnownPrinterStore _knownPrinters = KnownPrinterStore.Shared;
    /// <summary>
    /// Its token drives the USB poll loop and is linked into every BLE serial lookup; DisposeAsync
    /// cancels it.
    /// </summary>
    private CancellationTokenSource _cts = new();
    private Task? _usbPollTask;

    /// <summary>
    /// Guards _bleCandidates and _bleSerialLookups.
    /// </summary>
    private readonly object _bleLock = new();
    private readonly Dictionary<string, BleCandidate> _bleCandidates = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Addresses with a serial lookup in flight; Add returning false in OnBleAdvertisement stops a
    /// second lookup for the same address.
    /// </summary>
    private readonly HashSet<string> _bleSerialLookups = new(StringComparer.OrdinalIgnoreCase);
    private Windows.Devices.Bluetooth.Advertisement.BluetoothLEAdvertisementWatcher? _bleWatcher;
    private System.Threading.Timer? _blePruneTimer;

    /// <summary>
    /// Guards the watcher reference, busy counts and lookup sources; no method holds this and
    /// _bleLock at the same time.
    /// </summary>
    private readonly object _bleDiscoveryGate = new();
    /// <summary>
    /// Lease count per address; an address counts as busy while it has an entry, i.e. at least one
    /// undisposed lease.
    /// </summary>
    private readonly Dictionary<string, int> _busyBleAddresses = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Cancellation source of the running serial lookup per address, so SuspendBleDiscovery can
    /// abort a probe on a printer the app is about to use.
    /// </summary>
    private readonly Dictionary<string, CancellationTokenSource> _bleLookups = new(StringComparer.OrdinalIgnoreCase);

    private readonly object _usbLock = new();
    /// <summary>
    /// Keyed by the printer key from UsbTransport.FindPrinters, not by target ID.
    /// </summary>
    private readonly Dictionary<string, UsbEntry> _usbDevices = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Per-key UTC time before which a printer that failed to connect is not tried again.
    /// </summary>
    private readonly Dictionary<string, DateTime> _usbRetryAfter = new(StringComparer.OrdinalIgnoreCase);

    private bool _disposed;

    public event Action<IDevice?>? DeviceChanged;
    /// <summary>
    /// Arguments are the BLE address, the advertised name and the serial, which is null until a
    /// lookup succeeds.
    /// </summary>
    public event Action<string, string, string?>? DeviceDiscovered;
    public event Action<string>? DeviceLost;

    /// <summary>Raised on the UI thread when USB functions are still pending setup. Payload is the
    /// instance IDs of the pending functions.</summary>
    public event Action<IReadOnlyList<string>>? UsbSetupNeeded;

    /// <summary>USB printers currently connected.</summary>
    public IReadOnlyList<IDevice> UsbDevices
    {
        // Copied under the lock so callers can enumerate without holding _usbLock.
        get { lock (_usbLock) return _usbDevices.Values.Select(e => e.Device).ToList(); }
    }

    private List<UsbEntry> UsbEntries()
    {
        lock (_usbLock) return _usbDevices.Values.ToList();
    }

    public DeviceManager(DispatcherQueue dispatcher, AppState state)
    {
        _dispatcher = dispatcher;
        _state = state;
        // Unsubscribed in DisposeAsync, because the shared store can outlive this manager.
        _knownPrinters.Changed += KnownPrinters_Changed;
    }

    /// <summary>
    /// Starts the poll loop, the watcher and the prune timer; a second call would start another
    /// loop and replace the timer.
    /// </summary>
    public void Start()
    {
        _usbPollTask = RunUsbPollLoop(_cts.Token);
        StartBleWatcher();
        // Ticks run on thread-pool threads every two seconds, and each tick also restarts the
        // watcher if it has stopped.
        _blePruneTimer = new System.Threading.Timer(
            _ => PruneBleCandidates(),
            null,
            BlePruneIntervalMs,
            BlePruneIntervalMs);
    }

    public void RefreshBleDevices()
    {
        // Does nothing if a watcher is already running, so the visible effect is re-sending
        // DeviceDiscovered for every candidate and refreshing the status.
        StartBleWatcher();
        NotifyDiscoveredBleDevices();
    }

    public bool IsKnownBleDevice(string address)
    {
        // False for an address that is not a current candidate; otherwise the store decides on its
        // serial, which may still be null.
        lock (_bleLock)
            return _bleCandidates.TryGetValue(address, out BleCandidate? candidate)
                && _knownPrinters.IsTrusted(candidate.Serial);
    }

    public static string DisplayNameFor(string? serial, string rawName)
    {
        // A blank or whitespace serial falls back to the advertised name with one fixed suffix
        // removed.
        string trimmed = serial?.Trim() ?? "";
        if (string.IsNullOrEmpty(trimmed))
            return rawName.Replace(" Print+Cut", "");
        // A display name stored for the serial wins; otherwise one is built from the serial.
        return KnownPrinterStore.Shared.GetDisplayName(trimmed) ?? DefaultNameFor(trimmed);
    }

    public static string DefaultNameFor(string serial)
    {
        // Example: serial "GMN12345678" gives suffix "5678" and, through the prefix test, the
        // first product name; a serial under four characters is used whole.
        string suffix = serial.Length >= 4 ? serial[^4..] : serial;
        string product = serial.StartsWith("GMN", StringComparison.OrdinalIgnoreCase)
            ? "StickerPix"
            : "PixCut S1";
        return $"{product}-{suffix}";
    }

    /// <summary>
    /// Serials of connected USB printers, used to hide a BLE candidate that is the same printer
    /// already attached by cable.
    /// </summary>
    private HashSet<string> ConnectedUsbSerials() =>
        UsbEntries().Select(e => e.Device.Serial)
            .OfType<string>()
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

    public bool IsTrustedSerial(string serial) => _knownPrinters.IsTrusted(serial);

    /// <summary>
    /// With trusted-only mode off, every printer passes; with it on, only serials the store trusts.
    /// </summary>
    private bool IsAllowedPrinter(string serial) => !_knownPrinters.TrustedOnlyMode
        || _knownPrinters.IsTrusted(serial);

    /// <summary>Every printer discovered over USB or Bluetooth LE.</summary>
    public IReadOnlyList<DiscoveredDevice> GetDiscoveredDevices()
    {
        // Lists every printer regardless of trust: USB entries in dictionary order, then BLE
        // candidates sorted by name ignoring case.
        List<DiscoveredDevice> devices = new();
        HashSet<string> usbSerials = ConnectedUsbSerials();

        foreach (UsbEntry entry in UsbEntries())
        {
            devices.Add(new DiscoveredDevice(
                entry.TargetId,
                DisplayNameFor(entry.Device.Serial, entry.Device.DisplayName),
                entry.Device.Serial,
                "usb",
                entry.TargetId));
        }

        lock (_bleLock)
        {
            // Candidates without a serial are kept, since they can't be matched to a USB printer.
            devices.AddRange(_bleCandidates.Values
                .Where(c => c.Serial is null || !usbSerials.Contains(c.Serial))
                .OrderBy(c => c.Name, StringComparer.OrdinalIgnoreCase)
                .Select(c => new DiscoveredDevice(
                    c.Address,
                    DisplayNameFor(c.Serial, c.Name),
                    c.Serial,
                    "ble",
                    c.Address)));
        }

        return devices;
    }

    /// <summary>Printers allowed to receive jobs; also updates the preferred printer.</summary>
    public IReadOnlyList<PrintTarget> GetAvailablePrintTargets()
    {
        // Unlike GetDiscoveredDevices, filters by IsAllowedPrinter and orders USB targets by
        // target ID before the BLE ones.
        List<PrintTarget> targets = new();
        HashSet<string> usbSerials = ConnectedUsbSerials();

        foreach (UsbEntry entry in UsbEntries().Where(e => IsAllowedPrinter(e.Device.Serial))
                     .OrderBy(e => e.TargetId))
        {
            targets.Add(new PrintTarget(
                entry.TargetId,
                DisplayNameFor(entry.Device.Serial, entry.Device.DisplayName),
                "usb",
                entry.Device.Serial));
        }

        lock (_bleLock)
        {
            targets.AddRange(_bleCandidates.Values
                .Where(c => (c.Serial is null || !usbSerials.Contains(c.Serial))
                    && IsAllowedPrinter(c.Serial))
                .OrderBy(c => c.Name)
                .Select(c => new PrintTarget(
                    c.Address,
                    DisplayNameFor(c.Serial, c.Name),
                    "ble",
                    c.Serial)));
        }

        // Every call also refreshes the count and preferred printer in AppState, which is why the
        // status paths call it through the dispatcher.
        _state.AvailablePrinterCount = targets.Count;

        if (targets.Count > 0)
        {
            // Keeps the stored preference while it is still a target, else takes the first one.
            // Example: preferred USB printer unplugged with one BLE printer left switches the
            // preference to that BLE address. With no targets the preference stays as it was.
            PrintTarget selected = targets.FirstOrDefault(t => t.Id == _state.PreferredPrinterId)
                ?? targets[0];
            _state.PreferredPrinterId = selected.Id;
            _state.PreferredPrinterName = selected.Name;
        }

        return targets;
    }

    public void TrustSerial(string serial)
    {
        _knownPrinters.Trust(serial);
        // Re-announcing the candidates lets listeners and the status line pick up the newly
        // trusted serial.
        NotifyDiscoveredBleDevices();
    }

    /// <summary>
    /// Queued to the UI dispatcher because GetAvailablePrintTargets writes AppState.
    /// </summary>
    private void KnownPrinters_Changed() =>
        _dispatcher.TryEnqueue(() =>
        {
            var targets = GetAvailablePrintTargets();
            PrintTarget? selected = targets.FirstOrDefault(target => target.Id == _state.PreferredPrinterId)
                ?? targets.FirstOrDefault();
            // Clears the name when no targets remain, a case GetAvailablePrintTargets leaves
            // untouched.
            _state.PreferredPrinterName = selected?.Name ?? "";
        });

    /// <summary>
    /// Keeps a BLE printer out of pruning and serial lookups while the app holds its connection.
    /// Releasing the lease marks the printer as freshly seen.
    /// </summary>
    public IDisposable SuspendBleDiscovery(string address)
    {
        lock (_bleDiscoveryGate)
        {
            // Counting supports nested leases on one address; discovery resumes only when the last
            // lease is disposed.
            _busyBleAddresses[address] = _busyBleAddresses.GetValueOrDefault(address) + 1;
            // Cancels a probe already running; one that starts later sees the busy count in
            // ResolveBleSerialAsync and cancels itself.
            if (_bleLookups.TryGetValue(address, out CancellationTokenSource? lookup))
                lookup.Cancel();
        }

        return new BleDiscoveryLease(this, address);
    }

    /// <summary>
    /// USB returns the shared, already-open device with OwnsDevice false, so the caller must not
    /// dispose it; BLE opens a new connection the caller owns. Null means not found or not
    /// reachable.
    /// </summary>
    public async Task<( IDevice Device, bool OwnsDevice )?> OpenDeviceForJobAsync(PrintTarget target, CancellationToken ct = default)
    {
        if (target.Transport == "usb")
        {
            var usbDevices = UsbEntries();
            // Matches by target ID; the legacy ID falls back to whichever USB printer is listed
            // first.
            UsbEntry? entry = usbDevices.FirstOrDefault(e => e.TargetId == target.Id)
                ?? (target.Id == LegacyUsbTargetId ? usbDevices.FirstOrDefault() : null);
            return entry is null ? null : (entry.Device, false);
        }

        if (target.Transport != "ble")
            return null;

        BleTransport? ble = null;
        try
        {
            ble = await BleTransport.OpenAsync(target.Id, ct);
            if (ble is null) return null;
            BleDevice device = new(ble, target.Name, target.Serial);
            // A model query proves the printer answers before it is handed out; any failure,
            // cancellation included, disposes the transport and yields null.
            await device.SendCommandAsync("get-prop", new[] { "model" }, ct);
            return (device, true);
        }
        catch
        {
            if (ble is not null)
                await ble.DisposeAsync();
            return null;
        }
    }

    // ---- USB discovery and polling ----

    private async Task RunUsbPollLoop(CancellationToken ct)
    {
        // Failures other than cancellation are swallowed so one bad scan doesn't stop polling.
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(UsbPollIntervalMs, ct);
                await CheckUsbAsync(ct);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch
            {
                // Best-effort: keep polling.
            }
        }
    }

    private async Task CheckUsbAsync(CancellationToken ct)
    {
        // Enumeration runs on the thread pool; the keys found this round define which printers are
        // present.
        List<UsbPrinterPaths> printers = await Task.Run(UsbTransport.FindPrinters, ct);
        HashSet<string> present = new(printers.Select(p => p.Key), StringComparer.OrdinalIgnoreCase);

        List<UsbEntry> removed;
        bool anyLeft;
        lock (_usbLock)
        {
            // Departed printers are removed under the lock but disposed outside it, because
            // disposal is awaited.
            removed = _usbDevices.Where(kv => !present.Contains(kv.Key)).Select(kv => kv.Value).ToList();
            foreach (UsbEntry entry in removed)
                _usbDevices.Remove(entry.Key);
            // Cooldowns for absent keys are dropped, so replugging a printer that failed retries
            // it at once.
            foreach (string stale in _usbRetryAfter.Keys.Where(k => !present.Contains(k)).ToList())
                _usbRetryAfter.Remove(stale);
            anyLeft = _usbDevices.Count > 0;
        }
        foreach (UsbEntry entry in removed)
        {
            // One notification per removed device: ready if another USB printer remains, otherwise
            // disconnected.
            NotifyDeviceChanged(null, anyLeft ? L10n.Text("Device.readyUsb", "Ready (USB)")
                : L10n.Text("Device.usbDisconnected", "USB device disconnected"));
            try { await entry.Device.DisposeAsync(); } catch { }
        }

        foreach (UsbPrinterPaths printer in printers)
        {
            bool known;
            lock (_usbLock)
                known = _usbDevices.ContainsKey(printer.Key)
                    || (_usbRetryAfter.TryGetValue(printer.Key, out DateTime retryAt) && retryAt > DateTime.UtcNow);
            if (known) continue;
            // Connects one at a time; a cancellation thrown here leaves the poll loop.
            await ConnectUsbAsync(printer, ct);
        }

        // Pending setup is only queried when someone listens, and the event repeats on every scan
        // while functions stay pending.
        if (UsbSetupNeeded is not null)
        {
            List<string> pending = await Task.Run(
                () => UsbInterfaceSetup.PendingFunctions().Select(p => p.DeviceId).ToList(), ct);
            if (pending.Count > 0)
                _dispatcher.TryEnqueue(() => UsbSetupNeeded?.Invoke(pending));
        }
    }

    private async Task ConnectUsbAsync(UsbPrinterPaths printer, CancellationToken ct)
    {
        // Open can return null; that case and a failed probe both end in the cooldown below.
        UsbTransport? transport = await Task.Run(() => UsbTransport.Open(printer), ct);
        UsbDevice? device = transport is null ? null : new UsbDevice(transport);

        try
        {
            if (device is not null)
                await device.SendCommandAsync("get-prop", new[] { "model" }, ct);
        }
        catch (OperationCanceledException)
        {
            // Cancellation disposes the half-opened device and rethrows so the poll loop exits.
            await device!.DisposeAsync();
            throw;
        }
        catch
        {
            await device!.DisposeAsync();
            device = null;
        }

        if (device is null)
        {
            lock (_usbLock)
                _usbRetryAfter[printer.Key] = DateTime.UtcNow + UsbRetryInterval;
            return;
        }

        string targetId = UsbTargetId(device.Serial, printer.Key);
        // Printers whose serial lacks the GMN prefix, including those with no serial, take over
        // settings saved under the legacy ID.
        if (device.Serial?.StartsWith("GMN", StringComparison.OrdinalIgnoreCase) != true)
            AppPreferences.AdoptLegacyPrinterSettings(LegacyUsbTargetId, targetId);
        lock (_usbLock)
        {
            // A successful connect clears any cooldown and registers the device under its printer
            // key.
            _usbRetryAfter.Remove(printer.Key);
            _usbDevices[printer.Key] = new UsbEntry(printer.Key, targetId, device);
        }
        NotifyDeviceChanged(device, L10n.Text("Device.readyUsb", "Ready (USB)"));
    }

    internal static string UsbTargetId(string? serial, string printerKey)
    {
        // Example: serial " ABC123 " gives "usb:ABC123"; a blank serial gives "usb:" followed by
        // the printer key.
        return "usb:" + (string.IsNullOrWhiteSpace(serial) ? printerKey : serial.Trim());
    }

    // ---- BLE discovery ----

    private void StartBleWatcher()
    {
        Windows.Devices.Bluetooth.Advertisement.BluetoothLEAdvertisementWatcher watcher;
        // The watcher is claimed under the gate and started outside it; a concurrent caller sees
        // the reference and returns.
        lock (_bleDiscoveryGate)
        {
            // No watcher is created after disposal or while one exists, which lets the prune timer
            // call this every tick as a cheap restart.
            if (_disposed || _bleWatcher is not null)
                return;

            watcher = BleTransport.CreateWatcher(OnBleAdvertisement);
            _bleWatcher = watcher;
        }

        // When the watcher stops by itself, clearing the reference lets the next prune tick create
        // a new one; the sender check keeps an old watcher from clearing its replacement.
        watcher.Stopped += (sender, _) =>
        {
            lock (_bleDiscoveryGate)
            {
                if (_bleWatcher == sender)
                    _bleWatcher = null;
            }
        };

        try
        {
            watcher.Start();
        }
        catch
        {
            lock (_bleDiscoveryGate)
            {
                // A failed Start clears the reference, so the next prune tick tries again.
                if (_bleWatcher == watcher)
                    _bleWatcher = null;
            }
        }
    }

    private void StopBleWatcher()
    {
        Windows.Devices.Bluetooth.Advertisement.BluetoothLEAdvertisementWatcher? watcher;
        lock (_bleDiscoveryGate)
        {
            // The reference is taken and cleared under the gate, then Stop runs outside it.
            watcher = _bleWatcher;
            _bleWatcher = null;
        }

        try
        {
            watcher?.Stop();
        }
        catch
        {
            // Best-effort.
        }
    }

    private void OnBleAdvertisement(string address, string name)
    {
        // Read before taking _bleLock, because the two locks are never held together.
        bool addressBusy = IsBleAddressBusy(address);
        DateTimeOffset seen = DateTimeOffset.UtcNow;
        bool presenceChanged;
        bool shouldResolveSerial;

        lock (_bleLock)
        {
            // A new address or a changed name counts as a presence change; repeated identical
            // advertisements only refresh LastSeen.
            presenceChanged = !_bleCandidates.TryGetValue(address, out BleCandidate? candidate);
            if (candidate is null)
            {
                candidate = new BleCandidate(address, name);
                _bleCandidates[address] = candidate;
            }
            else if (candidate.Name != name)
            {
                candidate.Name = name;
                presenceChanged = true;
            }

            candidate.LastSeen = seen;
            // A lookup starts only when the serial is unknown, no lease holds the address, the
            // retry interval has passed and none is running. Add comes last so the set changes
            // only when the rest pass. Example: a lookup that failed at time t is not retried by
            // advertisements before t plus 30 seconds.
            shouldResolveSerial = candidate.Serial is null
                && !addressBusy
                && seen - candidate.LastSerialLookup > BleSerialRetryInterval
                && _bleSerialLookups.Add(address);
            if (shouldResolveSerial)
                candidate.LastSerialLookup = seen;
        }

        if (presenceChanged)
            NotifyDiscoveredBleDevices();
        if (shouldResolveSerial)
            _ = ResolveBleSerialAsync(address, name, _cts.Token);
    }

    private void PruneBleCandidates()
    {
        // Restart the watcher if it has stopped.
        StartBleWatcher();

        // Busy addresses are copied first so the filter below runs under _bleLock alone.
        DateTimeOffset cutoff = DateTimeOffset.UtcNow - BleDeviceFreshness;
        HashSet<string> busy;
        lock (_bleDiscoveryGate)
            busy = new HashSet<string>(_busyBleAddresses.Keys, StringComparer.OrdinalIgnoreCase);

        List<string> stale;
        List<BleCandidate> snapshot;
        lock (_bleLock)
        {
            stale = _bleCandidates.Values
                .Where(c => c.LastSeen < cutoff && !busy.Contains(c.Address))
                .Select(c => c.Address)
                .ToList();
            // Nothing stale means no events and no status update this tick.
            if (stale.Count == 0)
                return;

            foreach (string address in stale)
            {
                _bleCandidates.Remove(address);
                // Dropping the in-flight marker lets a returning printer start a fresh lookup; a
                // lookup still running has its serial discarded because the candidate is gone.
                _bleSerialLookups.Remove(address);
            }

            snapshot = _bleCandidates.Values.Select(c => c.Snapshot()).ToList();
        }

        foreach (string address in stale)
        {
            // One DeviceLost per removed address, raised on the UI thread.
            _dispatcher.TryEnqueue(() => DeviceLost?.Invoke(address));
        }

        UpdateDiscoveryStatus(snapshot);
    }

    private void NotifyDeviceChanged(IDevice? device, string statusText)
    {
        // statusText was computed on the caller's thread; AppState writes and the event happen on
        // the dispatcher.
        _dispatcher.TryEnqueue(() =>
        {
            _state.DeviceStatus = statusText;
            _state.AvailablePrinterCount = GetAvailablePrintTargets().Count;
            DeviceChanged?.Invoke(device);
        });
    }

    private void NotifyDiscoveredBleDevices()
    {
        List<BleCandidate> snapshot;
        // Snapshots let events and status work run without holding _bleLock.
        lock (_bleLock)
            snapshot = _bleCandidates.Values.Select(c => c.Snapshot()).ToList();

        foreach (BleCandidate candidate in snapshot)
        {
            // Values go into locals before queuing so each callback carries its own candidate's
            // data.
            string address = candidate.Address;
            string name = candidate.Name;
            string? serial = candidate.Serial;
            _dispatcher.TryEnqueue(() => DeviceDiscovered?.Invoke(address, name, serial));
        }

        UpdateDiscoveryStatus(snapshot);
    }

    private void UpdateDiscoveryStatus(IReadOnlyList<BleCandidate> snapshot)
    {
        // While any USB printer is connected, the USB status text stays and BLE counts are not
        // shown.
        lock (_usbLock)
            if (_usbDevices.Count > 0) return;

        // Counts candidates whose serial the store trusts. Example: two trusted and one untrusted
        // candidate give the many-printers text with count 2.
        int trustedCount = snapshot.Count(c => _knownPrinters.IsTrusted(c.Serial));
        string status = trustedCount switch
        {
            0 => L10n.Text("Device.noPrinter", "No printer"),
            1 => L10n.Text("Device.readyOne", "Ready - 1 printer available"),
            _ => L10n.Text("Device.readyMany", "Ready - {count} printers available", ("count", trustedCount)),
        };
        _dispatcher.TryEnqueue(() =>
        {
            _state.DeviceStatus = status;
            _state.AvailablePrinterCount = GetAvailablePrintTargets().Count;
        });
    }

    /// <summary>
    /// Reads the serial over a short-lived BLE connection; registering the source in _bleLookups
    /// lets SuspendBleDiscovery cancel it.
    /// </summary>
    private async Task ResolveBleSerialAsync(string address, string name, CancellationToken ct)
    {
        using CancellationTokenSource lookupCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        lock (_bleDiscoveryGate)
        {
            // A lease taken between the advertisement check and here cancels the lookup before it
            // connects.
            if (_busyBleAddresses.ContainsKey(address))
                lookupCts.Cancel();
            _bleLookups[address] = lookupCts;
        }

        CancellationToken token = lookupCts.Token;
        BleTransport? transport = null;
        try
        {
            token.ThrowIfCancellationRequested();
            transport = await BleTransport.OpenAsync(address, token);
            if (transport is null)
                return;

            string response = await transport.SendCommandAsync(
                "get-prop",
                new[] { "serial-number" },
                token);
            // A blank or unparseable serial leaves the candidate without one, so it is tried again
            // after the retry interval.
            UpdateBleSerial(address, ExtractSerialNumber(response));
        }
        catch (OperationCanceledException)
        {
            // The printer was closed or no longer advertising.
        }
        catch
        {
            // The printer will appear once a serial number can be read.
        }
        finally
        {
            if (transport is not null)
            {
                try { await transport.DisposeAsync(); }
                catch { }
            }

            // The in-flight marker is removed whatever the outcome, letting later advertisements
            // schedule another try.
            lock (_bleLock)
                _bleSerialLookups.Remove(address);
            lock (_bleDiscoveryGate)
                if (_bleLookups.TryGetValue(address, out CancellationTokenSource? lookup) && ReferenceEquals(lookup, lookupCts))
                    _bleLookups.Remove(address);
        }
    }

    private void UpdateBleSerial(string address, string? serial)
    {
        // Blank results are ignored, so a known serial is never cleared.
        if (string.IsNullOrWhiteSpace(serial))
            return;

        lock (_bleLock)
        {
            // The candidate may have been pruned during the lookup; the serial is then dropped,
            // but the notification still runs.
            if (_bleCandidates.TryGetValue(address, out BleCandidate? candidate))
                candidate.Serial = serial;
        }

        NotifyDiscoveredBleDevices();
    }

    /// <summary>
    /// Invalid JSON yields null instead of throwing.
    /// </summary>
    private static string? ExtractSerialNumber(string response)
    {
        try
        {
            using JsonDocument document = JsonDocument.Parse(response);
            return ExtractSerialNumber(document.RootElement);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Depth-first search for the first non-blank string serial in the reply.
    /// </summary>
    private static string? ExtractSerialNumber(JsonElement element)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.String:
            {
                string? value = element.GetString();
                return string.IsNullOrWhiteSpace(value) ? null : value;
            }
            case JsonValueKind.Object:
            {
                // Known key names are tried first, in this order. Example: {"result":{"sn":"X1"}}
                // has none at the top, so "result" is searched and yields "X1".
                foreach (string name in new[] { "serial-number", "serial_number", "serialNumber", "serial", "sn" })
                {
                    if (element.TryGetProperty(name, out JsonElement value))
                    {
                        string? found = ExtractSerialNumber(value);
                        if (found is not null)
                            return found;
                    }
                }

                if (element.TryGetProperty("result", out JsonElement result))
                {
                    string? fromResult = ExtractSerialNumber(result);
                    if (fromResult is not null)
                        return fromResult;
                }

                // Last resort: every property is searched in order, so the first non-blank string
                // anywhere in the reply is returned.
                foreach (JsonProperty property in element.EnumerateObject())
                {
                    string? found = ExtractSerialNumber(property.Value);
                    if (found is not null)
                        return found;
                }

                return null;
            }
            case JsonValueKind.Array:
            {
                foreach (JsonElement item in element.EnumerateArray())
                {
                    string? found = ExtractSerialNumber(item);
                    if (found is not null)
                        return found;
                }

                return null;
            }
            // Numbers, booleans and null never count as a serial.
            default:
                return null;
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Later calls return at once.
        if (_disposed)
            return;

        _disposed = true;
        _knownPrinters.Changed -= KnownPrinters_Changed;
        // _disposed is already set, so a prune tick still running cannot restart the watcher after
        // it stops.
        _blePruneTimer?.Dispose();
        StopBleWatcher();
        // Cancelling ends the poll loop and any BLE lookups linked to this token.
        _cts.Cancel();
        _cts.Dispose();

        if (_usbPollTask is not null)
        {
            // ContinueWith waits for the loop to end without rethrowing its outcome, so no scan is
            // adding devices while they are disposed below.
            await _usbPollTask.ContinueWith(_ => { });
        }

        // USB devices are disposed but stay in _usbDevices.
        foreach (UsbEntry entry in UsbEntries())
        {
            await entry.Device.DisposeAsync();
        }
    }

    private bool IsBleAddressBusy(string address)
    {
        lock (_bleDiscoveryGate)
            return _busyBleAddresses.ContainsKey(address);
    }

    /// <summary>
    /// Runs once per lease disposal; busy state ends only when the count drops to zero.
    /// </summary>
    private void ResumeBleDiscovery(string address)
    {
        lock (_bleDiscoveryGate)
        {
            if (!_busyBleAddresses.TryGetValue(address, out int count))
                return;

            if (count > 1)
            {
                _busyBleAddresses[address] = count - 1;
                return;
            }

            _busyBleAddresses.Remove(address);
        }

        lock (_bleLock)
        {
            // Marks the printer as just seen, giving it a full 30-second window before pruning can
            // remove it.
            if (_bleCandidates.TryGetValue(address, out BleCandidate? candidate))
                candidate.LastSeen = DateTimeOffset.UtcNow;
        }
    }
}

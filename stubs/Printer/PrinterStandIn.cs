// Stand-in for the printer-cutter: an IDevice that answers the JSON commands
// JobController, DeviceManager and CalibrationCommands send, in the reply shapes they parse, takes
// the uploads, and steps a job through its states to completion, or to an error or a cancel when
// told. It prints and cuts nothing. Compiled into the test project only.
using System.Text.Json;
using System.Text.Json.Nodes;
using BriroLia.Device;

namespace BriroLia.Stubs.Printer;

public sealed class PrinterStandIn : IDevice
{
    /// <summary>How a job that has received its data ends.</summary>
    public enum Ending { Done, Error, CancelledByPrinter }

    private sealed class Job
    {
        public uint Id;
        public bool Cut;
        public int Expected;
        public int Received;
        public int Step;
        public bool CancelledByHost;
    }

    // One row per poll once a job has its data: printer-state, printer-sub-state, job-state,
    // job-sub-state, cutting-progress, cut-contours.
    private static readonly (int State, int Sub, int JobState, int JobSub, int CutDone, int Contours)[] PrintSteps =
    {
        (40, 3018, 3, 3018, 0, 0),
    };
    private static readonly (int, int, int, int, int, int)[] CutSteps =
    {
        (40, 3030, 3, 3030, 1, 2),
    };
    private static readonly (int, int, int, int, int, int) Finished = (20, 2000, 9, 9000, 0, 0);

    private readonly object _lock = new();
    private readonly List<Job> _jobs = new();
    private uint _nextJobId = 101;

    public PrinterStandIn(string transport = "usb", string serial = "GMN0001234")
    {
        TransportType = transport;
        Serial = serial;
    }

    public string DisplayName => TransportType == "usb" ? "PixCut S1 (USB)" : "PixCut S1";
    public string TransportType { get; }
    public string? Serial { get; }
    public bool UsesCompactBluetoothJobs => TransportType == "ble";

    /// <summary>Printer state while no job is running: 20 idle, 40 busy, 60 error.</summary>
    public int IdleState { get; set; } = 20;
    public int IdleSubState { get; set; } = 2000;
    /// <summary>printer-state-alerts, e.g. "0" or "8105".</summary>
    public string Alerts { get; set; } = "0";
    public Ending JobEnding { get; set; } = Ending.Done;
    /// <summary>The alert code reported when a job ends in <see cref="Ending.Error"/>.</summary>
    public int ErrorAlert { get; set; } = 8105;

    /// <summary>Every request as it would go over the wire: {id, method, params, …extra}.</summary>
    public List<JsonObject> Requests { get; } = new();
    public List<(uint JobId, byte[] Data)> Uploads { get; } = new();
    /// <summary>Values set by set-prop and set-cut-params.</summary>
    public Dictionary<string, JsonNode?> Settings { get; } = new();
    /// <summary>Raised when a job has all of its data.</summary>
    public event Action<uint>? JobReceived;

    public IEnumerable<string> Methods { get { lock (_lock) return Requests.Select(r => (string)r["method"]!).ToList(); } }

    public Task<string> SendCommandAsync(string method, object? parameters, CancellationToken ct = default,
        IReadOnlyDictionary<string, object>? extra = null)
    {
        ct.ThrowIfCancellationRequested();
        var request = new Dictionary<string, object?> { ["id"] = Random.Shared.Next(1, 1_000_000), ["method"] = method, ["params"] = parameters };
        if (extra is not null)
            foreach (var kv in extra) request[kv.Key] = kv.Value;
        var json = JsonNode.Parse(JsonSerializer.Serialize(request))!.AsObject();
        JsonNode? result;
        lock (_lock)
        {
            Requests.Add(json);
            result = Answer(method, json["params"]);
        }
        var reply = new JsonObject { ["id"] = json["id"]!.GetValue<int>() };
        if (result is null)
            reply["error"] = new JsonObject { ["code"] = -32601, ["message"] = $"unknown method {method}" };
        else
            reply["result"] = result;
        return Task.FromResult(reply.ToJsonString());
    }

    /// <summary>
    /// The data is taken at once and every progress report is made before the method returns,
    /// whereas a transfer to a working printer over USB or Bluetooth takes time.
    /// </summary>
    public Task UploadDataAsync(byte[] data, uint jobId, Action<double>? progress = null, CancellationToken ct = default)
    {
        Job? complete = null;
        lock (_lock)
        {
            var job = _jobs.FirstOrDefault(j => j.Id == jobId)
                ?? throw new InvalidOperationException($"upload for unknown job {jobId}");
            Uploads.Add((jobId, data));
            job.Received += data.Length;
            if (job.Received >= job.Expected) complete = job;
        }
        // Reported per 4 KiB, as a transport reports per packet.
        for (int off = 4096; off < data.Length; off += 4096) progress?.Invoke((double)off / data.Length);
        progress?.Invoke(1.0);
        if (complete is not null) JobReceived?.Invoke(complete.Id);
        return Task.CompletedTask;
    }

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;

    private Job? Running => _jobs.LastOrDefault(j => j.Received >= j.Expected && !j.CancelledByHost
        && j.Step <= Steps(j).Length);

    private (int State, int Sub, int JobState, int JobSub, int CutDone, int Contours)[] Steps(Job job) =>
        job.Cut ? PrintSteps.Concat(CutSteps).ToArray() : PrintSteps;

    private (int State, int Sub, int JobState, int JobSub, int CutDone, int Contours) Current(Job job)
    {
        var steps = Steps(job);
        if (job.Step < steps.Length) return steps[job.Step];
        return Finished;
    }

    private JsonNode? Answer(string method, JsonNode? p)
    {
        switch (method)
        {
            case "get-prop":
                return new JsonArray(p!.AsArray().Select(n => (JsonNode?)Prop((string)n!)).ToArray());
            case "set-prop":
                foreach (var kv in p!.AsObject()) Settings[kv.Key] = kv.Value?.DeepClone();
                return Ok();
            case "print_job":
            case "print-job":
            case "combo-job":
                return CreateJob(method, p!);
            case "confirm_job":
                return Ok();
            case "get-job-info":
                return JobInfo((uint)p!["job-id"]!);
            case "get-job-id-list":
                return new JsonArray(_jobs.Select(j => (JsonNode?)j.Id).ToArray());
            case "cancel-job":
            {
                uint id = p is JsonArray a ? (uint)a[0]! : (uint)p!["job-id"]!;
                var job = _jobs.FirstOrDefault(j => j.Id == id);
                if (job is null) return new JsonObject { ["error-code"] = 8005 };
                job.CancelledByHost = true;
                return Ok();
            }
            case "clean-cut-params":
            case "cancel-alignment":
                return Ok();
            case "set-cut-params":
                foreach (var kv in p!.AsObject()) Settings[kv.Key] = kv.Value?.DeepClone();
                return Ok();
            default:
                return null;
        }
    }

    private static JsonArray Ok() => new("OK");

    private string Prop(string name)
    {
        var job = Running;
        var step = job is null ? default : Current(job);
        bool failed = job is not null && JobEnding == Ending.Error && job.Step > 0;
        return name switch
        {
            "printer-state" => failed ? "60" : job is null || step.JobState == 9 ? IdleState.ToString() : step.State.ToString(),
            "printer-sub-state" => failed ? "6000" : job is null || step.JobState == 9 ? IdleSubState.ToString() : step.Sub.ToString(),
            "printer-state-alerts" => failed ? ErrorAlert.ToString() : Alerts,
            "model" => "PixCut S1",
            "serial-number" => Serial ?? "",
            "media-size" => "5012",
            _ => Settings.TryGetValue(name, out var v) ? v?.ToString() ?? "" : "",
        };
    }

    private JsonNode CreateJob(string method, JsonNode p)
    {
        // The printer refuses a new job unless it is idle.
        if (IdleState != 20 || _jobs.Any(j => j.Received >= j.Expected && !j.CancelledByHost && j.Step < Steps(j).Length))
            return new JsonObject { ["error-code"] = 8011 };
        var job = new Job { Id = _nextJobId++ };
        if (method == "combo-job")
        {
            foreach (var part in p.AsArray())
            {
                job.Expected += (int)part!["params"]!["file-size"]!;
                job.Cut |= (string)part["method"]! == "cut-job";
            }
        }
        else
        {
            job.Expected = (int)(p["file-size"] ?? p["file_size"])!;
        }
        _jobs.Add(job);
        return new JsonObject { ["job-id"] = job.Id };
    }

    /// <summary>
    /// A job here advances only when this is polled, not with time as a working printer's job does:
    /// a print job answers printing (job-state 3) on the first poll after its data, then finished
    /// (9); a job with a cut part answers printing, cutting, then finished.
    /// </summary>
    private JsonNode JobInfo(uint id)
    {
        var job = _jobs.FirstOrDefault(j => j.Id == id);
        if (job is null) return new JsonObject { ["error-code"] = 8005 };
        if (job.CancelledByHost || (JobEnding == Ending.CancelledByPrinter && job.Step > 0))
            return new JsonObject { ["job-state"] = 8, ["job-sub-state"] = 0 };
        if (job.Received < job.Expected)
            return new JsonObject { ["job-state"] = 2, ["job-sub-state"] = 3002, ["transfer-status"] = 1 };
        var step = Current(job);
        // Each poll moves the job one step on; a finished job stays finished.
        if (job.Step <= Steps(job).Length) job.Step++;
        return new JsonObject
        {
            ["job-state"] = step.JobState,
            ["job-sub-state"] = step.JobSub,
            ["cutting-progress"] = step.CutDone,
            ["cut-contours"] = step.Contours,
            ["transfer-status"] = 2,
            ["printing-page-number"] = "1/1",
        };
    }
}

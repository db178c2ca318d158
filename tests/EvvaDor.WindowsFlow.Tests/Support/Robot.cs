/*
 * Lays out a robot folder under the agent's destination and a matching queued task copy, for tests
 * that run the agent end to end. The constructor builds the task JSON from
 * TaskMessageTests.Message, points it at local object storage and a per-run artifacts path, and
 * lets the caller change it before both copies are written. The same robot then serves as the
 * place to read what the run produced: its result file through Result and its uploaded keys
 * through Artifacts.
 */
using System.Text.Json.Nodes;
using EvvaDor.WindowsFlow.ClassLibrary;

namespace EvvaDor.WindowsFlow.Tests;

/// <summary>
/// A robot folder as the service prepares it (roboty/&lt;account&gt;/robot_&lt;id&gt;) in an
/// agent's destination folder: taskObject.json with encrypted credentials, evvador.yaml and a
/// small Python entrypoint, plus the task's queued copy.
/// </summary>
internal sealed class Robot
{
    /// <summary>moto_server, started by .ci/run, stands in for MinIO.</summary>
    public const string ObjectStorage = "http://127.0.0.1:9000";
    public const string Account = "robot1";

    /// <summary>
    /// Ten hex characters of a fresh GUID behind a one-letter prefix, so each Robot gets its own
    /// folder, queue file and artifacts prefix.
    /// </summary>
    public string ProcessId { get; } = "p" + Guid.NewGuid().ToString("N")[..10];
    public string ExecutionId { get; } = "e" + Guid.NewGuid().ToString("N")[..10];
    public string Path { get; }
    public string QueuedCopy { get; }

    /// <summary>The platform's artifacts bucket, there before any run uploads into it.</summary>
    private static readonly Lazy<bool> ArtifactsBucket = new(() =>
    {
        using var http = new HttpClient();
        // A PUT on the bucket path creates the bucket; Lazy runs it once per test process.
        return http.PutAsync(ObjectStorage + "/artifacts", null).Result.IsSuccessStatusCode;
    });

    public Robot(Agent agent, string entrypoint = "print('robot ok')", Action<JsonObject>? task = null)
    {
        // Read only to force the bucket creation before any run starts; the success flag is not
        // checked.
        _ = ArtifactsBucket.Value;
        Path = Directory.CreateDirectory(System.IO.Path.Combine(agent.Destination, "roboty", Account, "robot_" + ProcessId)).FullName;
        var message = JsonNode.Parse(TaskMessageTests.Message(ProcessId))!.AsObject();
        message["execution_id"] = ExecutionId;
        message["cretentials"]!["objectstorage"]!["base_url"] = ObjectStorage;
        message["robot"]!["artifacts_bucket"] = $"/artifacts/{ExecutionId}/{ProcessId}";
        // Replaces the template's config, so this task has no stage timeouts unless the task
        // callback adds some.
        message["config"] = new JsonObject { ["stage_timeouts_seconds"] = new JsonObject() };
        // Runs after every default is set, so the callback can override any of them, and before
        // writing, so both copies carry its changes.
        task?.Invoke(message);
        System.IO.File.WriteAllText(System.IO.Path.Combine(Path, "taskObject.json"), message.ToJsonString());
        QueuedCopy = System.IO.Path.Combine(Directory.CreateDirectory(System.IO.Path.Combine(agent.Destination, "taskObjects_temp")).FullName,
            $"taskObject_{ProcessId}.json");
        System.IO.File.WriteAllText(QueuedCopy, message.ToJsonString());
        System.IO.File.WriteAllText(System.IO.Path.Combine(Path, "evvador.yaml"),
            "version: 1\nrun:\n  type: python\n  entrypoint: main.py\nenvironment:\n  requirements: requirements.txt\n");
        System.IO.File.WriteAllText(System.IO.Path.Combine(Path, "requirements.txt"), "requests==2.31.0\n");
        // The script writes output/result.txt from EVVADOR_PROCESS_ID, which the run must set or
        // Python raises KeyError, then runs the caller's entrypoint code.
        System.IO.File.WriteAllText(System.IO.Path.Combine(Path, "main.py"),
            "import os, sys, time\nos.makedirs('output', exist_ok=True)\n" +
            "open('output/result.txt', 'w').write('done ' + os.environ['EVVADOR_PROCESS_ID'])\n" + entrypoint + "\n");
    }

    public string File(string name) => System.IO.Path.Combine(Path, name);

    public RunResultFile? Result => RunResultFile.TryRead(Path);

    /// <summary>The object keys under this run's artifacts prefix.</summary>
    public List<string> Artifacts()
    {
        using var http = new HttpClient();
        var listing = http.GetStringAsync($"{ObjectStorage}/artifacts?list-type=2&prefix={ExecutionId}/").Result;
        // Artifacts are stored under the ExecutionId/ProcessId prefix set at 112; the regex pulls
        // every Key element out of the XML listing.
        return System.Text.RegularExpressions.Regex.Matches(listing, "<Key>([^<]*)</Key>").Select(m => m.Groups[1].Value).ToList();
    }
}

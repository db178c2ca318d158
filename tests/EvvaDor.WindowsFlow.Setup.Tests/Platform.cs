/*
 * Builds a temporary data folder of JSON, robot and report files, then runs stubs/evvador-platform
 * with python3 against it on a loopback port, so Setup's platform features can be tested. The
 * constructor must finish writing the folder before it starts the process. The process gets the
 * folder, port, client credentials, user and token lifetime on its command line. Construction
 * returns only once the port accepts TCP connections. Dispose kills the process and waits for it
 * to exit.
 */
using System.Diagnostics;
using System.Drawing.Imaging;
using System.Net;
using System.Net.Sockets;

namespace EvvaDor.WindowsFlow.Setup.Tests;

/// <summary>
/// stubs/evvador-platform on a free loopback port, serving a data folder with one project, its
/// Windows automations (the only published one on the second page of scenario codes, and a
/// draft), the published automation's files and one execution's report files.
/// </summary>
public sealed class Platform : IDisposable
{
    /// <summary>
    /// ClientId, Secret and User are passed to the server when it starts; ExecutionId names the
    /// report folder written below.
    /// </summary>
    public const string ClientId = "evvador-agent";
    public const string Secret = "s3cret";
    public const string User = "jan.kowalski@example.com";
    public const string Realm = "evvador";
    public const string ExecutionId = "exec-1";

    private readonly Process _server;
    public string Data { get; } = Setup.TempFolder();
    public int Port { get; }
    public string AuthUrl => $"http://127.0.0.1:{Port}/auth/";
    public string ApiUrl => $"http://127.0.0.1:{Port}/api/";

    /// <summary>
    /// Tokens last 300 seconds by default; the internal overload lets a test choose a shorter
    /// lifetime.
    /// </summary>
    public Platform() : this(300) { }

    /// <param name="tokenSeconds">How long the access tokens it issues stay valid.</param>
    internal Platform(int tokenSeconds)
    {
        Write("projects.json", """{ "projects": [ { "id": "p1", "name": "Faktury" } ] }""");
        // The 120 web automations come first, so the list holds 122 entries with the two Windows
        // ones at positions 121 and 122.
        var codes = Enumerable.Range(0, 120).Select(i => $$"""{ "id": "web{{i}}", "name": "Web {{i}}", "targetAgentType": "WEB", "automationMode": "SCRIPT" }""").ToList();
        codes.Add("""{ "id": "c1", "name": "Księgowanie", "targetAgentType": "WINDOWS", "automationMode": "SCRIPT", "currentScenario": { "id": "s1", "scenarioVersion": { "version": "1.2.0", "status": "PUBLISHED" } } }""");
        codes.Add("""{ "id": "c2", "name": "Szkic", "targetAgentType": "WINDOWS", "automationMode": "SCRIPT" }""");
        Write("scenario-codes/p1.json", "[" + string.Join(",", codes) + "]");
        Write("scenario-code/c1.json", """{ "scenarios": [ { "id": "s1", "scenarioVersion": { "version": "1.2.0", "status": "PUBLISHED", "modificationDate": "2026-11-01T10:00:00" } } ] }""");
        Write("scenario-code/c2.json", """{ "scenarios": [ { "id": "s2", "scenarioVersion": { "version": "0.1.0", "status": "DRAFT", "modificationDate": "2026-12-01T10:00:00" } } ] }""");
        Write("scenarios/s1/evvador.yaml", "version: 1\nrun:\n  type: python\n  entrypoint: main.py\nenvironment:\n  requirements: requirements.txt\n");
        Write("scenarios/s1/requirements.txt", "requests\n");
        Write("scenarios/s1/robot/main.py", "print('faktury')\n");
        // Write creates the whole executions/exec-1/exec-1/proc-1/output chain. The execution gets
        // a text report here and, below, a 4 by 3 PNG as a binary one.
        Write($"executions/{ExecutionId}/{ExecutionId}/proc-1/output/report.txt", "Zaksięgowano 3 faktury.\n");
        using (var image = new Bitmap(4, 3))
        {
            Directory.CreateDirectory(Path.Combine(Data, "executions", ExecutionId, ExecutionId, "proc-1", "output"));
            image.Save(Path.Combine(Data, "executions", ExecutionId, ExecutionId, "proc-1", "output", "chart.png"), ImageFormat.Png);
        }

        // Binding port 0 makes the OS pick a free port. The listener is stopped right away so the
        // server process can bind that port itself.
        var listener = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        _server = Process.Start(new ProcessStartInfo("python3",
            $"\"{Path.Combine(Setup.RepoRoot, "stubs", "evvador-platform")}\" --port {Port} --data \"{Data}\" --client-id {ClientId} --client-secret {Secret} --user {User} --token-seconds {tokenSeconds}")
        { UseShellExecute = false })!;
        // Polls every 50 ms for up to 20 seconds until a TCP connect succeeds, and fails the test
        // on timeout. A refused connect raises SocketException and counts as not ready.
        Setup.Until(() =>
        {
            try { using var client = new TcpClient("127.0.0.1", Port); return true; }
            catch (SocketException) { return false; }
        }, 20, "the platform stand-in");
    }

    private void Write(string relative, string text)
    {
        var path = Path.Combine(Data, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
    }

    public void Dispose()
    {
        // Waiting for exit after Kill means the process is gone when Dispose returns.
        _server.Kill();
        _server.WaitForExit();
    }
}

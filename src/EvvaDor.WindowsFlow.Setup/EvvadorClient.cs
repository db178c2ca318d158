/*
 * Keeps one sign-in session to the evvador service and uses it to fetch projects, Windows script
 * automations and execution result files over HTTP. Sign-in works in one of two ways. It can post
 * a client id and secret to the realm's OpenID Connect token endpoint. Or it can run an
 * authorization-code flow with PKCE through the system browser and a short-lived loopback
 * listener. Only the secret or refresh token is kept, DPAPI-encrypted in a JSON file written by
 * Save and read by Load, while access tokens stay in memory and are renewed on demand by
 * AccessTokenAsync. Every API call goes through SendAsync, which attaches the bearer token,
 * retries once on 401/403 with a forced renewal and reports failures as EvvadorException, and
 * session changes are announced through the static SessionChanged event.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Win32;

namespace EvvaDor.WindowsFlow.Setup;

/// <summary>
/// Klient API evvador dla setup-clienta: logowanie tokenem API / z przeglądarki
/// i pobieranie projektów, automatyzacji oraz plików wyników.
///
/// Logowanie przez Keycloak: grant client_credentials z clientId („API login") albo code flow
/// z PKCE w przeglądarce dla clienta evvador-login („Browser login").
///
/// Token API albo refresh token przechowywany jest zaszyfrowany (DPAPI, per użytkownik Windows)
/// w evvador-account.json w katalogu profilu agenta.
/// </summary>
public sealed class EvvadorClient
{
    public const string DefaultAuthUrl = "https://auth.flowvendor.example/";
    public const string DefaultApiUrl = "https://api.flowvendor.example/";
    public const string DefaultRealm = "evvador";

    /// Client Keycloaka używany przez przeglądarkowe logowanie.
    const string LoginClientId = "evvador-login";

    const int PageSize = 100;
    /// <summary>
    /// Extra DPAPI entropy: a stored blob decrypts only with this same byte sequence and under the
    /// same Windows user, so changing it makes every saved credential unreadable and Load then
    /// treats the account as signed out.
    /// </summary>
    static readonly byte[] Entropy = Encoding.UTF8.GetBytes("EvvaDor.WindowsFlow.Setup.Evvador");

    /// <summary>
    /// One HttpClient for all instances; both token and API requests go through Send, so each of
    /// them is bound by this 60-second limit.
    /// </summary>
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(60) };

    /// <summary>
    /// Lazy with its default thread-safe mode runs Load once per process, however many threads read
    /// Current first.
    /// </summary>
    static readonly Lazy<EvvadorClient> SharedInstance = new(Load);

    string? _credential; // token API (clientSecret) albo refresh token sesji w przeglądarce
    string? _accessToken;
    /// <summary>
    /// UTC instant after which the cached access token counts as stale; set by RequestTokenAsync
    /// from expires_in minus a 30-second margin.
    /// </summary>
    DateTime _accessTokenExpires;

    /// Zdarzenie zgłaszane po zalogowaniu, wylogowaniu albo przejęciu innej sesji.
    public static event EventHandler? SessionChanged;

    void RaiseSessionChanged() => SessionChanged?.Invoke(this, EventArgs.Empty);

    /// <summary>Współdzielona instancja w procesie, wczytywana przy pierwszym użyciu.</summary>
    public static EvvadorClient Current => SharedInstance.Value;

    public EvvadorLoginMode Mode { get; private set; }

    public string AuthUrl { get; private set; } = DefaultAuthUrl;
    public string ApiUrl { get; private set; } = DefaultApiUrl;
    public string Realm { get; private set; } = DefaultRealm;

    /// "clientId" (API login) albo nazwa użytkownika (browser login).
    public string Login { get; private set; } = "";

    /// Nazwa użytkownika z tokenu, do wyświetlenia.
    public string DisplayName { get; private set; } = "";

    /// <summary>
    /// Depends only on the stored credential, not on a valid access token, so a signed-in session
    /// can still turn out expired when the next renewal fails with invalid_grant.
    /// </summary>
    public bool IsSignedIn => _credential != null;

    static string StorePath => Path.Combine(AttendedRunner.ProfileDirectory, "evvador-account.json");

    // --- logowanie ---

    public static EvvadorClient Load()
    {
        var client = new EvvadorClient();
        try
        {
            // A missing file gives a client with default URLs and realm and no credential.
            if (!File.Exists(StorePath)) 
                return client;
            var obj = JsonNode.Parse(File.ReadAllText(StorePath)) as JsonObject ?? new JsonObject();
            client.AuthUrl = Str(obj, "authUrl") is { Length: > 0 } authUrl ? NormalizeUrl(authUrl) : DefaultAuthUrl;
            client.ApiUrl = Str(obj, "apiUrl") is { Length: > 0 } apiUrl ? NormalizeUrl(apiUrl) : DefaultApiUrl;
            client.Realm = Str(obj, "realm") is { Length: > 0 } realm ? realm : DefaultRealm;
            client.Mode = Enum.TryParse<EvvadorLoginMode>(Str(obj, "mode"), out var mode) ? mode : EvvadorLoginMode.ApiToken;
            client.Login = Str(obj, "login");
            client.DisplayName = Str(obj, "displayName");
            // An empty credential string is how Save records a signed-out session, so it leaves
            // the credential null here.
            if (Str(obj, "credential") is { Length: > 0 } enc)
            {
                // Unprotect fails for another Windows user or a damaged blob; the catch then drops
                // only the credential, while the fields already read keep their values.
                var plain = ProtectedData.Unprotect(Convert.FromBase64String(enc), Entropy, DataProtectionScope.CurrentUser);
                client._credential = Encoding.UTF8.GetString(plain);
            }
        }
        catch
        {
            // Uszkodzone dane = brak zapisanej sesji.
            client._credential = null;
        }

        return client;
    }

    /// <summary>Przejmuje stan z innej instancji, np. wczytanej ponownie z dysku.</summary>
    public void ReloadFrom(EvvadorClient other)
    {
        AuthUrl = other.AuthUrl;
        ApiUrl = other.ApiUrl;
        Realm = other.Realm;

        Mode = other.Mode;
        Login = other.Login;
        DisplayName = other.DisplayName;
        // Plain string comparison: reloading an unchanged file raises no event, but the cached
        // access token is still discarded so the next call fetches a new one.
        var changed = other._credential != _credential;
        _credential = other._credential;
        _accessToken = null;

        if (changed)
            RaiseSessionChanged();
    }

    /// <summary>Logowanie tokenem API: client_credentials z clientId i secretem.</summary>
    public async Task SignInWithApiTokenAsync(string authUrl, string apiUrl, string realm,
        string clientId, string secret)
    {
        // Settings are applied before the token request; if it throws, the credential stays null
        // and nothing is saved, so the previous session is not kept in memory.
        AuthUrl = NormalizeUrl(authUrl);
        ApiUrl = NormalizeUrl(apiUrl);
        Realm = realm.Trim();
        Mode = EvvadorLoginMode.ApiToken;
        Login = clientId.Trim();
        _credential = null;
        _accessToken = null;

        // A successful request also caches the access token and sets DisplayName from it, so the
        // first API call after sign-in needs no extra token round trip.
        await RequestTokenAsync(new()
        {
            ["grant_type"] = "client_credentials",
            ["client_id"] = Login,
            ["client_secret"] = secret
        });

        // Only the secret is stored; every later renewal replays the same client_credentials grant
        // with it.
        _credential = secret;
        Save();
        RaiseSessionChanged();
    }

    /// <summary>
    /// Logowanie w przeglądarce: otwiera przeglądarkę na stronie logowania Keycloaka i czeka
    /// na przekierowanie na tymczasowy port 127.0.0.1.
    /// </summary>
    public async Task SignInWithBrowserAsync(string authUrl, string apiUrl, string realm,
        CancellationToken cancellation)
    {
        AuthUrl = NormalizeUrl(authUrl);
        ApiUrl = NormalizeUrl(apiUrl);
        Realm = realm.Trim();
        Mode = EvvadorLoginMode.Browser;
        Login = "";
        _credential = null;
        _accessToken = null;

        // Gdy serwer odrzuca scope offline_access (invalid_scope / not_allowed),
        // logowanie jest ponawiane z samym "openid".
        JsonObject token;
        try
        {
            // The error code comes from the redirect's error parameter or the token endpoint's
            // error field; the retry opens the browser again with a new listener, port and PKCE
            // values.
            token = await BrowserCodeFlowAsync("openid offline_access", cancellation);
        }
        catch (EvvadorException ex) when (ex.Code is "invalid_scope" or "not_allowed")
        {
            token = await BrowserCodeFlowAsync("openid", cancellation);
        }

        // Login takes DisplayName, which RequestTokenAsync filled from preferred_username in the
        // token, falling back to the empty Login set above.
        _credential = Str(token, "refresh_token");
        Login = DisplayName;
        Save();
        RaiseSessionChanged();
    }

    /// <param name="scope">Scope żądany przy logowaniu przeglądarkowym.</param>
    async Task<JsonObject> BrowserCodeFlowAsync(string scope, CancellationToken cancellation)
    {
        // Port 0 lets the OS choose a free loopback port; the redirect URI built from it must be
        // sent again unchanged in the code exchange at the end.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var redirect = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/";

        // PKCE S256: 32 random bytes give a 43-character verifier and the challenge is its SHA-256
        // hash, so the returned code is useless without the verifier held only in this method;
        // state ties the redirect to this attempt.
        var verifier = Base64Url(RandomNumberGenerator.GetBytes(32));
        var challenge = Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
        var state = Base64Url(RandomNumberGenerator.GetBytes(16));

        var url = $"{AuthUrl}realms/{Uri.EscapeDataString(Realm)}/protocol/openid-connect/auth" +
                  $"?client_id={LoginClientId}&response_type=code&scope={Uri.EscapeDataString(scope)}" +
                  $"&redirect_uri={Uri.EscapeDataString(redirect)}&state={state}" +
                  $"&code_challenge={challenge}&code_challenge_method=S256";
        OpenBrowser(url);

        // Cancels on the caller's token or after five minutes; the catch filter below turns only
        // the timeout into a message and lets a caller cancellation surface as
        // OperationCanceledException.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        timeout.CancelAfter(TimeSpan.FromMinutes(5));

        Dictionary<string, string> query;
        while (true)
        {
            TcpClient connection;
            try
            {
                connection = await listener.AcceptTcpClientAsync(timeout.Token);
            }
            catch (OperationCanceledException) when (!cancellation.IsCancellationRequested)
            {
                throw new EvvadorException("Nie dokończono logowania w przeglądarce w ciągu 5 minut.");
            }

            using (connection)
            {
                var stream = connection.GetStream();
                // leaveOpen keeps the network stream usable after the reader is disposed, because
                // the response is written to that same stream.
                using (var reader = new StreamReader(stream, Encoding.ASCII, false, 1024, leaveOpen: true))
                {
                    // Linia żądania, np. "GET /?code=..&state=.. HTTP/1.1".
                    var requestLine = (await reader.ReadLineAsync(timeout.Token) ?? "").Split(' ');
                    var target = requestLine.ElementAtOrDefault(1) ?? "";

                    query = ParseQuery(target);
                    // Only a request carrying code or error counts as the redirect; any other gets
                    // an empty 404 and the loop accepts the next connection.
                    var callback = query.ContainsKey("code") || query.ContainsKey("error");

                    var succeeded = query.ContainsKey("code");
                    var htmlBody = !callback ? "" :
                        "<!doctype html><meta charset=\"utf-8\"><title>Evvador Agent</title>" +
                        "<body style=\"font-family:Segoe UI,sans-serif;padding:40px;color:#0f172a\">" +
                        $"<h2>{(succeeded ? "Zalogowano do Evvador Agent" : "Logowanie nie powiodło się")}</h2>" +
                        "<p>Możesz zamknąć tę kartę i wrócić do Evvador Agent.</p></body>";

                    // Content-Length counts UTF-8 bytes of the page, not characters, since the
                    // Polish text contains multi-byte letters.
                    var page = Encoding.UTF8.GetBytes(htmlBody);
                    var head =
                        $"HTTP/1.1 {(callback ? "200 OK" : "404 Not Found")}\r\nContent-Type: text/html; " +
                        $"charset=utf-8\r\nContent-Length: {page.Length}\r\nConnection: close\r\n\r\n";
                    await stream.WriteAsync(Encoding.ASCII.GetBytes(head), timeout.Token);
                    await stream.WriteAsync(page, timeout.Token);

                    if (callback)
                        break;
                    // else: inne zapytanie przeglądarki, np. /favicon.ico - kończymy 404 i czekamy na właściwy callback.
                }
            }
        }

        // state is checked before error, so even an error redirect that belongs to another attempt
        // is reported as a mismatch.
        if (query.GetValueOrDefault("state") != state)
            throw new EvvadorException("Odpowiedź logowania nie pasuje do tego okna - spróbuj jeszcze raz.");
        if (query.TryGetValue("error", out var error))
            throw new EvvadorException("Logowanie nie powiodło się: " +
                                      (query.GetValueOrDefault("error_description") ?? error), error);

        // Sends the same redirect URI and the verifier whose hash went out as code_challenge; the
        // whole token response is returned so the caller can read refresh_token.
        return await RequestTokenAsync(new()
        {
            ["grant_type"] = "authorization_code",
            ["client_id"] = LoginClientId,
            ["code"] = query["code"],
            ["redirect_uri"] = redirect,
            ["code_verifier"] = verifier
        });
    }

    /// <summary>
    /// Otwiera stronę logowania w domyślnej przeglądarce. Bez domyślnej przeglądarki próbuje
    /// zainstalowanych przeglądarek, a na ich braku zgłasza komunikat mówiący co zrobić.
    /// </summary>
    static void OpenBrowser(string url)
    {
        try
        {
            // With UseShellExecute a URL opens in its registered default handler; Win32Exception
            // means none is registered, and the registry list is tried next.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            return;
        }
        catch (System.ComponentModel.Win32Exception) { }

        foreach (var browser in InstalledBrowsers())
        {
            try
            {
                // ArgumentList passes the URL as one argument with quoting done by the runtime, so
                // characters such as & in the query stay inside it.
                Process.Start(new ProcessStartInfo(browser) { UseShellExecute = false, ArgumentList = { url } });
                return;
            }
            catch (System.ComponentModel.Win32Exception) { }
        }

        throw new EvvadorException(
            "Nie udało się otworzyć przeglądarki - domyślna przeglądarka w Windows nie istnieje. " +
            "Ustaw ją w Ustawieniach Windows albo zaloguj się tokenem API.");
    }

    /// <summary>Zainstalowane przeglądarki z rejestru Windows (StartMenuInternet), najlepsze najpierw.</summary>
    static IEnumerable<string> InstalledBrowsers()
    {
        var executables = new List<string>();
        // CurrentUser entries are read before LocalMachine, so when a path is registered in both
        // the first one found is kept; duplicates are compared case-insensitively.
        foreach (var root in new[] { Registry.CurrentUser, Registry.LocalMachine })
        using (var clients = root.OpenSubKey(@"SOFTWARE\Clients\StartMenuInternet"))
        foreach (var name in clients?.GetSubKeyNames() ?? Array.Empty<string>())
        {
            using var command = clients!.OpenSubKey($@"{name}\shell\open\command");
            var raw = command?.GetValue(null) as string ?? "";
            // A quoted command such as "C:\b\b.exe" --flag yields the text between the quotes;
            // with no closing quote IndexOf gives -1, Math.Max makes the length 0 and the empty
            // result is skipped. Unquoted commands are cut at the first space.
            var executable = raw.StartsWith('"')
                ? raw.Substring(1, Math.Max(1, raw.IndexOf('"', 1)) - 1)
                : raw.Split(' ')[0];
            if (executable.Length > 0 && File.Exists(executable) &&
                !executables.Contains(executable, StringComparer.OrdinalIgnoreCase))
                executables.Add(executable);
        }
        // OrderBy is stable: paths containing msedge come first, iexplore last, and the rest keep
        // the order they were found in.
        return executables.OrderBy(e =>
            e.Contains("msedge", StringComparison.OrdinalIgnoreCase) ? 0 :
            e.Contains("iexplore", StringComparison.OrdinalIgnoreCase) ? 2 : 1);
    }

    static Dictionary<string, string> ParseQuery(string target)
    {
        var result = new Dictionary<string, string>();
        var question = target.IndexOf('?');
        if (question < 0)
            return result;
        // Plus signs become spaces before unescaping, as in form encoding; a later duplicate key
        // overwrites an earlier one and a key without '=' maps to "". Example:
        // "/?code=a%2Fb&state=x" gives code "a/b" and state "x".
        foreach (var pair in target[(question + 1)..].Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var kv = pair.Split('=', 2);
            result[Uri.UnescapeDataString(kv[0].Replace('+', ' '))] =
                kv.Length > 1 ? Uri.UnescapeDataString(kv[1].Replace('+', ' ')) : "";
        }

        return result;
    }

    /// <summary>
    /// Standard base64 made URL-safe and unpadded: 32 bytes give 44 characters ending in one '=',
    /// trimmed to 43.
    /// </summary>
    static string Base64Url(byte[] data) =>
        Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    public void SignOut()
    {
        // Save writes an empty credential, so Load in this or another process also sees the
        // account as signed out; URLs, realm, mode and Login stay for the next sign-in.
        _credential = null;
        _accessToken = null;
        DisplayName = "";
        Save();
        RaiseSessionChanged();
    }

    // --- API evvador-app ---

    public async Task<List<EvvadorProject>> GetProjectsAsync() // GET /scenario/realms/{realm}/user/projects
    {
        var json = await GetJsonAsync($"scenario/realms/{Uri.EscapeDataString(Realm)}/user/projects");
        // A missing or non-array projects field gives an empty list; entries without an id are
        // dropped.
        var projects = json?["projects"] as JsonArray ?? [];
        return projects
            .OfType<JsonObject>()
            .Select(p => new EvvadorProject(Str(p, "id"), Str(p, "name")))
            .Where(p => p.Id.Length > 0)
            .OrderBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Automatyzacje projektu z silnikiem Windows (targetAgentType WINDOWS) w trybie skryptu
    /// (automationMode SCRIPT), pobierane stronami z scenario-codes.
    ///
    /// publishedOnly=true: wersja z currentScenario. false: najnowsza (po modificationDate)
    /// nieusunięta wersja z historii scenario-codes/{id} → scenarios[].
    /// </summary>
    public async Task<List<EvvadorRobot>> GetWindowsRobotsAsync(string projectId, bool publishedOnly)
    {
        var robots = new List<EvvadorRobot>();

        var page = 0;
        // pages starts at 1 so page 0 is always requested, then each response replaces it with
        // totalPages; a reply of 0 ends the loop after the first page.
        var pages = 1;
        while (page < pages)
        {
            var json = await GetJsonAsync(
                $"scenario/scenario-codes?projectId={Uri.EscapeDataString(projectId)}" +
                $"&page={page}&size={PageSize}&direction=ASC&removed=false");
            pages = json?["totalPages"]?.GetValue<int>() ?? 1;
            var codes = json?["scenarioCodes"] as JsonArray ?? [];
            foreach (var code in codes.OfType<JsonObject>())
            {
                // Str renders a JSON boolean as "true", so both true and the string "true" skip
                // the entry.
                if (Str(code, "removed") == "true") continue;

                var current = code["currentScenario"] as JsonObject;
                // targetAgentType and automationMode on the code take precedence; only when they
                // are empty do the values on currentScenario decide.
                var agent = Str(code, "targetAgentType") is { Length: > 0 } a ? a : Str(current, "targetAgentType");
                var mode = Str(code, "automationMode") is { Length: > 0 } m ? m : Str(current, "automationMode");
                if (!agent.Equals("WINDOWS", StringComparison.OrdinalIgnoreCase) ||
                    !mode.Equals("SCRIPT", StringComparison.OrdinalIgnoreCase)) continue;

                // Wersja: currentScenario albo najnowsza z historii tego scenarioCode.id.
                JsonObject? scenario = current;
                if (!publishedOnly)
                {
                    // One extra request per matching code whenever unpublished versions are
                    // wanted.
                    var detail = await GetJsonAsync(
                        $"scenario/scenario-codes/{Uri.EscapeDataString(Str(code, "id"))}");
                    var versions = detail?["scenarios"] as JsonArray ?? [];
                    // modificationDate values are compared as ordinal strings, which orders by
                    // time for ISO-style timestamps in one fixed format; when no usable version is
                    // left, currentScenario is used.
                    scenario = versions.OfType<JsonObject>()
                        .Where(s => Str(s, "removed") != "true" && Str(s, "id").Length > 0)
                        .OrderByDescending(s => Str(s["scenarioVersion"] as JsonObject, "modificationDate"), StringComparer.Ordinal)
                        .FirstOrDefault() ?? current;
                }
                // A code with no usable version, e.g. never published while publishedOnly is true,
                // adds no robot.
                if (scenario == null || Str(scenario, "id").Length == 0) continue;

                var version = scenario["scenarioVersion"] as JsonObject;
                // Version falls back to major.minor with dots trimmed: major "2" and minor "" give
                // "2", both empty give "".
                robots.Add(new EvvadorRobot(
                    ScenarioCodeId: Str(code, "id"),
                    ScenarioId: Str(scenario, "id"),
                    Name: Str(code, "name") is { Length: > 0 } n ? n : Str(scenario, "name"),
                    Version: Str(version, "version") is { Length: > 0 } v ? v : $"{Str(version, "major")}.{Str(version, "minor")}".Trim('.'),
                    Status: Str(version, "status")));
            }

            page++;
        }

        return robots.OrderBy(r => r.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>
    /// Pobiera pliki wybranej automatyzacji (GET scenario-files/scenario/{scenarioId} +
    /// scenario-files/{fileId}/file) i odtwarza je w targetDirectory z zachowaniem struktury
    /// relativePath. Pliki RUNTIME_TEMP są pomijane. Istniejący katalog docelowy jest usuwany.
    /// </summary>
    public async Task DownloadRobotAsync(EvvadorRobot robot, string targetDirectory,
        Action<string> status, CancellationToken cancellation)
    {
        // ScenarioId is the specific version picked by GetWindowsRobotsAsync, not the scenario
        // code.
        var detail = await GetJsonAsync($"scenario/scenario-files/scenario/{Uri.EscapeDataString(robot.ScenarioId)}");
        var files = (detail?["files"] as JsonArray ?? [])
            .OfType<JsonObject>()
            .Where(f => !Str(f, "fileKind").Equals("RUNTIME_TEMP", StringComparison.OrdinalIgnoreCase))
            .ToList();

        if (files.Count == 0)
            throw new EvvadorException($"Automatyzacja „{robot.Name}” nie ma w evvador żadnych plików.");

        // The folder is deleted only once the file list is known to be non-empty; a failure later
        // leaves just the files written so far.
        var root = Path.GetFullPath(targetDirectory);
        if (Directory.Exists(root))
            Directory.Delete(root, recursive: true);

        Directory.CreateDirectory(root);

        var done = 0;
        // The .evvador-source file after the loop is written only when every file has been saved.
        foreach (var file in files)
        {
            cancellation.ThrowIfCancellationRequested();
            var relative = Str(file, "relativePath");
            // Each path passes SafeTarget before its download starts, so one bad entry stops the
            // whole download with an EvvadorException.
            var target = SafeTarget(root, relative);
            status($"Pobieranie automatyzacji z evvador ({++done}/{files.Count}): {relative}");

            // The whole file is read into memory before writing, unlike
            // DownloadExecutionFileAsync, which streams.
            var bytes = await SendAsync(
                () => new HttpRequestMessage(HttpMethod.Get,
                    ApiUrl + "scenario/scenario-files/" + Uri.EscapeDataString(Str(file, "id")) + "/file"),
                r => r.Content.ReadAsByteArrayAsync(cancellation));

            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            await File.WriteAllBytesAsync(target, bytes, cancellation);
        }

        // Informacja o źródle pobranej wersji.
        File.WriteAllText(Path.Combine(root, ".evvador-source"),
            $"{ApiUrl}\nscenarioCode={robot.ScenarioCodeId}\nscenario={robot.ScenarioId}\nversion={robot.Version}\n{DateTime.Now:o}\n");
    }

    /// <summary>Ścieżka docelowa pliku z bazy pod root; odrzuca ścieżki wychodzące poza katalog bazy.</summary>
    public static string SafeTarget(string root, string relativePath)
    {
        // The trailing separator makes the prefix check exact: with root C:\r, a target C:\r2\x
        // does not start with C:\r\ and is rejected.
        var baseDirectory = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var normalized = relativePath.Replace('/', Path.DirectorySeparatorChar)
            .TrimStart(Path.DirectorySeparatorChar); // "/data/[PDF].txt" wychodziło na C:\data\[PDF].txt
        // Anything still rooted after trimming, such as D:\x or the drive-relative C:x, is
        // refused; an empty path would name the folder itself.
        if (normalized.Length == 0 || Path.IsPathRooted(normalized))
            throw new EvvadorException($"Nieprawidłowa ścieżka pliku automatyzacji: „{relativePath}”.");

        // GetFullPath resolves .. segments, so "a/../../x" under C:\r becomes C:\x and fails the
        // check below.
        var target = Path.GetFullPath(Path.Combine(baseDirectory, normalized));
        if (!target.StartsWith(baseDirectory, StringComparison.OrdinalIgnoreCase))
            throw new EvvadorException($"Plik automatyzacji „{relativePath}” wychodzi poza folder automatyzacji.");

        return target;
    }

    /// <summary>Pliki wyników wykonania (GET report/report-file/{executionId}/files).</summary>
    public async Task<List<EvvadorOutputFile>> GetExecutionFilesAsync(string executionId)
    {
        var json = await GetJsonAsync($"report/report-file/{Uri.EscapeDataString(executionId)}/files");
        var files = json?["files"] as JsonArray ?? [];
        // name falls back to the last segment of path; size is null when missing or not a whole
        // number, and Str renders a JSON number 42 as "42" so it parses.
        return files
            .OfType<JsonObject>()
            .Select(f => new EvvadorOutputFile(
                Str(f, "path"),
                Str(f, "name") is { Length: > 0 } name ? name : Path.GetFileName(Str(f, "path").Replace('/', '\\')),
                long.TryParse(Str(f, "size"), out var size) ? size : null))
            .Where(f => f.Path.Length > 0)
            .OrderBy(f => f.Path, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>Pobiera plik wyniku wykonania strumieniowo do targetPath.</summary>
    public async Task DownloadExecutionFileAsync(string executionId, EvvadorOutputFile file, string targetPath,
        CancellationToken cancellation)
    {
        // The file is addressed by its path in the query string, escaped so slashes and spaces
        // survive.
        var url = ApiUrl + "report/report-file/" + Uri.EscapeDataString(executionId) +
                  "/file?path=" + Uri.EscapeDataString(file.Path);
        // ResponseHeadersRead returns once headers arrive and the body is copied to disk inside
        // the callback while SendAsync still holds the response; File.Create replaces an existing
        // file, and true is only a placeholder result.
        await SendAsync(
            () => new HttpRequestMessage(HttpMethod.Get, url),
            async response =>
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(targetPath))!);
                using var target = File.Create(targetPath);
                await response.Content.CopyToAsync(target, cancellation);
                return true;
            },
            HttpCompletionOption.ResponseHeadersRead);
    }

    /// <summary>
    /// Relative paths are appended straight to ApiUrl, which NormalizeUrl always ends with a slash.
    /// </summary>
    private Task<JsonNode?> GetJsonAsync(string relativeUrl) =>
        SendAsync(
            () => new HttpRequestMessage(HttpMethod.Get, ApiUrl + relativeUrl),
            async r => JsonNode.Parse(await r.Content.ReadAsStringAsync()));

    /// <summary>
    /// create is a factory because a request message cannot be sent twice; each attempt builds and
    /// disposes its own.
    /// </summary>
    private async Task<T> SendAsync<T>(Func<HttpRequestMessage> create,
        Func<HttpResponseMessage, Task<T>> read,
        HttpCompletionOption completion = HttpCompletionOption.ResponseContentRead)
    {
        var attempt = 0;
        while (true)
        {
            using var request = create();
            request.Headers.Authorization = new AuthenticationHeaderValue(
                "Bearer", await AccessTokenAsync(force: attempt > 0));

            using var response = await Send(request, completion);
            // The is-pattern binds first, so this reads (401 or 403) && attempt == 0; the retry
            // forces a new token, and a second 401/403 goes to DescribeApiError.
            if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden && attempt == 0)
            {
                attempt++; // token mógł wygasnąć w trakcie - jedno ponowienie z nowym
                continue;
            }

            if (!response.IsSuccessStatusCode)
                throw new EvvadorException(DescribeApiError(response.StatusCode,
                    await response.Content.ReadAsStringAsync()));

            // read runs before the response is disposed at the end of the iteration, so it must
            // consume the content itself.
            return await read(response);
        }
    }

    /// <summary>
    /// Token do wywołań API, odświeżany przed wygaśnięciem: dla tokenu API ponownym
    /// client_credentials, dla sesji w przeglądarce refresh tokenem. Odrzucony refresh token
    /// (invalid_grant) kończy sesję, chyba że na dysku jest nowszy z innej instancji.
    /// </summary>
    private async Task<string> AccessTokenAsync(bool force)
    {
        // The cached token is reused only while unexpired and not forced; SendAsync forces renewal
        // after a 401/403.
        if (!force && _accessToken != null && DateTime.UtcNow < _accessTokenExpires)
            return _accessToken;

        if (_credential == null)
            throw new EvvadorException("Nie jesteś zalogowany do evvador.");

        // Mode picks the grant: API mode replays the stored secret as client_credentials under
        // Login, browser mode spends the refresh token with the login client.
        Dictionary<string, string> form = Mode == EvvadorLoginMode.ApiToken
            ? new()
            {
                ["grant_type"] = "client_credentials",
                ["client_id"] = Login,
                ["client_secret"] = _credential
            }
            : new()
            {
                ["grant_type"] = "refresh_token",
                ["client_id"] = LoginClientId,
                ["refresh_token"] = _credential
            };

        try
        {
            var token = await RequestTokenAsync(form);
            // Refresh token może być rotowany - zapisujemy nowy.
            if (Mode != EvvadorLoginMode.ApiToken)
            {
                var refreshed = Str(token, "refresh_token");
                // Saving a rotated token at once lets other instances reading the file use it; an
                // empty or unchanged token leaves the file alone.
                if (refreshed.Length > 0 && refreshed != _credential)
                {
                    _credential = refreshed;
                    Save();
                }
            }
        }
        catch (EvvadorException ex) when (Mode != EvvadorLoginMode.ApiToken && ex.Code == "invalid_grant")
        {
            // Inny proces mógł w międzyczasie odświeżyć (i zrotować) refresh token - próbujemy zapisanego.
            var fresh = Load();
            // A credential is adopted only if the file holds a different one for the same mode; if
            // the repeated grant is rejected too, Load then returns the same value and the branch
            // below signs out, so the recursion ends.
            if (fresh._credential != null && fresh._credential != _credential && fresh.Mode == Mode)
            {
                _credential = fresh._credential;
                return await AccessTokenAsync(force: true);
            }

            // SignOut also clears the file, so other instances see the session as ended too.
            SignOut();
            throw new EvvadorException("Sesja evvador wygasła. Zaloguj się ponownie.");
        }

        // RequestTokenAsync set _accessToken on success, so it is non-null here.
        return _accessToken!;
    }

    /// <summary>Endpoint token realmu; zapisuje nowy access token i zwraca całą odpowiedź (refresh_token w niej jest rotowany).</summary>
    private async Task<JsonObject> RequestTokenAsync(Dictionary<string, string> form)
    {
        // OpenID Connect token endpoint under realms/{realm}; AuthUrl already ends in a slash.
        var tokenUrl = AuthUrl + "realms/" + Uri.EscapeDataString(Realm) + "/protocol/openid-connect/token";
        using var request = new HttpRequestMessage(HttpMethod.Post, tokenUrl) { Content = new FormUrlEncodedContent(form) };
        using var response = await Send(request);
        var body = await response.Content.ReadAsStringAsync();
        JsonObject? json = null;
        // A non-JSON body, e.g. an HTML error page, leaves json null and is reported with an empty
        // error code.
        try { json = JsonNode.Parse(body) as JsonObject; }
        catch (JsonException) { }

        // The error field becomes the exception Code that callers filter on, such as invalid_grant
        // in AccessTokenAsync.
        if (!response.IsSuccessStatusCode || json == null || Str(json, "access_token").Length == 0)
            throw new EvvadorException(DescribeTokenError(response.StatusCode, json), Str(json, "error"));

        _accessToken = Str(json, "access_token");
        // Missing expires_in counts as 60 seconds. Example: 300 gives expiry in 270 s; 20 gives
        // -10, raised to the 10-second floor.
        var expiresIn = int.TryParse(Str(json, "expires_in"), out var seconds) ? seconds : 60;
        _accessTokenExpires = DateTime.UtcNow.AddSeconds(Math.Max(10, expiresIn - 30)); // margines na opóźnienia
        // Every token response refreshes DisplayName, falling back to Login when the payload has
        // no preferred_username.
        DisplayName = TokenUser(_accessToken!) ?? Login;
        return json;
    }

    private static async Task<HttpResponseMessage> Send(HttpRequestMessage request,
        HttpCompletionOption completion = HttpCompletionOption.ResponseContentRead)
    {
        try
        {
            return await Http.SendAsync(request, completion);
        }
        catch (HttpRequestException ex)
        {
            // Network failures and the 60 s HttpClient timeout become EvvadorException, so
            // callers catch one exception type.
            throw new EvvadorException($"Brak połączenia z {request.RequestUri?.Host}: {ex.Message}");
        }
        catch (TaskCanceledException)
        {
            throw new EvvadorException($"{request.RequestUri?.Host} nie odpowiada.");
        }
    }

    private static string DescribeTokenError(HttpStatusCode status, JsonObject? json)
    {
        var error = Str(json, "error");
        var description = Str(json, "error_description");
        // An empty error means the body had no OAuth error field, so the HTTP status alone picks
        // the message.
        return error switch
        {
            "invalid_grant" => $"Logowanie odrzucone: {description}",
            "invalid_client" or "unauthorized_client" => "Nieprawidłowy token API (client id lub secret).",
            "" when status == HttpStatusCode.NotFound => "Nie znaleziono serwera logowania - sprawdź adres logowania i realm.",
            "" => $"Serwer logowania odpowiedział {(int)status} {status}.",
            _ => $"Logowanie nie powiodło się: {error} {description}".Trim()
        };
    }

    private static string DescribeApiError(HttpStatusCode status, string body)
    {
        var details = "";
        // Only a scalar details field is appended; a body that is not a JSON object leaves it
        // empty.
        try { details = Str(JsonNode.Parse(body) as JsonObject, "details"); }
        catch (JsonException) { }

        return status switch
        {
            HttpStatusCode.Unauthorized => "Evvador odrzuciło logowanie. Zaloguj się ponownie.",
            HttpStatusCode.Forbidden => $"Brak uprawnień do tego projektu lub automatyzacji w evvador." +
                                        (details.Length > 0 ? $" ({details})" : ""),
            HttpStatusCode.NotFound => $"Nie znaleziono w evvador - sprawdź adres API." +
                                       (details.Length > 0 ? $" ({details})" : ""),
            _ => $"Evvador odpowiedziało {(int)status} {status}." + (details.Length > 0 ? $" {details}" : "")
        };
    }

    /// <summary>Nazwa użytkownika (preferred_username) z payloadu JWT - tylko do wyświetlenia, bez weryfikacji podpisu.</summary>
    public static string? TokenUser(string jwt)
    {
        try
        {
            // Segment 1 of header.payload.signature, mapped from base64url back to standard
            // base64; a token without dots throws and yields null through the catch.
            var payload = jwt.Split('.')[1].Replace('-', '+').Replace('_', '/');
            // Pads to a multiple of four: length 10 gets two '=', length 12 gets none.
            payload = payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=');
            var json = JsonNode.Parse(Convert.FromBase64String(payload)) as JsonObject;
            return Str(json, "preferred_username") is { Length: > 0 } name ? name : null;
        }
        catch
        {
            return null;
        }
    }

    // --- magazyn ---


    public static string NormalizeUrl(string url)
    {
        var value = url.Trim();
        if (value.Length == 0) throw new EvvadorException("Podaj adres.");
        if (!value.Contains("://")) value = "https://" + value;
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) ||
            uri.Scheme is not ("https" or "http"))
            throw new EvvadorException($"Nieprawidłowy adres: {url}");

        // Zawsze z jednym końcowym "/" - ścieżki API są doklejane bezpośrednio.
        return uri.GetLeftPart(UriPartial.Path).TrimEnd('/') + "/";
    }

    private void Save()
    {
        // The whole file is rewritten each time; a null credential is saved as "" rather than
        // omitted, which Load reads as signed out.
        var obj = new JsonObject
        {
            ["authUrl"] = AuthUrl,
            ["apiUrl"] = ApiUrl,
            ["realm"] = Realm,
            ["mode"] = Mode.ToString(),
            ["login"] = Login,
            ["displayName"] = DisplayName,
            ["credential"] = _credential == null
                ? ""
                : Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(_credential), Entropy,
                    DataProtectionScope.CurrentUser))
        };
        Directory.CreateDirectory(Path.GetDirectoryName(StorePath)!);
        File.WriteAllText(StorePath, obj.ToJsonString(new() { WriteIndented = true }));
    }

    /// <summary>
    /// String values come back as they are, numbers and booleans as their JSON text (42 gives "42",
    /// true gives "true"); objects, arrays, null or missing members and a null obj give "".
    /// </summary>
    static string Str(JsonObject? obj, string name) =>
        obj?[name] is JsonValue v
            ? (v.TryGetValue<string>(out var s) ? s ?? "" : v.ToJsonString().Trim('"'))
            : "";
}

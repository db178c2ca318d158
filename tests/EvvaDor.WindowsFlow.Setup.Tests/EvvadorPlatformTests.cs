/*
 * Drives Setup's panels against the Platform fixture's HTTP service. It covers sign-in by API
 * token and through the browser, the attended page's project and automation lists, an execution's
 * files, token refresh and scenario codes read across pages. The panels follow the client that
 * EvvadorClient.Current gives, which is how a sign-in made here shows on a freshly created card.
 * Dispose signs that client out after every test so no session carries into the next. Client calls
 * go through Wait, and panel results that arrive later are polled with Setup.Until.
 */
using System.Net.Http;
using EvvaDor.WindowsFlow.ClassLibrary;

namespace EvvaDor.WindowsFlow.Setup.Tests;

/// <summary>Setup against the stand-in of the platform's HTTP side, as the app joins EvvadorClient and its panels.</summary>
public class EvvadorPlatformTests : IClassFixture<Platform>, IDisposable
{
    private readonly Platform _platform;
    private readonly EvvadorClient _client = EvvadorClient.Current;

    public EvvadorPlatformTests(Platform platform) => _platform = platform;

    public void Dispose() => Task.Run(_client.SignOut).Wait();

    private void SignInWithToken(string secret = Platform.Secret)
        => Wait(() => _client.SignInWithApiTokenAsync(_platform.AuthUrl, _platform.ApiUrl, Platform.Realm, Platform.ClientId, secret));

    /// <summary>Waits for the client off this thread, whose window context would otherwise wait for the waiting thread.</summary>
    private static T Wait<T>(Func<Task<T>> call) => Task.Run(call).GetAwaiter().GetResult();

    private static void Wait(Func<Task> call) => Task.Run(call).GetAwaiter().GetResult();

    /// <summary>
    /// Signs in through the browser stand-in. Mono's shell execute of a URL fails before it starts
    /// xdg-open, so the client falls back, as on Windows without a default browser, to the
    /// browsers registered under StartMenuInternet: there the stand-in is the browser.
    /// </summary>
    private void SignInThroughBrowser(Platform? platform = null)
    {
        platform ??= _platform;
        const string Key = @"SOFTWARE\Clients\StartMenuInternet\EvvadorStandIn";
        // Setting the unnamed value of shell\open\command makes the xdg-open script in the
        // repository's stubs folder the command this registered browser opens with.
        using (var command = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(Key + @"\shell\open\command"))
            command.SetValue(null, Path.Combine(Setup.RepoRoot, "stubs", "xdg-open"));
        try
        {
            Wait(() => _client.SignInWithBrowserAsync(platform.AuthUrl, platform.ApiUrl, Platform.Realm, CancellationToken.None));
        }
        finally
        {
            // The key is removed even when sign-in throws, so the registered browser never
            // outlives the call.
            Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(Key);
        }
    }

    [Fact]
    public void Sign_in_with_an_api_token_shows_the_user_on_the_card_and_sign_out_clears_it()
    {
        // The card exists before the sign-in, so the name it shows proves it follows the client's
        // later changes.
        using var card = new EvvadorProfilePanel();

        SignInWithToken();
        Assert.True(_client.IsSignedIn);
        Assert.Equal("service-account-" + Platform.ClientId, Setup.Field<Label>(card, "_name").Text);

        _client.SignOut();
        Assert.False(_client.IsSignedIn);
        Assert.NotEqual("service-account-" + Platform.ClientId, Setup.Field<Label>(card, "_name").Text);

        // A wrong secret is refused with the message the user sees and leaves the client signed
        // out.
        var refused = Assert.Throws<EvvadorException>(() => SignInWithToken("wrong"));
        Assert.Equal("Nieprawidłowy token API (client id lub secret).", refused.Message);
        Assert.False(_client.IsSignedIn);
    }

    [Fact]
    public void Sign_in_through_the_browser_follows_the_redirect_to_the_loopback_listener()
    {
        SignInThroughBrowser();

        Assert.Equal((EvvadorLoginMode.Browser, Platform.User), (_client.Mode, _client.DisplayName));
        Assert.Equal("Faktury", Wait(_client.GetProjectsAsync).Single().Name);
    }

    [Fact]
    public void The_attended_page_lists_projects_and_automations_and_their_download_validates()
    {
        SignInWithToken();
        using var form = new Form();
        var panel = new AttendedPanel { Dock = DockStyle.Fill };
        form.Controls.Add(panel);
        form.Show();
        var robots = Setup.Field<ComboBox>(panel, "_robots");

        Setup.Field<RadioButton>(panel, "_fromEvvador").Checked = true;
        // Only the published automation is listed until the drafts box is checked, which adds a
        // second entry.
        Setup.Until(() => robots.Items.Count == 1, 20, "the published automation");
        Assert.Equal("Faktury", Setup.Field<ComboBox>(panel, "_projects").Text);
        Assert.Equal("Księgowanie  (wersja 1.2.0)", robots.Items[0].ToString());
        Setup.Field<CheckBox>(panel, "_drafts").Checked = true;
        Setup.Until(() => robots.Items.Count == 2, 20, "the draft");

        var robot = (EvvadorRobot)robots.Items[0];
        var folder = Path.Combine(Setup.TempFolder(), "robot");
        Wait(() => _client.DownloadRobotAsync(robot, folder, _ => { }, CancellationToken.None));
        // Validate returning null means the downloaded folder is accepted as an automation, and
        // main.py holds the content the platform served.
        Assert.Null(AttendedRunner.Validate(folder));
        Assert.Equal("print('faktury')\n", File.ReadAllText(Path.Combine(folder, "robot", "main.py")));
    }

    [Fact]
    public void The_files_of_an_execution_are_listed_previewed_and_saved()
    {
        SignInWithToken();
        using var form = new Form();
        var panel = new ExecutionFilesPanel();
        form.Controls.Add(panel);
        form.Show();
        var list = Setup.Field<ListView>(panel, "_list");

        panel.SetRecord(new RunRecord { ExecutionId = Platform.ExecutionId, ProcessId = "proc-1", Folder = Setup.TempFolder() });
        Setup.Until(() => list.Items.Count == 2, 20, "the execution's files");
        Assert.Equal(new[] { "chart.png", "report.txt" }, list.Items.Cast<ListViewItem>().Select(i => i.Text));

        list.Items[1].Selected = true;
        var text = Setup.Field<TextBox>(panel, "_textPreview");
        // Selecting report.txt shows the text box with its content; then selecting chart.png alone
        // shows the picture box with the image 4 pixels wide.
        Setup.Until(() => text.Visible && text.Text.StartsWith("Zaksięgowano 3 faktury."), 20, "the text preview");
        list.Items[1].Selected = false;
        list.Items[0].Selected = true;
        var image = Setup.Field<PictureBox>(panel, "_imagePreview");
        Setup.Until(() => image.Visible && image.Image?.Width == 4, 20, "the image preview");

        var root = Setup.TempFolder();
        var files = list.Items.Cast<ListViewItem>().Select(i => (EvvadorOutputFile)i.Tag).ToList();
        // DownloadAsync is private, so it is called by reflection with the files, the target
        // folder and false. The returned task is then polled until it completes.
        var download = (Task<List<string>?>)typeof(ExecutionFilesPanel).GetMethod("DownloadAsync", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
            .Invoke(panel, new object[] { files, root, false })!;
        Setup.Until(() => download.IsCompleted, 20, "the download");
        Assert.Equal("Zaksięgowano 3 faktury.\n", File.ReadAllText(Path.Combine(root, "report.txt")));
        Assert.True(File.Exists(Path.Combine(root, "chart.png")));
    }

    [Fact]
    public void An_expired_access_token_is_replaced_while_a_refresh_token_used_elsewhere_ends_the_session()
    {
        // The platform's tokens last 2 s; the client keeps one for at least 10 s.
        using var platform = new Platform(tokenSeconds: 2);
        Wait(() => _client.SignInWithApiTokenAsync(platform.AuthUrl, platform.ApiUrl, Platform.Realm, Platform.ClientId, Platform.Secret));
        // Sleeping past the 2-second lifetime makes the next call meet an expired access token.
        // The call still succeeding shows the client obtained a new one.
        Thread.Sleep(3000);
        Assert.Single(Wait(_client.GetProjectsAsync));

        SignInThroughBrowser(platform);
        // Another process refreshes with the stored token and keeps the rotated one to itself.
        var stored = Setup.Field<string>(_client, "_credential");
        using (var http = new HttpClient())
            Assert.True(http.PostAsync(platform.AuthUrl + "realms/evvador/protocol/openid-connect/token", new FormUrlEncodedContent(new Dictionary<string, string>
                { ["grant_type"] = "refresh_token", ["client_id"] = "evvador-login", ["refresh_token"] = stored })).Result.IsSuccessStatusCode);
        // This waits until this session's access token has also expired, so the next call has to
        // use the refresh token that the request above already rotated away.
        Thread.Sleep(3000);

        // A failed refresh ends the session: the call throws the session-expired message and the
        // client is signed out.
        var expired = Assert.Throws<EvvadorException>(() => Wait(_client.GetProjectsAsync));
        Assert.Equal("Sesja evvador wygasła. Zaloguj się ponownie.", expired.Message);
        Assert.False(_client.IsSignedIn);
    }

    [Fact]
    public void Automations_are_read_from_every_page_of_scenario_codes()
    {
        SignInWithToken();

        var published = Wait(() => _client.GetWindowsRobotsAsync("p1", publishedOnly: true));
        var all = Wait(() => _client.GetWindowsRobotsAsync("p1", publishedOnly: false));

        Assert.Equal(new[] { "c1" }, published.Select(r => r.ScenarioCodeId));
        // Without publishedOnly, code c2 of scenario s2 also comes back. Sorting by code makes the
        // check independent of the order in which the pages arrive.
        Assert.Equal(new[] { ("c1", "s1"), ("c2", "s2") }, all.Select(r => (r.ScenarioCodeId, r.ScenarioId)).OrderBy(r => r.Item1));
    }
}

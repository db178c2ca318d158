/*
 * Drives each setup page directly, without the main window. It covers the broker page's connection
 * test against a local broker and its save into Tools/Settings.json, the inspection grid and its
 * fix callbacks, the Java page's EBS_JAVA_HOME choice and exception-site list, and the robot
 * accounts page. Each test builds its install folder with Setup.InstallFolder, finds buttons by
 * their label through Setup.All, and reads or sets private controls through Setup.Field.
 * Asynchronous results are awaited with Setup.Until, which pumps the UI thread while it waits.
 */
using EvvaDor.WindowsFlow.ClassLibrary;
using EvvaDor.WindowsFlow.ClassLibrary.Model;
using RabbitMQ.Client;

namespace EvvaDor.WindowsFlow.Setup.Tests;

/// <summary>The setup pages of the main window, each job as the page runs it.</summary>
public class SetupPageTests
{
    /// <summary>
    /// Settings.json text for a broker on localhost with the evvador login, the given password and
    /// a fixed operator name.
    /// </summary>
    private static string Broker(string password) =>
        $$"""{ "brokerconsoleurl": "localhost", "brokerconsolelogin": "evvador", "brokerconsolepassword": "{{password}}", "operatorName": "setup-test" }""";

    private static string TestBroker(BrokerPage page)
    {
        // The label is fetched before the click so the wait can poll its text. The wait ends on
        // either outcome's prefix and allows 30 seconds.
        var result = Setup.Field<Label>(page, "_result");
        Setup.All<Button>(page).Single(b => b.Text == "Testuj połączenie").PerformClick();
        Setup.Until(() => result.Text.StartsWith("Połączono") || result.Text.StartsWith("Nie udało się"), 30, "the broker test");
        return result.Text;
    }

    [Fact]
    public void The_broker_test_connects_over_tls_with_the_right_password_and_names_the_refusal_of_a_wrong_one()
    {
        // The platform's side: the exchange the test looks for.
        using (var connection = new ConnectionFactory { UserName = "evvador", Password = "evvador" }.CreateConnectionAsync().GetAwaiter().GetResult())
        using (var channel = connection.CreateChannelAsync().GetAwaiter().GetResult())
            channel.ExchangeDeclareAsync("tasks", ExchangeType.Topic, durable: true).GetAwaiter().GetResult();
        // Both pages share the broker address and login and differ only in password, so the two
        // results isolate the credential check.
        using var right = new BrokerPage(Setup.InstallFolder(Broker("evvador")));
        using var wrong = new BrokerPage(Setup.InstallFolder(Broker("wrong")));

        // The right password is reported against port 5671, the TLS port the test name refers to;
        // the wrong one shows the broker's ACCESS_REFUSED reason.
        Assert.StartsWith("Połączono z localhost:5671.", TestBroker(right));
        Assert.StartsWith("Nie udało się połączyć: ACCESS_REFUSED", TestBroker(wrong));
    }

    [Fact]
    public void Saved_broker_fields_are_read_back_by_the_library()
    {
        // The existing file holds only destinationFolder, which no page field touches; the final
        // assertion shows that saving keeps it.
        var install = Setup.InstallFolder("""{ "destinationFolder": "/data" }""");
        using var page = new BrokerPage(install);
        Setup.Field<TextBox>(page, "_url").Text = "broker.example";
        Setup.Field<TextBox>(page, "_login").Text = "agent";
        Setup.Field<TextBox>(page, "_operator").Text = "sap-vm-01";
        Setup.Field<NumericUpDown>(page, "_licences").Value = 3;

        Setup.All<Button>(page).Single(b => b.Text == "Zapisz").PerformClick();

        var settings = Utils.ReadFromJson<InstallationSettings>(File.ReadAllText(Path.Combine(install, "Tools", "Settings.json")))!;
        Assert.Equal(("amqps://broker.example:5671", "agent", "sap-vm-01", 3, "/data"),
            (settings.BrokerConsoleUrl, settings.BrokerConsoleLogin, settings.OperatorName, settings.NumberOfLicensesRDS, settings.DestinationFolder));
    }

    [Fact]
    public void The_inspection_marks_a_missing_tool_with_its_fix()
    {
        // Settings.json is empty JSON and Tools holds only an empty evvador-cli.exe. That tool
        // therefore passes, wfreerdp.exe is missing, and the broker check can only warn.
        var install = Setup.InstallFolder("{}");
        File.WriteAllText(Path.Combine(install, "Tools", "evvador-cli.exe"), "");
        // Collects each name passed to the fix callback, so the test can see which page a fix
        // asked to open.
        var opened = new List<string>();
        using var page = new InspectionPage(install, opened.Add);

        page.RefreshAsync().GetAwaiter().GetResult();

        // Rows are keyed by their Name cell; two rows with the same name would make ToDictionary
        // throw.
        var rows = Setup.All<DataGridView>(page).Single().Rows.Cast<DataGridViewRow>().ToDictionary(r => (string)r.Cells["Name"].Value);
        Assert.Equal((CheckState.Ok, ""), (rows["evvador-cli.exe"].Cells["State"].Value, rows["evvador-cli.exe"].Cells["Fix"].Value));
        Assert.Equal((CheckState.Error, "Wskaż plik..."), (rows["wfreerdp.exe"].Cells["State"].Value, rows["wfreerdp.exe"].Cells["Fix"].Value));
        Assert.Equal(CheckState.Warning, rows["Połączenie z brokerem"].Cells["State"].Value);

        // Runs the checks again without the page to reach the accounts check's Fix delegate and
        // call it. The callback then receives that check's own name.
        var checks = Inspection.RunAsync(install, opened.Add).GetAwaiter().GetResult();
        checks.Single(c => c.Name == "Konta robotów").Fix!();
        Assert.Equal(new[] { "Konta robotów" }, opened);
    }

    [Fact]
    public void The_chosen_java_becomes_the_agents_and_exception_sites_are_validated_and_saved_into_the_deployment_folder()
    {
        // Mono has no Program Files folder, so the page looks for Java under the current folder.
        var jre = Path.Combine("Java", "jre-test");
        Directory.CreateDirectory(Path.Combine(jre, "bin"));
        File.WriteAllText(Path.Combine(jre, "bin", "java.exe"), "");
        using var page = new JavaPage();
        var sites = Setup.Field<TextBox>(page, "_sites");
        var status = Setup.Field<Label>(page, "_status");
        var save = Setup.All<Button>(page).Single(b => b.Text == "Zapisz wyjątki witryn");

        var installs = Setup.Field<ListBox>(page, "_installs");
        // The install list holds JavaInstall items. Choosing the one named jre-test and clicking
        // the set button reports its relative path in the status.
        installs.SelectedItem = installs.Items.Cast<JavaInstall>().Single(java => java.Name == "jre-test");
        Setup.All<Button>(page).Single(b => b.Text == "Ustaw jako EBS_JAVA_HOME").PerformClick();
        Assert.Equal($"Ustawiono EBS_JAVA_HOME: {jre}.", status.Text);

        // The ftp line is refused with a message that names it.
        sites.Text = "https://ebs.example\r\nftp://files.example";
        save.PerformClick();
        Assert.Contains("„ftp://files.example” nie jest adresem http(s)", status.Text);

        // The third line differs from the first only in letter case, so it is dropped as a
        // duplicate. Two sites are saved and read back in order with the first spelling.
        sites.Text = "https://ebs.example\r\nhttp://forms.example:8000\r\nhttps://EBS.example";
        save.PerformClick();
        Assert.Equal("Zapisano wyjątków witryn: 2.", status.Text);
        Assert.Equal(new[] { "https://ebs.example", "http://forms.example:8000" }, JavaSetup.ReadExceptionSites());
        Assert.True(File.Exists(Path.Combine(JavaSetup.DeploymentDir, "deployment.config")));
    }

    [Fact]
    public void The_accounts_page_lists_the_configured_accounts_and_shows_why_windows_cannot_be_read()
    {
        // In the JSON the doubled backslash is an escape, so the second account is FIRMA\robot2
        // with one backslash, which is also what the C# literal in the assertion holds.
        using var page = new AccountsPage(Setup.InstallFolder("""{ "robotAccounts": ["robot1", "FIRMA\\robot2"] }"""));

        // Rows keep the order of robotAccounts, and the status label still reports that Windows
        // accounts could not be read.
        var rows = Setup.All<ListView>(page).Single().Items.Cast<ListViewItem>().Select(i => i.Text);
        Assert.Equal(new[] { "robot1", "FIRMA\\robot2" }, rows);
        Assert.Contains("Nie udało się odczytać kont Windows:", Setup.Field<Label>(page, "_status").Text);
    }
}

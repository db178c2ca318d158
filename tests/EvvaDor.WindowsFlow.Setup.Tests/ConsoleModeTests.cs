/*
 * Drives Setup's command-line modes and checks their exit codes and console text. --import merges
 * a JSON file into the installation's Settings.json, and --run prepares a robot folder's
 * environment and runs it. Exit code 0 means success, 1 a failed import or robot, and 2 a refused
 * folder.
 */
namespace EvvaDor.WindowsFlow.Setup.Tests;

/// <summary>Setup's console modes, started under Mono as the README says.</summary>
public class ConsoleModeTests
{
    [Fact]
    public void Import_merges_the_keys_into_Settings_json_and_keeps_a_backup()
    {
        var install = Setup.InstallFolder("""{ "brokerconsoleurl": "amqps://old:5671", "operatorName": "a", "custom": 1 }""");
        var import = Path.Combine(Setup.TempFolder(), "import.json");
        File.WriteAllText(import, """{ "operatorName": "sap-vm-01", "realmName": "r1" }""");

        var (code, _, _) = Setup.Run("--install-dir", install, "--import", import);

        Assert.Equal(0, code);
        var settings = SettingsStore.Load(install);
        // Key names match regardless of case: brokerconsoleurl is read as BrokerConsoleUrl and
        // keeps its value, operatorName takes the imported value, and realmName is added.
        Assert.Equal(("amqps://old:5671", "sap-vm-01", "r1"), (settings.GetString("BrokerConsoleUrl"), settings.GetString("OperatorName"), settings.GetString("RealmName")));
        // The Replace turns the compact form into the spaced one, so the backup check passes
        // however that file is indented.
        Assert.Contains("\"operatorName\": \"a\"", File.ReadAllText(Path.Combine(install, "Tools", "Settings.json.bak")).Replace("\"operatorName\":\"a\"", "\"operatorName\": \"a\""));
    }

    [Fact]
    public void Import_of_a_missing_or_broken_file_fails_with_its_reason()
    {
        var install = Setup.InstallFolder("{}");
        var broken = Path.Combine(Setup.TempFolder(), "broken.json");
        File.WriteAllText(broken, "{ not json");

        foreach (var file in new[] { broken, Path.Combine(Setup.TempFolder(), "missing.json") })
        {
            var (code, _, error) = Setup.Run("--install-dir", install, "--import", file);
            Assert.Equal(1, code);
            Assert.Contains($"Import of {file} failed", error);
        }
        // Neither failure touches Settings.json, which still holds exactly its original text.
        Assert.Equal("{}", File.ReadAllText(Path.Combine(install, "Tools", "Settings.json")));
    }

    [Fact]
    public void Run_refuses_a_folder_without_a_manifest()
    {
        var (code, _, error) = Setup.Run("--run", Setup.TempFolder());

        Assert.Equal(2, code);
        Assert.Contains("nie wygląda na automatyzację", error);
    }

    [Fact]
    public void Run_copies_the_robot_builds_its_environment_once_and_runs_it()
    {
        var robot = Setup.RobotFolder();

        var first = Setup.Run("--run", robot);
        var second = Setup.Run("--run", robot);
        // The second run finds the environment current and skips building it; --rebuild-env forces
        // a build again.
        var rebuilt = Setup.Run("--run", robot, "--rebuild-env");

        Assert.Equal((0, 0, 0), (first.ExitCode, second.ExitCode, rebuilt.ExitCode));
        Assert.Contains("[stdout] robot ok", first.Output);
        Assert.Contains("Budowanie środowiska automatyzacji", first.Output);
        Assert.Contains("Środowisko automatyzacji jest aktualne - pomijam env.", second.Output);
        Assert.Contains("Budowanie środowiska automatyzacji", rebuilt.Output);
        Assert.Contains("Automatyzacja zakończyła się poprawnie", second.Output);
    }

    [Fact]
    public void Run_of_a_robot_that_fails_exits_with_1()
    {
        var (code, output, _) = Setup.Run("--run", Setup.RobotFolder("sys.exit(4)"));

        Assert.Equal(1, code);
        // The wrapper reports failure as 1, while the robot's own exit code, 4 here, appears in
        // the output.
        Assert.Contains("Exit Code: 4", output);
    }
}

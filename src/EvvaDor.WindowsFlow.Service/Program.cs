/*
 * Runs either as a one-shot installer and uninstaller or as the service itself. When any argument
 * contains "nstall", the process registers or removes the service through sc and then exits
 * without starting a host. Otherwise it builds a generic host, registered as a Windows service,
 * and runs WindowsBackgroundService until the host stops. Install saves the command-line settings
 * to Tools/Settings.json beside the executable before it registers the service.
 */
using CliWrap;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging.Configuration;
using Microsoft.Extensions.Logging.EventLog;
using System.Text.Json;
using EvvaDor.WindowsFlow.ClassLibrary.Model;
using EvvaDor.WindowsFlow.Service;
internal class Program
{
    private static async Task Main(string[] args)
    {
        if (args.Length >= 1)
        {
            // The substring check matches both /Install and /Uninstall. If a matching argument
            // appears but args[0] fits neither branch, nothing is done and the process returns
            // with exit code 0, so the host never starts.
            if (args.Any(x => x.Contains("nstall")))
            {
                try
                {
                    if (args[0].StartsWith("/Install"))
                    {
                        string filePath = Path.Combine(AppContext.BaseDirectory, "EvvaDor.WindowsFlow.Service.exe");
                        // Install expects six arguments in order: the flag, broker URL, login,
                        // password, destination folder and RDS license count. Fewer arguments or a
                        // non-integer count throw here, before any file is written, and the catch
                        // turns that into exit code 1.
                        InstallationSettings installationSettings = new InstallationSettings()
                        {
                            BrokerConsoleUrl = args[1],
                            BrokerConsoleLogin = args[2],
                            BrokerConsolePassword = args[3],
                            DestinationFolder = args[4],
                            NumberOfLicensesRDS = int.Parse(args[5])
                        };
                        string installationSettingJson = JsonSerializer.Serialize(installationSettings);
                        string toolsDirPath = Path.Combine(AppContext.BaseDirectory, "Tools");
                        // CreateDirectory succeeds if the folder already exists. Because the
                        // settings are written before sc create, they stay on disk even when
                        // service creation fails.
                        Directory.CreateDirectory(toolsDirPath);
                        File.WriteAllText(Path.Combine(toolsDirPath, "Settings.json"), installationSettingJson);

                        // CliWrap throws on a non-zero sc exit code, so a failed create skips the
                        // start. The image path is quoted, so a folder with spaces names one program.
                        await Cli.Wrap("sc")
                            .WithArguments(new[] { "create", "EvvaDor WindowsFlow Service", "binPath=", $"\"{filePath}\"", "start=", "auto" })
                            .ExecuteAsync();

                        await Cli.Wrap("sc")
                            .WithArguments(new[] { "start", "EvvaDor WindowsFlow Service" })
                            .ExecuteAsync();
                    }

                    else if (args[0] == "/Uninstall")
                    {
                        // Stop precedes delete; a failed stop (for example the service is not
                        // running) does not skip delete.
                        await Cli.Wrap("sc")
                            .WithArguments(new[] { "stop", "EvvaDor WindowsFlow Service" })
                            .WithValidation(CommandResultValidation.None)
                            .ExecuteAsync();

                        await Cli.Wrap("sc")
                            .WithArguments(new[] { "delete", "EvvaDor WindowsFlow Service" })
                            .ExecuteAsync();
                    }
                }
                catch (Exception ex)
                {
                    // Errors are printed and the process exits with a failure code.
                    Console.WriteLine(ex);
                    Environment.ExitCode = 1;
                }
                return;
            }
        }

        var builder = Host.CreateApplicationBuilder(args);
        builder.Services.AddWindowsService(options =>
        {
            options.ServiceName = "EvvaDor WindowsFlow Service";
        });
        // Binds EventLogSettings to the Logging:EventLog configuration section so the event-log
        // provider's options can be set in configuration.
        LoggerProviderOptions.RegisterProviderOptions<
            EventLogSettings, EventLogLoggerProvider>(builder.Services);
        builder.Services.AddHostedService<WindowsBackgroundService>();

        var host = builder.Build();
        // Run blocks until the host shuts down, for example when the service control manager stops
        // the service.
        host.Run();
    }
}

/*
 * Detects whether the process has administrator rights and restarts the same executable elevated
 * through the shell's runas verb. Each argument is quoted so it reaches the new process unchanged.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Security.Principal;
using System.Text;

namespace EvvaDor.WindowsFlow.Setup;

public static class Elevation
{
    /// <summary>
    /// Evaluated once, when the type is first used.
    /// </summary>
    public static bool IsAdministrator { get; } = new WindowsPrincipal(WindowsIdentity.GetCurrent())
        .IsInRole(WindowsBuiltInRole.Administrator);

    /// <summary>
    /// Returns true once the start is requested and false when Start throws Win32Exception, such as
    /// when the elevation prompt is declined; the current process keeps running.
    /// </summary>
    public static bool Relaunch(params string[] arguments)
    {
        try
        {
            Process.Start(new ProcessStartInfo(Environment.ProcessPath!)
            {
                UseShellExecute = true,
                Verb = "runas",
                Arguments = string.Join(" ", arguments.Select(Quote))
            });
            return true;
        }
        catch (Win32Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Standardowe cytowanie argumentu zgodne z CommandLineToArgvW, tak zeby cudzyslowy,
    /// backslashe i spacje przetrwaly ponowne uruchomienie.
    /// </summary>
    internal static string Quote(string argument)
    {
        // An empty argument still gets quotes; backslashes are doubled only before a quote or the
        // closing quote, so C:\a b\ becomes "C:\a b\\".
        if (argument.Length > 0 && argument.IndexOfAny([' ', '\t', '"']) < 0)
            return argument;
        var result = new StringBuilder("\"");
        var backslashes = 0;
        foreach (var ch in argument)
        {
            if (ch == '\\')
            {
                backslashes++;
                continue;
            }
            result.Append('\\', ch == '"' ? backslashes * 2 + 1 : backslashes);
            backslashes = 0;
            result.Append(ch);
        }
        result.Append('\\', backslashes * 2).Append('"');
        return result.ToString();
    }
}

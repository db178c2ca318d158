/*
 * Turns a wfreerdp exit code into a sentence for the operator. The code is split into a class and
 * a reason number, which are looked up in two tables. For reasons meaning the session was taken
 * over or ended, a hint is added when the machine runs a client edition of Windows. Describe(int)
 * reads the edition from the registry, while the internal overload takes it as a parameter, so the
 * text can be built without the registry.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace EvvaDor.WindowsFlow.ClassLibrary;

/// <summary>
/// Turns a FreeRDP exit code into a readable reason: the high bits carry the class of the
/// code (a disconnect reason or a connect error), the low 16 bits the code itself.
/// </summary>
public static class RdpDiagnosis
{
    private const int ErrInfoClass = 0x00010000; // reason for LOGOFF/DISCONNECT
    private const int ConnectClass = 0x00020000; // reason raised while connecting

    /// <summary>
    /// A message naming why the RDP session could not be established, with the exit code.
    /// </summary>
    public static string Describe(int exitCode)
    {
        return Describe(exitCode, IsClientWindows());
    }

    /// <param name="clientWindows">Whether the machine runs a client edition of Windows.</param>
    internal static string Describe(int exitCode, bool clientWindows)
    {
        var number = $"wfreerdp exit code {exitCode} (0x{exitCode:X})";
        // Masking with 0x7FFF0000 drops the sign bit, so a negative exit code is classed by its
        // remaining bits. Example: 0x00020009 (131081) gives class 0x00020000 and code 9, which
        // reads as a logon failure.
        var reasonClass = exitCode & 0x7FFF0000;
        var reasonCode = exitCode & 0xFFFF;
        string? reason = reasonClass switch
        {
            ErrInfoClass => reasonCode switch
            {
                1 or 2 or 11 => "the server disconnected the session administratively",
                3 => "the session hit the idle timeout",
                4 => "the logon did not finish in time on the server",
                5 => "another connection took over this user's session",
                7 => "the server denied the connection",
                9 => "the account has no right to log on over Remote Desktop (add it to Remote Desktop Users)",
                10 => "the server requires fresh credentials",
                12 => "the session was logged off on the server right after logon",
                _ => null,
            },
            ConnectClass => reasonCode switch
            {
                6 or 13 => "could not connect to the RDP listener - is Remote Desktop enabled and rdpHost correct?",
                8 or 12 => "TLS/NLA negotiation failed",
                9 or 20 or 21 => "logon failed - check the robot account password (configurator, Robot accounts, 'Check logon')",
                10 or 22 or 26 => "the account is not allowed to log on over Remote Desktop (add it to Remote Desktop Users)",
                14 or 15 or 19 => "the robot account password has expired or must be changed",
                18 => "the robot account is disabled",
                24 => "the robot account is locked out",
                25 => "the robot account has expired",
                _ => null,
            },
            _ => null,
        };

        // Only these disconnect reasons mean the session was taken over or ended. Each has a
        // non-null text in the table above, so the append below never starts from null.
        var noSession = reasonClass == ErrInfoClass
                        && reasonCode is 1 or 2 or 5 or 11 or 12;
        if (clientWindows && noSession)
        {
            reason += ". This is a client edition of Windows, which allows only one interactive " +
                      "session at a time: the robot cannot log on while someone else is signed in. " +
                      "Sign out of the console (locking is not enough) or run the agent on Windows " +
                      "Server with Remote Desktop Services";
        }

        // An unknown class or code still yields a message, carrying only the number.
        return reason != null
            ? $"RDP session could not be established: {reason} [{number}]"
            : "RDP session could not be established: " + number;
    }

    public static bool IsClientWindows()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
            // A missing key or value gives false, and so does any registry exception below, which
            // leaves out the client-edition hint.
            return string.Equals(key?.GetValue("InstallationType") as string, "Client", StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }
}

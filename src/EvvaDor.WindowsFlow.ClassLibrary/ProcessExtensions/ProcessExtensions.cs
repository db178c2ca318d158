/*
 * Launches a program from a service onto the interactive desktop of a named user's active Windows
 * session and returns the new process id. StartProcessAsCurrentUser picks the first active session
 * of that user and takes its token. It duplicates the token into a primary token, builds the
 * user's environment block from it and passes both to CreateProcessAsUser. The finally block
 * releases every native handle and the environment block whether the launch succeeds or throws, so
 * the caller receives only a PID. Steps are logged only when a debug log path is given.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using EvvaDor.WindowsFlow.ClassLibrary;

namespace EvvaDor.WindowsFlow.ProcessExtensions;

/// <summary>
/// Starts a program from the service (session 0) on the interactive desktop of a user's session:
/// the session from WTS, its user token (WTSQueryUserToken), a primary copy of it
/// (DuplicateTokenEx), the user's environment block and CreateProcessAsUser.
/// </summary>
public static class ProcessExtensions
{
    /// <summary>
    /// The environment block from CreateEnvironmentBlock is Unicode, so CREATE_UNICODE_ENVIRONMENT
    /// must go with it. The console flag is chosen by windowStyle.
    /// </summary>
    private const uint CREATE_UNICODE_ENVIRONMENT = 0x00000400;
    private const uint CREATE_NEW_CONSOLE = 0x00000010;
    private const uint CREATE_NO_WINDOW = 0x08000000;
    private const uint MAXIMUM_ALLOWED = 0x02000000;
    /// <summary>
    /// Without STARTF_USESHOWWINDOW, CreateProcessAsUser ignores wShowWindow, and SW_SHOW/SW_HIDE
    /// would have no effect.
    /// </summary>
    private const int STARTF_USESHOWWINDOW = 0x00000001;
    private const short SW_SHOW = 5;
    private const short SW_HIDE = 0;

    private enum SECURITY_IMPERSONATION_LEVEL { SecurityAnonymous, SecurityIdentification, SecurityImpersonation, SecurityDelegation }

    /// <summary>
    /// TokenPrimary is 1, matching the Win32 value, because CreateProcessAsUser needs a primary
    /// token.
    /// </summary>
    private enum TOKEN_TYPE { TokenPrimary = 1, TokenImpersonation }

    /// <summary>
    /// CharSet.Unicode marshals the string fields as wide strings, matching the Unicode
    /// CreateProcessAsUser chosen by its own CharSet.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct STARTUPINFO
    {
        public int cb;
        public string lpReserved;
        public string lpDesktop;
        public string lpTitle;
        public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
        public short wShowWindow;
        public short cbReserved2;
        public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct PROCESS_INFORMATION
    {
        public IntPtr hProcess, hThread;
        public int dwProcessId, dwThreadId;
    }

    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSQueryUserToken(uint sessionId, out IntPtr token);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool DuplicateTokenEx(IntPtr existingToken, uint desiredAccess, IntPtr tokenAttributes,
        SECURITY_IMPERSONATION_LEVEL impersonationLevel, TOKEN_TYPE tokenType, out IntPtr newToken);

    [DllImport("userenv.dll", SetLastError = true)]
    private static extern bool CreateEnvironmentBlock(out IntPtr environment, IntPtr token, bool inherit);

    [DllImport("userenv.dll", SetLastError = true)]
    private static extern bool DestroyEnvironmentBlock(IntPtr environment);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CreateProcessAsUser(IntPtr token, string? applicationName, string commandLine,
        IntPtr processAttributes, IntPtr threadAttributes, bool inheritHandles, uint creationFlags,
        IntPtr environment, string currentDirectory, ref STARTUPINFO startupInfo, out PROCESS_INFORMATION processInformation);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(IntPtr handle);

    /// <summary>
    /// Starts <paramref name="appPath"/> in the active session of <paramref name="userName"/>;
    /// every step goes to <paramref name="debugLogPath"/>. Throws when a step fails.
    /// </summary>
    /// <returns>The new process id.</returns>
    public static int StartProcessAsCurrentUser(string appPath, string userName, string cmdLine, string workDir,
        bool windowStyle = true, string debugLogPath = "")
    {
        void Debug(string message)
        {
            if (!string.IsNullOrEmpty(debugLogPath)) LoggingUtils.Log(debugLogPath, "[StartProcessAsCurrentUser] " + message);
        }

        // Reads the last Win32 error straight after the failed call, before logging can overwrite
        // it. It returns the exception rather than throwing it, so call sites write throw
        // Fail(...).
        Exception Fail(string step)
        {
            var error = Marshal.GetLastWin32Error();
            var exception = new Win32Exception(error, $"{step} failed with Win32 error {error}: {new Win32Exception(error).Message}");
            Debug(exception.Message);
            return exception;
        }

        Debug($"Application: {appPath}, user: {userName}, arguments: {cmdLine}, directory: {workDir}");

        var sessions = WindowsSessions.Enumerate();
        // The first active session of the user is used, and disconnected sessions are skipped. The
        // int? cast makes FirstOrDefault give null rather than session 0 when nothing matches.
        var sessionId = sessions
            .Where(s => s.State == SessionState.Active && WindowsSessions.IsSameUser(s, userName))
            .Select(s => (int?)s.Id)
            .FirstOrDefault();
        Debug("Sessions:\n" + WindowsSessions.Describe(sessions));
        if (sessionId == null)
        {
            var exception = new InvalidOperationException($"User '{userName}' has no active session.");
            Debug(exception.Message);
            throw exception;
        }
        Debug($"Session of '{userName}': {sessionId}");

        var userToken = IntPtr.Zero;
        var primaryToken = IntPtr.Zero;
        var environment = IntPtr.Zero;
        var processInformation = new PROCESS_INFORMATION();
        try
        {
            if (!WTSQueryUserToken((uint)sessionId.Value, out userToken)) throw Fail("WTSQueryUserToken");
            Debug("WTSQueryUserToken succeeded");

            // The session token is copied as a primary token with maximum allowed access, the kind
            // CreateProcessAsUser accepts.
            if (!DuplicateTokenEx(userToken, MAXIMUM_ALLOWED, IntPtr.Zero, SECURITY_IMPERSONATION_LEVEL.SecurityIdentification,
                    TOKEN_TYPE.TokenPrimary, out primaryToken)) throw Fail("DuplicateTokenEx");
            Debug("DuplicateTokenEx succeeded");

            // With inherit false, the block holds the user's own variables, not this service's.
            if (!CreateEnvironmentBlock(out environment, primaryToken, false)) throw Fail("CreateEnvironmentBlock");
            Debug("CreateEnvironmentBlock succeeded");

            // winsta0\default places the window on the user's interactive desktop instead of the
            // service's.
            var startupInfo = new STARTUPINFO
            {
                cb = Marshal.SizeOf<STARTUPINFO>(),
                lpDesktop = "winsta0\\default",
                dwFlags = STARTF_USESHOWWINDOW,
                wShowWindow = windowStyle ? SW_SHOW : SW_HIDE,
            };
            // windowStyle true gives 0x400|0x10 = 0x410, a new visible console. False gives
            // 0x400|0x08000000 = 0x08000400, no console window.
            var flags = CREATE_UNICODE_ENVIRONMENT | (windowStyle ? CREATE_NEW_CONSOLE : CREATE_NO_WINDOW);

            // The quoted application path is repeated as the first token, so the child sees its
            // own path before cmdLine's arguments. For example, C:\a.exe with -x gives "C:\a.exe"
            // -x.
            if (!CreateProcessAsUser(primaryToken, appPath, $"\"{appPath}\" {cmdLine}", IntPtr.Zero, IntPtr.Zero, false,
                    flags, environment, workDir, ref startupInfo, out processInformation)) throw Fail("CreateProcessAsUser");
            Debug($"CreateProcessAsUser succeeded: PID {processInformation.dwProcessId}");
            return processInformation.dwProcessId;
        }
        finally
        {
            // The process and thread handles are closed even on success. Only the PID leaves this
            // method, and closing a handle does not end the process.
            if (processInformation.hThread != IntPtr.Zero) CloseHandle(processInformation.hThread);
            if (processInformation.hProcess != IntPtr.Zero) CloseHandle(processInformation.hProcess);
            if (environment != IntPtr.Zero) DestroyEnvironmentBlock(environment);
            if (primaryToken != IntPtr.Zero) CloseHandle(primaryToken);
            if (userToken != IntPtr.Zero) CloseHandle(userToken);
        }
    }
}

using System.Runtime.InteropServices;
using EvvaDor.WindowsFlow.ClassLibrary.RobotAccounts;

namespace EvvaDor.WindowsFlow.ClassLibrary;

/// <summary>
/// Reads Terminal Services sessions on the local machine and can log one off.
/// </summary>
public static class WindowsSessions
{
    [DllImport("wtsapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern int WTSEnumerateSessionsW(IntPtr hServer, int reserved, int version,
        ref IntPtr ppSessionInfo, ref int pCount);

    [DllImport("wtsapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool WTSQuerySessionInformationW(IntPtr hServer, int sessionId, WtsInfoClass infoClass,
        out IntPtr ppBuffer, out int pBytesReturned);

    [DllImport("wtsapi32.dll")]
    private static extern void WTSFreeMemory(IntPtr memory);

    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSLogoffSession(IntPtr hServer, int sessionId, bool bWait);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WTS_SESSION_INFO
    {
        public uint SessionID;

        [MarshalAs(UnmanagedType.LPWStr)]
        public string pWinStationName;

        public int State;
    }

    private enum WtsInfoClass
    {
        WTSUserName = 5,
        WTSDomainName = 7
    }

    /// <summary>Lists every session on the local machine.</summary>
    /// <returns>An empty list when the call fails; never null.</returns>
    public static List<SessionInfo> Enumerate()
    {
        var result = new List<SessionInfo>();
        var buffer = IntPtr.Zero;
        var count = 0;

        // Version must be 1 and reserved 0; a zero return means failure, and nothing has been
        // allocated then, so there is nothing to free.
        if (WTSEnumerateSessionsW(IntPtr.Zero, 0, 1, ref buffer, ref count) == 0)
        {
            return result;
        }

        try
        {
            // Entries are packed back to back, so entry i starts at buffer + i * size. The struct
            // layout must match the native one for this stride to be right.
            var size = Marshal.SizeOf<WTS_SESSION_INFO>();

            for (var i = 0; i < count; i++)
            {
                var raw = Marshal.PtrToStructure<WTS_SESSION_INFO>(buffer + i * size);
                // The native id is unsigned; the cast keeps it as the int the other WTS calls
                // take.
                var id = (int)raw.SessionID;

                result.Add(new SessionInfo(
                    id,
                    raw.pWinStationName ?? string.Empty,
                    (SessionState)raw.State,
                    QueryString(id, WtsInfoClass.WTSUserName),
                    QueryString(id, WtsInfoClass.WTSDomainName)));
            }
        }
        finally
        {
            // The buffer holds every entry, including the station name strings that have already
            // been copied into managed strings, so it is freed only after the loop.
            WTSFreeMemory(buffer);
        }

        return result;
    }

    /// <summary>True when the user has an active session.</summary>
    /// <param name="sessions">From <see cref="Enumerate"/>.</param>
    /// <param name="userName">The Windows account name.</param>
    public static bool IsUserActive(IEnumerable<SessionInfo> sessions, string userName) =>
        sessions.Any(s => s.State == SessionState.Active && IsSameUser(s, userName));

    /// <summary>
    /// All sessions of the user in any state, not only active ones. The list is empty when the name
    /// is blank.
    /// </summary>
    public static List<int> SessionIdsOf(IEnumerable<SessionInfo> sessions, string userName) =>
        sessions.Where(s => IsSameUser(s, userName)).Select(s => s.Id).ToList();

    /// <summary>
    /// Active RDP sessions of a named user other than Administrator.
    /// </summary>
    public static int CountActiveRobotRdpSessions(IEnumerable<SessionInfo> sessions) =>
        sessions.Count(s => s.State == SessionState.Active &&
                            !string.IsNullOrWhiteSpace(s.UserName) &&
                            !s.UserName.Equals("Administrator", StringComparison.OrdinalIgnoreCase) &&
                            s.WinStationName.StartsWith("rdp-", StringComparison.OrdinalIgnoreCase));

    /// <summary>One line per session, for the log.</summary>
    public static string Describe(IEnumerable<SessionInfo> sessions) =>
        string.Join(Environment.NewLine, sessions.Select(s =>
            $"  {s.Id,5}  {s.WinStationName,-20} {s.State,-12} {(string.IsNullOrEmpty(s.Domain) ? s.UserName : $"{s.Domain}\\{s.UserName}")}"));

    /// <summary>Whether the requested account is the one this session logged on as.</summary>
    /// <remarks>
    /// <see cref="AccountName.Matches(string,string,string,Func{string,string})"/>, but on a
    /// <see cref="SessionInfo"/>.
    /// </remarks>
    public static bool IsSameUser(SessionInfo session, string requestedUser, Func<string, string>? canonical = null) =>
        AccountName.Matches(session.UserName, session.Domain, requestedUser, canonical);

    /// <summary>Logs a session off.</summary>
    public static bool Logoff(int sessionId, out int win32Error)
    {
        // bWait false returns without waiting for the logoff to finish, so true means the request
        // was accepted, not that the session is gone.
        var ok = WTSLogoffSession(IntPtr.Zero, sessionId, false);
        // The error is read straight after the call, before any other interop call can overwrite
        // it.
        win32Error = ok ? 0 : Marshal.GetLastWin32Error();
        return ok;
    }

    private static string QueryString(int sessionId, WtsInfoClass infoClass)
    {
        // A failed query gives an empty string instead of an exception, so one unreadable session
        // does not abort the enumeration.
        if (!WTSQuerySessionInformationW(IntPtr.Zero, sessionId, infoClass, out var buffer, out _))
        {
            return string.Empty;
        }

        try
        {
            // The buffer is a null-terminated UTF-16 string owned by wtsapi32 and must go back
            // through WTSFreeMemory.
            return Marshal.PtrToStringUni(buffer) ?? string.Empty;
        }
        finally
        {
            WTSFreeMemory(buffer);
        }
    }
}

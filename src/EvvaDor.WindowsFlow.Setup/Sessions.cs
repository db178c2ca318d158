using System.Runtime.InteropServices;

namespace EvvaDor.WindowsFlow.Setup;

/// <summary>One Windows session on this machine (Remote Desktop sessions included).</summary>
public sealed record SessionInfo(int Id, string Station, string UserName, string State, string Domain = "")
{
    /// <summary>Whether the session belongs to the given account name - a fairly generous comparison: "robot" matches DOMAIN\robot and robot@domain
    /// just as "robot.bo_test" matches "FIRMA\robot.bo_test".</summary>
    public bool BelongsTo(string accountName) => ClassLibrary.RobotAccounts.AccountName.Matches(UserName, Domain, accountName);
}

/// <summary>Enumerates the sessions (WTS) - console and Remote Desktop alike; with each one the domain the user signed in to.</summary>
public static class Sessions
{
    [DllImport("wtsapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool WTSEnumerateSessionsW(IntPtr hServer, int reserved, int version, out IntPtr ppSessionInfo, out int pCount);

    [DllImport("wtsapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool WTSQuerySessionInformationW(IntPtr hServer, int sessionId, int infoClass, out IntPtr ppBuffer, out int pBytesReturned);

    [DllImport("wtsapi32.dll")]
    private static extern void WTSFreeMemory(IntPtr pMemory);

    private const int WTSUserName = 5;
    private const int WTSDomainName = 7;

    /// <summary>Signed-in user sessions (no listener and no sessions without a user).</summary>
    public static List<SessionInfo> ListUserSessions()
    {
        var result = new List<SessionInfo>();
        // The first zero is the local server handle; version must be 1. On failure an empty list
        // is returned rather than throwing.
        if (!WTSEnumerateSessionsW(IntPtr.Zero, 0, 1, out var list, out var count))
        {
            return result;
        }
        try
        {
            // The native array is contiguous, so element i sits at i times the struct size.
            var size = Marshal.SizeOf<WTS_SESSION_INFO>();
            for (var i = 0; i < count; i++)
            {
                var info = Marshal.PtrToStructure<WTS_SESSION_INFO>(list + i * size);
                var userName = QueryString(info.SessionId, WTSUserName);
                if (string.IsNullOrEmpty(userName))
                {
                    continue;                                                       // listener, session 0
                }
                // Indexes the WTS connect-state values 0 to 9; any other value is shown as its
                // number.
                var state = info.State is >= 0 and < 10 ? States[info.State] : info.State.ToString();
                result.Add(new SessionInfo(info.SessionId, Marshal.PtrToStringUni(info.pWinStationName) ?? "", userName, state,
                    QueryString(info.SessionId, WTSDomainName)));
            }
        }
        finally
        {
            // The whole array is freed once, after all station-name pointers in it have been read.
            WTSFreeMemory(list);
        }
        return result;
    }

    private static string QueryString(int sessionId, int infoClass)
    {
        // Any query failure is treated as an empty string, which the caller reads as a session
        // with no user.
        if (!WTSQuerySessionInformationW(IntPtr.Zero, sessionId, infoClass, out var buffer, out _))
        {
            return "";
        }
        try
        {
            // The buffer is copied into a managed string before it is freed below.
            return Marshal.PtrToStringUni(buffer) ?? "";
        }
        finally
        {
            WTSFreeMemory(buffer);
        }
    }

    /// <summary>
    /// Order must match the WTS connect-state numbering, since the state value indexes this array.
    /// </summary>
    private static readonly string[] States =
    {
        "Active", "Connected", "ConnectQuery", "Shadow", "Disc", "Idle", "Listen", "Reset", "Down", "Init"
    };

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WTS_SESSION_INFO
    {
        public int SessionId;
        public IntPtr pWinStationName;
        public int State;
    }
}

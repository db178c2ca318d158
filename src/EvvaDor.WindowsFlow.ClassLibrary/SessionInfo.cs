namespace EvvaDor.WindowsFlow.ClassLibrary;

/// <summary>
/// One Terminal Services session, as reported by <c>WTSEnumerateSessions</c>.
/// </summary>
public sealed record SessionInfo(int Id, string WinStationName, SessionState State, string UserName, string Domain);

namespace EvvaDor.WindowsFlow.ClassLibrary;

/// <summary>
/// Connect state of a Terminal Services session (WTS_CONNECTSTATE_CLASS), in its native order.
/// </summary>
public enum SessionState
{
    Active,
    Connected,
    ConnectQuery,
    Shadow,
    Disconnected,
    Idle,
    Listen,
    Reset,
    Down,
    Init
}

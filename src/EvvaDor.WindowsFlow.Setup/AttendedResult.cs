/*
 * Immutable outcome of an attended run, including the phase where it stopped.
 */
namespace EvvaDor.WindowsFlow.Setup;

public sealed record AttendedResult(
    bool Success,
    AttendedPhase LastPhase,
    int ExitCode,
    string WorkDirectory,
    string Message);

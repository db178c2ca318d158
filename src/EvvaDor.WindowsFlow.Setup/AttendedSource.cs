namespace EvvaDor.WindowsFlow.Setup;

/// <summary>Skąd wzięto automatyzację — z biblioteki evvador albo z folderu.</summary>
public sealed record AttendedSource(bool FromEvvador, string ProjectId, string RobotId);

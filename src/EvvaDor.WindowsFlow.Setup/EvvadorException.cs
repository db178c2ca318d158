namespace EvvaDor.WindowsFlow.Setup;

/// <summary>
/// Błąd logowania lub komunikacji z evvador z komunikatem do pokazania użytkownikowi.
/// </summary>
public sealed class EvvadorException : Exception
{
    /// <summary>
    /// Defaults to an empty string, never null, when the thrower gives no code.
    /// </summary>
    public string Code { get; }

    public EvvadorException(string message, string code = "") : base(message)
    {
        Code = code;
    }
}

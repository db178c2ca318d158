namespace EvvaDor.WindowsFlow.Setup;

/// <summary>The step of an attended run a result comes from, in the order they run.</summary>
public enum AttendedPhase
{
    Prepare,
    Init,
    Env,
    Run
}

/// <summary>How the configurator signs in to evvador: in the browser (the default) or with an API token.</summary>
public enum EvvadorLoginMode
{
    Browser,
    ApiToken
}

/// <summary>The outcome of one inspection check.</summary>
public enum CheckState
{
    Ok,
    Warning,
    Error
}

/// <summary>One Java installation found under Program Files\Java.</summary>
public sealed record JavaInstall(string Directory, bool HasAccessBridge)
{
    /// <summary>The installation's folder name, such as jre1.8.0_401.</summary>
    public string Name => Path.GetFileName(Directory);
}

/// <summary>Application start-up settings; what the .NET 6+ generator writes, for .NET Framework.</summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}

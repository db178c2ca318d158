namespace EvvaDor.WindowsFlow.ClassLibrary.Processes;

/// <summary>
/// The kind of environment a build produces.
/// </summary>
public enum EnvironmentKind
{
    Conda,          // conda environment
    Requirements    // built from a requirements file
}

/// <summary>
/// What the environment-cache step decided for a task. Each outcome is final for the environment
/// step of one task.
/// </summary>
public enum EnvironmentCacheOutcome
{
    Used,       // built from a cached environment
    NotUsed,    // cache miss or cache unavailable
    /// <summary>
    /// Failed means the cache step itself errored, not just a miss.
    /// </summary>
    Failed
}

/// <summary>
/// What the task is currently doing with the environment cache.
/// </summary>
public enum EnvironmentCacheStage
{
    Building,            // cache miss: building fresh
    /// <summary>
    /// Avoids two parallel builds of the same environment.
    /// </summary>
    WaitingForOtherBuild,// the same environment is being built elsewhere
    Cloning              // cache hit: cloning a cached build
}

namespace ZensaVio.Launcher;

/// <summary>
/// Host abstraction for the launcher: starts the steps of a launch sequence.
/// </summary>
public interface ILaunchHost
{
    /// <summary>
    /// Starts <paramref name="step"/> and returns the typed outcome.
    /// </summary>
    public StartResult Start(LaunchStep step);
}

/// <summary>
/// What <see cref="ILaunchHost.Start"/> did with one step.
/// </summary>
public enum StartOutcome
{
    /// <summary>Launched and completed.</summary>
    Started = 0,

    /// <summary>Already running.</summary>
    AlreadyOpen = 1,

    /// <summary>Not installed.</summary>
    Missing = 2,

    /// <summary>Declined.</summary>
    Declined = 3,

    /// <summary>The step could not be launched.</summary>
    Failed = 4,
}

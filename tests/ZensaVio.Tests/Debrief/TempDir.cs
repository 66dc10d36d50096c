namespace ZensaVio.Tests.Debrief;

/// <summary>A folder of its own for one test, removed after it.</summary>
sealed class TempDir : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("zensavio-debrief-").FullName;
    public void Dispose() => Directory.Delete(Path, true);
}

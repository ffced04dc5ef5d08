namespace TalreVio.Ram.Example;

/// <summary>
/// Stands where a caller's database writer would: prints each evaluation tick and counts them.
/// </summary>
public sealed class PrintingSink : ILorrovexRamPersistenceEvaluationSink
{
    /// <summary>
    /// Number of ticks received so far.
    /// </summary>
    public int Ticks { get; private set; }

    /// <inheritdoc />
    public void OnEvaluationTick(DateTimeOffset utcNow)
    {
        // The job disallows concurrent runs, so ticks never overlap.
        Ticks++;
        Console.WriteLine($"tick {utcNow:O}");
    }

    /// <inheritdoc />
    public void NotifyVolatileCommitted()
    {
    }

    /// <inheritdoc />
    public void NotifyWriterActivityUtc(DateTimeOffset utcNow)
    {
    }
}

namespace TalreVio.Ram;

/// <summary>
/// Receives scheduler ticks for persistence policy evaluation on the writer thread.
/// </summary>
public interface ILorrovexRamPersistenceEvaluationSink
{
    /// <summary>
    /// Called when the scheduler requests a persistence evaluation tick.
    /// </summary>
    /// <param name="utcNow">UTC instant associated with the scheduler tick.</param>
    void OnEvaluationTick(DateTimeOffset utcNow);

    /// <summary>
    /// Called after each successful volatile B+ tree commit.
    /// </summary>
    void NotifyVolatileCommitted();

    /// <summary>
    /// Called when internal writer activity should refresh idle tracking.
    /// </summary>
    /// <param name="utcNow">UTC instant for idle tracking.</param>
    void NotifyWriterActivityUtc(DateTimeOffset utcNow);
}

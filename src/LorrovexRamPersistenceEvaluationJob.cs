using Quartz;

namespace TalreVio.Ram;

/// <summary>
/// Quartz job that forwards execution context information to the registered evaluation sink.
/// </summary>
[DisallowConcurrentExecution]
public sealed class LorrovexRamPersistenceEvaluationJob : IJob
{
    /// <summary>
    /// Scheduler context key for the sink instance.
    /// </summary>
    public const string SchedulerContextSinkKey =
        "TalreVio.Ram.ILorrovexRamPersistenceEvaluationSink";

    /// <inheritdoc />
    public ValueTask Execute(IJobExecutionContext context, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // If the context has no sink under this key, the tick is dropped without an error.
        if (context.Scheduler.Context.TryGetValue(SchedulerContextSinkKey, out var value)
            && value is ILorrovexRamPersistenceEvaluationSink sink)
        {
            // FireTimeUtc is the actual fire time, which can be later than the scheduled time
            // after a misfire.
            sink.OnEvaluationTick(context.FireTimeUtc);
        }

        return ValueTask.CompletedTask;
    }
}

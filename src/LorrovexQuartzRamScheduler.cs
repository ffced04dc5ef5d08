using System.Collections.Specialized;
using System.Globalization;
using Quartz;

namespace TalreVio.Ram;

/// <summary>
/// Owns an in-memory Quartz scheduler that periodically notifies the writer thread to evaluate RAM staleness.
/// </summary>
public sealed class LorrovexQuartzRamScheduler : IDisposable
{
    private readonly ILorrovexRamPersistenceEvaluationSink _sink;
    private readonly string _instanceName;
    private readonly int _threadPoolSize;
    private readonly TimeSpan _pollInterval;
    private readonly TimeSpan[] _intervalPeriods;

    private IScheduler? _scheduler;
    private bool _disposed;

    /// <summary>
    /// Creates a scheduler host configuration.
    /// </summary>
    /// <param name="sink">Receives scheduled evaluation notifications.</param>
    /// <param name="instanceName">Quartz scheduler instance name (must be unique per process when multiple DB handles run).</param>
    /// <param name="threadPoolSize">Worker threads used by Quartz for job execution (evaluation job runs briefly).</param>
    /// <param name="pollInterval">Fixed recurring evaluation interval during each RAM staleness segment.</param>
    /// <param name="intervalPeriods">Each value schedules a repeating evaluation trigger with that period.</param>
    public LorrovexQuartzRamScheduler(
        ILorrovexRamPersistenceEvaluationSink sink,
        string instanceName,
        int threadPoolSize,
        TimeSpan pollInterval,
        IReadOnlyList<TimeSpan> intervalPeriods)
    {
        ArgumentNullException.ThrowIfNull(sink);
        ArgumentException.ThrowIfNullOrEmpty(instanceName);
        _sink = sink;
        _instanceName = instanceName;
        _threadPoolSize = threadPoolSize;
        _pollInterval = pollInterval;
        // Copied once here, so later changes to the caller's list do not change which triggers
        // Start registers. A null list throws here, before any scheduler exists.
        _intervalPeriods = intervalPeriods.ToArray();
    }

    /// <summary>
    /// Builds and starts the Quartz scheduler and registers periodic evaluation triggers.
    /// </summary>
    public void Start()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        // A second Start call does nothing, so the job and its triggers are registered only once
        // per instance.
        if (_scheduler is not null)
        {
            return;
        }

        // Jobs and triggers live only in memory, so nothing scheduled here outlives the process.
        // The thread count is formatted with the invariant culture so Quartz reads it as a plain
        // integer.
        var properties = new NameValueCollection
        {
            ["quartz.scheduler.instanceName"] = _instanceName,
            ["quartz.scheduler.instanceId"] = "AUTO",
            ["quartz.threadPool.type"] = "Quartz.Simpl.SimpleThreadPool, Quartz",
            ["quartz.threadPool.threadCount"] = _threadPoolSize.ToString(CultureInfo.InvariantCulture),
            ["quartz.jobStore.type"] = "Quartz.Simpl.RAMJobStore, Quartz",
        };

        _scheduler = QuartzSchedulerBuilder
            .Create(configure: null)
            .UseProperties(properties)
            .BuildScheduler()
            .AsTask().GetAwaiter().GetResult();

        // The sink goes into the scheduler context before any trigger is scheduled, so every job
        // run can look it up by key.
        // ReSharper disable once ExceptionNotDocumented
        _scheduler.Context[LorrovexRamPersistenceEvaluationJob.SchedulerContextSinkKey] = _sink;

        var job = JobBuilder.Create<LorrovexRamPersistenceEvaluationJob>()
            .WithIdentity(name: "ram-eval", group: "lorrovex")
            .Build();

        var pollTrigger = TriggerBuilder.Create()
            .WithIdentity(name: "ram-poll", group: "lorrovex")
            .StartNow()
            .WithSimpleSchedule(s => s
                .WithInterval(_pollInterval)
                .RepeatForever()
                .WithMisfireInstruction(SimpleTriggerMisfireInstruction.FireNow))
            .ForJob(job)
            .Build();

        // ReSharper disable once ExceptionNotDocumented
        _ = _scheduler.ScheduleJob(job, pollTrigger).GetAwaiter().GetResult();

        foreach (var period in _intervalPeriods)
        {
            // Each extra period gets its own trigger with a random 12-character suffix, so two
            // entries with the same period do not collide on identity. All of these triggers fire
            // the same job.
            var intervalTrigger = TriggerBuilder.Create()
                .WithIdentity(
                    name: "ram-interval-" + Guid.NewGuid().ToString("N", CultureInfo.InvariantCulture)[..12],
                    group: "lorrovex")
                .StartNow()
                .WithSimpleSchedule(x => x
                    .WithInterval(period)
                    .RepeatForever()
                    .WithMisfireInstruction(SimpleTriggerMisfireInstruction.FireNow))
                .ForJob(job)
                .Build();

            // ReSharper disable once ExceptionNotDocumented
            _ = _scheduler.ScheduleJob(intervalTrigger).GetAwaiter().GetResult();
        }

        // ReSharper disable once ExceptionNotDocumented
        _scheduler.Start().GetAwaiter().GetResult();
    }

    /// <inheritdoc />
    // ReSharper disable once ExceptionNotDocumented
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;

        if (_scheduler is null)
        {
            return;
        }

        try
        {
            // Standby stops new triggers from firing before Shutdown waits for a running
            // evaluation to finish.
            _scheduler.Standby().GetAwaiter().GetResult();
            _scheduler.Shutdown(waitForJobsToComplete: true).GetAwaiter().GetResult();
        }
        finally
        {
            // Cleared even if shutdown throws. _disposed is already true, so a second Dispose
            // returns early and Start can never run again.
            _scheduler = null;
        }
    }
}

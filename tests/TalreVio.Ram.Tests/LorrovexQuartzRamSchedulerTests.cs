/*
 * Tests drive the scheduler with a sink that records each tick's time, waiting for a tick count by
 * spinning up to one shared timeout. They cover repeated UTC ticks from the poll trigger, extra
 * periods surviving a cleared caller list, a repeated Start and Dispose, and the job run directly
 * under a plain Quartz scheduler that holds no sink. Each scheduler gets a fresh instance name.
 */
using System.Collections.Concurrent;
using Quartz;
using Xunit;

namespace TalreVio.Ram.Tests;

public sealed class LorrovexQuartzRamSchedulerTests
{
    // Generous, since the machines that run these tests are slow and noisy.
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);

    [Fact]
    public void Start_delivers_repeated_utc_ticks_from_the_poll_trigger()
    {
        var sink = new RecordingSink();
        // An empty period list leaves the poll trigger as the only source of ticks.
        using var scheduler = NewScheduler(sink, TimeSpan.FromMilliseconds(100), []);

        scheduler.Start();

        Assert.True(sink.WaitForTicks(3, Timeout));
        foreach (var tick in sink.Ticks)
        {
            Assert.Equal(TimeSpan.Zero, tick.Offset);
            // Each tick must lie between one timeout before now and now, so none is in the future.
            Assert.InRange(tick, DateTimeOffset.UtcNow - Timeout, DateTimeOffset.UtcNow);
        }
    }

    [Fact]
    public void Extra_periods_are_copied_and_equal_periods_each_keep_firing()
    {
        var sink = new RecordingSink();
        var period = TimeSpan.FromMilliseconds(100);
        var periods = new List<TimeSpan> { period, period };
        using var scheduler = NewScheduler(sink, TimeSpan.FromHours(1), periods);
        // Clearing the caller's list after construction only leaves periodic ticks if the
        // scheduler kept its own copy.
        periods.Clear();

        scheduler.Start();

        // The hourly poll trigger fires once, so only the extra periods can bring this many.
        Assert.True(sink.WaitForTicks(10, Timeout));
    }

    [Fact]
    public void Second_start_adds_nothing_and_dispose_stops_ticks_once_for_good()
    {
        var sink = new RecordingSink();
        var scheduler = NewScheduler(sink, TimeSpan.FromMilliseconds(50), []);
        scheduler.Start();
        // A second Start that built another scheduler would leave that one ticking after Dispose.
        scheduler.Start();
        Assert.True(sink.WaitForTicks(1, Timeout));

        scheduler.Dispose();
        // The count is taken after the first Dispose, and the second Dispose must not throw.
        var ticksAtDispose = sink.Ticks.Count;
        scheduler.Dispose();

        // Ten poll intervals: a scheduler still running would tick in this time.
        Thread.Sleep(500);
        Assert.Equal(ticksAtDispose, sink.Ticks.Count);
        // Start after Dispose must throw rather than restart.
        Assert.Throws<ObjectDisposedException>(scheduler.Start);
    }

    [Fact]
    public async Task Job_completes_without_error_when_the_context_holds_no_sink()
    {
        // A bare Quartz scheduler runs the job with an empty data map, so no sink reaches it.
        var scheduler = await QuartzSchedulerBuilder.Create(configure: null)
            .UseProperties(new Dictionary<string, string?> { ["quartz.scheduler.instanceName"] = NewInstanceName() })
            .BuildScheduler();
        var listener = new ExecutedListener();
        scheduler.ListenerManager.AddJobListener(listener, []);
        var job = JobBuilder.Create<LorrovexRamPersistenceEvaluationJob>().Build();
        await scheduler.ScheduleJob(job, TriggerBuilder.Create().StartNow().Build());

        await scheduler.Start();
        try
        {
            // The listener yields null when the job ended without a JobExecutionException;
            // WaitAsync throws TimeoutException if the job never runs.
            var exception = await listener.Executed.Task.WaitAsync(Timeout);
            Assert.Null(exception);
        }
        finally
        {
            await scheduler.Shutdown(waitForJobsToComplete: true);
        }
    }

    private static LorrovexQuartzRamScheduler NewScheduler(
        RecordingSink sink, TimeSpan pollInterval, IReadOnlyList<TimeSpan> periods) =>
        new(sink, NewInstanceName(), threadPoolSize: 1, pollInterval, periods);

    // The constructor asks for an instance name that is unique in the process.
    private static string NewInstanceName() => "test-" + Guid.NewGuid().ToString("N");

    private sealed class RecordingSink : ILorrovexRamPersistenceEvaluationSink
    {
        /// <summary>
        /// Quartz worker threads enqueue while the test thread reads the count.
        /// </summary>
        public ConcurrentQueue<DateTimeOffset> Ticks { get; } = new();

        public void OnEvaluationTick(DateTimeOffset utcNow)
        {
            Ticks.Enqueue(utcNow);
        }

        public void NotifyVolatileCommitted()
        {
        }

        public void NotifyWriterActivityUtc(DateTimeOffset utcNow)
        {
        }

        /// <summary>
        /// SpinUntil returns false on timeout, so callers fail an assertion instead of hanging.
        /// </summary>
        public bool WaitForTicks(int count, TimeSpan timeout) =>
            SpinWait.SpinUntil(() => Ticks.Count >= count, timeout);
    }

    private sealed class ExecutedListener : IJobListener
    {
        /// <summary>
        /// RunContinuationsAsynchronously keeps the awaiting test code off the Quartz thread that
        /// completes the task.
        /// </summary>
        public TaskCompletionSource<JobExecutionException?> Executed { get; } =
            new(TaskCreationOptions.RunContinuationsAsynchronously);

        public ValueTask JobWasExecuted(
            IJobExecutionContext context, JobExecutionException? jobException, CancellationToken cancellationToken = default)
        {
            // TrySetResult ignores any later completion instead of throwing.
            Executed.TrySetResult(jobException);
            return ValueTask.CompletedTask;
        }
    }
}
